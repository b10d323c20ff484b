// Small working replacement of the maker's shared library (Zen, Zen.Lib, Zen.Lib.Config,
// Zen.Lib.Extension), written from the plug-in's calls: settings, logging, string lists, prefab
// lookup, the open-panel check and extensions of the game's types.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Zen
{
    /// <summary>
    /// The logger. Info lines are written only in debug mode (the Debug Mode setting); warnings
    /// always. Zen.Lib.Log is the same logger under a shorter name.
    /// </summary>
    public abstract class Logging<T>
    {
        public static bool IsEnabled => Lib.Config.Config.DebugMode?.Value == true;

        public static void Info(object message)
        {
            if (IsEnabled) Console.WriteLine($"[Info   ] {message}");
        }

        public static void Warning(object message) => Console.WriteLine($"[Warning] {message}");
    }
}

namespace Zen.Lib
{
    public abstract class Log : Logging<Log> { }

    /// <summary>A list of strings, as a comma separated setting shows it.</summary>
    public class StringList : List<string>
    {
        public bool Contains(string item, bool ignoreCase) =>
            this.Any(s => string.Equals(s, item, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

        /// <summary>"key:value" entries as pairs; an entry without the separator has an empty value.</summary>
        public Dictionary<string, string> ToDictionary(char separator)
        {
            var pairs = new Dictionary<string, string>();
            foreach (var entry in this)
            {
                var parts = entry.Split(separator, 2);
                pairs[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : "";
            }
            return pairs;
        }
    }

    public static class CollectionExtensions
    {
        public static IEnumerable<(TKey, TValue)> AsTuple<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> pairs) =>
            pairs.Select(pair => (pair.Key, pair.Value));
    }

    public static class GlobalStatic
    {
        /// <summary>A prefab of the game's item data base, by name.</summary>
        public static bool TryGetPrefab<T>(string name, out T prefab) where T : Component
        {
            prefab = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<T>();
            return prefab;
        }
    }

    public static class UI
    {
        /// <summary>True while a game panel is open.</summary>
        public static bool IsOpen => InventoryGui.IsVisible();
    }
}

namespace Zen.Lib.Config
{
    public static class Config
    {
        private static ConfigFile _file;

        /// <summary>Turns on the Info log lines and the on-screen debug messages.</summary>
        public static ConfigEntry<bool> DebugMode { get; private set; }

        /// <summary>Binds into the plug-in's ConfigFile from now on.</summary>
        public static void Init(ConfigFile file)
        {
            _file = file;
            DebugMode = Define(false, "General", "Debug Mode", false,
                "Shows the name of each attack on screen and writes info lines to the log.");
        }

        /// <summary>The first argument marks settings synced with a game server; there is none here.</summary>
        public static ConfigEntry<T> Define<T>(bool synced, string section, string key, T defaultValue, string description) =>
            Define(synced, section, key, defaultValue, null, description);

        public static ConfigEntry<T> Define<T>(bool synced, string section, string key, T defaultValue,
            AcceptableValueBase acceptableValues, string description) =>
            _file.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));

        public static AcceptableValueRange<float> AcceptRange(float min, float max) => new(min, max);
    }
}

namespace Zen.Lib.Extension
{
    public static class Extensions
    {
        /// <summary>The name of the prefab that an instance was made from.</summary>
        public static string GetPrefabName(this UnityEngine.Object obj) => obj.name.Replace("(Clone)", "").Trim();

        public static bool Is(this Player player, Player other) => other && player == other;

        public static bool IsUnarmed(this Humanoid humanoid) => humanoid.m_rightItem == null;

        /// <summary>A tower shield has no parry bonus.</summary>
        public static bool IsTowerShield(this ItemDrop.ItemData item) =>
            item.IsItemType(ItemDrop.ItemData.ItemType.Shield) && item.m_shared.m_timedBlockBonus <= 1f;

        public static bool IsItemType(this ItemDrop.ItemData item, ItemDrop.ItemData.ItemType type) =>
            item.m_shared.m_itemType == type;

        public static string GetName(this ItemDrop.ItemData item) => item.m_shared.m_name;

        public static void AddButton(this string name, KeyCode key) => ZInput.instance.AddButton(name, key);

        public static void AddButton(this string name, GamepadInput button) => ZInput.instance.AddButton(name, button);
    }
}
