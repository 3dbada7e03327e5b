/*
 * Polls the API on a timer for pending configuration operations and processes them. Each round
 * starts a producer task and a consumer task and waits for both. The producer fetches the
 * operations into a blocking queue, and the consumer takes them out and processes them one at a
 * time. The timer fires once per start and is restarted after each round, so rounds never overlap
 * and each interval counts from the end of the previous round.
 */
using NorvaTra.BusinessLayer.CumulocityAPI;
using NorvaTra.DataContracts.CumulocityAPIContracts;
using NorvaTra.Utilities;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Topshelf.Logging;

namespace NorvaTra.DeviceConfigurationHandler
{
    public class PendingConfigOperationOrchestrator
    {
        private static readonly LogWriter _log = HostLogger.Get<PendingConfigOperationOrchestrator>();
        /// <summary>
        /// Read once, when the type is first used; the timer interval is in milliseconds. A missing
        /// or non-numeric setting makes uint.Parse throw during type initialization.
        /// </summary>
        static uint timerIntervalValue = uint.Parse(AppConfigReader.Settings["PendingConfigOperationsPollInterval"]);
        private static System.Timers.Timer jobTimer = new System.Timers.Timer();
        

        public static void StartPollingForPendingDeviceOperations()
        {
            jobTimer.Elapsed += (s, e) =>
            {
                try
                {
                    FetchAndProcessJobAsync();
                }
                finally
                {
                    // Restarting in finally keeps polling going even when a round throws.
                    jobTimer.Start();
                }
            };

            jobTimer.Interval = timerIntervalValue;
            jobTimer.AutoReset = false;
            jobTimer.Enabled = true;
        }

        private static void FetchAndProcessJobAsync()
        {
            // The queue is disposed only after both tasks finish, because WaitAll sits inside its
            // using block.
            using (BlockingCollection<ConfigOperation> blockingQueue = new BlockingCollection<ConfigOperation>())
            {
                using (Task task1 = Task.Factory.StartNew(() =>
                {
                    // This must run even when FetchJob returns early or throws; otherwise IsCompleted
                    // never becomes true and the worker loops forever.
                    try { FetchJob(blockingQueue); }
                    finally { blockingQueue.CompleteAdding(); }
                }))
                {
                    using (Task task2 = Task.Factory.StartNew(() =>
                    {
                        ProcessJob(blockingQueue);
                    }))
                    {
                        // ProcessJob contains no await, so it runs to its end inside task2, and
                        // WaitAll returns only after the queue has been drained.
                        Task.WaitAll(task1, task2);
                        _log.Debug($"FetchAndProcessJobAsync All PendingDeviceConfigOperations Processing Completed!");
                    }
                }
            }
        }

        private async static void ProcessJob(BlockingCollection<ConfigOperation> blockingQueue)
        {
            // IsCompleted becomes true only once CompleteAdding has been called and the queue is
            // empty. TryTake without a timeout returns at once, so a queue that is empty but still
            // open is polled every 500 ms.
            while (!blockingQueue.IsCompleted)
            {
                ConfigOperation itemInfo;
                if (!blockingQueue.TryTake(out itemInfo))
                {
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    _log.Debug($"ProcessJob Dequeued operation:{itemInfo.id} for Device:{itemInfo.deviceId}");
                    PendingConfigOperationProcessor.Process(itemInfo);                    
                    _log.Debug($"ProcessJob operation:{itemInfo.id} for Device:{itemInfo.deviceId} - Processing Completed!");
                }
            }
        }

        private static void FetchJob(BlockingCollection<ConfigOperation> blockingQueue)
        {
            var deviceConfigOperation = NorvaTra.BusinessLayer.CumulocityAPI.DeviceOperations.GetAllPendingConfigOperations(PartnerConnectSA.AgentCredentials);
            // A null response and an empty list both add nothing; the caller's finally still
            // completes the queue.
            if (deviceConfigOperation == null)
            {
                _log.Debug($"FetchJob Invalid Response Schema for Operations from API, returning method");
                return;
            }
            if (deviceConfigOperation.operations == null || deviceConfigOperation.operations.Count == 0)
            {
                _log.Debug($"FetchJobNo Operations from API, returning method");
                return;
            }

            foreach (var item in deviceConfigOperation.operations)
            {
                blockingQueue.Add(item);
                _log.Debug($"FetchJob Added operation:{item.id} from Device:{item.deviceId} to Queue!");
            }
        }        
    }
}
