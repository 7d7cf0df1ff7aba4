// Stand-in for BepInEx's config files and log sources: settings bound in a section of a .cfg file
// (a value already in the file wins over the default), and log lines written to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration {
    public sealed class ConfigFile {
        private readonly Dictionary<(string, string), string> stored = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string configPath, bool saveOnInit) {
            ConfigFilePath = configPath;
            string section = string.Empty;
            if (File.Exists(configPath)) {
                foreach (string raw in File.ReadAllLines(configPath)) {
                    string line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']')) {
                        section = line[1..^1];
                    }
                    else if (!line.StartsWith('#') && line.IndexOf('=') is > 0 and var split) {
                        stored[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
                    }
                }
            }
            if (saveOnInit) {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>Binding a section and key again returns the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            if (entries.OfType<ConfigEntry<T>>().FirstOrDefault(entry => entry.Section == section && entry.Key == key) is { } bound) {
                return bound;
            }
            var created = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (stored.TryGetValue((section, key), out string? text)) {
                try {
                    created.value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException) {
                }
            }
            entries.Add(created);
            Save();
            return created;
        }

        /// <summary>Writes every bound entry, and keeps the values in the file that nothing bound.</summary>
        internal void Save() {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            var text = new StringBuilder();
            foreach (string section in entries.Select(entry => entry.Section).Concat(stored.Keys.Select(key => key.Item1)).Distinct()) {
                text.Append($"[{section}]\n\n");
                foreach (ConfigEntryBase entry in entries.Where(entry => entry.Section == section)) {
                    text.Append($"## {entry.Description}\n# Setting type: {entry.SettingType.Name}\n# Default value: {entry.DefaultText}\n{entry.Key} = {entry.ValueText}\n\n");
                }
                foreach (((string _, string key), string value) in stored.Where(pair => pair.Key.Item1 == section && !entries.Any(entry => entry.Section == section && entry.Key == pair.Key.Item2))) {
                    text.Append($"{key} = {value}\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase {
        internal ConfigEntryBase(string section, string key, string description) {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract Type SettingType { get; }
        internal abstract string DefaultText { get; }
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        internal T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(section, key, description) {
            this.file = file;
            this.defaultValue = defaultValue;
            value = defaultValue;
        }

        /// <summary>Setting it saves the file and raises SettingChanged.</summary>
        public T Value {
            get => value;
            // This stub saves and raises SettingChanged even when the new value equals the old
            // one, whereas BepInEx's ConfigEntry returns early in that case.
            set {
                this.value = value;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SettingChanged;

        internal override Type SettingType => typeof(T);
        internal override string DefaultText => Text(defaultValue);
        internal override string ValueText => Text(value);

        private static string Text(T setting) => setting is bool flag ? (flag ? "true" : "false") : Convert.ToString(setting, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}

namespace BepInEx.Logging {
    public static class Logger {
        /// <summary>
        /// The source is not kept in any list here, unlike BepInEx's Logger.CreateLogSource, which
        /// also adds it to Logger.Sources.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }

    /// <summary>Writes each line to the console as "[Level:Source] message".</summary>
    public sealed class ManualLogSource {
        internal ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogDebug(object data) => Write("Debug", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogFatal(object data) => Write("Fatal", data);

        /// <summary>
        /// Writes straight to the console, whereas in BepInEx the line goes out as a log event to
        /// whatever listeners are registered.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}:{SourceName}] {data}");
    }
}
