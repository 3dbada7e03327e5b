using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using NorvaTra.JsonEntities;
using NorvaTra.RegistryAgent;

namespace NorvaTra.WmiAgent
{
    /// <summary>
    /// Readings of this machine for the agent status measurement and the start-up report, taken
    /// through .NET's own APIs.
    /// </summary>
    internal class WMIAgentOperations
    {
        private const double MB = 1024 * 1024;
        private const double GB = MB * 1024;
        private static readonly TimeSpan CpuSampleTime = TimeSpan.FromSeconds(1);

        public static AgentInformationReport.Root AgentReport(string deviceId)
        {
            Process agent = Process.GetCurrentProcess();
            TimeSpan agentCpuStart = agent.TotalProcessorTime;
            TimeSpan systemCpuStart = SystemProcessorTime();
            Thread.Sleep(CpuSampleTime);
            agent.Refresh();
            double cpuCapacity = CpuSampleTime.TotalMilliseconds * Environment.ProcessorCount / 100;

            GC.Collect();
            GCMemoryInfo memory = GC.GetGCMemoryInfo();
            var storage = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(AgentCommon.AgentUtil.ApplicationPath())));

            return new AgentInformationReport.Root
            {
                type = "hr_AgentStatus",
                time = DateTime.Now,
                source = new AgentInformationReport.Source { id = deviceId },
                hr_AgentStatus = new AgentInformationReport.HrAgentStatus
                {
                    sysCPU = new AgentInformationReport.SysCPU { value = (int)Math.Min(100, Math.Round((SystemProcessorTime() - systemCpuStart).TotalMilliseconds / cpuCapacity)), unit = "%" },
                    sysAvblMemory = new AgentInformationReport.SysAvblMemory { value = Math.Round((memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes) / MB, 2), unit = "MB" },
                    sysAvblStorage = new AgentInformationReport.SysAvblStorage { value = Math.Round(storage.AvailableFreeSpace / GB, 2), unit = "GB" },
                    agentCPU = new AgentInformationReport.AgentCPU { value = Math.Round((agent.TotalProcessorTime - agentCpuStart).TotalMilliseconds / cpuCapacity, 2), unit = "%" },
                    agentMemory = new AgentInformationReport.AgentMemory { value = Math.Round(agent.WorkingSet64 / MB, 2), unit = "MB" }
                }
            };
        }

        public static AgentStartUpReport.Root StartUpReport()
        {
            NetworkInterface card = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            UnicastIPAddressInformation address = card?.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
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

        /// <summary>
        /// The processor time of every process this account can read, summed.
        /// </summary>
        private static TimeSpan SystemProcessorTime()
        {
            TimeSpan total = TimeSpan.Zero;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    total += process.TotalProcessorTime;
                }
                catch (Exception)
                {
                    // a process that ended or can't be read adds nothing
                }
                finally
                {
                    process.Dispose();
                }
            }
            return total;
        }
    }
}
