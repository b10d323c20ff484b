// Plain stand-in of the BepInEx loader: the plug-in base class and attribute, and the settings
// classes. A ConfigFile holds its entries in memory; nothing is read from or written to disk.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    /// <summary>The loader adds the plug-in to a GameObject, which runs its Awake.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; } = new();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), object> _entries = new();

        /// <summary>Section and key of every bound entry.</summary>
        public IEnumerable<(string Section, string Key)> Keys => _entries.Keys;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            var entry = new ConfigEntry<T>(defaultValue, description);
            _entries.Add((section, key), entry);
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.GetValueOrDefault((section, key)) as ConfigEntry<T>;
            return entry != null;
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;
        public ConfigDescription Description { get; }
        public event EventHandler SettingChanged;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            Description = description;
            _value = Clamp(defaultValue);
        }

        /// <summary>Clamped to the acceptable values; a change raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private T Clamp(T value) => Description?.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
            (Description, AcceptableValues) = (description, acceptableValues);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }
}
