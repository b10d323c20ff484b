/*
 * Lets the rider control a tamed mount's jump and attacks, and adds a dedicated dismount button
 * with an optional dodge roll. A SetControls transpiler replaces the game's or-ing of jump,
 * attack, secondary attack and dodge with CheckDismount. CheckDismount both decides whether to
 * dismount and records those inputs, and a SetDoodadControlls prefix records the move direction. A
 * Sadle.FixedUpdate postfix reads that shared input to jump or attack, charging the mount's
 * stamina, then resets it. Each control can be off, on, or on only while the player is not
 * encumbered.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Zen.Lib;
using Zen.Lib.Config;

namespace ZenCombat.Section
{
    [HarmonyPatch]
    internal static class Mounts
    {
        /// <summary>
        /// Rule read by IsAllowed for the jump and attack settings; NotEncumbered checks the
        /// player's load at the moment of input.
        /// </summary>
        public enum Condition
        {
            NotAllowed,
            NotEncumbered,
            Allowed
        }

        public static class Configs
        {
            private const string SECTION_MOUNTS = "Mounts";

            public static readonly ConfigEntry<float> AttackPrimaryStaminaDrain = Config.Define(true, SECTION_MOUNTS, "Stamina Drain - Primary Attack",
                10f, Config.AcceptRange(0f, 250f), "Stamina drain of mounts when they perform their primary attack.");

            public static readonly ConfigEntry<float> AttackSecondaryStaminaDrain = Config.Define(true, SECTION_MOUNTS, "Stamina Drain - Secondary Attack",
                25f, Config.AcceptRange(0f, 250f), "Stamina drain of mounts when they perform their secondary attack.");

            public static readonly ConfigEntry<Condition> CanJump = Config.Define(true, SECTION_MOUNTS, "Can Jump", Condition.NotAllowed,
                $"The player can directly control the mount's jump (Vanilla: false)\r\n" +
                $"Note: The mount must be sprinting before they can jump. \r\n" +
                $"The vanilla animations are not designed for jumping mounts, they look odd.\r\n" +
                $"I think it looks bad and it breaks the gameplay somewhat, so it's disabled by default.\r\n" +
                $"If you enable this, you will need to change the Dismount Key to something other than spacebar.");

            public static readonly ConfigEntry<Condition> CanAttack = Config.Define(true, SECTION_MOUNTS, "Can Attack", Condition.Allowed,
                $"When enabled the player can directly control the mount's attack (Vanilla: false)\r\n" +
                $"Controls:\r\n" +
                $"- Main Attack: Primary attack (if mount has an attack)\r\n" +
                $"- Secondary Attack:(if mount has 2 attacks)\r\n" +
                $"- Third Attack: Attack + Hold Block (if mount has 3 attacks)\r\n" +
                $"NOTE: Third attack stamina cost is the average of primary + secondary attacks");

            public static readonly ConfigEntry<bool> DismountRoll = Config.Define(false, SECTION_MOUNTS, "Dismount Roll", true,
                $"Press and hold in a direction while pressing the dismount key/button to do a rolling dismount with style!\r\n" +
                $"Hold the dismount button without pressing in a direction to dismount without rolling.");
            
            /// <summary>
            /// SetupInputs binds this key and the gamepad button; None skips the binding and keeps
            /// the four-input vanilla test in CheckDismount.
            /// </summary>
            public static readonly ConfigEntry<KeyCode> DismountKey = Config.Define(false, SECTION_MOUNTS, "Dismount Key", KeyCode.Space,
                $"Dedicated dismount button so that you can always dismount easily and intentionally.\r\n" +
                $"Gamepad is assigned {GamepadInput.ButtonA}\r\n" +
                $"[Set to None to disable this button and use vanilla behavior]\r\n" +
                $"[restart required for changes to take effect]");
        }

        [HarmonyPatch]
        static class SaddleAction
        {
            struct InputState
            {
                public bool Jump;
                public bool Attack;
                public bool SecondaryAttack;
                public Vector3 MoveDir;
            }

            /// <summary>
            /// Written by CheckDismount and the SetDoodadControlls prefix, then read and cleared by
            /// Saddle_FixedUpdate. This single static instance is the only input state they share.
            /// </summary>
            static InputState _input;

            /// <summary>
            /// Its return value replaces the game's 'jump or attack or secondaryAttack or dodge'
            /// test. The flags are stored before any early return, so the mount handler sees them
            /// in every branch.
            /// </summary>
            public static bool CheckDismount(bool jump, bool attack, bool secondaryAttack, bool dodge)
            {
                _input.Jump = jump;
                _input.Attack = attack;
                _input.SecondaryAttack = secondaryAttack;

                // With no dismount key, or on a ship, the vanilla rule stays: any of the four
                // inputs dismounts.
                if (Configs.DismountKey.Value == KeyCode.None) return (jump || attack || secondaryAttack || dodge);
                if (Player.m_localPlayer.IsAttachedToShip()) return (jump || attack || secondaryAttack || dodge);


                // Otherwise only the dismount button, held while no UI is open, dismounts, which
                // leaves jump and attack free for the mount.
                var result = (!UI.IsOpen && ZInput.GetButton(Inputs.Dismount));
                if (result && Configs.DismountRoll.Value)
                {
                    // A direction above 0.1 rolls off at once. With no direction, the button must
                    // be held at least 0.5 s: held 0.3 s returns false, and at 0.5 s the player
                    // dismounts without rolling.
                    if (_input.MoveDir.magnitude > 0.1f)
                    {
                        DismountRoll(_input.MoveDir);
                    }
                    else if (ZInput.GetButtonPressedTimer(Inputs.Dismount) < 0.5f)
                    {
                        return false;
                    }
                }

                return result;
            }

            private static void DismountRoll(Vector3 inputDir)
            {
                // The move direction is camera-relative, so it is converted to world space before
                // dodging.
                var worldDir = GameCamera.instance.transform.TransformDirection(inputDir);
                Log.Info($"Dismount roll: {worldDir}");
                Player.m_localPlayer.Dodge(worldDir);
            }


            [HarmonyPrefix, HarmonyPatch(typeof(Player), "SetDoodadControlls")]
            static void Player_SetDoodadControls(Vector3 moveDir)
            {
                _input.MoveDir = moveDir;
            } 
            
            [HarmonyPostfix, HarmonyPatch(typeof(Sadle), "FixedUpdate")]
            static void Saddle_FixedUpdate(Sadle __instance)
            {
                // The cast to Humanoid gives access to the inventory and EquipItem used for
                // attacks.
                var character = (Humanoid)__instance.m_monsterAI.m_character;
                // Only the local rider of a tamed mount drives it.
                if (!character || !__instance.m_character.IsTamed() || !__instance.IsLocalUser()) return;

                // Must be standing & in control
                if (!character.IsOnGround() ||
                    character.IsDead() ||
                    character.InAttack() ||
                    character.InDodge() ||
                    character.IsKnockedBack() ||
                    character.IsStaggering()) return;

                var isSwimming = __instance.m_character.IsSwimming();

                // Jump Control
                if (_input.Jump && IsAllowed(Configs.CanJump.Value))
                {
                    // A jump costs twice the run drain, e.g. 20 when that drain is 10. It also
                    // needs the mount running and not swimming.
                    var stamina = 2f * __instance.m_runStaminaDrain;
                    if (__instance.m_speed == Sadle.Speed.Run && _input.Jump && __instance.HaveStamina(stamina) && !isSwimming)
                    {
                        __instance.UseStamina(stamina);
                        __instance.m_character.Jump(false);
                    }
                }

                // Attack Control
                if ((_input.Attack || _input.SecondaryAttack) && IsAllowed(Configs.CanAttack.Value))
                {
                    var primaryStamina = Configs.AttackPrimaryStaminaDrain.Value;
                    var secondaryStamina = Configs.AttackSecondaryStaminaDrain.Value;
                    // With the defaults 10 and 25, the third attack costs 17.5.
                    var thirdStamina = (primaryStamina + secondaryStamina) / 2f;

                    // Attack slots follow the inventory order of items with a primary attack: 0 is
                    // main, 1 is secondary, and 2 is main with block held.
                    var attacks = character.GetInventory().GetAllItems().Where(item => item.HavePrimaryAttack()).ToArray();
                    
                    // Main Attack
                    if (_input.Attack && attacks.Length > 0)
                    {
                        var isBlocking = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
                        var cost = primaryStamina;
                        var equippedItem = attacks[0];

                        
                        // The third attack needs three or more attacks, block held and no
                        // swimming; otherwise the first attack is used.
                        if (attacks.Length > 2 && isBlocking && !isSwimming)
                        {
                            equippedItem = attacks[2];
                            cost = thirdStamina;
                        }
                        character.EquipItem(equippedItem, true);

                        // Stamina is checked first but spent only when DoAttack returns true, so a
                        // refused attack costs nothing.
                        if (__instance.HaveStamina(cost))
                        {
                            if (__instance.m_monsterAI.DoAttack(null, false))
                            {
                                __instance.UseStamina(cost);
                            }
                        }
                    }
                    // Secondary Attack
                    else if (_input.SecondaryAttack && attacks.Length > 1 && !isSwimming)
                    {
                        // Reached only when the main attack was not pressed; it needs two or more
                        // attacks and no swimming.
                        character.EquipItem(attacks[1], true);

                        if (__instance.HaveStamina(secondaryStamina))
                        {
                            if (__instance.m_monsterAI.DoAttack(null, false))
                            {
                                __instance.UseStamina(secondaryStamina);
                            }
                        }
                    }

                }

                // Cleared so that recorded input is used once and is not replayed on the next
                // update.
                _input = default;
            }
        }

        private static bool IsAllowed(Condition condition)
        {
            // Any value outside the three members throws.
            return condition switch
            {
                Condition.NotAllowed => false,
                Condition.NotEncumbered => !IsEncumbered(),
                Condition.Allowed => true,
                _ => throw new ArgumentOutOfRangeException(nameof(condition), condition, "Invalid condition rule")
            };
        }

        private static bool IsEncumbered()
        {
            // True only when a local player exists and is encumbered. Each true result also shows
            // the encumbered message, so a refused jump or attack tells the player why.
            if (!Player.m_localPlayer || !Player.m_localPlayer.IsEncumbered()) return false;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$se_encumbered_repeat");
            return true;
        }

        public static void SetupInputs()
        {
            // With None, no buttons are added; CheckDismount then never reads the Dismount button.
            if (Configs.DismountKey.Value == KeyCode.None)
            {
                return; // don't setup/add buttons if we're using the vanilla dismount behavior
            }

            Inputs.Dismount.AddButton(Configs.DismountKey.Value, false, false, false, 0.0f, 0.0f);
            Inputs.Dismount.AddButton(GamepadInput.ButtonA);
        }

        [HarmonyTranspiler, HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        static IEnumerable<CodeInstruction> Player_SetControls(IEnumerable<CodeInstruction> codes)
        {
            // The typed delegate gives a compile-checked handle from which CheckDismount's
            // MethodInfo is taken.
            Func<bool, bool, bool, bool, bool> checkDismount = SaddleAction.CheckDismount;
            // The game's test loads four bool arguments, ors them together, and branches on the
            // result.
            var callSite = new CodeMatch[]
            {
                OpCodes.Ldarg_S,
                OpCodes.Ldarg_2,
                OpCodes.Or,
                OpCodes.Ldarg_S,
                OpCodes.Or,
                OpCodes.Ldarg_S,
                OpCodes.Or,
                OpCodes.Brfalse,
            };
            // Skips the first two loads and turns the first 'or' into nop. It then skips the third
            // load, turns the second 'or' into nop, skips the fourth load, and replaces the last
            // 'or' with the call. The four values stay on the stack in load order as
            // CheckDismount's parameters, and brfalse now branches on its result.
            return new CodeMatcher(codes)
                .MatchStartForward(callSite)
                .ThrowIfInvalid("Unable to find IL match")
                .Advance(2)
                .SetAndAdvance(OpCodes.Nop, null)
                .Advance(1)
                .SetAndAdvance(OpCodes.Nop, null)
                .Advance(1)
                .Set(OpCodes.Call, checkDismount.Method)
                .InstructionEnumeration();
        }
    }
}
