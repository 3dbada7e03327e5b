/*
 * Checks how the agent handles .reg files for the Mirorio cardio device, against the shared agent
 * fixture and its test server. Two tests create firmware operations that carry a file name and a
 * binary URL. They wait for the operation to end, then check whether the file landed in
 * site/Mirorio/download. The third test drops a .reg file into site/Mirorio/cardio and follows it
 * through the server: the stored binary, the configuration dump that replaces an older one, and
 * the firmware operation for the cardio, which downloads the same bytes.
 */
using System.IO;
using System.Linq;
using System.Text;
using Cumulocity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvaTra.Tests
{
    /// <summary>Mirorio .reg files: download and import, upload from the cardio folder.</summary>
    [Collection("agent")]
    public class MirorioTests
    {
        /// <summary>
        /// A minimal registry export with one value, t2. The third test swaps that value line so
        /// that its upload has bytes no other test produces, and the stored binary can then be
        /// found by content alone.
        /// </summary>
        private const string RegFile = "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_CURRENT_USER\\Software\\Mirorio\\Cardio]\r\n\"t2\"=\"1\"\r\n";
        private readonly AgentFixture agent;

        public MirorioTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void RegFileOperationIsDownloadedAndImported()
        {
            string cardio = agent.DeviceId("AG1000_Mirorio_Cardio");
            // The content is stored on the server first, so the operation's URL points at a binary
            // the agent can actually fetch.
            string url = agent.UploadBinary("t2cardio.reg", Encoding.UTF8.GetBytes(RegFile));

            string operation = RegOperation(cardio, "t2cardio.reg", url);
            agent.WaitForStatus(operation, "SUCCESSFUL");
            // This path is relative, so it resolves against the test process's working directory,
            // while the cardio folder in the third test is built from agent.Root.
            Assert.Equal(RegFile, File.ReadAllText("site/Mirorio/download/t2cardio.reg"));
        }

        [Fact]
        public void RegFileThatCannotBeDownloadedFailsTheOperation()
        {
            string cardio = agent.DeviceId("AG1000_Mirorio_Cardio");
            // The URL names a binary id this test never uploaded, so the download is expected to
            // fail, leave the operation FAILED and write no file.
            string missing = RegOperation(cardio, "t2missing.reg", agent.Server.BaseUrl + "inventory/binaries/99999999");
            agent.WaitForStatus(missing, "FAILED");
            Assert.False(File.Exists("site/Mirorio/download/t2missing.reg"));
        }

        [Fact]
        public void RegFileInTheCardioFolderReplacesTheConfigurationDumpAndReachesTheCardio()
        {
            string cardio = agent.DeviceId("AG1000_Mirorio_Cardio");
            // An existing dump with the same deviceType. Once the new upload replaces it, it must
            // be gone from the server, as checked below.
            string older = (string)agent.Post("inventory/managedObjects", new
            {
                type = "c8y_ConfigurationDump", deviceType = "Mirorio Cardio", name = "t2older.reg", url = agent.Server.BaseUrl + "inventory/binaries/1"
            })["id"];
            byte[] content = Encoding.UTF8.GetBytes(RegFile.Replace("\"t2\"=\"1\"", "\"t2upload\"=\"3001\""));
            string folder = Path.Combine(agent.Root, "site/Mirorio/cardio");
            // The file is written under a .tmp name and then renamed, so a scan of the folder only
            // ever sees the finished .reg file.
            File.WriteAllBytes(Path.Combine(folder, "t2upload.tmp"), content);
            File.Move(Path.Combine(folder, "t2upload.tmp"), Path.Combine(folder, "t2upload.reg"));

            // The upload is matched by its bytes rather than its name, because the stored name is
            // read back from the binary for the final download check.
            AgentFixture.WaitFor(() => agent.Server.Binaries.Any(b => b.Content.SequenceEqual(content)), "the upload of t2upload.reg", 60);
            StoredBinary binary = agent.Server.Binaries.Single(b => b.Content.SequenceEqual(content));
            string url = (string)binary.ManagedObject["self"];
            // The bulk operation is tied to the upload by its c8y_Firmware.url, which must equal
            // the stored binary's self URL.
            AgentFixture.WaitFor(() => agent.Server.Operations.Any(o => (string)o["deviceId"] == cardio && (string)o["c8y_Firmware"]?["url"] == url), "the bulk operation for the cardio");
            JObject operation = agent.Server.Operations.Single(o => (string)o["deviceId"] == cardio && (string)o["c8y_Firmware"]?["url"] == url);

            // The agent removes the source file from the cardio folder once it has been uploaded.
            Assert.False(File.Exists(Path.Combine(folder, "t2upload.reg")));
            Assert.DoesNotContain(agent.Server.ManagedObjects, m => (string)m["id"] == older);
            JObject dump = agent.Server.ManagedObjects.Single(m => (string)m["type"] == "c8y_ConfigurationDump" && (string)m["url"] == url);
            Assert.Equal("Mirorio Cardio", (string)dump["deviceType"]);
            // The firmware name in the operation must be the name the agent gave the new dump.
            Assert.Equal((string)dump["name"], (string)operation["c8y_Firmware"]["name"]);

            agent.WaitForStatus((string)operation["id"], "SUCCESSFUL");
            // The file is downloaded back under the binary's stored name with unchanged bytes,
            // which proves the whole round trip.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine("site/Mirorio/download", binary.Name)));
        }

        /// <summary>
        /// Creates a c8y_Firmware operation with the given name and url and returns the new
        /// operation's id.
        /// </summary>
        private string RegOperation(string deviceId, string name, string url) =>
            (string)agent.CreateOperation(deviceId, new { description = "t2 " + name, c8y_Firmware = new { name, url } })["id"];
    }
}
