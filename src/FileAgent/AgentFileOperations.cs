/*
 * Reads and rewrites the bootstrap configuration files and lists files in folders. The XML reader
 * and both JSON readers log and return null when the file is missing or any read or parse step
 * throws, so callers must check for null. The two JSON readers differ in where the credentials
 * come from. One takes them from the registry; the other takes the file's own values, decrypting
 * them unless the first start is being handled. The rewriting methods read the JSON, change it and
 * write it back to the same path, and the scanning methods list files that match a filter, some of
 * them reducing file names to device names.
 */
using Newtonsoft.Json;
using NorvaTra.DataContracts;
using NorvaTra.DeviceConfigurationHandler;
using NorvaTra.JsonEntities;
using NorvaTra.RegistryAgent;
using NorvaTra.SecurityAgent;
using NorvaTra.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Topshelf.Logging;

namespace NorvaTra.FileAgent
{
    class AgentFileOperations
    {
        private static readonly LogWriter _log = HostLogger.Get<AgentFileOperations>();

        /// <summary>
        /// Read the Boot Strap File
        /// </summary>
        /// <returns></returns>
        public static XMLEntities.BootStrapXml ReadBootstrapfileXml(string fullPath)
        {
            // Any exception, such as a missing file or malformed XML, lands in the catch below and
            // gives null.
            try
            {
                //Data read from the XML input
                var objBootStrap = new XMLEntities.BootStrapXml();

                //Read data from xml
                using XmlReader reader = XmlReader.Create(fullPath);
                // Walks every node of the document. Each start element whose name matches a case
                // below, with exact case, has its text content read into the matching property.
                while (reader.Read())
                {
                    // IsStartElement skips to the next content node and checks for an element
                    // start, so only element names reach the switch.
                    if (reader.IsStartElement())
                    {
                        // Unlisted names are skipped. A repeated element overwrites the earlier
                        // value, and a missing one leaves its property at its default.
                        switch (reader.Name)
                        {
                            case "agentResponseInterval":
                                objBootStrap.agentResponseInterval = reader.ReadString();
                                _log.Info(" ModelName is : " + objBootStrap.agentResponseInterval);
                                break;
                            case "SerialNumber":
                                objBootStrap.SerialNumber = reader.ReadString();
                                _log.Info("xmlDeviceSerialNumber is : " + objBootStrap.SerialNumber);
                                break;
                            case "enterprise":
                                objBootStrap.enterprise = reader.ReadString();
                                _log.Info("xmlDeviceSerialNumber is : " + objBootStrap.enterprise);
                                break;
                            case "Customer":
                                objBootStrap.Customer = reader.ReadString();
                                _log.Info(" ModelName is : " + objBootStrap.Customer);
                                break;
                            case "facility":
                                objBootStrap.facility = reader.ReadString();
                                _log.Info("facility is : " + objBootStrap.facility);
                                break;
                            case "Line1":
                                objBootStrap.Line1 = reader.ReadString();
                                _log.Info("Line1 is : " + objBootStrap.Line1);
                                break;
                            case "Line2":
                                objBootStrap.Line2 = reader.ReadString();
                                _log.Info("Line2 is : " + objBootStrap.Line2);
                                break;
                            case "City":
                                objBootStrap.City = reader.ReadString();
                                _log.Info("City is : " + objBootStrap.City);
                                break;
                            case "State":
                                objBootStrap.State = reader.ReadString();
                                _log.Info("State is : " + objBootStrap.State);
                                break;
                            case "Zip":
                                objBootStrap.Zip = reader.ReadString();
                                _log.Info("Zip is : " + objBootStrap.Zip);
                                break;
                            case "Country":
                                objBootStrap.Country = reader.ReadString();
                                _log.Info("Zip is : " + objBootStrap.Country);
                                break;
                            case "Region":
                                objBootStrap.Region = reader.ReadString();
                                _log.Info("Region is : " + objBootStrap.Region);
                                break;
                            case "provisioningFile":
                                objBootStrap.provisioningFile = reader.ReadString();
                                _log.Info("Region is : " + objBootStrap.provisioningFile);
                                break;
                            case "serviceMonitorInboxPath":
                                objBootStrap.serviceMonitorInboxPath = reader.ReadString();
                                _log.Info("serviceMonitorInboxPath is : " + objBootStrap.serviceMonitorInboxPath);
                                break;
                            case "serviceMonitorOuboxPath":
                                objBootStrap.serviceMonitorOuboxPath = reader.ReadString();
                                _log.Info("serviceMonitorOuboxPath is : " + objBootStrap.serviceMonitorOuboxPath);
                                break;
                            case "serviceToolInboxPath":
                                objBootStrap.serviceToolInboxPath = reader.ReadString();
                                _log.Info("serviceToolInboxPath is : " + objBootStrap.serviceToolInboxPath);
                                break;
                            case "serviceToolOutboxPath":
                                objBootStrap.serviceToolOutboxPath = reader.ReadString();
                                _log.Info("serviceToolOutboxPath is : " + objBootStrap.serviceToolOutboxPath);
                                break;
                            case "tenantid":
                                objBootStrap.tenantid = reader.ReadString();
                                _log.Info("tenantid is : " + objBootStrap.tenantid);
                                break;
                            case "url":
                                objBootStrap.url = reader.ReadString();
                                _log.Info("url is : " + objBootStrap.url);
                                break;
                            case "userid":
                                objBootStrap.userid = reader.ReadString();
                                _log.Info("userid is : " + objBootStrap.userid);
                                break;
                            case "password":
                                objBootStrap.password = reader.ReadString();
                                // Only the fact of reading is logged here, not the password value.
                                _log.Info("password is read");
                                break;
                            default:
                                break;
                        }
                    }
                }
                // The using declaration also disposes the reader when reading throws.
                reader.Close();
                reader.Dispose();
                _log.Error(MethodBase.GetCurrentMethod().Name + " Bootstrap file read");
                return objBootStrap;
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deserializes the whole file in one read; unlike the overload below, it never uses the
        /// credentials stored in the file.
        /// </summary>
        public static JsonEntities.BootStrapJson ReadBootstrapJson(string fullPath)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    using (StreamReader file = new StreamReader(fullPath))
                    {
                        // A file holding only null deserializes to null, so the next line throws
                        // and the catch returns null.
                        var result = JsonConvert.DeserializeObject<JsonEntities.BootStrapJson>(file.ReadToEnd());
                        // The registry supplies both credentials, overwriting whatever the file
                        // holds.
                        result.userid = RegistryOperations.RetrieveBackendUserID();
                        result.password = RegistryOperations.RetrieveBackendPassword();                        
                        file.Close();
                        return result;
                    }
                }
                else
                {
                    // A missing file is logged as an error and reported as null, the same as a
                    // read failure.
                    _log.Error(MethodBase.GetCurrentMethod().Name + ":  failure! BootStrapJson File not found!");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// With initialStart true, the credentials are returned exactly as stored in the file.
        /// Otherwise both are decrypted first, and an exception from decryption lands in the catch
        /// and gives null.
        /// </summary>
        public static JsonEntities.BootStrapJson ReadBootstrapJson(string fullPath, bool initialStart)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    using var file = new StreamReader(fullPath);
                    var result = JsonConvert.DeserializeObject<JsonEntities.BootStrapJson>(file.ReadToEnd());
                    if (!initialStart)
                    {
                        result.userid = SecurityEncryption.DecryptValue(result.userid);
                        result.password = SecurityEncryption.DecryptValue(result.password);
                    }

                    file.Close();
                    return result;
                }
                else
                {
                    _log.Error(MethodBase.GetCurrentMethod().Name + ":  failure! BootStrapJson File not found!");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ex.Message);
                return null;
            }
        }

        

        /// <summary>
        /// Append path to boot strap file.
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        public static JsonEntities.BootStrapJson AppendPathToBootstrapJson(string fullPath, string pathname, string applicationname)
        {
            // Reads the file, sets one upload path and writes the whole object back. An exception
            // before the final move leaves the original file unchanged and gives null.
            try
            {
                if (File.Exists(fullPath))
                {
                    // Declared outside the read block so the reader is closed before the same path
                    // is written.
                    BootStrapJson result;
                    using (StreamReader file = new StreamReader(fullPath))
                    {
                        result = JsonConvert.DeserializeObject<BootStrapJson>(file.ReadToEnd());
                        // The upload path field is chosen by the exact application name. Any other
                        // name changes nothing, yet the file is still serialized and written back.
                        switch (applicationname)
                        {
                            case "Mirorio Cardio":
                                result.cardioUploadPath = pathname;
                                break;
                            case "Mirorio Vital":
                                result.vitalUploadPath = pathname;
                                break;
                        }
                        file.Close();
                    }
                    // Written beside the file and then moved over it, so a reader on another timer
                    // sees the whole old file or the whole new one, never an empty one.
                    using (StreamWriter file = File.CreateText(fullPath + ".tmp"))
                    {
                        file.Write(JsonConvert.SerializeObject(result));
                        file.Close();
                    }
                    // Overwrite is on, so the move replaces the original file; the returned object
                    // is the one just written.
                    File.Move(fullPath + ".tmp", fullPath, true);
                    _log.InfoFormat(MethodBase.GetCurrentMethod().Name + ":  BootStrapJson File Read...");
                    return result;
                }
                else
                {
                    _log.Error(MethodBase.GetCurrentMethod().Name + ":  failure! BootStrapJson File not found!");
                    return null;
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns the full paths of matching files, oldest last-write time first, or an empty list
        /// when the folder does not exist.
        /// </summary>
        public static List<string> ScanForFilesFIFO(string path, string fileFilter)
        {
            var directory = new DirectoryInfo(path);

            if (!directory.Exists)
                return new List<string>();

            // OrderBy is stable, so files with equal times keep the order that GetFiles returned.
            return directory.GetFiles(fileFilter)
                            .OrderBy(i => i.LastWriteTime)
                            .Select(x => x.FullName)
                            .ToList();


        }
        /// <summary>
        /// Look for new devices.
        /// </summary>
        /// <returns></returns>
        public static List<string> ScanOutBoxFolderForNewDevices(string path, string fileFilter, string fileType)
        {
            var listOfFiles = new List<string>();
            // A missing folder gives an empty list, not an exception.
            if (!Directory.Exists(path))
            {
                return listOfFiles;
            }
            foreach (var file in Directory.GetFiles(path, fileFilter))
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                // The extension is stripped twice, so the dash test sees the name without its last
                // two extensions. For example, "PMP-123.cfg.xml" is tested as "PMP-123", which
                // splits into two parts and is kept, while "PMP.xml" has no dash and is skipped.
                if (Path.GetFileNameWithoutExtension(fileNameWithoutExtension).Split('-').ToList().Count() > 1)
                {
                    // "Token" adds the name with its last extension and "_token" removed, so
                    // "PMP-123_token.xml" gives "PMP-123". "Config" adds the full path, and any
                    // other fileType adds nothing.
                    if (fileType == "Token")
                    {
                        fileNameWithoutExtension = fileNameWithoutExtension.Replace("_token", "");
                        listOfFiles.Add(fileNameWithoutExtension);
                    }else if (fileType == "Config")
                    {
                        listOfFiles.Add(file);
                    }                    
                }
            }

            return listOfFiles;
        }

        /// <summary>
        /// Look for new devices.
        /// </summary>
        /// <returns></returns>
        public static List<string> ScanOutBoxFolderForNewDevices(string path, string fileFilter)
        {
            var listOfFiles = new List<string>();
            if (!Directory.Exists(path))
            {
                return listOfFiles;
            }
            foreach (var file in Directory.GetFiles(path, fileFilter))
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                // Same dash test as the overload above, always returning names in the Token form.
                if (Path.GetFileNameWithoutExtension(fileNameWithoutExtension).Split('-').ToList().Count() > 1)
                {
                    fileNameWithoutExtension = fileNameWithoutExtension.Replace("_token", "");
                    listOfFiles.Add(fileNameWithoutExtension);
                }
            }

            return listOfFiles;
        }
        /// <summary>
        /// Scan folder for audit files to be updated to the cloud
        /// </summary>
        /// <returns></returns>
        public static List<string> ScanFolder(string path, string fileFilter)
        {
            // Unlike the scans above, a missing folder throws here instead of giving an empty
            // list, and the files keep the order that Directory.GetFiles returns.
            string[] files = Directory.GetFiles(path, fileFilter);
            List<string> fileQueue = new List<string>();
            foreach (var file in files)
            {
                fileQueue.Add(file);
            }
            return fileQueue;
        }

        /// <summary>
        /// Method used to delete Registry crendential from the bootstrap.json.
        /// </summary>
        /// <param name="bootStrapCredentials"></param>
        /// <param name="fullPath"></param>
        internal static void DeleteBackendCredentialFromBootstrap(BootStrapJson bootStrapCredentials, string fullPath)
        {
            try
            {
                if (File.Exists(fullPath))
                {
                    // Held outside the read block so the reader is closed before the same file is
                    // reopened for writing.
                    BootStrapJsonModified result;
                    using (StreamReader file = new StreamReader(fullPath))
                    {
                        // Reads the whole file into BootStrapJsonModified and writes that object
                        // back over the same path, indented. The file ends up holding exactly what
                        // that type serializes.
                        result = JsonConvert.DeserializeObject<BootStrapJsonModified>(file.ReadToEnd());
                        file.Close();
                    }
                    // File.CreateText empties the existing file before the new text is written.
                    using (StreamWriter file = File.CreateText(fullPath))
                    {
                        file.Write(JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented));
                        file.Close();
                    }
                    _log.Debug(MethodBase.GetCurrentMethod().Name + ":  BootStrapJson File Read...");
                }
                else
                {
                    _log.Error(MethodBase.GetCurrentMethod().Name + ":  failure! BootStrapJson File not found!");
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged; the method returns nothing, so callers cannot tell
                // whether the rewrite happened.
                _log.Error(MethodBase.GetCurrentMethod().Name + ex.Message);
            }
        }
    }
}
