/*
 * Checks that a device configuration has device info, a device ID and a serial number, then picks
 * an install file generator from the device type and runs it. A failed check, an unknown type or a
 * false result from the generator is logged and returned as false. Exceptions thrown by the
 * generator are not caught here and reach the caller.
 */
using NorvaTra.DataContracts;
using Topshelf.Logging;

namespace NorvaTra.DeviceConfigurationHandler
{
    public class InstallFileGenFactory
    {
        private static readonly LogWriter _log = HostLogger.Get<InstallFileGenFactory>();

        public static bool GenerateFiles(DeviceConfigBase deviceConfigBase)
        {
            if (deviceConfigBase == null)
            {
                _log.Debug($"GenerateFiles deviceConfigBase is null, returning method");
                return false;
            }

            if (deviceConfigBase.DeviceInfo == null)
            {
                _log.Debug($"GenerateFiles deviceInfo is null, returning method");
                return false;
            }

            if (string.IsNullOrEmpty(deviceConfigBase.DeviceInfo.DeviceID))
            {
                _log.Debug($"GenerateFiles deviceID is null, returning method");
                return false;
            }

            if (string.IsNullOrEmpty(deviceConfigBase.DeviceInfo.SerialNumber))
            {
                _log.Debug($"GenerateFiles SerialNum is null, returning method");
                return false;
            }

            IInstallFileGenerator installFileGenerator = null;

            // Upper-casing makes the match case-insensitive: "pmp" and "PMP" both select the PMP
            // generator. Any other type leaves the generator null, which the check below turns
            // into false.
            switch (deviceConfigBase.DeviceInfo.DeviceType.ToUpper())
            {
                case "CONNEX SPOT MONITOR":
                    installFileGenerator = new CSMInstallFileGenerator();
                    break;

                case "PMP":
                    installFileGenerator = new PMPInstallFileGenerator();
                    break;
            }

            if (installFileGenerator == null)
            {
                _log.Debug($"GenerateFiles No InstallFileGenerator found for {deviceConfigBase.DeviceInfo.DeviceType}, returning method");
                return false;
            }

            // Only the generator's boolean result is passed on to the caller, after logging.
            if (!installFileGenerator.GenerateFiles(deviceConfigBase))
            {
                _log.Debug($"GenerateFiles No InstallFile Generated for {deviceConfigBase.DeviceInfo.DeviceType}, returning method");
                return false;
            }
            _log.Info($"GenerateFiles InstallFile Generated for {deviceConfigBase.DeviceInfo.DeviceType}");

            return true;
        }
    }
}
