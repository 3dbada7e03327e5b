/*
 * Uploads one device's extracted JSON to the platform in three stages over a single HttpClient: a
 * managed-object PUT, a measurements POST, then one POST per event. Credentials are read from the
 * registry on every call and sent as a Basic-style Authorization header built by hand. The result
 * is the AND of every request's success, and the elapsed time is added to
 * Program.TotalTimeMilliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using NorvaTra.ApiAgent;
using NorvaTra.RegistryAgent;
using NorvaTra.Utilities;
using Topshelf.Logging;

namespace NorvaTra.BusinessLayer
{
    public class CumulocityAPIForXSLT
    {
        private static readonly LogWriter _log = HostLogger.Get<CumulocityAPIForXSLT>();
        /// <summary>
        /// True only when every request was accepted, so that the caller keeps the file of a failed
        /// upload for the next scan.
        /// </summary>
        public bool SendData(string deviceID, string serialNumber, string jsonContent, string filePath)
        {
            // Starts true and is only ever ANDed, so a file with none of the three keys sends
            // nothing and still reports success.
            bool sent = true;
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            // The credentials are read again on each call, so a registry change takes effect on
            // the next file without a restart.
            AgentGatewayCredentials credentials = RegistryOperations.ReadAgentRegistryCredentials();
            string uriTemplateTenantURL = credentials.tenant_url;
            string uriTemplateString = AppConfigReader.Settings["CumulocityAPIManagedObjectsUri"];
            string uriTemplateAuthScheme = AppConfigReader.Settings["CumulocityAPIAuthScheme"];

            // The tenant prefix is always added here, even when empty: tenant "t1", user "bob",
            // password "pw" encode "t1/bob:pw"; ASCII encoding turns any non-ASCII character into
            // '?'.
            byte[] byteArray = Encoding.ASCII.GetBytes(credentials.tenant_id + "/" + credentials.user_id + ":" + credentials.password);

            var authenticationHeader = new AuthenticationHeaderValue(uriTemplateAuthScheme ?? "", Convert.ToBase64String(byteArray));
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Authorization = authenticationHeader;

                string acceptTemplateString = AppConfigReader.Settings["CumulocityAPIAcceptHeaderManagedObjectValue"];
                string contentTypeTemplateString = AppConfigReader.Settings["CumulocityAPIContentTypeHeaderManagedObjectValue"];
                string jsonKey = AppConfigReader.Settings["MANAGEDOBJECT_KEY"];
                List<string> lstContentManagedObj = JSONDataExtractor.GetJsonValueStringList(jsonContent, jsonKey, false);

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(acceptTemplateString));

                // Only the first value found under the managed-object key is sent; any further
                // values are ignored.
                if (lstContentManagedObj.Count >= 1)
                {
                    HttpContent contentManagedObj = new StringContent(lstContentManagedObj[0]);
                    contentManagedObj.Headers.ContentType = new MediaTypeHeaderValue(contentTypeTemplateString);
                    // The device ID is appended to the managed-objects URI, so this updates that
                    // one object with a PUT.
                    HttpResponseMessage responseManagedObj = httpClient.PutAsync(uriTemplateTenantURL + uriTemplateString + "/" + deviceID, contentManagedObj).GetAwaiter().GetResult();
                    sent &= responseManagedObj.IsSuccessStatusCode;
                    _log.Info("Sent ManagedObjects data to API for Device:" + deviceID);
                }

                uriTemplateString = AppConfigReader.Settings["CumulocityAPIMeasurementsUri"];
                acceptTemplateString = AppConfigReader.Settings["CumulocityAPIAcceptHeaderMeasurementValue"];
                contentTypeTemplateString = AppConfigReader.Settings["CumulocityAPIContentTypeHeaderMeasurementValue"];
                jsonKey = AppConfigReader.Settings["MEASUREMENTS_KEY"];
                lstContentManagedObj = JSONDataExtractor.GetJsonValueStringList(jsonContent, jsonKey, false);
                // The Accept list is cleared before each new stage so that only the current
                // stage's media type is offered.
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(acceptTemplateString));
                if (lstContentManagedObj.Count >= 1)
                {
                    HttpContent contentManagedObj = new StringContent(lstContentManagedObj[0]);
                    contentManagedObj.Headers.ContentType = new MediaTypeHeaderValue(contentTypeTemplateString);
                    HttpResponseMessage responseManagedObj = httpClient.PostAsync(uriTemplateTenantURL + uriTemplateString, contentManagedObj).GetAwaiter().GetResult();
                    sent &= responseManagedObj.IsSuccessStatusCode;
                    _log.Info("Sent Measurements data to API for Device:" + deviceID);
                }

                acceptTemplateString = AppConfigReader.Settings["CumulocityAPIAcceptHeaderEventValue"];
                contentTypeTemplateString = AppConfigReader.Settings["CumulocityAPIContentTypeHeaderEventValue"];
                uriTemplateString = AppConfigReader.Settings["CumulocityAPIEventsUri"];
                jsonKey = AppConfigReader.Settings["EVENT_KEY"];
                // Events are the only stage that sends every extracted value, one POST each, in
                // list order.
                lstContentManagedObj = JSONDataExtractor.GetJsonValueStringList(jsonContent, jsonKey, true);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(acceptTemplateString));
                if (lstContentManagedObj.Count >= 1)
                {
                    foreach (string content in lstContentManagedObj)
                    {
                        HttpContent contentManagedObj = new StringContent(content);
                        contentManagedObj.Headers.ContentType = new MediaTypeHeaderValue(contentTypeTemplateString);
                        HttpResponseMessage responseManagedObj = httpClient.PostAsync(uriTemplateTenantURL + uriTemplateString, contentManagedObj).GetAwaiter().GetResult();
                        // A rejected event makes the result false but does not stop the remaining
                        // posts; a thrown HttpRequestException, by contrast, leaves the method at
                        // once.
                        sent &= responseManagedObj.IsSuccessStatusCode;
                        _log.Info("Sent event data to API for Device:" + deviceID);
                    }
                }
                stopwatch.Stop();
                _log.Info(String.Format("Sent ALL Entities to Cumulocity API: {0} milliSeconds", stopwatch.ElapsedMilliseconds));
                _log.Info(String.Format("SendData {0} of serial {1}: every request accepted: {2}", filePath, serialNumber, sent));
                // The time also includes the registry read and all three stages, and it is added
                // up across calls.
                Program.TotalTimeMilliseconds += stopwatch.ElapsedMilliseconds;
            }
            return sent;
        }
    }
}
