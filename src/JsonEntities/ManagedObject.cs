/*
 * Describes a generic managed object's JSON, visible only inside this assembly. Root holds owner,
 * name, id, self link, two timestamps and six reference sets. Each set is a self link with an
 * untyped references list. Json.NET turns JSON objects in those lists into JObject values, so
 * callers must inspect them before use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace NorvaTra.JsonEntities
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    internal class ManagedObject
    {
        public class AdditionParents
        {
            public string self { get; set; }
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

        public class C8yIsDevice
        {
        }

        public class Root
        {
            /// <summary>
            /// Three Root properties are PascalCase and share their type's name. Json.NET matches
            /// names case-insensitively on read, so an additionParents key still binds here, but
            /// writing produces an AdditionParents key.
            /// </summary>
            public AdditionParents AdditionParents { get; set; }
            public string owner { get; set; }
            public ChildDevices childDevices { get; set; }
            public ChildAssets childAssets { get; set; }
            public DateTime creationTime { get; set; }
            public DateTime lastUpdated { get; set; }
            public ChildAdditions childAdditions { get; set; }
            public string name { get; set; }
            public AssetParents AssetParents { get; set; }
            public DeviceParents DeviceParents { get; set; }
            public string self { get; set; }
            public string id { get; set; }
        }
    }

}
