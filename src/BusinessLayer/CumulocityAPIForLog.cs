using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
using NorvaTra.ApiAgent;
using RestSharp;
using RestSharp.Authenticators;
using Topshelf.Logging;

namespace NorvaTra.BusinessLayer
{
    public class CumulocityAPIForLog
    {
        private static readonly LogWriter _log = HostLogger.Get<CumulocityAPIForLog>();

        /// <summary>
        /// Uploads a log file to the platform's binaries; the response headers (the Location of the
        /// binary among them), null when the upload failed.
        /// </summary>
        public static List<Parameter> SendLogFile(AgentGatewayCredentials credentials, string filePath)
        {
            try
            {
                var client = new RestClient(credentials.tenant_url + "inventory/binaries");
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(credentials.tenant_id + "/" + credentials.user_id, credentials.password);
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddHeader("Accept", "*/*");
                request.AddParameter("object", JsonConvert.SerializeObject(new { name = Path.GetFileName(filePath), type = "application/octet-stream" }));
                request.AddFile("file", filePath);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + " uploaded " + filePath + " Response Code:" + response.StatusCode.ToString());
                    return new List<Parameter>(response.Headers);
                }
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " " + filePath + " Response Code:" + response.StatusCode.ToString());
                return null;
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return null;
            }
        }
    }
}
