/*
 * Defines the nested types of a startup report: a root with OS architecture, locale and uptime
 * strings, a list of installed software name and version pairs, and one LAN interface wrapped in a
 * network object.
 */
using System.Collections.Generic;

namespace NorvaTra.WmiAgent
{
    public class AgentStartUpReport
    {
        public class C8ySoftwareList
        {
            public string name { get; set; }
            public string version { get; set; }
        }
        public class c8y_LAN
        {
            public string netmask { get; set; }
            public string ip { get; set; }
            public string name { get; set; }
            /// <summary>
            /// Enabled is an int rather than a bool, so it holds a number, not true or false.
            /// </summary>
            public int enabled { get; set; }
            public string mac { get; set; }
        }
        public class c8y_Network
        {
            /// <summary>
            /// This property has the same name as its type.
            /// </summary>
            public c8y_LAN c8y_LAN { get; set; }
        }
        public class Root
        {
            public string hr_OSArchitecture { get; set; }
            public string hr_OSLocale { get; set; }
            public string hr_SystemUptime { get; set; }
            public List<C8ySoftwareList> c8y_SoftwareList { get; set; }
            public c8y_Network c8y_Network { get; set; }
        }
    }
}
