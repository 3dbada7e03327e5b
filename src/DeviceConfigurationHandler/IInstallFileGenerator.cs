/*
 * Declares one method that takes a device configuration and returns a bool.
 */
using NorvaTra.DataContracts;

namespace NorvaTra.DeviceConfigurationHandler
{
    internal interface IInstallFileGenerator
    {
        bool GenerateFiles(DeviceConfigBase deviceConfigBase);
    }
}
