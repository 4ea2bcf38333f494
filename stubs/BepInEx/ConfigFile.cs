// Stand-in for BepInEx: ConfigFile, a real .cfg file of [Section] / Key = value lines, with Bind, events, Save and Reload.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            lock (entries)
            {
                if (entries.TryGetValue(configDefinition, out var old))
                    return old as ConfigEntry<T> ?? throw new InvalidOperationException($"The setting {configDefinition} is already bound as {old.SettingType}");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphaned.TryGetValue(configDefinition, out var text))
                {
                    // The stub applies the file's text quietly, without change events. BepInEx
                    // applies it through SetSerializedValue instead, so its change events can fire
                    // during Bind.
                    try { entry.SetQuietly(text); orphaned.Remove(configDefinition); }
                    catch (Exception e) { Logging.Logger.CreateLogSource("Config").LogWarning($"Config value of setting \"{configDefinition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (entries) entry = entries.TryGetValue(configDefinition, out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        /// <summary>
        /// Unlike BepInEx, whose Reload ends by raising ConfigReloaded, this stub has no such event
        /// and signals nothing after reading the file.
        /// </summary>
        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                lock (entries) orphaned.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    var text = line.Substring(eq + 1).Trim();
                    ConfigEntryBase e;
                    lock (entries) if (!entries.TryGetValue(def, out e)) orphaned[def] = text;
                    e?.SetSerializedValue(text);
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        public void Save()
        {
            lock (entries)
            {
                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                    sb.Append($"## Settings file was created by plugin {OwnerMetadata.Name} v{OwnerMetadata.Version}\n## Plugin GUID: {OwnerMetadata.GUID}\n\n");
                var all = entries.Select(kv => (def: kv.Key, entry: kv.Value, text: (string)null))
                    .Concat(orphaned.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));
                foreach (var sec in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(sec.Key).Append("]\n");
                    foreach (var x in sec.OrderBy(x => x.def.Key, StringComparer.Ordinal))
                    {
                        sb.Append('\n');
                        if (x.entry != null)
                        {
                            var d = x.entry.Description;
                            if (!string.IsNullOrEmpty(d.Description)) sb.Append("## ").Append(d.Description.Replace("\n", "\n## ")).Append('\n');
                            sb.Append("# Setting type: ").Append(x.entry.SettingType.Name).Append('\n');
                            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(x.entry.DefaultValue, x.entry.SettingType)).Append('\n');
                            if (d.AcceptableValues != null) sb.Append(d.AcceptableValues.ToDescriptionString()).Append('\n');
                            else if (x.entry.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(x.entry.SettingType))).Append('\n');
                        }
                        sb.Append(x.def.Key).Append(" = ").Append(x.entry != null ? x.entry.GetSerializedValue() : x.text).Append('\n');
                    }
                    sb.Append('\n');
                }
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        protected internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (entries) return entries[key]; } set => throw new InvalidOperationException("Directly setting a config entry is not supported"); }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public ICollection<ConfigDefinition> Keys { get { lock (entries) return entries.Keys.ToList(); } }
        public ICollection<ConfigEntryBase> Values { get { lock (entries) return entries.Values.ToList(); } }
        public int Count { get { lock (entries) return entries.Count; } }
        public bool IsReadOnly => false;
        public bool ContainsKey(ConfigDefinition key) { lock (entries) return entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (entries) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).Contains(item); }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (entries) return entries.TryGetValue(key, out value); }
        public bool Remove(ConfigDefinition key) { lock (entries) return entries.Remove(key); }
        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (entries) return entries.Remove(item.Key); }
        public void Clear() { lock (entries) entries.Clear(); }
        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Use Bind to add entries");
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);
        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex) { lock (entries) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)entries).CopyTo(array, arrayIndex); }
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { lock (entries) return entries.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
