/*
 * Restarts a Windows service by name through ServiceController. Each step asks for a status change
 * and waits up to a timeout for it to be reached. Start and stop act only when the service is in
 * the opposite steady state, and errors are logged rather than thrown.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using Topshelf.Logging;

namespace NorvaTra.RestartAgent
{
    class GatewayAgentRestart
    {
        private static readonly LogWriter _log = HostLogger.Get<GatewayAgentRestart>();

        /// <summary>
        /// Stop runs before start, with 5000 ms for each. StartService acts only on a Stopped
        /// service, so if stopping has not finished within 5000 ms the start step is skipped.
        /// </summary>
        public void Runrestart(string serviceName)
        {
            _log.Info("OnTimedEventCheckRestartOperation stopping agent....");
            StopService(serviceName, 5000);
            _log.Info("OnTimedEventCheckRestartOperation starting agent....");
            StartService(serviceName, 5000);

        }
        /// <summary>
        /// Uses the same 5000 ms timeout that Runrestart uses.
        /// </summary>
        internal void StopService(string serviceName)
        {
            StopService(serviceName, 5000);
        }
        public void StartService(string serviceName, int timeoutMilliseconds)
        {
            using ServiceController service = new ServiceController(serviceName);
            try
            {
                // The status is compared by its enum name, so pending and paused states leave the
                // service untouched.
                if ("Stopped"
                   .Equals(service.Status.ToString()))
                {

                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    service.Start();

                    // If the timeout runs out, WaitForStatus throws
                    // System.ServiceProcess.TimeoutException, which is caught and logged, while
                    // the service may still reach Running afterwards.
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    _log.Info("Service " + serviceName + " started!");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:{ex.Message}");
            }
        }
        public void StopService(string serviceName, int timeoutMilliseconds)
        {
            using ServiceController service = new ServiceController(serviceName);
            try
            {
                // Only a Running service is stopped, and a service in any other state is left
                // alone.
                if ("Running"
                   .Equals(service.Status.ToString()))
                {

                    TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                    service.Stop();

                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    _log.Info("Service " + serviceName + " stopped!");
                }
            }
            catch (Exception ex)
            {
                _log.Error($"{MethodBase.GetCurrentMethod().Name}:{ex.Message}");
            }
        }
    }

    }
