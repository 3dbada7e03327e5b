/*
 * Runs the built program in its own dotnet process, with a fresh temporary site folder and its
 * registry pointed into that folder. The test reads its combined console output and stops it with
 * SIGTERM. Each test starts its own test server with tenant t100 and bootstrap credentials and
 * writes a bootstrap.json that points at it. The first test runs the program twice to show that
 * registration happens once and the second start reuses the stored credentials. The second test
 * shows that a missing bootstrap file or a refused registration starts no task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Cumulocity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvaTra.Tests
{
    /// <summary>
    /// The program as the README starts it: its own process, its own site folder and registry.
    /// </summary>
    [Collection("agent")]
    public class ServiceStartTests
    {
        /// <summary>
        /// The program is taken from the same build configuration as the tests: the name of the
        /// folder above the test output folder picks the src/bin subfolder.
        /// </summary>
        private static readonly string Program = Path.Combine(AgentFixture.RepoRoot, "src", "bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "NorvaTra.dll");

        [Fact]
        public void FirstStartRegistersAndLaterStartUsesTheStoredCredentials()
        {
            string root = NewSite("start");
            // Setting Output to null keeps the server's own logging out of the test output.
            using var server = new CumulocityServer(AgentFixture.FreePort(), "t100", "bootstrap", "bootstrap-secret") { Output = null };
            server.Start();
            AgentFixture.WriteBootstrap(root, server.BaseUrl);

            string firstRun = RunUntil(root, "service started");
            string agentId = server.ExternalIds.Single(e => e.ExternalId == AgentFixture.AgentSerial).ManagedObjectId;
            JObject agent = server.ManagedObjects.Single(m => (string)m["id"] == agentId);
            Assert.Equal("Sample Clinic", (string)agent["hr_Customer"]);
            Assert.Contains("c8y_Restart", agent["c8y_SupportedOperations"].Select(o => (string)o));
            Assert.NotNull(agent["c8y_Address"]);
            Assert.NotNull(agent["hr_OSArchitecture"]);
            Assert.NotNull(agent["c8y_Network"]);
            Assert.Contains("HeartBeat Task Started", firstRun);
            Assert.Contains("service stopped", firstRun);
            JObject bootstrap = JObject.Parse(File.ReadAllText(Path.Combine(root, "Config", "bootstrap.json")));
            // Once registration is done, bootstrap.json must hold no userid or password. The
            // credentials are kept elsewhere.
            Assert.Null(bootstrap["userid"]);
            Assert.Null(bootstrap["password"]);

            string secondRun = RunUntil(root, "service started");
            // The second run must not register again: the server issued one set of credentials and
            // saw exactly one bootstrap POST.
            Assert.Single(server.Credentials);
            Assert.Single(server.RequestLog, line => line.StartsWith("POST /bootstrapAgent"));
            Assert.Contains("service started for agent " + agentId, secondRun);
        }

        [Fact]
        public void MissingBootstrapOrRefusedRegistrationStartsNoTask()
        {
            string root = NewSite("nobootstrap");
            // The site folder is empty, so the program finds no bootstrap.json at all.
            string run = RunUntil(root, "no task started");
            Assert.Contains("BootStrapJson File not found", run);
            Assert.DoesNotContain("Task Started", run);

            root = NewSite("refused");
            using var server = new CumulocityServer(AgentFixture.FreePort(), "t100", "bootstrap", "bootstrap-secret") { Output = null };
            server.Start();
            AgentFixture.WriteBootstrap(root, server.BaseUrl);
            using var backend = new HttpClient();
            // The test calls bootstrapAgent for the agent serial itself, with the bootstrap
            // credentials, before the program runs. The program's own attempt is then expected to
            // log that registration was refused.
            backend.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes("t100/bootstrap:bootstrap-secret")));
            Assert.True(backend.PostAsync(server.BaseUrl + "bootstrapAgent?serial_number=" + AgentFixture.AgentSerial + "&organization=x", new StringContent("")).Result.IsSuccessStatusCode);
            run = RunUntil(root, "no task started");
            Assert.Contains("registration refused", run);
            Assert.DoesNotContain("Task Started", run);
        }

        private static string NewSite(string name)
        {
            // The process id in the folder name keeps concurrent test processes apart, and any
            // leftover folder from a previous run is removed first.
            string root = Path.Combine(Path.GetTempPath(), "norvatra" + Environment.ProcessId + name);
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// Starts the program in root, waits for the log line, stops it with SIGTERM and gives its output.
        /// </summary>
        private static string RunUntil(string root, string logLine)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Program + "\"")
            {
                WorkingDirectory = root,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // NORVATRA_REGISTRY points the program's registry at a folder inside the site, which
            // keeps each run apart from the others.
            start.Environment["NORVATRA_REGISTRY"] = Path.Combine(root, "registry");
            var output = new StringBuilder();
            using Process agent = Process.Start(start);
            // Both streams go into one buffer. The lock is needed because the handlers run on
            // other threads while WaitFor reads the buffer.
            agent.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            agent.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            agent.BeginOutputReadLine();
            agent.BeginErrorReadLine();
            AgentFixture.WaitFor(() => { lock (output) return output.ToString().Contains(logLine); }, logLine, 30);
            // The program must still be running when the log line appears, or the SIGTERM check
            // below would prove nothing.
            Assert.False(agent.HasExited);
            // SIGTERM lets the program shut down on its own, which is when it logs "service
            // stopped".
            Process.Start("kill", "-TERM " + agent.Id).WaitForExit();
            // After the timed wait confirms the exit, the untimed WaitForExit also waits until all
            // redirected output has been read, so the returned text is complete.
            Assert.True(agent.WaitForExit(10000));
            agent.WaitForExit();
            lock (output) return output.ToString();
        }
    }
}
