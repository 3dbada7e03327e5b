/*
 * Builds the agent's periodic status measurement and its start-up report from readings of this
 * machine and this process. AgentReport samples processor times twice, one second apart, and turns
 * the differences into system and agent CPU percentages. It adds memory, free disk and working-set
 * figures. StartUpReport collects OS data, the installed software from the registry and the first
 * active network card. Both reports log any exception and return null.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using NorvaTra.JsonEntities;
using NorvaTra.RegistryAgent;
using Topshelf.Logging;

namespace NorvaTra.WmiAgent
{
    /// <summary>
    /// Readings of this machine for the agent status measurement and the start-up report, taken
    /// through .NET's own APIs.
    /// </summary>
    internal class WMIAgentOperations
    {
        private static readonly LogWriter _log = HostLogger.Get<WMIAgentOperations>();
        /// <summary>
        /// Divisors in bytes: 1 MB is 1048576 bytes and 1 GB is 1073741824.
        /// </summary>
        private const double MB = 1024 * 1024;
        private const double GB = MB * 1024;
        /// <summary>
        /// AgentReport blocks its caller this long on every call; both CPU figures are measured
        /// over this window.
        /// </summary>
        private static readonly TimeSpan CpuSampleTime = TimeSpan.FromSeconds(1);

        public static AgentInformationReport.Root AgentReport(string deviceId)
        {
            try
            {
                Process agent = Process.GetCurrentProcess();
                TimeSpan agentCpuStart = agent.TotalProcessorTime;
                (double idle, double total) systemCpuStart = SystemProcessorTimes();
                Thread.Sleep(CpuSampleTime);
                // Refresh drops the cached process data, so TotalProcessorTime and WorkingSet64
                // below are current.
                agent.Refresh();
                (double idle, double total) systemCpuEnd = SystemProcessorTimes();
                // Processor-milliseconds in one percent of the window: 1000 ms × 8 processors /
                // 100 = 80, so 40 ms of agent CPU time reads as 0.5%.
                double cpuCapacity = CpuSampleTime.TotalMilliseconds * Environment.ProcessorCount / 100;

                // GetGCMemoryInfo reports data from the last collection, so a full collection is
                // forced first to make the memory figure current.
                GC.Collect();
                GCMemoryInfo memory = GC.GetGCMemoryInfo();
                // Free space is read on the drive that holds the application folder.
                var storage = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(AgentCommon.AgentUtil.ApplicationPath())));

                // System CPU is the busy share of the window: idle rising by 700 against a total
                // rise of 1000 gives 100 − 70 = 30%. Available memory is total available bytes
                // minus the GC's memory load, e.g. 16384 MB minus 12288 MB gives 4096 MB.
                return new AgentInformationReport.Root
                {
                    type = "hr_AgentStatus",
                    time = DateTime.Now,
                    source = new AgentInformationReport.Source { id = deviceId },
                    hr_AgentStatus = new AgentInformationReport.HrAgentStatus
                    {
                        sysCPU = new AgentInformationReport.SysCPU { value = (int)Math.Round(100 - 100 * (systemCpuEnd.idle - systemCpuStart.idle) / (systemCpuEnd.total - systemCpuStart.total)), unit = "%" },
                        sysAvblMemory = new AgentInformationReport.SysAvblMemory { value = Math.Round((memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes) / MB, 2), unit = "MB" },
                        sysAvblStorage = new AgentInformationReport.SysAvblStorage { value = Math.Round(storage.AvailableFreeSpace / GB, 2), unit = "GB" },
                        agentCPU = new AgentInformationReport.AgentCPU { value = Math.Round((agent.TotalProcessorTime - agentCpuStart).TotalMilliseconds / cpuCapacity, 2), unit = "%" },
                        agentMemory = new AgentInformationReport.AgentMemory { value = Math.Round(agent.WorkingSet64 / MB, 2), unit = "MB" }
                    }
                };
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return null;
            }
        }

        public static AgentStartUpReport.Root StartUpReport()
        {
            try
            {
                // The first card that is up and not loopback, in the order the OS lists cards. If
                // there is none, every LAN field is null and enabled is 0.
                NetworkInterface card = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                // Only an IPv4 address is taken, so a card with only IPv6 gives a null ip and
                // netmask.
                UnicastIPAddressInformation address = card?.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                // Uptime comes from TickCount64 formatted as d.hh:mm:ss, e.g. 90061000 ms gives
                // "1.01:01:01".
                return new AgentStartUpReport.Root
                {
                    hr_OSArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                    hr_OSLocale = CultureInfo.CurrentCulture.Name,
                    hr_SystemUptime = TimeSpan.FromMilliseconds(Environment.TickCount64).ToString(@"d\.hh\:mm\:ss"),
                    c8y_SoftwareList = RegistryOperations.ReadInstalledSoftware()
                        .Select(s => new AgentStartUpReport.C8ySoftwareList { name = s[0], version = s[1] }).ToList(),
                    c8y_Network = new AgentStartUpReport.c8y_Network
                    {
                        c8y_LAN = new AgentStartUpReport.c8y_LAN
                        {
                            name = card?.Name,
                            ip = address?.Address.ToString(),
                            netmask = address?.IPv4Mask.ToString(),
                            mac = card?.GetPhysicalAddress().ToString(),
                            enabled = card != null ? 1 : 0
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The machine's idle and total processor time since it started, over all processors, in
        /// the system's own units: GetSystemTimes on Windows (kernel time includes idle time), the
        /// first line of /proc/stat elsewhere (user, nice, system, idle, iowait, irq, softirq, steal).
        /// </summary>
        private static (double idle, double total) SystemProcessorTimes()
        {
            if (OperatingSystem.IsWindows())
            {
                GetSystemTimes(out long idle, out long kernel, out long user);
                return (idle, kernel + user);
            }
            // The fields after the "cpu" label are parsed with the invariant culture and the first
            // eight are kept. Their sum is the total, so steal time counts toward it.
            double[] cpu = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Skip(1).Take(8).Select(t => double.Parse(t, CultureInfo.InvariantCulture)).ToArray();
            // iowait counts as idle, e.g. idle 700 and iowait 50 give 750.
            return (cpu[3] + cpu[4], cpu.Sum());
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    }
}
