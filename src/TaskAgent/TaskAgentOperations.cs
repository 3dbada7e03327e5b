/*
 * Runs the agent's recurring background jobs. Each Start method arms a single-shot
 * System.Timers.Timer from a configured interval, and its Elapsed handler runs one poll and then
 * re-arms the timer. Most polls ask the gateway API (AgentApiCall) for operations and then act on
 * the machine: they write XML into inbox folders, download packages under the firmware root, run
 * installers or regedit, or restart services. Each operation's progress goes back to the server as
 * EXECUTING, then SUCCESSFUL or FAILED. Other jobs send data outward: heartbeats, a WMI report,
 * purges and .reg file uploads. All handlers share the registry credentials, which are read once
 * when the class is first used, and most of them reread bootstrap.json on every tick.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;
using Newtonsoft.Json;
using NorvaTra.AgentCommon;
using NorvaTra.ApiAgent;
using NorvaTra.FileAgent;
using NorvaTra.JsonEntities;
using NorvaTra.RegistryAgent;
using NorvaTra.RestartAgent;
using NorvaTra.UpgradeAgent;
using NorvaTra.Utilities;
using NorvaTra.WmiAgent;
using NorvaTra.XMLEntities;
using Topshelf.Logging;
using Timer = System.Timers.Timer;

namespace NorvaTra.TaskAgent
{
    /// <summary>
    /// A holder of static members only; every job reads shared static state, and the timers fire on
    /// thread-pool threads, so different jobs can run at the same time.
    /// </summary>
    internal class TaskAgentOperations
    {
        private static readonly LogWriter _log = HostLogger.Get<TaskAgentOperations>();
        /// <summary>
        /// Interval settings like this one stay as raw strings until their Start method parses them
        /// with double.Parse as milliseconds for Timer.Interval. A missing key yields null, so that
        /// Start method logs the parse error and creates no timer.
        /// </summary>
        private static readonly string HeartBeatTimer = System.Configuration.ConfigurationManager.AppSettings.Get("HeartBeatTimer");
        private static readonly string SystemAgentInformationReport = System.Configuration.ConfigurationManager.AppSettings.Get("SystemAgentInformationReport");
        private static readonly string FolderScanTimer = System.Configuration.ConfigurationManager.AppSettings.Get("FolderScanTimer");

        /// <summary>
        /// The two RegFile...CheckTimer settings drive the .reg upload tasks
        /// (StartAgentLandeRaRegFile...Task), while the two ...FileCheckTimer settings below drive
        /// the download-and-import tasks (StartLandeRa...RegFileCheck), despite the similar names.
        /// </summary>
        private static readonly string LandeRaRegFileCardioCheckTimer = System.Configuration.ConfigurationManager.AppSettings.Get("LandeRaRegFileCardioCheckTimer");
        private static readonly string LandeRaRegFileVitalCheckTimer = System.Configuration.ConfigurationManager.AppSettings.Get("LandeRaRegFileVitalCheckTimer");
        private static readonly string LandeRaCardioFileCheckTimer = System.Configuration.ConfigurationManager.AppSettings.Get("LandeRaCardioFileCheckTimer");
        private static readonly string LandeRaVitalFileCheckTimer = System.Configuration.ConfigurationManager.AppSettings.Get("LandeRaVitalFileCheckTimer");
        private static readonly string AgentUpgradeTimer= System.Configuration.ConfigurationManager.AppSettings.Get("AgentUpgradeTimer");
        /// <summary>
        /// Interval for StartFirmwareDownloadTask; RestartTimer below serves
        /// StartCheckRestartOperationTask.
        /// </summary>
        private static string FirmwareTimer = System.Configuration.ConfigurationManager.AppSettings.Get("FirmwareTimer");
        private static string RestartTimer = System.Configuration.ConfigurationManager.AppSettings.Get("RestartTimer");

        /// <summary>
        /// The member names are the status texts sent to the server: ToString() turns EXECUTING
        /// into "EXECUTING" for the status PUT calls, so renaming a member changes what the server
        /// receives.
        /// </summary>
        private enum RestartOperations
        {
            PENDING = 0,
            EXECUTING,
            FAILED,
            SUCCESSFUL
        }
        private static readonly string RegistryStoreLocation = System.Configuration.ConfigurationManager.AppSettings.Get("RegistryStoreLocation");
        /// <summary>
        /// Root for every operation's package folder, laid out as &lt;root&gt;\&lt;firmware
        /// name&gt;\&lt;version&gt;. FirmwarePath and DownloadFirmware build their paths from it,
        /// and InsideFolder checks those paths against it.
        /// </summary>
        private static readonly string FirmwareRootPath =AgentUtil.FirmwareRootPath();
        /// <summary>
        /// Read from the registry once, when the class is first touched, and then shared by every
        /// handler. Because it is a static initializer, an exception here surfaces as a
        /// TypeInitializationException and makes the whole class unusable. Later changes to the
        /// registry are not seen.
        /// </summary>
        private static AgentGatewayCredentials AgentGatewayCredentials = RegistryOperations.ReadAgentRegistryCredentials();
        /// <summary>
        /// Base for Config\bootstrap.json, which the XML-writing methods read, and for the Firmware
        /// folder created by CreateFirmwareRepository.
        /// </summary>
        private static readonly string ApplicationPath = AgentUtil.ApplicationPath();


        private static readonly string Release_Notes_Path= System.Configuration.ConfigurationManager.AppSettings.Get("Release_Notes_Path");
        private static readonly string Firmware_Update_Path = System.Configuration.ConfigurationManager.AppSettings.Get("Firmware_Update_Path");
        private static readonly string SequenceZipFileName_Path = System.Configuration.ConfigurationManager.AppSettings.Get("SequenceZipFileName_Path");
        /// <summary>
        /// Prefix of the uploaded .reg object names; with device type "Cardio" a name becomes
        /// "MirorioCardio_&lt;timestamp&gt;.reg".
        /// </summary>
        private const string constLandera = "Mirorio";
        private static readonly string FirmwareCancelationTimer =System.Configuration.ConfigurationManager.AppSettings.Get("FirmwareCancelationTimer");
        private static readonly string ConfigFolderScanTimer = System.Configuration.ConfigurationManager.AppSettings.Get("ConfigFolderScanInterval");
        private static readonly string AutoFirmwareDownloadTimer = System.Configuration.ConfigurationManager.AppSettings.Get("AutoFirmwareDownloadTimer");
        #region HeartBeatTask
        /// <summary>
        /// Every Start method in this class uses this pattern. Setting Enabled starts a single-shot
        /// timer (AutoReset false), and the Elapsed handler runs the work method and re-arms the
        /// timer in finally. So the next tick is measured from the end of the previous run, one job
        /// never overlaps itself, and a throwing handler still re-arms. Calling a Start method
        /// twice creates two independent timers for the same job.
        /// </summary>
        public static void StartHeartBeatTask()
        {
            try
            {
                _log.Info("HeartBeat Task Started....");

                var  aTimer = new Timer();
                // With a value of 60000 the first pulse goes out 60 s after startup, not
                // immediately. double.Parse uses the current culture, so a value with a decimal
                // point can read differently on another locale. A non-numeric value throws, and
                // only the catch below runs.
                aTimer.Interval = double.Parse(HeartBeatTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventHeartBeat(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("StartHeartBeatTask Error:" + e.Message);
            }

        }
        #endregion

        #region PurgeTask
        /// <summary>
        /// This Timer Pupose is to delete archive old items
        /// </summary>
        public static void StartPurgeTask()
        {
            try
            {
                _log.Info("Purge Task Started....");

                var  aTimer = new Timer();
                // The bootstrap is read once here and captured by the lambda, so every purge uses
                // the paths and maximum age as they were when the task started. Most other
                // handlers reread it on each tick. If this read throws, no timer is created.
                var bootStrapJSON = PartnerConnectSA.ReadBootStrapFile();
                // This interval comes from AppConfigReader.Settings, not from the
                // ConfigurationManager fields above, and it follows the same null and parse rules.
                aTimer.Interval = double.Parse(AppConfigReader.Settings["PurgeFolderScanInterval"]);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        PurgeTimer_Elapsed(sender, args, bootStrapJSON);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception ex)
            {
                _log.Error("StartPurgeTask Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Purges each installed component's outbox with the same age limit. purgeFileMaxAge is
        /// parsed on every tick, so a non-integer value fails every run and is only logged. Both
        /// outboxes share one try: if the service monitor purge throws, the service tool purge is
        /// skipped for that tick.
        /// </summary>
        private static void PurgeTimer_Elapsed(object sender, ElapsedEventArgs e, BootStrapJson bootStrapJSON)
        {
            try
            {
                //delete items older than purgeFileMaxAge
                if (PartnerConnectSA.isSMInstalled)
                {
                    PurgeUtility.PurgeDirectory(bootStrapJSON.serviceMonitorOuboxPath, int.Parse(bootStrapJSON.purgeFileMaxAge));
                }
                if (PartnerConnectSA.isSTInstalled)
                {
                    PurgeUtility.PurgeDirectory(bootStrapJSON.serviceToolOutboxPath, int.Parse(bootStrapJSON.purgeFileMaxAge));
                }
            }
            catch (Exception ex)
            {
                _log.Error("PurgeTimer_Elapsed Error:" + ex.Message);
            }
        }
        #endregion

        #region Firmware Cancelation Task
        public static void StartTimerForScheduledFirmwareCancelation()
        {
            try
            {
                _log.Info("HeartBeat Task Started....");

                var aTimer = new Timer();
                // Same single-shot pattern as StartHeartBeatTask, using FirmwareCancelationTimer.
                aTimer.Interval = double.Parse(FirmwareCancelationTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventScheduledFirmwareCancelation(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("StartTimerForScheduledFirmwareCancelation Error:" + e.Message);
            }

        }
        /// <summary>
        /// Polls for firmware-cancellation operations. For each one whose device is registered
        /// locally, it reports EXECUTING, writes a cancel XML into the service monitor inbox and
        /// then reports SUCCESSFUL or FAILED from the bool that GenerateXmlFirmwareCancelFile
        /// returns. Operations for unknown devices are only logged and keep their status. A throw
        /// in any PUT ends the loop for this tick and leaves the remaining operations for a later
        /// one.
        /// </summary>
        private static void OnTimedEventScheduledFirmwareCancelation(object sender, ElapsedEventArgs e)
        {
            try
            {
                var jsonResults = AgentApiCall.ApiGetDeviceFirmwareCancelation(AgentGatewayCredentials);

                if (jsonResults != null )
                {
                    if (jsonResults.operations.Count > 0)
                    {
                        foreach (var item in jsonResults.operations)
                        {
                            // DeviceIdExists signals a known device with a non-empty string; null
                            // or "" means the device is not registered locally.
                            if (!string.IsNullOrEmpty(PartnerConnectSA.DeviceIdExists(item.deviceId)))
                            {
                                // update operation to excuting
                                AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus( RestartOperations.EXECUTING.ToString(), item.id, AgentGatewayCredentials);

                                // modify xml
                                RestartOperations result = GenerateXmlFirmwareCancelFile(item) ? RestartOperations.SUCCESSFUL : RestartOperations.FAILED;

                                // update operations to succes, or to failed when the cancel file was not written
                                AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(result.ToString(), item.id, AgentGatewayCredentials);

                            }
                            else
                            {
                                _log.Info("Processing firmware  not processed for :" + item.c8y_Firmware.name);
                            }
                        }

                    }

                }
                else
                {
                    _log.Error("OnTimedEventScheduledFirmwareCancelation ApiGetDeviceFirmwareCancelation: returned null");
                }


            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventScheduledFirmwareCancelation Error:" + ex.Message);
            }
           
        }

        #endregion

        #region RegistryverificationTask Search
        /// <summary>
        /// Same single-shot pattern, with the interval read from the SearchApplicationTimer setting
        /// through AppConfigReader.
        /// </summary>
        internal static void SearchForApplication()
        {
            try
            {
                _log.Info("Search for application Task Started....");

                var aTimer = new Timer();
                aTimer.Interval = double.Parse(AppConfigReader.Settings["SearchApplicationTimer"]);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventSearchForApplication(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("SearchForApplication Error:" + e.Message);
            }

        }
        /// <summary>
        /// Runs the product registry search once per tick; errors are logged and the timer still
        /// re-arms.
        /// </summary>
        private static void OnTimedEventSearchForApplication(object sender, ElapsedEventArgs e)
        {
            try
            {
               PartnerConnectSA.RunProductRegistrySearch();
            }
            catch (Exception ex)
            {

                _log.Error("OnTimedEventSearchForApplication Error:" + ex.Message);
            }
        }
        #endregion


        #region HeartBeatTask
        /// <summary>
        /// Sends one pulse for this agent's own device id with the shared credentials. A failed
        /// pulse is only logged, and the next try comes one full interval later.
        /// </summary>
        private static void OnTimedEventHeartBeat(Object source, ElapsedEventArgs e)
        {

            try
            {
               AgentApiCall.ApiPutSendHeartbeatPulse(AgentGatewayCredentials,AgentGatewayCredentials.DeviceID);
            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventHeartBeat Error:" + ex.Message);
            }


        }
        #endregion

        #region Agent Report
        public static void StartAgentReportTask()
        {
            try
            {
                _log.Info("AgentReportTask Task Started....");

                var aTimer = new Timer();
                // Interval from SystemAgentInformationReport, parsed under the same rules as the
                // heartbeat.
                aTimer.Interval = double.Parse(SystemAgentInformationReport);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventAgentReport(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("StartAgentReportTask Error:" + e.Message);
            }

        }
        /// <summary>
        /// Builds the WMI system report for this agent's device id and posts it. If building the
        /// report throws, nothing is posted for that tick.
        /// </summary>
        private static void OnTimedEventAgentReport(Object source, ElapsedEventArgs e)
        {
            try
            {
                var data = WMIAgentOperations.AgentReport(AgentGatewayCredentials.DeviceID);
                AgentApiCall.ApiPostGatewayAgentSystemAgentInformationReport(AgentGatewayCredentials, data);
               
            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventAgentReport Exception in WMIAgentOperations.AgentReport: " + ex.Message);
            }
        }

        #endregion

        #region RestartTask
        public static void StartCheckRestartOperationTask()
        {
            try
            {
                _log.Info("StartCheckRestartOperationTask Task Started....");
                var aTimer = new Timer();
                // Same single-shot pattern, using RestartTimer.
                aTimer.Interval = double.Parse(RestartTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventCheckRestartOperation(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };
                
            }
            catch (Exception e)
            {
                _log.Error("StartCheckRestartOperationTask Error:" + e.Message);
            }

        }

        /// <summary>
        /// Same single-shot pattern, using AgentUpgradeTimer; the work is done by
        /// OnTimedEventStartAgentSoftwareUpgradeOperation.
        /// </summary>
        internal static void StartAgentSoftwareUpgrade()
        {
            try
            {
                _log.Info("StartAgentSoftwareUpgrade Task Started....");
                var aTimer = new Timer();
                aTimer.Interval = double.Parse(AgentUpgradeTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventStartAgentSoftwareUpgradeOperation(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("OnTimedEventScheduledFirmwareCancelation Error:" + e.Message);
            }
        }
        /// <summary>
        /// Handles agent and service-monitor software packages. An operation is processed only if
        /// its device is registered locally, its firmware name contains manual_AG or
        /// manual_SM_SOFTWARE (case-sensitive) and hr_FirmwareCancellation is null. For example,
        /// "manual_AG_agent" passes, while "auto_ST_x" is logged and skipped with no status update.
        /// ProcessSoftwareUpgrade catches its own errors, so one failing item does not stop the
        /// loop.
        /// </summary>
        private static void OnTimedEventStartAgentSoftwareUpgradeOperation(object sender, ElapsedEventArgs e)
        {
            try
            {
                _log.Info("API Check for Firmware Upgrade Agent and Service Monitor... ");
                var jsonResults = AgentApiCall.ApiGetGatewayAgentSoftwareUpgradeOperation(AgentGatewayCredentials);

                if (jsonResults != null)
                {
                    if (jsonResults.operations.Count > 0)
                    {
                        foreach (var item in jsonResults.operations)
                        {

                            //Run only if device existing on PartnerConnect_IPconfig
                            if (!string.IsNullOrEmpty(PartnerConnectSA.DeviceIdExists(item.deviceId)))
                            {

                                // A name with a firmware marker such as _SM_ but without
                                // manual_SM_SOFTWARE fails this test; such names are handled by
                                // OnTimedEventCheckforFirmwareUpgrade.
                                if ((item.c8y_Firmware.name.Contains("manual_AG")|| item.c8y_Firmware.name.Contains("manual_SM_SOFTWARE")) && item.hr_FirmwareCancellation == null)
                                {
                                    _log.Info("Processing firmware  for DeviceID:" + item.deviceId + " Device name:" + item.deviceName);
                                    ProcessSoftwareUpgrade(item);
                                }
                                else
                                {
                                    _log.Info("Processing firmware  not process for :" + item.c8y_Firmware.name);
                                }

                            }

                        }
                    }
                }
                else
                {
                    _log.Error("OnTimedEventStartAgentSoftwareUpgradeOperation ApiGetGatewayAgentSoftwareUpgradeOperation: returned null");
                }
            }
            catch (Exception err)
            {
                _log.Error("OnTimedEventStartAgentSoftwareUpgradeOperation Error:" + err.Message);
            }
        }
        /// <summary>
        /// Both paths end the same way. If a .zip already exists in the firmware folder, the
        /// download is skipped; otherwise the folder is created and the package is downloaded
        /// first. Both report EXECUTING and then choose by name: manual_AG runs the agent installer
        /// and manual_SM_SOFTWARE runs the service monitor installer. A result of 0 becomes
        /// SUCCESSFUL and anything else FAILED. A name containing both markers takes the manual_AG
        /// branch.
        /// </summary>
        private static void ProcessSoftwareUpgrade(AgentFirmwareOperation.Operation item)
        {
            try
            {
                //check if there's already a firmware folder existing
                //if exists will not download the firmware
                if (CheckIfFirmwareFileExists(item))
                {
                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.EXECUTING.ToString(), item.id, AgentGatewayCredentials);

                    //If Requesting DEviceID is for software update
                    if (item.c8y_Firmware.name.Contains("manual_AG"))
                    {
                      if( RunAgentSoftwareUpgrade(item) ==0 )
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.SUCCESSFUL.ToString(), item.id, AgentGatewayCredentials);
                        }
                      else
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.FAILED.ToString(), item.id, AgentGatewayCredentials);
                        }
                    }
                    //If Requesting DEviceID is for  SmSoftware update
                    else if (item.c8y_Firmware.name.Contains("manual_SM_SOFTWARE"))
                    {
                        if(RunServiceMonitorUpgrade(item) ==0)
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.SUCCESSFUL.ToString(), item.id, AgentGatewayCredentials);
                        }
                        else
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.FAILED.ToString(), item.id, AgentGatewayCredentials);
                        }
                       
                    }


                }
                else
                {
                    //firmware file not exist,download from c8y server
                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.EXECUTING.ToString(), item.id, AgentGatewayCredentials);

                    //create directory for xml and ini files
                    CreateFirmwareRepository(item);
                    // The download call gets the folder with a trailing separator, the same form
                    // DownloadFirmware uses. FirmwarePath throws through InsideFolder if the name
                    // or version would lead outside FirmwareRootPath, and the catch below then
                    // skips any further status update.
                    string firmwarepath = FirmwarePath(item) + Path.DirectorySeparatorChar;

                    //get .xml and .ini files
                    AgentApiCall.ApiGetGatewayAgentDownloadFirmwareFile(AgentGatewayCredentials, item.c8y_Firmware.url, firmwarepath);

                    if (item.c8y_Firmware.name.Contains("manual_AG"))
                    {
                        if (RunAgentSoftwareUpgrade(item) == 0)
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.SUCCESSFUL.ToString(), item.id, AgentGatewayCredentials);
                        }
                        else
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.FAILED.ToString(), item.id, AgentGatewayCredentials);
                        }

                    }
                    else if (item.c8y_Firmware.name.Contains("manual_SM_SOFTWARE"))
                    {
                        if (RunServiceMonitorUpgrade(item) == 0)
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.SUCCESSFUL.ToString(), item.id, AgentGatewayCredentials);
                        }
                        else
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.FAILED.ToString(), item.id, AgentGatewayCredentials);
                        }
                    }
                    _log.Info("Agent updated Task completed");
                }
            }
            catch (Exception ex)
            {
                _log.Error("ProcessSoftwareUpgrade Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the first .ini in the firmware folder as a JSON manifest, not as INI syntax. Its
        /// type is compared after ToUpper, so "msi" and "MSI" match. MSI runs manifest.filename
        /// from the same folder; EXE runs the first .exe with the manifest's arguments. The result
        /// is the installer helper's return value, or 1 for an unknown type, bad JSON, a null type
        /// or a missing file.
        /// </summary>
        private static int RunServiceMonitorUpgrade(AgentFirmwareOperation.Operation item)
        {
            try
            {
                
                string firmwareDirectory = FirmwarePath(item);
                // Only the first match is used; if there is no .ini file, the [0] index throws and
                // the method returns 1.
                var filePath = Directory.GetFiles(firmwareDirectory, "*.ini");
                StreamReader sr = new StreamReader(filePath[0]);
                String line = sr.ReadToEnd();
                sr.Close();
                var manifestData = JsonConvert.DeserializeObject<AgentManifestDataServiceTM>(line);
                if (manifestData.type.ToUpper() == "MSI")
                {
                    // InsideFolder rejects a manifest filename that resolves outside the firmware
                    // folder, such as "..\..\x.msi" or a rooted path (Path.Combine returns a
                    // rooted second part unchanged). The resulting IOException makes the method
                    // return 1.
                    return UpgradeAgent.UpgradeAgent.RunMSICommandInstaller(InsideFolder(firmwareDirectory, Path.Combine(firmwareDirectory, manifestData.filename)));
                }
                 // A separate if rather than else-if, but the MSI branch has already returned, so
                 // only other types reach it.
                 if (manifestData.type.ToUpper() == "EXE")
                {
                    var filePathExe = Directory.GetFiles(firmwareDirectory, "*.exe");
                    return UpgradeAgent.UpgradeAgent.RunExeCommand( filePathExe[0], manifestData.arguments);
                }
                else
                {
                    _log.Error("RunServiceMonitorUpgrade Manifest type is not valid:" + manifestData.type);
                    return 1;
                }
            }
            catch (Exception err)
            {
                _log.Error("RunServiceMonitorUpgrade Error:" + err.Message);
                return 1;
            }

        }

        /// <summary>
        /// Writes the operation id to the registry before launching the first .exe in the firmware
        /// folder with " /q". Any exception, including the case of no .exe, returns 1, which
        /// ProcessSoftwareUpgrade reports as FAILED.
        /// </summary>
        private static int RunAgentSoftwareUpgrade(AgentFirmwareOperation.Operation item)
        {
            try
            {
                RegistryOperations.SaveSoftwareUpgradeFlagtoRegistry(item.id);
                return UpgradeAgent.UpgradeAgent.RunExeCommand(Directory.GetFiles(FirmwarePath(item),"*.exe")[0], " /q");
            }
            catch (Exception err)
            {
                _log.Error("RunAgentSoftwareUpgrade Error:" + err.Message);
                return 1;
            }

        }

        #endregion
        #region AutoFirmwareDowload

        internal static void StartAutoFirmwareDownload()
        {
            try
            {
                _log.Info("StartCheckRestartOperationTask Task Started....");
                var aTimer = new Timer();
                // Same single-shot pattern, using AutoFirmwareDownloadTimer.
                aTimer.Interval = double.Parse(AutoFirmwareDownloadTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventCheckAutoFirmwareDownloadOperation(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("StartAutoFirmwareDownload Error:" + e.Message);
            }

        }
        /// <summary>
        /// Runs only when a device matching "_ST" is registered locally. Its info string is
        /// comma-separated, and field [1] is taken as the device id: "Tool_ST,4711" gives "4711".
        /// Each repository entry whose name contains "auto_ST_" goes to DownloadFirmware, which
        /// skips packages already on disk. A null repository reply or an info string without a
        /// comma throws here and is logged.
        /// </summary>
        private static void OnTimedEventCheckAutoFirmwareDownloadOperation(object sender, ElapsedEventArgs e)
        {
            try
            {
                _log.Info("API Check for Service tool Firmware Upgrade operation... ");
                string deviceInfo = PartnerConnectSA.DeviceExist("_ST");

                //Run only if device existing on PartnerConnect_IPconfig
                if (!string.IsNullOrEmpty(deviceInfo))
                {
                    string[] deviceinfoArray = deviceInfo.Split(',');
                    var firmwareRepository = AgentApiCall.ApiGetGatewayAgentCheckFirmwareRepository( AgentGatewayCredentials);

                    if (firmwareRepository.managedObjects.Count > 0)
                    {
                        foreach (var item in firmwareRepository.managedObjects)
                        {
                            if (item.name.Contains("auto_ST_"))
                            {
                                _log.Info("Download firmware version " + item.version + " " + item.name + " " + item.url);
                                DownloadFirmware(item, deviceinfoArray[1]);
                            }
                        }

                    }
                }
               


            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventCheckAutoFirmwareDownloadOperation Error:" + ex.Message);
            }
          
        }

        /// <summary>
        /// The folder &lt;FirmwareRootPath&gt;\&lt;name&gt;\&lt;version&gt; serves as the record
        /// that a package was fetched. If the folder exists, nothing happens, so each name and
        /// version is downloaded and announced once for as long as the folder stays. A non-empty
        /// download result leads to a Pending operation for the service tool device.
        /// </summary>
        private static void DownloadFirmware(FirmwareManagedObject firmware, string deviceid)
        {
            try
            {
                // InsideFolder throws if the repository's name or version would resolve outside
                // FirmwareRootPath; the catch below logs it and nothing is created.
                string firmwareDirectory = InsideFolder(FirmwareRootPath, Path.Combine(FirmwareRootPath, firmware.name, firmware.version));
                if (Directory.Exists(firmwareDirectory))
                {
                    _log.Info("Firmware directory exist for: " + firmwareDirectory);
                }
                else
                {
                    CreateFolder(firmwareDirectory);
                    if (string.IsNullOrEmpty(AgentApiCall.ApiGetGatewayAgentDownloadFirmwareFile(AgentGatewayCredentials,firmware.url, firmwareDirectory + Path.DirectorySeparatorChar)))
                    {
                        // Without its download the folder goes again, so that a later tick tries again.
                        Directory.Delete(firmwareDirectory, true);
                        return;
                    }
                    CreateFirmwareOperationForServiceTool(firmware, deviceid);

                    _log.Info("Firmware download Task for service tool completed");
                }

            }
            catch (Exception e)
            {
                _log.Error("DownloadFirmware Error:" + e.Message);
            }

        }
        /// <summary>
        /// Creates the folder and any missing parents. An existing folder is not an error, and
        /// other failures are only logged, so callers cannot tell whether creation worked.
        /// </summary>
        private static void CreateFolder(string foldername)
        {
            try
            {
                Directory.CreateDirectory(foldername);
            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }

        }
        /// <summary>
        /// Posts a new firmware operation for the service tool device with the package's name,
        /// version and url and the status "Pending". A name such as "auto_ST_x" also contains
        /// "_ST_", one of the markers that OnTimedEventCheckforFirmwareUpgrade accepts.
        /// </summary>
        private static void CreateFirmwareOperationForServiceTool(FirmwareManagedObject firmware, string deviceid)
        {
            try
            {
                C8yFirmware c8yFirmware = new C8yFirmware();

                c8yFirmware.version = firmware.version;
                c8yFirmware.name = firmware.name;
                c8yFirmware.url = firmware.url;
                c8yFirmware.status = "Pending";
                // hr_UpgradeStartTime is local time in the current culture's default format. A
                // field of the same name on operations is what the XML methods place into
                // ${UpgradeStartTime}.
                string jsonData = JsonConvert.SerializeObject(new AgentCreateOperation
                {
                    description = "Update firmware to: " + firmware.name + " " + firmware.version,
                    deviceId = deviceid,
                    hr_UpgradeStartTime = DateTime.Now.ToString(),
                    c8y_Firmware = c8yFirmware
                });
                AgentApiCall.ApiPostGatewayAgentCreateOperation(AgentGatewayCredentials,jsonData);
            }
            catch (Exception e)
            {
                _log.Error("CreateFirmwareOperationForServiceTool Error:" + e.Message);
            }

        }
        #endregion
        #region RestartTask
        /// <summary>
        /// Reads all pending restart operations and hands each one to RunRestartDeviceOperation,
        /// which catches its own errors, so one bad entry does not stop the others.
        /// </summary>
        private static void OnTimedEventCheckRestartOperation(object sender, ElapsedEventArgs e)
        {
            //Check for restart request for agent and service monitor using Cumulocity operation api
            try
            {
                _log.Info("API Check for restart operation... ");

                var getRestartOperation = AgentApiCall.ApiGetGatewayAgentCheckRestartOperation(AgentGatewayCredentials);

                // A null reply, a null list and an empty list all end the tick early with an info
                // log.
                if (getRestartOperation == null || getRestartOperation.operations == null || 0 >= getRestartOperation.operations.Count)
                {
                    _log.Info("No restart operation found... ");
                    return;
                }

                //handle multiple operation in the list; it is possible older operation has not been marked as completed or failed
                foreach (var operation in getRestartOperation.operations)
                {
                    _log.Info("Restart operation for device id ... " + operation.deviceId.ToString());
                    RunRestartDeviceOperation(operation);
                }

            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventCheckRestartOperation Error:" + ex.Message);
            }
           
        }
        #endregion

        #region LandeRaFile Download
        internal static void StartLandeRaCardioRegFileCheck()
        {
            try
            {
                _log.Info("StartLandeRaFileCheck Task Started....");
                var aTimer = new Timer();
                // Same single-shot pattern, using LandeRaCardioFileCheckTimer; this task downloads
                // and imports .reg files, while uploads run under
                // StartAgentLandeRaRegFileUploadCardioTask.
                aTimer.Interval = double.Parse(LandeRaCardioFileCheckTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventCardioFileDownload(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("StartLandeRaCardioRegFileCheck Error:" + e.Message);
            }
        }
        internal static void StartLandeRaVitalRegFileCheck()
        {
            try
            {
                _log.Info("StartLandeRaFileCheck Task Started....");
                var aTimer = new Timer();
                aTimer.Interval = double.Parse(LandeRaVitalFileCheckTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventLanderaVitalFileDownload(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("StartLandeRaVitalRegFileCheck Error:" + e.Message);
            }
        }
        /// <summary>
        /// Looks up the local Cardio device id, asks the server for its file operations and handles
        /// only operations[0] per tick. It reports EXECUTING, downloads the .reg into the bootstrap
        /// download folder and imports it with ExecuteRegfile, then reports SUCCESSFUL on 0 or
        /// FAILED otherwise. An empty file name from the download also gives FAILED. Further
        /// operations wait for later ticks, and no query is sent while no Cardio device is
        /// registered.
        /// </summary>
        private static void OnTimedEventCardioFileDownload(object sender, ElapsedEventArgs e)
        {
            try
            {
                _log.Info("API Check for mirorio cardio operation... ");
                string objDeviceID = DeviceIDExist("_Mirorio_Cardio");

                if (!string.IsNullOrEmpty(objDeviceID))
                {
                    var jsonResults = AgentApiCall.ApiGetGatewayAgentCheckMiroRioOperation(AgentGatewayCredentials, objDeviceID);

                    if (jsonResults != null)
                    {
                        if (jsonResults.operations.Count > 0)
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.EXECUTING.ToString(), jsonResults.operations[0].id, AgentGatewayCredentials);
                            //get mirorio file from managed object
                            var  filename = startLandeRaFileDownload(jsonResults);
                            if (!string.IsNullOrEmpty(filename))
                            {
                                if (ExecuteRegfile(filename) == 0)
                                {
                                    //mark as successful
                                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.SUCCESSFUL.ToString(), jsonResults.operations[0].id, AgentGatewayCredentials);
                                }
                                else
                                {
                                    //failed
                                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.FAILED.ToString(), jsonResults.operations[0].id, AgentGatewayCredentials);
                                }
                            }
                            else
                            {
                                //failed
                                AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.FAILED.ToString(), jsonResults.operations[0].id, AgentGatewayCredentials);
                                _log.Error("Landera file not downloaded. ");
                            }


                        }
                        else
                        {
                            _log.Info("No cardio device found... ");
                        }
                    }
                    else
                    {
                        _log.Error("OnTimedEventCardioFileDownload ApiGetGatewayAgentCheckMiroRioOperation: returned null");
                    }

                }

            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventCardioFileDownload Error:" + ex.Message);
            }

        }

        /// <summary>
        /// Returns field [1] of the comma-separated DeviceSearch result, so
        /// "Cardio_Mirorio_Cardio,123" gives "123". No match returns "", and a result with no comma
        /// throws IndexOutOfRangeException, which is caught and also returns "".
        /// </summary>
        private static string DeviceIDExist(string devicetype)
        {
            try
            {
                string deviceInfo = PartnerConnectSA.DeviceSearch(devicetype);
                if (!string.IsNullOrEmpty(deviceInfo))
                {
                    string[] deviceinfoArray = deviceInfo.Split(',');
                    return deviceinfoArray[1];
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                _log.Error("DeviceIDExist Error:" + ex.Message);
                return "";
            }

        }
        /// <summary>
        /// Same flow as OnTimedEventCardioFileDownload, for the device found with "_Mirorio_Vital",
        /// including handling only the first operation per tick.
        /// </summary>
        private static void OnTimedEventLanderaVitalFileDownload(object sender, ElapsedEventArgs e)
        {
            try
            {
                _log.Info("API Check for mirorio operation... ");
                string objDeviceID = DeviceIDExist("_Mirorio_Vital");

                if (!string.IsNullOrEmpty(objDeviceID))
                {
                    var jsonResults = AgentApiCall.ApiGetGatewayAgentCheckMiroRioOperation(AgentGatewayCredentials, objDeviceID);

                    if(jsonResults!=null)
                    {
                        if (jsonResults.operations.Count > 0)
                        {
                            AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.EXECUTING.ToString(), jsonResults.operations[0].id, AgentGatewayCredentials);
                            //get mirorio file from managed object
                            var fileName = startLandeRaFileDownload(jsonResults);
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (ExecuteRegfile(fileName) == 0)
                                {
                                    //mark as successful
                                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.SUCCESSFUL.ToString(), jsonResults.operations[0].id, AgentGatewayCredentials);
                                }
                                else
                                {
                                    //failed
                                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.FAILED.ToString(), jsonResults.operations[0].id, AgentGatewayCredentials);
                                }
                            }
                            else
                            {
                                //failed
                                AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.FAILED.ToString(), jsonResults.operations[0].id, AgentGatewayCredentials);
                                _log.Error("Landera file not found. ");
                            }
                        }
                        else
                        {
                            _log.Info("No cardio device found... ");
                        }

                    }
                    else
                    {
                        _log.Error("OnTimedEventLanderaVitalFileDownload ApiGetGatewayAgentCheckMiroRioOperation: returned null");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventLanderaVitalFileDownload Error:" + ex.Message);
            }

        }
        /// <summary>
        /// Creates the bootstrap's landerafiledownloadpath if needed and downloads the first
        /// operation's url into it. It returns what the download call returns, which callers treat
        /// as a file name inside that folder. ExecuteRegfile reads the bootstrap again to rebuild
        /// the full path. Any exception, including an empty operations list, returns "", which
        /// callers report as FAILED.
        /// </summary>
        private static string startLandeRaFileDownload(AgentLanderaOperation operations)
        {
            try
            {
                BootStrapJson startupPath = PartnerConnectSA.ReadBootStrapFile();
                //create folder if not existing
                if (!Directory.Exists(startupPath.landerafiledownloadpath))
                {
                    Directory.CreateDirectory(startupPath.landerafiledownloadpath);
                }
                return AgentApiCall.ApiGetGatewayAgentDownloadFileLandeRa(AgentGatewayCredentials,operations.operations[0].c8y_Firmware.url, startupPath.landerafiledownloadpath + Path.DirectorySeparatorChar);

            }
            catch (Exception ex)
            {
                _log.Error("startLandeRaFileDownload Error:" + ex.Message);
                return "";
            }

        }

        /// <summary>
        /// Imports the downloaded .reg silently (/s) with regedit and blocks this timer thread
        /// until regedit exits. On a 64-bit OS the SystemX86 folder's regedit is used instead of
        /// the one in the Windows folder. The method returns 0 once the process has started and
        /// exited; regedit's exit code is not read, so only a failure to start it or to read the
        /// bootstrap returns 1.
        /// </summary>
        private static int ExecuteRegfile(string filename)
        {
            try
            {
                BootStrapJson startupPath = PartnerConnectSA.ReadBootStrapFile(); //read path from bootsrtap
                string regeditPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "regedit.exe");
                if (Environment.Is64BitOperatingSystem)
                {
                    regeditPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.SystemX86), "regedit.exe");
                }
                // process start waitforexit
                _log.Info(MethodBase.GetCurrentMethod().Name + "Regcommand:" + regeditPath + " /s " + @"""" + Path.Combine(startupPath.landerafiledownloadpath, filename) + @"""");
               // With download path D:\dl and file "a.reg", the arguments are  /s "D:\dl\a.reg";
               // the quotes keep a path with spaces as one argument.
               Process.Start(regeditPath, " /s " + @"""" + Path.Combine(startupPath.landerafiledownloadpath, filename) + @"""").WaitForExit();
                return 0;
            }
            catch (Exception err)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + err.Message);
                return 1;
            }

        }
        #endregion

        #region RestartTask

        /// <summary>
        /// Checks that the operation and its deviceId, id and deviceName are all set, and logs and
        /// returns if one is missing, without any status update. Otherwise it reports EXECUTING and
        /// restarts this agent's service when the device id is its own, and the service monitor's
        /// service when the name ends in _SM. A device matching neither gets EXECUTING only.
        /// </summary>
        private static void RunRestartDeviceOperation(Operation operation)
        {
            try
            {
                //defensive coding
                if (operation == null)
                {
                    _log.Info("RunRestartDeviceOperation: Error - operation is null");
                    return;
                }
                if (string.IsNullOrEmpty(operation.deviceId))
                {
                    _log.Info("RunRestartDeviceOperation: Error - operation's deviceid is null");
                    return;
                }
                if (string.IsNullOrEmpty(operation.id))
                {
                    _log.Info("RunRestartDeviceOperation: Error - operation's id is null");
                    return;
                }
                if (string.IsNullOrEmpty(operation.deviceName))
                {
                    _log.Info("RunRestartDeviceOperation: Error - operation's deviceName is null");
                    return;
                }

                _log.Info("RunRestartDeviceOperation EXECUTING for Device:" + operation.deviceId + " OperationID:" + operation.id);

                //confirm the operation is being carried out
                AgentApiCall.ApiPutGatewayAgentUpdateRestartOperationStatus(RestartOperations.EXECUTING.ToString(), operation.id, AgentGatewayCredentials);
                //if requesting device id is this current service, update registry
                if (operation.deviceId.Equals(AgentGatewayCredentials.DeviceID))
                {
                    _log.Info("RunRestartDeviceOperation For Device:" + operation.deviceId + ", OperationID:" + operation.id + " equals AgentID");

                    //save restart flag
                    RegistryOperations.SaveRestartFlagtoRegistry(operation);

                    _log.Info("RunRestartDeviceOperation For Device:" + operation.deviceId + ", OperationID:" + operation.id + " set Registry");

                    //restart agent; the updated status will not be reported to the cloud as the agent is being restarted
                    _log.Info("RunRestartDeviceOperation For Device:" + operation.deviceId + ", OperationID:" + operation.id + " restarting PartnerConnectSA service ...");
                    _log.Info("Initiating Agent restart...");
                    RestartAgent("PartnerConnect");
                    _log.Info("Initiating Agent restart completed...");
                }

                // The test is case-insensitive through ToUpper, so "site1_sm" matches. An
                // operation for this agent whose name also ends in _SM runs both branches.
                // SUCCESSFUL is sent right after the restart thread starts, so it means the
                // restart was launched, not that the service came back.
                if (operation.deviceName.ToUpper().EndsWith("_SM"))
                {
                    _log.Info("RunRestartDeviceOperation For Device:" + operation.deviceId + ", OperationID:" + operation.id + " restarting ServiceMonitor service");
                    _log.Info("Initiating Service Monitor restart...");
                    RestartAgent("RenbeTor.ServiceMonitor");
                    AgentApiCall.ApiPutGatewayAgentUpdateRestartOperationStatus(RestartOperations.SUCCESSFUL.ToString(), operation.id, AgentGatewayCredentials);
                    _log.Info("Initiating Service Monitor restart completed...");
                }


            }
            catch (Exception e)
            {
                _log.Error("RunRestartDeviceOperation Error:" + e.Message);
            }


        }

        /// <summary>
        /// Runs GatewayAgentRestart.Runrestart on a new lowest-priority thread so this timer
        /// handler returns at once. The catch covers only creating and starting the thread, because
        /// Runrestart runs after this method has returned.
        /// </summary>
        private static void RestartAgent(string serviceName)
        {
            GatewayAgentRestart agentrst;
            try
            {
                agentrst = new GatewayAgentRestart();
                //restart agent on a new thread to prevent blocking
                Thread t = new Thread(new ThreadStart(() => agentrst.Runrestart(serviceName))) {Priority = ThreadPriority.Lowest};
                t.Start();
            }
            catch (Exception e)
            {
                _log.Error("RestartAgent Error:" + e.Message);
            }
        }


        #endregion

        #region Landera File Upload

        #region All Script Cardio Upload
        internal static void StartAgentLandeRaRegFileUploadCardioTask()
        {
            try
            {
                _log.Info("StartAgentLandeRaRegFileUploadCardioTask Update Task Started....");
                var aTimer = new Timer();
                // Same single-shot pattern, using LandeRaRegFileCardioCheckTimer, for uploading
                // .reg files dropped in the cardio upload folder.
                aTimer.Interval = double.Parse(LandeRaRegFileCardioCheckTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventCheckForLandeRaPathExistCardio(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }

            catch (Exception e)
            {
                _log.Error("StartAgentLandeRaRegFileUploadCardioTask Error:" + e.Message);
            }

        }
        #endregion

        #region All Script Vital Upload
        internal static void StartAgentLandeRaRegFileUploadVitalTask()
        {
            try
            {
                _log.Info("StartAgentLandeRaRegFileUploadVitalTask Update Task Started....");
                var aTimer = new Timer();
                // Same single-shot pattern, using LandeRaRegFileVitalCheckTimer, for the vital
                // upload folder.
                aTimer.Interval = double.Parse(LandeRaRegFileVitalCheckTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventCheckForLandeRaPathExistVital(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("StartAgentLandeRaRegFileUploadVitalTask Error:" + e.Message);
            }

        }
        #endregion

        /// <summary>
        /// Scans the bootstrap's vitalUploadPath for .reg files on each tick and uploads every file
        /// found for the Vital device. Here the path is only checked for being non-empty, whereas
        /// the Cardio variant checks that the folder exists. The device id is field [1] of the
        /// comma-separated DeviceSearch result; a null result or one without a comma throws, is
        /// logged, and leaves the files for the next tick.
        /// </summary>
        private static void OnTimedEventCheckForLandeRaPathExistVital(object sender, ElapsedEventArgs e)
        {
            try
            {
                BootStrapJson setupConfig = PartnerConnectSA.ReadBootStrapFile();
                if (!String.IsNullOrEmpty(setupConfig.vitalUploadPath))
                {
                    List<string> FilesList = AgentFileOperations.ScanFolder(setupConfig.vitalUploadPath, "*.reg");
                    if (FilesList.Count > 0)
                    {
                        _log.Info("Scanning cardio Upload Path:" + setupConfig.vitalUploadPath + " Total reg files found " + FilesList.Count.ToString());
                        string deviceInfo = GetMirorioVitalDeviceID();
                        string[] deviceInfoArray = deviceInfo.Split(',');

                        UploadRegLandeRa(FilesList, deviceInfoArray[1], "Vital");
                    }
                    else
                    {
                        _log.Info("No reg files found for in   vitaluploadpath.." + setupConfig.vitalUploadPath);

                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventCheckForLandeRaPathExistVital Error:" + ex.Message);
            }
           
        }

        /// <summary>
        /// Same as the Vital variant for cardioUploadPath, except that the folder must exist before
        /// it is scanned, so a missing folder is skipped with no log.
        /// </summary>
        private static void OnTimedEventCheckForLandeRaPathExistCardio(object sender, ElapsedEventArgs e)
        {
            try
            {
                BootStrapJson setupConfig = PartnerConnectSA.ReadBootStrapFile();
                if (Directory.Exists(setupConfig.cardioUploadPath))
                {
                    List<string> FilesList = AgentFileOperations.ScanFolder(setupConfig.cardioUploadPath, "*.reg");
                    if (FilesList.Count > 0)
                    {
                        _log.Info("Scanning  cardio Upload path:" + setupConfig.cardioUploadPath + " Total reg files found " + FilesList.Count.ToString());
                        string deviceInfo = GetMirorioCardioDeviceID();
                        string[] deviceInfoArray = deviceInfo.Split(',');

                        UploadRegLandeRa(FilesList, deviceInfoArray[1], "Cardio");
                    }
                    else
                    {
                        _log.Info("No reg files found for in   cardiouploadpath.." + setupConfig.cardioUploadPath);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventCheckForLandeRaPathExistCardio Error:" + ex.Message);
            }
           
        }

        /// <summary>
        /// Returns the raw comma-separated search string, not just the id; callers split it. A
        /// search error yields null, and splitting that null in the caller throws into the caller's
        /// catch.
        /// </summary>
        private static string GetMirorioVitalDeviceID()
        {
            try
            {
                return PartnerConnectSA.DeviceSearch("_Mirorio_Vital");
                  }
            catch (Exception e)
            {
                _log.Error("OnTimedEventScheduledFirmwareCancelation Error:" + e.Message);
                return null;
            }

        }
        private static string GetMirorioCardioDeviceID()
        {
            try
            {
                return PartnerConnectSA.DeviceSearch("_Mirorio_Cardio");
          }
            catch (Exception e)
            {
                _log.Error("OnTimedEventScheduledFirmwareCancelation Error:" + e.Message);
                return null;
            }

        }

        /// <summary>
        /// For each file, the method queries the server repository for this device type and deletes
        /// every managed object it returns. It then uploads the file, deletes it locally, creates a
        /// managed object that points at the upload url and links that object to the device. The
        /// bootstrap is read once for the whole list to supply the organization.
        /// </summary>
        private static void UploadRegLandeRa(List<string> FileList, string DeviceID, string devicetype)
        {
            try
            {
                BootStrapJson startupPath = PartnerConnectSA.ReadBootStrapFile();
                foreach (var item in FileList)
                {
                    // The size is read before the upload and sent as text; a file removed since
                    // the scan throws here and ends the whole list for this tick.
                    var length = new FileInfo(item).Length;
                    // Second resolution, so two files uploaded within the same second get the same
                    // name, e.g. "MirorioCardio_<yyyyMMdd>_<HHmmss>.reg".
                    string filenameDateFormat = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string filePath = item;
                    var landeramanifestResult = AgentApiCall.ApiGetGatewayAgentCheckMiroRioCheckRepository(AgentGatewayCredentials, devicetype);
                    // If the repository query returns null, this file is skipped and stays on
                    // disk, so the next tick tries it again.
                    if (landeramanifestResult != null)
                    {
                        foreach (var manifest in landeramanifestResult.managedObjects)
                        {
                            AgentApiCall.ApiGetGatewayAgentDeleteLanderaFile(AgentGatewayCredentials, manifest.id);
                        }
                        AgentMiroRio agentRegkeyManifest = new AgentMiroRio();
                        agentRegkeyManifest.type = "application/octet-stream";
                        agentRegkeyManifest.name = "Landera" + devicetype + "_" + filenameDateFormat + ".reg";
                        agentRegkeyManifest.hr_deviceId = AgentGatewayCredentials.DeviceID;
                        agentRegkeyManifest.hr_organization = startupPath.Customer;

                        string jsonSerialize = JsonConvert.SerializeObject(agentRegkeyManifest);
                        var url = AgentApiCall.ApiPostGatewayAgentCredentialUpdateFileUpload(AgentGatewayCredentials, filePath, jsonSerialize, length.ToString());
                        // The local file is deleted as soon as the upload call returns, before the
                        // managed object exists. If a later step throws, the file will not be
                        // rescanned, and the catch also stops the remaining files in the list.
                        File.Delete(filePath);
                        //add managed object with url
                        AgentManagedObjectDownload agentManagedregkeyManifest = new AgentManagedObjectDownload();
                        agentManagedregkeyManifest.description = "";
                        agentManagedregkeyManifest.name = "LanderaVital_" + filenameDateFormat + ".reg";
                        agentManagedregkeyManifest.url = url;
                        agentManagedregkeyManifest.type = "c8y_ConfigurationDump";
                        agentManagedregkeyManifest.deviceType = "Mirorio " + devicetype;
                        // This assignment fixes the final name as constLandera + device type + "_"
                        // + timestamp + ".reg", e.g. "MirorioVital_<timestamp>.reg".
                        agentManagedregkeyManifest.name = constLandera + devicetype + "_"+ filenameDateFormat+ ".reg";
                        agentManagedregkeyManifest.c8y_Global = new C8yGlobal();
                        string jsonSerializeAgentRegkey = JsonConvert.SerializeObject(agentManagedregkeyManifest);
                        // The id returned for the new managed object is what the bulk call links
                        // to the target device, with device type "Mirorio " + devicetype.
                        var regKeymid = AgentApiCall.ApiPostGatewayAgentCredentialManagedObjectMiroRio(AgentGatewayCredentials, jsonSerializeAgentRegkey);

                        //link download url to device id
                        AgentApiCall.ApiPostGatewayAgentCredentialManagedObjectMiroRioBulkOperation(AgentGatewayCredentials, regKeymid, DeviceID, "Mirorio " + devicetype);
                    }
                    else
                    {
                        _log.Error("UploadRegLandeRa ApiGetGatewayAgentCheckMiroRioCheckRepository: returned null");
                    }

                }


            }
            catch (Exception ex)
            {
                _log.Error("UploadRegLandeRa Error:" + ex.Message);
            }
           
        }

        #endregion

        #region FirmwareUpdate
        public static void StartFirmwareDownloadTask()
        {
            try
            {
                _log.Info("Start Firmware Task Task Started....");

                var aTimer = new Timer();
                // Same single-shot pattern, using FirmwareTimer.
                aTimer.Interval = double.Parse(FirmwareTimer);
                aTimer.Enabled = true;
                aTimer.AutoReset = false;
                aTimer.Elapsed += (object sender, ElapsedEventArgs args) =>
                {
                    try
                    {
                        OnTimedEventCheckforFirmwareUpgrade(sender, args);
                    }
                    finally
                    {
                        aTimer.Start();
                    }
                };

            }
            catch (Exception e)
            {
                _log.Error("StartFirmwareDownloadTask Error:" + e.Message);
            }

        }
        /// <summary>
        /// Accepts an operation only for a locally registered device whose firmware name contains
        /// _ST_ or _SM_ (case-sensitive), is not the manual_SM_SOFTWARE package handled by the
        /// software upgrade task and has no hr_FirmwareCancellation. For example, "x_SM_CSM"
        /// passes, while "manual_SM_SOFTWARE" and "manual_AG" are logged and skipped.
        /// ProcessFirmware catches its own errors, so the loop continues past a failing item.
        /// </summary>
        private static void OnTimedEventCheckforFirmwareUpgrade(object sender, ElapsedEventArgs e)
        {
            try
            {
                _log.Info("API Check for Firmware Upgrade operation... ");

                //read xml and ini files
                //Generate firmwareinstall packet to firmware
                //Post result back to cumlocity

                var jsonResults = AgentApiCall.ApiGetGatewayAgentCheckFirmwareOperation(AgentGatewayCredentials);

                if (jsonResults != null)
                {
                    if (jsonResults.operations.Count > 0)
                    {
                        foreach (var item in jsonResults.operations)
                        {

                            //Run only if device existing on PartnerConnect_IPconfig
                            if (!string.IsNullOrEmpty(PartnerConnectSA.DeviceIdExists(item.deviceId)))
                            {

                                if ((item.c8y_Firmware.name.Contains("_ST_") || item.c8y_Firmware.name.Contains("_SM_")) && !item.c8y_Firmware.name.Contains("manual_SM_SOFTWARE") && item.hr_FirmwareCancellation == null)
                                {
                                    _log.Info("Processing firmware  for DeviceID:" + item.deviceId + " Device name:" + item.deviceName);
                                    ProcessFirmware(item);
                                }
                                else
                                {
                                    _log.Info("Processing firmware  not process for :" + item.c8y_Firmware.name);
                                }

                            }

                        }
                    }
                }
                else
                {
                    _log.Error("OnTimedEventCheckforFirmwareUpgrade ApiGetGatewayAgentCheckFirmwareOperation: returned null");
                }


            }
            catch (Exception ex)
            {
                _log.Error("OnTimedEventCheckforFirmwareUpgrade Error:" + ex.Message);
            }
          
        }
        /// <summary>
        /// Nothing is installed here. The package is reused if a .zip is already in its folder, or
        /// downloaded after the folder is created, and then ReadandProcessXMLfor_sm_st copies its
        /// XML into the matching inbox. CSM and RV700 service monitor firmware also sets the device
        /// status to Available. Both helpers log and swallow their own errors, so SUCCESSFUL
        /// follows unless an API call or FirmwarePath throws into the catch below.
        /// </summary>
        private static void ProcessFirmware(AgentFirmwareOperation.Operation item)
        {
            try
            {
                //check if there's already a firmware folder existing,
                //if exists will not download the firmware
                if (CheckIfFirmwareFileExists(item))
                {
                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.EXECUTING.ToString(), item.id, AgentGatewayCredentials);

                    //get xml and ini files 
                    ReadandProcessXMLfor_sm_st(item);

                    //update status of CSM device
                    if (item.c8y_Firmware.name.Contains("_SM_CSM") || item.c8y_Firmware.name.Contains("_SM_RV700"))
                    {
                        updateStatusForCSMDevice(item);
                    }

                    // always executing and success
                    //update at the end of processing and successful.
                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.SUCCESSFUL.ToString(), item.id, AgentGatewayCredentials);


                }
                else
                {
                    //firmware file not exist,download from c8y server
                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.EXECUTING.ToString(), item.id, AgentGatewayCredentials);

                    //create directory for xml and ini files
                    CreateFirmwareRepository(item);
                    string firmwarepath = FirmwarePath(item) + Path.DirectorySeparatorChar;

                    //get .xml and .ini files
                    AgentApiCall.ApiGetGatewayAgentDownloadFirmwareFile(AgentGatewayCredentials, item.c8y_Firmware.url, firmwarepath);

                    //get xml and ini files 
                    ReadandProcessXMLfor_sm_st(item);

                    //update status of CSM device
                    if (item.c8y_Firmware.name.Contains("_SM_CSM") || item.c8y_Firmware.name.Contains("_SM_RV700"))
                    {
                        updateStatusForCSMDevice(item);
                    }
                    // always executing and success
                    //update at the end of processing and successful.
                    AgentApiCall.ApiPutGatewayAgentUpdateFirmwareOperationStatus(RestartOperations.SUCCESSFUL.ToString(), item.id, AgentGatewayCredentials);
                    _log.Info("Firmware Task completed");
                }


            }
            catch (Exception ex)
            {
                _log.Error("ProcessFirmware Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Puts the status "Available" for the operation's device rather than for this agent; a
        /// failure is only logged and does not change the operation's reported result.
        /// </summary>
        private static void updateStatusForCSMDevice(AgentFirmwareOperation.Operation item)
        {
            try
            {
                //device Available only when doing firmware update
                AgentApiCall.ApiPutGatewayAgentFirmwareAgentStatus(AgentGatewayCredentials, "Available", item.deviceId);
            }
            catch (Exception e)
            {
                _log.Error("updateStatusForCSMDevice Error:" + e.Message);
            }
          
        }

        /// <summary>
        /// Writes an Upgrade_Information XML that carries only the serial number, with empty notes,
        /// version and update, and the start time "NULL". It goes into the service monitor inbox
        /// from bootstrap.json. FileMode.Create overwrites an earlier file of the same name.
        /// Returns true once written; any error, such as a missing inbox folder, is logged and
        /// returns false, which the cancellation handler reports as FAILED.
        /// </summary>
        private static bool GenerateXmlFirmwareCancelFile(AgentFirmwareOperation.Operation item)
        {
            try
            {
                BootStrapJson startupPath = AgentFileOperations.ReadBootstrapJson(Path.Combine(ApplicationPath, "Config", "bootstrap.json")); //read path from bootsrtap
                Upgrade_Information upgrade_information = new Upgrade_Information();

                upgrade_information.Serial_Number = item.deviceName;
                upgrade_information.Release_Notes = "";
                upgrade_information.Firmware_Version = "";
                upgrade_information.Firmware_Update = "";
                upgrade_information.UpgradeStartTime = "NULL";

                XmlSerializer serializer = new XmlSerializer(typeof(Upgrade_Information));
                // For device name "SM01" the file is "SM01-00000000-000000_upgrade.xml"; each
                // cancel for a device reuses that one name.
                string xmlFilename = item.deviceName + "-00000000-000000_upgrade.xml";
                FileStream fileStream = File.Open(Path.Combine(startupPath.serviceMonitorInboxPath, xmlFilename), FileMode.Create, FileAccess.Write, FileShare.None);
                serializer.Serialize(fileStream, upgrade_information);
                fileStream.Close();
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Serializes an Upgrade_Information with release notes, version and update text into an
        /// inbox. _ST_ firmware keeps the file name of xmlfile and goes to the service tool inbox.
        /// All other firmware goes to the service monitor inbox as
        /// "&lt;deviceName&gt;-&lt;version&gt;_&lt;yyyyMMdd&gt;-000000_upgrade.xml", e.g.
        /// "SM01-2.1_&lt;yyyyMMdd&gt;-000000_upgrade.xml". A missing start time becomes "" here,
        /// unlike the "NULL" in the cancel file.
        /// </summary>
        private static void GenerateXmlFirmwareUpgradeFile(string readmeInfo, string firmwareInfo, AgentFirmwareOperation.Operation item, string xmlfile)
        {
            try
            {
                string dateFileName = DateTime.Now.ToString("yyyyMMdd");
                BootStrapJson startupPath = AgentFileOperations.ReadBootstrapJson(Path.Combine(ApplicationPath, "Config", "bootstrap.json")); //read path from bootsrtap
                Upgrade_Information upgrade_information = new Upgrade_Information();

                upgrade_information.Serial_Number = item.deviceName;
                upgrade_information.Release_Notes = readmeInfo;
                upgrade_information.Firmware_Version = item.c8y_Firmware.version;
                upgrade_information.Firmware_Update = firmwareInfo;

                XmlSerializer serializer = new XmlSerializer(typeof(Upgrade_Information));
                string xmlFilename = Path.GetFileName(xmlfile);

                //reformat the xmlfilename for sm
                string xmlFilename_sm = "";
                string inboxpath = "";

                //save firmware files on sm inbox if reated to sm
                if (item.c8y_Firmware.name.Contains("_ST_"))
                {
                    xmlFilename_sm = xmlFilename;
                    inboxpath = startupPath.serviceToolInboxPath;
                }
                else
                {
                    xmlFilename_sm = item.deviceName + "-" + item.c8y_Firmware.version + "_" + dateFileName + "-000000_upgrade.xml";
                    inboxpath = startupPath.serviceMonitorInboxPath;
                }
                if (string.IsNullOrEmpty(item.hr_UpgradeStartTime))
                {
                    upgrade_information.UpgradeStartTime = "";
                }
                else
                {
                    upgrade_information.UpgradeStartTime = item.hr_UpgradeStartTime;
                }
                FileStream fileStream = File.Open(Path.Combine(inboxpath, xmlFilename_sm), FileMode.Create, FileAccess.Write, FileShare.None);
                serializer.Serialize(fileStream, upgrade_information);
                fileStream.Close();

            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }
        }


        /// <summary>
        /// Returns true only when the operation's firmware folder exists and holds at least one
        /// .zip. A folder with only .xml or .ini files counts as missing, so callers download again
        /// into it. Any exception, including FirmwarePath rejecting the path, gives false.
        /// </summary>
        private static bool CheckIfFirmwareFileExists(AgentFirmwareOperation.Operation item)
        {
            try
            {
                string firmwarepath = ""; 
                //founf firmware file for service monitor
                if (item.c8y_Firmware.name.Contains(""))
                {
                    firmwarepath = FirmwarePath(item);
                }
                //found firmware file for service tool
                else if (item.c8y_Firmware.name.Contains(""))
                {
                    firmwarepath = FirmwarePath(item);
                }

                if (Directory.Exists(firmwarepath))
                {
                    _log.Info("Firmware found for device" + item.deviceId + " " + item.deviceId);

                    if ( AgentFileOperations.ScanFolder(firmwarepath, "*.zip").Count > 0)
                        return true;

                    return false;


                }

                return false;
            }
            catch (Exception err)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name+" Error:"+ err.Message);
                return false;
            }


        }

        /// <summary>
        /// Copies the package's XML files into the service monitor or service tool inbox, replacing
        /// ${firmwareRepositoryPath} in their text with the package folder. For service monitor
        /// upgrade files, ${serialNumber} and ${UpgradeStartTime} are filled in too. Errors, such
        /// as a missing bootstrap or inbox, are logged and not rethrown, so callers still report
        /// success.
        /// </summary>
        private static void ReadandProcessXMLfor_sm_st(AgentFirmwareOperation.Operation item)
        {
            try
            {
                //read firmware files from this directory
                string firmwarecommandpathinstall = FirmwarePath(item);
                //read file from start up bootstrap
                BootStrapJson startupPath = AgentFileOperations.ReadBootstrapJson(Path.Combine(ApplicationPath, "Config", "bootstrap.json")); //read path from bootsrtap

                // move the xml file to sm and st inbox folder
                string inboxpath;
                // Case-insensitive here, so names with "_SM_" or "_sm" go to the service monitor
                // inbox, and every other name, such as one with "_ST_", goes to the service tool
                // inbox.
                if (item.c8y_Firmware.name.Contains("_sm", StringComparison.OrdinalIgnoreCase))
                {
                    inboxpath = startupPath.serviceMonitorInboxPath;
                }
                else
                {
                    inboxpath = startupPath.serviceToolInboxPath;
                }

                // Each .xml is read whole and its text edited in memory; the source file in the
                // firmware folder is never changed, so a later rerun starts again from the
                // unfilled placeholders.
                foreach (var filePath in Directory.GetFiles(firmwarecommandpathinstall, "*.xml"))
                {
                    var search = File.ReadAllText(filePath);
                    search = search.Replace("${firmwareRepositoryPath}", firmwarecommandpathinstall, StringComparison.OrdinalIgnoreCase);
                    // These tests check the whole path string, case-sensitively, with
                    // InstallPacket tested first. A file matching neither name is not copied.
                    // Existing inbox files of the same name are overwritten.
                    if (filePath.Contains("InstallPacket"))
                    {
                        File.WriteAllText(Path.Combine(inboxpath, Path.GetFileName(filePath)), search);
                    }
                    else if (filePath.Contains("upgrade"))
                    {
                        if (item.c8y_Firmware.name.Contains("_sm", StringComparison.OrdinalIgnoreCase))
                        {
                            search = search.Replace("${serialNumber}", item.deviceName, StringComparison.OrdinalIgnoreCase);
                            if (string.IsNullOrEmpty(item.hr_UpgradeStartTime))
                            {
                                search = search.Replace("${UpgradeStartTime}", "", StringComparison.OrdinalIgnoreCase);
                            }
                            else
                            {
                                search = search.Replace("${UpgradeStartTime}", item.hr_UpgradeStartTime, StringComparison.OrdinalIgnoreCase);
                            }
                            string filename = Path.GetFileName(filePath);
                            // The placeholder may also appear in the file name:
                            // "${serialNumber}_upgrade.xml" with deviceName "SM01" is written as
                            // "SM01_upgrade.xml".
                            filename = filename.Replace("${serialNumber}", item.deviceName, StringComparison.OrdinalIgnoreCase);
                            File.WriteAllText(Path.Combine(inboxpath, Path.GetFileName(filename)), search);


                        }
                        else
                        {
                            File.WriteAllText(Path.Combine(inboxpath, Path.GetFileName(filePath)), search);
                        }

                    }


                }

            }
            catch (Exception ex)
            {
                _log.Error(ex.Message);
            }

        }

        /// <summary>
        /// Creates &lt;ApplicationPath&gt;\Firmware\&lt;name&gt;\&lt;version&gt; and any missing
        /// parents, after InsideFolder confirms the path stays under that Firmware folder. A
        /// rejected path or an IO error is only logged.
        /// </summary>
        private static void CreateFirmwareRepository(AgentFirmwareOperation.Operation item)
        {
            try
            {
                Directory.CreateDirectory(InsideFolder(Path.Combine(ApplicationPath, "Firmware"), Path.Combine(ApplicationPath, "Firmware", item.c8y_Firmware.name, item.c8y_Firmware.version)));

            }
            catch (Exception e)
            {
                _log.Error(e.Message);
            }

        }

        /// <summary>
        /// Builds the per-package folder: name "x_SM_CSM" with version "1.2" gives
        /// &lt;FirmwareRootPath&gt;\x_SM_CSM\1.2. It throws IOException through InsideFolder when
        /// name or version would leave the root, and callers rely on their own catch blocks for
        /// that case.
        /// </summary>
        private static string FirmwarePath(AgentFirmwareOperation.Operation item)
        {
            return InsideFolder(FirmwareRootPath, Path.Combine(FirmwareRootPath, item.c8y_Firmware.name, item.c8y_Firmware.version));
        }

        /// <summary>
        /// Returns path unchanged when its full form lies below baseFolder, and throws IOException
        /// otherwise. The root is compared with a trailing separator, so a sibling like
        /// "C:\App\Firmware2" is not accepted for base "C:\App\Firmware", and the base folder
        /// itself is rejected too.
        /// </summary>
        private static string InsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder + Path.DirectorySeparatorChar);
            // With base "C:\App\Firmware" and name "..\x", GetFullPath gives "C:\App\x", which
            // does not start with "C:\App\Firmware\", so the call throws. Empty name and version
            // resolve to the base itself, which is rejected as well.
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Path is outside of folder " + baseFolder + ": " + path);
            }
            return path;
        }
        #endregion




    }

}
