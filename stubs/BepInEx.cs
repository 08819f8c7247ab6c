// Stand-in for the BepInEx plug-in loader: plug-in attributes, paths, and a configuration file
// that keeps each plug-in's settings as "[Section]" and "Key = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The name and version are dropped in this stub, unlike BepInEx, which keeps them as
        /// properties of the attribute.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.GUID = GUID;

        public string GUID { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        /// <summary>
        /// The GUID is ignored here; in BepInEx the attribute keeps it and the loader uses it to
        /// order plug-ins and to skip one whose dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID)
        {
        }
    }

    public static class Paths
    {
        /// <summary>Set by the host: the folder the plug-ins are loaded from.</summary>
        public static string PluginPath;

        /// <summary>Set by the host: the folder of the plug-ins' configuration files.</summary>
        public static string ConfigPath;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> savedValues = new();
        private readonly List<ConfigEntryBase> entries = new();

        /// <summary>Reads the values an earlier run saved in the file, if there is one.</summary>
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            var section = string.Empty;
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1];
                }
                else if (!line.StartsWith('#') && line.Contains('='))
                {
                    var split = line.IndexOf('=');
                    savedValues[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The entry holds the value saved in the file, else the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Each call makes a new entry, even for a section and key bound before; BepInEx
            // returns the entry that is already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (savedValues.TryGetValue((section, key), out var saved))
            {
                entry.SetSerializedValue(saved);
            }

            entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add($"[{section.Key}]");
                foreach (var entry in section)
                {
                    lines.Add($"## {entry.Description.Description}");
                    lines.Add($"{entry.Key} = {entry.GetSerializedValue()}");
                    lines.Add(string.Empty);
                }
            }

            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => BoxedValue switch
        {
            bool value => value ? "true" : "false",
            IFormattable value => value.ToString(null, CultureInfo.InvariantCulture),
            var value => value.ToString(),
        };

        /// <summary>Sets the value from its text, as it stands in the file.</summary>
        public void SetSerializedValue(string value)
        {
            var type = BoxedValue.GetType();
            BoxedValue = type == typeof(bool) ? bool.Parse(value)
                : type == typeof(Vector2) ? ParseVector2(value)
                : type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(value)
                : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static Vector2 ParseVector2(string value)
        {
            var parts = value.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new Vector2(parts[0], parts[1]);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, description)
        {
            value = defaultValue;
        }

        public event EventHandler SettingChanged;

        /// <summary>
        /// A value outside the entry's acceptable values is held to them. A change is saved and
        /// raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => value;
            set
            {
                var accepted = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
                if (Equals(accepted, this.value))
                {
                    return;
                }

                this.value = accepted;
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

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub, unlike BepInEx, which keeps them in the description's
        /// Tags, where a configuration manager finds its attributes.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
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

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        /// <summary>A value not in the list becomes the list's first value.</summary>
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];
    }

    /// <summary>A main key and the modifier keys held with it, written "LeftAlt + Equals".</summary>
    public class KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        /// <summary>True in the frame the main key is released while every modifier is held.</summary>
        public bool IsUp() => Input.GetKeyUp(MainKey) && Modifiers.All(Input.GetKey);

        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));

        public static KeyboardShortcut Deserialize(string text)
        {
            // A word that is not a key name throws here; BepInEx logs the error and gives an empty
            // shortcut.
            var keys = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim())).ToArray();
            return new KeyboardShortcut(keys[^1], keys[..^1]);
        }
    }
}
