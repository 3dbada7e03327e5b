/*
 * Two static helpers for device configuration. The first joins the file name that a download call
 * returns to the output folder. The second sends a JSON body by HTTP PUT to a device's managed
 * object. The PUT builds its request from the agent credentials that PartnerConnectSA holds, so it
 * works only after Start has set them. It uses the shared HttpClient in AppObjects and blocks
 * until the response arrives.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using NorvaTra.ApiAgent;
using NorvaTra.Constants;
using NorvaTra.Utilities;
using Topshelf.Logging;

namespace NorvaTra.BusinessLayer
{
    public class CumulocityAPIForConfig
    {
        private static readonly LogWriter _log = HostLogger.Get<CumulocityAPIForConfig>();

        /// <summary>
        /// Downloads the file at url into outputDir under the name its Content-Disposition gives;
        /// its path, "" when the download failed.
        /// </summary>
        public static string DownloadConfigFile(AgentGatewayCredentials credentials, string url, string outputDir)
        {
            // The download call gets the folder with a separator appended, e.g. "C:\cfg" is passed
            // as "C:\cfg\". Path.Combine then joins the returned name to outputDir itself, so
            // "x.xml" gives "C:\cfg\x.xml"; an empty or null name gives "".
            string fileName = AgentApiCall.ApiGetGatewayAgentDownloadFileLandeRa(credentials, url, outputDir + Path.DirectorySeparatorChar);
            return string.IsNullOrEmpty(fileName) ? "" : Path.Combine(outputDir, fileName);
        }

        /// <summary>
        /// Puts the fragments of data on the device's managed object; true when the platform
        /// accepted them.
        /// </summary>
        public static bool UpdateDeviceConfigManagedObject(string deviceId, object data)
        {
            try
            {
                AgentGatewayCredentials credentials = PartnerConnectSA.AgentCredentials;
                // TrimEnd drops trailing slashes from the tenant URL before the endpoint path is
                // appended, with its {deviceID} placeholder replaced by the id.
                string uri = credentials.tenant_url.TrimEnd('/') + CumulocityAPIEndpointActionConstants.UPDATE_MANAGEDOBJECTS.Replace("{deviceID}", deviceId);
                string mediaType = AppConfigReader.Settings["CumulocityAPIContentTypeHeaderManagedObjectValue"];
                using (var request = new HttpRequestMessage(HttpMethod.Put, uri))
                {
                    // The token is tenant id, '/', user id, ':' and password, as ASCII bytes in
                    // Base64. The scheme name is read from App.config.
                    request.Headers.Authorization = new AuthenticationHeaderValue(AppConfigReader.Settings["CumulocityAPIAuthScheme"],
                        Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials.tenant_id + "/" + credentials.user_id + ":" + credentials.password)));
                    request.Content = new StringContent(JsonConvert.SerializeObject(data));
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
                    // This blocks the calling thread until the response arrives. A network failure
                    // throws into the catch, which logs it and returns false, the same result as a
                    // non-success status code.
                    HttpResponseMessage response = AppObjects.httpClient.SendAsync(request).GetAwaiter().GetResult();
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Device:" + deviceId + " Response Code:" + response.StatusCode.ToString());
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return false;
            }
        }
    }
}
