/*
 * Maps one page of an operations listing: the operations, each with id, device, status and
 * creation time, the next and self links, and Statistics with page number and size.
 * AgentServiceToolAllfirmware reuses Statistics.
 */
using System;
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{
    public class AgentRestartOperation
    {
        public string next { get; set; }
        public string self { get; set; }
        public List<Operation> operations { get; set; }
        public Statistics statistics { get; set; }
    }

    public class C8yRestart
    {
    }

    public class Operation
    {
        public DateTime creationTime { get; set; }
        public string deviceId { get; set; }
        public string deviceName { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        public string status { get; set; }
        public string description { get; set; }
        public C8yRestart c8y_Restart { get; set; }
    }

    public class Statistics
    {
        public int currentPage { get; set; }
        public int pageSize { get; set; }
    }
}
