// Shared helper for the Linux stand-ins of Microsoft.Win32.Registry and
// System.ServiceProcess.ServiceController: where their state lives on disk.
using System;
using System.IO;

namespace NorvaTra.WindowsStubs
{
    internal static class StubStore
    {
        /// <summary>Root folder: $NORVATRA_REGISTRY, or "registry" under the current directory.
        /// Read on every use so a test can point it elsewhere.</summary>
        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("NORVATRA_REGISTRY");
                if (string.IsNullOrWhiteSpace(root))
                    root = "registry";
                return Path.GetFullPath(root);
            }
        }

        /// <summary>Writes a whole file through a temporary file, so readers never see half of it.</summary>
        internal static void WriteAllTextAtomic(string path, string text)
        {
            string temp = path + "." + Environment.ProcessId + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
    }
}
