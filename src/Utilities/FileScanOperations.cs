using System.Collections.Generic;
using NorvaTra.FileAgent;

namespace NorvaTra.Utilities
{
    public class FileScanOperations
    {
        /// <summary>
        /// The device log files in an outbox, oldest first, named "&lt;type&gt;-&lt;serial&gt;_log.&lt;ext&gt;"
        /// (e.g. "PMP-1001_log.zip") as LogFileProcessor reads them.
        /// </summary>
        public static List<string> ScanForLogFiles(string outboxPath)
        {
            return AgentFileOperations.ScanForFilesFIFO(outboxPath, "*-*_log.*");
        }
    }
}
