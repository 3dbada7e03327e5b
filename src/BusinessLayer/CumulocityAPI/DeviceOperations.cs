/*
 * Fetches, creates and updates device operations on the platform's REST API, each public or
 * internal method making one blocking HTTP call through the shared AppObjects.restClient. Every
 * method follows the same order: it builds the URL from a configured template plus the tenant URL,
 * builds the Basic credentials, then sets the client's base URL, timeout and authenticator before
 * executing, so a call always overwrites whatever the previous call left on the client. The GET
 * methods return the deserialized list wrapper or null, the status setters return a bool, and the
 * create call returns the deserialized reply or null. A 200 or 201 status counts as success
 * everywhere.
 */
using Newtonsoft.Json;
using NorvaTra.ApiAgent;
using NorvaTra.Constants;
using NorvaTra.DataContracts.CumulocityAPIContracts;
using NorvaTra.DataContracts.Responses;
using NorvaTra.Utilities;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Net;
using System.Reflection;
using Topshelf.Logging;

namespace NorvaTra.BusinessLayer.CumulocityAPI
{
    /// <summary>
    /// Thin wrappers over the platform's operations REST endpoints. Every method reconfigures
    /// AppObjects.restClient (base URL, timeout, authenticator) before executing. That client is the
    /// calling thread's own, so two calls that overlap on different threads keep their own URL and
    /// credentials.
    /// </summary>
    public class DeviceOperations
    {
        private static readonly LogWriter _log = HostLogger.Get<DeviceOperations>();

        /// <summary>
        /// Returns null when the status is neither 200 nor 201, and otherwise the deserialized body
        /// as it is, so a caller must handle three further cases: a null object, a null operations
        /// list, or an empty one.
        /// </summary>
        internal static DataContracts.CumulocityAPIContracts.DeviceOperations GetAllPendingDeviceOperations(AgentGatewayCredentials credentials)
        {
            var client = AppObjects.restClient;

            string uriTemplateString = AppConfigReader.Settings["DEVICE_OPERATIONS_GET_PENDING_URI"];
            // The {agentID} placeholder is filled from PartnerConnectSA.AgentCredentials.DeviceID,
            // not from the credentials argument, so the agent credentials must be loaded before
            // this runs.
            uriTemplateString = uriTemplateString.Replace("{agentID}", PartnerConnectSA.AgentCredentials.DeviceID);
            // The tenant URL and the template are joined with no separator added, so the template
            // itself must begin the path.
            string uri = credentials.tenant_url + uriTemplateString;
            // new Uri throws UriFormatException if the joined string is not an absolute URI;
            // nothing here catches it.
            client.BaseUrl = new Uri(uri);
            client.Timeout = -1;
            string username = credentials.user_id;
            // The login becomes tenant/user only when a tenant ID is present, for example tenant
            // "t1" and user "bob" give "t1/bob", while an empty tenant leaves plain "bob".
            if (!String.IsNullOrEmpty(credentials.tenant_id))
            {
                username = credentials.tenant_id + "/" + username;
            }
            client.Authenticator = new HttpBasicAuthenticator(username, credentials.password);
            RestRequest request = new RestRequest(Method.GET);
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);

            // A request that got no HTTP response at all carries neither code, so it lands in the
            // else branch and yields null like any other failure.
            if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created))
            {
                _log.Info("Api Call:GetAllPendingDeviceOperations DEVICE_OPERATIONS_GET_PENDING_URI Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
                // Json.NET throws on malformed JSON, and that exception is not caught here and
                // reaches the caller.
                DataContracts.CumulocityAPIContracts.DeviceOperations operations = JsonConvert.DeserializeObject<DataContracts.CumulocityAPIContracts.DeviceOperations>(response.Content);
                // These three checks only log at Debug level; the object is returned in every
                // case, even when it or its list is null.
                if (operations == null)
                {
                    _log.Debug("Api Call:GetAllPendingDeviceOperations DEVICE_OPERATIONS_GET_PENDING_URI returned API response format is Incorrect");
                }
                else if (operations.operations == null)
                {
                    _log.Debug("Api Call:GetAllPendingDeviceOperations DEVICE_OPERATIONS_GET_PENDING_URI returned API response has Operations as NULL");
                }
                else if (operations.operations.Count <= 0)
                {
                    _log.Debug("Api Call:GetAllPendingDeviceOperations DEVICE_OPERATIONS_GET_PENDING_URI returned API response has Operations Count as 0");
                }
                return operations;
            }
            else
            {
                _log.Debug(response.Content);
                _log.Error("Error Api Call:GetAllPendingDeviceOperations DEVICE_OPERATIONS_GET_PENDING_URI Response Code:" + response.StatusCode.ToString());
                return null;
            }
        }

        /// <summary>
        /// Same flow as GetAllPendingDeviceOperations, but it reads the
        /// DEVICE_OPERATIONS_GET_PENDING_CONFIG_URI template and deserializes into
        /// DeviceConfigOperation; null means a failed status, not an empty result.
        /// </summary>
        internal static DataContracts.CumulocityAPIContracts.DeviceConfigOperation GetAllPendingConfigOperations(AgentGatewayCredentials credentials)
        {
            var client = AppObjects.restClient;

            string uriTemplateString = AppConfigReader.Settings["DEVICE_OPERATIONS_GET_PENDING_CONFIG_URI"];
            uriTemplateString = uriTemplateString.Replace("{agentID}", PartnerConnectSA.AgentCredentials.DeviceID);
            string uri = credentials.tenant_url + uriTemplateString;
            client.BaseUrl = new Uri(uri);
            client.Timeout = -1;
            string username = credentials.user_id;
            if (!String.IsNullOrEmpty(credentials.tenant_id))
            {
                username = credentials.tenant_id + "/" + username;
            }
            client.Authenticator = new HttpBasicAuthenticator(username, credentials.password);
            RestRequest request = new RestRequest(Method.GET);
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);
            if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created))
            {
                _log.Info("Api Call:GetAllPendingConfigOperations DEVICE_OPERATIONS_GET_PENDING_CONFIG_URI Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
                DataContracts.CumulocityAPIContracts.DeviceConfigOperation operations = JsonConvert.DeserializeObject<DataContracts.CumulocityAPIContracts.DeviceConfigOperation>(response.Content);
                if (operations == null)
                {
                    // MethodBase.GetCurrentMethod().Name resolves at run time to this method's own
                    // name, so these messages name it without a literal.
                    _log.Debug("Api Call:" + MethodBase.GetCurrentMethod().Name + " DEVICE_OPERATIONS_GET_PENDING_CONFIG_URI  API response format is Incorrect");
                }
                else if (operations.operations == null)
                {
                    _log.Debug("Api Call:" + MethodBase.GetCurrentMethod().Name + " DEVICE_OPERATIONS_GET_PENDING_CONFIG_URI returned API response has Operations as NULL");
                }
                else if (operations.operations.Count <= 0)
                {
                    _log.Debug("Api Call:" + MethodBase.GetCurrentMethod().Name + " DEVICE_OPERATIONS_GET_PENDING_CONFIG_URI returned API response has Operations Count as 0");
                }
                return operations;
            }
            else
            {
                _log.Debug(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " DEVICE_OPERATIONS_GET_PENDING_CONFIG_URI Response Code:" + response.StatusCode.ToString());
                return null;
            }
        }


        /// <summary>
        /// Same flow again for DEVICE_OPERATIONS_GET_PENDING_SMCONFIG_URI with SMConfigOperations
        /// as the target type; the agent ID again comes from PartnerConnectSA rather than from the
        /// credentials.
        /// </summary>
        internal static DataContracts.CumulocityAPIContracts.SMConfigOperations GetAllPendingSMConfigOperations(AgentGatewayCredentials credentials)
        {
            var client = AppObjects.restClient;

            string uriTemplateString = AppConfigReader.Settings["DEVICE_OPERATIONS_GET_PENDING_SMCONFIG_URI"];
            uriTemplateString = uriTemplateString.Replace("{agentID}", PartnerConnectSA.AgentCredentials.DeviceID);
            string uri = credentials.tenant_url + uriTemplateString;
            client.BaseUrl = new Uri(uri);
            client.Timeout = -1;
            string username = credentials.user_id;
            if (!String.IsNullOrEmpty(credentials.tenant_id))
            {
                username = credentials.tenant_id + "/" + username;
            }
            client.Authenticator = new HttpBasicAuthenticator(username, credentials.password);
            RestRequest request = new RestRequest(Method.GET);
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);
            if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created))
            {
                _log.Info("Api Call:GetAllPendingSMConfigOperations DEVICE_OPERATIONS_GET_PENDING_SMCONFIG_URI Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
                SMConfigOperations operations = JsonConvert.DeserializeObject<SMConfigOperations>(response.Content);
                if (operations == null)
                {
                    _log.Debug("Api Call:GetAllPendingSMConfigOperations DEVICE_OPERATIONS_GET_PENDING_SMCONFIG_URI returned API response format is Incorrect");
                }
                else if (operations.operations == null)
                {
                    _log.Debug("Api Call:GetAllPendingSMConfigOperations DEVICE_OPERATIONS_GET_PENDING_SMCONFIG_URI returned API response has Operations as NULL");
                }
                else if (operations.operations.Count <= 0)
                {
                    _log.Debug("Api Call:GetAllPendingSMConfigOperations DEVICE_OPERATIONS_GET_PENDING_SMCONFIG_URI returned API response has Operations Count as 0");
                }
                return operations;
            }
            else
            {
                _log.Debug(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " DEVICE_OPERATIONS_GET_PENDING_SMCONFIG_URI Response Code:" + response.StatusCode.ToString());
                return null;
            }
        }

        /// <summary>
        /// Marks one operation as EXECUTING with a PUT to the DEVICE_OPERATIONS_PUT_URI template,
        /// after {operationID} has been replaced by the given ID; returns true only on 200 or 201.
        /// </summary>
        public static bool SetDeviceOperationExecutingStatus(AgentGatewayCredentials credentials, string operationID)
        {
            var client = AppObjects.restClient;

            string uriTemplateString = AppConfigReader.Settings["DEVICE_OPERATIONS_PUT_URI"];
            uriTemplateString = uriTemplateString.Replace("{operationID}", operationID);
            string uri = credentials.tenant_url + uriTemplateString;
            client.BaseUrl = new Uri(uri);
            client.Timeout = -1;
            string username = credentials.user_id;
            if (!String.IsNullOrEmpty(credentials.tenant_id))
            {
                username = credentials.tenant_id + "/" + username;
            }
            client.Authenticator = new HttpBasicAuthenticator(username, credentials.password);
            RestRequest request = new RestRequest(Method.PUT);
            // Both header values come from configuration and are shared by all three PUT methods,
            // so changing them changes every status update.
            string contentTypeHeaderDeviceOperationPutValue = AppConfigReader.Settings["CumulocityAPIContentTypeHeaderDeviceOperationPutValue"];
            string acceptHeaderDeviceOperationPutValue = AppConfigReader.Settings["CumulocityAPIAcceptHeaderDeviceOperationPutValue"];
            request.AddHeader("Content-Type", contentTypeHeaderDeviceOperationPutValue);
            request.AddHeader("Accept", acceptHeaderDeviceOperationPutValue);

            OperationStatus statusObj = new OperationStatus { status = "EXECUTING" };
            string operationStatusJSONStr = JsonConvert.SerializeObject(statusObj);
            // In RestSharp a RequestBody parameter uses its name as the body's content type, which
            // is why the configured Content-Type value is passed as the name.
            request.AddParameter(contentTypeHeaderDeviceOperationPutValue, operationStatusJSONStr, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);
            if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created))
            {
                _log.Debug("SetDeviceOperationExecutingStatus==> DEVICE_OPERATIONS_PUT_URI/" + operationID + "Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
            }
            else
            {
                _log.Error("Error Api Call:SetDeviceOperationExecutingStatus DEVICE_OPERATIONS_PUT_URI/" + operationID + "Response Code:" + response.StatusCode.ToString());
                // On failure the response body is not logged, unlike the GET methods; only the
                // status code is recorded.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Overload that sends a caller-built OperationSuccessfulStatus as the body instead of a
        /// fixed status, so whatever fields the caller sets are serialized into the PUT; true only
        /// on 200 or 201.
        /// </summary>
        public static bool SetDeviceOperationSuccessfulStatus(AgentGatewayCredentials credentials, string operationID, OperationSuccessfulStatus operationStatusObj)
        {
            var client = AppObjects.restClient;

            string uriTemplateString = AppConfigReader.Settings["DEVICE_OPERATIONS_PUT_URI"];
            uriTemplateString = uriTemplateString.Replace("{operationID}", operationID);
            string uri = credentials.tenant_url + uriTemplateString;
            client.BaseUrl = new Uri(uri);
            client.Timeout = -1;
            string username = credentials.user_id;
            if (!String.IsNullOrEmpty(credentials.tenant_id))
            {
                username = credentials.tenant_id + "/" + username;
            }
            client.Authenticator = new HttpBasicAuthenticator(username, credentials.password);
            RestRequest request = new RestRequest(Method.PUT);
            string contentTypeHeaderDeviceOperationPutValue = AppConfigReader.Settings["CumulocityAPIContentTypeHeaderDeviceOperationPutValue"];
            string acceptHeaderDeviceOperationPutValue = AppConfigReader.Settings["CumulocityAPIAcceptHeaderDeviceOperationPutValue"];
            request.AddHeader("Content-Type", contentTypeHeaderDeviceOperationPutValue);
            request.AddHeader("Accept", acceptHeaderDeviceOperationPutValue);

            // The caller's object is serialized as it is, with no status value forced here.
            string operationStatusJSONStr = JsonConvert.SerializeObject(operationStatusObj);
            request.AddParameter(contentTypeHeaderDeviceOperationPutValue, operationStatusJSONStr, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);
            if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created))
            {
                _log.Debug("SetDeviceOperationSuccessfulStatus==> DEVICE_OPERATIONS_PUT_URI/" + operationID + " Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
            }
            else
            {
                _log.Error("SetDeviceOperationSuccessfulStatus==> DEVICE_OPERATIONS_PUT_URI/" + operationID + " Response Code:" + response.StatusCode.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Overload that always sends an OperationStatus with status SUCCESSFUL and nothing else;
        /// use the other overload when extra fields must go with the update.
        /// </summary>
        public static bool SetDeviceOperationSuccessfulStatus(AgentGatewayCredentials credentials, string operationID)
        {
            var client = AppObjects.restClient;

            string uriTemplateString = AppConfigReader.Settings["DEVICE_OPERATIONS_PUT_URI"];
            uriTemplateString = uriTemplateString.Replace("{operationID}", operationID);
            string uri = credentials.tenant_url + uriTemplateString;
            client.BaseUrl = new Uri(uri);
            client.Timeout = -1;
            string username = credentials.user_id;
            if (!String.IsNullOrEmpty(credentials.tenant_id))
            {
                username = credentials.tenant_id + "/" + username;
            }
            client.Authenticator = new HttpBasicAuthenticator(username, credentials.password);
            RestRequest request = new RestRequest(Method.PUT);
            string contentTypeHeaderDeviceOperationPutValue = AppConfigReader.Settings["CumulocityAPIContentTypeHeaderDeviceOperationPutValue"];
            string acceptHeaderDeviceOperationPutValue = AppConfigReader.Settings["CumulocityAPIAcceptHeaderDeviceOperationPutValue"];
            request.AddHeader("Content-Type", contentTypeHeaderDeviceOperationPutValue);
            request.AddHeader("Accept", acceptHeaderDeviceOperationPutValue);

            OperationStatus statusObj = new OperationStatus { status = "SUCCESSFUL" };
            string operationStatusJSONStr = JsonConvert.SerializeObject(statusObj);
            request.AddParameter(contentTypeHeaderDeviceOperationPutValue, operationStatusJSONStr, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);
            if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created))
            {
                _log.Debug("SetDeviceOperationSuccessfulStatus==> DEVICE_OPERATIONS_PUT_URI/" + operationID + " Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
            }
            else
            {
                _log.Error("SetDeviceOperationSuccessfulStatus==> DEVICE_OPERATIONS_PUT_URI/" + operationID + " Response Code:" + response.StatusCode.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Posts a new operation and returns the platform's reply deserialized as
        /// NewDeviceResponse, or null when the status is neither 200 nor 201.
        /// </summary>
        public static NewDeviceResponse CreateDeviceOperation(AgentGatewayCredentials credentials, DeviceOperation operation)
        {
            NewDeviceResponse newDeviceResponse = null;
            var client = AppObjects.restClient;

            // This template gets no placeholder substitution, so the target device must be
            // described inside the serialized operation itself.
            string uriTemplateString = AppConfigReader.Settings["DEVICE_OPERATIONS_POST_URI"];
            string uri = credentials.tenant_url + uriTemplateString;
            client.BaseUrl = new Uri(uri);
            client.Timeout = -1;
            string username = credentials.user_id;
            if (!String.IsNullOrEmpty(credentials.tenant_id))
            {
                username = credentials.tenant_id + "/" + username;
            }
            client.Authenticator = new HttpBasicAuthenticator(username, credentials.password);
            RestRequest request = new RestRequest(Method.POST);
            // The POST uses its own pair of configured header values, separate from the ones the
            // PUT methods read.
            string contentTypeHeaderDeviceOperationPostValue = AppConfigReader.Settings["CumulocityAPIContentTypeHeaderDeviceOperationPostValue"];
            string acceptHeaderDeviceOperationPostValue = AppConfigReader.Settings["CumulocityAPIAcceptHeaderDeviceOperationPostValue"];
            request.AddHeader("Content-Type", contentTypeHeaderDeviceOperationPostValue);
            request.AddHeader("Accept", acceptHeaderDeviceOperationPostValue);
            // The client may now receive a compressed reply; the body is still read from
            // response.Content below.
            request.AddHeader("accept-encoding", "gzip, deflate, br");
            string jsonString = JsonConvert.SerializeObject(operation);
            request.AddParameter(contentTypeHeaderDeviceOperationPostValue, jsonString, ParameterType.RequestBody);

            IRestResponse response = client.Execute(request);
            if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created))
            {
                _log.Info("CreateDeviceOperation==> DEVICE_OPERATIONS_POST_URI  Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
                // A success whose body deserializes to null also returns null, so null alone does
                // not tell a failed POST from an empty reply.
                newDeviceResponse = JsonConvert.DeserializeObject<NewDeviceResponse>(response.Content);
            }
            else
            {
                _log.Error("Error Api Call:CreateDeviceOperation DEVICE_OPERATIONS_POST_URI Response Code:" + response.StatusCode.ToString());
            }
            return newDeviceResponse;
        }

        /// <summary>
        /// Unlike the pending-operation GETs, the {deviceID} placeholder is filled from the
        /// argument, so this can query any device rather than only the agent.
        /// </summary>
        internal static DeviceOperationsForLogFileRequest GetExecutingLogFileReqOperations(AgentGatewayCredentials credentials, string deviceID)
        {
            var client = AppObjects.restClient;

            string uriTemplateString = AppConfigReader.Settings["DEVICE_OPERATIONS_GET_EXECUTING_LOGFILEREQ_URI"];
            uriTemplateString = uriTemplateString.Replace("{deviceID}", deviceID);
            string uri = credentials.tenant_url + uriTemplateString;
            client.BaseUrl = new Uri(uri);
            client.Timeout = -1;
            string username = credentials.user_id;
            if (!String.IsNullOrEmpty(credentials.tenant_id))
            {
                username = credentials.tenant_id + "/" + username;
            }
            client.Authenticator = new HttpBasicAuthenticator(username, credentials.password);
            RestRequest request = new RestRequest(Method.GET);
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);
            if ((response.StatusCode == HttpStatusCode.OK) || (response.StatusCode == HttpStatusCode.Created))
            {
                _log.Debug("Api Call:GetExecutingLogFileReqOperations DEVICE_OPERATIONS_GET_EXECUTING_LOGFILEREQ_URI/" + deviceID + " Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
                DataContracts.CumulocityAPIContracts.DeviceOperationsForLogFileRequest operations = JsonConvert.DeserializeObject<DataContracts.CumulocityAPIContracts.DeviceOperationsForLogFileRequest>(response.Content);
                if (operations == null)
                {
                    _log.Debug("Api Call:GetExecutingLogFileReqOperations DEVICE_OPERATIONS_GET_EXECUTING_LOGFILEREQ_URI/" + deviceID + "  returned API response format is Incorrect");
                }
                else if (operations.operations == null)
                {
                    _log.Debug("Api Call:GetExecutingLogFileReqOperations DEVICE_OPERATIONS_GET_EXECUTING_LOGFILEREQ_URI/" + deviceID + "  returned API response has Operations as NULL");
                }
                else if (operations.operations.Count <= 0)
                {
                    _log.Debug("Api Call:GetExecutingLogFileReqOperations DEVICE_OPERATIONS_GET_EXECUTING_LOGFILEREQ_URI/" + deviceID + "  returned API response has Operations Count as 0");
                }
                return operations;
            }
            else
            {
                _log.Debug(response.Content);
                // This error message omits the device ID, which appears only in the success-path
                // logs above.
                _log.Error("Error Api Call:GetExecutingLogFileReqOperations Response Code:" + response.StatusCode.ToString());
                return null;
            }
        }
    }
}
