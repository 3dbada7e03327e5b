 /*
  * Polls the Service Monitor and Service Tool outbox folders on a timer and feeds a bounded batch
  * of *_config.xml paths to ConfigXMLFileProcessor.Process. On each tick the hierarchy config is
  * loaded if needed, FetchJob fills a BlockingCollection, and the collection is marked complete
  * before ProcessJob starts draining it. ProcessJob runs one task per file and waits for all of
  * them, so the timer restarts only after the whole batch ends. Files left in an outbox are picked
  * up again on a later tick.
  */
 using NorvaTra.FileAgent;
using NorvaTra.BusinessLayer;
using NorvaTra.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Topshelf.Logging;
using System.Timers;

namespace NorvaTra.ConfigXMLHandler
{
    public class ConfigXMLOrchestrator
    {
        private static readonly LogWriter _log = HostLogger.Get<ConfigXMLOrchestrator>();
        /// <summary>
        /// Read once, when the class is first used, as the pause in milliseconds between ticks; a
        /// missing or non-numeric setting fails the class's static initialization.
        /// </summary>
        private static uint timerIntervalValue = uint.Parse(AppConfigReader.Settings["ConfigFolderScanInterval"]);
        private static System.Timers.Timer jobTimer = new System.Timers.Timer();

        public static void StartPollingForOutboxConfigFiles()
        {
            jobTimer.Interval = timerIntervalValue;
            // AutoReset is off and the handler waits for the tick's files, then restarts the timer in
            // its finally block, so ticks never overlap and the interval is counted from the end of
            // the last tick.
            jobTimer.AutoReset = false;
            jobTimer.Enabled = true;
            jobTimer.Elapsed += (object s, ElapsedEventArgs e) =>
            {
                try
                {
                    // If the hierarchy config still isn't loaded, the tick does nothing and
                    // loading is tried again on the next tick.
                    if (!PartnerConnectSA.hierarchyConfigInitialized)
                        PartnerConnectSA.GetOrUpdateHierarchyConfig();
                    if (PartnerConnectSA.hierarchyConfigInitialized)
                        FetchAndProcessJobAsync().Wait();
                }
                finally
                {
                    // Runs even when the batch throws, so one failed tick does not stop polling.
                    jobTimer.Start();
                }
            };
        }
        private static async Task FetchAndProcessJobAsync()
        {
            using var blockingQueue = new BlockingCollection<string>();
            // Fetching finishes and CompleteAdding is called before processing begins, so
            // ProcessJob sees a fixed batch and its loop ends once that batch is drained.
            await Task.Run(() =>
            {
                FetchJob(blockingQueue);
                blockingQueue.CompleteAdding();
            });
            await Task.Run(() =>
            {
                return ProcessJob(blockingQueue);
            });
            _log.Debug("FetchAndProcessJobAsync All Config Files Processing Completed!");
        }

        private static async Task ProcessJob(BlockingCollection<String> blockingQueue)
        {
            List<Task> fileProcessingTasks = new List<Task>();
            while (!blockingQueue.IsCompleted)
            {
                if (!blockingQueue.TryTake(out var configFile))
                {
                    // Reached only while the queue is empty and not yet marked complete.
                    Thread.Sleep(500);
                }
                else
                {
                    _log.Debug("ProcessJob Dequeued ConfigFile:" + configFile + " for Processing");
                    // configFile is a new variable on each pass through the loop, so each task
                    // keeps its own path.
                    Task fileProcessingTask = Task.Run(() =>
                    {
                        ConfigXMLFileProcessor.Process(configFile); 
                        _log.Debug("ProcessJob ConfigFile:" + configFile + " - Processing Completed!");
                    });

                    fileProcessingTasks.Add(fileProcessingTask);
                }
            }
            await Task.WhenAll(fileProcessingTasks.ToArray());
        }

        /// <summary>
        /// Builds one batch of at most ConfigFolderBatchSize paths, using 10 when the setting is
        /// missing or not an integer. A folder is scanned only when its tool is installed. When
        /// both folders have files the batch is split evenly, and a folder with fewer than half
        /// gives its unused share to the other.
        /// </summary>
        private static void FetchJob(BlockingCollection<string> blockingQueue)
        {
            var bootStrapData = PartnerConnectSA.ReadBootStrapFile();
            List<string> FilesToProcess = new List<string>();
            List<string> XMLFilesPolledFromServiceMonitor = new List<string>();
            List<string> XMLFilesPolledFromServiceTool = new List<string>();
            if (PartnerConnectSA.isSMInstalled)
                XMLFilesPolledFromServiceMonitor = AgentFileOperations.ScanForFilesFIFO(bootStrapData.serviceMonitorOuboxPath, "*_config.xml");
            if (PartnerConnectSA.isSTInstalled)
                XMLFilesPolledFromServiceTool = AgentFileOperations.ScanForFilesFIFO(bootStrapData.serviceToolOutboxPath, "*_config.xml");
            int To_Fetch_From_Queue = 10;
            if (!int.TryParse(AppConfigReader.Settings["ConfigFolderBatchSize"], out To_Fetch_From_Queue))
                To_Fetch_From_Queue = 10;

            int xmlFilesPolledFromServiceMonitorCount = XMLFilesPolledFromServiceMonitor.Count;
            int xmlFilesPolledFromServiceToolCount = XMLFilesPolledFromServiceTool.Count;

            if (xmlFilesPolledFromServiceMonitorCount > 0 && xmlFilesPolledFromServiceToolCount == 0)
            {
                FilesToProcess = XMLFilesPolledFromServiceMonitor.Take(To_Fetch_From_Queue).ToList();
            }
            else if (xmlFilesPolledFromServiceToolCount > 0 && xmlFilesPolledFromServiceMonitorCount == 0)
            {
                FilesToProcess = XMLFilesPolledFromServiceTool.Take(To_Fetch_From_Queue).ToList();
            }
            else if (xmlFilesPolledFromServiceMonitorCount > 0 && xmlFilesPolledFromServiceToolCount > 0)
            {
                // With a batch size of 10: 7 Monitor and 8 Tool files give 5 + 5, 2 Monitor and 20
                // Tool give 2 + 8, and 7 Monitor and 3 Tool give 3 + 7. Integer halving means a
                // size of 9 takes only 4 + 4 when both folders have at least 4.
                if (
                    xmlFilesPolledFromServiceMonitorCount >= (To_Fetch_From_Queue / 2) &&
                    xmlFilesPolledFromServiceToolCount >= (To_Fetch_From_Queue / 2)
                )
                {
                    FilesToProcess = XMLFilesPolledFromServiceMonitor.Take(To_Fetch_From_Queue / 2).ToList();
                    FilesToProcess.AddRange(
                        XMLFilesPolledFromServiceTool.Take(To_Fetch_From_Queue / 2).ToList()
                    );
                }
                else if (xmlFilesPolledFromServiceMonitorCount < (To_Fetch_From_Queue / 2))
                {
                    FilesToProcess = XMLFilesPolledFromServiceMonitor.Take(xmlFilesPolledFromServiceMonitorCount).ToList();
                    FilesToProcess.AddRange(
                        XMLFilesPolledFromServiceTool.Take(To_Fetch_From_Queue - xmlFilesPolledFromServiceMonitorCount).ToList()
                    );
                }
                else if (xmlFilesPolledFromServiceToolCount < (To_Fetch_From_Queue / 2))
                {
                    FilesToProcess = XMLFilesPolledFromServiceTool.Take(xmlFilesPolledFromServiceToolCount).ToList();
                    FilesToProcess.AddRange(
                        XMLFilesPolledFromServiceMonitor.Take(To_Fetch_From_Queue - xmlFilesPolledFromServiceToolCount).ToList()
                    );
                }
            }
            else
            {
                _log.Info("No files found in service Monitor/Tool Outbox to process..");
            }

            // Monitor files are queued ahead of Tool files, except when the Tool folder had fewer
            // than half a batch, in which case Tool files come first.
            foreach (string filePath in FilesToProcess)
            {
                blockingQueue.Add(filePath);
                _log.Debug("FetchJob Added ConfigFile:" + filePath + " to Queue!");
            }
        }

    }
}
