/*
 * Handles one pending operation for a device other than the agent. It marks the operation
 * executing, looks up the device's serial number and derives the device type from the requested
 * logfile name. When isSMInstalled is set, it has LogRequestFileGenerator write a request file
 * into serviceMonitorInboxPath. The operation stays executing, the state LogFileProcessor searches
 * for when a log file arrives, and exceptions are logged, not rethrown.
 */
using NorvaTra.DataContracts;
using NorvaTra.DataContracts.CumulocityAPIContracts;
using NorvaTra.JsonEntities;
using NorvaTra.Utilities;
using System;
using Topshelf.Logging;
using CumulocityAPI = NorvaTra.BusinessLayer.CumulocityAPI;
using Operation = NorvaTra.DataContracts.CumulocityAPIContracts.Operation;

namespace NorvaTra.LogRequestHandler
{
    public class PendingOperationProcessor
    {
        private static readonly LogWriter _log = HostLogger.Get<PendingOperationProcessor>();
        public static void Process(object operationObj)
        {
            if (operationObj == null) { return; }
            Operation operation = (Operation)operationObj;
            DeviceCacheInfo deviceInfo = new DeviceCacheInfo();
            deviceInfo.DeviceID = operation.deviceId;
            string deviceType = String.Empty;
            try
            {
                // Runs before the checks below, and a failure is only logged, so processing
                // continues either way.
                if (CumulocityAPI.DeviceOperations.SetDeviceOperationExecutingStatus(PartnerConnectSA.AgentCredentials, operation.id))
                {
                    _log.Debug($"Process Set EXECUTING Status successful for operation:{operation.id} on Device:{operation.deviceId}");
                }
                else
                {
                    _log.Debug($"Process Set EXECUTING Status failed for operation:{operation.id} on Device:{operation.deviceId}");
                    
                }

                // Returns a comma-separated record or null, with the serial as its first field,
                // e.g. "A100,4711" gives "A100". Without a serial, the generator writes nothing.
                string deviceResult = PartnerConnectSA.DeviceIdExists(operation.deviceId);
                if (deviceResult != null)
                {
                    
                    string[] deviceResultArr = deviceResult.Split(",");
                    if (deviceResultArr != null && deviceResultArr.Length >= 1)
                    {
                        deviceInfo.SerialNumber = deviceResultArr[0];
                    }
                }

                if (operation.c8y_LogfileRequest == null )
                {
                    _log.Debug($"Process Error:{operation.deviceId} has no LogFileRequest, returning method");
                    return;
                }

                if (string.IsNullOrEmpty(operation.c8y_LogfileRequest.logFile))
                { 
                    _log.Debug($"Process Error:{operation.deviceId} has logFile entry as null, returning method");
                    return;
                }

                // "PMP device log" lower-cases to "pmp device log", loses "device log" and trims
                // to "pmp"; the generator upper-cases it back to match.
                deviceType = operation.c8y_LogfileRequest.logFile.ToLower().Replace("device log", "").Trim();
                deviceInfo.DeviceType = deviceType;

                // Read on each call, so the inbox path follows the current bootstrap file.
                BootStrapJson bootStrapJson = PartnerConnectSA.ReadBootStrapFile();
                if (PartnerConnectSA.isSMInstalled)
                    LogRequestFileGenerator.GenerateLogRequestXmlFile(deviceInfo, bootStrapJson.serviceMonitorInboxPath);
                
            }
            catch (Exception ex)
            {
                _log.Error($"Process {ex.Message} for operation:{operation.id} on Device:{operation.deviceId}");
            }
        }
    }
}
