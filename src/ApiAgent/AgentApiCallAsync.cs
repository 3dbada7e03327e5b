/*
 * Wraps the bootstrap endpoint and the tenant REST API for a gateway agent. It fetches gateway
 * credentials, creates and registers the agent and its child devices, pushes inventory, heartbeats
 * and measurements, polls and updates restart and firmware operations, downloads firmware archives
 * and uploads outbox files. Each method rewrites the shared client's authenticator, and all but
 * one rewrite its base URL, before executing, so settings from one call linger on the client until
 * the next call replaces them. The expected order is: obtain credentials, let the device-ID call
 * write DeviceID into that same credentials object, then make the calls that build URLs from
 * DeviceID. Most failures are logged and turned into null, an empty or status string, or no
 * result, not thrown.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NorvaTra.JsonEntities;
using RestSharp;
using RestSharp.Extensions;
using RestSharp.Serialization.Json;
using Topshelf;
using Topshelf.Logging;
using Formatting = Newtonsoft.Json.Formatting;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using Parameter = RestSharp.Parameter;
using NorvaTra.DataContracts;
using System;
using NorvaTra.RegistryAgent;

namespace NorvaTra.ApiAgent
{
    /// <summary>
    /// Holds only static request methods; it keeps no per-call state of its own beyond the shared
    /// client and the logger.
    /// </summary>
    class AgentApiCallAsync
    {
        /// <summary>
        /// One logger shared by all methods; messages carry the calling method's name from
        /// reflection.
        /// </summary>
        private static readonly LogWriter _log = HostLogger.Get<AgentApiCallAsync>();

        // The calling thread's own client, as in AgentApiCall: each call sets and executes it without an await between.
        private static RestClient client => NorvaTra.Constants.AppObjects.restClient;
        
    

        public static async Task<AgentGatewayCredentials> ApiGatewayAgentGetRetrieveAgentCredentialsAsync(BootStrapJson bootstrapConfigurationInfo)
        {
            try { 
            client.BaseUrl = new Uri(bootstrapConfigurationInfo.url + "bootstrapAgent" + "?serial_number=" + bootstrapConfigurationInfo.SerialNumber + "&organization=" + Uri.EscapeDataString(bootstrapConfigurationInfo.Customer));
            client.Timeout = -1;
            // Bootstrap calls authenticate with the bootstrap file's user and password; the tenant
            // calls below replace this authenticator with tenant credentials.
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(
            bootstrapConfigurationInfo.userid, bootstrapConfigurationInfo.password);
            var request = new RestRequest(Method.POST);
            
            // Serial number and organization are sent both as query values and as headers.
            request.AddHeader("serial_number", bootstrapConfigurationInfo.SerialNumber);
            request.AddHeader("organization", bootstrapConfigurationInfo.Customer);
            IRestResponse response = await client.ExecuteAsync(request);
            // Parsing runs before the status check, so a non-JSON error body throws here and is
            // reported by the catch block, not by the status branches; the caller receives null in
            // both cases.
            AgentGatewayCredentials entityResponse = JsonConvert.DeserializeObject<AgentGatewayCredentials>(response.Content);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                }
                else
                {
                    // A 400 is logged as a duplicate serial number, which is the only status given
                    // its own message.
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        _log.Error(MethodBase.GetCurrentMethod().Name + "API Call Error --> Response Code:" + response.StatusCode + ": Serial number already exist:" + bootstrapConfigurationInfo.SerialNumber);
                        
                    }
                    else
                    {
                        _log.Error(MethodBase.GetCurrentMethod().Name + "API Call Error --> Response Code:" + response.StatusCode );
                    }
                    // Any status other than 200 yields null, even when the body parsed, so callers
                    // must test for null before using the credentials.
                    return null;
                }
                return entityResponse;
            }
            catch(Exception ex)
            {
               // Only the exception message is logged, not its stack trace, and null is returned
               // as for a failed status.
               _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Blocking twin of the async bootstrap call, with the same URL, headers, parsing and null
        /// results, but it sends a GET instead of a POST.
        /// </summary>
        public static AgentGatewayCredentials ApiGatewayAgentGetRetrieveAgentCredentials(BootStrapJson bootstrapConfigurationInfo)
        {
            try
            {
                client.BaseUrl = new Uri(bootstrapConfigurationInfo.url + "bootstrapAgent" + "?serial_number=" + bootstrapConfigurationInfo.SerialNumber + "&organization=" + Uri.EscapeDataString(bootstrapConfigurationInfo.Customer));
                client.Timeout = -1;
                client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(
                bootstrapConfigurationInfo.userid, bootstrapConfigurationInfo.password);
                var request = new RestRequest(Method.GET);
               
                request.AddHeader("serial_number", bootstrapConfigurationInfo.SerialNumber);
                request.AddHeader("organization", bootstrapConfigurationInfo.Customer);
                // Blocks the calling thread until the response arrives.
                IRestResponse response = client.Execute(request);
                AgentGatewayCredentials entityResponse = JsonConvert.DeserializeObject<AgentGatewayCredentials>(response.Content);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                }
                else
                {
                    if (response.StatusCode == HttpStatusCode.BadRequest)
                    {
                        _log.Error(MethodBase.GetCurrentMethod().Name + "API Call Error --> Response Code:" + response.StatusCode + ": Serial number already exist:" + bootstrapConfigurationInfo.SerialNumber);

                    }
                    else
                    {
                        _log.Error(MethodBase.GetCurrentMethod().Name + "API Call Error --> Response Code:" + response.StatusCode);
                    }
                    return null;
                }
                return entityResponse;
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ":  Error: " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Creates the agent's own managed object and stores the new id in
        /// agentGatewayCredentials.DeviceID, which later calls use to build their URLs. There is no
        /// try/catch, so network or parse exceptions reach the caller.
        /// </summary>
        public static async Task ApiGatewayAgentGetManagedDeviceIDAsync(AgentGatewayCredentials agentGatewayCredentials, BootStrapJson bootstrapConfigurationInfo)
        {

            // The tenant URL goes into the request resource instead of BaseUrl, and neither
            // BaseUrl nor Timeout is set here, so both keep whatever the previous call left on the
            // shared client.
            var request = new RestRequest(agentGatewayCredentials.tenant_url + "inventory/managedObjects", Method.POST);
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentGatewayCredentials.tenant_id + "/" + agentGatewayCredentials.user_id,
            agentGatewayCredentials.password);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
            // The body is built by string concatenation: the object's name joins customer and
            // facility with a slash, and an empty c8y_IsDevice fragment marks the object as a
            // device.
            request.AddParameter("application/json", "{\r\n\r\n    \"name\": \"Gateway\u202FAgent " + bootstrapConfigurationInfo.Customer + "/" + bootstrapConfigurationInfo.facility + "\",\r\n\r\n    \"c8y_IsDevice\": {}\r\n\r\n}", ParameterType.RequestBody);
            IRestResponse response = await client.ExecuteAsync(request);

            // Only 201 Created counts as success; on any other status DeviceID keeps its previous
            // value.
            if (response.StatusCode == HttpStatusCode.Created)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                JsonEntities.ManagedObject.Root Mresponse = JsonConvert.DeserializeObject<JsonEntities.ManagedObject.Root>(response.Content);
                // Mutates the caller's credentials object in place; this is how the device id
                // reaches the later inventory, external-id and operation calls.
                agentGatewayCredentials.DeviceID = Mresponse.id;
                _log.Info("Device ID Retrieved. DeviceID= " + agentGatewayCredentials.DeviceID);
            }
            else
            {
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode + " unable to retrieve deviceID");

            }


        }

        /// <summary>
        /// Replaces fields of the agent's managed object with the serialized provisioning document;
        /// DeviceID must already be set, or the URL points at the managed-object collection.
        /// </summary>
        public static async Task ApiGatewayAgentPutInventoryAsync(AgentProvisioning.Root deviceReg, AgentGatewayCredentials agentCumulocityCredentials)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + agentCumulocityCredentials.DeviceID);
            client.Timeout = -1;
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
            // Formatting.None serializes compactly, so the body is one line of JSON.
            string jsonString = JsonConvert.SerializeObject(deviceReg, Formatting.None);
            request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", jsonString, ParameterType.RequestBody);

            IRestResponse response = await client.ExecuteAsync(request);
            // Success means 200 here, since the PUT updates an existing object instead of creating
            // one.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                _log.Info(response.Content);

            }
            else
            {
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }
        }
        /// <summary>
        /// Links the agent's serial number to its DeviceID as an external id of type c8y_Serial, so
        /// the object can be looked up by serial number.
        /// </summary>
        public static async Task ApiPostGatewayAgentSetExternalIDAsync(BootStrapJson Provisioning, AgentGatewayCredentials agentCumulocityCredentials)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "identity/globalIds/" + agentCumulocityCredentials.DeviceID + "/externalIds");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);

            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalId+json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.externalId+json");
            // The external id JSON is built by concatenation around the serial number from the
            // bootstrap data.
            request.AddParameter("application/vnd.com.nsn.cumulocity.externalId+json", "{\r\n\r\n    \"externalId\": \"" + Provisioning.SerialNumber + "\",\r\n\r\n    \"type\": \"c8y_Serial\"\r\n\r\n}", ParameterType.RequestBody);
            IRestResponse response = await client.ExecuteAsync(request);
            if (response.StatusCode == HttpStatusCode.Created)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                _log.Info(response.Content);

            }
            else
            {
                // Failures here are logged at Info level, not Error, so an error-only log filter
                // will not show them.
                _log.Info("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }
        }
        /// <summary>
        /// Sets a device-control operation, addressed by its id, to the given status. The body is
        /// an OperationStatus with only status assigned.
        /// </summary>
        public static async Task ApiPutGatewayAgentUpdateRestartOperationStatusAsync(string OperationNewStatus, string id, AgentGatewayCredentials agentCumulocityCredentials)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations/" + id);
            client.Timeout = -1;
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.operation+json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.operation+json");
            OperationStatus operationStatus = new OperationStatus();
            operationStatus.status = OperationNewStatus;
            string jsonString = JsonConvert.SerializeObject(operationStatus, Formatting.None);
            request.AddParameter("application/vnd.com.nsn.cumulocity.operation+json", jsonString, ParameterType.RequestBody);
            IRestResponse response = await client.ExecuteAsync(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                _log.Info(response.Content);

            }
            else
            {
                // Failed status updates are logged at Info level only, and the caller gets no
                // result to test.
                _log.Info("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }
        }

        /// <summary>
        /// Writes the start-up report object into the agent's managed object with a PUT on its
        /// DeviceID URL.
        /// </summary>
        public static async Task ApiPutGatewayAgentStartUpAgentWMIQueryAsync(WmiAgent.AgentStartUpReport.Root root, AgentGatewayCredentials agentCumulocityCredentials)
        {
            // The payload is serialized first so the same string can be logged after a successful
            // call.
            string jsonString = JsonConvert.SerializeObject(root, Formatting.None);
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + agentCumulocityCredentials.DeviceID);
            client.Timeout = -1;
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
            request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", jsonString, ParameterType.RequestBody);
          
            // The authenticator is set after the request is built; it only has to be in place
            // before ExecuteAsync.
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);
            IRestResponse response = await client.ExecuteAsync(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + " payload:" + jsonString);
                _log.Info("Api Call Device ID:" + agentCumulocityCredentials.DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }
            else
            {
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }
        }
        /// <summary>
        /// Creates a managed object from a JSON string the caller has already built and returns the
        /// new object's id. The serial number, model and version arguments are not read.
        /// </summary>
        public static async Task<String> ApiPostGatewayAgentCreateDeviceAsync(String SerialNumber, String ModelName, String Version, String jsonString, AgentGatewayCredentials agentCumulocityCredentials)
        {
            try {
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/");
                client.Timeout = -1;
                client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
                agentCumulocityCredentials.password);
                var request = new RestRequest(Method.POST);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedObject+json");
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedObject+json", jsonString, ParameterType.RequestBody);
                
                IRestResponse response = await client.ExecuteAsync(request);
                // Pre-creating the Root means a non-201 response returns that fresh object's id,
                // the type's default value, instead of throwing; an exception returns an empty
                // string.
                AgentCreateDevice.Root createdDevice = new AgentCreateDevice.Root();
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                    // Only a 201 body is parsed, so createdDevice.id comes from the server only on
                    // success.
                    createdDevice = JsonConvert.DeserializeObject<AgentCreateDevice.Root>(response.Content);

                    _log.Info(response.Content);
                    _log.Info("New Device Created:" + createdDevice.id);


                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

                }

                return createdDevice.id;
            }
            catch (Exception ex)
            {
                 _log.Error("Error:" + MethodBase.GetCurrentMethod().Name + ex.ToString());
                return "";
            }

        }

        /// <summary>
        /// Makes an existing managed object a child of the agent by POSTing a reference with its id
        /// to the agent's childDevices collection. The call is blocking and has no try/catch.
        /// </summary>
        public static void ApiPostGatewayAgentAddChildDeviceToAgent(String ChildDeviceId, AgentGatewayCredentials agentCumulocityCredentials)
        {
            
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + agentCumulocityCredentials.DeviceID + "/childDevices");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
                agentCumulocityCredentials.password);
                request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedobjectreference+json");
                request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.managedobjectreference+json");
                // The reference body nests the child id inside a managedObject object, e.g. id
                // "42" gives {"managedObject": {"id":"42"}}.
                request.AddParameter("application/vnd.com.nsn.cumulocity.managedobjectreference+json", "{\n  \"managedObject\": {\"id\":\"" + ChildDeviceId + "\"}\n}", ParameterType.RequestBody);


                IRestResponse response = client.Execute(request);
                // Logs the request body after execution, before the status is checked.
                _log.Info(request.Body.ToString());
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                    _log.Info(response.Content);
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

                }
            
            
        }
        /// <summary>
        /// Registers a child device's serial number as its c8y_Serial external id and reports the
        /// outcome as text: "Created" on 201, otherwise the status enum name, e.g. "Conflict" for
        /// 409 or "NotFound" for 404.
        /// </summary>
        public static String ApiPostGatewayAgentSetExternalIDChildDevice(String SerialNumber, String DeviceID, AgentGatewayCredentials agentCumulocityCredentials)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "identity/globalIds/" + DeviceID + "/externalIds");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);

            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.externalId+json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.externalId+json");
            request.AddParameter("application/vnd.com.nsn.cumulocity.externalId+json", "{\r\n\r\n    \"externalId\": \"" + SerialNumber + "\",\r\n\r\n    \"type\": \"c8y_Serial\"\r\n\r\n}", ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.Created)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                _log.Info(response.Content);
               return "Created";
            }
            else
            {
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                // Returns the status name rather than null, so callers compare strings to tell
                // success from failure.
                return response.StatusCode.ToString();
            }
        }
       
        
        /// <summary>
        /// Heartbeat: PUTs an empty JSON object to the given device's managed object, changing no
        /// fragment. The device id is passed in, so it can target the agent or any child.
        /// </summary>
        public static void ApiPutSendHeartbeatPulse(AgentGatewayCredentials agentCumulocityCredentials, String DeviceID)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + DeviceID);
            client.Timeout = -1;
            var request = new RestRequest(Method.PUT);
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);

            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.managedObject+json");
            // Accept is sent empty, both here and in the operation queries below.
            request.AddHeader("Accept", "");
            // The body parameter's content-type name differs from the Content-Type header added
            // above.
            request.AddParameter("application/vnd.com.nsn.cumulocity.externalId+json", "{}", ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {

                _log.Info("Api Call Sending Heartbeat... for Device ID:" + DeviceID + " " + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }
            else
            {
                // Heartbeat failures are logged at Info level together with the device id.
                _log.Info("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode + " Device ID:" + DeviceID);

            }
        }


        /// <summary>
        /// Posts one measurement document built from the agent information report; 201 Created is
        /// the success code.
        /// </summary>
        public static void ApiPostGatewayAgentSystemAgentInformationReport(AgentGatewayCredentials agentCumulocityCredentials,AgentInformationReport.Root agentreport)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "measurement/measurements");
            client.Timeout = -1;
            var request = new RestRequest(Method.POST);
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.measurement+json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.measurement+json");
            string jsonString = JsonConvert.SerializeObject(agentreport, Formatting.None);
            request.AddParameter("application/vnd.com.nsn.cumulocity.measurement+json",jsonString    , ParameterType.RequestBody);
           
            // The full payload is logged before sending, so it appears in the log whether or not
            // the call succeeds.
            _log.Info("Paylod sent --->" + jsonString);
           
            IRestResponse response = client.Execute(request);
            _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name);
            if (response.StatusCode == HttpStatusCode.Created)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                _log.Info(response.Content);

            }
            else
            {
                // The error body is logged at Debug, so it appears only when debug logging is on,
                // while the status code is logged as an error.
                _log.Debug(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }

      }

        /// <summary>
        /// Polls for PENDING c8y_Restart operations addressed to the agent's DeviceID. Returns the
        /// parsed list on 200 and null on any other status; a parse error throws to the caller.
        /// </summary>
        public static AgentRestartOperation ApiGetGatewayAgentCheckRestartOperation(AgentGatewayCredentials agentCumulocityCredentials)
        {


            // The filter is entirely in the query string, so BaseUrl carries it and the request
            // has no resource of its own.
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations?status=PENDING&deviceId=" + agentCumulocityCredentials.DeviceID + "&fragmentType=c8y_Restart");
            client.Timeout = -1;

            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Accept", "");

            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                _log.Info(response.Content);

                return JsonConvert.DeserializeObject<AgentRestartOperation>(response.Content);

            }
            else
            {
                _log.Info(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                return null;
            }

        }
        /// <summary>
        /// Blocking twin of ApiPutGatewayAgentUpdateRestartOperationStatusAsync, with the same URL,
        /// body and log levels.
        /// </summary>
        public static void ApiPutGatewayAgentUpdateRestartOperationStatus(String OperationNewStatus,String id, AgentGatewayCredentials agentCumulocityCredentials)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations/" + id);
            client.Timeout = -1;
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.operation+json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.operation+json");
            OperationStatus operationStatus = new OperationStatus();
            operationStatus.status= OperationNewStatus;
            string jsonString = JsonConvert.SerializeObject(operationStatus, Formatting.None);
            request.AddParameter("application/vnd.com.nsn.cumulocity.operation+json", jsonString, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                _log.Info(response.Content);

            }
            else
            {
                _log.Info("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }
        }
        /// <summary>
        /// Same request as the restart status update; only the method name in the log differs, so
        /// either can update any operation id.
        /// </summary>
        public static void ApiPutGatewayAgentUpdateFirmwareOperationStatus(String OperationNewStatus, String id, AgentGatewayCredentials agentCumulocityCredentials)
        {
            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations/" + id);
            client.Timeout = -1;
            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);
            var request = new RestRequest(Method.PUT);
            request.AddHeader("Content-Type", "application/vnd.com.nsn.cumulocity.operation+json");
            request.AddHeader("Accept", "application/vnd.com.nsn.cumulocity.operation+json");
            OperationStatus operationStatus = new OperationStatus();
            operationStatus.status = OperationNewStatus;
            string jsonString = JsonConvert.SerializeObject(operationStatus, Formatting.None);
            request.AddParameter("application/vnd.com.nsn.cumulocity.operation+json", jsonString, ParameterType.RequestBody);
            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                _log.Info(response.Content);

            }
            else
            {
                _log.Info("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

            }
        }

        /// <summary>
        /// Polls for PENDING c8y_Firmware operations filtered by agentId equal to this agent's
        /// DeviceID, unlike the restart query's deviceId filter. It asks for page 1 of up to 2000
        /// entries with revert=true and total pages included.
        /// </summary>
        internal static AgentFirmwareOperation.Root ApiGetGatewayAgentCheckFirmwareOperation(AgentGatewayCredentials agentCumulocityCredentials)
        {

            client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "devicecontrol/operations?status=PENDING&fragmentType=c8y_Firmware&pageSize=2000&withTotalPages=true&revert=true&currentPage=1&agentId=" + agentCumulocityCredentials.DeviceID);
            client.Timeout = -1;

            client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
            agentCumulocityCredentials.password);
            var request = new RestRequest(Method.GET);
            request.AddHeader("Accept", "");

            IRestResponse response = client.Execute(request);
            if (response.StatusCode == HttpStatusCode.OK)
            {
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                _log.Info(response.Content);

                // Returns the parsed page on 200; any other status gives null, and malformed JSON
                // throws to the caller.
                return JsonConvert.DeserializeObject<AgentFirmwareOperation.Root>(response.Content);

            }
            else
            {
                _log.Info(response.Content);
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                return null;
            }

        }
        /// <summary>
        /// Downloads a firmware archive from urlfile, saves it under path with the server-given
        /// file name and extracts it into path. Any exception is logged and swallowed, so the
        /// caller cannot tell whether files were written.
        /// </summary>
        internal static void ApiGetGatewayAgentDownloadFirmwareFile(AgentGatewayCredentials agentCumulocityCredentials, string urlfile,string path)
        {
            try
            {
            
                client.BaseUrl = new Uri(urlfile);
                client.Timeout = -1;

                client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
                agentCumulocityCredentials.password);
                var request = new RestRequest(Method.GET);
                request.AddHeader("Accept", "");

                // This first GET supplies only the status and headers; the file bytes are fetched
                // again by DownloadData below.
                IRestResponse response = client.Execute(request);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    String filename="";
                    // The header name match is exact and case-sensitive; if several headers match,
                    // the last one wins.
                    foreach (Parameter param in response.Headers)
                    {
                        if (param.Name == "Content-Disposition")
                        {
                            filename = param.Value.ToString();
                        }
                    }
                    // Strips the attachment prefix and quotes, then GetFileName drops any
                    // directory parts. Example: attachment; filename="fw-1.zip" becomes fw-1.zip.
                    filename = filename.Replace("attachment; filename=", "");
                    filename = filename.Replace("\"", "");
                    // If no Content-Disposition header arrived, filename stays empty and the save
                    // target is path itself.
                    filename = Path.GetFileName(filename);
                    _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                    byte[] contentBytes = client.DownloadData(request);
                    // path is concatenated, not combined, so it must end with a directory
                    // separator.
                    contentBytes.SaveAs(path + filename);

                    // The third argument allows existing files in path to be overwritten during
                    // extraction.
                    ZipFile.ExtractToDirectory(path + filename, path, true);
                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                }

            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error message:" + ex.Message);
            }
          
        }
        /// <summary>
        /// Uploads one outbox file as a binary whose metadata names the device it belongs to, then
        /// deletes the local copy once the server returns 201. Credentials come from the registry
        /// and paths from the bootstrap file, not from arguments.
        /// </summary>
        public static async Task ApiPostGatewayAgentCVSMFileUploadAsync(string fileName)
        {
            try
            {
                AgentGatewayCredentials agentCumulocityCredentials = RegistryAgent.RegistryOperations.ReadAgentRegistryCredentials();
                BootStrapJson BootStrapDetails=PartnerConnectSA.ReadBootStrapFile();
                var filePath = Path.Combine(BootStrapDetails.serviceMonitorOuboxPath, fileName);

                // The serial number is the second dash-separated part of the file name, and the
                // cache entry's second comma field is the device id. Example: "X-SN1-a.zip" looks
                // up "SN1"; an entry "SN1,4567" yields "4567".
                String DeviceID = PartnerConnectSA.SerialNumberExists(fileName.Split(@"-")[1])?.Split(",")[1];
                // A null cache result reaches here as null through ?. and ends the upload; a name
                // without a dash, or an entry without a comma, throws instead and is logged by the
                // catch.
                if (string.IsNullOrEmpty(DeviceID))
                {
                    _log.Error(MethodBase.GetCurrentMethod().Name + "Unable to find DeviceID from Cache returning method");
                    return;
                }
                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url+ "inventory/binaries");
                client.Timeout = -1;
                var request = new RestRequest(Method.POST);
                client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
                agentCumulocityCredentials.password);
                // The multipart request carries two parts: the JSON metadata under "object" and
                // the file content under "file".
                request.AddHeader("Content-Type", "multipart/form-data");
                request.AddHeader("Accept", "*/*");
                CVSMFileUpload fileInfo = new CVSMFileUpload();
                fileInfo.name = fileName;
                fileInfo.type = "application/octet-stream";
                fileInfo.hr_deviceId= DeviceID;
                // The device type is fixed to "PMP"; location and organization come from the
                // bootstrap file's facility and customer.
                fileInfo.hr_deviceType = "PMP";
                fileInfo.hr_location=BootStrapDetails.facility;
                fileInfo.hr_organization= BootStrapDetails.Customer;
                string jsonfileInfo = JsonConvert.SerializeObject(fileInfo, Formatting.None);
                request.AddParameter("object", jsonfileInfo);
                request.AddFile("file", filePath);
                IRestResponse response = await client.ExecuteAsync(request);
                _log.Info("Api Call:" + MethodBase.GetCurrentMethod().Name);
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);
                    _log.Info(response.Content);
                    // The file is deleted only after a 201, so a failed upload leaves it in the
                    // outbox.
                    File.Delete(filePath);
                    _log.Info(String.Format("File {0} deleted", fileName));

                }
                else
                {
                    _log.Debug(response.Content);
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error in ApiPostGatewayAgentCVSMFileUpload:" + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the service-monitor device's managed object with the given JSON. The call is
        /// blocking, and errors are logged but not raised.
        /// </summary>
        public static void ApiGatewayAgentPutServiceMonitorSettingFileAsync(string fileString, BootStrapJson bootStrapDetails)
        {
            try
            {
                AgentGatewayCredentials agentCumulocityCredentials = RegistryAgent.RegistryOperations.ReadAgentRegistryCredentials();

                var deviceIdObject = string.Empty;
                //read Device ID for Service Monitoring Device ID
                var deviceIdResult = PartnerConnectSA.SerialNumberExists(bootStrapDetails.SerialNumber + "_SM");
                if(deviceIdResult!=null)
                {
                    string[] deviceIdCol = deviceIdResult.Split(",");
                    if (deviceIdCol != null && deviceIdCol.Length > 1)
                    {
                      
                        // Without a cache entry or a second field, deviceIdObject stays empty and
                        // the URL ends at the managed-object collection path.
                        deviceIdObject = deviceIdCol[1];
                    }
                }

                client.BaseUrl = new Uri(agentCumulocityCredentials.tenant_url + "inventory/managedObjects/" + deviceIdObject);
                client.Timeout = -1;
                client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(agentCumulocityCredentials.tenant_id + "/" + agentCumulocityCredentials.user_id,
                agentCumulocityCredentials.password);
                var request = new RestRequest(Method.PUT);
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("Accept", "application/json");
                // fileString is sent as given, with no parsing or checking before the PUT.
                request.AddParameter("application/json", fileString, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);
              
                // Only 200 counts as success; the response body is logged at Debug level only.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    _log.Info(MethodBase.GetCurrentMethod().Name + "==> Response Code:" + response.StatusCode);
                    _log.Debug(response.Content);

                }
                else
                {
                    _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Response Code:" + response.StatusCode);

                }
            } catch (Exception ex)
            {
                _log.Error("Error Api Call:" + MethodBase.GetCurrentMethod().Name + " Error Message:" +ex.Message);
            }
        }

      
    }
}
