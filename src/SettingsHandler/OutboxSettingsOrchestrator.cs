/*
 * Polls the service-monitor outbox folder on a timer and uploads each *.settings file it finds
 * through AgentApiCallAsync. On each tick, a producer task scans the folder and fills a fresh
 * BlockingCollection while a consumer task drains it at the same time. The tick waits for both
 * tasks before the one-shot timer is restarted, so ticks do not overlap. The outbox path is read
 * from the bootstrap file on every tick.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using Topshelf.Logging;
using NorvaTra.Utilities;
using NorvaTra.BusinessLayer;
using NorvaTra.JsonEntities;
using NorvaTra.FileAgent;

namespace NorvaTra.SettingsHandler
{
    public class OutboxSettingsOrchestrator
    {
        private static readonly LogWriter _log = HostLogger.Get<OutboxSettingsOrchestrator>();
        /// <summary>
        /// The interval is given in milliseconds. A missing or non-numeric setting makes uint.Parse
        /// throw during type initialization, on first use of this class.
        /// </summary>
        private static uint timerIntervalValue = uint.Parse(AppConfigReader.Settings["ConfigSettingsFolderScanInterval"]);
        private static Timer jobTimer = new Timer();
        public static void StartPollingForOutboxSettingsFiles()
        {
            // The finally block restarts the one-shot timer even when the job throws, so polling
            // continues after a failed tick.
            jobTimer.Elapsed += (s, e) =>
            {
                try
                {
                    FetchAndProcessJobAsync();
                }
                finally
                {
                    jobTimer.Start();
                }
            };
            jobTimer.Interval = timerIntervalValue;
            jobTimer.AutoReset = false;
            jobTimer.Enabled = true;
        }
        private static void FetchAndProcessJobAsync()
        {
            // A new queue is created on each tick, so no file names carry over from one tick to
            // the next.
            using (BlockingCollection<string> blockingQueue = new BlockingCollection<string>())
            {
                _log.Debug($"FetchAndProcessJobAsyncInside Method ");
                using (var fetch = Task.Factory.StartNew(() => FetchJobTask(blockingQueue)))
                {
                    using (var process = Task.Factory.StartNew(() => ProcessJob(blockingQueue)))
                    {

                        Task.WaitAll(fetch, process);
                        _log.Debug($"FetchAndProcessJobAsync All Settings Files Processing Completed!");

                    }
                }
            }

        }
        private static void FetchJobTask(BlockingCollection<string> blockingQueue)
        {
            if (blockingQueue.Count > 0 && !blockingQueue.IsCompleted)
            {
                _log.Debug($"FetchAndProcessJobAsync Previous Batch of SettingFiles are under Processing, not performing FetchJob");
                return;
            }
            else if (blockingQueue.Count == 0)
            {
                // CompleteAdding runs in the finally block so that the consumer's loop ends even
                // when FetchJob returns early or throws.
                try { FetchJob(blockingQueue); }
                finally { blockingQueue.CompleteAdding(); }
            }


        }
        private static async void ProcessJob(BlockingCollection<string> blockingQueue)
        {
            // IsCompleted becomes true only after adding is complete and the queue is empty. Until
            // then, an empty TryTake leads to a 500 ms sleep before the next attempt.
            while (!blockingQueue.IsCompleted)
            {
                string settingfile;
                if (!blockingQueue.TryTake(out settingfile))
                {
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    _log.Debug($"ProcessJob Dequeued SettingsFile:{settingfile} for Processing");
                    // Each upload is waited on synchronously, so files are uploaded one after
                    // another in queue order. The upload receives the queued name with ".settings"
                    // appended.
                    ApiAgent.AgentApiCallAsync.ApiPostGatewayAgentCVSMFileUploadAsync(settingfile + ".settings").GetAwaiter().GetResult();
                    _log.Debug($"ProcessJob SettingsFile:{settingfile} - Processing Completed!");
                }
            }
        }
        private static void FetchJob(BlockingCollection<string> blockingQueue)
        {
            // The bootstrap file is read again on each tick, so a change to the outbox path takes
            // effect on the next scan.
            BootStrapJson bootStrapCredentials = PartnerConnectSA.ReadBootStrapFile();
            if (!Directory.Exists(bootStrapCredentials.serviceMonitorOuboxPath))
            {
                _log.Error($"FetchJob Directory: {bootStrapCredentials.serviceMonitorOuboxPath} does not exists!");
                return;
            }
            else
            {
                var files = AgentFileOperations.ScanOutBoxFolderForNewDevices(bootStrapCredentials.serviceMonitorOuboxPath, "*.settings");
                if (files.Count > 0)
                {
                    _log.Info($"FetchJob Total settings files to process Service Monitor outbox" + files.Count);
                    foreach (var file in files)
                    {
                        // Every added file can be taken by the consumer right away, so uploads may
                        // start while the rest of the list is still being queued.
                        blockingQueue.Add(file);
                        _log.Debug($"FetchJob Added SettingsFile:{file} to Queue!");
                    }
                }
                else
                    _log.Info($"No settings files found in service Monitor Oubox to process..");
            }


        }
    }
}
