// Stand-in for BepInEx, the mod loader, which no registry serves: not the real BepInEx. It holds only what
// the mod calls: the plugin attributes, the plugin's base class with its settings file and its log, and the
// settings themselves, written to BepInEx/config/<guid>.cfg under the working folder and read back from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string guid) => DependencyGUID = guid;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        private readonly Dictionary<string, string> inFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads the values already in the file; each binding then writes the file again.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
                return;
            string section = "";
            foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                int equal = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equal > 0)
                    inFile[section + "\n" + line.Substring(0, equal).Trim()] = line.Substring(equal + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // A key bound again with another T makes a second entry in this stub; BepInEx returns
            // the existing entry cast to ConfigEntry<T>, which throws.
            ConfigEntry<T> entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null)
                return entry;
            // A null description throws here once SetValue reads it; BepInEx substitutes an empty
            // description.
            entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (inFile.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.SetValue((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture), false);
                }
                catch (FormatException)
                {
                    // A value the type can't read keeps the default.
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            // Sections come out in binding order, and values in the file for keys not yet bound
            // are left out; BepInEx sorts sections and writes such orphaned values back.
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("");
                    lines.AddRange(entry.Description.Description.Split('\n').Select(l => "## " + l));
                    lines.Add("# Default value: " + ConfigEntryBase.Text(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        lines.Add("# " + entry.Description.AcceptableValues.ToDescriptionString());
                    lines.Add(entry.Key + " = " + ConfigEntryBase.Text(entry.BoxedValue));
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// A minimum not below the maximum is accepted in this stub; BepInEx throws
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString()
            => "Acceptable value range: From " + ConfigEntryBase.Text(MinValue) + " to " + ConfigEntryBase.Text(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public ConfigDescription Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract object BoxedValue { get; }

        internal static string Text(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            SetValue(defaultValue, false);
        }

        /// <summary>The value, always within the acceptable values; setting it saves the file.</summary>
        public T Value
        {
            get => value;
            set => SetValue(value, true);
        }

        public override object BoxedValue => value;

        internal void SetValue(T newValue, bool save)
        {
            value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(newValue) : newValue;
            if (save)
                file.Save();
        }
    }
}
