using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using NorvaTra.ApiAgent;
using RestSharp;
using Topshelf.Logging;

namespace NorvaTra.BusinessLayer
{
    public class CumulocityAPIForLog
    {
        private static readonly LogWriter _log = HostLogger.Get<CumulocityAPIForLog>();

        /// <summary>
        /// Uploads a log file to the platform's binaries; the binary's Location as the one response
        /// header the callers read, null when the upload failed.
        /// </summary>
        public static List<Parameter> SendLogFile(AgentGatewayCredentials credentials, string filePath)
        {
            try
            {
                string jsonSerialize = JsonConvert.SerializeObject(new { name = Path.GetFileName(filePath), type = "application/octet-stream" });
                string location = AgentApiCall.ApiPostGatewayAgentCredentialUpdateFileUpload(credentials, filePath, jsonSerialize, new FileInfo(filePath).Length.ToString());
                return location == "" ? null : new List<Parameter> { new Parameter("Location", location, ParameterType.HttpHeader) };
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return null;
            }
        }
    }
}
