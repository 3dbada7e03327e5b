/*
 * Groups a device record's shape as nested classes. Root holds owner, name, id, self link,
 * timestamps, link groups and an empty C8yIsDevice object. Because the link classes are nested,
 * Root's properties bind to them rather than to the same-named namespace-level classes in
 * AgentParent.cs. Here every link's references, device parents included, is an untyped list.
 */
using System;
using System.Collections.Generic;

namespace NorvaTra.JsonEntities
{
    internal class AgentCreateDevice
    {

        public class AdditionParents
        {
            public string self { get; set; }
            /// <summary>
            /// A list of object, so its entries keep no fixed type.
            /// </summary>
            public List<object> references { get; set; }
        }

        public class ChildDevices
        {
            public string self { get; set; }
            public List<object> references { get; set; }
        }

        public class ChildAssets
        {
            public string self { get; set; }
            public List<object> references { get; set; }
        }

        public class ChildAdditions
        {
            public string self { get; set; }
            public List<object> references { get; set; }
        }

        public class AssetParents
        {
            public string self { get; set; }
            public List<object> references { get; set; }
        }

        public class DeviceParents
        {
            public string self { get; set; }
            public List<object> references { get; set; }
        }

        /// <summary>
        /// Has no members, so only whether it is present or null carries meaning.
        /// </summary>
        public class C8yIsDevice
        {
        }

        public class Root
        {
            public AdditionParents AdditionParents { get; set; }
            public string owner { get; set; }
            public ChildDevices childDevices { get; set; }
            public ChildAssets childAssets { get; set; }
            /// <summary>
            /// Non-nullable, so an absent timestamp stays DateTime.MinValue.
            /// </summary>
            public DateTime creationTime { get; set; }
            public DateTime lastUpdated { get; set; }
            public ChildAdditions childAdditions { get; set; }
            public string name { get; set; }
            public AssetParents AssetParents { get; set; }
            public DeviceParents DeviceParents { get; set; }
            public string self { get; set; }
            public string id { get; set; }
            public C8yIsDevice C8y_IsDevice { get; set; }
        }

    }
}
