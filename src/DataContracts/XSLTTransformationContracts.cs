/*
 * Nests device data as InputFileData, which wraps a Mapping that groups a ManagedObject of device
 * properties, a Measurements record of battery and run-time readings, and an Events list. The
 * managed object holds flat hr_ strings plus nested records for firmware, hardware, configuration
 * and each module (radio, SpO2, network, battery, SureTemp), almost all as text. Measurements
 * instead hold each reading as a unit string with a numeric value, so the battery quantities
 * appear twice: as text on HrBattery and as numbers in HrCSMMeasurements. CVSMFileUpload stands
 * apart and nothing in the mapping refers to it.
 */
using System;
using System.Collections.Generic;

namespace NorvaTra.DataContracts
{
    public class C8yFirmware
    {
        public string version { get; set; }
        public string status { get; set; }
    }

    public class C8yHardware
    {
        public string serialNumber { get; set; }
        public string revision { get; set; }
    }

    public class C8yConfiguration
    {
        public string name { get; set; }
        public string status { get; set; }
    }
    /// <summary>
    /// GUID, REF and SerialNumber recur on every module class except HrSpO2, which has GUID and
    /// SerialNumber but no REF.
    /// </summary>
    public class HrRadio
    {
        public string GUID { get; set; }
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string AccessPoint_MACAddress { get; set; }
        public string Channel { get; set; }
        public string ConnectionMode { get; set; }
        public string Firmware_Version { get; set; }
        public string MAC_Address { get; set; }
        public string RSSI { get; set; }
        public string SSID { get; set; }
    }

    public class HrSpO2
    {
        public string GUID { get; set; }
        public string SerialNumber { get; set; }
        public string Firmware_Version { get; set; }
        public string Hardware_Version { get; set; }
        public string Module_Name { get; set; }
        public string Module_Type { get; set; }
    }

    public class HrNetwork
    {
        public string GUID { get; set; }
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string EthernetMACaddress { get; set; }
        public string Gateway { get; set; }
        public string IPAddress { get; set; }
        public string SubnetMask { get; set; }
    }

    /// <summary>
    /// Every reading here is a string, so values such as Voltage or Cycle_Count are not parsed;
    /// their numeric forms live in the Battery* measurement classes.
    /// </summary>
    public class HrBattery
    {
        public string GUID { get; set; }
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string Manufacture_Date { get; set; }
        public string Manufacturer_Name { get; set; }
        public string Temperature { get; set; }
        public string Voltage { get; set; }
        public string Current { get; set; }
        public string Remaining_Capacity { get; set; }
        public string Full_Charge_Capacity { get; set; }
        public string Cycle_Count { get; set; }
        public string Designed_Capacity { get; set; }
    }

    public class HrSureTemp
    {
        public string GUID { get; set; }
        public string REF { get; set; }
        public string SerialNumber { get; set; }
        public string Bootloader_Version { get; set; }
        public string Calibration_Signature { get; set; }
        public string Cycle_Count { get; set; }
        public string Firmware_Version { get; set; }
        public string Hardware_Version { get; set; }
        public string Last_Calibration_Date { get; set; }
        public string USB_Bootloader_Version { get; set; }
        public string USB_Version { get; set; }
    }
    /// <summary>
    /// Not the same type as CumulocityAPIContracts.ManagedObject, which has only name, self and id.
    /// Only hr_SMReceiveDateTime is a DateTime, and when unset it holds DateTime.MinValue, not
    /// null; other dates such as hr_Last_Calibration_Date stay strings.
    /// </summary>
    public class ManagedObject
    {
        public string name { get; set; }
        public string PicFirmware_Version { get; set; }
        public string Main_Pcba_SerialNumber { get; set; }
        public string hr_AssetTag { get; set; }
        public string hr_VncState { get; set; }
        public string hr_SerialNumber { get; set; }
        public string hr_Calibration_Signature { get; set; }
        public string hr_GUID { get; set; }
        public string hr_DeviceREF { get; set; }
        public string hr_LastVitalSent { get; set; }
        public string hr_Location { get; set; }
        public DateTime hr_SMReceiveDateTime { get; set; }
        public string hr_Last_Calibration_Date { get; set; }
        public string hr_RunTime_SinceBoot { get; set; }
        public string hr_Total_Run_Time { get; set; }

        public C8yFirmware c8y_Firmware { get; set; }
        public C8yHardware c8y_Hardware { get; set; }
        public C8yConfiguration c8y_Configuration { get; set; }
        public HrRadio hr_Radio { get; set; }
        public HrSpO2 hr_SpO2 { get; set; }
        public HrNetwork hr_Network { get; set; }
        public HrBattery hr_Battery { get; set; }
        public HrSureTemp hr_SureTemp { get; set; }
    }

    public class Source
    {
        public string id { get; set; }
    }

    /// <summary>
    /// Each measurement class pairs a unit with a double value; the classes share no base type, so
    /// each one is handled on its own.
    /// </summary>
    public class BatteryCurrent
    {
        public string unit { get; set; }
        public double value { get; set; }
    }

    /// <summary>
    /// The only measurement whose value is an int, so it cannot hold a fractional count.
    /// </summary>
    public class BatteryCycleCount
    {
        public string unit { get; set; }
        public int value { get; set; }
    }

    public class BatteryDesignedCapacity
    {
        public string unit { get; set; }
        public double value { get; set; }
    }

    public class BatteryFullChargeCapacity
    {
        public string unit { get; set; }
        public double value { get; set; }
    }

    public class BatteryRemainingCapacity
    {
        public string unit { get; set; }
        public double value { get; set; }
    }

    public class BatteryTemperature
    {
        public string unit { get; set; }
        public double value { get; set; }
    }

    public class BatteryVoltage
    {
        public string unit { get; set; }
        public double value { get; set; }
    }

    public class RunTimeSinceBoot
    {
        public string unit { get; set; }
        public double value { get; set; }
    }

    public class TotalRunTime
    {
        public string unit { get; set; }
        public double value { get; set; }
    }

    /// <summary>
    /// Groups nine readings, one property each; any reading left unset stays null.
    /// </summary>
    public class HrCSMMeasurements
    {
        public BatteryCurrent Battery_Current { get; set; }
        public BatteryCycleCount Battery_Cycle_Count { get; set; }
        public BatteryDesignedCapacity Battery_Designed_Capacity { get; set; }
        public BatteryFullChargeCapacity Battery_Full_Charge_Capacity { get; set; }
        public BatteryRemainingCapacity Battery_Remaining_Capacity { get; set; }
        public BatteryTemperature Battery_Temperature { get; set; }
        public BatteryVoltage Battery_Voltage { get; set; }
        public RunTimeSinceBoot RunTime_SinceBoot { get; set; }
        public TotalRunTime Total_Run_Time { get; set; }
    }
    /// <summary>
    /// time is a non-nullable DateTime, so an unset time holds DateTime.MinValue; source wraps a
    /// single id string.
    /// </summary>
    public class Measurements
    {
        public string type { get; set; }
        public DateTime time { get; set; }
        public Source source { get; set; }
        public HrCSMMeasurements hr_CSM_Measurements { get; set; }
    }

    /// <summary>
    /// Same shape as Source, kept as a separate type for Event.source.
    /// </summary>
    public class Source2
    {
        public string id { get; set; }
    }

    public class Event
    {
        public Source2 source { get; set; }
        public string type { get; set; }
        public string text { get; set; }
        public string version { get; set; }
        public DateTime time { get; set; }
    }

    /// <summary>
    /// The list property is named eachevent, so a name-based serializer fills it only from a field
    /// of that exact name.
    /// </summary>
    public class Events
    {
        public List<Event> eachevent { get; set; }
    }

    /// <summary>
    /// Any of the three parts stays null when not set; nothing here requires them to be present.
    /// </summary>
    public class Mapping
    {
        public ManagedObject managedObject { get; set; }
        public Measurements measurements { get; set; }
        public Events events { get; set; }
    }

    public class InputFileData
    {
        public Mapping mapping { get; set; }
    }

    /// <summary>
    /// A flat record of name, type and hr_ device fields, all strings, with no link to Mapping or
    /// ManagedObject.
    /// </summary>
    public class CVSMFileUpload
    {
        public string name { get; set; }
        public string type { get; set; }
        public string hr_deviceId { get; set; }
        public string hr_location { get; set; }
        public string hr_organization { get; set; }
        public string hr_deviceType { get; set; }
    }
}
