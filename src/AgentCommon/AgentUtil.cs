using System;
using System.Security.Cryptography.X509Certificates;
using NorvaTra.DataContracts;
using Topshelf.Logging;


namespace NorvaTra.AgentCommon
{
    public class AgentUtil
    {
        public static string ApplicationPath()
        {
            // AppSettings.Get returns null when the key is absent. On an exception the message is
            // logged and null is returned, as for an absent key.
            try
            {
                return System.Configuration.ConfigurationManager.AppSettings.Get("ApplicationPath");
            }
            catch (Exception ex1)
            {
                _log.Error("ApplicationPath Error:" + ex1.Message);
                return null;
            }
        }

        /// <summary>
        /// This logger is shared by both path lookups.
        /// </summary>
        static readonly LogWriter _log = HostLogger.Get<AgentUtil>();
        internal static string FirmwareRootPath()
        {
            try
            {
                return System.Configuration.ConfigurationManager.AppSettings.Get("FirmwareRootPath");
            }
            catch (Exception ex1)
            {
                _log.Error("FirmwareRootPath Error:" + ex1.Message);
                return null;
            }
        }

        public enum RestartOperations
        {
            PENDING,
            EXECUTING,
            FAILED,
            SUCCESSFUL
        }
    }
}
