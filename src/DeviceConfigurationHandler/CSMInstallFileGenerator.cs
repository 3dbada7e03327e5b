/*
 * Builds a device install packet. It reads the CSM.xml template from the configured templates
 * folder, fills its placeholders from the device configuration and writes the result to the
 * configured output folder. It then moves the file into the service monitor inbox named in the
 * bootstrap file. The file name is built the same way for both locations, so the packet keeps its
 * name when moved. It returns true once the move succeeds; read, write and move errors are thrown
 * to the caller, not returned as false.
 */
using NorvaTra;
using NorvaTra.DataContracts;
using NorvaTra.FileAgent;
using NorvaTra.Utilities;
using System;
using System.IO;
using Topshelf.Logging;

namespace NorvaTra.DeviceConfigurationHandler
{
    class CSMInstallFileGenerator : IInstallFileGenerator
    {
        private static readonly LogWriter _log = HostLogger.Get<CSMInstallFileGenerator>();

        public CSMInstallFileGenerator()
        { }

        public bool GenerateFiles(DeviceConfigBase deviceConfigBase)
        {
            _log.Debug($"GenerateFiles InstallFile Generation Started for {deviceConfigBase.DeviceInfo.DeviceType} {deviceConfigBase.DeviceInfo.DeviceID}");
            // Fixed version segments of the packet name, which has the form
            // <deviceType>-<global>-<sub>.<serialNumber>_InstallPacket.xml.
            string strGlobalFileVersion = "00000000"; //8 bytes
            string strFileSubVersion = "000000"; //6 bytes


            string config_TemplatesDirPath = AppConfigReader.Settings["DeviceConfigTemplatesDirPath"];
            string configurationFilesOutputDirPath = AppConfigReader.Settings["ConfigurationFilesOutputDirPath"];
            string installFile_Contents = File.ReadAllText(Path.Combine(config_TemplatesDirPath, "CSM.xml"));
            installFile_Contents = UpdateInstallXMLParameters(deviceConfigBase, installFile_Contents);
            _log.Debug($"GenerateFiles Obtained Template InstallFile for {deviceConfigBase.DeviceInfo.DeviceType} {deviceConfigBase.DeviceInfo.DeviceID}");

            string installFilePath = Path.Combine(configurationFilesOutputDirPath, deviceConfigBase.DeviceInfo.DeviceType + "-" + strGlobalFileVersion + "-" + strFileSubVersion + "." + deviceConfigBase.DeviceInfo.SerialNumber + "_InstallPacket.xml");
            File.WriteAllText(installFilePath, installFile_Contents);
            _log.Debug($"GenerateFiles File Generated @ {installFilePath} for {deviceConfigBase.DeviceInfo.DeviceType} {deviceConfigBase.DeviceInfo.DeviceID}");

            var bootStrapFile = PartnerConnectSA.ReadBootStrapFile();
            string destPath = Path.Combine(bootStrapFile.serviceMonitorInboxPath, deviceConfigBase.DeviceInfo.DeviceType + "-" + strGlobalFileVersion + "-" + strFileSubVersion + "." + deviceConfigBase.DeviceInfo.SerialNumber + "_InstallPacket.xml");
            // Overwrite is on, so a packet already in the inbox for the same device type and
            // serial number is replaced.
            File.Move(installFilePath, destPath, true);

            _log.Info($"GenerateFilesFile Moved to {destPath} for { deviceConfigBase.DeviceInfo.DeviceType} {deviceConfigBase.DeviceInfo.DeviceID}");

            return true;
        }

        /// <summary>
        /// Replaces every occurrence of each of the four placeholders. A null field becomes empty
        /// text, so its placeholder is removed instead of being left in the XML.
        /// </summary>
        private static string UpdateInstallXMLParameters(DeviceConfigBase deviceConfigBase, string fileContents)
        {
            fileContents = fileContents.Replace("{deviceType}", deviceConfigBase.DeviceInfo.DeviceType ?? "");
            fileContents = fileContents.Replace("{serialNumber}", deviceConfigBase.DeviceInfo.SerialNumber ?? "");
            fileContents = fileContents.Replace("{downloadFileName}", deviceConfigBase.DownLoadFileName ?? "");
            fileContents = fileContents.Replace("{downloadFileFullPath}", deviceConfigBase.DownLoadFileFullPath ?? "");
            return fileContents;
        }
    }
}
