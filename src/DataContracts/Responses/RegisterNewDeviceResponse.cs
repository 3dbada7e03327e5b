/*
 * Describes an operation record whose body is c8y_Configuration text; its own C8yConfiguration
 * type means code importing this namespace and CumulocityAPIContracts must qualify that name.
 */
using System;

namespace NorvaTra.DataContracts.Responses
{
    public class C8yConfiguration
    {
        public string config { get; set; }
    }

    public class NewDeviceResponse
    {
        public DateTime creationTime { get; set; }
        public string deviceId { get; set; }
        public string deviceName { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        public string status { get; set; }
        public C8yConfiguration c8y_Configuration { get; set; }
        public string description { get; set; }
    }
}
