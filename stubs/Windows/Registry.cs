// Stands in for Microsoft.Win32.Registry and Microsoft.Win32.RegistryKey on Linux (the real ones
// throw PlatformNotSupportedException there). Each key is a folder under
// <root>/HKEY_CURRENT_USER or <root>/HKEY_LOCAL_MACHINE (root: $NORVATRA_REGISTRY, default
// ./registry); its values are a flat JSON object of strings in values.json in that folder.
// Internal, so it never clashes with the framework's public types outside this assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NorvaTra.WindowsStubs;

namespace Microsoft.Win32
{
    internal static class Registry
    {
        public static RegistryKey CurrentUser => RegistryKey.OpenRoot("HKEY_CURRENT_USER");

        public static RegistryKey LocalMachine => RegistryKey.OpenRoot("HKEY_LOCAL_MACHINE");
    }

    internal sealed class RegistryKey : IDisposable
    {
        const string ValuesFile = "values.json";
        static readonly object FileLock = new object();
        static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { WriteIndented = true };

        readonly string _folder;

        RegistryKey(string folder)
        {
            _folder = folder;
        }

        internal static RegistryKey OpenRoot(string hive) =>
            new RegistryKey(Path.Combine(StubStore.Root, hive));

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        /// <summary>Returns null when the key does not exist.</summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            string folder = Path.Combine(_folder, Path.Combine(Split(name)));
            if (!Directory.Exists(folder))
                return null;
            return new RegistryKey(folder);
        }

        public RegistryKey CreateSubKey(string name) => CreateSubKey(name, true);

        /// <summary>Opens the key, creating it and any missing parents.</summary>
        public RegistryKey CreateSubKey(string name, bool writable)
        {
            string folder = Path.Combine(_folder, Path.Combine(Split(name)));
            Directory.CreateDirectory(folder);
            return new RegistryKey(folder);
        }

        public object GetValue(string name) => GetValue(name, null);

        /// <summary>The stored string, or <paramref name="defaultValue"/> when there is no such value.</summary>
        public object GetValue(string name, object defaultValue)
        {
            lock (FileLock)
            {
                return ReadValues().TryGetValue(name ?? string.Empty, out string value) ? value : defaultValue;
            }
        }

        /// <summary>Stores value.ToString().</summary>
        public void SetValue(string name, object value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            lock (FileLock)
            {
                Dictionary<string, string> values = ReadValues();
                values[name ?? string.Empty] = value.ToString();
                StubStore.WriteAllTextAtomic(Path.Combine(_folder, ValuesFile), JsonSerializer.Serialize(values, WriteOptions));
            }
        }

        public string[] GetSubKeyNames()
        {
            if (!Directory.Exists(_folder))
                return Array.Empty<string>();
            var names = new List<string>();
            foreach (string dir in Directory.EnumerateDirectories(_folder))
                names.Add(Path.GetFileName(dir));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }

        public void Close() => Dispose();

        public void Dispose() { }

        Dictionary<string, string> ReadValues()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(_folder, ValuesFile);
            if (!File.Exists(path))
                return values;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (JsonProperty property in doc.RootElement.EnumerateObject())
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()
                    : property.Value.GetRawText();
            return values;
        }

        static string[] Split(string name) => name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
    }
}
