using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace OverlayHUD
{
    /// <summary>
    /// The mod's start. The loader adds it to a GameObject, and the engine calls Awake, Update and
    /// OnDestroy.
    /// </summary>
    [BepInPlugin("overlayhud.native", "OverlayHUD", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        const string Section = "HUD";
        static readonly FieldInfo[] OptionFields = typeof(NativeHudOptions).GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Filled by the game's data source, on the clock of Time.realtimeSinceStartup.
        /// </summary>
        internal static readonly NativeHudState State = new NativeHudState();
        internal static HudNameLocalization LocalizedHudNames = new HudNameLocalization();
        NativeHud hud;

        void Awake()
        {
            // names.json holds {"en": {key: name}, "ru": {key: name}}.
            var tables = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(Encoding.UTF8.GetString(NativeHud.Read("names.json")));
            foreach (var table in tables) LocalizedHudNames.SetTable(table.Key, table.Value);
            BindOptions();
            NativeHudOptions options = ReadOptions();
            hud = new NativeHud(State, options.Columns, options.HorizontalLayout, Logger.LogInfo);
            hud.Configure(options);
            // Configure compares by reference, so each change passes a new instance.
            Config.SettingChanged += (sender, args) => hud.Configure(ReadOptions());
        }

        void Update() { hud.Tick(Time.realtimeSinceStartup); }

        void OnDestroy() { hud?.Dispose(); }

        /// <summary>
        /// One entry per NativeHudOptions field, named as the field, with its default.
        /// HiddenUpgrades is a comma-separated list of upgrade keys, such as "health,stamina".
        /// </summary>
        void BindOptions()
        {
            var defaults = new NativeHudOptions();
            foreach (FieldInfo field in OptionFields)
            {
                object value = field.GetValue(defaults);
                if (value is float number) Config.Bind(Section, field.Name, number);
                else if (value is int count) Config.Bind(Section, field.Name, count);
                else if (value is bool flag) Config.Bind(Section, field.Name, flag);
                else Config.Bind(Section, field.Name, value is HashSet<string> keys ? string.Join(",", keys) : (string)value);
            }
        }

        NativeHudOptions ReadOptions()
        {
            var options = new NativeHudOptions();
            foreach (FieldInfo field in OptionFields)
            {
                object value = Config[Section, field.Name].BoxedValue;
                if (field.FieldType == typeof(HashSet<string>))
                    value = new HashSet<string>(((string)value).Split(',').Select(key => key.Trim()).Where(key => key.Length > 0), StringComparer.Ordinal);
                // The int options are Columns, HorizontalColumns and UpgradeRows. NativeHud divides by
                // the column counts, so a value below 1 is read as 1; the entry keeps what was written.
                else if (value is int count) value = Math.Max(1, count);
                field.SetValue(options, value);
            }
            return options;
        }
    }
}
