/*
 * Relative REST paths for the measurement, event and inventory collections, each written without a
 * trailing slash.
 */
namespace NorvaTra.Constants
{
    public sealed class CumulocityAPIEndpointConstants
    {
        public const string MEASUREMENTS = "/measurement/measurements";
        public const string EVENTS = "/event/events";
        public const string MANAGEDOBJECTS = "/inventory/managedObjects";
    }
}
