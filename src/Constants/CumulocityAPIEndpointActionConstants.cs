/*
 * Holds a relative inventory path for one managed object, with a {deviceID} placeholder in it.
 */
namespace NorvaTra.Constants
{
    public sealed class CumulocityAPIEndpointActionConstants
    {
        public const string UPDATE_MANAGEDOBJECTS = "/inventory/managedObjects/{deviceID}";
    }
}
