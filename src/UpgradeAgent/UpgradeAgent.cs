/*
 * Starts an external program, blocks until it exits and returns its exit code. msiexec is used for
 * silent MSI installs. A failure to start is logged and reported as exit code 1.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Topshelf.Logging;

namespace NorvaTra.UpgradeAgent
{
    /// <summary>
    /// Runs an installer and waits for it; the result is the installer's exit code, 1 when it could
    /// not run.
    /// </summary>
    public class UpgradeAgent
    {
        private static readonly LogWriter _log = HostLogger.Get<UpgradeAgent>();

        public static int RunExeCommand(string path, string arguments)
        {
            try
            {
                _log.Info(MethodBase.GetCurrentMethod().Name + " running:" + path + " " + arguments);
                // A null argument string becomes empty. The wait has no timeout, so the caller
                // blocks for as long as the program runs.
                using (Process process = Process.Start(path, arguments ?? ""))
                {
                    process.WaitForExit();
                    _log.Info(MethodBase.GetCurrentMethod().Name + " exit code:" + process.ExitCode);
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                _log.Error(MethodBase.GetCurrentMethod().Name + " Error:" + ex.Message);
                return 1;
            }
        }

        public static int RunMSICommandInstaller(string msiPath)
        {
            // The MSI path is quoted so that spaces in it survive, and /qn runs the install with
            // no user interface.
            return RunExeCommand("msiexec", "/i \"" + msiPath + "\" /qn");
        }
    }
}
