/*
 * Holds a user id, password, tenant URL and tenant id, plus a device id and serial number that
 * only this assembly can set.
 */
using Newtonsoft.Json.Linq;

namespace NorvaTra.ApiAgent
{
    public class AgentGatewayCredentials
    {
        public string user_id { get; set; }
        public string password { get; set; }
        public string tenant_url { get; set; }
        public string tenant_id { get; set; }
        public string DeviceID { get; internal set; }
        public string SerialNumber { get; internal set; }
    }
}
