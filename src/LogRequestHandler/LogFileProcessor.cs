/*
 * Matches a log file found on disk to its device and to that device's executing log-file-request
 * operations on the remote API. If no such operation exists, it creates one and marks it
 * executing, leaving the file in place. If some exist, it uploads the file, records the upload's
 * Location header as the result on each operation, and deletes the file once every update
 * succeeds. Exceptions inside the try are logged and swallowed, so the calling queue loop carries
 * on.
 */
using Newtonsoft.Json;
using NorvaTra.BusinessLayer;
using NorvaTra.DataContracts;
using NorvaTra.DataContracts.CumulocityAPIContracts;
using NorvaTra.DataContracts.Responses;
using NorvaTra.Utilities;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Topshelf.Logging;
using CumulocityAPI = NorvaTra.BusinessLayer.CumulocityAPI;

namespace NorvaTra.LogRequestHandler
{
    public class LogFileProcessor
    {
        private static readonly LogWriter _log = HostLogger.Get<LogFileProcessor>();
        /// <summary>
        /// Called from LogFileUploadOrchestrator.ProcessJob with a full file path.
        /// </summary>
        public static void Process(object logFileProcessObj)
        {
            if (logFileProcessObj == null) { return; }
            string logFilePath = (string)logFileProcessObj;
            string deviceId = string.Empty;
            string tmpDelimeter = "-";
            string SerialNum = string.Empty;
            string logFile = string.Empty;
            try
            {
                if (Path.GetFileName(logFilePath).Contains(tmpDelimeter))
                {
                    // Splits on both '-' and '_'. For "PMP-A100_log.txt" the parts are "PMP",
                    // "A100" and "log.txt", so logFile is "PMP" and SerialNum is "A100".
                    string[] deviceInfo = Path.GetFileName(logFilePath).Split(new char[] { '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
                    // With fewer than two parts, both stay empty and the lookup below runs with an
                    // empty serial.
                    if (deviceInfo != null && deviceInfo.Length > 1)
                    {
                        logFile = deviceInfo[0];
                        SerialNum = deviceInfo[1];
                    }
                }
                // The lookup yields a comma-separated record or null; the device id is its second
                // field, so "x,4711" gives "4711".
                string deviceResponse = PartnerConnectSA.SerialNumberExists(SerialNum);
                string[] deviceResponseArr;
                if (deviceResponse != null)
                {
                    deviceResponseArr = deviceResponse.Split(",");
                    // A one-field result leaves the device id empty.
                    if (deviceResponseArr != null && deviceResponseArr.Length > 1)
                    {
                        deviceId = deviceResponseArr[1];
                    }
                }


                // A null reply ends the run and keeps the file for the next scan.
                DeviceOperationsForLogFileRequest pendingLogReqOperations = CumulocityAPI.DeviceOperations.GetExecutingLogFileReqOperations(PartnerConnectSA.AgentCredentials, deviceId);
                if (pendingLogReqOperations == null)
                {
                    _log.Debug($"Process No response from API - DEVICE_OPERATIONS_GET_EXECUTING_LOGFILEREQ_URI for DeviceID:{deviceId} , returning method");
                    return;
                }

                bool resultCode = true;
                // With no executing request yet, a new one is created and set executing, so a
                // later scan can pair this file with it in the upload branch.
                if (pendingLogReqOperations.operations == null || pendingLogReqOperations.operations.Count == 0)
                {
                    DeviceOperation deviceLogRequest = new DeviceOperation();
                    deviceLogRequest.c8y_LogfileRequest = new C8yLogfileRequestDeviceOperation();
                    // Both dates are the current UTC time, lines are capped at 1000 and no search
                    // text is set.
                    deviceLogRequest.c8y_LogfileRequest.dateFrom = DateTime.UtcNow;
                    deviceLogRequest.c8y_LogfileRequest.dateTo = DateTime.UtcNow;
                    deviceLogRequest.c8y_LogfileRequest.maximumLines = 1000;
                    deviceLogRequest.c8y_LogfileRequest.searchText = "";
                    // "PMP" becomes "PMP device log"; PendingOperationProcessor strips "device
                    // log" from this field to recover the device type.
                    deviceLogRequest.c8y_LogfileRequest.logFile = logFile + " device log";
                    deviceLogRequest.description = "Log file request";
                    deviceLogRequest.deviceId = deviceId;
                    NewDeviceResponse deviceResponseObj = CumulocityAPI.DeviceOperations.CreateDeviceOperation(PartnerConnectSA.AgentCredentials, deviceLogRequest);
                    if ( deviceResponseObj == null)
                    {
                        _log.Error($"Process API Call Error --> NewDeviceOperation for Log File request NOT Created for DeviceID:{deviceId}, returning method");
                        return;
                    }

                    
                    // The executing state is what GetExecutingLogFileReqOperations returns on the
                    // next pass.
                    CumulocityAPI.DeviceOperations.SetDeviceOperationExecutingStatus(PartnerConnectSA.AgentCredentials, deviceResponseObj.id);
                    
                }
                else
                {
                    // A null header list means no upload took place, which skips both the status
                    // updates and the delete below.
                    List<Parameter> lstHeaders = CumulocityAPIForLog.SendLogFile(PartnerConnectSA.AgentCredentials, logFilePath);
                    if (lstHeaders != null)
                    {
                        // Header names are compared upper-cased, so "Location" and "location" both
                        // match.
                        Parameter locationHeader = lstHeaders.FirstOrDefault(h => h.Name.ToUpper().Equals("LOCATION"));
                        if (locationHeader == null || locationHeader.Value == null)
                        {
                            _log.Error($"Process LOCATION Header not present in response of LOGS file Upload for {logFilePath}");
                            return;
                        }

                        // The Location value goes unchanged into both the command result and the
                        // file field.
                        string eventId = (string)locationHeader.Value;
                        OperationSuccessfulStatus operationSuccessfulStatus = new OperationSuccessfulStatus();
                        operationSuccessfulStatus.status = "SUCCESSFUL";
                        operationSuccessfulStatus.c8y_Command = new C8yCommand();
                        operationSuccessfulStatus.c8y_Command.result = eventId;
                        operationSuccessfulStatus.c8y_LogfileRequest = new C8yLogfileRequestOperationSuccessfulStatus();
                        operationSuccessfulStatus.c8y_LogfileRequest.file = eventId;
                        // Holds only the file name, without its folder.
                        operationSuccessfulStatus.c8y_LogfileRequest.logFile = Path.GetFileName(logFilePath);

                        // One upload serves every executing operation, and each one receives the
                        // same status object.
                        foreach (LogFileRequestOperation logFileOperation in pendingLogReqOperations.operations)
                        {
                            // The first failed update returns at once, leaving later operations
                            // unchanged and the file on disk.
                            resultCode = resultCode && CumulocityAPI.DeviceOperations.SetDeviceOperationSuccessfulStatus(PartnerConnectSA.AgentCredentials, logFileOperation.id, operationSuccessfulStatus);
                            if (resultCode)
                            {
                                _log.Debug($"Process Set SUCCESSFUL Status successful for operation:{logFileOperation.id} File:{logFilePath}");
                            }
                            else
                            {
                                _log.Error($"Process Set SUCCESSFUL Status failed for operation:{logFileOperation.id} on File:{logFilePath}");
                                return;
                            }
                        }
                    }

                    // The file is deleted only when it was uploaded and every status update
                    // succeeded; otherwise a later scan takes it up again.
                    if (resultCode && lstHeaders != null)
                    {
                        // delete log file
                        if (File.Exists(logFilePath))
                        {
                            File.Delete(logFilePath);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Logged with the device id, which is still empty if the exception came before the
                // lookup set it.
                _log.Error($"Process {ex.Message} for DeviceID:{deviceId}");
            }
            
        }
    }
}
