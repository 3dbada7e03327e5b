/*
 * Shapes a status report for one source. Root holds a timestamp, a type, a source id and
 * hr_AgentStatus, which groups five readings: system CPU, available memory and storage, and agent
 * CPU and memory. Each reading is a value paired with a unit string, and nothing here converts
 * units.
 */
using System;

namespace NorvaTra.JsonEntities
{
    public class AgentInformationReport
    {
        public class SysCPU
        {
            /// <summary>
            /// An integer, unlike the other four values, which are double, so this reading holds
            /// whole numbers only.
            /// </summary>
            public int value { get; set; }
            public string unit { get; set; }
        }

        public class SysAvblMemory
        {
            public double value { get; set; }
            public string unit { get; set; }
        }

        public class SysAvblStorage
        {
            public double value { get; set; }
            public string unit { get; set; }
        }

        public class AgentCPU
        {
            public double value { get; set; }
            public string unit { get; set; }
        }

        public class AgentMemory    
        {
            public double value { get; set; }
            public string unit { get; set; }
        }

        public class HrAgentStatus
        {
            public SysCPU sysCPU { get; set; }
            public SysAvblMemory sysAvblMemory { get; set; }
            public SysAvblStorage sysAvblStorage { get; set; }
            public AgentCPU agentCPU { get; set; }
            public AgentMemory agentMemory { get; set; }
        }

        public class Source
        {
            public string id { get; set; }
        }

        public class Root
        {
            public HrAgentStatus hr_AgentStatus { get; set; }
            /// <summary>
            /// Non-nullable, so an absent time reads as DateTime.MinValue.
            /// </summary>
            public DateTime time { get; set; }
            public Source source { get; set; }
            public string type { get; set; }
        }

    }

}
