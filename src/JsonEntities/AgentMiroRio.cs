/*
 * Four strings (name, type, hr_deviceId and hr_organization) with no logic.
 */
namespace NorvaTra.JsonEntities
{ 
internal class AgentMiroRio
{
    public string name { get; set; }
    public string type { get; set; }
    public string hr_deviceId { get; set; }
    public string hr_organization { get; set; }
}
}
