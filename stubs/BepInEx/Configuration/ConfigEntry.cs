// Stand-in for the BepInEx 5 configuration entry types (BepInEx.Configuration): ConfigDefinition, ConfigDescription,
// AcceptableValueBase/AcceptableValueRange, ConfigEntryBase and ConfigEntry<T>.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; two definitions are equal when both match.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // This stub trims spaces off the start and end of the section and key, whereas BepInEx
            // 5 throws for such spaces and also for characters such as '=', '[', ']' or a line
            // break, which this stub lets through.
            if (string.IsNullOrEmpty(section)) throw new ArgumentException("Section cannot be empty", nameof(section));
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key cannot be empty", nameof(key));
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Key, other.Key) && string.Equals(Section, other.Section);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            return (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        }

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>
        /// BepInEx 5's AcceptableValueBase also declares an abstract IsValid check for a value,
        /// which this stub leaves out.
        /// </summary>
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Inclusive range; values outside it are clamped to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0)
                throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
                " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Parses a value read from the file; an unreadable value is reported and the entry keeps its value.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                BepInEx.Logging.InternalLog.Source.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " +
                    e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            if (Description.AcceptableValues != null)
                return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        /// <summary>Writes the comment lines and the "Key = value" line of this entry.</summary>
        public void WriteDescription(System.IO.TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            // For an enum marked [Flags], BepInEx 5 adds a comment line saying that several values
            // can be set at once, separated by commas, whereas this stub writes no such line.
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            typedValue = ClampValue(defaultValue);
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
