/*
 * Runs the agent service's start sequence and keeps process-wide state for it. Start registers the
 * agent when the registry shows it unregistered, loads credentials and bootstrap.json, reports
 * start-up data, searches the uninstall registry for site software and then starts the recurring
 * tasks and pollers. Child devices found that way, or announced by token files in the outboxes,
 * are created on the platform and recorded in a comma-separated cache file read and appended under
 * one lock. The scan and site-software code read AgentCredentials, isSMInstalled and
 * isSTInstalled, which are set here, so they depend on Start having run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NorvaTra.AgentCommon;
using NorvaTra.ApiAgent;
using NorvaTra.ConfigXMLHandler;
using NorvaTra.DeviceConfigurationHandler;
using NorvaTra.FileAgent;
using NorvaTra.JsonEntities;
using NorvaTra.LogRequestHandler;
using NorvaTra.RegistryAgent;
using NorvaTra.SecurityAgent;
using NorvaTra.SettingsHandler;
using NorvaTra.TaskAgent;
using NorvaTra.Utilities;
using NorvaTra.WmiAgent;
using Topshelf.Logging;
using Timer = System.Timers.Timer;

namespace NorvaTra
{
    /// <summary>
    /// The service: registers the agent on its first start, then starts every task. It also holds
    /// the agent's credentials and the device cache (Config/DeviceManage.txt, one "name,deviceId"
    /// line a child device) for the whole process.
    /// </summary>
    public class PartnerConnectSA
    {
        private static readonly LogWriter _log = HostLogger.Get<PartnerConnectSA>();
        private static readonly string BootstrapPath = Path.Combine(AgentUtil.ApplicationPath(), "Config", "bootstrap.json");
        private static readonly string DeviceCachePath = Path.Combine(AgentUtil.ApplicationPath(), "Config", "DeviceManage.txt");
        /// <summary>
        /// One lock guards every read and append of the cache file, since the scan timer calls in
        /// on its own thread.
        /// </summary>
        private static readonly object deviceCacheLock = new object();

        /// <summary>
        /// Site software looked for in the uninstall registry: display name, cache name suffix,
        /// managed-object type and external-id model.
        /// </summary>
        private static readonly string[][] SiteSoftware =
        {
            new[] { "Service Monitor", "_SM", "Service Monitor", "ServiceMonitor" },
            new[] { "Service Tool", "_ST", "Service Tool", "ServiceTool" },
            new[] { "Mirorio Cardio", "_Mirorio_Cardio", "Mirorio Cardio", "MirorioCardio" },
            new[] { "Mirorio Vital", "_Mirorio_Vital", "Mirorio Vital", "MirorioVital" }
        };

        /// <summary>
        /// Start sets this from the registry; until then it is null. SiteSoftwareDeviceId and
        /// AddMedicalDevice dereference it without a check.
        /// </summary>
        public static AgentGatewayCredentials AgentCredentials { get; private set; }
        /// <summary>
        /// Each RunProductRegistrySearch sets this; ScanForNewDevices reads an outbox only when the
        /// matching flag is true.
        /// </summary>
        public static bool isSMInstalled { get; private set; }
        public static bool isSTInstalled { get; private set; }
        /// <summary>
        /// Becomes true only after GetOrUpdateHierarchyConfig has written the hierarchy; nothing
        /// here resets it to false.
        /// </summary>
        public static bool hierarchyConfigInitialized { get; private set; }

        public static BootStrapJson ReadBootStrapFile()
        {
            return AgentFileOperations.ReadBootstrapJson(BootstrapPath);
        }

        public void Start()
        {
            try
            {
                _log.Info("PartnerConnect service starting...");
                // Registration runs only when the registry reports the agent unregistered. A
                // failed registration ends Start, so no task runs without credentials.
                if (!RegistryOperations.GetAgentRegistrationStatus() && !RegisterAgent())
                {
                    _log.Error("Start: the agent is not registered, no task started");
                    return;
                }
                // Credentials are always read back from the registry, also just after
                // RegisterAgent saved them, so both paths continue from the same source.
                AgentCredentials = RegistryOperations.ReadAgentRegistryCredentials();
                BootStrapJson bootStrap = ReadBootStrapFile();
                if (AgentCredentials == null || bootStrap == null)
                {
                    _log.Error("Start: credentials or " + BootstrapPath + " not found, no task started");
                    return;
                }
                // These checks run before any task starts and need AgentCredentials, which is set
                // just above.
                RegistryOperations.CheckIfRestartOperationInitiated(AgentCredentials);
                RegistryOperations.CheckIfSoftwareAgentUpgraded(AgentCredentials);
                AgentApiCall.ApiPutGatewayAgentStartUpReadBootStrapProperties(AgentCredentials, bootStrap);
                AgentApiCall.ApiPutGatewayAgentStartUpAgentWMIQueryAsync(WMIAgentOperations.StartUpReport(), AgentCredentials);
                // The registry search must come before StartTasks: it sets isSMInstalled and
                // isSTInstalled, which the new-device scan reads.
                RunProductRegistrySearch();
                StartTasks();
                _log.Info("PartnerConnect service started for agent " + AgentCredentials.DeviceID);
            }
            catch (Exception ex)
            {
                // An exception stops Start at that step and Start returns normally; tasks already
                // started before the failure keep running.
                _log.Error("Start Error:" + ex.Message);
            }
        }

        public void Stop()
        {
            _log.Info("PartnerConnect service stopped");
        }

        /// <summary>
        /// First start: the backend issues the agent's credentials for the serial number in
        /// bootstrap.json; the agent's managed object, external id and fragments are created, the
        /// credentials go to the registry and the backend credentials leave bootstrap.json.
        /// </summary>
        private static bool RegisterAgent()
        {
            BootStrapJson bootStrap = AgentFileOperations.ReadBootstrapJson(BootstrapPath, true);
            if (bootStrap == null)
            {
                return false;
            }
            // A null answer, or one without a user id, is treated as a refused registration.
            AgentGatewayCredentials credentials = AgentApiCall.ApiGatewayAgentGetRetrieveAgentCredentialsAsync(bootStrap);
            if (credentials == null || string.IsNullOrEmpty(credentials.user_id))
            {
                _log.Error("RegisterAgent: registration refused for serial number " + bootStrap.SerialNumber);
                return false;
            }
            credentials.SerialNumber = bootStrap.SerialNumber;
            // The call fills in credentials.DeviceID rather than returning it; an id that is still
            // empty means no managed object was obtained.
            AgentApiCall.ApiGatewayAgentGetManagedDeviceIDAsync(credentials, bootStrap);
            if (string.IsNullOrEmpty(credentials.DeviceID))
            {
                return false;
            }
            AgentApiCall.ApiPostGatewayAgentSetExternalIDAsync(bootStrap, credentials);
            AgentApiCall.ApiGatewayAgentPutInventoryAsync(AgentProvisioning(bootStrap), credentials);
            // The agent credentials are saved first. The backend user id and password are then
            // encrypted, stored in the registry and only after that deleted from bootstrap.json.
            RegistryOperations.SaveAgentCredentialsToRegistry(bootStrap, credentials);
            bootStrap.userid = SecurityEncryption.EncryptValue(bootStrap.userid);
            bootStrap.password = SecurityEncryption.EncryptValue(bootStrap.password);
            RegistryOperations.SaveAgentBackendCredentialsToRegistry(bootStrap);
            AgentFileOperations.DeleteBackendCredentialFromBootstrap(bootStrap, BootstrapPath);
            _log.Info("RegisterAgent: agent " + credentials.DeviceID + " registered");
            return true;
        }

        private static AgentProvisioning.Root AgentProvisioning(BootStrapJson bootStrap)
        {
            // A missing or non-numeric interval leaves responseInterval at 0, e.g. "abc" gives 0.
            int.TryParse(bootStrap.agentResponseInterval, out int responseInterval);
            return new AgentProvisioning.Root
            {
                hr_Application = "PartnerConnect",
                name = "Gateway\u202FAgent " + bootStrap.Customer + "/" + bootStrap.facility,
                type = "c8y_Gateway",
                hr_SerialNumber = bootStrap.SerialNumber,
                hr_Agent = bootStrap.SerialNumber,
                c8y_IsDevice = new AgentProvisioning.C8yIsDevice(),
                com_cumulocity_model_Agent = new AgentProvisioning.ComCumulocityModelAgent(),
                c8y_SupportedOperations = new List<string> { "c8y_Restart", "c8y_Firmware", "hr_FirmwareCancellation", "c8y_LogfileRequest", "c8y_DownloadConfigFile", "c8y_Configuration" },
                c8y_SupportedLogs = new List<string> { "PartnerConnect agent log" },
                c8y_RequiredAvailability = new AgentProvisioning.C8yRequiredAvailability { responseInterval = responseInterval },
                c8y_Firmware = new AgentProvisioning.c8y_Firmware { name = "PartnerConnect", version = Assembly.GetExecutingAssembly().GetName().Version.ToString() },
                c8y_Hardware = new AgentProvisioning.c8y_Hardware { model = "PartnerConnect Agent Gateway" }
            };
        }

        private static void StartTasks()
        {
            TaskAgentOperations.StartHeartBeatTask();
            TaskAgentOperations.StartAgentReportTask();
            TaskAgentOperations.SearchForApplication();
            TaskAgentOperations.StartPurgeTask();
            TaskAgentOperations.StartCheckRestartOperationTask();
            TaskAgentOperations.StartFirmwareDownloadTask();
            TaskAgentOperations.StartTimerForScheduledFirmwareCancelation();
            TaskAgentOperations.StartAgentSoftwareUpgrade();
            TaskAgentOperations.StartAutoFirmwareDownload();
            TaskAgentOperations.StartLandeRaCardioRegFileCheck();
            TaskAgentOperations.StartLandeRaVitalRegFileCheck();
            TaskAgentOperations.StartAgentLandeRaRegFileUploadCardioTask();
            TaskAgentOperations.StartAgentLandeRaRegFileUploadVitalTask();
            // The new-device scan is the only task in this list defined in this class. It relies
            // on the installed flags that RunProductRegistrySearch set earlier in Start.
            StartNewDeviceScanTask();
            ConfigXMLOrchestrator.StartPollingForOutboxConfigFiles();
            OutboxSettingsOrchestrator.StartPollingForOutboxSettingsFiles();
            PendingConfigOperationOrchestrator.StartPollingForPendingDeviceOperations();
            PendingSMConfigOperationOrchestrator.StartPollingForPendingDeviceOperations();
            PendingOperationOrchestrator.StartPollingForPendingDeviceOperations();
            LogFileUploadOrchestrator.StartPollingForLogFiles();
        }

        /// <summary>
        /// Reads the agent's managed object and keeps its hierarchy in bootstrap.json.
        /// </summary>
        public static void GetOrUpdateHierarchyConfig()
        {
            try
            {
                JObject managedObject = AgentApiCall.ApiGetGatewayAgentManagedObject(AgentCredentials);
                BootStrapJson bootStrap = ReadBootStrapFile();
                if (managedObject == null || bootStrap == null)
                {
                    _log.Error("GetOrUpdateHierarchyConfig: agent managed object or bootstrap.json not read");
                    return;
                }
                // Only these three properties are copied. One missing from the managed object is
                // stored as a JSON null.
                JObject hierarchy = new JObject
                {
                    ["hr_Enterprise"] = managedObject["hr_Enterprise"],
                    ["hr_Customer"] = managedObject["hr_Customer"],
                    ["hr_LocationName"] = managedObject["hr_LocationName"]
                };
                // Stored as one compact string field, e.g.
                // {"hr_Enterprise":"E1","hr_Customer":null,"hr_LocationName":"L1"}.
                bootStrap.hierarchyConfig = hierarchy.ToString(Formatting.None);
                BootstrapJsonUtils.SerializeBootstrapJson(BootstrapJsonUtils.GetModifiedBootstrapJson(bootStrap), BootstrapPath);
                hierarchyConfigInitialized = true;
            }
            catch (Exception ex)
            {
                _log.Error("GetOrUpdateHierarchyConfig Error:" + ex.Message);
            }
        }

        #region Device cache
        /// <summary>
        /// The cache line of that device id, null where there is none.
        /// </summary>
        public static string DeviceIdExists(string deviceId)
        {
            // Fields come from splitting on every comma, so "SN1_SM,12345" gives
            // ["SN1_SM","12345"]. The length check skips lines without a comma.
            return FindCacheLine(fields => fields.Length > 1 && fields[1] == deviceId);
        }

        /// <summary>
        /// The cache line of the device whose serial the text names: the serial itself, or the
        /// serial followed by '_' and the rest of a file name.
        /// </summary>
        public static string SerialNumberExists(string text)
        {
            // An exact name match over the whole file is tried before the prefix pass. With a line
            // "SN1,42", the text "SN1_log.zip" has no exact match but matches through the "SN1_"
            // prefix and gives "SN1,42".
            return FindCacheLine(fields => fields[0] == text)
                ?? FindCacheLine(fields => !string.IsNullOrEmpty(text) && text.StartsWith(fields[0] + "_"));
        }

        public static string DeviceSearch(string text)
        {
            // The text may match anywhere in the line, across fields and commas, so "N1" finds
            // "SN1,42" and the first such line wins. A null text makes Contains throw, which
            // FindCacheLine catches and turns into null.
            return FindCacheLine(fields => string.Join(",", fields).Contains(text));
        }

        public static string DeviceExist(string text)
        {
            return DeviceSearch(text);
        }

        private static string FindCacheLine(Func<string[], bool> match)
        {
            try
            {
                lock (deviceCacheLock)
                {
                    // No file yet means no device is known; the first AddToDeviceCache creates it.
                    if (!File.Exists(DeviceCachePath))
                    {
                        return null;
                    }
                    // The whole file is read on every lookup, so a line another thread appended is
                    // seen at once. Empty lines are skipped and the first matching line wins.
                    return File.ReadAllLines(DeviceCachePath).FirstOrDefault(line => line.Length > 0 && match(line.Split(',')));
                }
            }
            catch (Exception ex)
            {
                _log.Error("FindCacheLine Error:" + ex.Message);
                return null;
            }
        }

        private static void AddToDeviceCache(string name, string deviceId)
        {
            lock (deviceCacheLock)
            {
                // AppendAllLines creates the file when it is missing and ends the line with a
                // newline. Duplicates are not checked here; the callers look the name up before
                // adding.
                File.AppendAllLines(DeviceCachePath, new[] { name + "," + deviceId });
            }
            _log.Info("Device cache: added " + name + "," + deviceId);
        }
        #endregion

        #region Site software
        /// <summary>
        /// Finds the service monitor, the service tool and Mirorio in the uninstall registry; each
        /// one found gets its child device (once) and its version.
        /// </summary>
        public static void RunProductRegistrySearch()
        {
            try
            {
                BootStrapJson bootStrap = ReadBootStrapFile();
                bool smFound = false, stFound = false;
                // The fields used here are [0] display name, [1] version and [2] a path compared
                // with the stored upload path.
                foreach (string[] installed in RegistryOperations.ReadInstalledSoftware())
                {
                    // This is a case-insensitive substring test, so "Service Monitor Pro" matches
                    // the first entry; the first SiteSoftware entry that matches is used.
                    string[] software = SiteSoftware.FirstOrDefault(s => installed[0].Contains(s[0], StringComparison.OrdinalIgnoreCase));
                    if (software == null)
                    {
                        continue;
                    }
                    // The flags are or-ed over all entries and set before the device check, so a
                    // match counts even when device creation fails below.
                    smFound |= software[1] == "_SM";
                    stFound |= software[1] == "_ST";
                    string deviceId = SiteSoftwareDeviceId(software);
                    if (string.IsNullOrEmpty(deviceId))
                    {
                        continue;
                    }
                    // The installed version is reported to the child device on every run, not only
                    // when it changed.
                    AgentApiCall.ApiPutGatewayApplicationVersionUpdate(AgentCredentials, deviceId, installed[1], installed[0]);
                    // For the first two SiteSoftware entries the chosen path goes unused; only the
                    // last two pass the prefix test below.
                    string uploadPath = software[1] == "_Mirorio_Cardio" ? bootStrap.cardioUploadPath : bootStrap.vitalUploadPath;
                    if (software[1].StartsWith("_Mirorio") && uploadPath != installed[2])
                    {
                        // The install path is appended whenever it differs from the upload path
                        // read at the start of this call.
                        AgentFileOperations.AppendPathToBootstrapJson(BootstrapPath, installed[2], software[2]);
                    }
                }
                // The flags are assigned after the loop, so an exception in the loop leaves the
                // flags from the previous run.
                isSMInstalled = smFound;
                isSTInstalled = stFound;
            }
            catch (Exception ex)
            {
                _log.Error("RunProductRegistrySearch Error:" + ex.Message);
            }
        }

        /// <summary>
        /// The cached child device of that site software, created under the agent when the cache
        /// lacks it.
        /// </summary>
        private static string SiteSoftwareDeviceId(string[] software)
        {
            // The cache name is the agent serial plus the suffix, e.g. serial "A100" and "_ST"
            // give "A100_ST".
            string name = AgentCredentials.SerialNumber + software[1];
            string cacheLine = FindCacheLine(fields => fields[0] == name);
            if (cacheLine != null)
            {
                // The id is the second comma field of the cached line, e.g. "A100_ST,5501" gives
                // "5501".
                return cacheLine.Split(',')[1];
            }
            // Serialized as, e.g., {"name":"A100_ST","type":"Service Tool","c8y_IsDevice":{}}.
            string body = JsonConvert.SerializeObject(new { name, type = software[2], c8y_IsDevice = new { } });
            string deviceId = AgentApiCall.ApiPostGatewayAgentCreateDeviceAsync(name, software[3], "", body, AgentCredentials);
            // A device created but not linked as a child gets no external id and no cache line, so
            // the next search tries creation again.
            if (string.IsNullOrEmpty(deviceId) || AgentApiCall.ApiPostGatewayAgentAddChildDeviceToAgent(deviceId, AgentCredentials) != "success")
            {
                return null;
            }
            AgentApiCall.ApiPostGatewayAgentSetExternalIDChildDevice(AgentCredentials.SerialNumber, deviceId, AgentCredentials, software[3]);
            AgentApiCall.ApiPutGatewayAgentUpdateHrAgent(AgentCredentials, deviceId, software[0]);
            // The line is cached only after the device has been created and linked as a child.
            AddToDeviceCache(name, deviceId);
            return deviceId;
        }
        #endregion

        #region New medical devices
        private static void StartNewDeviceScanTask()
        {
            try
            {
                _log.Info("New device scan Task Started....");
                // A one-shot timer restarted in the handler's finally. The next scan is scheduled
                // only after the current one ends, so scans never overlap, even when one takes
                // longer than the interval.
                var aTimer = new Timer();
                // FolderScanTimer is read in milliseconds. A missing or non-numeric value throws
                // here, and then no scan is ever scheduled.
                aTimer.Interval = double.Parse(AppConfigReader.Settings["FolderScanTimer"]);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        ScanForNewDevices();
                    }
                    finally
                    {
                        // Restarting in finally keeps the cycle going after a scan that throws.
                        aTimer.Start();
                    }
                };
            }
            catch (Exception e)
            {
                _log.Error("StartNewDeviceScanTask Error:" + e.Message);
            }
        }

        /// <summary>
        /// Each "&lt;Model&gt;-&lt;Serial&gt;_token.json" in the outboxes names a medical device;
        /// one the cache lacks becomes this agent's child device, moved from another agent where
        /// it is registered there.
        /// </summary>
        internal static void ScanForNewDevices()
        {
            try
            {
                // bootstrap.json is read again for each scan, so outbox paths changed on disk
                // apply from the next scan.
                BootStrapJson bootStrap = ReadBootStrapFile();
                var tokens = new List<string>();
                if (isSMInstalled)
                {
                    // Only the outboxes of site software found by the last registry search are
                    // scanned; with both flags false no token is read.
                    tokens.AddRange(AgentFileOperations.ScanOutBoxFolderForNewDevices(bootStrap.serviceMonitorOuboxPath, "*_token.json", "Token"));
                }
                if (isSTInstalled)
                {
                    tokens.AddRange(AgentFileOperations.ScanOutBoxFolderForNewDevices(bootStrap.serviceToolOutboxPath, "*_token.json", "Token"));
                }
                foreach (string token in tokens)
                {
                    // Each token is split on '-', e.g. "PMP-1001" gives model "PMP" and serial
                    // "1001". A token without '-' makes modelSerial[1] throw, which ends the whole
                    // scan in the catch.
                    string[] modelSerial = token.Split('-');
                    // The lookup uses the serial alone, the same name AddMedicalDevice caches, so
                    // a device already added is skipped on later scans.
                    if (FindCacheLine(fields => fields[0] == modelSerial[1]) == null)
                    {
                        AddMedicalDevice(bootStrap, modelSerial[0], modelSerial[1]);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("ScanForNewDevices Error:" + ex.Message);
            }
        }

        private static void AddMedicalDevice(BootStrapJson bootStrap, string model, string serial)
        {
            // The external id searched for is the model, '_' and the serial, e.g. "PMP_1001".
            RootObject externalId = AgentApiCall.ApiGetGatewayAgentCheckIfExternalIDexistsforDeviceSerialNumber(AgentCredentials, model + "_" + serial);
            string deviceId = externalId?.managedObject?.id;
            if (string.IsNullOrEmpty(deviceId))
            {
                string body = JsonConvert.SerializeObject(new { name = serial, type = model, hr_SerialNumber = serial, c8y_IsDevice = new { } });
                deviceId = AgentApiCall.ApiPostGatewayAgentCreateDeviceAsync(serial, model, "", body, AgentCredentials);
                // If creation or child linking fails, the method returns before caching, so the
                // serial is tried again on the next scan.
                if (string.IsNullOrEmpty(deviceId) || AgentApiCall.ApiPostGatewayAgentAddChildDeviceToAgent(deviceId, AgentCredentials) != "success")
                {
                    return;
                }
                AgentApiCall.ApiPostGatewayAgentSetExternalIDChildDevice(serial, deviceId, AgentCredentials, model);
            }
            else
            {
                AgentChildDevice device = AgentApiCall.ApiGetGatewayAgentGetDeviceManagedObjectifexternalidexists(AgentCredentials, deviceId);
                // The ids of the device's current parents; a missing device or reference list
                // gives an empty list.
                List<string> parents = device?.deviceParents?.references?.Select(r => r.managedObject.id).ToList() ?? new List<string>();
                // A device already under this agent is only cached. Otherwise it is first
                // unassigned from every other parent and then linked here.
                if (!parents.Contains(AgentCredentials.DeviceID))
                {
                    foreach (string oldAgentId in parents)
                    {
                        // A null result from any unassignment stops the move with no link and no
                        // cache line, so the next scan starts over.
                        if (AgentApiCall.ApiGetGatewayunAssignDevicesFromAgent(AgentCredentials, bootStrap, oldAgentId, deviceId) == null)
                        {
                            return;
                        }
                    }
                    if (AgentApiCall.ApiPostGatewayAgentAddChildDeviceToAgent(deviceId, AgentCredentials) != "success")
                    {
                        return;
                    }
                }
            }
            AddToDeviceCache(serial, deviceId);
        }
        #endregion
    }
}
