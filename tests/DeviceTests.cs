/*
 * Checks how the agent turns site software and token files into child devices of its own managed
 * object. It also checks that it records each one in Config/DeviceManage.txt as a "name,id" line.
 * The tests compare that cache with the platform's managed objects, parent references and
 * c8y_Serial external ids. They call the agent's search methods directly to show that a repeated
 * search neither duplicates devices nor adopts unknown software. A device already registered under
 * another agent's credentials is expected to move to this agent and take its owner, leaving the
 * other agent with no children.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvaTra.Tests
{
    /// <summary>
    /// Site software search, new medical devices from token files and the device cache the other
    /// tasks look devices up in.
    /// </summary>
    [Collection("agent")]
    public class DeviceTests
    {
        /// <summary>
        /// The agent picks up token files dropped here and in the service tool's outbox.
        /// </summary>
        private const string SmOutbox = "site/ServiceMonitor/outbox";
        private readonly AgentFixture agent;

        public DeviceTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void SiteSoftwareFoundInTheRegistryBecomesChildDevicesOfTheAgent()
        {
            // Each tuple gives a device name, its external id and its firmware version.
            var expected = new[]
            {
                ("AG1000_SM", "ServiceMonitor_AG1000", "3.2.1"),
                ("AG1000_ST", "ServiceTool_AG1000", "1.4.0"),
                ("AG1000_Mirorio_Cardio", "MirorioCardio_AG1000", "7.0")
            };
            string[] cache = File.ReadAllLines("Config/DeviceManage.txt");
            JObject agentObject = agent.ManagedObject(agent.AgentId);
            foreach (var (name, externalId, version) in expected)
            {
                string id = agent.DeviceId(name);
                // Assert.Single on the cache lines also rules out a duplicate "name,id" line.
                Assert.Single(cache, name + "," + id);
                JObject device = agent.ManagedObject(id);
                Assert.Equal(name, (string)device["name"]);
                Assert.Equal(version, (string)device["c8y_Firmware"]["version"]);
                Assert.Equal(AgentFixture.AgentSerial, (string)device["hr_Agent"]);
                // The agent must be the device's only parent.
                Assert.Equal(new[] { agent.AgentId }, device["deviceParents"]["references"].Select(r => (string)r["managedObject"]["id"]));
                Assert.Contains(agentObject["childDevices"]["references"], r => (string)r["managedObject"]["id"] == id);
                Assert.Equal(id, agent.Server.ExternalIds.Single(e => e.ExternalId == externalId && e.Type == "c8y_Serial").ManagedObjectId);
            }
            // Static flags on the agent class that must be set once the monitor and the tool have
            // been found.
            Assert.True(PartnerConnectSA.isSMInstalled);
            Assert.True(PartnerConnectSA.isSTInstalled);
            string cardioPath = Path.Combine(agent.Root, "site/Mirorio/cardio");
            // This is polled because ReadBootstrap returns null while the file is being rewritten,
            // and the path may not be there yet.
            AgentFixture.WaitFor(() => (string)ReadBootstrap()?["cardioUploadPath"] == cardioPath, "the cardio upload path in Config/bootstrap.json");
        }

        [Fact]
        public void LaterSearchNeitherRecreatesCachedSoftwareNorTakesUnknownSoftware()
        {
            string smId = agent.DeviceId("AG1000_SM");
            // Adds an uninstall entry that maps to no known device, then reruns the search
            // directly.
            AgentFixture.AddUninstallEntry(agent.Root, "Acme2001", "Acme Image Viewer 2001", "9.9", "");
            // The monitor exists exactly once before the rerun, so the same check afterwards shows
            // the rerun added none.
            Assert.Single(agent.Server.ManagedObjects, m => (string)m["name"] == "AG1000_SM");

            PartnerConnectSA.RunProductRegistrySearch();

            Assert.Single(agent.Server.ManagedObjects, m => (string)m["name"] == "AG1000_SM");
            Assert.Single(File.ReadAllLines("Config/DeviceManage.txt"), l => l.StartsWith("AG1000_SM,"));
            Assert.Equal(smId, agent.DeviceId("AG1000_SM"));
            // The ?? "" covers managed objects that have no name or no type.
            Assert.DoesNotContain(agent.Server.ManagedObjects, m => ((string)m["name"] ?? "").Contains("Acme") || ((string)m["type"] ?? "").Contains("Acme"));
            Assert.Null(PartnerConnectSA.DeviceSearch("Acme"));
        }

        [Fact]
        public void TokenFilesBecomeChildDevicesAndNamesWithoutDashArePassedOver()
        {
            // Token file names follow "<type>-<serial>_token.json". The first one has no dash and
            // must be passed over; the other two come from both outboxes.
            DropToken(SmOutbox, "PMP2003_token.json");
            DropToken(SmOutbox, "PMP-2001_token.json");
            DropToken("site/ServiceTool/outbox", "PMP-2008_token.json");

            foreach (var (model, serial) in new[] { ("PMP", "2001"), ("PMP", "2008") })
            {
                // Token devices are named after their serial alone, with the type stored in a
                // separate property.
                string id = agent.DeviceId(serial);
                Assert.Contains(serial + "," + id, File.ReadAllLines("Config/DeviceManage.txt"));
                JObject device = agent.ManagedObject(id);
                Assert.Equal(serial, (string)device["name"]);
                Assert.Equal(model, (string)device["type"]);
                Assert.Equal(new[] { agent.AgentId }, device["deviceParents"]["references"].Select(r => (string)r["managedObject"]["id"]));
                // The external id joins type and serial with an underscore: PMP and 2001 give
                // PMP_2001.
                Assert.Equal(id, agent.Server.ExternalIds.Single(e => e.ExternalId == model + "_" + serial).ManagedObjectId);
            }
            // The passed-over serial must appear neither in the agent's lookups nor on the
            // platform.
            Assert.Null(PartnerConnectSA.SerialNumberExists("2003"));
            Assert.Null(PartnerConnectSA.DeviceSearch("2003"));
            Assert.DoesNotContain(agent.Server.ManagedObjects, m => ((string)m["name"] ?? "").Contains("2003"));
            Assert.DoesNotContain(agent.Server.ExternalIds, e => e.ExternalId.Contains("2003"));
        }

        [Fact]
        public void RegisteredDeviceIsMovedFromAnotherAgentAndKeptUnderOurs()
        {
            using HttpClient other = OtherAgentClient("AG2099");
            // The other agent's managed object is created with that agent's own credentials.
            string otherAgentId = (string)agent.Post("inventory/managedObjects", new { name = "Other agent AG2099", c8y_IsDevice = new { } }, other)["id"];
            string movedId = RegisteredChild(other, otherAgentId, "PMP", "2004");
            string ownId = RegisteredChild(agent.Http, agent.AgentId, "PMP", "2005");

            DropToken(SmOutbox, "PMP-2004_token.json");
            DropToken(SmOutbox, "PMP-2005_token.json");

            // Both tokens resolve to the already registered ids, and no new managed object is
            // created for either serial.
            Assert.Equal(movedId, agent.DeviceId("2004"));
            Assert.Equal(ownId, agent.DeviceId("2005"));
            JObject moved = agent.ManagedObject(movedId);
            Assert.Equal(new[] { agent.AgentId }, moved["deviceParents"]["references"].Select(r => (string)r["managedObject"]["id"]));
            Assert.Empty(agent.ManagedObject(otherAgentId)["childDevices"]["references"]);
            // The moved device's owner becomes the user the backend issued for this agent's
            // serial.
            Assert.Equal(agent.Server.Credentials.Single(c => c.SerialNumber == AgentFixture.AgentSerial).UserId, (string)moved["owner"]);
            Assert.Single(agent.Server.ManagedObjects, m => (string)m["name"] == "2004");
            Assert.Equal(new[] { agent.AgentId }, agent.ManagedObject(ownId)["deviceParents"]["references"].Select(r => (string)r["managedObject"]["id"]));
            // The "&" after the id stops a longer id that starts with the same digits from
            // matching: 123 when ownId is 12.
            Assert.DoesNotContain(agent.Server.RequestLog, l => l.StartsWith("POST /unAssignDevicesFromAgent") && l.Contains("device_id=" + ownId + "&"));
            Assert.Single(agent.Server.ManagedObjects, m => (string)m["name"] == "2005");
        }

        private static void DropToken(string outbox, string name)
        {
            // The body is an empty JSON object; the type and serial come only from the file name.
            File.WriteAllText(Path.Combine(outbox, name), "{}");
        }

        private static JObject ReadBootstrap()
        {
            try
            {
                // Any exception, such as a missing file or half-written JSON, yields null so that
                // callers can poll.
                return JObject.Parse(File.ReadAllText("Config/bootstrap.json"));
            }
            catch (Exception)
            {
                return null;   // the agent rewrites the file now and then
            }
        }

        /// <summary>A client with the credentials the backend issues for another agent's serial number.</summary>
        private HttpClient OtherAgentClient(string serial)
        {
            // The bootstrap call uses fixed bootstrap credentials, not the per-agent ones it
            // returns.
            using var backend = new HttpClient();
            backend.DefaultRequestHeaders.Authorization = Basic("t100/bootstrap:bootstrap-secret");
            // .Result blocks on the async call; serial_number selects which agent the credentials
            // are issued for.
            HttpResponseMessage response = backend.PostAsync(agent.Server.BaseUrl + "bootstrapAgent?serial_number=" + serial + "&organization=x", new StringContent("")).Result;
            Assert.True(response.IsSuccessStatusCode);
            JObject credentials = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            var client = new HttpClient { BaseAddress = new Uri(agent.Server.BaseUrl) };
            // The Basic user is "<tenant>/<user>", followed by a colon and the password.
            client.DefaultRequestHeaders.Authorization = Basic(credentials["tenant_id"] + "/" + credentials["user_id"] + ":" + credentials["password"]);
            return client;
        }

        /// <summary>A medical device that is a child of that agent and has its external id.</summary>
        private string RegisteredChild(HttpClient client, string agentId, string model, string serial)
        {
            // The serial also serves as the name and as hr_SerialNumber, the same way token
            // devices are named.
            string id = (string)agent.Post("inventory/managedObjects", new { name = serial, type = model, hr_SerialNumber = serial, c8y_IsDevice = new { } }, client)["id"];
            agent.Post("inventory/managedObjects/" + agentId + "/childDevices", new { managedObject = new { id } }, client);
            // The "<type>_<serial>" external id is the form the token path looks up, which is why
            // the agent finds this device instead of creating a new one.
            agent.Post("identity/globalIds/" + id + "/externalIds", new { externalId = model + "_" + serial, type = "c8y_Serial" }, client);
            return id;
        }

        private static AuthenticationHeaderValue Basic(string userAndPassword)
        {
            // HTTP Basic encodes the ASCII "user:password" text in Base64.
            return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(userAndPassword)));
        }
    }
}
