/*
 * Describes a downloadable item's JSON: name, description, url, type and deviceType, plus an empty
 * c8y_Global object.
 */
namespace NorvaTra.JsonEntities
{
    public class C8yGlobal
    {
    }
    public class AgentManagedObjectDownload
    {
        public string name { get; set; }
        public string description { get; set; }
        public string url { get; set; }
        public string type { get; set; }
        public string deviceType { get; set; }
        public C8yGlobal c8y_Global { get; set; }
    }
}
