/*
 * Maps JSON that pairs an externalId and its type with the matched managed object's id and self
 * link.
 */
namespace NorvaTra.JsonEntities
{
    public class AgentReturnDeviceExist
    {
        public string self { get; set; }
        public string id { get; set; }
    }
    public class RootObject
    {
        public AgentReturnDeviceExist managedObject { get; set; }
        public string externalId { get; set; }
        public string self { get; set; }
        public string type { get; set; }
    }
}
