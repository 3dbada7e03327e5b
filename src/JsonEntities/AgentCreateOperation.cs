/*
 * Holds a device id, description, start time string and firmware for one operation.
 */
namespace NorvaTra.JsonEntities
{ 
internal class AgentCreateOperation
{
    public string deviceId { get; set; }
    public string description { get; set; }
    public string hr_UpgradeStartTime { get; set; }
    public C8yFirmware c8y_Firmware { get; set; }
}
}
