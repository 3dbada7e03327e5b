/*
 * Posts restart and firmware cancellation operations to the test server and checks the results the
 * agent leaves behind: its service state files, its registry values and the upgrade file in the
 * ServiceMonitor inbox. The registry is a set of files under agent.Root, which RestartValues
 * reads. An agent restart is finished in two steps. First the agent flags the restart and leaves
 * the operation EXECUTING. Then the test calls the startup check itself, which must mark the
 * operation SUCCESSFUL and reset the flags.
 */
using System.IO;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using NorvaTra.RegistryAgent;
using Xunit;

namespace NorvaTra.Tests
{
    /// <summary>
    /// Restart operations and firmware cancellation, posted to the platform stand-in the way the
    /// platform's UI does.
    /// </summary>
    [Collection("agent")]
    public class RestartTests
    {
        /// <summary>
        /// The file is deleted before the cancellation is posted, so its presence afterwards proves
        /// that this run wrote it.
        /// </summary>
        private const string CancelFile = "site/ServiceMonitor/inbox/AG1000_SM-00000000-000000_upgrade.xml";
        private readonly AgentFixture agent;

        public RestartTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void ServiceMonitorRestartRestartsItsServiceAndSucceeds()
        {
            // The service's state is kept as text in a file of the file-backed registry, and it
            // reads Running once the service is up again.
            string stateFile = Path.Combine(agent.Root, "registry/services/RenbeTor.ServiceMonitor");
            string opId = (string)agent.CreateOperation(agent.DeviceId("AG1000_SM"), new { c8y_Restart = new { } })["id"];

            agent.WaitForStatus(opId, "SUCCESSFUL");
            AgentFixture.WaitFor(() => File.Exists(stateFile) && File.ReadAllText(stateFile).Trim() == "Running", "the service monitor running again");
            // The agent must have reported EXECUTING, and the server accepted it, before the
            // operation could end.
            Assert.Contains(agent.Server.RequestLog, l => l.StartsWith("PUT /devicecontrol/operations/" + opId + " 200") && l.Contains("EXECUTING"));
        }

        [Fact]
        public void AgentRestartIsFlaggedAndCompletedByTheNextStart()
        {
            string opId = (string)agent.CreateOperation(agent.AgentId, new { c8y_Restart = new { } })["id"];

            // The operation stays EXECUTING while the restart is pending, and the registry holds
            // its id together with AgentRestartService 1.
            agent.WaitForStatus(opId, "EXECUTING");
            AgentFixture.WaitFor(() => (string)RestartValues()?["operationID"] == opId, "the restart flag in the registry");
            Assert.Equal("1", (string)RestartValues()["AgentRestartService"]);
            AgentFixture.WaitFor(() => File.Exists(Path.Combine(agent.Root, "registry/services/PartnerConnect")), "the agent service restarted");
            Assert.Equal("EXECUTING", (string)agent.Operation(opId)["status"]);

            // The test runs the startup check in its own process, as the next start of the agent
            // would, to complete the pending restart.
            RegistryOperations.CheckIfRestartOperationInitiated(PartnerConnectSA.AgentCredentials);

            Assert.Equal("SUCCESSFUL", (string)agent.Operation(opId)["status"]);
            // Both values are reset to "0", so a later start does not complete the same operation
            // again.
            Assert.Equal("0", (string)RestartValues()["AgentRestartService"]);
            Assert.Equal("0", (string)RestartValues()["operationID"]);
        }

        [Fact]
        public void FirmwareCancellationWritesAnEmptyUpgradeFileForTheServiceMonitor()
        {
            File.Delete(CancelFile);
            // A cancellation carries the firmware it cancels; the firmware task must leave it alone.
            string opId = (string)agent.CreateOperation(agent.DeviceId("AG1000_SM"),
                new { c8y_Firmware = new { name = "t6cancel_SM_CSM", version = "1.0" }, hr_FirmwareCancellation = new { } })["id"];

            agent.WaitForStatus(opId, "SUCCESSFUL");
            Assert.True(File.Exists(CancelFile));
            XElement upgrade = XDocument.Load(CancelFile).Root;
            Assert.Equal("Upgrade_Information", upgrade.Name.LocalName);
            Assert.Equal("AG1000_SM", (string)upgrade.Element("Serial_Number"));
            // The NULL start time and the empty firmware version are what mark this upgrade file
            // as a cancellation.
            Assert.Equal("NULL", (string)upgrade.Element("UpgradeStartTime"));
            Assert.Equal("", (string)upgrade.Element("Firmware_Version"));
        }

        /// <summary>
        /// Returns the PartnerConnect registry values, or null while the file is missing or cannot
        /// be read, so WaitFor keeps polling. A file whose JSON cannot be parsed still throws.
        /// </summary>
        private JObject RestartValues()
        {
            string file = Path.Combine(agent.Root, "registry/HKEY_CURRENT_USER/SOFTWARE/NorvaTra/PartnerConnect/values.json");
            try
            {
                return JObject.Parse(File.ReadAllText(file));
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
