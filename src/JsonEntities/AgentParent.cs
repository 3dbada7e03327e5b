/*
 * Defines the namespace-level link shapes, each a self link string plus a references list. The
 * 2-suffixed classes repeat the shapes of their plain counterparts as distinct types.
 * DeviceParents is the only one with typed references: each Reference wraps an AgentManagedObject
 * with name, id and its own links. That chain ends one level down, because
 * AgentManagedObject.deviceParents is DeviceParents2, whose references are untyped.
 */
namespace NorvaTra.JsonEntities
{ 
    /// <summary>
    /// Has no members.
    /// </summary>
    public class AgentParent
    {

    }

    public class AdditionParents
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class ChildDevices
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class ChildAssets
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class ChildAdditions
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class AdditionParents2
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class ChildDevices2
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class ChildAssets2
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class ChildAdditions2
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class DeviceParents2
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    public class AssetParents
    {
        public string self { get; set; }
        public System.Collections.Generic.List<object> references { get; set; }
    }

    /// <summary>
    /// Uses the 2-suffixed link types plus the plain AssetParents, so all of its own links stay
    /// untyped lists.
    /// </summary>
    public class AgentManagedObject
    {
        public AdditionParents2 additionParents { get; set; }
        public ChildDevices2 childDevices { get; set; }
        public ChildAssets2 childAssets { get; set; }
        public ChildAdditions2 childAdditions { get; set; }
        public string name { get; set; }
        public DeviceParents2 deviceParents { get; set; }
        public AssetParents assetParents { get; set; }
        public string self { get; set; }
        public string id { get; set; }
    }

    /// <summary>
    /// One entry of DeviceParents.references: the parent object plus the reference's own self link.
    /// </summary>
    public class Reference
    {
        public AgentManagedObject managedObject { get; set; }
        public string self { get; set; }
    }

    /// <summary>
    /// AgentChildDevice and ManagedObjectMiroRio use this class, so their parents arrive as
    /// Reference entries.
    /// </summary>
    public class DeviceParents
    {
        public string self { get; set; }
        public System.Collections.Generic.List<Reference> references { get; set; }
    }
}
