// Stands in for System.ServiceProcess.ServiceController and ServiceControllerStatus on Linux.
// A service's state is the status name in the file <root>/services/<name> (root:
// $NORVATRA_REGISTRY, default ./registry); a service without a file is Running. Start and Stop
// only change that file; no process is controlled. Internal, like the registry stand-in.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NorvaTra.WindowsStubs;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4,
    }

    internal sealed class ServiceController : IDisposable
    {
        readonly string _name;

        public ServiceController(string name)
        {
            _name = name;
        }

        /// <summary>Read from the state file on every access.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                string file = Path.Combine(Folder, _name);
                if (!File.Exists(file))
                    return ServiceControllerStatus.Running;
                return Enum.Parse<ServiceControllerStatus>(File.ReadAllText(file).Trim());
            }
        }

        public void Start() => Record(ServiceControllerStatus.Running);

        public void Stop() => Record(ServiceControllerStatus.Stopped);

        public void Dispose() { }

        /// <summary>Polls the state file; throws TimeoutException when the state is not reached in time.</summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var clock = Stopwatch.StartNew();
            while (Status != desiredStatus)
            {
                if (clock.Elapsed >= timeout)
                    throw new TimeoutException($"Time out has expired and the operation has not been completed (service {_name}, waiting for {desiredStatus}).");
                Thread.Sleep(100);
            }
        }

        static string Folder => Path.Combine(StubStore.Root, "services");

        void Record(ServiceControllerStatus status)
        {
            Directory.CreateDirectory(Folder);
            StubStore.WriteAllTextAtomic(Path.Combine(Folder, _name), status.ToString() + "\n");
        }
    }
}
