/*
 * Hosts the PartnerConnectSA service under Topshelf with NLog logging, and keeps three
 * process-wide counters: input files seen, files processed and total processing milliseconds. Each
 * counter has its own lock object, and both its getter and its setter take that lock, so a single
 * read or write is atomic. A read-modify-write such as ProcessedFileCount++ takes the lock twice,
 * so a caller that needs an atomic update must hold the matching public lock object around it.
 */
using NLog;
using Topshelf; 

namespace NorvaTra
{
    public class Program
    {
        /// <summary>
        /// Each counter has its own lock, so updating one never blocks the other two; the locks are
        /// public so callers can hold them around compound updates.
        /// </summary>
        public static readonly object lockInputCountObj = new object();
        public static readonly object lockFileCountObj = new object();
        public static readonly object lockTimeCountObj = new object();

        private static int _inputFileCount, _processedFileCount;
        /// <summary>
        /// A double is not guaranteed atomic to read or write, which is why this total also goes
        /// through a lock.
        /// </summary>
        private static double _totalTimeMilliseconds;
        public static int InputFileCount
        {
            get
            {
                lock (lockInputCountObj)
                {
                    return _inputFileCount;
                }
            }
            set
            {
                lock (lockInputCountObj)
                {
                    _inputFileCount = value;
                }
            }
        }
        public static int ProcessedFileCount
        {
            get
            {
                lock (lockFileCountObj)
                {
                    return _processedFileCount;
                }
            }
            set
            {
                lock (lockFileCountObj)
                {
                    _processedFileCount = value;
                }
            }
        }
        public static double TotalTimeMilliseconds
        {
            get
            {
                lock (lockTimeCountObj)
                {
                    return _totalTimeMilliseconds;
                }
            }
            set
            {
                lock (lockTimeCountObj)
                {
                    _totalTimeMilliseconds = value;
                }
            }
        }
        /// <summary>
        /// HostFactory.Run hands control to Topshelf, which reads the command-line arguments and
        /// runs, installs or removes the service.
        /// </summary>
        static void Main(string[] args)
        {
            HostFactory.Run(serviceConfig =>
            {
                serviceConfig.UseNLog();
                serviceConfig.Service<PartnerConnectSA>(serviceInstance =>
                {
                    // Topshelf builds one PartnerConnectSA and calls its Start and Stop as the
                    // service starts and stops.
                    serviceInstance.ConstructUsing(() => new PartnerConnectSA());
                    serviceInstance.WhenStarted(execute => execute.Start());
                    serviceInstance.WhenStopped(execute => execute.Stop());
                });
                serviceConfig.OnException(ex =>
                {
                });
                // This name is what the service is registered under when it is installed.
                serviceConfig.SetServiceName("PartnerConnect");
                serviceConfig.SetDisplayName("PartnerConnect");
                serviceConfig.SetDescription("PartnerConnect Agent Gateway");
                // Sets the service to start automatically once it is installed.
                serviceConfig.StartAutomatically();
            });
        }
    }
}
