/*
 * Turns a pending configuration operation into a settings XML file in the inbox folder named by
 * the bootstrap file, and reports the operation's status back. Process validates the operation,
 * checks through PartnerConnectSA that the device's qualified name contains "_SM,", marks the
 * operation EXECUTING, fills a copy of the SMConfig.xml template from the operation's name=value
 * lines, saves it under a timestamped name, and marks it SUCCESSFUL. A file is written only after
 * the EXECUTING status has been accepted, and the executing flag lets the catch block report
 * FAILED only for operations this call moved to EXECUTING.
 */
using Newtonsoft.Json;
using NorvaTra.DataContracts;
using NorvaTra.DataContracts.CumulocityAPIContracts;
using NorvaTra.JsonEntities;
using NorvaTra.Utilities;
using System;
using System.Linq;
using Topshelf.Logging;

namespace NorvaTra.DeviceConfigurationHandler
{
    public class PendingSMConfigOperationProcessor
    {
        static readonly LogWriter _log = HostLogger.Get<PendingSMConfigOperationProcessor>();
        /// <summary>
        /// Takes object and casts it to SMConfigOperation; a null argument returns at once, and an
        /// argument of another type throws at the cast, which lies outside the try block. Each
        /// early return before the EXECUTING step leaves the operation's status unchanged.
        /// </summary>
        public static void Process(Object operationObj)
        {
            if (operationObj == null)
            {
                return;

            }

            var operation = (NorvaTra.DataContracts.CumulocityAPIContracts.SMConfigOperation)(operationObj);

            // The first external ID must contain an underscore because the device type is taken as
            // its text before the first underscore; for example "CSM_123" gives "CSM".
            if (operation == null || operation.deviceExternalIDs == null || operation.deviceExternalIDs.externalIds == null || operation.deviceExternalIDs.externalIds.Count <= 0 || String.IsNullOrEmpty(operation.deviceExternalIDs.externalIds[0].externalId) || !operation.deviceExternalIDs.externalIds[0].externalId.Contains("_"))
            {
                _log.Debug("Process Error:Unable to get deviceType for Operation:" + operation.id + " Device:" + operation.deviceId + " " + operation.deviceName + ", returning method");
                return;
            }

            // Without config text there are no name=value lines to apply, so the method returns
            // before any file is written.
            if (operation.c8y_Configuration == null || String.IsNullOrEmpty(operation.c8y_Configuration.config))
            {
                _log.Debug("Process Error:Unable to get config for Operation:" + operation.id + " Device:" + operation.deviceId + " " + operation.deviceName + ", returning method");
                return;

            }

            if (operation.deviceExternalIDs == null || operation.deviceExternalIDs.externalIds == null || operation.deviceExternalIDs.externalIds.Count <= 0 || String.IsNullOrEmpty(operation.deviceExternalIDs.externalIds[0].externalId))
            {
                _log.Debug("Process Error:Empty/NULL/No Entries set for deviceExternalIDs for Operation:" + operation.id + " Device:" + operation.deviceId + " " + operation.deviceName + ", returning method");

                return;
            }

            // Set only once EXECUTING has been accepted, so a failure before that point is logged
            // but not reported as FAILED.
            bool executing = false;
            try
            {

                // The lookup result is used as a string; if it is null, Contains throws and the
                // catch block logs it without changing the status.
                var deviceQualifiedName = PartnerConnectSA.DeviceIdExists(operation.deviceId);
                var deviceType = operation.deviceExternalIDs.externalIds[0].externalId.Split('_', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

                if (!deviceQualifiedName.Contains("_SM,"))
                {
                    _log.Debug("Process Debug: Operation:" + operation.id + " does not belong to Service Monitor Device:" + operation.deviceId + " " + operation.deviceName + ", returning method");
                    return;
                }

                var id = operation.id;

                // If the EXECUTING update is refused, the method stops before reading the
                // template, so no file is produced.
                if (!NorvaTra.BusinessLayer.CumulocityAPI.DeviceOperations.SetDeviceOperationExecutingStatus(PartnerConnectSA.AgentCredentials, id))
                {
                    _log.Debug("ProcessEXECUTING Status NOT set for Operation:" + id + " Device:" + operation.deviceId + " " + operation.deviceName + ", returning method");

                    return;
                }

                _log.Debug("ProcessEXECUTING Status  set for Operation:" + id + " Device:" + operation.deviceId + " " + operation.deviceName);
                executing = true;

                // Both parts come from one UTC reading so the name is consistent. The time part is
                // hours to microseconds, so 12:34:56.123456 gives "123456123456".
                var now = DateTime.UtcNow;
                var strDate = now.ToString("yyyyMMdd", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
                var strTime = now.ToString("HHmmssffffff", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));

                var deviceConfigTemplatesDirPath = AppConfigReader.Settings["DeviceConfigTemplatesDirPath"];

                // Lines are split on '\n' only; a trailing '\r' from CRLF text is removed by the
                // later Trim calls.
                var configLines = operation.c8y_Configuration.config.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                if (configLines == null)
                {

                    _log.Error("Process No Entries found in c8y_Configuration.config for Operation:" + operation.id + " Device:" + operation.deviceId + " " + operation.deviceName);
                    return;
                }

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

                // The template is loaded fresh on every call and only the in-memory copy is
                // changed, so the file on disk stays as it is.
                doc.Load(System.IO.Path.Combine(deviceConfigTemplatesDirPath, "SMConfig.xml"));
                _log.Debug("Process Read SMConfig.xml for Operation:" + operation.id + " Device:" + operation.deviceId + " " + operation.deviceName);


                // Only direct children of the root are visited; deeper elements are never matched,
                // and children with no matching line keep the template's text.
                foreach (System.Xml.XmlNode childNode in doc.DocumentElement.ChildNodes)
                {
                    // The first line whose name, the text before its first "=", is the element
                    // name wins.
                    string fetchValue = configLines.FirstOrDefault(c => c.Split('=')[0].Trim() == childNode.Name);

                    if (fetchValue != null)
                    {
                        // The value is the text after the first "=", trimmed. For example,
                        // "Volume = 5" becomes "5" for element Volume.
                        fetchValue = string.Join("=", fetchValue.Split('=').Skip(1));

                        fetchValue = fetchValue.Trim();
                        // Setting InnerText replaces all of the element's children with one text
                        // node, so child elements the template has under a matched element are
                        // dropped.
                        childNode.InnerText = fetchValue;
                    }
                }

                _log.Debug("Process Updated XML with Entries found in c8y_Configuration.config for Operation:" + operation.id + " Device:" + operation.deviceId + " " + operation.deviceName);

                var bootStrapEntities = PartnerConnectSA.ReadBootStrapFile();

                // Gives a name like "<inbox>/20xxMMdd-123456123456_settings.xml". Two requests in
                // the same microsecond would map to the same file.
                var fileName = System.IO.Path.Combine(bootStrapEntities.serviceMonitorInboxPath, strDate + "-" + strTime + "_settings.xml");

                // XmlDocument.Save overwrites an existing file of the same name, so a colliding
                // timestamp replaces the earlier settings file.
                doc.Save(fileName);
                _log.Info("Process File Generated @ " + fileName + " for Operation:" + operation.id + " Device:" + operation.deviceId + " " + operation.deviceName);


                // If this update is refused, the saved file stays in the inbox and, since no
                // exception is thrown, no FAILED status is sent.
                if (!NorvaTra.BusinessLayer.CumulocityAPI.DeviceOperations.SetDeviceOperationSuccessfulStatus(PartnerConnectSA.AgentCredentials, id))
                {
                    _log.Debug("Process SUCCESSFUL Status NOT set for Operation:" + id + " Device:" + operation.deviceId + " " + operation.deviceName + ", returning method");

                    return;
                }

                _log.Debug("Process SUCCESSFUL Status  set for Operation:" + id + " Device:" + operation.deviceId + " " + operation.deviceName + ", returning method");


            }
            catch (Exception ex)
            {

                // Exceptions are logged and not rethrown; an exception thrown by the FAILED update
                // itself is not caught here.
                _log.Error("Process" + ex.Message + " Operation:" + operation.id + " Device:" + operation.deviceId + " " + operation.deviceName);
                // An operation already EXECUTING is no longer fetched as pending, so it is failed.
                if (executing)
                    NorvaTra.ApiAgent.AgentApiCall.ApiPutGatewayAgentUpdateRestartOperationStatus(NorvaTra.AgentCommon.AgentUtil.RestartOperations.FAILED.ToString(), operation.id, PartnerConnectSA.AgentCredentials);

            }
        }

    }
}
