// Stand-in for the BepInEx loader: BepInEx.Configuration.ConfigFile, settings bound with defaults and kept in a .cfg file (BepInEx's format).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();
        bool loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        public int Count => entries.Count;
        public IEnumerable<ConfigDefinition> Keys => entries.Values.Select(e => e.Definition);
        public ConfigEntryBase this[string section, string key] => entries[(section, key)];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            // BepInEx first rejects types its TOML converter cannot handle with ArgumentException;
            // there is no such check here.
            var id = (definition.Section, definition.Key);
            if (entries.TryGetValue(id, out var existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException("The setting " + definition + " is already bound with another type");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[id] = entry;
            if (orphans.TryGetValue(id, out var text)) { loading = true; try { entry.SetSerializedValue(text); } finally { loading = false; } orphans.Remove(id); }
            if (SaveOnConfigSet) Save();
            return entry;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue((section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            loading = true;
            try
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var id = (section, line.Substring(0, eq).Trim());
                    var value = line.Substring(eq + 1).Trim();
                    if (entries.TryGetValue(id, out var entry)) entry.SetSerializedValue(value);
                    else orphans[id] = value;
                }
            }
            finally { loading = false; }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var sb = new StringBuilder();
            // Fixed header; BepInEx writes the owning plugin's name, version and GUID when the
            // file has owner metadata, which this stub cannot take.
            sb.AppendLine("## Settings file was created by the plug-in");
            sb.AppendLine();
            var all = entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, Entry: e, Value: (string)null))
                .Concat(orphans.Select(o => (o.Key.Item1, o.Key.Item2, Entry: (ConfigEntryBase)null, Value: o.Value)));
            foreach (var group in all.GroupBy(x => x.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine("[" + group.Key + "]");
                sb.AppendLine();
                foreach (var x in group.OrderBy(x => x.Item2, StringComparer.Ordinal))
                {
                    if (x.Entry != null)
                    {
                        var e = x.Entry;
                        if (!string.IsNullOrEmpty(e.Description.Description)) sb.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                        sb.AppendLine("# Setting type: " + e.SettingType.Name);
                        sb.AppendLine("# Default value: " + TomlValue.Write(e.DefaultValue));
                        if (e.Description.AcceptableValues != null) sb.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                        else if (e.SettingType.IsEnum) sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(e.SettingType)));
                        sb.AppendLine(x.Item2 + " = " + e.GetSerializedValue());
                    }
                    else sb.AppendLine(x.Item2 + " = " + x.Value);
                    sb.AppendLine();
                }
            }
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Written with a byte order mark here; BepInEx saves its config files as UTF-8 without
            // one.
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(true));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            // Handlers run first and their exceptions propagate; BepInEx saves before raising the
            // event and logs each handler's exception instead.
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (!loading && SaveOnConfigSet) Save();
        }
    }
}
