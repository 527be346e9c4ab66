// Stand-in for the BepInEx mod loader, which cannot be had here: the plug-in base class with its
// logger, which writes each line to the console, and its config, held in memory. The host adds
// the plug-in to a GameObject as the loader does. Only the members that the mod and the host call
// are here.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("BepInPlugin attribute is missing.");
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();

        /// <summary>
        /// Raised after any entry's value changes.
        /// </summary>
        public event EventHandler SettingChanged;

        /// <summary>
        /// A key bound before keeps its entry and value.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            if (!entries.TryGetValue((section, key), out ConfigEntryBase entry)) entries.Add((section, key), entry = new ConfigEntry<T>(this, defaultValue));
            return (ConfigEntry<T>)entry;
        }

        /// <summary>
        /// An entry not bound throws KeyNotFoundException.
        /// </summary>
        public ConfigEntryBase this[string section, string key] => entries[(section, key)];

        internal void OnSettingChanged(object sender) { SettingChanged?.Invoke(sender, EventArgs.Empty); }
    }

    public abstract class ConfigEntryBase
    {
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }

        public override Type SettingType => typeof(T);

        /// <summary>
        /// Takes a value of SettingType; setting an equal value raises no change.
        /// </summary>
        public override object BoxedValue
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, (T)value)) return;
                this.value = (T)value;
                file.OnSettingChanged(this);
            }
        }
    }
}
