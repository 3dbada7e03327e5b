/*
 * Polls on a fixed interval for pending SM configuration operations and processes them one at a
 * time. On each timer tick, FetchJob asks the API for the pending list with the agent credentials
 * and feeds a shared BlockingCollection. At the same time, ProcessJob takes the operations in
 * order and passes each one to PendingSMConfigOperationProcessor.Process. The tick waits until
 * both tasks finish before the timer is armed again, so two polls never overlap.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;
using NorvaTra.DataContracts;
using NorvaTra.BusinessLayer.CumulocityAPI;
using NorvaTra.DataContracts.CumulocityAPIContracts;
using NorvaTra.Utilities;
using static NorvaTra.Utilities.AppConfigReader;

namespace NorvaTra.DeviceConfigurationHandler
{
    public class PendingSMConfigOperationOrchestrator
    {
        private static readonly Topshelf.Logging.LogWriter _log = Topshelf.Logging.HostLogger.Get<PendingSMConfigOperationOrchestrator>();
        /// <summary>
        /// This is read once, at static initialization. A value that uint.Parse rejects makes that
        /// initialization fail. Zero is rejected later, when it is assigned to Interval.
        /// </summary>
        private static uint timerIntervalValue = uint.Parse(AppConfigReader.Settings["PendingSMConfigOperationsPollInterval"]);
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
                    // The one-shot timer is re-armed in finally, so polling continues after a
                    // failed run. The next poll starts one full interval after the previous run
                    // ends.
                    jobTimer.Start();
                }
            };
            jobTimer.Interval = timerIntervalValue;
            jobTimer.AutoReset = false;
            jobTimer.Enabled = true;
        }

        private static void FetchAndProcessJobAsync()
        {
            // FetchJob fills the queue while ProcessJob drains it at the same time. CompleteAdding
            // is called even on early return or an exception, so the consumer can finish on an
            // empty fetch.
            using (BlockingCollection<SMConfigOperation> blockingQueue = new BlockingCollection<SMConfigOperation>())
            using (Task taskA = Task.Factory.StartNew(() => { try { FetchJob(blockingQueue); } finally { blockingQueue.CompleteAdding(); } }))
            using (Task taskB = Task.Factory.StartNew(() => ProcessJob(blockingQueue)))
            {
                Task.WaitAll(taskA, taskB);
                _log.Debug("FetchAndProcessJobAsync All PendingDeviceSMConfigOperations Processing Completed!");
            }
        }

        private static async void ProcessJob(BlockingCollection<SMConfigOperation> blockingQueue)
        {
            // IsCompleted becomes true only after CompleteAdding has been called and the queue is
            // empty. Items added before an exception in FetchJob are therefore still drained.
            while (!blockingQueue.IsCompleted)
            {
                SMConfigOperation obj;
                if (!blockingQueue.TryTake(out obj))
                {
                    // TryTake without a timeout returns at once when the queue is empty, so the
                    // loop waits 500 ms between checks instead of spinning.
                    Thread.Sleep(500);
                }
                else
                {
                    _log.Debug("ProcessJob Dequeued operation:" + obj.id + " for Device:" + obj.deviceId);
                    PendingSMConfigOperationProcessor.Process(obj);
                    _log.Debug("ProcessJob operation:" + obj.id + " for Device:" + obj.deviceId + " - Processing Completed!");
                }
            }
        }

        private static void FetchJob(BlockingCollection<SMConfigOperation> blockingQueue) {
            SMConfigOperations operationsObj = NorvaTra.BusinessLayer.CumulocityAPI.DeviceOperations.GetAllPendingSMConfigOperations(PartnerConnectSA.AgentCredentials);

            // A null response and an empty list both add nothing. The caller's CompleteAdding then
            // lets ProcessJob end without processing anything.
            if (operationsObj == null)
            {
                _log.Debug("FetchJob Invalid Response Schema for Operations from API, returning method");
                return;
            }

            if (operationsObj.operations == null || operationsObj.operations.Count == 0)
            {
                _log.Debug("FetchJob No Operations from API, returning method");
                return;
            }

            foreach (SMConfigOperation item in operationsObj.operations)
            {
                blockingQueue.Add(item);
                _log.Debug("FetchJob Added operation:" + item.id + " from Device:" + item.deviceId + " to Queue!");
            }
        }
    }
}
