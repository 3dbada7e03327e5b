/*
 * Packages a PMP configuration download for the service monitor and places the resulting files in
 * its inbox. GenerateFiles first calls GenerateZipFiles, which wraps the download file in a zip
 * and nests that zip, together with a filled FileTransfer.xml, inside a second zip whose name
 * carries the serial number. It then fills the PMP.xml template with those names and writes the
 * result as an install packet in the output directory. Finally, it moves the packet and the outer
 * zip into the inbox path read from the bootstrap file. All names share the time stamps taken in
 * the constructor, and downloads whose name contains "_CustomData.xml.settings" get an extra C.
 */
using System;
using System.Linq;
using NorvaTra.BusinessLayer.CumulocityAPI;
using NorvaTra.DataContracts;
using NorvaTra.Utilities;
using static NorvaTra.Utilities.AppConfigReader;
using System.IO;
using System.IO.Compression;


namespace NorvaTra.DeviceConfigurationHandler
{
    class PMPInstallFileGenerator : IInstallFileGenerator
    {
        private static readonly Topshelf.Logging.LogWriter _log = Topshelf.Logging.HostLogger.Get<PMPInstallFileGenerator>();
        private string dateValue;
        private string secondsValue;
        /// <summary>
        /// This is one second past secondsValue and is used only in custom-data packet names. A run
        /// at 13:45:59 gives secondsValue 134559 and this 134600; at 23:59:59 it wraps to 000000
        /// while dateValue keeps the earlier day.
        /// </summary>
        private string secondsValueForC;
        /// <summary>
        /// The date and time parts of every generated name come from the time of this run, so a
        /// later run for the same download file and serial number gives new names.
        /// </summary>
        public PMPInstallFileGenerator()
        {
            DateTime date = System.DateTime.UtcNow;
            dateValue = date.ToString("yyyyMMdd");
            secondsValue = date.ToString("HHmmss");
            secondsValueForC = date.AddSeconds(1).ToString("HHmmss");
        }

        public bool GenerateFiles(DeviceConfigBase deviceConfigBase)
        {
            _log.Debug("GenerateFiles InstallFile Generation Started for " + deviceConfigBase.DeviceInfo.DeviceType + " " + deviceConfigBase.DeviceInfo.DeviceID);
            dynamic archiveFileNames = GenerateZipFiles(deviceConfigBase);
            // From here on, DownLoadFileName is the serial-stamped name without a C, such as
            // Foo_CustomData.xml.settings_{date}-134559-123.zip. It still contains the original
            // name, so the custom-data check below gives the same answer as it would on the
            // original.
            deviceConfigBase.DownLoadFileName = Path.GetFileName(archiveFileNames.archiveFileName);
            string outputTemplatesDirPath = AppConfigReader.Settings["DeviceConfigTemplatesDirPath"];
            string outputInstallFilesDirPath = AppConfigReader.Settings["ConfigurationFilesOutputDirPath"];
            var fileContents = System.IO.File.ReadAllText(Path.Combine(outputTemplatesDirPath, "PMP.xml"));
            UpdateInstallXMLParameters(deviceConfigBase, archiveFileNames, ref fileContents);

            _log.Debug("GenerateFiles Obtained Template InstallFile for " + deviceConfigBase.DeviceInfo.DeviceType + " " + deviceConfigBase.DeviceInfo.DeviceID);

            string installXmlFileNameWithExtension = "PMP-" + dateValue + "-";

            if (deviceConfigBase.DownLoadFileName.Contains("_CustomData.xml.settings"))
            {
                // For serial 123 at 13:45:59, a custom-data packet is named
                // PMP-{date}-134600.123C_InstallPacket.xml; any other download gives
                // PMP-{date}-134559.123_InstallPacket.xml.
                installXmlFileNameWithExtension = installXmlFileNameWithExtension + secondsValueForC + "." + deviceConfigBase.DeviceInfo.SerialNumber;
                installXmlFileNameWithExtension = installXmlFileNameWithExtension + "C";
            }
            else {
                installXmlFileNameWithExtension = installXmlFileNameWithExtension + secondsValue + "." + deviceConfigBase.DeviceInfo.SerialNumber;
            }
            installXmlFileNameWithExtension = installXmlFileNameWithExtension + "_InstallPacket.xml";

            var generatedInstallFullFilePath = Path.Combine(outputInstallFilesDirPath, installXmlFileNameWithExtension);
            File.WriteAllText(generatedInstallFullFilePath, fileContents);
            _log.Debug("GenerateFiles File Generated @ " + generatedInstallFullFilePath + " for " + deviceConfigBase.DeviceInfo.DeviceType + " " + deviceConfigBase.DeviceInfo.DeviceID);

            var bootStrap = PartnerConnectSA.ReadBootStrapFile();
            var serviceMonitorDestinationFilePath = Path.Combine(bootStrap.serviceMonitorInboxPath, installXmlFileNameWithExtension);
            // Overwrites a packet of the same name already in the inbox, which only a run in the
            // same second for the same device gives.
            File.Move(generatedInstallFullFilePath, serviceMonitorDestinationFilePath, true);
            _log.Info("GenerateFiles File Moved to " + serviceMonitorDestinationFilePath + " for " + deviceConfigBase.DeviceInfo.DeviceType + " " + deviceConfigBase.DeviceInfo.DeviceID);

            // GenerateZipFiles wrote the outer zip under a relative name, so only its file name is
            // used to build the inbox destination.
            string installDestinationArchiveFilePath = Path.Combine(bootStrap.serviceMonitorInboxPath, Path.GetFileName(archiveFileNames.modifiedArchiveFileName));
            File.Move(archiveFileNames.modifiedArchiveFileName, installDestinationArchiveFilePath, true);
            _log.Info("GenerateFiles ArchiveFile Moved to " + installDestinationArchiveFilePath + " for " + deviceConfigBase.DeviceInfo.DeviceType + " " + deviceConfigBase.DeviceInfo.DeviceID);


            return true;
        }

        /// <summary>
        /// Fills the placeholders by plain text replacement. {downloadFileName} gets the outer zip
        /// name, including any C. {downloadFileNameWithoutExtension} gets the C-less name with .zip
        /// removed. A null serial number becomes an empty string.
        /// </summary>
        private static void UpdateInstallXMLParameters(DeviceConfigBase deviceConfigBase, dynamic namesObj, ref string fileContents)
        {
            fileContents = fileContents.Replace("{deviceType}", "PMP");
            fileContents = fileContents.Replace("{serialNumber}", deviceConfigBase.DeviceInfo.SerialNumber ?? "");
            fileContents = fileContents.Replace("{downloadFileName}", string.Format("{0}", namesObj.modifiedArchiveFileName));
            fileContents = fileContents.Replace("{downloadFileNameWithoutExtension}", string.Format("{0}", Path.GetFileNameWithoutExtension(namesObj.archiveFileName)));
        }

        private Object GenerateZipFiles(DeviceConfigBase deviceConfigBase)
        {
            // For Foo at 13:45:59 this gives Foo_{date}-134559.zip. FileMode.Create overwrites an
            // existing file of that name. Unless DownLoadFileName carries a directory, the file is
            // written to the process's current directory.
            string tmpArchiveFileName = deviceConfigBase.DownLoadFileName + "_" +dateValue + "-"+ secondsValue+ ".zip";
            using (FileStream zipToOpen = new FileStream(tmpArchiveFileName, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                    // The single entry is always named CONFIG.PMP, whatever the download file is
                    // called.
                    archive.CreateEntryFromFile(deviceConfigBase.DownLoadFileFullPath, "CONFIG.PMP");
                }
            }
            //Rename archive by adding serial number so that service monitor doesn't get confused

            string tmpModifiedArchiveFileName = Path.GetFileNameWithoutExtension(tmpArchiveFileName) +"-"+ deviceConfigBase.DeviceInfo.SerialNumber + ".zip";
            string modifiedArchiveFileName = tmpModifiedArchiveFileName; 

            // The C goes just before the extension, so ...-134559-123.zip becomes
            // ...-134559-123C.zip.
            if (modifiedArchiveFileName.Contains("_CustomData.xml.settings"))
            {
                modifiedArchiveFileName = tmpModifiedArchiveFileName.Replace(".zip","C.zip");
            }

            string outputTemplatesDirPath = AppConfigReader.Settings["DeviceConfigTemplatesDirPath"];
            using (FileStream zipToOpen = new FileStream(modifiedArchiveFileName, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                    // The inner zip is stored under its own file name. FileTransfer.xml always
                    // refers to the C-less outer name, even when the outer zip itself carries the
                    // C.
                    archive.CreateEntryFromFile(tmpArchiveFileName, tmpArchiveFileName);

                    ZipArchiveEntry fileTransferInZip = archive.CreateEntry("FileTransfer.xml");

                    using (StreamWriter writer = new StreamWriter(fileTransferInZip.Open()))
                    {

                        using (StreamReader sr = new StreamReader(Path.Combine(outputTemplatesDirPath, "PMPFileTransfer.xml")))
                        {
                            String line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                line = line.Replace("{archiveFileName}", tmpModifiedArchiveFileName);
                                writer.WriteLine(line);
                            }
                        }
                    }

                }
            }
            // GenerateFiles reads these properties through dynamic, so renaming either one still
            // compiles but fails at run time when it is accessed.
            return (new { 
                archiveFileName = tmpModifiedArchiveFileName,
                modifiedArchiveFileName = modifiedArchiveFileName
            });
        }
    }

}
