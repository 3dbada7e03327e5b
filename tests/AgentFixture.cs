using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cumulocity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvaTra.Tests
{
    /// <summary>
    /// Every test class marked [Collection("agent")] gets this same AgentFixture instance, and
    /// xunit runs the tests of one collection one after another.
    /// </summary>
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    /// <summary>
    /// One agent for all the agent tests, started the way the service starts it
    /// (PartnerConnectSA.Start) in a site folder of its own, against the platform stand-in; its
    /// timers run the tasks.
    /// </summary>
    public class AgentFixture : IDisposable
    {
        public const string AgentSerial = "AG1000";
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// Named by process id, so two test runs at once use different folders; a folder left by an
        /// earlier run with the same id is deleted first.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "norvatra" + Environment.ProcessId);
        public readonly CumulocityServer Server;
        public readonly HttpClient Http = new HttpClient();

        public AgentFixture()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            Directory.CreateDirectory(Root);
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "XSLT"), Path.Combine(Root, "XSLT"));
            CopyFolder(Path.Combine(AppContext.BaseDirectory, "Templates"), Path.Combine(Root, "Templates"));
            // StubStore reads this variable on every access, so it must be set before the agent
            // touches the registry; it matches the Root/registry folder that AddUninstallEntry
            // writes into.
            Environment.SetEnvironmentVariable("NORVATRA_REGISTRY", Path.Combine(Root, "registry"));
            // Prepended, so a program looked up by name on PATH is found in stubs/bin before
            // anywhere else.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // From here on, the relative folders below resolve under Root.
            Directory.SetCurrentDirectory(Root);
            foreach (string folder in new[] { "site/ServiceMonitor/inbox", "site/ServiceMonitor/outbox", "site/ServiceTool/inbox", "site/ServiceTool/outbox", "site/Mirorio/cardio", "logs" })
            {
                Directory.CreateDirectory(folder);
            }
            File.WriteAllText("logs/agent.log", "agent log line\n");

            Server = new CumulocityServer(FreePort(), "t100", "bootstrap", "bootstrap-secret") { Output = null };
            Server.Start();
            WriteBootstrap(Root, Server.BaseUrl);
            AddUninstallEntry(Root, "SM", "RenbeTor Service Monitor", "3.2.1", "");
            AddUninstallEntry(Root, "ST", "RenbeTor Service Tool", "1.4.0", "");
            AddUninstallEntry(Root, "Cardio", "Mirorio Cardio", "7.0", Path.Combine(Root, "site/Mirorio/cardio"));

            // Started last, once the platform, bootstrap file and uninstall entries exist.
            new PartnerConnectSA().Start();
            // Single throws unless exactly one credentials entry exists for AG1000 by the time
            // Start has returned.
            var credentials = Server.Credentials.Single(c => c.SerialNumber == AgentSerial);
            Http.BaseAddress = new Uri(Server.BaseUrl);
            // Basic authentication with "tenant/user:password", so requests made through Http act
            // as the agent's device user.
            Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials.TenantId + "/" + credentials.UserId + ":" + credentials.Password)));
        }

        public string AgentId => PartnerConnectSA.AgentCredentials.DeviceID;

        /// <summary>The device id of a cache entry (e.g. "AG1000_SM" or a serial number), once the agent has added it.</summary>
        public string DeviceId(string cacheName)
        {
            // SerialNumberExists is null until the entry exists; the second comma-separated field
            // of its result is taken as the device id.
            WaitFor(() => PartnerConnectSA.SerialNumberExists(cacheName) != null, "device " + cacheName + " in the cache");
            return PartnerConnectSA.SerialNumberExists(cacheName).Split(',')[1];
        }

        /// <summary>The device id of a medical device, made known to the agent through its token file.</summary>
        public string MedicalDevice(string model, string serial)
        {
            if (PartnerConnectSA.SerialNumberExists(serial) == null)
            {
                // Writes the file only when the serial is not yet known; for example, model "X"
                // and serial "7" give "X-7_token.json" holding an empty JSON object.
                File.WriteAllText("site/ServiceMonitor/outbox/" + model + "-" + serial + "_token.json", "{}");
            }
            return DeviceId(serial);
        }

        public JObject Post(string path, object body, HttpClient client = null)
        {
            // Blocks on .Result; the body goes through JObject.FromObject, so anonymous objects
            // work, and any non-2xx status fails the test with the path and status.
            HttpResponseMessage response = (client ?? Http).PostAsync(path, new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
            Assert.True(response.IsSuccessStatusCode, path + ": " + response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>Uploads a binary the way the platform's UI does; its url.</summary>
        public string UploadBinary(string name, byte[] content)
        {
            // A part named "object" carries the JSON metadata and a part named "file" carries the
            // bytes; the url is taken from the Location header of the 201 response.
            var form = new MultipartFormDataContent
            {
                { new StringContent("{\"name\":\"" + name + "\",\"type\":\"application/octet-stream\"}"), "object" },
                { new ByteArrayContent(content), "file", name }
            };
            HttpResponseMessage response = Http.PostAsync("inventory/binaries", form).Result;
            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            return response.Headers.Location.ToString();
        }

        public JObject CreateOperation(string deviceId, object fragments)
        {
            JObject operation = JObject.FromObject(fragments);
            // Overwrites any deviceId already in the fragments.
            operation["deviceId"] = deviceId;
            return Post("devicecontrol/operations", operation);
        }

        public JObject Operation(string id) => Server.Operations.Single(o => (string)o["id"] == id);

        public JObject ManagedObject(string id) => Server.ManagedObjects.Single(o => (string)o["id"] == id);

        public void WaitForStatus(string operationId, string status)
        {
            // Operation throws if the operation is not yet in the list, and that exception ends
            // the wait at once.
            WaitFor(() => (string)Operation(operationId)["status"] == status, "operation " + operationId + " " + status);
        }

        public static void WaitFor(Func<bool> condition, string what, int seconds = 40)
        {
            // The condition is checked before the deadline, so a condition that is already true
            // returns at once; with the 40-second default it is tried about 160 times, 250 ms
            // apart.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(250);
            }
        }

        public static void WriteBootstrap(string root, string url)
        {
            JObject bootstrap = JObject.Parse(File.ReadAllText(Path.Combine(RepoRoot, "src", "Config", "bootstrap.json")));
            bootstrap["url"] = url;
            Directory.CreateDirectory(Path.Combine(root, "Config"));
            File.WriteAllText(Path.Combine(root, "Config", "bootstrap.json"), bootstrap.ToString());
        }

        /// <summary>An entry of the uninstall registry in the registry stand-in's folder tree.</summary>
        public static void AddUninstallEntry(string root, string key, string name, string version, string location)
        {
            // Mirrors how RegistryKey maps
            // LocalMachine\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\<key> to folders,
            // with values.json as a flat object of strings.
            string folder = Path.Combine(root, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Windows", "CurrentVersion", "Uninstall", key);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "values.json"),
                new JObject { ["DisplayName"] = name, ["DisplayVersion"] = version, ["InstallLocation"] = location }.ToString());
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                // Copies only the files at the top level of the folder; subfolders are not copied.
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
        }

        private static string FindRepoRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output folder until it finds the folder that holds
            // NorvaTra.slnx.
            while (!File.Exists(Path.Combine(folder.FullName, "NorvaTra.slnx")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
