/*
 * Drives firmware operations through the platform and checks their effects on disk. Downloaded
 * zips are kept under Firmware/<name>/<version>, their templates are filled in and copied to the
 * service-monitor or service-tool inbox, and setup programs run with fixed or manifest-given
 * arguments. Zips are built in memory, with shell scripts named as setup programs that record
 * their arguments and exit with a chosen code. Counts in the request log show that a binary is
 * fetched once per name and version, and that the automatic download creates one operation.
 * Registry values the agent writes are read from a JSON file under the fixture root.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvaTra.Tests
{
    /// <summary>
    /// Firmware operations, agent and service-monitor software upgrade and the automatic
    /// service-tool firmware download.
    /// </summary>
    [Collection("agent")]
    public class FirmwareTests
    {
        /// <summary>
        /// The agent replaces the placeholder with the firmware folder: for t2csm_SM_CSM version
        /// 1.0 that is Firmware/t2csm_SM_CSM/1.0.
        /// </summary>
        private const string InstallPacket = "<InstallPacket><Repository>${firmwareRepositoryPath}</Repository></InstallPacket>";
        /// <summary>
        /// ${serialNumber} is filled with the device name, AG1000_SM here, and ${UpgradeStartTime}
        /// with the operation's hr_UpgradeStartTime.
        /// </summary>
        private const string UpgradeFile = "<Upgrade><Serial>${serialNumber}</Serial><Start>${UpgradeStartTime}</Start></Upgrade>";
        private readonly AgentFixture agent;

        public FirmwareTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void ServiceMonitorFirmwareFillsTheInstallFilesAndReusesTheDownload()
        {
            string sm = agent.DeviceId("AG1000_SM");
            // A known marker value, so the test can see the status change to Available.
            SetFirmwareStatus(sm, "t2-before");
            // The placeholder in the second entry name is filled as well, giving
            // AG1000_SM-1.0_upgrade.xml.
            string url = agent.UploadBinary("t2csm_SM_CSM-1.0.zip", Zip(
                ("t2csm_InstallPacket.xml", InstallPacket, false),
                ("${serialNumber}-1.0_upgrade.xml", UpgradeFile, false)));
            string packet = "site/ServiceMonitor/inbox/t2csm_InstallPacket.xml";
            string upgrade = "site/ServiceMonitor/inbox/AG1000_SM-1.0_upgrade.xml";

            string first = FirmwareOperation(sm, "t2csm_SM_CSM", "1.0", url, "2030-01-02T03:04:05");
            agent.WaitForStatus(first, "SUCCESSFUL");
            Assert.Equal(InstallPacket.Replace("${firmwareRepositoryPath}", Path.Combine("Firmware", "t2csm_SM_CSM", "1.0")), File.ReadAllText(packet));
            Assert.Equal("<Upgrade><Serial>AG1000_SM</Serial><Start>2030-01-02T03:04:05</Start></Upgrade>", File.ReadAllText(upgrade));
            // The download is kept as Firmware/<name>/<version>/<name>-<version>.zip.
            Assert.True(File.Exists("Firmware/t2csm_SM_CSM/1.0/t2csm_SM_CSM-1.0.zip"));
            Assert.Equal("Available", (string)agent.ManagedObject(sm)["hr_FirmwareUpgrade_Status"]);

            // Same name and version again: the files already in the firmware folder are used.
            File.Delete(packet);
            File.Delete(upgrade);
            SetFirmwareStatus(sm, "t2-again");
            string second = FirmwareOperation(sm, "t2csm_SM_CSM", "1.0", url, "2031-05-06T07:08:09");
            agent.WaitForStatus(second, "SUCCESSFUL");
            Assert.True(File.Exists(packet));
            Assert.Equal("<Upgrade><Serial>AG1000_SM</Serial><Start>2031-05-06T07:08:09</Start></Upgrade>", File.ReadAllText(upgrade));
            Assert.Equal("Available", (string)agent.ManagedObject(sm)["hr_FirmwareUpgrade_Status"]);
            // Exactly one GET of the binary across both operations shows that the second one used
            // the stored copy.
            Assert.Single(agent.Server.RequestLog, l => l.StartsWith("GET /inventory/binaries/" + BinaryId(url) + " "));
        }

        [Fact]
        public void FirmwareSkipsOtherNamesAndOnlyCsmOrRv700FirmwareSetsTheStatus()
        {
            string sm = agent.DeviceId("AG1000_SM");
            SetFirmwareStatus(sm, "t2-unchanged");
            // This name ends in _SM_PMP, which is neither of the two kinds that set the status, so
            // the firmware installs but the marker stays.
            string url = agent.UploadBinary("t2pmp_SM_PMP-2.0.zip", Zip(("t2pmp_InstallPacket.xml", InstallPacket, false)));

            // Created first; a name without a recognized suffix is skipped and stays PENDING.
            string other = FirmwareOperation(sm, "t2plain_firmware", "2.0", url, "");
            string pmp = FirmwareOperation(sm, "t2pmp_SM_PMP", "2.0", url, "");
            agent.WaitForStatus(pmp, "SUCCESSFUL");
            Assert.Equal(InstallPacket.Replace("${firmwareRepositoryPath}", Path.Combine("Firmware", "t2pmp_SM_PMP", "2.0")),
                File.ReadAllText("site/ServiceMonitor/inbox/t2pmp_InstallPacket.xml"));
            Assert.Equal("t2-unchanged", (string)agent.ManagedObject(sm)["hr_FirmwareUpgrade_Status"]);
            // The operation before it in the same list was looked at and left alone.
            Assert.Equal("PENDING", (string)agent.Operation(other)["status"]);
            Assert.False(Directory.Exists("Firmware/t2plain_firmware"));
        }

        [Fact]
        public async Task AutomaticServiceToolFirmwareIsDownloadedOnceAndInstalledOnTheServiceTool()
        {
            string st = agent.DeviceId("AG1000_ST");
            string url = agent.UploadBinary("t2tool_auto_ST_x-3.0.zip", Zip(("t2tool_InstallPacket.xml", InstallPacket, false)));
            // At first the firmware's file is not there yet: a later round downloads it once it is.
            string firmware = (string)agent.Post("inventory/managedObjects", new { type = "c8y_Firmware", name = "t2tool_auto_ST_x", version = "3.0", url = url + "-not-yet" })["id"];
            int rounds = RepositoryQueries();
            // Two more repository queries after the count ensure that at least one full round ran
            // with the broken URL.
            AgentFixture.WaitFor(() => RepositoryQueries() >= rounds + 2, "two firmware repository queries");
            // Setting the real URL on the firmware object lets a later round succeed.
            Assert.True((await agent.Http.PutAsync("inventory/managedObjects/" + firmware, new StringContent(new JObject { ["url"] = url }.ToString(), Encoding.UTF8, "application/json"))).IsSuccessStatusCode);

            AgentFixture.WaitFor(() => agent.Server.Operations.Any(o => (string)o["deviceId"] == st && (string)o["c8y_Firmware"]?["name"] == "t2tool_auto_ST_x"), "a firmware operation for the service tool");
            JObject operation = agent.Server.Operations.Single(o => (string)o["deviceId"] == st && (string)o["c8y_Firmware"]?["name"] == "t2tool_auto_ST_x");
            Assert.Equal("3.0", (string)operation["c8y_Firmware"]["version"]);
            Assert.Equal(url, (string)operation["c8y_Firmware"]["url"]);
            // For automatic operations the agent supplies an upgrade start time of its own.
            Assert.False(string.IsNullOrEmpty((string)operation["hr_UpgradeStartTime"]), "the operation's upgrade start time");
            agent.WaitForStatus((string)operation["id"], "SUCCESSFUL");
            Assert.Equal(InstallPacket.Replace("${firmwareRepositoryPath}", Path.Combine("Firmware", "t2tool_auto_ST_x", "3.0")),
                File.ReadAllText("site/ServiceTool/inbox/t2tool_InstallPacket.xml"));
            // The tool's firmware goes to the tool's inbox only.
            Assert.False(File.Exists("site/ServiceMonitor/inbox/t2tool_InstallPacket.xml"));

            // Two more rounds of the automatic download neither fetch it again nor ask for it again.
            rounds = RepositoryQueries();
            AgentFixture.WaitFor(() => RepositoryQueries() >= rounds + 2, "two more firmware repository queries");
            // The later rounds neither create a second operation nor fetch a second copy.
            Assert.Single(agent.Server.Operations, o => (string)o["c8y_Firmware"]?["name"] == "t2tool_auto_ST_x");
            Assert.Single(agent.Server.RequestLog, l => l.StartsWith("GET /inventory/binaries/" + BinaryId(url) + " "));
        }

        [Fact]
        public void AgentUpgradeRunsTheSetupQuietlyAndFlagsTheRegistry()
        {
            string sm = agent.DeviceId("AG1000_SM");
            string arguments = Path.Combine(agent.Root, "t2_agent_setup_arguments.txt");
            // The zipped setup.exe is a script that records its arguments and exits with 0.
            string url = agent.UploadBinary("t2_manual_AG-4.0.zip", Zip(("setup.exe", Script(arguments, 0), true)));

            string first = FirmwareOperation(sm, "t2_manual_AG", "4.0", url, "");
            agent.WaitForStatus(first, "SUCCESSFUL");
            // The setup has to run with the quiet switch /q.
            Assert.Equal("/q", File.ReadAllText(arguments).Trim());
            AssertUpgradeFlag(first);

            // Again with the setup already downloaded: it runs again, the flag names the new operation.
            File.Delete(arguments);
            string second = FirmwareOperation(sm, "t2_manual_AG", "4.0", url, "");
            agent.WaitForStatus(second, "SUCCESSFUL");
            Assert.Equal("/q", File.ReadAllText(arguments).Trim());
            AssertUpgradeFlag(second);
            // Both runs share one download.
            Assert.Single(agent.Server.RequestLog, l => l.StartsWith("GET /inventory/binaries/" + BinaryId(url) + " "));
        }

        [Fact]
        public void ServiceMonitorSoftwareUpgradeFollowsItsManifest()
        {
            string sm = agent.DeviceId("AG1000_SM");
            string arguments = Path.Combine(agent.Root, "t2_sm_setup_arguments.txt");
            string exe = agent.UploadBinary("t2_manual_SM_SOFTWARE-exe.zip", Zip(
                ("sm.ini", "{\"package-name\":\"sm\",\"type\":\"EXE\",\"filename\":\"setup.exe\",\"arguments\":\"/silent\"}", false),
                ("setup.exe", Script(arguments, 3), true)));
            string msi = agent.UploadBinary("t2_manual_SM_SOFTWARE-msi.zip", Zip(
                ("sm.ini", "{\"package-name\":\"sm\",\"type\":\"MSI\",\"filename\":\"sm-setup.msi\"}", false),
                ("sm-setup.msi", "not empty", false)));
            string unknown = agent.UploadBinary("t2_manual_SM_SOFTWARE-zip.zip", Zip(
                ("sm.ini", "{\"package-name\":\"sm\",\"type\":\"ZIP\",\"filename\":\"setup.exe\"}", false),
                ("setup.exe", "#!/bin/sh\nexit 0\n", true)));

            string failing = FirmwareOperation(sm, "t2_manual_SM_SOFTWARE", "exe", exe, "");
            string installed = FirmwareOperation(sm, "t2_manual_SM_SOFTWARE", "msi", msi, "");
            string refused = FirmwareOperation(sm, "t2_manual_SM_SOFTWARE", "zip", unknown, "");
            agent.WaitForStatus(failing, "FAILED");
            // The exit code 3 fails the operation, yet the script did run with the manifest's
            // /silent.
            Assert.Equal("/silent", File.ReadAllText(arguments).Trim());
            agent.WaitForStatus(installed, "SUCCESSFUL");
            agent.WaitForStatus(refused, "FAILED");
        }

        private string FirmwareOperation(string deviceId, string name, string version, string url, string startTime)
        {
            // An empty startTime leaves hr_UpgradeStartTime out of the operation altogether.
            var fragments = new JObject { ["c8y_Firmware"] = new JObject { ["name"] = name, ["version"] = version, ["url"] = url } };
            if (startTime != "")
            {
                fragments["hr_UpgradeStartTime"] = startTime;
            }
            return (string)agent.CreateOperation(deviceId, fragments)["id"];
        }

        private void SetFirmwareStatus(string deviceId, string status)
        {
            // Blocks on .Result; the PUT body carries only the status fragment.
            HttpResponseMessage response = agent.Http.PutAsync("inventory/managedObjects/" + deviceId,
                new StringContent(new JObject { ["hr_FirmwareUpgrade_Status"] = status }.ToString(), Encoding.UTF8, "application/json")).Result;
            Assert.True(response.IsSuccessStatusCode);
        }

        private void AssertUpgradeFlag(string operationId)
        {
            // The registry is kept as a JSON file of values under the fixture root. AgentUpgrade
            // must be "1" and AgentUpgradeOperationID must name the operation.
            JObject values = JObject.Parse(File.ReadAllText(Path.Combine(agent.Root, "registry/HKEY_CURRENT_USER/SOFTWARE/NorvaTra/PartnerConnect/values.json")));
            Assert.Equal("1", (string)values["AgentUpgrade"]);
            Assert.Equal(operationId, (string)values["AgentUpgradeOperationID"]);
        }

        private int RepositoryQueries() =>
            agent.Server.RequestLog.Count(l => l.StartsWith("GET /inventory/managedObjects?") && l.Contains("c8y_Firmware"));

        /// <summary>
        /// Takes the text after the last slash: ".../inventory/binaries/42" gives "42".
        /// </summary>
        private static string BinaryId(string url) => url.Substring(url.LastIndexOf('/') + 1);

        /// <summary>A shell script standing in for setup.exe: writes its arguments to a file, exits with the code.</summary>
        private static string Script(string argumentsFile, int exitCode) =>
            "#!/bin/sh\necho \"$@\" > '" + argumentsFile + "'\nexit " + exitCode + "\n";

        /// <summary>A zip of text entries; an executable entry keeps rwxr-xr-x when extracted.</summary>
        private static byte[] Zip(params (string Name, string Content, bool Executable)[] entries)
        {
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var (name, content, executable) in entries)
                {
                    ZipArchiveEntry entry = archive.CreateEntry(name);
                    if (executable)
                    {
                        // 0x8000 marks a regular file and octal 755 (493) is rwxr-xr-x. Their sum,
                        // 0x81ED, shifted into the upper 16 bits is where Unix zip tools keep the
                        // mode.
                        entry.ExternalAttributes = (0x8000 | Convert.ToInt32("755", 8)) << 16;
                    }
                    // Each writer is disposed before the next entry is created, since Create mode
                    // allows one open entry at a time.
                    using var writer = new StreamWriter(entry.Open());
                    writer.Write(content);
                }
            }
            // The archive is disposed first, so its central directory is in the stream before
            // ToArray.
            return stream.ToArray();
        }
    }
}
