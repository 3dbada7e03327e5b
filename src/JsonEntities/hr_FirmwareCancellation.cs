/*
 * An empty type; in AgentFirmwareOperation.Operation only null versus present matters.
 */
namespace NorvaTra.JsonEntities
{
    public class hr_FirmwareCancellation
    {
    }
}
