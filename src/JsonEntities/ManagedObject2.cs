/*
 * Supplies the nested managed-object shape used by Reference2. ManagedObject2 has name, id, self
 * and six reference sets whose references stay untyped, so typed nesting stops one level below
 * Root.assetParents. The six suffix-3 classes have identical shapes but are separate types. Keys
 * such as owner or creationTime that have no matching property are ignored under Json.NET
 * defaults.
 */
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{
    public class AdditionParents3
    {
        public string self { get; set; }
        public List<object> references { get; set; }
    }

    public class ChildDevices3
    {
        public string self { get; set; }
        public List<object> references { get; set; }
    }

    public class ChildAssets3
    {
        public string self { get; set; }
        public List<object> references { get; set; }
    }

    public class ChildAdditions3
    {
        public string self { get; set; }
        public List<object> references { get; set; }
    }

    public class DeviceParents3
    {
        public string self { get; set; }
        public List<object> references { get; set; }
    }

    public class AssetParents3
    {
        public string self { get; set; }
        public List<object> references { get; set; }
    }

    public class ManagedObject2
    {
        public AdditionParents3 additionParents { get; set; }
        public ChildDevices3 childDevices { get; set; }
        public ChildAssets3 childAssets { get; set; }
        public ChildAdditions3 childAdditions { get; set; }
        public string name { get; set; }
        public DeviceParents3 deviceParents { get; set; }
        public AssetParents3 assetParents { get; set; }
        public string self { get; set; }
        public string id { get; set; }
    }
}
