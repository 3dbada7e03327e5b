/*
 * Shapes one page of firmware operations: Root carries the next and self link strings, the
 * operation list and page statistics. Each Operation holds its device, status, description,
 * firmware name, version and url, an optional bulk id, a start time kept as text and a
 * cancellation object.
 */
using System;
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{
    /// <summary>
    /// These nested types are separate from the same-named types in AgentLanderaOperation and add
    /// version, cancellation and start time.
    /// </summary>
    internal class AgentFirmwareOperation
    {

        public class C8yFirmware
        {
            public string name { get; set; }
            public string version { get; set; }
            public string url { get; set; }
        }

        public class Operation
        {
            public DateTime creationTime { get; set; }
            public string deviceId { get; set; }
            public string deviceName { get; set; }
            public string self { get; set; }
            public string id { get; set; }
            public string status { get; set; }
            public C8yFirmware c8y_Firmware { get; set; }
            public string description { get; set; }
            /// <summary>
            /// Nullable, so an absent value stays null rather than 0, unlike the int in
            /// AgentLanderaOperation.Operation.
            /// </summary>
            public int? bulkOperationId { get; set; }
            public string hr_UpgradeStartTime { get; set; }
            /// <summary>
            /// Its type has no members, so only null versus present carries meaning.
            /// </summary>
            public hr_FirmwareCancellation hr_FirmwareCancellation { get; set; }
        }

        public class Statistics
        {
            public int currentPage { get; set; }
            public int pageSize { get; set; }
        }

        public class Root
        {
            public string next { get; set; }
            public string self { get; set; }
            public List<Operation> operations { get; set; }
            public Statistics statistics { get; set; }
        }
    }
}
