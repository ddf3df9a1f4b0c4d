// Stand-in for Xam.Plugins.Settings (not served here): string settings kept in a JSON file in the app's data folder.
// Seam: SettingsImplementation.Folder (settable; the device stand-in points it at the app's data folder), default LocalApplicationData.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    /// <summary>
    /// Key/value settings that survive app restarts. Only string values are used by the app.
    /// </summary>
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);

        bool AddOrUpdateValue(string key, string value);

        void Remove(string key);

        bool Contains(string key);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        private static readonly Lazy<ISettings> implementation = new Lazy<ISettings>(() => new SettingsImplementation());

        public static ISettings Current => implementation.Value;
    }

    /// <summary>
    /// Every call reads the file again, so instances over the same file see each other's values.
    /// A change rewrites the whole file through a temporary file and a rename, so a reader never
    /// sees a half-written file. Changes within this process are serialized by one lock.
    /// </summary>
    public class SettingsImplementation : ISettings
    {
        public const string FileName = "Plugin.Settings.json";

        private static readonly object fileLock = new object();

        /// <summary>
        /// Folder of the settings file; the Android device stand-in sets the app's data folder.
        /// Read when an instance is created.
        /// </summary>
        public static string Folder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        private readonly string path;

        public SettingsImplementation()
            : this(Path.Combine(Folder, FileName))
        {
        }

        public SettingsImplementation(string path)
        {
            this.path = path;
        }

        public string GetValueOrDefault(string key, string defaultValue)
        {
            lock (fileLock)
            {
                return Read().TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public bool AddOrUpdateValue(string key, string value)
        {
            lock (fileLock)
            {
                var values = Read();
                values[key] = value;
                Write(values);
                return true;
            }
        }

        public void Remove(string key)
        {
            lock (fileLock)
            {
                var values = Read();
                if (values.Remove(key))
                {
                    Write(values);
                }
            }
        }

        public bool Contains(string key)
        {
            lock (fileLock)
            {
                return Read().ContainsKey(key);
            }
        }

        private Dictionary<string, string> Read()
        {
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>();
            }

            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }

        private void Write(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, path, overwrite: true);
        }
    }
}
