/*
 * Holds one device's ID, type and serial number, all as plain strings.
 */
namespace NorvaTra.DataContracts
{
    public class DeviceCacheInfo
    {
        public string DeviceID { get; set; }
        public string DeviceType { get; set; }
        public string SerialNumber { get; set; }
    }
}
