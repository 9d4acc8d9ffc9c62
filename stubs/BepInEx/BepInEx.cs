// Stand-in for the BepInEx plugin loader: plugin attributes, the plugin base class that registers
// itself with the chainloader, in-memory configuration and a console logger.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        // The loader orders plugins by these; the stand-in's host loads the mods first itself.
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
            Chainloader.PluginInfos[metadata.GUID] = Info;
        }

        public PluginInfo Info { get; }
        /// <summary>
        /// This stub keeps settings only in memory. A BepInEx plugin's ConfigFile is read from, and
        /// saved to, a .cfg file named after its GUID in the config folder.
        /// </summary>
        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_source;

        public ManualLogSource(string sourceName)
        {
            m_source = sourceName;
        }

        public void LogInfo(object data) => System.Console.WriteLine($"[Info   :{m_source}] {data}");

        public void LogWarning(object data) => System.Console.WriteLine($"[Warning:{m_source}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public List<ConfigEntryBase> Entries { get; } = new List<ConfigEntryBase>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // Binding the same section and key again adds a second entry in this stub. BepInEx
            // instead returns the entry already bound.
            ConfigEntry<T> entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            Entries.Add(entry);
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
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
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            return MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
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
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        // Reads the value as the config file writes it.
        public void SetSerializedValue(string value)
        {
            // A value that cannot be converted throws in this stub. BepInEx instead logs a warning
            // and leaves the setting unchanged.
            BoxedValue = SettingType == typeof(KeyboardShortcut)
                ? KeyboardShortcut.Deserialize(value)
                : Convert.ChangeType(value, SettingType, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, description)
        {
            m_value = defaultValue;
        }

        public override Type SettingType => typeof(T);

        public T Value
        {
            get => m_value;
            set
            {
                if (Description.AcceptableValues != null)
                {
                    value = (T)Description.AcceptableValues.Clamp(value);
                }
                if (!Equals(m_value, value))
                {
                    m_value = value;
                    ConfigFile.OnSettingChanged(this);
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Enumerable.Empty<KeyCode>();

        // Down in the frame its main key went down, with its modifiers held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        // The config file's form: the main key, then its modifiers, joined by " + ".
        public static KeyboardShortcut Deserialize(string str)
        {
            // An unknown key name throws in this stub. BepInEx instead logs an error and returns
            // an empty shortcut.
            KeyCode[] keys = str.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override int GetHashCode() => (int)MainKey;

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
    }
}
