// Stand-in for the BepInEx plug-in loader (BepInEx, .Configuration, .Logging): the plug-in
// attributes, BaseUnityPlugin with its config file and logger, a .cfg file that is read at start
// and written on each change, and a logger that prints to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here; BepInEx keeps them, and its loader skips a plugin whose
        /// dependency is missing or too old.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { }
    }

    /// <summary>The loader's folders; the host points ConfigPath at its data folder.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; } public T MaxValue { get; }
        /// <summary>
        /// No bounds check here; BepInEx throws an ArgumentException when minValue is not lower
        /// than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        T value;
        internal T Default { set => this.value = value; }

        public T Value
        {
            get => value;
            // Each set here saves the file even when the value is unchanged and raises no
            // SettingChanged event; BepInEx skips an equal value and raises that event.
            set { this.value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value); File.Save(); }
        }

        internal override string Text
        {
            get => value is Color color ? ColorUtility.ToHtmlStringRGBA(color) : value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            set
            {
                object parsed = typeof(T) == typeof(Color) ? ColorUtility.TryParseHtmlString("#" + value, out var color) ? color : throw new FormatException(value)
                    : typeof(T).IsEnum ? Enum.Parse(typeof(T), value, true) : Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                this.value = Description.AcceptableValues == null ? (T)parsed : (T)Description.AcceptableValues.Clamp(parsed);
            }
        }
    }

    /// <summary>Keeps "Key = value" lines under "[Section]" headers; a bad stored value keeps the default.</summary>
    public sealed class ConfigFile
    {
        readonly string path;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>
        /// saveOnInit is ignored here, and the file is first written by Bind; BepInEx writes a
        /// missing file at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string path, bool saveOnInit)
        {
            this.path = path;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (var line in System.IO.File.ReadAllLines(path).Select(text => text.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.IndexOf('=') is int split && split > 0)
                    stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = description };
            entry.Default = defaultValue;
            if (stored.TryGetValue((section, key), out var text))
                try { entry.Text = text; } catch (Exception) { }
            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            foreach (var group in entries.GroupBy(entry => entry.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                // Only the description line goes above each key here; BepInEx also writes comment
                // lines for the setting type and default value.
                foreach (var entry in group) { writer.WriteLine(); writer.WriteLine("## " + entry.Description.Description); writer.WriteLine($"{entry.Key} = {entry.Text}"); }
                writer.WriteLine();
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints "[Level  : Source] message" lines; debug lines are left out, as the console does by default.</summary>
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}: {SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) { }
    }
}
