/*
 * Turns one device config XML file into JSON, sends it on, and then decides whether the file
 * leaves the outbox. The XSLT is picked by the file name's prefix, and the second hyphen-separated
 * part of the name is taken as the hardware serial number. That serial is looked up through
 * PartnerConnectSA to get a device id, and the file is then transformed with the device XSLT and
 * the generic JSON XSLT and passed to CumulocityAPIForXSLT.SendData. The file is deleted once it
 * is sent or once transformation fails, and kept when no device id is found or sending reports
 * failure.
 */
using System;
using NorvaTra.BusinessLayer;
using System.IO;
using System.Linq;
using System.Threading;
using NorvaTra.Utilities;
using Topshelf.Logging;
using NorvaTra.FileAgent;

namespace NorvaTra.ConfigXMLHandler
{
    public class ConfigXMLFileProcessor
    {
        private static readonly LogWriter _log = HostLogger.Get<ConfigXMLFileProcessor>();
        /// <summary>
        /// Called on its own pool task for each queued path by ConfigXMLOrchestrator.ProcessJob.
        /// The ToString call and the XSLT lookup run before the try, so a null argument or an
        /// unreadable XSLT folder throws to the caller instead of being logged here.
        /// </summary>
        public static void Process(object fileFullPathObj)
        {
            string fileFullPath = fileFullPathObj.ToString();
            var fileName = Path.GetFileName(fileFullPath);
            _log.Info("Process INSIDE XSLT ConfigXMLReader Process - " + fileName);
            // Matched on the full name, extension included, before the name is trimmed below.
            var xsltFilePath = GetXSLTFile(fileName);
            _log.Info("Process Identified XSL DeviceType file");
            var xsltFilePathForJson = AppConfigReader.Settings["GENERIC_JSON_XSLT_FILEPATH"];
            try
            {
                string hardwareSerialNumber = string.Empty;
                string deviceId = string.Empty;
                const string hyphen = "-";
                // For "RV700-ABC123_config.xml" the name becomes "RV700-ABC123_config", then
                // "RV700-ABC123", and the split yields "ABC123" as the serial; a name with no
                // hyphen leaves the serial empty, and the empty serial is still looked up.
                fileName = Path.GetFileNameWithoutExtension(fileName);
                fileName = fileName?.Replace("_config", "");
                if (fileName != null && fileName.Contains(hyphen))
                {
                    var filePartsArray = fileName.Split(hyphen, StringSplitOptions.RemoveEmptyEntries);
                    if (filePartsArray.Length > 1)
                    {
                        hardwareSerialNumber = filePartsArray[1];
                    }
                }

                _log.Info("Process Obtained the SerialNumber from the Incoming file");
                deviceId= string.Empty;
                // The lookup returns a comma-separated record or null, and only its second field
                // is used as the device id, so a null or single-field record leaves the id empty.
                var deviceOnboardingFile = PartnerConnectSA.SerialNumberExists(hardwareSerialNumber);
                if (deviceOnboardingFile != null)
                {
                    string[] files = deviceOnboardingFile.Split(",");
                    if (files.Length > 1)
                    {
                        deviceId = files[1];
                        _log.Info("Process Obtained the DeviceID from SerialNumber from the DeviceManage.txt");
                    }
                    else _log.InfoFormat("{0} Did not obtain deviceID from DeviceManage cache", nameof(Process));
                }

                // Without a device id the file stays in place, so the next scan of the outbox
                // finds it again.
                if (string.IsNullOrEmpty(deviceId))
                {
                    _log.Info("Process DeviceID not found for " + fileFullPath);
                    return;
                }

                _log.Info("Process Processing STARTED for Device:" + deviceId);
                string transformedData = string.Empty;
                bool IsTransformSucceeded;
                // Transformation errors are caught here rather than by the outer handler, so the
                // failed file can still be deleted below.
                try {
                    transformedData = GatewayAgentXsltTransformation.GenerateJSON(fileFullPath, xsltFilePath, xsltFilePathForJson, deviceId);
                    IsTransformSucceeded = true;
                } catch (Exception ex) {
                     _log.ErrorFormat("{0}, Error: {1}", System.Reflection.MethodBase.GetCurrentMethod()?.Name, ex.Message);
                     IsTransformSucceeded = false;
                }

                if(IsTransformSucceeded){
                    _log.Info("Process Applied XSLT for XML and JSON");
                    var cumulocity = new CumulocityAPIForXSLT();
                    var isSuccess = cumulocity.SendData(deviceId, hardwareSerialNumber, transformedData, fileFullPath);
                    _log.Info("Process Processing COMPLETED for Device:" + deviceId);

                    // A false result from SendData keeps the file for a later scan; it is removed
                    // only after a reported success.
                    if (isSuccess && File.Exists(fileFullPath))
                    {
                        File.Delete(fileFullPath);
                    }
                } else if (File.Exists(fileFullPath)) {
                    File.Delete(fileFullPath);
                }
                Thread.Sleep(10);
            }
            catch (Exception ex)
            {
                _log.Info("Process " + ex.Message + " for " + fileFullPath);
            }
        }

        /// <summary>
        /// Returns the first XSLT file in XSLT_FOLDER_DIR whose name shares the incoming file's
        /// device prefix, compared in upper case. If the name matches none of the listed prefixes,
        /// or no file carries that prefix, the folder path itself comes back unchanged.
        /// </summary>
        private static string GetXSLTFile(string fileName)
        {
            var xsltFileFolder = AppConfigReader.Settings["XSLT_FOLDER_DIR"];
            var xsltDirectoryInfo = new DirectoryInfo(xsltFileFolder);
            if (fileName.ToUpper().StartsWith("BRAUN 6000"))
            {
                // The *.xsl* pattern matches both .xsl and .xslt files; when several share a
                // prefix, the first in GetFiles order wins.
                var file = xsltDirectoryInfo.GetFiles("*.xsl*")
                    .FirstOrDefault(file => file.Name.ToUpper().StartsWith("BRAUN 6000"));
                if (file != null)
                    xsltFileFolder = file.FullName;
            }
            else if (fileName.ToUpper().StartsWith("CP150_FMD"))
            {
                var file = xsltDirectoryInfo.GetFiles("*.xsl*")
                    .FirstOrDefault(file => file.Name.ToUpper().StartsWith("CP150_FMD"));
                if (file != null)
                    xsltFileFolder = file.FullName;

            }
            else if (fileName.ToUpper().StartsWith("CONNEX SPOT MONITOR"))
            {
                var file = xsltDirectoryInfo.GetFiles("*.xsl*")
                    .FirstOrDefault(file => file.Name.ToUpper().StartsWith("CONNEX SPOT MONITOR"));
                if (file != null)
                    xsltFileFolder = file.FullName;
            }
            else if (fileName.ToUpper().StartsWith("PMP"))
            {
                var file = xsltDirectoryInfo.GetFiles("*.xsl*")
                    .FirstOrDefault(file => file.Name.ToUpper().StartsWith("PMP"));
                if (file != null)
                    xsltFileFolder = file.FullName;
            }
            else if (fileName.ToUpper().StartsWith("PROBP 3400"))
            {
                var file = xsltDirectoryInfo.GetFiles("*.xsl*")
                    .FirstOrDefault(file => file.Name.ToUpper().StartsWith("PROBP 3400"));
                if (file != null)
                    xsltFileFolder = file.FullName;
            }
            else if (fileName.ToUpper().StartsWith("RV700"))
            {
                var file = xsltDirectoryInfo.GetFiles("*.xsl*")
                    .FirstOrDefault(file => file.Name.ToUpper().StartsWith("RV700"));
                if (file != null)
                    xsltFileFolder = file.FullName;

            }
            else if (fileName.ToUpper().StartsWith("SPOT 4400"))
            {
                var file = xsltDirectoryInfo.GetFiles("*.xsl*")
                    .FirstOrDefault(file => file.Name.ToUpper().StartsWith("SPOT 4400"));
                if (file != null)
                    xsltFileFolder = file.FullName;
            }
            return xsltFileFolder;
        }

    }
}
