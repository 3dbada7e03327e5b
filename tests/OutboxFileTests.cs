/*
 * Drops files into the site outboxes the way the site software would, then checks what the agent
 * did with them on the test server and on disk. Config XML files update the matching device and
 * add measurements and events. Settings and log files become binaries that are tied to a device or
 * to a log request. The agent's own log goes up on request, and outbox files older than the
 * maximum age are purged. Files of unknown serial numbers must stay, so each test deletes what it
 * leaves behind, because every test in the "agent" collection shares one fixture and one site
 * folder. Each file is staged elsewhere and moved in, so no scan reads a half-written file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cumulocity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvaTra.Tests
{
    /// <summary>
    /// Files the site software leaves in the outboxes: device config XML, settings files, device
    /// log files, the agent's own log request and the purge of old outbox files.
    /// </summary>
    [Collection("agent")]
    public class OutboxFileTests
    {
        private const string Outbox = "site/ServiceMonitor/outbox";
        private readonly AgentFixture agent;

        public OutboxFileTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void ConfigFilesOfKnownDevicesReachThePlatformAndLeaveTheOutbox()
        {
            string rv700 = agent.MedicalDevice("RV700", "4001");
            agent.MedicalDevice("PMP", "4003");

            // The sample's serial 1002 becomes 4099, a serial that no registered device has, so
            // this file must stay in the outbox.
            DropConfig("RV700-1002_config.xml", "RV700-4099_config.xml", "1002", "4099");
            // This file is named for the known PMP 4003, but its content is the RV700-1004 sample
            // left unchanged, so the name and the content disagree. The test expects this
            // malformed file to be deleted.
            DropConfig("RV700-1004_config.xml", "PMP-4003_config.xml", null, null);
            // Only this file matches both a registered device and its own serial, so only it
            // should update the RV700 device.
            DropConfig("RV700-1002_config.xml", "RV700-4001_config.xml", "1002", "4001");

            AgentFixture.WaitFor(() => !File.Exists(Outbox + "/RV700-4001_config.xml"), "the config files processed");
            AgentFixture.WaitFor(() => !File.Exists(Outbox + "/PMP-4003_config.xml"), "the malformed config file deleted");
            Assert.True(File.Exists(Outbox + "/RV700-4099_config.xml"), "the config file of an unknown device must stay");
            // The file is removed by hand because the agent never removes it, and later tests in
            // the shared fixture would otherwise meet it.
            File.Delete(Outbox + "/RV700-4099_config.xml");

            JObject device = agent.ManagedObject(rv700);
            // The expected values all come from the RV700-1002 sample file, with only its serial
            // rewritten to 4001.
            Assert.Equal("4001", (string)device["hr_SerialNumber"]);
            Assert.Equal("2.4.1", (string)device["c8y_Firmware"]["version"]);
            Assert.Equal("RV700 Ward 3", (string)device["name"]);
            Assert.Equal("Ward 3, Room 12", (string)device["hr_Location"]);
            JObject measurement = agent.Server.Measurements.First(m => (string)m["source"]?["id"] == rv700);
            Assert.Equal("hr_CSM_Measurements", (string)measurement["type"]);
            Assert.Equal(12.1m, (decimal)measurement["hr_CSM_Measurements"]["Battery_Voltage"]["value"]);
            // The event types are deduplicated and sorted, so the check holds no matter how many
            // scans raised events or in what order.
            Assert.Equal(new[] { "hr_BatteryLow", "hr_NetworkLost" },
                agent.Server.Events.Where(e => (string)e["source"]?["id"] == rv700).Select(e => (string)e["type"]).Distinct().OrderBy(t => t));
            // The event text must keep the quotes and backslashes exactly as the config file holds
            // them.
            Assert.Equal("Lost \"Ward3\"; see C:\\logs\\rv700.txt", (string)agent.Server.Events.First(e => (string)e["type"] == "hr_NetworkLost" && (string)e["source"]?["id"] == rv700)["text"]);
        }

        [Fact]
        public async Task ConfigFileStaysInTheOutboxWhenTheDeviceUpdateFails()
        {
            string deviceId = agent.MedicalDevice("RV700", "4004");
            // The device is deleted on the server before the file arrives, so the agent's PUT to
            // update it gets 404.
            Assert.True((await agent.Http.DeleteAsync("inventory/managedObjects/" + deviceId)).IsSuccessStatusCode);
            // Request log lines begin with method, path and status, so this prefix matches the
            // failed update.
            string failedPut = "PUT /inventory/managedObjects/" + deviceId + " 404";

            DropConfig("RV700-1002_config.xml", "RV700-4004_config.xml", "1002", "4004");
            try
            {
                // A second measurement of the device is a later scan taking the same file up again.
                AgentFixture.WaitFor(() => agent.Server.Measurements.Count(m => (string)m["source"]?["id"] == deviceId) >= 2, "the failed upload retried on a later scan");
                Assert.Contains(agent.Server.RequestLog, l => l.StartsWith(failedPut));
                Assert.True(File.Exists(Outbox + "/RV700-4004_config.xml"), "the config file of a failed upload must stay");
            }
            finally
            {
                // The cleanup runs in a finally block, so a failed assertion cannot leave the file
                // for other tests.
                File.Delete(Outbox + "/RV700-4004_config.xml");
            }
        }

        [Fact]
        public async Task DeviceLogFilesCompleteTheExecutingRequestOrCreateOne()
        {
            string pmp = agent.MedicalDevice("PMP", "4003");
            string rv700 = agent.MedicalDevice("RV700", "4001");
            // A log request is created for the PMP and then set to EXECUTING through the REST API,
            // so the agent finds an executing request to complete.
            string requested = (string)agent.CreateOperation(pmp, new { description = "PMP log 4003", c8y_LogfileRequest = new { logFile = "PMP device log" } })["id"];
            Assert.True((await agent.Http.PutAsync("devicecontrol/operations/" + requested,
                new StringContent("{\"status\":\"EXECUTING\"}", Encoding.UTF8, "application/json"))).IsSuccessStatusCode);
            // Two byte patterns that cannot be confused: 255 down to 0, and i*7 wrapped to a byte,
            // so for example i = 37 gives 259, which wraps to 3.
            byte[] pmpLog = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
            byte[] rv700Log = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();

            Drop("PMP-4003_log.zip", pmpLog);
            Drop("RV700-4001_log.zip", rv700Log);

            agent.WaitForStatus(requested, "SUCCESSFUL");
            // The PMP log must be attached to the request that already existed, not to a new one.
            AssertLogUploaded(agent.Operation(requested), "PMP-4003_log.zip", pmpLog);

            // With nothing executing, the agent asks for the log itself, then uploads on a later scan.
            AgentFixture.WaitFor(() => agent.Server.Operations.Any(o => (string)o["deviceId"] == rv700 && (string)o["status"] == "SUCCESSFUL"), "the created RV700 log request SUCCESSFUL", 60);
            // Single also checks that exactly one log request exists for the RV700 device, the one
            // the agent created.
            JObject created = agent.Server.Operations.Single(o => (string)o["deviceId"] == rv700 && o["c8y_LogfileRequest"] != null);
            Assert.Equal("Log file request", (string)created["description"]);
            AssertLogUploaded(created, "RV700-4001_log.zip", rv700Log);
        }

        [Fact]
        public void LogRequestOnTheAgentUploadsItsNewestLog()
        {
            // The log request targets the agent's own managed object, not a medical device.
            string id = (string)agent.CreateOperation(agent.AgentId, new { description = "agent log 4005", c8y_LogfileRequest = new { logFile = "agent log" } })["id"];

            agent.WaitForStatus(id, "SUCCESSFUL");

            // The expected log is the file in logs with the latest write time. The upload must
            // match its name and bytes, and it must be named in logFile.
            FileInfo newest = new DirectoryInfo("logs").GetFiles().OrderByDescending(f => f.LastWriteTime).First();
            JObject operation = agent.Operation(id);
            string location = (string)operation["c8y_LogfileRequest"]["file"];
            StoredBinary binary = agent.Server.Binaries.Single(b => (string)b.ManagedObject["self"] == location);
            Assert.Equal(newest.Name, binary.Name);
            Assert.Equal(File.ReadAllBytes(newest.FullName), binary.Content);
            Assert.Equal(newest.Name, (string)operation["c8y_LogfileRequest"]["logFile"]);
        }

        [Fact]
        public void SettingsFilesOfKnownDevicesAreUploadedAndDeleted()
        {
            string pmp = agent.MedicalDevice("PMP", "4003");
            byte[] settings = Encoding.UTF8.GetBytes("<Settings><Alarm>on</Alarm><Serial>4003</Serial></Settings>");

            // Serial 4098 belongs to no device, so this copy must stay and never be uploaded.
            Drop("PMP-4098_CustomData.xml.settings", settings);
            Drop("PMP-4003_CustomData.xml.settings", settings);

            AgentFixture.WaitFor(() => !File.Exists(Outbox + "/PMP-4003_CustomData.xml.settings"), "the settings file deleted");
            StoredBinary binary = agent.Server.Binaries.Single(b => b.Name == "PMP-4003_CustomData.xml.settings");
            // The agent attaches the device id, type and location to the binary's managed object.
            Assert.Equal(pmp, (string)binary.ManagedObject["hr_deviceId"]);
            Assert.Equal("PMP", (string)binary.ManagedObject["hr_deviceType"]);
            Assert.Equal("North Wing", (string)binary.ManagedObject["hr_location"]);
            Assert.Equal(settings, binary.Content);
            Assert.True(File.Exists(Outbox + "/PMP-4098_CustomData.xml.settings"), "the settings file of an unknown device must stay");
            Assert.DoesNotContain(agent.Server.Binaries, b => b.Name == "PMP-4098_CustomData.xml.settings");
            File.Delete(Outbox + "/PMP-4098_CustomData.xml.settings");
        }

        [Fact]
        public async Task SettingsAndLogFileScansGoOnAfterScansThatCouldNotReadTheBootstrapFile()
        {
            string pmp = agent.MedicalDevice("PMP", "4003");
            string bootstrap = File.ReadAllText("Config/bootstrap.json");
            // Keeping only the first half of the text, for example 200 of 400 characters, leaves
            // JSON that cannot be parsed.
            File.WriteAllText("Config/bootstrap.json", bootstrap.Substring(0, bootstrap.Length / 2));
            try
            {
                // Longer than the settings and the log file scan intervals, so both scan the unreadable file.
                Thread.Sleep(12000);
            }
            finally
            {
                // The original text is written back in a finally block, so later tests and this
                // test's remaining steps see a valid bootstrap file.
                File.WriteAllText("Config/bootstrap.json", bootstrap);
            }
            // A fresh executing log request gives the log file scan something to complete after
            // the failed reads.
            string requested = (string)agent.CreateOperation(pmp, new { c8y_LogfileRequest = new { logFile = "PMP device log" } })["id"];
            Assert.True((await agent.Http.PutAsync("devicecontrol/operations/" + requested,
                new StringContent("{\"status\":\"EXECUTING\"}", Encoding.UTF8, "application/json"))).IsSuccessStatusCode);

            // A new settings file and a new log file, dropped after the failures, prove that both
            // scans are still running.
            Drop("PMP-4003_after.xml.settings", new byte[] { 4 });
            Drop("PMP-4003_log.txt", new byte[] { 3 });

            AgentFixture.WaitFor(() => !File.Exists(Outbox + "/PMP-4003_after.xml.settings"), "the settings file uploaded");
            agent.WaitForStatus(requested, "SUCCESSFUL");
        }

        [Fact]
        public void PurgeDeletesOutboxFilesOlderThanTheMaximumAge()
        {
            // Forty days and twenty-nine days lie on either side of purgeFileMaxAge, so exactly
            // one of them should be purged.
            DateTime fortyDaysAgo = DateTime.Now.AddDays(-40);
            Drop("keep-4001.txt", new byte[] { 1 });
            Drop("old-4001.txt", new byte[] { 2 }, fortyDaysAgo);
            // Staged in the ServiceTool outbox, so the purge must cover more than one outbox.
            Drop("old-4002.txt", new byte[] { 3 }, fortyDaysAgo, "site/ServiceTool/outbox");
            Drop("old-4003.txt", new byte[] { 4 }, DateTime.Now.AddDays(-29));

            AgentFixture.WaitFor(() => !File.Exists(Outbox + "/old-4001.txt") && !File.Exists("site/ServiceTool/outbox/old-4002.txt"), "the old outbox files purged");
            Assert.True(File.Exists(Outbox + "/keep-4001.txt"), "a new file must stay");
            Assert.True(File.Exists(Outbox + "/old-4003.txt"), "a file younger than purgeFileMaxAge must stay");
            File.Delete(Outbox + "/keep-4001.txt");
            File.Delete(Outbox + "/old-4003.txt");
        }

        /// <summary>A sample config file under another name, its serial number replaced.</summary>
        private void DropConfig(string sample, string name, string serial, string newSerial)
        {
            // Samples are read from data/config in the test output folder.
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "config", sample));
            // With a null serial the sample is dropped unchanged, which is how the malformed file
            // is built.
            if (serial != null)
            {
                text = text.Replace("<SerialNumber>" + serial + "</SerialNumber>", "<SerialNumber>" + newSerial + "</SerialNumber>");
            }
            Drop(name, Encoding.UTF8.GetBytes(text));
        }

        /// <summary>Writes a file elsewhere and moves it in, so no scan sees it half written.</summary>
        private static void Drop(string name, byte[] content, DateTime? lastWrite = null, string folder = Outbox)
        {
            // GetTempFileName creates an empty temporary file that WriteAllBytes then overwrites.
            string staged = Path.GetTempFileName();
            File.WriteAllBytes(staged, content);
            if (lastWrite != null)
            {
                // The timestamp is set before the move, so the file is already old when the agent
                // first sees it.
                File.SetLastWriteTime(staged, lastWrite.Value);
            }
            // The overwrite flag lets a test drop a file under a name that is already there.
            File.Move(staged, Path.Combine(folder, name), true);
        }

        private void AssertLogUploaded(JObject operation, string name, byte[] content)
        {
            // The operation's file field holds the binary's URL, which is matched against the self
            // link of the stored binary.
            string location = (string)operation["c8y_LogfileRequest"]["file"];
            StoredBinary binary = agent.Server.Binaries.Single(b => (string)b.ManagedObject["self"] == location);
            Assert.Equal(name, binary.Name);
            Assert.Equal(content, binary.Content);
            Assert.Equal(name, (string)operation["c8y_LogfileRequest"]["logFile"]);
            Assert.False(File.Exists(Outbox + "/" + name), name + " must leave the outbox");
        }
    }
}
