using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;
using ZenCombat;

// Harmony patches are process-wide and the tests share one started plug-in.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenCombat.Tests;

/// <summary>
/// Starts the plug-in and the game stand-in once, as the example does; each test gets a new local
/// player, and the settings it changes are put back after it.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected static readonly Plugin Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    private readonly List<Action> _undo = new();
    protected readonly Player Player = Spawn<Player>("Player(Clone)");

    static GameTest()
    {
        ZInput.Initialize();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        LoadItemPrefabs("ShieldWoodTower", "ShieldIronTower");
    }

    protected GameTest() => Player.m_localPlayer = Player;

    protected static T Spawn<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

    /// <summary>A new item data base holding prefabs of these names: its Awake runs once they are in.</summary>
    protected static void LoadItemPrefabs(params string[] names)
    {
        var game = new GameObject("_GameMain");
        game.SetActive(false);
        var objectDB = game.AddComponent<ObjectDB>();
        foreach (var name in names) objectDB.m_items.Add(Spawn<ItemDrop>(name).gameObject);
        game.SetActive(true);
    }

    protected static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, Attack attack = null, float timedBlockBonus = 1.5f) =>
        new() { m_shared = { m_itemType = type, m_attack = attack, m_timedBlockBonus = timedBlockBonus } };

    protected void Set<T>(string section, string key, T value)
    {
        Assert.True(Plugin.Config.TryGetEntry<T>(section, key, out var entry));
        var old = entry.Value;
        entry.Value = value;
        _undo.Add(() => entry.Value = old);
    }

    protected void Hold(Enum input, float seconds = 0f)
    {
        ZInput.Hold(input, seconds);
        _undo.Add(() => ZInput.Release(input));
    }

    /// <summary>What the plug-in writes to the log while the action runs.</summary>
    protected static string Log(Action action)
    {
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    protected void Controls(Vector3 move = default, bool attack = false, bool secondaryAttack = false, bool block = false,
        bool jump = false, bool dodge = false, bool run = false) =>
        Player.SetControls(move, attack, false, secondaryAttack, false, block, false, jump, false, run, false, dodge);

    public void Dispose()
    {
        _undo.Reverse();
        _undo.ForEach(undo => undo());
        MessageHud.m_messages.Clear();
        InventoryGui.m_visible = false;
    }
}
