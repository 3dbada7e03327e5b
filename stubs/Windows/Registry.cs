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
        readonly bool _writable;
        bool _closed;

        RegistryKey(string folder, bool writable)
        {
            _folder = folder;
            _writable = writable;
        }

        internal static RegistryKey OpenRoot(string hive) =>
            new RegistryKey(Path.Combine(StubStore.Root, hive), writable: true);

        public RegistryKey OpenSubKey(string name) => OpenSubKey(name, false);

        /// <summary>Returns null when the key does not exist.</summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            EnsureOpen();
            string folder = _folder;
            foreach (string part in Split(name))
            {
                folder = StubStore.FindEntry(folder, part, directory: true);
                if (folder == null)
                    return null;
            }
            if (!Directory.Exists(folder))
                return null;
            return new RegistryKey(folder, writable);
        }

        public RegistryKey CreateSubKey(string name) => CreateSubKey(name, true);

        /// <summary>Opens the key, creating it and any missing parents.</summary>
        public RegistryKey CreateSubKey(string name, bool writable)
        {
            EnsureOpen();
            string[] parts = Split(name);
            string folder = _folder;
            bool exists = true;
            foreach (string part in parts)
            {
                string found = exists ? StubStore.FindEntry(folder, part, directory: true) : null;
                exists = found != null;
                folder = found ?? Path.Combine(folder, part);
            }
            if (!exists || !Directory.Exists(folder))
            {
                EnsureWritable();
                Directory.CreateDirectory(folder);
            }
            return new RegistryKey(folder, writable);
        }

        public object GetValue(string name) => GetValue(name, null);

        /// <summary>The stored string, or <paramref name="defaultValue"/> when there is no such value.</summary>
        public object GetValue(string name, object defaultValue)
        {
            EnsureOpen();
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
            EnsureOpen();
            EnsureWritable();
            lock (FileLock)
            {
                if (!Directory.Exists(_folder))
                    throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
                Dictionary<string, string> values = ReadValues();
                values[name ?? string.Empty] = value.ToString();
                StubStore.WriteAllTextAtomic(Path.Combine(_folder, ValuesFile), JsonSerializer.Serialize(values, WriteOptions));
            }
        }

        public string[] GetSubKeyNames()
        {
            EnsureOpen();
            if (!Directory.Exists(_folder))
                return Array.Empty<string>();
            var names = new List<string>();
            foreach (string dir in Directory.EnumerateDirectories(_folder))
                names.Add(Path.GetFileName(dir));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names.ToArray();
        }

        public void Close() => Dispose();

        public void Dispose() => _closed = true;

        Dictionary<string, string> ReadValues()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(_folder, ValuesFile);
            if (!File.Exists(path))
                return values;
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new IOException(path + " is not a JSON object.");
            foreach (JsonProperty property in doc.RootElement.EnumerateObject())
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()
                    : property.Value.GetRawText();
            return values;
        }

        static string[] Split(string name)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            string[] parts = name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
                if (part == "." || part == ".." || part.Contains('/') || part.Contains('\0'))
                    throw new ArgumentException($"Registry key name not supported by the stand-in: '{name}'.", nameof(name));
            return parts;
        }

        void EnsureOpen()
        {
            if (_closed)
                throw new ObjectDisposedException(nameof(RegistryKey), "Cannot access a closed registry key.");
        }

        void EnsureWritable()
        {
            if (!_writable)
                throw new UnauthorizedAccessException("Cannot write to the registry key.");
        }
    }
}
