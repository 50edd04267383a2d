// Stand-in for BepInEx.Configuration: settings files of [Section] blocks holding "Key = value" lines,
// each entry written with its description, type and default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase { }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => Serialize(BoxedValue);
        public void SetSerializedValue(string value) => BoxedValue = Parse(value, SettingType);

        internal static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString(CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? ""
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changed) { ChangedSetting = changed; }
    }

    public class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet, by (section, key).</summary>
        private Dictionary<(string, string), string> m_unclaimed = new Dictionary<(string, string), string>();
        private bool m_reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public IReadOnlyList<ConfigEntryBase> Entries => m_entries;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Takes the value the file holds; an entry the file lacks is written to it with its default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var existing = m_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_unclaimed.TryGetValue((section, key), out string raw))
            {
                m_unclaimed.Remove((section, key));
                LoadValue(entry, raw);
            }
            else
            {
                Save();
            }
            return entry;
        }

        /// <summary>Re-reads the file and raises SettingChanged for every entry whose value changed.</summary>
        public void Reload()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }

            foreach (var entry in m_entries)
            {
                var id = (entry.Definition.Section, entry.Definition.Key);
                if (!values.TryGetValue(id, out string raw)) continue;
                values.Remove(id);
                LoadValue(entry, raw);
            }
            m_unclaimed = values;
        }

        /// <summary>Sets the entry from the file's text without saving; an unreadable value keeps the current one.</summary>
        private void LoadValue(ConfigEntryBase entry, string raw)
        {
            m_reloading = true;
            try { entry.SetSerializedValue(raw); }
            catch (Exception) { /* keeps the current value */ }
            finally { m_reloading = false; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (m_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {m_owner.GUID}");
                sb.AppendLine();
            }
            var sections = m_entries.Select(e => e.Definition.Section).Concat(m_unclaimed.Keys.Select(k => k.Item1)).Distinct();
            foreach (string section in sections)
            {
                sb.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in m_entries.Where(e => e.Definition.Section == section))
                {
                    foreach (string line in entry.Description.Description.Split('\n'))
                        sb.AppendLine("## " + line.TrimEnd('\r'));
                    sb.AppendLine("# Setting type: " + entry.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    sb.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
                foreach (var orphan in m_unclaimed.Where(o => o.Key.Item1 == section))
                    sb.AppendLine($"{orphan.Key.Item2} = {orphan.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !m_reloading) Save();
        }
    }
}
