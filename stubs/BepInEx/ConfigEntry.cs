// Stand-in for BepInEx 5's config entries (BepInEx.Configuration): ConfigDefinition, ConfigDescription,
// AcceptableValueRange, ConfigEntryBase and ConfigEntry<T> with their text form in the .cfg file.
using System;
using System.Globalization;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; two definitions with the same both are the same setting.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub takes any section and key, while BepInEx's ConfigDefinition throws on null and
        /// on characters that would break the file's layout, such as =, [, ] or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section, StringComparison.Ordinal)
            && string.Equals(Key, other.Key, StringComparison.Ordinal);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>The nearest acceptable value to the one given.</summary>
        public abstract object Clamp(object value);

        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// The bounds are not checked here: BepInEx's AcceptableValueRange throws on null bounds
        /// and when minValue is not lower than maxValue, while this stub keeps them as given.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }

        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }

            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            Owner = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription(string.Empty);
        }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        internal ConfigFile Owner { get; }

        public string GetSerializedValue() => SettingText.Write(BoxedValue, SettingType);

        /// <summary>Text that does not parse as the setting's type leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            if (SettingText.TryRead(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
            }
            else
            {
                Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Value: {value}");
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        /// <summary>Raised with the entry as sender when Value takes a different value.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value))
                {
                    return;
                }

                _value = value;
                Owner.OnEntryChanged(this);
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>How a value of each supported setting type is written in the file and read back.</summary>
    internal static class SettingText
    {
        /// <summary>
        /// Only string, bool, int, float and enums are handled here. BepInEx's converter also
        /// covers types such as double, long and decimal, which this stub's Bind rejects.
        /// </summary>
        public static bool Supports(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;

        public static string Write(object value, Type type)
        {
            if (type == typeof(string))
            {
                return Escape((string)value ?? string.Empty);
            }

            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }

            // int and float in invariant culture (float keeps its shortest round-trip form); enums by name.
            return value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (text == null)
            {
                return false;
            }

            if (type == typeof(string))
            {
                value = Unescape(text);
                return true;
            }

            if (type == typeof(bool) && bool.TryParse(text, out bool flag))
            {
                value = flag;
                return true;
            }

            if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
            {
                value = number;
                return true;
            }

            if (type == typeof(float)
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float real))
            {
                value = real;
                return true;
            }

            return type.IsEnum && Enum.TryParse(type, text.Trim(), true, out value);
        }

        // Keeps a string value on its one line in the file.
        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            if (!text.Contains('\\'))
            {
                return text;
            }

            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    result.Append(c);
                    continue;
                }

                char next = text[++i];
                result.Append(next switch
                {
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    _ => next,
                });
            }

            return result.ToString();
        }
    }
}
