/*
 * Maps one element of AgentServiceToolAllfirmware.managedObjects: owner, timestamps, name,
 * version, download url, and the parent and child reference sets. DateTime members missing from
 * the JSON deserialize to DateTime.MinValue, not null.
 */
using System;

namespace NorvaTra.JsonEntities
{
    public class FirmwareManagedObject
    {
        public string owner { get; set; }
        public AdditionParents additionParents { get; set; }
        public ChildDevices childDevices { get; set; }
        public ChildAssets childAssets { get; set; }
        public DateTime creationTime { get; set; }
        public string type { get; set; }
        public DateTime lastUpdated { get; set; }
        public ChildAdditions childAdditions { get; set; }
        public string name { get; set; }
        public DeviceParents deviceParents { get; set; }
        public AssetParents assetParents { get; set; }
        public string self { get; set; }
        public string id { get; set; }
        public C8yGlobal c8y_Global { get; set; }
        public string version { get; set; }
        public string url { get; set; }
    }
}
