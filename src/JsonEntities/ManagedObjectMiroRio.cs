/*
 * Holds one managed object: owner, name, type, id, self link, timestamps and link groups, plus
 * deviceType, description, url and a c8y_Global object. Its link types are the namespace-level
 * ones from AgentParent.cs, so deviceParents yields typed Reference entries.
 */
using Newtonsoft.Json;
using System;

namespace NorvaTra.JsonEntities
{
    /// <summary>
    /// This is one entry of AgentMirorioGetAllManagedObject.managedObjects.
    /// </summary>
    public class ManagedObjectMiroRio
    {
        public string owner { get; set; }
        public AdditionParents additionParents { get; set; }
        public ChildDevices childDevices { get; set; }
        public ChildAssets childAssets { get; set; }
        /// <summary>
        /// Non-nullable, so absent timestamps stay DateTime.MinValue.
        /// </summary>
        public DateTime creationTime { get; set; }
        public string type { get; set; }
        public DateTime lastUpdated { get; set; }
        public ChildAdditions childAdditions { get; set; }
        public string name { get; set; }
        public DeviceParents deviceParents { get; set; }
        public AssetParents assetParents { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        public string deviceType { get; set; }
        public C8yGlobal c8y_Global { get; set; }
        public string description { get; set; }
        public string url { get; set; }

    }
}
