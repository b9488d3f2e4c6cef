// Stand-in for BepInEx.Configuration: a .cfg text file of sections and 'Key = Value' lines, with each
// setting's description as comment lines. Bind returns the value saved in the file where there is one,
// else the default, clamped to its range; setting a Value saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; private set; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                    {
                        int eq = line.IndexOf('=');
                        saved[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key twice adds a second entry in this stub, whereas
            // BepInEx hands back the entry already bound for that pair.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            string text;
            if (saved.TryGetValue(section + "\n" + key, out text))
            {
                try { entry.BoxedValue = Parse(text, typeof(T)); }
                catch (FormatException) { entry.BoxedValue = defaultValue; }
                catch (ArgumentException) { entry.BoxedValue = defaultValue; }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        static object Parse(string text, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Format(object value)
        {
            return value is bool ? value.ToString().ToLowerInvariant() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Writes every bound setting, grouped by section in the order first bound.</summary>
        public void Save()
        {
            var sections = new List<string>();
            foreach (ConfigEntryBase e in entries) if (!sections.Contains(e.Section)) sections.Add(e.Section);
            var text = new StringBuilder();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase e in entries)
                {
                    if (e.Section != section) continue;
                    foreach (string line in (e.Description.Description ?? "").Split('\n')) text.Append("## ").Append(line).Append('\n');
                    text.Append("# Default value: ").Append(Format(e.DefaultValue)).Append('\n');
                    var range = e.Description.AcceptableValues;
                    if (range != null) text.Append("# Acceptable value range: ").Append(range.ToDescriptionString()).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(Format(e.BoxedValue)).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; private set; }
        public string Section { get; private set; }
        public string Key { get; private set; }
        public object DefaultValue { get; private set; }
        public ConfigDescription Description { get; private set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            BoxedValue = defaultValue;
        }

        /// <summary>Setting the value clamps it to its range and saves the file.</summary>
        public T Value
        {
            get { return value; }
            // Setting Value raises no SettingChanged event in this stub, unlike the ConfigEntry of
            // BepInEx, which raises one when the value changes.
            set
            {
                BoxedValue = value;
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get { return value; }
            set
            {
                var range = Description.AcceptableValues;
                this.value = (T)(range != null ? range.Clamp(value) : value);
            }
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, while BepInEx keeps them in the description's Tags
        /// for plug-ins such as ConfigurationManager to read.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; private set; }
        public AcceptableValueBase AcceptableValues { get; private set; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public T MinValue { get; private set; }
        public T MaxValue { get; private set; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
        }
    }
}
