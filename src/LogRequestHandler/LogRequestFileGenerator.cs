/*
 * Writes a log-request file for one device into the given folder. It needs a device id and a
 * serial number, takes its text from the LogRequestContent setting and picks the file name and
 * device-type token from the device type. It then fills in the current UTC time and overwrites any
 * file of the same name.
 */
using NorvaTra.DataContracts;
using NorvaTra.Utilities;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Topshelf.Logging;

namespace NorvaTra.LogRequestHandler
{
    public class LogRequestFileGenerator
    {
        private static readonly LogWriter _log = HostLogger.Get<LogRequestFileGenerator>();
        public static void GenerateLogRequestXmlFile(DeviceCacheInfo deviceInfo, string dirPath)
        {
            if (deviceInfo == null )
            {
                _log.Debug("GenerateLogRequestXmlFile deviceInfo is null, returning method");
                return;
            }

            if (string.IsNullOrEmpty(deviceInfo.DeviceID))
            {
                _log.Debug("GenerateLogRequestXmlFile deviceID is null, returning method");
                return;
            }

            if (string.IsNullOrEmpty(deviceInfo.SerialNumber))
            {
                _log.Debug("GenerateLogRequestXmlFile SerialNum is null, returning method");
                return;
            }

            string logRequestContent = AppConfigReader.Settings["LogRequestContent"];
            
            // The default name, e.g. "4711-A100_logrequest.xml", is kept when no case matches, and
            // then the {deviceType} token stays in the text.
            string xmlPath = Path.Combine(dirPath, deviceInfo.DeviceID + "-" + deviceInfo.SerialNumber + "_logrequest.xml");

            // Matched upper-cased, so "pmp" from PendingOperationProcessor selects the PMP case.
            switch (deviceInfo.DeviceType.ToUpper())
            {
                case "CONNEX SPOT MONITOR":
                    logRequestContent = logRequestContent.Replace("{deviceType}", "CSM");
                    xmlPath = Path.Combine(dirPath, "Connex Spot Monitor-" + deviceInfo.SerialNumber + "_logrequest.xml");
                    break;
                case "PMP":
                    logRequestContent = logRequestContent.Replace("{deviceType}", "PMP");
                    xmlPath = Path.Combine(dirPath, "PMP-" + deviceInfo.SerialNumber + "_logrequest.xml");
                    break;
                case "RV700":
                    // This case swaps in its own template, so no {deviceType} token is replaced,
                    // though {datetime} still is.
                    logRequestContent = AppConfigReader.Settings["RV700LogRequestContent"];
                    xmlPath = Path.Combine(dirPath, "RV700-" + deviceInfo.SerialNumber + "_logrequest.xml");
                    break;
            }

            // The en-US culture fixes the '/' separator and the AM/PM designator on any machine;
            // 14:05:09 UTC prints as "02:05:09 PM" after the date.
            string strDateTime = DateTime.UtcNow.ToString("dd/MM/yyyy hh:mm:ss tt", CultureInfo.CreateSpecificCulture("en-US"));

            logRequestContent = logRequestContent.Replace("{datetime}", strDateTime);
            File.WriteAllText(xmlPath, logRequestContent);
        }
    }
}
