/*
 * Periodically gathers log files from the configured outbox folders and hands each one to
 * LogFileProcessor. A one-shot timer runs FetchAndProcessJobAsync, where a producer task scans and
 * queues paths and a consumer task processes them one by one through a BlockingCollection. The
 * timer restarts only after both tasks finish, so runs never overlap. StartPollingForLogFiles
 * starts the cycle.
 */
using NorvaTra.JsonEntities;
using NorvaTra.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Topshelf.Logging;

namespace NorvaTra.LogRequestHandler
{
    public class LogFileUploadOrchestrator
    {
        static readonly LogWriter _log = HostLogger.Get<PendingOperationOrchestrator>();
        public static void StartPollingForLogFiles()
        {
            _log.Info("Starting Scan for LogFiles ....");
            // AutoReset is off and Start sits in finally, so the next tick follows a finished run
            // even if it threw; each extra call adds another handler, doubling the work per tick.
            jobTimer.Elapsed += (s, e) => { try { FetchAndProcessJobAsync(); } finally { jobTimer.Start(); } };
            // In milliseconds: a setting of 60000 means a one-minute pause after each run ends.
            jobTimer.Interval = timerIntervalValue;
            jobTimer.AutoReset = false;
            jobTimer.Enabled = true;
        }

        /// <summary>
        /// Parsed once at type initialization, so a missing or non-numeric setting throws there.
        /// </summary>
        static uint timerIntervalValue = uint.Parse(AppConfigReader.Settings["LogsFolderScanInterval"]);
        static System.Timers.Timer jobTimer = new System.Timers.Timer();

        /// <summary>
        /// Blocks in Task.WaitAll until producer and consumer both end, which holds back the timer
        /// restart.
        /// </summary>
        static void FetchAndProcessJobAsync()
        {
           
            // The producer fills the queue and then calls CompleteAdding, also when FetchJob throws.
            // Without that call, IsCompleted never becomes true and the consumer loops forever.
            using (var blockingQueue = new BlockingCollection<string>())
            {
                using (var addTask = Task.Factory.StartNew(() =>
                {
                    try { FetchJob(blockingQueue); }
                    finally { blockingQueue.CompleteAdding(); }
                }))
                using (var takeTask = Task.Factory.StartNew(() => {
                    ProcessJob(blockingQueue);
                }))
                    Task.WaitAll(addTask, takeTask);
                _log.Debug($"FetchAndProcessJobAsync All LogFiles Processing Completed!");
            }
        }

        /// <summary>
        /// The method runs synchronously. The task returns only when the queue is drained, and an
        /// exception ends the task rather than the process.
        /// </summary>
        private static void ProcessJob(BlockingCollection<string> blockingQueue)
        {
            while (!blockingQueue.IsCompleted)
            {
                string logFilePath;
                if (!blockingQueue.TryTake(out logFilePath))
                {
                    // TryTake returns at once when the queue is empty; the sleep keeps the wait
                    // from spinning.
                    Thread.Sleep(500);
                }
                else
                {
                    _log.Debug($"ProcessJob Dequeued LogFile:{logFilePath} ");
                    LogFileProcessor.Process(logFilePath);
                    _log.Debug($"ProcessJob LogFile:{logFilePath} - Processing Completed!");
                }
            }
        }

        private static void FetchJob(BlockingCollection<string> blockingQueue)
        {
            
            BootStrapJson bootStrapJson = PartnerConnectSA.ReadBootStrapFile();
            var logFiles = new List<string>();

            // With neither install flag set, nothing is queued and the run ends as soon as adding
            // completes.
            if (PartnerConnectSA.isSMInstalled)
            {
                logFiles.AddRange(FileScanOperations.ScanForLogFiles(bootStrapJson.serviceMonitorOuboxPath));
            }
            if (PartnerConnectSA.isSTInstalled)
            {
                logFiles.AddRange(FileScanOperations.ScanForLogFiles(bootStrapJson.serviceToolOutboxPath));
            }

            int batchsizeValue;
            // With a batch size of 10 and 25 files found, the first 10 are queued and the rest
            // wait for later runs. Zero or a negative value queues none, and an unparsable value
            // sets no cap.
            if (Int32.TryParse(AppConfigReader.Settings["LogsFolderBatchSize"],out batchsizeValue))
            {
                logFiles = logFiles.Take(batchsizeValue).ToList();
            }

            foreach (string logFilePath in logFiles)
            {
                blockingQueue.Add(logFilePath);
                _log.Debug($"FetchJob Added file:{logFilePath} to LogFilesQueue!");
            }
        }
    }
}
