/*
 * Turns one pending configuration operation into an install packet and reports the outcome back to
 * the API. It checks the operation's fields and takes the device type from the first external ID.
 * It downloads the configuration file into a per-type folder under the output directory and looks
 * up the serial number in the device cache. It then generates the install file through
 * InstallFileGenFactory, marks the operation successful and gives the device's managed object the
 * configuration dump ID. Each failed step is logged and ends the method, and exceptions after
 * validation are caught and logged.
 */
using NorvaTra.BusinessLayer;
using NorvaTra.BusinessLayer.CumulocityAPI;
using NorvaTra.DataContracts;
using NorvaTra.DataContracts.CumulocityAPIContracts;
using NorvaTra.Utilities;
using System;
using System.IO;
using System.Linq;
using Topshelf.Logging;

namespace NorvaTra.DeviceConfigurationHandler
{
    public class PendingConfigOperationProcessor
    {
        private static readonly LogWriter _log = HostLogger.Get<PendingConfigOperationProcessor>();
        public static void Process(object operationObj)
        {
            if (operationObj == null)
            {
                return;
            }            
            // The cast sits outside the try, so an argument that is not a ConfigOperation throws
            // to the caller.
            var operation = (ConfigOperation)operationObj;
            // The first external ID must contain '_', because the device type is the text before
            // it; for example "PMP_12345" yields "PMP".
            if (operation == null || operation.deviceExternalIDs == null || operation.deviceExternalIDs.externalIds == null || 0 >= operation.deviceExternalIDs.externalIds.Count ||
                string.IsNullOrEmpty(operation.deviceExternalIDs.externalIds[0].externalId) || !operation.deviceExternalIDs.externalIds[0].externalId.Contains("_"))
            {
                _log.Debug($"Process Error:Unable to get deviceType for Operation:{operation.id} Device:{operation.deviceId} {operation.deviceName}, returning method");
                return;
            }

            if (operation.c8y_DownloadConfigFile == null || string.IsNullOrEmpty(operation.c8y_DownloadConfigFile.url))
            {
                _log.Debug($"Process Error:Unable to get DownloadConfigURL for Operation:{operation.id} Device:{operation.deviceId} {operation.deviceName}, returning method");
                return;
            }

            if (operation.c8y_DownloadConfigFile.c8y_ConfigurationDump == null ||
                string.IsNullOrEmpty(operation.c8y_DownloadConfigFile.c8y_ConfigurationDump.id))
            {
                _log.Debug($"Process Error:Empty/NULL set for c8y_ConfigurationDump.id for Operation:{operation.id} Device:{operation.deviceId} {operation.deviceName}, returning method");
                return;
            }

            var deviceConfigBase = new DeviceConfigBase();
            try
            {
                // RemoveEmptyEntries skips leading underscores, so "_PMP_1" also yields "PMP".
                string strDeviceType = operation.deviceExternalIDs.externalIds[0].externalId.Split('_', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                string configurationFilesOutputDirPath = AppConfigReader.Settings["ConfigurationFilesOutputDirPath"];
                string downLoadDeviceOutputPath = Path.Combine(configurationFilesOutputDirPath, strDeviceType);
                // Rejects a type that would resolve outside the output folder or to the folder
                // itself, such as ".." or ".", so each download lands in a subfolder.
                if (!IsInsideFolder(configurationFilesOutputDirPath, downLoadDeviceOutputPath))
                {
                    _log.Debug($"Process Error:Invalid deviceType for Operation:{operation.id} Device:{operation.deviceId} {operation.deviceName}, returning method");
                    return;
                }
                //if downlaod output path doesnt exist then create it.
                if (!Directory.Exists(downLoadDeviceOutputPath))
                {
                    Directory.CreateDirectory(downLoadDeviceOutputPath);
                }
                string downLoadFileFullPath = CumulocityAPIForConfig.DownloadConfigFile(
                    PartnerConnectSA.AgentCredentials,
                    operation.c8y_DownloadConfigFile.url,
                    downLoadDeviceOutputPath
                );
                if (string.IsNullOrEmpty(downLoadFileFullPath))
                {
                    _log.Debug($"Process Error:Unable to download Config file for Operation:{operation.id} Device:{operation.deviceId} {operation.deviceName}, returning method");
                    return;
                }

                var deviceCacheInfo = new DeviceCacheInfo();
                deviceCacheInfo.DeviceID = operation.deviceId;
                // The cache entry is a comma-separated string whose first field is used as the
                // serial number. When the device is not cached, the serial number is never
                // assigned, and the factory rejects an empty serial number.
                string formattedDevice = PartnerConnectSA.DeviceIdExists(operation.deviceId);
                if(formattedDevice != null)
                {
                    string[] parsedDevice = formattedDevice.Split(",");
                    if (parsedDevice != null && parsedDevice.Length >= 1)
                    {
                        deviceCacheInfo.SerialNumber = parsedDevice[0];
                    }
                }


                if (deviceCacheInfo == null)
                {
                    _log.Debug($"Process Error:{operation.deviceId} not in Cache, returning method");
                    return;
                }
                
                deviceConfigBase.DownLoadFileFullPath = downLoadFileFullPath;
                // Removes the folder part and the separators to leave the bare file name, e.g.
                // "out/PMP/cfg.bin" (with the platform's separator) gives "cfg.bin".
                deviceConfigBase.DownLoadFileName = downLoadFileFullPath.Replace(downLoadDeviceOutputPath, "").Replace(Path.DirectorySeparatorChar.ToString(), "").Trim();
                deviceConfigBase.DeviceInfo = deviceCacheInfo;
                // The device type comes from the external ID, not from the cache, and it selects
                // the generator in the factory.
                deviceConfigBase.DeviceInfo.DeviceType = strDeviceType;

                bool fileGenerated = InstallFileGenFactory.GenerateFiles(deviceConfigBase);
                if (!fileGenerated)
                {
                    _log.Debug($"ProcessNo InstallFile Generated for {deviceConfigBase.DeviceInfo.DeviceType}, returning method");
                    return;
                }
                _log.Debug($"ProcessInstallFile Generated for {deviceConfigBase.DeviceInfo.DeviceType}");

                // The operation is marked successful as soon as the packet is generated, before
                // the managed object update. A failed update below does not change this status.
                NorvaTra.BusinessLayer.CumulocityAPI.DeviceOperations.SetDeviceOperationSuccessfulStatus(
                    PartnerConnectSA.AgentCredentials,
                    operation.id);

                _log.Info($"ProcessCheck to update CSM config status for {operation.deviceId} {strDeviceType.ToUpper()}");
                // Only this device type also gets hr_ConfigUpdate_Status set to "Available"; both
                // branches send the configuration dump ID taken from the operation.
                if (strDeviceType.ToUpper().Equals("CONNEX SPOT MONITOR"))
                {
                    var lastUploadData = new ManagedObjectUpdateCSMData();
                    lastUploadData.c8y_ConfigurationDump = new C8yConfigurationDump();
                    lastUploadData.c8y_ConfigurationDump.id = operation.c8y_DownloadConfigFile.c8y_ConfigurationDump.id;
                    lastUploadData.hr_ConfigUpdate_Status = "Available";

                    // fileGenerated is reused to hold the update result, which the check below
                    // reads.
                    fileGenerated = CumulocityAPIForConfig.UpdateDeviceConfigManagedObject(
                            deviceConfigBase.DeviceInfo.DeviceID,
                            lastUploadData);
                    _log.Info($"ProcessCSM config status set to 'Available' result for {operation.deviceId} :{fileGenerated.ToString()}");
                }
                else
                {
                    var lastUploadData = new ManagedObjectUpdateData();
                    lastUploadData.c8y_ConfigurationDump = new C8yConfigurationDump();
                    lastUploadData.c8y_ConfigurationDump.id = operation.c8y_DownloadConfigFile.c8y_ConfigurationDump.id;

                    fileGenerated = CumulocityAPIForConfig.UpdateDeviceConfigManagedObject(
                            deviceConfigBase.DeviceInfo.DeviceID,
                            lastUploadData);
                }

                if (!fileGenerated)
                {
                    _log.Debug($"ProcessManagedObject NOT updated for {deviceConfigBase.DeviceInfo.DeviceType}, returning method");
                    return;
                }
                _log.Debug($"ProcessManagedObject updated for {deviceConfigBase.DeviceInfo.DeviceType}");
            }
            catch (Exception ex)
            {
                // DeviceInfo is still null when the exception comes before it is assigned, hence
                // the null-conditional access.
                _log.Error($"Process{ex.Message} for {deviceConfigBase.DeviceInfo?.DeviceType}");
            }            
        }

        /// <summary>
        /// Resolves both paths and requires the path to lie strictly under the base, compared
        /// case-insensitively; an empty base means the current directory. For example, with base
        /// C:\app\out, the path C:\app\out\PMP passes. C:\app\out itself fails the length check,
        /// and C:\app\outside fails because the base is compared with a trailing separator.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? Directory.GetCurrentDirectory() : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.Length > fullBase.Length && fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }   
}
