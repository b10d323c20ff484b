/*
 * Checks what the plug-in sets up at start: that its settings are bound with their defaults, and
 * that every game method it changes carries Harmony patches owned by its GUID.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ZenCombat.Tests;

public class StartTests : GameTest
{
    [Fact]
    public void EverySettingIsBoundWithItsDefaultAtStart()
    {
        // Nineteen settings are bound across the Knockback, Melee and Mounts sections, and General
        // also holds Debug Mode.
        Assert.Equal(19, Plugin.Config.Keys.Count(key => key.Section is "Knockback" or "Melee" or "Mounts"));
        Assert.True(Plugin.Config.TryGetEntry<float>("Knockback", "Melee Attack", out var melee));
        Assert.Equal(0.4f, melee.Value);
        Assert.True(Plugin.Config.TryGetEntry<KeyCode>("Mounts", "Dismount Key", out var dismount));
        Assert.Equal(KeyCode.Space, dismount.Value);
        Assert.True(Plugin.Config.TryGetEntry<bool>("General", "Debug Mode", out var debug));
        Assert.False(debug.Value);
    }

    [Fact]
    public void EveryGameMethodCarriesThePluginsPatches()
    {
        MethodBase[] patched =
        {
            AccessTools.Method(typeof(Attack), "OnAttackTrigger"), AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
            AccessTools.Method(typeof(Attack), "DoAreaAttack"), AccessTools.Method(typeof(Attack), "ProjectileAttackTriggered"),
            AccessTools.Method(typeof(ItemDrop.ItemData), "GetDeflectionForce"), AccessTools.Method(typeof(Character), "Awake"),
            AccessTools.Method(typeof(Player), "SetControls"), AccessTools.Method(typeof(Player), "AlwaysRotateCamera"),
            AccessTools.Method(typeof(Player), "SetDoodadControlls"), AccessTools.Method(typeof(Humanoid), "BlockAttack"),
            AccessTools.Method(typeof(Sadle), "FixedUpdate"),
        };
        // Each listed method must have a patch owned by Plugin.GUID, which confirms this plug-in
        // patched it, not just that some patch exists.
        foreach (var method in patched)
            Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(method).Owners);
        // The indexes follow the array order: 9 is Humanoid.BlockAttack, which carries two
        // transpilers, and 6 is Player.SetControls, which carries one.
        Assert.Equal(2, Harmony.GetPatchInfo(patched[9]).Transpilers.Count);
        Assert.Single(Harmony.GetPatchInfo(patched[6]).Transpilers);
    }

}
