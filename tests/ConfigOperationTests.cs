/*
 * Creates configuration operations on the platform through the shared agent fixture and waits
 * until the agent marks them SUCCESSFUL, FAILED or EXECUTING, or leaves them PENDING. It then
 * inspects what the agent wrote into the service-monitor inbox. Download-config cases check the
 * install packet XML and, for the zipped device type, an outer zip holding a transfer descriptor
 * and an inner zip with the config bytes. Settings cases check an XML file built from key/value
 * lines, and log cases check request files. Cases that must stay PENDING are asserted only after a
 * later operation shows that a poll has gone by.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NorvaTra.Tests
{
    /// <summary>
    /// Download-config operations (install packets), service-monitor configuration (settings XML)
    /// and device log requests (request file), driven through the platform stand-in and checked in
    /// the service-monitor inbox.
    /// </summary>
    [Collection("agent")]
    public class ConfigOperationTests
    {
        /// <summary>
        /// A relative path, resolved against the working directory like the ConfigurationFiles
        /// paths that packets name.
        /// </summary>
        private const string Inbox = "site/ServiceMonitor/inbox";
        /// <summary>
        /// The fixture is shared by every class in the "agent" collection, and xUnit runs those
        /// classes one after another, so files one test leaves in the inbox are seen by the next;
        /// the helpers therefore filter by file name and content.
        /// </summary>
        private readonly AgentFixture agent;

        public ConfigOperationTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void DownloadConfigForConnexSpotMonitorWritesInstallPacketAndMarksConfigAvailable()
        {
            string csm = agent.MedicalDevice("CONNEX SPOT MONITOR", "5002");
            byte[] content = Encoding.ASCII.GetBytes("csm config 5002");
            // UploadBinary returns the binary's URL, which the operation carries for the agent to
            // download.
            string opId = DownloadConfig(csm, agent.UploadBinary("cfg5002.bin", content), "dump5002");

            agent.WaitForStatus(opId, "SUCCESSFUL");
            // The monitor type's packet name carries an all-zero date-time part instead of the
            // current time, so the test can name the file outright.
            string packet = Inbox + "/CONNEX SPOT MONITOR-00000000-000000.5002_InstallPacket.xml";
            Assert.True(File.Exists(packet), packet);
            XElement xml = XElement.Load(packet);
            Assert.Equal("CONNEX SPOT MONITOR", (string)xml.Element("DeviceType"));
            Assert.Equal("5002", (string)xml.Element("SerialNumber"));
            Assert.Equal("cfg5002.bin", (string)xml.Element("ConfigurationFile"));
            string downloaded = (string)xml.Element("ConfigurationFilePath");
            Assert.Equal(Path.Combine("ConfigurationFiles", "CONNEX SPOT MONITOR", "cfg5002.bin"), downloaded);
            Assert.Equal(content, File.ReadAllBytes(downloaded));
            // The status can show up on the managed object after the operation is already
            // SUCCESSFUL, so it is polled rather than read once.
            AgentFixture.WaitFor(() => (string)agent.ManagedObject(csm)["hr_ConfigUpdate_Status"] == "Available", "config status Available");
            Assert.Equal("dump5002", (string)agent.ManagedObject(csm)["c8y_ConfigurationDump"]["id"]);
        }

        [Fact]
        public void DownloadConfigForPmpWritesInstallPacketAndZipHoldingTheConfig()
        {
            string pmp = agent.MedicalDevice("PMP", "5001");
            byte[] content = Encoding.ASCII.GetBytes("pmp config 5001");
            string opId = DownloadConfig(pmp, agent.UploadBinary("cfg5001.bin", content), "dump5001");

            agent.WaitForStatus(opId, "SUCCESSFUL");
            // The stamp is not known beforehand; PmpPacket takes it from the ConfigurationFile
            // name inside the packet.
            var (packet, stamp) = PmpPacket("5001", "cfg5001.bin");
            Assert.Equal(Inbox + "/PMP-" + stamp + ".5001_InstallPacket.xml", packet);
            // The stamp has the form yyyyMMdd-HHmmss and is checked against UTC, allowing up to
            // ten minutes of age.
            Assert.InRange(DateTime.ParseExact(stamp, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow);
            XElement xml = XElement.Load(packet);
            Assert.Equal("PMP", (string)xml.Element("DeviceType"));
            Assert.Equal("5001", (string)xml.Element("SerialNumber"));
            Assert.Equal("cfg5001.bin_" + stamp + "-5001.zip", (string)xml.Element("ConfigurationFile"));
            Assert.Equal("cfg5001.bin_" + stamp + "-5001", (string)xml.Element("Sequence"));
            string zip = Inbox + "/cfg5001.bin_" + stamp + "-5001.zip";
            Assert.True(File.Exists(zip), zip);
            Assert.Equal("cfg5001.bin_" + stamp + "-5001.zip", ZippedTransferArchive(zip));
            Assert.Equal(content, ZippedConfig(zip, "cfg5001.bin_" + stamp + ".zip"));
            // The ?. operator is needed because the dump fragment can be missing until the agent
            // updates the device.
            AgentFixture.WaitFor(() => (string)agent.ManagedObject(pmp)["c8y_ConfigurationDump"]?["id"] == "dump5001", "configuration dump id on the PMP device");
            // Only the monitor type gets the "Available" status.
            Assert.Null(agent.ManagedObject(pmp)["hr_ConfigUpdate_Status"]);

            // A later configuration of the same device gets a packet of its own: the first one stays.
            string later = DownloadConfig(pmp, agent.UploadBinary("cfg5001.bin", content), "dump5001b");
            agent.WaitForStatus(later, "SUCCESSFUL");
            // Only packets for this download file are counted. Other files for serial 5001, and
            // the custom-data packets ending in 5001C_, do not change the expected two.
            Assert.Equal(2, Directory.GetFiles(Inbox, "PMP-*.5001_InstallPacket.xml").Count(f => ((string)XElement.Load(f).Element("ConfigurationFile")).StartsWith("cfg5001.bin_")));
            // The first packet still names the first archive, so the second run did not overwrite
            // it.
            Assert.Equal("cfg5001.bin_" + stamp + "-5001.zip", (string)XElement.Load(packet).Element("ConfigurationFile"));
            Assert.True(File.Exists(zip), zip);
        }

        [Fact]
        public void PmpCustomDataConfigGetsItsOwnPacketNameAndCSuffixedZip()
        {
            string pmp = agent.MedicalDevice("PMP", "5001");
            byte[] content = Encoding.ASCII.GetBytes("<CustomData id=\"5001\"/>");
            string opId = DownloadConfig(pmp, agent.UploadBinary("cfg5001_CustomData.xml.settings", content), "dump5001c");

            agent.WaitForStatus(opId, "SUCCESSFUL");
            var (packet, stamp) = PmpPacket("5001C", "cfg5001_CustomData.xml.settings");
            // Only the date part of the packet name is tied to the archive stamp; its time part
            // may be any six digits.
            Assert.Matches("^" + Inbox + "/PMP-" + stamp.Substring(0, 8) + @"-\d{6}\.5001C_InstallPacket\.xml$", packet);
            XElement xml = XElement.Load(packet);
            // In the zip name the "C" follows the serial, but the Sequence keeps the plain serial.
            Assert.Equal("cfg5001_CustomData.xml.settings_" + stamp + "-5001C.zip", (string)xml.Element("ConfigurationFile"));
            Assert.Equal("cfg5001_CustomData.xml.settings_" + stamp + "-5001", (string)xml.Element("Sequence"));
            string zip = Inbox + "/cfg5001_CustomData.xml.settings_" + stamp + "-5001C.zip";
            Assert.True(File.Exists(zip), zip);
            // The transfer descriptor names the archive without the "C".
            Assert.Equal("cfg5001_CustomData.xml.settings_" + stamp + "-5001.zip", ZippedTransferArchive(zip));
            Assert.Equal(content, ZippedConfig(zip, "cfg5001_CustomData.xml.settings_" + stamp + ".zip"));
        }

        [Fact]
        public void DownloadConfigOperationsThatCannotBePackedStayPending()
        {
            string pmp = agent.MedicalDevice("PMP", "5001");
            string rv700 = agent.MedicalDevice("RV700", "5003");
            // Three operations the agent must not pack: one for a device type it does not pack,
            // one with an empty dump id, and one whose URL carries a binary id that UploadBinary
            // never returned.
            string otherType = DownloadConfig(rv700, agent.UploadBinary("cfg5003.bin", new byte[] { 3 }), "dump5003");
            string noDumpId = DownloadConfig(pmp, agent.UploadBinary("nodump5001.bin", new byte[] { 1 }), "");
            string missingFile = DownloadConfig(pmp, agent.Http.BaseAddress + "inventory/binaries/999999999", "dump5001x");

            // PENDING only means something once a poll has covered these operations, so the test
            // waits for a later operation first.
            ConfigPollPassed();
            Assert.Equal("PENDING", (string)agent.Operation(otherType)["status"]);
            Assert.Equal("PENDING", (string)agent.Operation(noDumpId)["status"]);
            Assert.Equal("PENDING", (string)agent.Operation(missingFile)["status"]);
            // Nothing may be written for them either: no packet for the third device type and no
            // archive for the file that has no dump id.
            Assert.False(File.Exists(Inbox + "/RV700-00000000-000000.5003_InstallPacket.xml"));
            Assert.Empty(Directory.GetFiles(Inbox, "nodump5001.bin_*"));
        }

        [Fact]
        public void DownloadConfigForDeviceTypeLeavingTheOutputFolderDownloadsNothing()
        {
            string device = agent.Post("inventory/managedObjects", new { name = "esc5050", c8y_IsDevice = new { } })["id"].ToString();
            agent.Post("inventory/managedObjects/" + agent.AgentId + "/childDevices", new { managedObject = new { id = device } });
            // The external id follows the <type>_<serial> form used for medical devices, here with
            // ".." in the place of the type.
            agent.Post("identity/globalIds/" + device + "/externalIds", new { externalId = ".._5050", type = "c8y_Serial" });
            string opId = DownloadConfig(device, agent.UploadBinary("esc5050.bin", new byte[] { 5 }), "dump5050");

            ConfigPollPassed();
            Assert.Equal("PENDING", (string)agent.Operation(opId)["status"]);
            // "ConfigurationFiles/.." is the working folder itself.
            Assert.False(File.Exists("esc5050.bin"));
        }

        [Fact]
        public void ServiceMonitorConfigurationWritesSettingsFileFromTemplate()
        {
            string sm = agent.DeviceId("AG1000_SM");
            // The config text is made of newline-separated "Key = Value" lines. The address
            // contains its own "=" in "site=north", so the expected value shows that only the
            // first separator splits key from value.
            string opId = agent.CreateOperation(sm, new { c8y_Configuration = new { config = "ServerAddress = https://10.1.2.3/sm?site=north\nServerPort = 443\nLogLevel = Debug" } })["id"].ToString();

            agent.WaitForStatus(opId, "SUCCESSFUL");
            // Single also asserts that exactly one settings file holds this address.
            string file = SettingsFiles().Single(f => File.ReadAllText(f).Contains("10.1.2.3"));
            // The file name begins with a yyyyMMdd-HHmmss time in its first 15 characters; more
            // digits follow before _settings.xml (see SettingsFiles).
            string time = Path.GetFileName(file).Substring(0, 15);
            Assert.InRange(DateTime.ParseExact(time, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow);
            XElement xml = XElement.Load(file);
            Assert.Equal("Settings", xml.Name.LocalName);
            Assert.Equal("https://10.1.2.3/sm?site=north", (string)xml.Element("ServerAddress"));
            Assert.Equal("443", (string)xml.Element("ServerPort"));
            Assert.Equal("Debug", (string)xml.Element("LogLevel"));
            // Elements the configuration does not name keep the template's (empty) text.
            Assert.Equal("", (string)xml.Element("PollingInterval"));
            Assert.Equal("", (string)xml.Element("RetentionDays"));

            // Without the monitor's inbox no file can be written: the operation fails rather than staying EXECUTING.
            Directory.Move(Inbox, Inbox + ".away");
            try
            {
                string failed = agent.CreateOperation(sm, new { c8y_Configuration = new { config = "LogLevel = Info" } })["id"].ToString();
                agent.WaitForStatus(failed, "FAILED");
            }
            finally
            {
                Directory.Move(Inbox + ".away", Inbox);
            }
        }

        [Fact]
        public void ConfigurationForOtherDeviceOrWithoutTextStaysPending()
        {
            string pmp = agent.MedicalDevice("PMP", "5001");
            string sm = agent.DeviceId("AG1000_SM");
            // Three operations are created at once: a configuration on a device other than the
            // service monitor, one with empty text, and a valid one. The valid one succeeding
            // shows that the poll has passed the first two.
            string onPmp = agent.CreateOperation(pmp, new { c8y_Configuration = new { config = "ServerAddress = 10.9.8.7" } })["id"].ToString();
            string empty = agent.CreateOperation(sm, new { c8y_Configuration = new { config = "" } })["id"].ToString();
            string later = agent.CreateOperation(sm, new { c8y_Configuration = new { config = "ServerAddress = 10.4.5.6" } })["id"].ToString();

            agent.WaitForStatus(later, "SUCCESSFUL");
            Assert.Equal("PENDING", (string)agent.Operation(onPmp)["status"]);
            Assert.Equal("PENDING", (string)agent.Operation(empty)["status"]);
            // The text sent to the medical device must not end up in any settings file.
            Assert.DoesNotContain(SettingsFiles(), f => File.ReadAllText(f).Contains("10.9.8.7"));
        }

        [Fact]
        public void PmpLogRequestIsExecutingAndWritesRequestFile()
        {
            string pmp = agent.MedicalDevice("PMP", "5001");
            string file = Inbox + "/PMP-5001_logrequest.xml";
            // Deleting the file first keeps one left by an earlier test from satisfying the wait.
            File.Delete(file);
            string opId = agent.CreateOperation(pmp, new { c8y_LogfileRequest = new { logFile = "PMP device log" } })["id"].ToString();

            agent.WaitForStatus(opId, "EXECUTING");
            AgentFixture.WaitFor(() => File.Exists(file), file);
            // File.Exists turns true as soon as the file is created, which can be before it is
            // fully written; LoadWhenComplete waits for a complete file.
            XElement xml = LoadWhenComplete(file);
            Assert.Equal("PMP", (string)xml.Element("DeviceType"));
            AssertRecentRequestTime(xml);
        }

        [Fact]
        public void LogRequestFileNameAndContentFollowTheRequestedType()
        {
            string pmp = agent.MedicalDevice("PMP", "5001");
            string rv700 = agent.MedicalDevice("RV700", "5003");
            string rvFile = Inbox + "/RV700-5003_logrequest.xml";
            // otherFile and emptyFile use the device-id form of name. All three files are deleted
            // so that stale copies can neither pass nor fail the checks.
            string otherFile = Inbox + "/" + pmp + "-5001_logrequest.xml", emptyFile = Inbox + "/" + rv700 + "-5003_logrequest.xml";
            foreach (string f in new[] { rvFile, otherFile, emptyFile }) File.Delete(f);
            // This request is created first, so it is asserted EXECUTING only after the later
            // request's file has appeared.
            string empty = agent.CreateOperation(rv700, new { c8y_LogfileRequest = new { logFile = "" } })["id"].ToString();
            agent.CreateOperation(pmp, new { c8y_LogfileRequest = new { logFile = "XYZ device log" } });
            agent.CreateOperation(rv700, new { c8y_LogfileRequest = new { logFile = "RV700 device log" } });

            AgentFixture.WaitFor(() => File.Exists(rvFile), rvFile);
            XElement rv = LoadWhenComplete(rvFile);
            Assert.Equal("RV700", (string)rv.Element("DeviceType"));
            // A request naming this type's log asks for all logs.
            Assert.Equal("All", (string)rv.Element("Logs"));
            AssertRecentRequestTime(rv);
            // An unknown type gets the "<deviceId>-<serial>" name.
            AssertRecentRequestTime(LoadWhenComplete(otherFile));
            // A request without a log file name is taken (EXECUTING) but writes nothing.
            Assert.Equal("EXECUTING", (string)agent.Operation(empty)["status"]);
            Assert.False(File.Exists(emptyFile), emptyFile);
        }

        private string DownloadConfig(string deviceId, string url, string dumpId)
        {
            // The anonymous member url becomes the JSON property "url". The method returns the
            // operation id from the server's response.
            return agent.CreateOperation(deviceId, new { c8y_DownloadConfigFile = new { url, c8y_ConfigurationDump = new { id = dumpId } } })["id"].ToString();
        }

        /// <summary>
        /// Waits until a download-config operation created now (for a device of its own) has been packed: every operation
        /// created before it has then been through the config poll at least once.
        /// </summary>
        private void ConfigPollPassed()
        {
            string csm = agent.MedicalDevice("CONNEX SPOT MONITOR", "5012");
            // Waiting for SUCCESSFUL, not for a file, keeps this check independent of how packets
            // are named.
            agent.WaitForStatus(DownloadConfig(csm, agent.UploadBinary("signal5012.bin", new byte[] { 2 }), "signal5012"), "SUCCESSFUL");
        }

        private static string[] SettingsFiles()
        {
            // GetFiles pre-filters on *_settings.xml. The regex then keeps only names made of 8
            // digits, a dash and 12 digits, so any other settings file is ignored.
            return Directory.GetFiles(Inbox, "*_settings.xml").Where(f => Regex.IsMatch(Path.GetFileName(f), @"^\d{8}-\d{12}_settings\.xml$")).ToArray();
        }

        /// <summary>
        /// The PMP packet of that serial ("5001", or "5001C" for custom data) that installs the download file, with the
        /// date and time part of its archive names.
        /// </summary>
        private static (string Packet, string Stamp) PmpPacket(string serial, string downloadFile)
        {
            // The search covers only packets of the zipped type with this serial, and the loop
            // returns the first one whose ConfigurationFile begins with the download file name, an
            // underscore, a stamp and a dash.
            foreach (string packet in Directory.GetFiles(Inbox, "PMP-*." + serial + "_InstallPacket.xml"))
            {
                // Regex.Escape keeps the dots in names such as cfg5001.bin literal. Group 1
                // captures the stamp: 8 digits, a dash and 6 digits.
                Match name = Regex.Match((string)XElement.Load(packet).Element("ConfigurationFile"), "^" + Regex.Escape(downloadFile) + @"_(\d{8}-\d{6})-");
                if (name.Success)
                {
                    return (packet, name.Groups[1].Value);
                }
            }
            // Assert.Fail throws, so the tuple after it is never returned.
            Assert.Fail("no PMP packet for " + downloadFile);
            return (null, null);
        }

        private static string ZippedTransferArchive(string zip)
        {
            using ZipArchive archive = ZipFile.OpenRead(zip);
            using Stream stream = archive.GetEntry("FileTransfer.xml").Open();
            // The outer zip holds FileTransfer.xml, whose Archive element names the transfer's
            // archive.
            return (string)XElement.Load(stream).Element("Archive");
        }

        private static byte[] ZippedConfig(string zip, string innerName)
        {
            using ZipArchive archive = ZipFile.OpenRead(zip);
            // The inner zip entry is copied into a MemoryStream, which then backs a second
            // ZipArchive.
            var inner = new MemoryStream();
            using (Stream stream = archive.GetEntry(innerName).Open())
            {
                stream.CopyTo(inner);
            }
            using ZipArchive innerArchive = new ZipArchive(inner);
            var config = new MemoryStream();
            // The config bytes sit under the fixed entry name CONFIG.PMP, whatever the downloaded
            // file was called.
            using (Stream stream = innerArchive.GetEntry("CONFIG.PMP").Open())
            {
                stream.CopyTo(config);
            }
            return config.ToArray();
        }

        /// <summary>The request file, read once the agent has finished writing it.</summary>
        private static XElement LoadWhenComplete(string file)
        {
            XElement xml = null;
            // The lambda returns false to keep waiting: on IOException while the file is still
            // held, and on XmlException while it is only partly written. Other exceptions are not
            // caught here.
            AgentFixture.WaitFor(() =>
            {
                try
                {
                    xml = XElement.Load(file);
                    return true;
                }
                catch (Exception e) when (e is IOException || e is System.Xml.XmlException)
                {
                    return false;
                }
            }, "complete " + file);
            return xml;
        }

        private static void AssertRecentRequestTime(XElement request)
        {
            // RequestTime has the day first and a 12-hour clock with an AM/PM marker, so it is
            // parsed with the en-US culture to read that marker.
            DateTime time = DateTime.ParseExact((string)request.Element("RequestTime"), "dd/MM/yyyy hh:mm:ss tt", CultureInfo.CreateSpecificCulture("en-US"));
            // The accepted window runs from ten minutes before to one minute after the current UTC
            // time.
            Assert.InRange(time, DateTime.UtcNow.AddMinutes(-10), DateTime.UtcNow.AddMinutes(1));
        }
    }
}
