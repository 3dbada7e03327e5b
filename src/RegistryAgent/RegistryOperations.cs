/*
 * Stores the agent's state as values under a current-user registry subkey, whose path comes from
 * the RegistryStoreLocation app setting, and reads that state back. The user id, password and
 * serial number pass through SecurityEncryption.EncryptValue when saved and DecryptValue when
 * read, while the tenant and device fields are stored as plain strings. A restart or upgrade
 * request is recorded as a flag value "1" together with an operation id. Later, the Check methods
 * report that operation as SUCCESSFUL through AgentApiCall and reset both values to "0". The class
 * also reads backend credentials and lists installed software from the machine-wide uninstall key.
 * Every method except the two Check methods catches and logs its exceptions instead of throwing
 * them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using Microsoft.Win32;
using NorvaTra.ApiAgent;
using NorvaTra.JsonEntities;
using NorvaTra.AgentCommon;
using NorvaTra.SecurityAgent;
using Topshelf.Logging;

namespace NorvaTra.RegistryAgent
{
    public class RegistryOperations
    {
        private static readonly string RegistryStoreLocation = ConfigurationManager.AppSettings.Get("RegistryStoreLocation");
        /// <summary>
        /// The restart and upgrade requests each use their own pair of values, a flag and an
        /// operation id, so one request does not overwrite the other.
        /// </summary>
        private static readonly string RegistryKeyAgentRestart = "AgentRestartService";
        private static readonly string RegistryKeyAgentOperationID = "operationID";
        private static readonly string RegistryKeyAgentUpgraded = "AgentUpgrade";
        private static readonly string RegistryKeyAgentUpgradedOperationID = "AgentUpgradeOperationID";
        private static readonly LogWriter _log = HostLogger.Get<RegistryOperations>();
        /// <summary>
        /// Registration counts as done as soon as an AgentUserID value exists. The value is neither
        /// decrypted nor checked for content, and none of the other credential values are looked
        /// at.
        /// </summary>
        public static bool GetAgentRegistrationStatus()
        {

            _log.Info("GetAgentRegistrationStatus... ");
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation);

                if (key != null)
                {

                    if (key.GetValue("AgentUserID") == null)
                    {
                        return false;
                    }
                    else return true;
                }
                else
                {
                    _log.Info("GatewayAgent key not found... ");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name} Error:{ex.Message}");
                return false;
            }


        }

        /// <summary>
        /// The three values are encrypted before the try block, so an exception thrown by
        /// EncryptValue reaches the caller instead of being logged here.
        /// </summary>
        public static void SaveAgentCredentialsToRegistry(BootStrapJson bootStrapCredentials, AgentGatewayCredentials agentCumulocityCredentials)
        {

            string encryptedPassword, encryptedUserID, encryptedSerial;
            encryptedPassword = SecurityEncryption.EncryptValue(agentCumulocityCredentials.password);
            encryptedUserID = SecurityEncryption.EncryptValue(agentCumulocityCredentials.user_id);
            encryptedSerial = SecurityEncryption.EncryptValue(bootStrapCredentials.SerialNumber);
            _log.Info("encrypting device credentials!");


            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation, true);
                if (key == null)
                {
                    // The subkey is created writable when it is missing, and both branches then
                    // write the same six values.
                    key = Registry.CurrentUser.CreateSubKey(RegistryStoreLocation, true);
                    key.SetValue("AgentUserID", encryptedUserID);
                    key.SetValue("AgentCred", encryptedPassword);
                    key.SetValue("DeviceSerialNumber", encryptedSerial);
                    // Tenant and device fields are written as given. A null value makes SetValue
                    // throw ArgumentNullException, which the catch below logs, and any values
                    // written before that point stay in the registry.
                    key.SetValue("TenantID", agentCumulocityCredentials.tenant_id);
                    key.SetValue("Tenant_Url", agentCumulocityCredentials.tenant_url);
                    key.SetValue("DeviceID", agentCumulocityCredentials.DeviceID);
                    _log.Info("device credentials saved to registry!");
                    key.Close();
                }
                else
                {
                    key.SetValue("AgentUserID", encryptedUserID);
                    key.SetValue("AgentCred", encryptedPassword);
                    key.SetValue("DeviceSerialNumber", encryptedSerial);
                    key.SetValue("TenantID", agentCumulocityCredentials.tenant_id);
                    key.SetValue("Tenant_Url", agentCumulocityCredentials.tenant_url);
                    key.SetValue("DeviceID", agentCumulocityCredentials.DeviceID);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name} Error Code:{ex.Message}");
            }
        }

        /// <summary>
        /// Returns null both when the subkey is missing and when anything fails. If any of the six
        /// values is absent, GetValue returns null and ToString throws, so the whole read returns
        /// null.
        /// </summary>
        public static AgentGatewayCredentials ReadAgentRegistryCredentials()
        {

            _log.Info("Checking  Agent  Registration Status... ");
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation);

                if (key != null)
                {
                    _log.Info("Reading Device Credential... ");
                    AgentGatewayCredentials AgentCredentials = new AgentGatewayCredentials();

                    // A value that was not produced by EncryptValue fails in DecryptValue, either
                    // while decoding Base64 or while decrypting, and that failure also ends in a
                    // null return.
                    AgentCredentials.SerialNumber = SecurityEncryption.DecryptValue(key.GetValue("DeviceSerialNumber").ToString());
                    AgentCredentials.tenant_id = key.GetValue("TenantID").ToString();
                    AgentCredentials.tenant_url = key.GetValue("Tenant_Url").ToString();
                    AgentCredentials.DeviceID = key.GetValue("DeviceID").ToString();
                    AgentCredentials.user_id = SecurityEncryption.DecryptValue(key.GetValue("AgentUserID").ToString());
                    AgentCredentials.password = SecurityEncryption.DecryptValue(key.GetValue("AgentCred").ToString());
                    key.Close();
                    _log.Info("Device Credential read.. ");
                    return AgentCredentials;
                }
                else
                {
                    _log.Info("Device Credential not found..." + RegistryStoreLocation);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:  Error: {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Reports a restart that was requested before the service came back up. A stored flag of
        /// "1" means an id is waiting to be reported as SUCCESSFUL. Resetting both values to "0"
        /// afterwards means a later call reports nothing. Parse errors are not caught here, and
        /// neither is a missing operation id, which throws NullReferenceException.
        /// </summary>
        public static void CheckIfRestartOperationInitiated(AgentGatewayCredentials agentCredentials)
        {
            _log.Info("Checking restart flag...");
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation, true);
            if (key != null)
            {
                // When the flag is absent it defaults to "9", so it parses to 9 and the method
                // does nothing.
                string restartstate = key.GetValue(RegistryKeyAgentRestart, "9").ToString();
                int instate = int.Parse(restartstate);
                if (instate == 1)
                {

                    object operationId = key.GetValue(RegistryKeyAgentOperationID);
                    AgentApiCall.ApiPutGatewayAgentUpdateRestartOperationStatusAsync(AgentUtil.RestartOperations.SUCCESSFUL.ToString(), operationId.ToString(), agentCredentials);
                    key.SetValue(RegistryKeyAgentRestart, "0");
                    key.SetValue(RegistryKeyAgentOperationID, "0");
                }

            }
        }

        /// <summary>
        /// Works the same way as CheckIfRestartOperationInitiated, but uses the upgrade flag and
        /// upgrade operation id, and reports them through the same restart-status call.
        /// </summary>
        internal static void CheckIfSoftwareAgentUpgraded(AgentGatewayCredentials agentCredentials)
        {
            _log.Info("Check If Software Agent Upgraded...");
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation, true);
            if (key != null)
            {
                string restartstate = key.GetValue(RegistryKeyAgentUpgraded, "9").ToString();
                int instate = int.Parse(restartstate);
                if (instate == 1)
                {

                    object operationId = key.GetValue(RegistryKeyAgentUpgradedOperationID);
                    AgentApiCall.ApiPutGatewayAgentUpdateRestartOperationStatusAsync(AgentUtil.RestartOperations.SUCCESSFUL.ToString(), operationId.ToString(), agentCredentials);
                    key.SetValue(RegistryKeyAgentUpgraded, "0");
                    key.SetValue(RegistryKeyAgentUpgradedOperationID, "0");
                }

            }
        }

        /// <summary>
        /// Acts only when the subkey already exists, for example after
        /// SaveAgentCredentialsToRegistry has created it; otherwise the method only logs. Both
        /// branches store a flag of "1" and the given id.
        /// </summary>
        internal static void SaveSoftwareUpgradeFlagtoRegistry(string operationid)
        {
            _log.Info("Saving SaveSoftwareUpgradeFlagtoRegistry to registry...");
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation, true);

                if (key != null)
                {
                    if (key.GetValue(RegistryKeyAgentUpgraded, null) == null)
                    {
                        _log.Info("AgentUpgrade flag not found... creating AgentUpgrade...");
                        key.Close();
                        // The read-only handle is closed and CreateSubKey is called, which opens
                        // the existing subkey writable, before the first writes of this flag.
                        key = Registry.CurrentUser.CreateSubKey(RegistryStoreLocation);
                        key.SetValue(RegistryKeyAgentUpgraded, "1");
                        key.SetValue(RegistryKeyAgentUpgradedOperationID, operationid);
                        _log.Info("Restart set to 1 for AgentUpgradeOperationID" + operationid);
                    }
                    else
                    {
                        _log.Info("AgentUpgrade flag  found... updating AgentUpgrade...");
                        key.SetValue(RegistryKeyAgentUpgraded, "1");
                        key.SetValue(RegistryKeyAgentUpgradedOperationID, operationid);
                        _log.Info("Restart set to 1 for AgentUpgradeOperationID" + operationid);
                    }
                    key.Close();
                }
                else
                {
                    _log.Info("Main Registry entry not found! ");
                }

            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:  Error: {ex.Message}");


            }
        }
        /// <summary>
        /// Only the first entry of operations.operations supplies the id. An empty list throws
        /// ArgumentOutOfRangeException, which the catch logs, and nothing is written in that case.
        /// </summary>
        public static void SaveRestartFlagtoRegistry(AgentRestartOperation operations)
        {
            _log.Info("Saving restart flag and id to registry...");
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation, true);
                if (key != null)
                {
                    if (key.GetValue(RegistryKeyAgentRestart, null) == null)
                    {
                        _log.Info("Restart flag not found... creating flag...");
                        key.Close();
                        key = Registry.CurrentUser.CreateSubKey(RegistryStoreLocation);
                        key.SetValue(RegistryKeyAgentRestart, "1");
                        key.SetValue(RegistryKeyAgentOperationID, operations.operations[0].id);
                        _log.Info("Restart set to 1 for Operation id" + operations.operations[0].id);
                    }
                    else
                    {
                        _log.Info("Restart flag  found... updating flag...");
                        key.SetValue(RegistryKeyAgentRestart, "1");
                        key.SetValue(RegistryKeyAgentOperationID, operations.operations[0].id);
                        _log.Info("Restart set to 1 for Operation id" + operations.operations[0].id);
                    }
                    key.Close();
                }
                else
                {
                    _log.Info("Main Registry entry not found! ");
                }

            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:  Error: {ex.Message}");


            }
        }

        /// <summary>
        /// Behaves the same as the overload that takes AgentRestartOperation, but takes its id
        /// directly from a single Operation.
        /// </summary>
        internal static void SaveRestartFlagtoRegistry(Operation operation)
        {
            _log.Info("Saving restart flag and id to registry...");
            try
            {
                RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation, true);
                if (key != null)
                {
                    if (key.GetValue(RegistryKeyAgentRestart, null) == null)
                    {
                        _log.Info("Restart flag not found... creating flag...");
                        key.Close();
                        key = Registry.CurrentUser.CreateSubKey(RegistryStoreLocation);
                        key.SetValue(RegistryKeyAgentRestart, "1");
                        key.SetValue(RegistryKeyAgentOperationID, operation.id);
                        _log.Info("Restart set to 1 for Operation id" + operation.id);
                    }
                    else
                    {
                        _log.Info("Restart flag  found... updating flag...");
                        key.SetValue(RegistryKeyAgentRestart, "1");
                        key.SetValue(RegistryKeyAgentOperationID, operation.id);
                        _log.Info("Restart set to 1 for Operation id" + operation.id);
                    }
                    key.Close();
                }
                else
                {
                    _log.Info("Main Registry entry not found! ");
                }

            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:  Error: {ex.Message}");


            }
        }
        /// <summary>
        /// Callers can get three different results: the decrypted text, an empty string when the
        /// subkey is missing, or null when the value is absent or decryption fails.
        /// </summary>
        internal static string RetrieveBackendPassword()
        {



            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation);

                if (key != null)
                {


                    return SecurityEncryption.DecryptValue(key.GetValue("AgentbkendCred").ToString());

                }
                else
                {
                    _log.Debug("Password backend not found..." + RegistryStoreLocation);
                    return "";
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:  Error: {ex.Message}");
                return null;
            }




        }
        /// <summary>
        /// Follows the same three-way result as RetrieveBackendPassword, for the AgentbkendUserID
        /// value.
        /// </summary>
        internal static string RetrieveBackendUserID()
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation);

                if (key != null)
                {


                    return SecurityEncryption.DecryptValue(key.GetValue("AgentbkendUserID").ToString());

                }
                else
                {
                    _log.Debug("Password backend not found..." + RegistryStoreLocation);
                    return "";
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:  Error: {ex.Message}");
                return null;
            }





        }
        /// <summary>
        /// DisplayName, DisplayVersion and InstallLocation of each entry of the uninstall registry
        /// that has a DisplayName.
        /// </summary>
        internal static List<string[]> ReadInstalledSoftware()
        {
            var installed = new List<string[]>();
            try
            {
                // The hive is LocalMachine, and on 64-bit Windows a 32-bit process is redirected
                // to the 32-bit view of this key.
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    // A missing uninstall key produces an empty loop rather than an exception. If
                    // an exception occurs midway, the caller gets the entries collected up to that
                    // point.
                    foreach (string name in uninstall?.GetSubKeyNames() ?? new string[0])
                    {
                        using (RegistryKey entry = uninstall.OpenSubKey(name))
                        {
                            if (entry?.GetValue("DisplayName") != null)
                            {
                                // Each array holds name, version and install location in that
                                // order, and a missing version or location becomes "".
                                installed.Add(new[] { entry.GetValue("DisplayName").ToString(), entry.GetValue("DisplayVersion", "").ToString(), entry.GetValue("InstallLocation", "").ToString() });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:  Error: {ex.Message}");
            }
            return installed;
        }
        /// <summary>
        /// The backend credentials are stored exactly as given, while the Retrieve methods decrypt
        /// them, so a value read back must already be in the form DecryptValue accepts.
        /// </summary>
        internal static void SaveAgentBackendCredentialsToRegistry(BootStrapJson bootStrapCredentials)
        {

            try
            {
               
                RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryStoreLocation, true);
                if (key == null)
                {
                    // For a newly created subkey, both values are written unconditionally, and a
                    // null field makes SetValue throw, which the catch logs.
                    key = Registry.CurrentUser.CreateSubKey(RegistryStoreLocation, true);
                    key.SetValue("AgentbkendUserID", bootStrapCredentials.userid);
                    key.SetValue("AgentbkendCred", bootStrapCredentials.password);

                }
                else
                {
                     // For an existing subkey, a null or empty field leaves the stored value
                     // unchanged instead of clearing it.
                     if (!string.IsNullOrEmpty(bootStrapCredentials.userid))
                        key.SetValue("AgentbkendUserID", bootStrapCredentials.userid);
                    if (!string.IsNullOrEmpty(bootStrapCredentials.password))
                        key.SetValue("AgentbkendCred", bootStrapCredentials.password);               
                }
                key.Close();
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name} Error Code:{ex.Message}");
            }


        }
    }
}
