/*
 * Models the full JSON of one device managed object as Root, plus classes for its sub-objects.
 * Root mixes standard fields (owner, id, timestamps, firmware, availability, configuration, alarm
 * counts) with many hr_ values. Several of these appear both as a flat string such as hr_RadioSSID
 * and inside a nested object such as hr_Radio.SSID. Asset parents are typed through AssetParents2,
 * Reference2 and ManagedObject2, so a parent's name and id can be read directly. Members missing
 * from the JSON keep their defaults: null for strings, objects and lists, 0 for ints, and
 * DateTime.MinValue for dates.
 */
using System;
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{
    /// <summary>
    /// Wraps one asset parent: its self link plus the parent's managed object, typed as
    /// ManagedObject2 so its name and id can be read without casting.
    /// </summary>
    public class Reference2
    {
        public ManagedObject2 managedObject { get; set; }
        public string self { get; set; }
    }

    /// <summary>
    /// Unlike the other reference sets, its references list is typed, so Json.NET builds Reference2
    /// instances. An empty JSON array gives an empty list, and a missing key leaves null.
    /// </summary>
    public class AssetParents2
    {
        public string self { get; set; }
        public List<Reference2> references { get; set; }
    }

    /// <summary>
    /// Every member of the Hr classes is a string, including counts, capacities, voltages and
    /// dates, so values stay exactly as text. Code that compares or sums them must parse them first
    /// and handle empty or non-numeric text.
    /// </summary>
    public class HrNetwork
    {
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string Gateway { get; set; }
        public string GUID { get; set; }
        public string IPAddress { get; set; }
        public string EthernetMACaddress { get; set; }
        public string SubnetMask { get; set; }
    }

    public class HrNIBP
    {
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string Safety_Version { get; set; }
        public string GUID { get; set; }
        public string Hardware_Version { get; set; }
        public string Last_Calibration_Date { get; set; }
        public string Calibration_Signature { get; set; }
        public string Bootloader_Version { get; set; }
        public string Cycle_Count { get; set; }
        public string Firmware_Version { get; set; }
    }

    /// <summary>
    /// version and status are properties, while name and url are public fields. Json.NET handles
    /// both, but reflection over properties, as in BootstrapJsonUtils, would miss name and url.
    /// </summary>
    public class C8yFirmware
    {
        public string version { get; set; }
        public string name;
        public string url;
        public string status { get; set; }
    }

    /// <summary>
    /// lastMessage is a non-nullable DateTime. A missing key leaves DateTime.MinValue, which must
    /// be tested before treating the value as a real time, and a JSON null for it fails
    /// deserialization.
    /// </summary>
    public class C8yAvailability
    {
        public DateTime lastMessage { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Root also has top-level USB_Version and USB_Bootloader_Version. These are separate keys, and
    /// nothing here keeps the two copies equal.
    /// </summary>
    public class HrSureTemp
    {
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string GUID { get; set; }
        public string Hardware_Version { get; set; }
        public string Calibration_Signature { get; set; }
        public string Last_Calibration_Date { get; set; }
        public string Bootloader_Version { get; set; }
        public string Cycle_Count { get; set; }
        public string USB_Version { get; set; }
        public string USB_Bootloader_Version { get; set; }
        public string Firmware_Version { get; set; }
    }

    /// <summary>
    /// Only the major count is mapped: other counts in the same JSON object are dropped on read,
    /// and a missing major reads as 0.
    /// </summary>
    public class C8yActiveAlarmsStatus
    {
        public int major { get; set; }
    }

    public class HrSpO2
    {
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string GUID { get; set; }
        public string Hardware_Version { get; set; }
        public string Module_Name { get; set; }
        public string Module_Type { get; set; }
        public string Firmware_Version { get; set; }
    }

    /// <summary>
    /// An empty marker. When set it serializes as {}, and reading {} yields a non-null instance, so
    /// presence is tested with a null check. AgentProvisioning and ManagedObject nest their own
    /// classes of this name, which take precedence inside those classes.
    /// </summary>
    public class C8yIsDevice
    {
    }

    public class HrCSMUSBHUB
    {
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string GUID { get; set; }
        public string Firmware_Version { get; set; }
    }

    public class HrBluetooth
    {
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string Version { get; set; }
        public string GUID { get; set; }
        public string UserFriendlyName { get; set; }
        public string PairedDeviceList { get; set; }
        public string ADDR { get; set; }
    }

    public class C8yRequiredAvailability
    {
        public int responseInterval { get; set; }
    }

    public class HrRadio
    {
        public string RSSI { get; set; }
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string Channel { get; set; }
        public string GUID { get; set; }
        public string ConnectionMode { get; set; }
        public string AccessPoint_MACAddress { get; set; }
        public string MAC_Address { get; set; }
        public string SSID { get; set; }
        public string Firmware_Version { get; set; }
    }

    /// <summary>
    /// Holds serialNumber and revision, whereas AgentProvisioning's hardware class holds only
    /// model. The same JSON read into either keeps just the keys that class declares.
    /// </summary>
    public class C8yHardware
    {
        public string serialNumber { get; set; }
        public string revision { get; set; }
    }

    /// <summary>
    /// Holds name and status, unlike AgentProvisioning's nested class of this name, which holds
    /// config. Reading JSON of the other shape leaves both properties null.
    /// </summary>
    public class C8yConfiguration
    {
        public string name { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Uses Designed_Capacity, Full_Charge_Capacity and Cycle_Count, while
    /// HrAccessoryPowerModuleBattery spells these DesignCapacity, FullCharge_Capacity and
    /// CycleCount. Because keys must match names apart from case, the two shapes cannot share one
    /// class.
    /// </summary>
    public class HrBattery
    {
        public string Manufacturer_Name { get; set; }
        public string REF { get; set; }
        public string Manufacture_Date { get; set; }
        public string Temperature { get; set; }
        public string Designed_Capacity { get; set; }
        public string SerialNumber { get; set; }
        public string Remaining_Capacity { get; set; }
        public string Voltage { get; set; }
        public string GUID { get; set; }
        public string Full_Charge_Capacity { get; set; }
        public string Cycle_Count { get; set; }
        public string Current { get; set; }
    }

    public class C8yConnection
    {
        public string status { get; set; }
    }

    public class HrAccessoryPowerModuleBattery
    {
        public string DesignCapacity { get; set; }
        public string Temperature { get; set; }
        public string ManufacturerName { get; set; }
        public string ManufactureDate { get; set; }
        public string Remaining_Capacity { get; set; }
        public string FullCharge_Capacity { get; set; }
        public string GUID { get; set; }
        public string CycleCount { get; set; }
        public string Combined_Battery_Remaining_Capacity { get; set; }
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string Voltage { get; set; }
        public string Current { get; set; }
        public string PicFirmware_Version { get; set; }
    }

    /// <summary>
    /// An unqualified Root in this namespace means this class. The other Root classes are nested
    /// and must be written as AgentProvisioning.Root or ManagedObject.Root.
    /// </summary>
    public class Root
    {
        public string owner { get; set; }
        public AdditionParents additionParents { get; set; }
        public ChildDevices childDevices { get; set; }
        public ChildAssets childAssets { get; set; }
        public DateTime creationTime { get; set; }
        public string type { get; set; }
        public DateTime lastUpdated { get; set; }
        public ChildAdditions childAdditions { get; set; }
        public string name { get; set; }
        public DeviceParents deviceParents { get; set; }
        public AssetParents2 assetParents { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        /// <summary>
        /// The flat hr_Radio, hr_Battery, hr_APM_Battery, hr_NIBP, hr_SureTemp, hr_SpO2,
        /// hr_Bluetooth and hr_Network strings repeat, by name, fields of the nested objects such
        /// as hr_Radio. They are independent properties, so code that changes one copy must change
        /// the other itself.
        /// </summary>
        public string hr_RadioChannel { get; set; }
        public string hr_RadioSSID { get; set; }
        public string hr_RadioConnectionMode { get; set; }
        public string hr_SureTempFirmware_Version { get; set; }
        public string hr_BatteryRemaining_Capacity { get; set; }
        public string hr_NIBPHardware_Version { get; set; }
        /// <summary>
        /// Calibration_Signature, Bootloader_Version, PicFirmware_Version, Main_Pcba_SerialNumber
        /// and the two USB values lack the hr_ prefix. Where a prefixed twin exists, such as
        /// hr_Calibration_Signature, it is a separate key.
        /// </summary>
        public string Calibration_Signature { get; set; }
        public string hr_APM_BatteryTemp { get; set; }
        public string hr_NIBPCalibration_Signature { get; set; }
        public string hr_VncState { get; set; }
        public string hr_APM_BatteryREF { get; set; }
        public HrNetwork hr_Network { get; set; }
        public string hr_Total_Run_Time { get; set; }
        public string hr_BluetoothUserFriendlyName { get; set; }
        public string hr_NIBPSafety_Version { get; set; }
        public string hr_APM_BatteryCycleCount { get; set; }
        public string hr_Calibration_Signature { get; set; }
        public HrNIBP hr_NIBP { get; set; }
        public string Bootloader_Version { get; set; }
        public string hr_BatteryCurrent { get; set; }
        public string hr_SpO2Module_Name { get; set; }
        public string hr_SureTempProbe_Lot_Code { get; set; }
        public C8yFirmware c8y_Firmware { get; set; }
        public C8yAvailability c8y_Availability { get; set; }
        public string hr_SpO2SerialNumber { get; set; }
        public string hr_SureTempCycle_Count { get; set; }
        public HrSureTemp hr_SureTemp { get; set; }
        /// <summary>
        /// Typed as object, so Json.NET keeps whatever arrives: a JSON object becomes a JObject and
        /// a string stays a string. hr_Customer, hr_Enterprise and com_cumulocity_model_Agent work
        /// the same way, and AgentProvisioning.Root types hr_Customer and hr_Enterprise as strings
        /// instead.
        /// </summary>
        public object c8y_Address { get; set; }
        public string hr_BatteryManufacture_Date { get; set; }
        public string hr_Location { get; set; }
        public string hr_RunTime_SinceBoot { get; set; }
        public C8yActiveAlarmsStatus c8y_ActiveAlarmsStatus { get; set; }
        public string hr_NIBPCycle_Count { get; set; }
        public string hr_APM_BatteryManufactureDate { get; set; }
        public string hr_RadioSerialNumber { get; set; }
        public string hr_SureTempProbeSerialNumber { get; set; }
        public string hr_Last_Calibration_Date { get; set; }
        public string hr_RadioRSSI { get; set; }
        public string PicFirmware_Version { get; set; }
        public string hr_SureTempProbeLast_Device_Serial_Number { get; set; }
        public string hr_BluetoothVersion { get; set; }
        public HrSpO2 hr_SpO2 { get; set; }
        public string hr_Main_Pcba_SerialNumber { get; set; }
        public string hr_PicFirmware_Version { get; set; }
        public string hr_RadioFirmware_Version { get; set; }
        public object hr_Customer { get; set; }
        public string hr_APM_BatteryPicFirmware_Version { get; set; }
        public string hr_BatteryManufacturer_Name { get; set; }
        public C8yIsDevice c8y_IsDevice { get; set; }
        public HrCSMUSBHUB hr_CSM_USB_HUB { get; set; }
        /// <summary>
        /// hr_SMReceiveDateTime and hr_LastVitalSent are strings, unlike creationTime and
        /// lastUpdated, so no date parsing happens and their format is whatever the JSON held.
        /// </summary>
        public string hr_SMReceiveDateTime { get; set; }
        public string hr_APM_BatteryRemaining_Capacity { get; set; }
        public string hr_SureTempProbeCalibration_Signature { get; set; }
        public string hr_BatteryFull_Charge_Capacity { get; set; }
        public string hr_SureTempSerialNumber { get; set; }
        public string hr_DeviceREF { get; set; }
        public string hr_SureTempHardware_Version { get; set; }
        public string hr_SpO2Module_Type { get; set; }
        public HrBluetooth hr_Bluetooth { get; set; }
        public string hr_NetworkSubnetMask { get; set; }
        public string hr_NetworkEthernetMACaddress { get; set; }
        public string hr_APM_BatteryCurrent { get; set; }
        public string hr_SureTempProbeNumberofTimesProbeChangedDevices { get; set; }
        public string hr_NIBPFirmware_Version { get; set; }
        public string hr_RadioModuleName { get; set; }
        public object com_cumulocity_model_Agent { get; set; }
        public string hr_AssetTag { get; set; }
        public C8yRequiredAvailability c8y_RequiredAvailability { get; set; }
        public string hr_APM_BatteryManufacturerName { get; set; }
        public string hr_BatteryVoltage { get; set; }
        public string hr_SureTempLast_Calibration_Date { get; set; }
        /// <summary>
        /// A missing c8y_SupportedOperations or c8y_SupportedLogs key leaves the list null rather
        /// than empty, so check for null before iterating.
        /// </summary>
        public List<string> c8y_SupportedOperations { get; set; }
        public HrRadio hr_Radio { get; set; }
        public C8yHardware c8y_Hardware { get; set; }
        public string hr_RadioMAC_Address { get; set; }
        public string hr_SpO2Firmware_Version { get; set; }
        public string hr_RadioAccessPoint_MACAddress { get; set; }
        public string hr_NIBPLast_Calibration_Date { get; set; }
        public string hr_LocationName { get; set; }
        public string hr_APM_BatteryDesignCapacity { get; set; }
        public string hr_SerialNumber { get; set; }
        public string hr_BatteryTemperature { get; set; }
        public string hr_APM_BatteryCombined_Battery_Remaining_Capacity { get; set; }
        public string hr_BluetoothADDR { get; set; }
        public string USB_Bootloader_Version { get; set; }
        public string hr_BluetoothSerialNumber { get; set; }
        public string hr_NIBPBootloader_Version { get; set; }
        public string hr_APM_BatterySerialNumber { get; set; }
        public C8yConfiguration c8y_Configuration { get; set; }
        public string hr_SureTempProbeType { get; set; }
        public string hr_BluetoothPairedDeviceList { get; set; }
        public HrBattery hr_Battery { get; set; }
        public string hr_SpO2Hardware_Version { get; set; }
        public string hr_SureTempProbeLot_Sequence_Number { get; set; }
        public C8yConnection c8y_Connection { get; set; }
        public string hr_SureTempProbeCycle_Count { get; set; }
        public string hr_BatterySerialNumber { get; set; }
        public string hr_BatteryCycle_Count { get; set; }
        public string hr_SureTempProbePart_Number { get; set; }
        /// <summary>
        /// The nested counterpart of the flat hr_APM_Battery strings. For example,
        /// hr_APM_BatteryDesignCapacity corresponds to DesignCapacity here.
        /// </summary>
        public HrAccessoryPowerModuleBattery hr_Accessory_Power_Module_Battery { get; set; }
        public string hr_APM_BatteryFullCharge_Capacity { get; set; }
        public string hr_RadioIPAddress { get; set; }
        public string hr_SureTempProbeCalibration_Date { get; set; }
        public string hr_BatteryDesigned_Capacity { get; set; }
        public string hr_LastVitalSent { get; set; }
        public string hr_NetworkIPAddress { get; set; }
        public string hr_GUID { get; set; }
        public string Main_Pcba_SerialNumber { get; set; }
        public string hr_NetworkGateway { get; set; }
        public List<string> c8y_SupportedLogs { get; set; }
        public object hr_Enterprise { get; set; }
        public string USB_Version { get; set; }
        public string hr_APM_BatteryVoltage { get; set; }
        public string hr_SureTempProbeREF { get; set; }
        public string hr_BatteryREF { get; set; }
        public string hr_NIBPSerialNumber { get; set; }
    }
}
