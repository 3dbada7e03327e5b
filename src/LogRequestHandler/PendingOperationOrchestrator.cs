/*
 * Polls the remote API for all pending device operations and dispatches each one: operations for
 * the agent's own device go to AgentLogRequestHandler, all others to PendingOperationProcessor. A
 * one-shot timer runs FetchAndProcessJobAsync, where a producer task fetches and queues the
 * operations and a consumer task handles them one at a time. The timer restarts only once both
 * finish, so polls never overlap.
 */
using NorvaTra.DataContracts.CumulocityAPIContracts;
using NorvaTra.Utilities;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Topshelf.Logging;
using CumulocityAPI = NorvaTra.BusinessLayer.CumulocityAPI;

namespace NorvaTra.LogRequestHandler
{
    public class PendingOperationOrchestrator
    {
        static readonly LogWriter _log = HostLogger.Get<PendingOperationOrchestrator>();
        public static void StartPollingForPendingDeviceOperations()
        {
            _log.Info("Starting poll for PendingDeviceOperations ....");
            // With AutoReset off, the finally restarts the timer only after a whole run, even a
            // failed one; calling this twice would attach a second handler.
            jobTimer.Elapsed += (s, e) => { try { FetchAndProcessJobAsync(); } finally { jobTimer.Start(); } };
            // In milliseconds, taken from PendingOperationsPollInterval; the pause counts from the
            // end of each run.
            jobTimer.Interval = timerIntervalValue;
            jobTimer.AutoReset = false;
            jobTimer.Enabled = true;
        }

        /// <summary>
        /// Parsed once at type initialization, so a missing or non-numeric value throws there and
        /// the type cannot be used.
        /// </summary>
        static uint timerIntervalValue = uint.Parse(AppConfigReader.Settings["PendingOperationsPollInterval"]);

        static System.Timers.Timer jobTimer = new System.Timers.Timer();

        /// <summary>
        /// Blocks on WaitAll, which keeps the timer from restarting mid-run.
        /// </summary>
        static void FetchAndProcessJobAsync()
        {
            using (var blockingQueue = new BlockingCollection<Operation>())
            {
                using (var addTask = Task.Factory.StartNew(() =>
                                                            {
                                                                // CompleteAdding must run even when FetchJob returns
                                                                // early or throws, otherwise the consumer never sees
                                                                // IsCompleted.
                                                                try { FetchJob(blockingQueue); }
                                                                finally { blockingQueue.CompleteAdding(); }
                                                            }))
                using (var takeTask = Task.Factory.StartNew(() => {
                                                            ProcessJob(blockingQueue);
                                                        }))
                Task.WaitAll(addTask, takeTask);
                _log.Debug($"FetchAndProcessJobAsync All PendingLogFileOperations Processing Completed!");
            }
        }

        /// <summary>
        /// The method runs to completion inside the task, so WaitAll covers it, and an exception
        /// ends the task rather than the process.
        /// </summary>
        private static void ProcessJob(BlockingCollection<Operation> blockingQueue)
        {
            // True only after CompleteAdding and an empty queue, so items added just before
            // completion are still handled.
            while (!blockingQueue.IsCompleted)
            {
                Operation logRequestOperation;
                if (!blockingQueue.TryTake(out logRequestOperation))
                {
                    // TryTake returns at once on an empty queue; the half-second sleep stops the
                    // loop from spinning.
                    Thread.Sleep(500);
                }
                else
                {
                    _log.Debug($"ProcessJob Dequeued operation:{logRequestOperation.id} for Device:{logRequestOperation.deviceId}");
                    // An exact, case-sensitive string match against the agent's own DeviceID
                    // decides the handler.
                    if (logRequestOperation.deviceId == PartnerConnectSA.AgentCredentials.DeviceID)
                        AgentLogRequestHandler.Process(logRequestOperation);
                    else
                        PendingOperationProcessor.Process(logRequestOperation);
                    _log.Debug($"ProcessJob operation:{logRequestOperation.id} for Device:{logRequestOperation.deviceId} - Processing Completed!");
                }
            }
        }

        private static void FetchJob(BlockingCollection<Operation> blockingQueue)
        {
            // One call returns the whole pending set, and null is logged as an invalid response.
            DeviceOperations pendingLogReqOperations = CumulocityAPI.DeviceOperations.GetAllPendingDeviceOperations(PartnerConnectSA.AgentCredentials);

            if (pendingLogReqOperations == null)
            {
                _log.Debug("FetchJob Invalid Response Schema for Operations from API, returning method");
                return;
            }

            // Both early returns leave the queue empty; the producer's finally still completes it,
            // so the consumer exits.
            if (pendingLogReqOperations.operations == null || pendingLogReqOperations.operations.Count == 0)
            {
                _log.Debug("FetchJob No Operations from API, returning method");
                return;
            }

            // Queued in the order the API listed them, which is also the order they are handled.
            foreach (Operation logRequestOperation in pendingLogReqOperations.operations)
            {
                blockingQueue.Add(logRequestOperation);
                _log.Debug($"FetchJob Added operation:{logRequestOperation.id} from Device:{logRequestOperation.deviceId} to Queue!");
            }
        }
    }
}
