// Stand-in for BepInEx.Configuration.ConfigFile and its value converter: settings bound by section and key, read
// from and written to a real .cfg file (BepInEx/config/<guid>.cfg for plugins).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx 5's ConfigFile also acts as a dictionary of its entries and offers a SaveOnConfigSet
    /// switch and a ConfigReloaded event, whereas this stub has none of these.
    /// </summary>
    public class ConfigFile
    {
        private readonly object ioLock = new object();
        private readonly BepInPlugin ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bind order, so the file lists settings in the order the plugin bound them.
        private readonly List<ConfigEntryBase> order = new List<ConfigEntryBase>();
        // Values read from the file for keys nothing has bound yet.
        private readonly Dictionary<ConfigDefinition, string> orphanedEntries = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        /// <summary>Returns the entry already bound under this definition, or a new one holding the file's value or the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (ioLock)
            {
                ConfigEntryBase existing;
                if (entries.TryGetValue(configDefinition, out existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                order.Add(entry);
                string stored;
                if (orphanedEntries.TryGetValue(configDefinition, out stored))
                {
                    entry.SetSerializedValue(stored);
                    orphanedEntries.Remove(configDefinition);
                }
                // This stub always rewrites the file after a new bind, whereas BepInEx 5 saves
                // here only while SaveOnConfigSet is true.
                Save();
                return entry;
            }
        }

        /// <summary>Reads the file again; bound entries take the file's values, unknown keys are kept for a later Bind.</summary>
        public void Reload()
        {
            lock (ioLock)
            {
                orphanedEntries.Clear();
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2 || split[0].Trim().Length == 0 || section.Trim().Length == 0) continue;
                    var definition = new ConfigDefinition(section, split[0]);
                    string value = split[1].Trim();
                    ConfigEntryBase entry;
                    if (entries.TryGetValue(definition, out entry))
                        entry.SetSerializedValue(value);
                    else
                        orphanedEntries[definition] = value;
                }
            }
        }

        /// <summary>Writes every bound and every orphaned setting, grouped by section.</summary>
        public void Save()
        {
            lock (ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var rows = order.Select(e => new { e.Definition, Entry = e, Value = e.GetSerializedValue() })
                    .Concat(orphanedEntries.Select(o => new { Definition = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (ownerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + ownerMetadata.Name + " v" + ownerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + ownerMetadata.GUID);
                        writer.WriteLine();
                    }
                    foreach (var section in rows.GroupBy(r => r.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var row in section)
                        {
                            writer.WriteLine();
                            if (row.Entry != null) row.Entry.WriteDescription(writer);
                            writer.WriteLine(row.Definition.Key + " = " + row.Value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            // Every value change rewrites the whole file here, whereas BepInEx 5 saves on a change
            // only while SaveOnConfigSet is true.
            Save();
        }
    }

    /// <summary>Converts setting values to and from their text in the .cfg file.</summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // BepInEx 5's converter also handles Unity's Color, Vector2, Vector3, Vector4 and
            // Quaternion and accepts added converters, whereas this stub takes only strings,
            // bools, enums and the built-in number types, so Bind throws for any other setting
            // type.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum ||
                type == typeof(float) || type == typeof(double) || type == typeof(decimal) ||
                type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) ||
                type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return ((bool)value).ToString().ToLowerInvariant();
            if (valueType.IsEnum) return value.ToString();
            if (CanConvert(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
