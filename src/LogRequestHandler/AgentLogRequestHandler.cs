/*
 * Handles a log-file request operation by uploading the most recently written file from the
 * application's logs folder and reporting the operation as SUCCESSFUL.
 * CumulocityAPIForLog.SendLogFile performs the upload, and the Location header of its response
 * becomes the uploaded file's address. That address and the file name go into an
 * OperationSuccessfulStatus, which SetDeviceOperationSuccessfulStatus sends. A null input, an
 * empty folder, a missing response or a missing Location header ends the run after logging, and no
 * status is sent in those cases.
 */
using System;
using System.IO;
using System.Configuration;
using System.Linq;

using RestSharp;
using Topshelf.Logging;

using NorvaTra.BusinessLayer;
using NorvaTra.DataContracts.CumulocityAPIContracts;

namespace NorvaTra.LogRequestHandler
{
    public class AgentLogRequestHandler
    {
        private static readonly string ApplicationPath = ConfigurationManager.AppSettings.Get("ApplicationPath");

        private static readonly LogWriter _log = HostLogger.Get<AgentLogRequestHandler>();
        
        /// <summary>
        /// Produces local time with its UTC offset, where zzz writes the offset with a colon
        /// between hours and minutes, for example +02:00.
        /// </summary>
        private static readonly String timeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'sszzz";

        /// <summary>
        /// A null argument returns at once, but any non-null argument that is not an Operation
        /// makes the cast below throw InvalidCastException, because nothing here catches it.
        /// </summary>
        public static void Process(Object operationObj)
        {
            if (operationObj == null)
            {
                return;
            }

            bool setOperationSuccessfulStatus = false ;
            Operation agentOperation = (Operation)operationObj;
            String operationID = agentOperation.id;
            
            _log.Info($"Process Processing agent logfile request for operation:{operationID} on Agent:{agentOperation.deviceId}");

            var logFolderPath = Path.Combine(ApplicationPath, "logs");
            var directory = new DirectoryInfo(logFolderPath);
            // Sorting by LastWriteTime descending and taking the first entry selects the newest
            // file. If the folder does not exist, GetFiles throws DirectoryNotFoundException, and
            // this method does not catch it.
            var myFile = (from f in directory.GetFiles()
                          orderby f.LastWriteTime descending
                          select f).FirstOrDefault();
            if(myFile == null)
            {
                _log.Error($"Process Could not find log file in path [{logFolderPath}] for operation:{operationID} on Agent:{agentOperation.deviceId}");
                return;
            }

            _log.Info($"Process Uploading agent logfile [{myFile.Name}] for operation:{operationID} on Agent:{agentOperation.deviceId}");

            // The upload uses the shared PartnerConnectSA.AgentCredentials, and a null result is
            // treated as an upload failure.
            var uploadFileResponseHeader = CumulocityAPIForLog.SendLogFile(
                PartnerConnectSA.AgentCredentials, 
                myFile.FullName
                );

            if (uploadFileResponseHeader != null)
            {
                // Header names are compared after ToUpper, so "Location", "location" and
                // "LOCATION" all match, and only the first matching header is used.
                Parameter uploadFileResponseLocationHeader = uploadFileResponseHeader.FirstOrDefault(h => h.Name.ToUpper().Equals("LOCATION"));
                if (uploadFileResponseLocationHeader == null || uploadFileResponseLocationHeader.Value == null)
                {
                    _log.Error($"Process LOCATION Header not present in response of LOGS file Upload for {myFile.FullName}");
                    return;
                }
                // The header value is cast directly, so this assumes the Value holds a string; any
                // other type throws InvalidCastException.
                String uploadedFileLocation = (String)uploadFileResponseLocationHeader.Value;
                
                OperationSuccessfulStatus operationSuccessfulStatus = new OperationSuccessfulStatus();
                operationSuccessfulStatus.status = "SUCCESSFUL";
                operationSuccessfulStatus.c8y_Command = new C8yCommand();
                operationSuccessfulStatus.c8y_Command.result = uploadedFileLocation;
                C8yLogfileRequestAgentOperationSuccessfulStatus logfileRequest = new C8yLogfileRequestAgentOperationSuccessfulStatus();
                operationSuccessfulStatus.c8y_LogfileRequest = logfileRequest;
                // dateFrom and dateTo get the same timestamp, taken at the moment the status is
                // built and not from the file's write time.
                String currentOperationDateTime = DateTime.Now.ToString(timeFormat);
                logfileRequest.dateFrom = currentOperationDateTime;
                logfileRequest.dateTo = currentOperationDateTime;
                operationSuccessfulStatus.c8y_LogfileRequest.file = uploadedFileLocation;
                // Path.GetFileName keeps only the name, so a file at logs\agent.log is reported as
                // "agent.log".
                operationSuccessfulStatus.c8y_LogfileRequest.logFile = Path.GetFileName(myFile.FullName);

                setOperationSuccessfulStatus = BusinessLayer.CumulocityAPI.DeviceOperations.SetDeviceOperationSuccessfulStatus(PartnerConnectSA.AgentCredentials, operationID, operationSuccessfulStatus);
            }
            else
            {
                _log.Error($"Process Upload file error, no response headers, for operation:{operationID} on Agent:{agentOperation.deviceId}");
            }

            // The flag stays false on the null-response path as well, so that path also logs the
            // "failed" message.
            if(setOperationSuccessfulStatus)
            {
                _log.Debug($"Process Set SUCCESSFUL Status successful for operation:{operationID} on Agent:{agentOperation.deviceId}");
            }
            else
            {
                _log.Debug($"Process Set SUCCESSFUL Status failed for operation:{operationID} on Agent:{agentOperation.deviceId}");
            }
        }
    }
}
