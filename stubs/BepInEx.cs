// Stand-in for BepInEx, the plug-in loader, which no registry serves: the plug-in attribute, the plug-in
// base class with its logger and its settings file at BepInEx/config/<GUID>.cfg under the working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    /// Prints one line a message to standard output, with the level and the source's name.
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// Values come from the file where it has the key, else the default; each Bind writes the file back
    /// with every bound entry and its description.
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> inFile = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            var section = "";

            foreach (var line in File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>())
            {
                var text = line.Trim();

                if (text.StartsWith("[") && text.EndsWith("]"))
                {
                    section = text.Substring(1, text.Length - 2);
                }
                else if (!text.StartsWith("#") && text.Contains('='))
                {
                    var equals = text.IndexOf('=');
                    inFile[section + "\n" + text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription);

            if (inFile.TryGetValue(section + "\n" + key, out var text))
            {
                try
                {
                    // Only a FormatException is caught here, so an unknown enum name or an
                    // out-of-range number throws out of Bind. BepInEx instead logs a warning and
                    // keeps the default for any value it can't parse.
                    entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (FormatException)
                {
                    // An unreadable value keeps the default.
                }
            }

            // Binding the same section and key again adds a second entry, so the file gets that
            // key twice. BepInEx returns the entry already bound.
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys in the file that nothing has bound yet are lost
        /// on the first Bind. BepInEx keeps such orphaned entries when it saves.
        /// </summary>
        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);

            foreach (var section in entries.GroupBy(e => e.Section))
            {
                writer.WriteLine($"[{section.Key}]");

                foreach (var entry in section)
                {
                    writer.WriteLine();
                    writer.WriteLine("## " + entry.Description.Description);
                    writer.WriteLine("# Default value: " + ConfigEntryBase.Text(entry.DefaultValue));

                    if (entry.Description.AcceptableValues != null)
                    {
                        writer.WriteLine("# " + entry.Description.AcceptableValues.ToDescriptionString());
                    }

                    writer.WriteLine(entry.Key + " = " + ConfigEntryBase.Text(entry.BoxedValue));
                }

                writer.WriteLine();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, object defaultValue, ConfigDescription description)
        {
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, defaultValue, description) => Value = defaultValue;

        /// A value outside the entry's acceptable range is clamped into it.
        public T Value
        {
            get => value;
            // Setting Value here writes nothing and raises no event. BepInEx by default saves the
            // file and raises SettingChanged on a change.
            set => this.value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue => Value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// There is no check that minValue is below maxValue here. BepInEx throws an
        /// ArgumentException in that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            "Acceptable value range: From " + ConfigEntryBase.Text(MinValue) + " to " + ConfigEntryBase.Text(MaxValue);
    }
}
