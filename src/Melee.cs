/*
 * Adjusts player melee controls and parry behaviour through three Harmony hooks. A SetControls
 * prefix drops unarmed attack input for the local player unless a creature is hovered or block is
 * held. An AlwaysRotateCamera postfix returns false while blocking when the player's
 * attack-towards-look-direction flag is on. A BlockAttack transpiler routes the attacker's
 * stagger-when-blocked check through a helper that can ignore it for ranged hits.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using Zen.Lib;
using Zen.Lib.Config;

namespace ZenCombat.Section
{
    [HarmonyPatch]
    internal static class Melee
    {
        public static class Configs
        {
            public static readonly ConfigEntry<bool> BlockTowardsLookDir = Config.Define(false, "Melee", "Block Towards Look Direction", true,
                $"When the vanilla setting 'Attack towards look direction' is enabled this makes it also apply those rules for blocking. (Vanilla : false)");

            public static readonly ConfigEntry<bool> NoStunParryRangedAttack = Config.Define(true, "Melee", "Parry Ranged Attacker - No Stun", true,
                "Parrying a ranged attack does not stun the attacker. That's just silly. (Vanilla : false)");

            public static readonly ConfigEntry<bool> PreventUnarmedAttackFurniture = Config.Define(false, "Melee", "Prevent Unarmed Attack Furniture", true,
                $"Prevent accidental unarmed attack of furniture and other non-living things. (Vanilla: false)\r\n" +
                $"You can still attack unarmed, but you have to attack a creature, not a chair.\r\n" +
                $"Override by holding block. ");
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static void Player_SetControls(Player __instance, ref bool attack, ref bool attackHold, bool block, bool blockHold)
        {
            // Any guard that returns leaves the inputs untouched.
            if (!Configs.PreventUnarmedAttackFurniture.Value) return;
            if (!__instance.Is(Player.m_localPlayer)) return;
            if (!attack && !attackHold) return;
            if (!__instance.IsUnarmed()) return;
            if (__instance.IsAttached()) return;

            // Attack input survives only while hovering a creature or holding block. For example,
            // an unarmed swing at a chair with block released clears both attack flags.
            var shouldContinue = __instance.GetHoverCreature() || block || blockHold;
            attack &= shouldContinue;
            attackHold &= shouldContinue;
        }

        // supports - enable this if: vanilla "CameraTowardsLookDir" setting is enabled.
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
        static void Player_AlwaysRotateCamera(Character __instance, ref bool __result)
        {
            if (!Configs.BlockTowardsLookDir.Value) return;
            if (!(__instance is Player player && player.Is(Player.m_localPlayer))) return;
            // Only this case is forced to false; every other case keeps the game's result.
            if (player.IsBlocking() && player.m_attackTowardsPlayerLookDir) __result = false;
        }

        [HarmonyTranspiler, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        static IEnumerable<CodeInstruction> Humanoid_BlockAttack(IEnumerable<CodeInstruction> instructions)
        {
            var field = AccessTools.Field(typeof(Character), nameof(Character.m_staggerWhenBlocked));
            // Matches the read of the attacker's m_staggerWhenBlocked before its branch. After
            // stepping onto the ldfld, it inserts ldarg.1 (the hit) and replaces the ldfld with
            // the helper call. The stack then holds attacker and hit in the helper's parameter
            // order, and brfalse tests its result. Patching throws if the pattern is absent.
            return new CodeMatcher(instructions)
                .MatchStartForward(new CodeMatch(OpCodes.Ldarg_2), new CodeMatch(OpCodes.Ldfld, field), new CodeMatch(OpCodes.Brfalse))
                .ThrowIfInvalid("Unable to match IL for disabling stagger when parry ranged attack")
                .Advance(1)
                .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_1))
                .SetInstruction(CodeInstruction.Call(typeof(Melee), nameof(Humanoid_BlockAttack_StaggerIntercept)))
                .InstructionEnumeration();
        }

        /// <summary>
        /// With the setting on, a ranged hit never staggers the attacker. Melee hits, or the
        /// setting off, use the attacker's own flag.
        /// </summary>
        static bool Humanoid_BlockAttack_StaggerIntercept(Character attacker, HitData hitData) =>
            Configs.NoStunParryRangedAttack.Value ? attacker.m_staggerWhenBlocked && !hitData.m_ranged : attacker.m_staggerWhenBlocked;
    }
}
