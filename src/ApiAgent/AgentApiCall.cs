/*
 * Wraps each REST call the gateway agent makes in one static method: the method configures the
 * shared RestClient, sends one request, and turns the reply into a typed object, a string, or only
 * log lines. Before Execute, each method writes BaseUrl, Timeout and Authenticator onto that
 * client, because those settings stay on it from one call to the next.
 * ApiGatewayAgentGetManagedDeviceIDAsync instead puts a full URL on the request. Many URLs carry
 * credentials.DeviceID, which ApiGatewayAgentGetManagedDeviceIDAsync fills in on a 201 reply. Most
 * methods log and swallow errors, returning null, an empty string or nothing; five let exceptions
 * reach the caller.
 */
using Newtonsoft.Json;
using NorvaTra.JsonEntities;
using RestSharp;
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Net;
using Topshelf.Logging;
using RestSharp.Extensions;
using RestSharp.Authenticators;

namespace NorvaTra.ApiAgent
{
    /// <summary>
    /// Holds no instance state: every member is static and reaches the client through the property
    /// below, so no construction is needed. Each method treats exactly one status code as success
    /// (200, 201 or 204). Any other code takes the failure branch, including other 2xx codes.
    /// Callers of the void methods learn the outcome only from the log.
    /// </summary>
    public class AgentApiCall
    {
        /// <summary>
        /// Single logger for the class. Failure branches log the status code's enum name at Error,
        /// and most of them write the response body only at Debug. Reading why the server rejected
        /// a call therefore usually needs Debug level on.
        /// </summary>
        private static readonly LogWriter _log = HostLogger.Get<AgentApiCall>();
        // The calling thread's own client: every call sets its URL and credentials on it before it
        // executes, so a call on another timer's thread cannot change them meanwhile.
        private static RestClient client => NorvaTra.Constants.AppObjects.restClient;
        //--->NorvaTra Agent Autoregister
        public static AgentGatewayCredentials ApiGatewayAgentGetRetrieveAgentCredentialsAsync(BootStrapJson bootstrapConfigurationInfo)
        {
            // Exchanges the bootstrap settings for per-agent gateway credentials. It sends one
            // POST to the bootstrap service, authenticated with the bootstrap tenant and user, and
            // returns the credentials object on 200 and null otherwise. It runs synchronously:
            // client.Execute blocks the calling thread until a reply or transport failure arrives.
            try
            {
                client.BaseUrl = new Uri(bootstrapConfigurationInfo.url + "bootstrapAgent?serial_number=" + bootstrapConfigurationInfo.SerialNumber + "&organization=" + Uri.EscapeDataString(bootstrapConfigurationInfo.Customer));
                // RestSharp passes a non-zero Timeout through to the underlying web request, where
                // -1 means wait forever. A server that never answers therefore holds the calling
                // thread indefinitely. The same setting appears in almost every method below.
                client.Timeout = -1;
                // Basic auth user names take the form tenant/user: tenant "t100" and user "agent"
                // send "t100/agent" with the password. The same tenant-prefixed form is used in
                // every method, with the agent's own credentials instead of the bootstrap ones.
                client.Authenticator = new HttpBasicAuthenticator(bootstrapConfigurationInfo.tenantid + "/" + bootstrapConfigurationInfo.userid, bootstrapConfigurationInfo.password);
                var request = new RestRequest(Method.POST);
                // The body is concatenated by hand and yields
                // {"serial_number":"SN1","organization":"Acme Corp"}. Both values are spliced in
                // without JSON escaping, so they must not contain quotes or backslashes.
                string body = "{\"serial_number\":" + "\"" + bootstrapConfigurationInfo.SerialNumber + "\"" + ",";
                body = body + "\"organization\":" + "\"" + bootstrapConfigurationInfo.Customer + "\"" + "}";
                request.AddParameter("application/json", body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // Deserialization runs before the status check, so an error body is parsed too. If
                // that body does not fit AgentGatewayCredentials, the exception lands in the
                // catch, which returns null just like the non-OK branch does.
                AgentGatewayCredentials responseObjects = Newtonsoft.Json.JsonConvert.DeserializeObject<AgentGatewayCredentials>(response.Content);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode.ToString());
                    _log.Debug(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    // A 400 reply is logged as a duplicate serial number, with the serial included
                    // for the operator. Apart from that log text, it returns null exactly as every
                    // other non-200 status does.
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        _log.Error("ApiGatewayAgentGetRetrieveAgentCredentialsAsyncAPI Call Error --> Response Code:" + response.StatusCode.ToString() + ": Serial number already exist:" + bootstrapConfigurationInfo.SerialNumber);
                    }
                    else
                    {
                        _log.Error("ApiGatewayAgentGetRetrieveAgentCredentialsAsyncAPI Call Error --> Response Code:" + response.StatusCode.ToString());
                    }
                    return null;
                }
                // Only reached on 200; the object was already parsed above, so a 200 whose body is
                // empty or null JSON can still yield null here.
                return responseObjects;
            }
            catch (Exception ex)
            {
                _log.Error("ApiGatewayAgentGetRetrieveAgentCredentialsAsync Error:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Fetches pending operations carrying the hr_FirmwareCancellation fragment that are
        /// addressed to this agent (agentId = DeviceID). It asks for the first page of up to 2000
        /// entries with revert=true and withTotalPages. It returns the parsed page on 200, and null
        /// on any other status or on an exception, including a parse failure.
        /// </summary>
        internal static JsonEntities.AgentFirmwareOperation.Root ApiGetDeviceFirmwareCancelation(AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations?status=PENDING&fragmentType=hr_FirmwareCancellation&pageSize=2000&withTotalPages=true&revert=true&currentPage=1&agentId=" + agentCumulocityCredentials.DeviceID);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return JsonConvert.DeserializeObject<JsonEntities.AgentFirmwareOperation.Root>(response.Content);
                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Error("ApiGetDeviceFirmwareCancelation Error:" + ex.Message);
                return null;

            }
        }

        /// <summary>
        /// Creates the agent's own managed object and stores the new id in
        /// agentGatewayCredentials.DeviceID. This mutation is the method's only output. Later calls
        /// that build URLs or agentId filters from DeviceID depend on it having succeeded. On
        /// failure DeviceID keeps whatever value it had, and only the log shows the problem.
        /// </summary>
        public static void ApiGatewayAgentGetManagedDeviceIDAsync(AgentGatewayCredentials agentGatewayCredentials, BootStrapJson bootstrapConfigurationInfo)
        {
            try
            {
                // Unlike the other methods, the full URL goes on the request as its resource and
                // client.BaseUrl is left untouched. Timeout is not set here either, so it stays at
                // whatever the previous call assigned.
                var request = new RestRequest(agentGatewayCredentials.tenant_url + "inventory/managedObjects", Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentGatewayCredentials.tenant_id + "/" + agentGatewayCredentials.user_id, agentGatewayCredentials.password);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                // For Customer "Acme" and facility "Plant 1", the object is named
                // "Gateway<U+202F>Agent Acme/Plant 1", where U+202F is a narrow no-break space.
                // c8y_IsDevice is sent as an empty object, so it marks the object as a device.
                // Both values are spliced in unescaped.
                request.AddParameter("application/json", "{\r\n\r\n    \"name\": \"Gateway\u202FAgent " + bootstrapConfigurationInfo.Customer + "/" + bootstrapConfigurationInfo.facility + "\",\r\n\r\n    \"c8y_IsDevice\": {}\r\n\r\n}", ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode.ToString());
                    var ManagedObject = JsonConvert.DeserializeObject<JsonEntities.ManagedObject.Root>(response.Content);
                    // Writes back into the caller's credentials object, so every holder of that
                    // same reference sees the new id from now on.
                    agentGatewayCredentials.DeviceID = ManagedObject.id;
                    _log.Info("Device ID Retrieved. DeviceID= " + agentGatewayCredentials.DeviceID);

                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString() + " unable to retrieve deviceID");
                }
            }
            catch (Exception ex)
            {
                _log.Error("ApiGatewayAgentGetManagedDeviceIDAsync Error:" + ex.Message);
            }

        }

        /// <summary>
        /// Sends the serialized deviceReg as a PUT through the agent-registration inventory-proxy
        /// path for the agent's own DeviceID, not to inventory/managedObjects directly. Only 200
        /// counts as success. The method returns nothing, so a failed update is visible only in the
        /// Error log and the Debug body.
        /// </summary>
        public static void ApiGatewayAgentPutInventoryAsync(JsonEntities.AgentProvisioning.Root deviceReg, AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "service/agent-registration/inventory-proxy/managedObjects/" + agentCumulocityCredentials.DeviceID);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                string data = JsonConvert.SerializeObject(deviceReg);
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", data, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Registers the bootstrap serial number as a c8y_Serial external ID on the agent's managed
        /// object. For serial "SN1" the body is {"externalId":"SN1","type":"c8y_Serial"}. DeviceID
        /// must already be set, or the URL has an empty id segment. Success is 201; any other
        /// outcome is only logged.
        /// </summary>
        public static void ApiPostGatewayAgentSetExternalIDAsync(BootStrapJson Provisioning, AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "identity/globalIds/" + agentCumulocityCredentials.DeviceID + "/externalIds");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalId+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.externalId+json");
                request.AddParameter("application/vnd.com.nsn.cumulocity.externalId+json", "{\r\n\r\n    \"externalId\": \"" + Provisioning.SerialNumber + "\",\r\n\r\n    \"type\": \"c8y_Serial\"\r\n\r\n}", ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves one device-control operation, chosen by id, to a new status. An OperationStatus
        /// with only its status assigned is serialized and sent as a PUT, so passing "EXECUTING"
        /// sends a body whose status field is EXECUTING. 200 is success. The request is identical
        /// to ApiPutGatewayAgentUpdateRestartOperationStatus; only the logging differs.
        /// </summary>
        public static void ApiPutGatewayAgentUpdateRestartOperationStatusAsync(string OperationNewStatus, string id, AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations/" + id);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.operation+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.operation+json");
                OperationStatus OperationStatus = new OperationStatus();
                OperationStatus.status = OperationNewStatus;
                string body = JsonConvert.SerializeObject(OperationStatus);
                request.AddParameter("application/vnd.com.nsn.cumulocity.operation+json", body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the start-up report as a PUT straight to inventory/managedObjects/DeviceID, not
        /// through the registration proxy used by ApiGatewayAgentPutInventoryAsync. The serialized
        /// payload is written to the Debug log only when the server answers 200.
        /// </summary>
        public static void ApiPutGatewayAgentStartUpAgentWMIQueryAsync(WmiAgent.AgentStartUpReport.Root root, AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                // Serializing first means an exception from the report object stops the method
                // before the client is touched. The catch then logs it, and no request is sent.
                var data = JsonConvert.SerializeObject(root);
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + agentCumulocityCredentials.DeviceID);
                client.Timeout = -1;
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", data, ParameterType.RequestBody);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Debug(MethodBase.GetCurrentMethod().Name + " payload:" + data);
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug("Api Call Device ID:" + agentCumulocityCredentials.DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the agent's full managed object and returns it untyped as a JObject, so callers
        /// can pick out any fragment. It returns null on a non-200 status. It also returns null
        /// when the body is not a JSON object, because JObject.Parse throws and the catch swallows
        /// it.
        /// </summary>
        public static Newtonsoft.Json.Linq.JObject ApiGetGatewayAgentManagedObject(AgentGatewayCredentials credentials)
        {
            try
            {
                client.BaseUrl = new Uri(credentials.tenant_url + "inventory/managedObjects/" + credentials.DeviceID);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(credentials.tenant_id + "/" + credentials.user_id, credentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:ApiGetGatewayAgentManagedObject Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return Newtonsoft.Json.Linq.JObject.Parse(response.Content);
                }
                else
                {
                    _log.Error("Error Api Call:ApiGetGatewayAgentManagedObject Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Error("ApiGetGatewayAgentCheckRestartOperation:  Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies location and ownership data from the bootstrap file onto the agent's managed
        /// object through the registration proxy path. enterprise, Customer and facility become
        /// hr_Enterprise, hr_Customer and hr_LocationName, and the address fields go into a
        /// c8y_Address block. 200 is success; the payload is logged at Debug only then.
        /// </summary>
        public static void ApiPutGatewayAgentStartUpReadBootStrapProperties(AgentGatewayCredentials agentCumulocityCredentials, BootStrapJson bootStrapCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "service/agent-registration/inventory-proxy/managedObjects/" + agentCumulocityCredentials.DeviceID);
                client.Timeout = -1;
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                // Field mapping to note: Zip lands in cityCode, while Region, City and Country map
                // to region, city and country by name.
                JsonEntities.AgentProvisioning.C8yAddress c8yAddress = new JsonEntities.AgentProvisioning.C8yAddress();
                c8yAddress.region = bootStrapCredentials.Region;
                c8yAddress.cityCode = bootStrapCredentials.Zip;
                c8yAddress.city = bootStrapCredentials.City;
                c8yAddress.country = bootStrapCredentials.Country;

                string body = JsonConvert.SerializeObject(new AgentBootStrapStartup
                {
                    hr_Enterprise = bootStrapCredentials.enterprise,
                    hr_Customer = bootStrapCredentials.Customer,
                    hr_LocationName = bootStrapCredentials.facility,
                    c8y_Address = c8yAddress
                });
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", body, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(MethodBase.GetCurrentMethod().Name + " payload:" + body);
                    _log.Debug("Api Call Device ID:" + agentCumulocityCredentials.DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates a new managed object from jsonString exactly as the caller built it.
        /// SerialNumber and ModelName appear only in the success log line. It returns the id the
        /// server assigned on 201, and an empty string if anything throws.
        /// </summary>
        public static string ApiPostGatewayAgentCreateDeviceAsync(string SerialNumber, string ModelName, string Version, string jsonString, AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                //client Create new Device (Managed Object
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/");
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", jsonString, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // Created before the status check, so on a non-201 reply the method returns
                // whatever id a freshly constructed Root holds, not a server value. Callers must
                // treat that result as "no device created".
                JsonEntities.AgentCreateDevice.Root responseObjects = new JsonEntities.AgentCreateDevice.Root();
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info("API_Run ApiPostGatewayAgentCreateDeviceAsync==> Response Code:" + response.StatusCode.ToString());
                    responseObjects = JsonConvert.DeserializeObject<JsonEntities.AgentCreateDevice.Root>(response.Content);
                    _log.Info("API_Result ApiPostGatewayAgentCreateDeviceAsync New Device Created:" + responseObjects.id + " Serial number:" + SerialNumber + " Model:" + ModelName);
                    _log.Debug(response.Content);
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                }
                return responseObjects.id;
            }
            catch (Exception ex)
            {
                _log.Error("Error:" + MethodBase.GetCurrentMethod().Name + ex.ToString());
                return "";
            }
        }

        /// <summary>
        /// Links ChildDeviceId under the agent's own object (DeviceID) as a child device reference.
        /// The result is the string "success" or "failed" rather than a bool. Callers compare
        /// against those literals.
        /// </summary>
        public static string ApiPostGatewayAgentAddChildDeviceToAgent(string ChildDeviceId, AgentGatewayCredentials agentCumulocityCredentials)
        {
            // Starts as "success"; both the non-201 branch and the catch overwrite it, so only a
            // 201 reply leaves it unchanged.
            string response_status = "success";
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + agentCumulocityCredentials.DeviceID + "/childDevices");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedobjectreference+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedobjectreference+json");
                // Reference body for child id "4711": {"managedObject":{"id":"4711"}}. The id is
                // inserted unescaped.
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedobjectreference+json", "{\n  \"managedObject\": {\"id\":\"" + ChildDeviceId + "\"}\n}", ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                _log.Info(request.Body.ToString());
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info("API_Result ApiPostGatewayAgentAddChildDeviceToAgent==> Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    response_status = "failed";
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                }
            }
            catch (Exception ex)
            {
                response_status = "failed";
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
            return response_status;
        }

        /// <summary>
        /// Gives a child device a c8y_Serial external ID built from model and serial. It returns
        /// "Created" on 201, or the status enum name otherwise, for example "Conflict" for a 409.
        /// On an exception it returns null, so callers must handle three kinds of result.
        /// </summary>
        public static string ApiPostGatewayAgentSetExternalIDChildDevice(string SerialNumber, string DeviceID, AgentGatewayCredentials agentCumulocityCredentials, string modelName)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "identity/globalIds/" + DeviceID + "/externalIds");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalId+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.externalId+json");
                // Both parts are trimmed and joined with an underscore: model " X200 " and serial
                // "123 " give the external ID "X200_123". Lookups through the c8y_Serial methods
                // below must use the same combined form to find this device.
                request.AddParameter("application/vnd.com.nsn.cumulocity.externalId+json", "{\r\n\r\n    \"externalId\": \"" + modelName.Trim() + "_" + SerialNumber.Trim() + "\",\r\n\r\n    \"type\": \"c8y_Serial\"\r\n\r\n}", ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);

                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info("API_Result ApiPostGatewayAgentSetExternalIDChildDevice==> Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return "Created";
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return response.StatusCode.ToString();
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sends an empty JSON object as a PUT to the given device's managed object; the request
        /// itself is the pulse. The outcome is only logged; ApiPutSendDeviceHeartbeatPulse sends
        /// the same request but reports the status back.
        /// </summary>
        public static void ApiPutSendHeartbeatPulse(AgentGatewayCredentials agentCumulocityCredentials, string DeviceID)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + DeviceID);
                client.Timeout = -1;
                var request = new RestRequest(Method.PUT);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "");
                // "{}" carries no fragments, so no property of the object is set by this call.
                request.AddParameter("application/vnd.com.nsn.cumulocity.externalId+json", "{}", ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call Sending Heartbeat... for Device ID:" + DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString() + " Device ID:" + DeviceID);
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Same heartbeat request as above, but the caller gets the status code's enum name back.
        /// That is "OK" on success, names such as "NotFound" or "Unauthorized" on rejection, and
        /// null when an exception was thrown before or during the call.
        /// </summary>
        public static string ApiPutSendDeviceHeartbeatPulse(AgentGatewayCredentials agentCumulocityCredentials, string DeviceID)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + DeviceID);
                client.Timeout = -1;
                var request = new RestRequest(Method.PUT);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "");
                request.AddParameter("application/vnd.com.nsn.cumulocity.externalId+json", "{}", ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call Sending Heartbeat... for Device ID:" + DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString() + " Device ID:" + DeviceID);
                }
                return response.StatusCode.ToString();
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Posts the agent information report as a measurement and treats 201 as success. The full
        /// serialized payload is written at Info before sending, so every report appears in the log
        /// even at default verbosity.
        /// </summary>
        public static void ApiPostGatewayAgentSystemAgentInformationReport(AgentGatewayCredentials agentCumulocityCredentials, JsonEntities.AgentInformationReport.Root agentreport)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "measurement/measurements");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.measurement+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.measurement+json");
                string body = JsonConvert.SerializeObject(agentreport);
                request.AddParameter("application/vnd.com.nsn.cumulocity.measurement+json", body, ParameterType.RequestBody);
                _log.Info("Paylod sent --->" + body);
                IRestResponse response = client.Execute(request);
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }

        }

        /// <summary>
        /// Lists pending c8y_Restart operations addressed to this agent via agentId. It returns
        /// them parsed, or null on a non-200 status or any exception. A 200 with no pending
        /// restarts still returns an object, so callers must check its contents rather than only
        /// testing for null.
        /// </summary>
        public static AgentRestartOperation ApiGetGatewayAgentCheckRestartOperation(AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations?status=PENDING&agentId=" + agentCumulocityCredentials.DeviceID + "&fragmentType=c8y_Restart");
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:ApiGetGatewayAgentCheckRestartOperation Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return JsonConvert.DeserializeObject<AgentRestartOperation>(response.Content);
                }
                else
                {
                    _log.Error("Error Api Call:ApiGetGatewayAgentCheckRestartOperation Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return null;
                }

            }
            catch (Exception ex)
            {
                _log.Error("ApiGetGatewayAgentCheckRestartOperation:  Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same PUT as ApiPutGatewayAgentUpdateRestartOperationStatusAsync: the given status goes
        /// to operation id and 200 is success. This copy logs the body at Debug before the Error
        /// line, and its catch message uses a fixed name.
        /// </summary>
        public static void ApiPutGatewayAgentUpdateRestartOperationStatus(string OperationNewStatus, string id, AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations/" + id);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.operation+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.operation+json");
                OperationStatus OperationStatus = new OperationStatus();
                OperationStatus.status = OperationNewStatus;
                string body = JsonConvert.SerializeObject(OperationStatus);
                request.AddParameter("application/vnd.com.nsn.cumulocity.operation+json", body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error("ApiPutGatewayAgentUpdateRestartOperationStatus:  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Same operation-status PUT again, used for firmware operations. Its Error line also
        /// records the operation id, so a rejected transition can be matched to the operation it
        /// concerned.
        /// </summary>
        public static void ApiPutGatewayAgentUpdateFirmwareOperationStatus(string OperationNewStatus, string id, AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations/" + id);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.operation+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.operation+json");
                OperationStatus OperationStatus = new OperationStatus();
                OperationStatus.status = OperationNewStatus;
                string body = JsonConvert.SerializeObject(OperationStatus);
                request.AddParameter("application/vnd.com.nsn.cumulocity.operation+json", body, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("ApiPutGatewayAgentUpdateFirmwareOperationStatus==> Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:ApiPutGatewayAgentUpdateFirmwareOperationStatus Response Code:" + response.StatusCode.ToString() + " OperationID:" + id);
                }
            }
            catch (Exception ex)
            {
                _log.Error("ApiPutGatewayAgentUpdateFirmwareOperationStatus:  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists pending c8y_Firmware operations for this agent, first page only, up to 2000
        /// entries, with revert=true. ApiGetGatewayAgentSoftwareUpgradeOperation queries the same
        /// fragment without these paging options. The return is null on failure, as elsewhere.
        /// </summary>
        internal static JsonEntities.AgentFirmwareOperation.Root ApiGetGatewayAgentCheckFirmwareOperation(AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations?status=PENDING&fragmentType=c8y_Firmware&pageSize=2000&withTotalPages=true&revert=true&currentPage=1&agentId=" + agentCumulocityCredentials.DeviceID);
                client.Timeout = -1;

                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return JsonConvert.DeserializeObject<JsonEntities.AgentFirmwareOperation.Root>(response.Content);
                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return null;
                }

            }
            catch (Exception ex)
            {
                _log.Error("ApiGetGatewayAgentCheckFirmwareOperation:  Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Downloads a firmware archive from urlfile using the tenant credentials, saves it under
        /// path, and unpacks it into path. It returns the saved file name. It returns an empty
        /// string on a non-200 reply, because FileName is still empty then, and also on any
        /// exception.
        /// </summary>
        internal static string ApiGetGatewayAgentDownloadFirmwareFile(AgentGatewayCredentials agentCumulocityCredentials, string urlfile, string path)
        {

            try
            {
                string FileName = "";
                client.BaseUrl = new Uri(urlfile);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                _log.Info("ApiGetGatewayAgentDownloadFirmwareFileFirmware download started for url:" + urlfile);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // No break, so if several Content-Disposition headers arrive, the last one
                    // wins.
                    foreach (var item in response.Headers)
                    {
                        if (item.Name == "Content-Disposition")
                        {
                            FileName = (item.Value).ToString();
                        }
                    }
                    // The header attachment; filename="fw_2.zip" becomes fw_2.zip. GetFileName
                    // then drops any directory part, so a value such as "a/b.zip" is saved as
                    // b.zip directly inside path.
                    FileName = FileName.Replace("attachment; filename=", "");
                    FileName = FileName.Replace("\"", "");
                    FileName = System.IO.Path.GetFileName(FileName);
                    _log.Info("Api Call:ApiGetGatewayAgentDownloadFirmwareFile Response Code:" + response.StatusCode.ToString());
                    // path is joined by plain concatenation and must end with a separator:
                    // "C:\fw\" + "fw_2.zip". Without a Content-Disposition header FileName stays
                    // empty. The save then targets path itself, which throws, and the catch
                    // returns an empty string.
                    response.RawBytes.SaveAs(path + FileName);
                    // The overwrite flag replaces files already present under path. The downloaded
                    // archive itself stays there next to the extracted content.
                    ZipFile.ExtractToDirectory(path + FileName, path, true);
                    _log.Info("ApiGetGatewayAgentDownloadFirmwareFileFirmware file downloaded:" + path + " " + FileName);

                }
                else
                {
                    _log.Error("Error Api Call:ApiGetGatewayAgentDownloadFirmwareFile Firmware file not downloaded url:" + urlfile + " " + response.StatusCode.ToString());

                }
                return FileName;
            }
            catch (Exception ex)
            {
                _log.Error("ApiGetGatewayAgentDownloadFirmwareFile:  Error: " + ex.Message);

                return "";
            }

        }

        /// <summary>
        /// Looks up a c8y_Serial external ID and hands back the raw response, so the caller decides
        /// by status: 200 means found, 404 means unknown. There is no try/catch, so a malformed URI
        /// or transport exception propagates to the caller instead of becoming null.
        /// </summary>
        internal static IRestResponse ApiGetGatewayAgentCheckIfExternalIdExists(AgentGatewayCredentials agentCumulocityCredentials, string externalId)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "identity/externalIds/c8y_Serial/" + externalId);
            client.Timeout = -1;
            client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalidcollection+json");
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info("API_Run ApiGetGatewayAgentCheckIfExternalIDexistsforDeviceSerialNumber Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);

            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _log.Debug(response.Content);
                _log.Error("Device ID not found:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());

            }
            else
            {
                _log.Debug(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
            }
            return response;
        }
        /// <summary>
        /// Same lookup as above, but the body is deserialized into RootObject in every branch. A
        /// 404 or other error therefore yields whatever RootObject the error JSON maps to, not
        /// null. This method has no try/catch, so parse or URI exceptions propagate.
        /// </summary>
        internal static RootObject ApiGetGatewayAgentCheckIfExternalIDexistsforDeviceSerialNumber(AgentGatewayCredentials agentCumulocityCredentials, string SerialNumber)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "identity/externalIds/c8y_Serial/" + SerialNumber);
            client.Timeout = -1;
            client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalidcollection+json");
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info("API_Run ApiGetGatewayAgentCheckIfExternalIDexistsforDeviceSerialNumber Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
                return JsonConvert.DeserializeObject<RootObject>(response.Content);

            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _log.Debug(response.Content);
                _log.Error("Device ID not found:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                return JsonConvert.DeserializeObject<RootObject>(response.Content);
            }
            else
            {
                _log.Debug(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                return JsonConvert.DeserializeObject<RootObject>(response.Content);
            }
        }

        /// <summary>
        /// Fetches a device's managed object with withParents=true, so the reply also carries its
        /// parent references. It parses the reply as AgentChildDevice on 200 and returns null on
        /// other statuses. Exceptions propagate because there is no try/catch.
        /// </summary>
        internal static AgentChildDevice ApiGetGatewayAgentGetDeviceManagedObjectifexternalidexists(AgentGatewayCredentials agentCumulocityCredentials, string deviceId)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + deviceId + "?withParents=true");
            client.Timeout = -1;
            client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalidcollection+json");
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
                return JsonConvert.DeserializeObject<AgentChildDevice>(response.Content);
            }
            else
            {
                _log.Debug(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                return null;
            }


        }

        /// <summary>
        /// Removes child_deviceId from oldagentid's child device list with a DELETE. Only a 200
        /// reply counts as success, and its body is parsed as a firmware-operation Root. Every
        /// other status returns null, including other 2xx codes. Exceptions propagate to the
        /// caller.
        /// </summary>
        internal static NorvaTra.JsonEntities.AgentFirmwareOperation.Root ApiGetGatewayAgentDeleteRelationship(AgentGatewayCredentials agentCumulocityCredentials, string child_deviceId, string oldagentid)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + oldagentid + "/childDevices/" + child_deviceId);
            client.Timeout = -1;
            client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
            var request = new RestRequest(Method.DELETE);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalidcollection+json");
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                _log.Debug(response.Content);
                return JsonConvert.DeserializeObject<JsonEntities.AgentFirmwareOperation.Root>(response.Content);
            }
            else
            {
                _log.Debug(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                return null;
            }


        }

        /// <summary>
        /// Asks the bootstrap service to unassign device id from agent oldagentid. It authenticates
        /// with the bootstrap credentials, not the agent's. new_device_owner is set to the current
        /// agent user. The query values are inserted unescaped. It returns the raw body on 200 and
        /// null otherwise; exceptions propagate.
        /// </summary>
        internal static string ApiGetGatewayunAssignDevicesFromAgent(AgentGatewayCredentials agentCumulocityCredentials, BootStrapJson BootStrapCredentials, string oldagentid, string id)
        {
            client.BaseUrl = new Uri(BootStrapCredentials.url + "unAssignDevicesFromAgent?tenant_id=" + agentCumulocityCredentials.tenant_id + "&agent_id=" + oldagentid + "&device_id=" + id + "&new_device_owner=" + agentCumulocityCredentials.user_id);
            client.Timeout = -1;
            client.Authenticator = new HttpBasicAuthenticator(BootStrapCredentials.tenantid + "/" + BootStrapCredentials.userid, BootStrapCredentials.password);
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalidcollection+json");
            request.AddHeader("Accept", "");
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                return response.Content;
            }
            else
            {
                // BaseUrl is logged in full here, so the query string with tenant, agent and
                // device ids appears in the Error log.
                _log.Error("BaseUrl:" + client.BaseUrl.ToString());
                _log.Debug(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                return null;
            }
        }

        /// <summary>
        /// Uploads a local file as a binary: a multipart POST with form fields object and filesize
        /// plus the file read from the filename path. It returns the Location header of a 201
        /// reply, which points at the stored binary. It returns an empty string on any other status
        /// or on an exception.
        /// </summary>
        internal static string ApiPostGatewayAgentCredentialUpdateFileUpload(AgentGatewayCredentials agentCumulocityCredentials, string filename, string Object, string filesize)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/binaries");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddHeader("Accept", "*/*");
                request.AddParameter("object", Object);
                request.AddParameter("filesize", filesize);
                request.AddFile("file", filename);

                IRestResponse response = client.Execute(request);
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    // The header name is compared in upper case, so any casing of Location
                    // matches. If the header is missing, First throws, and the catch turns that
                    // into an empty string.
                    return response.Headers.First(h => h.Name.ToUpper().Equals("LOCATION")).Value.ToString();

                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return "";
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Creates a managed object from the caller's JSON string and returns the server-assigned
        /// id on 201. It returns an empty string on any other status or exception. The payload is
        /// logged at Info before sending.
        /// </summary>
        public static string ApiPostGatewayAgentCredentialManagedObjectMiroRio(AgentGatewayCredentials agentCumulocityCredentials, string Object)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", Object, ParameterType.RequestBody);
                _log.Info("Paylod sent --->" + Object);
                IRestResponse response = client.Execute(request);
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    JsonEntities.ManagedObject.Root managedObjectRoot = JsonConvert.DeserializeObject<JsonEntities.ManagedObject.Root>(response.Content);
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return managedObjectRoot.id;

                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return "";
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Triggers the registration service's createBulkOperationForMiroRio endpoint as a POST
        /// with no body. tenant_id, devicetype, managedObjectId and landeradeviceid all travel
        /// unescaped in the query string. Only 200 is success, and the result is only logged.
        /// </summary>
        public static void ApiPostGatewayAgentCredentialManagedObjectMiroRioBulkOperation(AgentGatewayCredentials agentCumulocityCredentials, string managedObjectId, string landeradeviceid, string devicetype)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "service/agent-registration/createBulkOperationForMiroRio?tenant_id=" + agentCumulocityCredentials.tenant_id + "&device_type=" + devicetype + "&inventory_id=" + managedObjectId + "&device_id=" + landeradeviceid);
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                IRestResponse response = client.Execute(request);
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);


                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());

                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }



        }

        /// <summary>
        /// Lists pending c8y_ConfigurationDump operations for the device landeraid. It filters by
        /// deviceId, not agentId like the agent's own queries. It returns the parsed page on 200,
        /// and null on other statuses or exceptions.
        /// </summary>
        internal static AgentLanderaOperation ApiGetGatewayAgentCheckMiroRioOperation(AgentGatewayCredentials agentCumulocityCredentials, string landeraid)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations?status=PENDING&deviceId=" + landeraid + "&type=c8y_ConfigurationDump ");
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return JsonConvert.DeserializeObject<AgentLanderaOperation>(response.Content);
                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return null;
                }

            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Downloads a file the same way as ApiGetGatewayAgentDownloadFirmwareFile, taking the name
        /// from Content-Disposition and saving it as path + name, but without extracting anything.
        /// It returns the saved name, or an empty string on a non-200 reply or any exception.
        /// </summary>
        internal static string ApiGetGatewayAgentDownloadFileLandeRa(AgentGatewayCredentials agentCumulocityCredentials, string urlfile, string path)
        {
            try
            {
                string FileName = "";
                client.BaseUrl = new Uri(urlfile);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                _log.Info("ApiGetGatewayAgentDownloadFileLandeRaLandera file download started for url:" + urlfile);
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:ApiGetGatewayAgentDownloadFileLandeRa Response Code:" + response.StatusCode.ToString());
                    foreach (var item in response.Headers)
                    {
                        if (item.Name == "Content-Disposition")
                        {
                            FileName = (item.Value).ToString();
                        }
                    }
                    FileName = FileName.Replace("attachment; filename=", "");
                    FileName = FileName.Replace("\"", "");
                    FileName = System.IO.Path.GetFileName(FileName);
                    response.RawBytes.SaveAs(path + FileName);
                    _log.Info("ApiGetGatewayAgentDownloadFileLandeRaLandera file downloaded:" + path + " " + FileName);
                    return FileName;

                }
                else
                {
                    _log.Error("Error Api Call:ApiGetGatewayAgentDownloadFileLandeRa Landera file not downloaded url:" + urlfile + " " + response.StatusCode.ToString());
                    return "";
                }
            }
            catch (Exception ex)
            {
                _log.Error("ApiGetGatewayAgentDownloadFileLandeRa Error message:" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Deletes one managed object by id. 204 No Content is the only success code. On any other
        /// reply the body goes to the Info log and the status to Error.
        /// </summary>
        internal static void ApiGetGatewayAgentDeleteManagedObject(AgentGatewayCredentials agentCumulocityCredentials, string managedObjectId)
        {
            try
            {
                client.BaseUrl = new Uri($"{agentCumulocityCredentials.tenant_url}inventory/managedObjects/{managedObjectId}");
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator($"{agentCumulocityCredentials.tenant_id}/{agentCumulocityCredentials.user_id}", agentCumulocityCredentials.password);
                var request = new RestRequest(Method.DELETE);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalidcollection+json");
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    _log.Info($"Api call: {MethodBase.GetCurrentMethod().Name} [Response: {response.StatusCode}] Device {managedObjectId} deleted successfully!");
                    _log.Debug(response.Content);
                }
                else
                {
                    _log.Info(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the same DELETE to inventory/managedObjects/ManagedObjectID as
        /// ApiGetGatewayAgentDeleteManagedObject, with the same 204 success rule; only the log
        /// wording differs.
        /// </summary>
        internal static void ApiGetGatewayAgentDeleteLanderaFile(AgentGatewayCredentials agentCumulocityCredentials, string ManagedObjectID)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + ManagedObjectID);
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.DELETE);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalidcollection+json");
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.NoContent)
                {
                    _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Info(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());

                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        internal static AgentMirorioGetAllManagedObject ApiGetGatewayAgentCheckMiroRioCheckRepository(AgentGatewayCredentials agentCumulocityCredentials, string devicetype)
        {
            try
            {
                // The filter is percent-encoded by hand. For devicetype "X1" it reads
                // $filter=(type eq 'c8y_ConfigurationDump' and deviceType eq 'Mirorio X1').
                // devicetype is inserted raw, so it must already be URL-safe. Only the first page
                // of up to 100 objects is requested.
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects?pageSize=100&query=$filter%3D(type+eq+%27c8y_ConfigurationDump%27%20and%20deviceType+eq+%27Mirorio%20" + devicetype + "%27)&withTotalPages=true");
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return JsonConvert.DeserializeObject<AgentMirorioGetAllManagedObject>(response.Content);
                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return null;
                }

            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return null;
            }
        }

        //---> CHECK FIRWARE UPGRADE
        internal static AgentServiceToolAllfirmware ApiGetGatewayAgentCheckFirmwareRepository(AgentGatewayCredentials agentCumulocityCredentials)
        {
            // Lists firmware entries in the repository by filtering managed objects on type
            // c8y_Firmware. Only the first page of up to 2000 is fetched, so entries beyond that
            // are not seen. It returns the parsed list on 200 and null otherwise.
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects?pageSize=2000&query=$filter%3D(type+eq+%27c8y_Firmware%27)&withTotalPages=true");
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return JsonConvert.DeserializeObject<AgentServiceToolAllfirmware>(response.Content);
                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return null;
                }

            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Posts a new device-control operation whose JSON the caller fully prepares in payload.
        /// 201 Created is success; there is no return value, and the new operation's id is only
        /// visible in the Debug log.
        /// </summary>
        public static void ApiPostGatewayAgentCreateOperation(AgentGatewayCredentials agentCumulocityCredentials, string payload)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.operation+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.operation+json");
                request.AddParameter("application/vnd.com.nsn.cumulocity.operation+json", payload, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());


                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }

        }

        /// <summary>
        /// Queries the same pending c8y_Firmware operations for this agent as
        /// ApiGetGatewayAgentCheckFirmwareOperation, but without pageSize, revert or currentPage.
        /// The server's default paging applies, so a large backlog may be cut off sooner.
        /// </summary>
        internal static NorvaTra.JsonEntities.AgentFirmwareOperation.Root ApiGetGatewayAgentSoftwareUpgradeOperation(AgentGatewayCredentials agentCumulocityCredentials)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations?agentId=" + agentCumulocityCredentials.DeviceID + "&status=PENDING&fragmentType=c8y_Firmware");
                client.Timeout = -1;
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    _log.Debug(response.Content);
                    return JsonConvert.DeserializeObject<JsonEntities.AgentFirmwareOperation.Root>(response.Content);
                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                    return null;
                }

            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Sets the hr_FirmwareUpgrade_Status property on the object deviceid, which need not be
        /// the agent itself. The success log names the agent's DeviceID rather than the updated
        /// deviceid.
        /// </summary>
        public static void ApiPutGatewayAgentFirmwareAgentStatus(AgentGatewayCredentials agentCumulocityCredentials, string firmwarestatus, string deviceid)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + deviceid);
                client.Timeout = -1;
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);

                // For firmwarestatus "installed" the body is
                // {"hr_FirmwareUpgrade_Status":"installed"}. The value is spliced in unescaped, so
                // it must not contain quotes.
                string status = "{\"hr_FirmwareUpgrade_Status\":" + '"' + firmwarestatus + '"' + "}";
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", status, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Debug(MethodBase.GetCurrentMethod().Name + " payload:" + status);
                    _log.Info("Api Call Device ID:" + agentCumulocityCredentials.DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Records an application's name and version as the c8y_Firmware fragment of the object
        /// DeviceID. The fragment is serialized from the c8y_Firmware class and then wrapped by
        /// hand.
        /// </summary>
        public static void ApiPutGatewayApplicationVersionUpdate(AgentGatewayCredentials agentCumulocityCredentials, string DeviceID, string Version, string applicationName)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + DeviceID);
                client.Timeout = -1;
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                string firmware = JsonConvert.SerializeObject(new JsonEntities.AgentProvisioning.c8y_Firmware
                {
                    name = applicationName,
                    version = Version
                });
                // With name "App" and version "1.2" and default serializer settings, the wrapped
                // body is {"c8y_Firmware":{"name":"App","version":"1.2"}}.
                string status = "{\"c8y_Firmware\":" + firmware + "}";
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", status, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Debug(MethodBase.GetCurrentMethod().Name + " payload:" + firmware);
                    _log.Info("Api Call Device ID:" + agentCumulocityCredentials.DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }
        /// <summary>
        /// Tags the object deviceid with the agent's serial number as hr_Agent and the given
        /// application as hr_Application. For serial "SN1" and application "Tool", the body is
        /// {"hr_Agent":"SN1","hr_Application":"Tool"}. Both values are inserted unescaped.
        /// </summary>
        public static void ApiPutGatewayAgentUpdateHrAgent(AgentGatewayCredentials agentCumulocityCredentials, string deviceid, string application)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + deviceid);
                client.Timeout = -1;
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);

                string status = "{\"hr_Agent\":" + '"' + agentCumulocityCredentials.SerialNumber + '"' + ",";
                status = status + "\"hr_Application\":" + '"' + application + '"' + "}";
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", status, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Debug(MethodBase.GetCurrentMethod().Name + " payload:" + status);
                    _log.Info("Api Call Device ID:" + agentCumulocityCredentials.DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Overload that sends only {"hr_Agent":"&lt;serial&gt;"}, so hr_Application is not part of
        /// this request; otherwise identical to the three-argument version.
        /// </summary>
        public static void ApiPutGatewayAgentUpdateHrAgent(AgentGatewayCredentials agentCumulocityCredentials, string deviceid)
        {
            try
            {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + deviceid);
                client.Timeout = -1;
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                client.Authenticator = new HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id, agentCumulocityCredentials.password);
                string status = "{\"hr_Agent\":" + '"' + agentCumulocityCredentials.SerialNumber + '"' + "}";
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", status, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Debug(MethodBase.GetCurrentMethod().Name + " payload:" + status);
                    _log.Info("Api Call Device ID:" + agentCumulocityCredentials.DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode.ToString());
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
            }
        }
    }
}
