/*
 * Holds operating-system and host details, all as plain strings, including the boot time and the
 * IP address.
 */
namespace NorvaTra.WmiAgent
{
    internal class AgentStartUpWMI
    {
        public string OSName { get; set; }
        public string HostName { get; set; }
        public string OSVersion { get; set; }
        public string OSArchitecture { get; set; }
        public string Locale { get; set; }
        public string LastBootUpTime { get; set; }
        public string IPAddress { get; set; }
    }
}
