/*
 * Holds one device record: owner, name, type, id, self link, timestamps, link groups for parents,
 * children, assets and additions, firmware and several status objects, with no logic. Its link
 * types resolve to the namespace-level classes in AgentParent.cs, not to the nested ones in
 * AgentCreateDevice. As a result, deviceParents carries typed parent references while the other
 * links stay untyped lists.
 */
using System;
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{ 
public class AgentChildDevice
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
    public string hr_LocationName { get; set; }
    /// <summary>
    /// Firmware reuses the nested type that holds only name and url, so it has no version field.
    /// </summary>
    public AgentLanderaOperation.C8yFirmware c8y_Firmware { get; set; }
    public C8yAvailability c8y_Availability { get; set; }
    public string hr_SerialNumber { get; set; }
    /// <summary>
    /// These object-typed members fix no shape, so readers must check the runtime type before use.
    /// </summary>
    public object com_cumulocity_model_Agent { get; set; }
    public object c8y_Address { get; set; }
    public C8yRequiredAvailability c8y_RequiredAvailability { get; set; }
    public C8yConnection c8y_Connection { get; set; }
    public List<string> c8y_SupportedOperations { get; set; }
    public C8yHardware c8y_Hardware { get; set; }
    public object hr_Customer { get; set; }
    public C8yActiveAlarmsStatus c8y_ActiveAlarmsStatus { get; set; }
    public C8yIsDevice c8y_IsDevice { get; set; }
    public C8yConfiguration c8y_Configuration { get; set; }
    public List<string> c8y_SupportedLogs { get; set; }
    public object hr_Enterprise { get; set; }
}
}
