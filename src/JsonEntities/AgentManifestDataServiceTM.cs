/*
 * A package entry of four strings; Newtonsoft.Json maps package_name to "package-name", and
 * arguments may be missing or null.
 */
using Newtonsoft.Json;

namespace NorvaTra.JsonEntities
{
    internal class AgentManifestDataServiceTM
    {
        [JsonProperty("package-name")]
        public string package_name { get; set; }
        public string type { get; set; }
        public string filename { get; set; }
        [JsonProperty(Required = Required.Default)]
        public string arguments { get; set; }
    }
}
