// Stand-in for the BepInEx plug-in loader, which no registry here serves: only the members that
// MyFoothold, the example host and the tests call, written from those calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is taken but not kept in this stub, unlike BepInEx, which stores it.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        // As the loader does: the log source is named after the plug-in, and its settings file is
        // BepInEx/config/<guid>.cfg under the working folder.
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class ConsoleManager
    {
        // ANSI foreground codes in ConsoleColor order: Black, DarkBlue, DarkGreen, DarkCyan, DarkRed,
        // DarkMagenta, DarkYellow, Gray, DarkGray, Blue, Green, Cyan, Red, Magenta, Yellow, White.
        private static readonly int[] AnsiCodes = { 30, 34, 32, 36, 31, 35, 33, 37, 90, 94, 92, 96, 91, 95, 93, 97 };

        // Callers keep this writer, so it hands each write to the Console.Out of that moment.
        public static TextWriter ConsoleStream { get; } = new ConsoleForwarder();

        public static void SetConsoleColor(ConsoleColor color)
        {
            ConsoleStream.Write($"\u001b[{AnsiCodes[(int)color]}m");
        }

        private sealed class ConsoleForwarder : TextWriter
        {
            public override Encoding Encoding => Console.Out.Encoding;
            public override void Write(char value) => Console.Out.Write(value);
            public override void Write(string value) => Console.Out.Write(value);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogMessage(object data)
        {
            // Written straight to the console here; BepInEx sends it through its log listeners.
            Console.WriteLine($"[Message:{_sourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _valuesInFile = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        // The file is read once here; each Bind then takes the value it holds for that setting.
        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(configPath)) return;

            string section = "";
            foreach (var rawLine in File.ReadAllLines(configPath))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    _valuesInFile[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntryBase this[string section, string key] =>
            _entries.Find(entry => entry.Section == section && entry.Key == key)
            ?? throw new KeyNotFoundException($"there is no setting '{key}' in [{section}]");

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, and the indexer
        /// finds the first; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_valuesInFile.TryGetValue((section, key), out string text))
                entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (string section in _entries.Select(entry => entry.Section).Distinct())
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in _entries.Where(entry => entry.Section == section))
                {
                    foreach (string line in (entry.Description?.Description ?? "").Split('\n'))
                        if (line.Trim().Length > 0) text.AppendLine("## " + line.TrimEnd('\r'));
                    text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(entry.DefaultValue));
                    text.AppendLine($"{entry.Key} = {ConfigEntryBase.Serialize(entry.BoxedValue)}").AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public class ConfigDescription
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
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        /// <summary>
        /// There is no check that minValue is below maxValue, unlike BepInEx, which throws.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_minValue.CompareTo(value) > 0) return _minValue;
            if (_maxValue.CompareTo(value) < 0) return _maxValue;
            return value;
        }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        // Sets the value from the text that the settings file or an in-game menu holds.
        public void SetSerializedValue(string value)
        {
            // Text that does not convert throws in this stub; BepInEx logs a warning and keeps the
            // old value.
            BoxedValue = SettingType.IsEnum
                ? Enum.Parse(SettingType, value.Trim(), true)
                : Convert.ChangeType(value.Trim(), SettingType, CultureInfo.InvariantCulture);
        }

        internal static string Serialize(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            _typedValue = defaultValue;
        }

        public event EventHandler SettingChanged;

        // Kept inside the acceptable values; a change is saved to the file, then announced.
        public T Value
        {
            get => _typedValue;
            set
            {
                if (Description?.AcceptableValues != null)
                    value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_typedValue, value)) return;

                _typedValue = value;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
