/*
 * Holds an address object plus enterprise, customer and location-name strings, with no logic.
 */
namespace NorvaTra.JsonEntities
{ 
internal class AgentBootStrapStartup
{
    public AgentProvisioning.C8yAddress c8y_Address { get; set; }
    public string hr_Enterprise { get; set; }
    public string hr_Customer { get; set; }
    public string hr_LocationName { get; set; }
}
}
