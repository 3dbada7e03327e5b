/*
 * Holds bootstrap settings in two shapes: BootStrapJson with every setting, and
 * BootStrapJsonModified with the same settings except userid and password.
 * GetModifiedBootstrapJson copies a full object into the reduced shape, and SerializeBootstrapJson
 * writes either shape as indented JSON. Converting first and then serializing writes a file
 * without those two keys.
 */
using Newtonsoft.Json;
using System;
using System.Reflection;

namespace NorvaTra.JsonEntities
{
    public class BootStrapJson
    {
        public string agentResponseInterval { get; set; }
        public string SerialNumber { get; set; }
        public string enterprise { get; set; }
        public string Customer { get; set; }
        public string facility { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Region { get; set; }
        public string provisioningFile { get; set; }
        public string purgeFileMaxAge { get; set; }
        public string serviceMonitorInboxPath { get; set; }
        public string serviceMonitorOuboxPath { get; set; }
        public string serviceToolInboxPath { get; set; }
        public string serviceToolOutboxPath { get; set; }
        public string tenantid { get; set; }
        public string url { get; set; }

        public string userid { get; set; }
        public string password { get; set; }

        public string landerafiledownloadpath { get; set; }
        public string vitalUploadPath { get; set; }
        public string cardioUploadPath { get; set; }
        public string serviceMonitorPath { get; set; }
        public string hierarchyConfig { get; set; }
    }

    /// <summary>
    /// Property names must stay identical to BootStrapJson's, since the copy matches by exact name.
    /// A property only here stays null, and one only in BootStrapJson is dropped.
    /// </summary>
    public class BootStrapJsonModified
    {
        public string agentResponseInterval { get; set; }
        public string SerialNumber { get; set; }
        public string enterprise { get; set; }
        public string Customer { get; set; }
        public string facility { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Country { get; set; }
        public string Region { get; set; }
        public string provisioningFile { get; set; }
        public string purgeFileMaxAge { get; set; }
        public string serviceMonitorInboxPath { get; set; }
        public string serviceMonitorOuboxPath { get; set; }
        public string serviceToolInboxPath { get; set; }
        public string serviceToolOutboxPath { get; set; }
        public string tenantid { get; set; }
        public string url { get; set; }

        public string landerafiledownloadpath { get; set; }
        public string vitalUploadPath { get; set; }
        public string cardioUploadPath { get; set; }
        public string serviceMonitorPath { get; set; }
        public string hierarchyConfig { get; set; }
    }

    public static class BootstrapJsonUtils
    {
        public static BootStrapJsonModified GetModifiedBootstrapJson(BootStrapJson bStrap)
        {
            var bStrapM = new BootStrapJsonModified();

            // Walks BootStrapJson's public instance properties. Each value is read from bStrap and
            // written to the same-named property of the new object. A null bStrap makes GetValue
            // throw.
            foreach (PropertyInfo pInfo in typeof(BootStrapJson).GetProperties())
            {
                var pValue = pInfo.GetValue(bStrap);
                var pSetInfo = bStrapM.GetType().GetProperty(pInfo.Name);

                // GetProperty is case-sensitive and returns null when no property has that name.
                // That is how userid and password are left out: SerialNumber is copied, password
                // is skipped.
                if (pSetInfo != null)
                {
                    pSetInfo.SetValue(bStrapM, pValue);
                }
            }

            return bStrapM;
        }

        public static void SerializeBootstrapJson(object bootStrapJsonObject, string fullPath)
        {
            Type t = bootStrapJsonObject.GetType();

            // An exact type check, so subclasses are rejected too. A null argument has already
            // failed at GetType.
            if (t != typeof(BootStrapJson) && t != typeof(BootStrapJsonModified))
            {
                throw new ArgumentException("Passed parameter is not a BootStrapJson or BootStrapJsonModified object.  Cannot serialize.");
            }

            // The new content is written beside fullPath and then moved over it, so a reader on
            // another timer sees the whole old file or the whole new one. CreateText fails if the
            // directory does not exist.
            using (var file = System.IO.File.CreateText(fullPath + ".tmp"))
            {
                // With default settings, null properties are written as null, so every key of the
                // chosen type appears in the file.
                file.Write(JsonConvert.SerializeObject(bootStrapJsonObject, Formatting.Indented));
                file.Close();
            }
            // Overwrite is true, so an existing file at fullPath is replaced. The using block has
            // already closed the writer, so the temp file is complete. CreateText truncates any
            // .tmp left from an earlier run.
            System.IO.File.Move(fullPath + ".tmp", fullPath, true);
        }
    }
}
