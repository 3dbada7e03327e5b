/*
 * Maps the JSON of one agent device record as Root: identity strings, address, supported operation
 * and log lists, configuration, required response interval, firmware and hardware, each sub-object
 * as its own nested class. These nested classes are separate types from the like-named
 * namespace-level ones, and inside AgentProvisioning the nested names win. So C8yConfiguration
 * here holds config, not name and status.
 */
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{
    public class AgentProvisioning
    {
        public class C8yIsDevice
        {
        }

        public class ComCumulocityModelAgent
        {
        }

        public class C8yAddress
        {
            public string country { get; set; }
            public string city { get; set; }
            public string cityCode { get; set; }
            public string region { get; set; }
            public string territory { get; set; }
        }

        public class C8yConfiguration
        {
            public string config { get; set; }
        }

        public class C8yRequiredAvailability
        {
            public int responseInterval { get; set; }
        }

        public class c8y_Firmware
        {
            public string name { get; set; }
            public string version { get; set; }
        }

        public class c8y_Hardware
        {
            public string model { get; set; }
        }

        public class Root
        {
            /// <summary>
            /// A public field, not a property: Json.NET still reads and writes it, but reflection
            /// over properties alone would skip it.
            /// </summary>
            public string hr_Application;
            public string name { get; set; }
            public string type { get; set; }
            public string hr_SerialNumber { get; set; }
            public string hr_Enterprise { get; set; }
            public string hr_Agent { get; set; }
            public string hr_Customer { get; set; }
            public string hr_LocationName { get; set; }
            public C8yIsDevice c8y_IsDevice { get; set; }
            public ComCumulocityModelAgent com_cumulocity_model_Agent { get; set; }
            public C8yAddress c8y_Address { get; set; }
            public List<string> c8y_SupportedOperations { get; set; }
            public List<string> c8y_SupportedLogs { get; set; }
            public C8yConfiguration c8y_Configuration { get; set; }
            public C8yRequiredAvailability c8y_RequiredAvailability { get; set; }
            /// <summary>
            /// The property shares its nested type's name, which C# allows. This type holds name
            /// and version, unlike the namespace-level C8yFirmware.
            /// </summary>
            public c8y_Firmware c8y_Firmware { get; set; }
            public c8y_Hardware c8y_Hardware { get; set; }
            public string FirmwareUpgrade_Status { get; set; }
        }
    }
}
