// Stand-in for the BepInEx mod loader, which can't be had here: only the members PlantEasilyFix calls.
// Settings are kept in BepInEx/config/<GUID>.cfg beside the running program; each log line goes to
// the console with its level and the plug-in's name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped in this stub, unlike BepInEx, whose attribute keeps it
        /// as a Version property.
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
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        protected Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _read = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> _bound =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq >= 0)
                    _read[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            bool present = _read.TryGetValue(section + "." + key, out string text);
            var entry = new ConfigEntry<T>(this,
                present ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue);
            _bound.Add((section, key, description, () => entry.Value));
            if (!present) Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _bound.GroupBy(b => b.Section))
            {
                text.AppendLine("[" + section.Key + "]");
                // Every value is written lowercased here, unlike BepInEx, which keeps the case of
                // a string value.
                foreach (var b in section)
                    text.AppendLine().AppendLine("## " + b.Description.Replace("\n", "\n## "))
                        .AppendLine(b.Key + " = " + Convert.ToString(b.Value(), CultureInfo.InvariantCulture).ToLowerInvariant());
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                // Setting a value only stores and saves it in this stub, unlike BepInEx, which
                // also clamps it, skips an unchanged value and raises SettingChanged.
                _value = value;
                _file.Save();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level}:{_name}] {data}");
    }
}
