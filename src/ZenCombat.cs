/*
 * Harmony patches that change Valheim melee blocking, parry stagger, unarmed attacks and saddle
 * controls, grouped into three static classes whose config entries are read while the game runs.
 * Melee and MeleeReliableBlock both rewrite the IL of Humanoid.BlockAttack: one swaps the
 * attacker's stagger flag for a call that can ignore ranged hits, the other filters the defender's
 * stagger result before it is stored. MeleeReliableBlock.Setup and Mounts.SetupInputs are plain
 * methods that do nothing until called. For mounts, CheckDismount (spliced into
 * Player.SetControls) and a SetDoodadControlls prefix write the shared InputState. The
 * Sadle.FixedUpdate postfix reads that state to jump or attack and then clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Zen.Lib;
using Zen.Lib.Config;
using Zen.Lib.Extension;
using static Zen.Lib.Config.Config;
using static System.Reflection.Emit.OpCodes;

namespace ZenCombat.Section;

/// <summary>
/// Class-level HarmonyPatch lets Harmony's PatchAll find the annotated methods below.
/// </summary>
[HarmonyPatch]
internal static class Melee
{
    public static class Configs
    {
        public const string SECTION_MELEE = "Melee";

        /// <summary>
        /// Read on every blocked hit by Humanoid_BlockAttack_StaggerIntercept, so changes apply
        /// without a reload.
        /// </summary>
        public static readonly ConfigEntry<bool> ParryNoStunRangedAttack =
            Define(true, SECTION_MELEE, "Parry - No Stun Ranged Attack", true,
                "Parrying a ranged attack does not stun the attacker. That's just silly. (Vanilla : false)");
        
        /// <summary>
        /// Applied only in the Character.Awake postfix, so characters that already exist keep their
        /// old m_staggerWhenBlocked; that is why monsters must be reloaded.
        /// </summary>
        public static readonly ConfigEntry<StringList> ParryNoStunMobs =
            Define(true, SECTION_MELEE,
                "Parry - No Stun Mobs", new StringList()
                {
                    "Troll", "Bjorn", "Abomination", "StoneGolem", "GoblinBrute", "Unbjorn", "SeekerBrute", "Morgen",
                    "Morgen_NonSleeping", "FallenValkyrie", "Troll_Summoned", "Barka", "ElakingMole",
                },
                "These mobs will never be stunned when parried.\r\n" +
                "[reload monsters for changes to take effect]");
        
        /// <summary>
        /// Read in the Player.AlwaysRotateCamera postfix each time the game asks.
        /// </summary>
        public static readonly ConfigEntry<bool> BlockTowardsLookDir =
            Define(false, SECTION_MELEE, "Block Towards Look Direction", true,
                "When the vanilla setting 'Attack towards look direction' is enabled this makes it also apply those rules for blocking. (Vanilla : false)");

        /// <summary>
        /// Checked first in the Player.SetControls prefix, which returns at once when this is
        /// false.
        /// </summary>
        public static readonly ConfigEntry<bool> PreventUnarmedAttackFurniture =
            Define(false, SECTION_MELEE, "Prevent Unarmed Attack Furniture", true,
                "Prevent accidental unarmed attack of furniture and other non-living things. (Vanilla: false)\r\n" +
                "You can still attack unarmed, but you have to attack a creature, not a chair.\r\n" +
                "Override by holding block. ");

    }

    /// <summary>
    /// Cache of the last hovered object and whether its root carries a Piece, so GetComponent runs
    /// only when the hover target changes; the Piece is stored as a bool through Unity's
    /// object-to-bool conversion.
    /// </summary>
    private static ValueTuple<GameObject, bool> _lastHoverIsPiece;

    /// <summary>
    /// Turning off m_staggerWhenBlocked makes the stagger intercept return false for this mob
    /// whatever the ranged setting is.
    /// </summary>
    private static void SetParryNoStun(Character mob)
    {
        var prefab = mob.gameObject.GetPrefabName();
        if (Configs.ParryNoStunMobs.Value.Contains(prefab, true))
        {
            mob.m_staggerWhenBlocked = false;
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    private static void Character_Awake(Character __instance)
    {
        // Remove parry stun from certain mobs
        SetParryNoStun(__instance);
    }

    /// <summary>
    /// Prefix with ref parameters: clearing attack and attackHold here keeps the original
    /// SetControls from ever seeing the attack press.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static void Player_SetControls(Player __instance, ref bool attack, ref bool attackHold, bool block,
        bool blockHold)
    {
        if (!Configs.PreventUnarmedAttackFurniture.Value) return;

        // Local helper that reuses _lastHoverIsPiece; nothing hovered counts as not a piece.
        bool IsHoverPiece(Player player)
        {
            var go = player.GetHoverObject();
            if (!go) return false;
            
            if (_lastHoverIsPiece.Item1 != go)
                _lastHoverIsPiece = (go, go.transform.root.GetComponent<Piece>());

            return _lastHoverIsPiece.Item2;
        }

        // Only the local player's controls are filtered; other players pass through unchanged.
        if (!__instance.Is(Player.m_localPlayer)) return;
        if (!attack && !attackHold) return;
        if (!__instance.IsUnarmed()) return;
        if (__instance.IsAttached()) return; // don't mess with control methods and ladders

        // An attack survives if block is pressed or held, a creature is hovered, or the hovered
        // thing is not a piece. Example: unarmed, pointing at a chair, no block gives false, so
        // both attack flags are cleared.
        var overrideBlock = (blockHold || block || __instance.GetHoverCreature() || !IsHoverPiece(__instance));

        // The &= can only clear the flags, never raise an attack that was not pressed.
        attack &= overrideBlock;
        attackHold &= overrideBlock;
    }

    /// <summary>
    /// Forces the result to false only while blocking with the game's attack-towards-look-direction
    /// option on; every other case keeps the original result.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
    private static void Player_AlwaysRotateCamera(Character __instance, ref bool __result)
    {
        if (!Configs.BlockTowardsLookDir.Value) return;
        // The parameter is typed Character, so a pattern match narrows it to the local Player
        // before Player members are used.
        if (__instance is not Player player || !player.Is(Player.m_localPlayer)) return;

        // Block towards look dir
        if (player.IsBlocking() && player.m_attackTowardsPlayerLookDir)
            __result = false;
    }

    /// <summary>
    /// Finds "ldarg.2; ldfld m_staggerWhenBlocked; brfalse", the read of the attacker's stagger
    /// flag. Advance(1) lands on the ldfld; ldarg.1 (the hit) is inserted before it and the ldfld
    /// becomes a call. The stack then holds attacker and hit, matching StaggerIntercept's
    /// parameters, and its bool feeds the same brfalse. If the pattern is absent, ThrowIfInvalid
    /// throws and the patch fails.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static IEnumerable<CodeInstruction> Humanoid_BlockAttack(IEnumerable<CodeInstruction> instructions)
    {
        var staggerFI = AccessTools.Field(typeof(Character), nameof(Character.m_staggerWhenBlocked));
        return new CodeMatcher(instructions)
            .MatchStartForward(new CodeMatch(Ldarg_2), new CodeMatch(Ldfld, staggerFI), new CodeMatch(Brfalse))
            .ThrowIfInvalid("Unable to match IL for disabling stagger when parry ranged attack")
            .Advance(1)
            .InsertAndAdvance(new CodeInstruction(Ldarg_1))
            .SetInstruction(CodeInstruction.Call(typeof(Melee), nameof(Humanoid_BlockAttack_StaggerIntercept)))
            .InstructionEnumeration();
    }

    /// <summary>
    /// Example: ranged hit, attacker with m_staggerWhenBlocked true, option on gives true
    /// &amp;&amp; !true = false, so the branch skips the stagger. With the option off the original
    /// flag is returned.
    /// </summary>
    private static bool Humanoid_BlockAttack_StaggerIntercept(Character attacker, HitData hitData)
    {
        // Ignore stagger
        if (!Configs.ParryNoStunRangedAttack.Value) 
            return attacker.m_staggerWhenBlocked;
        return attacker.m_staggerWhenBlocked && !hitData.m_ranged;
    }
}

[HarmonyPatch]
internal static class MeleeReliableBlock
{
    public static class Configs
    {
        /// <summary>
        /// Read only inside Setup, so toggling it needs a restart.
        /// </summary>
        public static readonly ConfigEntry<bool> BlockChargesEnabled = Define(true, Melee.Configs.SECTION_MELEE,
            "Block Charges - Active", true,
            "Enable the Block Charges mechanism. (Vanilla: false)\r\n" +
            "Block charges are like procs that go off after a fixed number of blocks.\r\n" +
            "[restart required for changes to take effect]");

        /// <summary>
        /// Each entry is split on ':' into prefab name and charge count by ToDictionary in Setup.
        /// </summary>
        public static readonly ConfigEntry<StringList> BlockChargeAllowedItems = Define(
            true, Melee.Configs.SECTION_MELEE,
            "Block Charges - Items",
            new StringList()
            {
                "ShieldWoodTower:5", "ShieldBoneTower:5", "ShieldIronTower:5", "ShieldSerpentscale:5",
                "ShieldBlackmetalTower:5", "ShieldFlametalTower:5",
            },
            "Default is all tower shields.\r\n" +
            "Comma separated list of key:value pairs.\r\n" +
            "Item prefab names and the number of blocks required before activation.\r\n" +
            "[restart required for changes to take effect]");

        /// <summary>
        /// Read on every blocked hit by ShouldApplyReliableBlock.
        /// </summary>
        public static readonly ConfigEntry<ReliableBlockMode> ReliableBlock = Define(true, Melee.Configs.SECTION_MELEE,
            "Reliable Block", ReliableBlockMode.TowerShields,
            "When blocking if the attack exceeds your block armor and staggers you \r\n" +
            "your block will still apply defense as long as you have stamina.\r\n" +
            "In vanilla your block would be ignored in this scenario.\r\n" +
            "(Vanilla: Disabled)");
    }

    // Set Valheim values for Block Charges
    internal static void Setup()
    {
        // When disabled, nothing is written to any item, so items keep their own block-charge
        // values.
        if (!Configs.BlockChargesEnabled.Value) return;
        Zen.Logging<Plugin>.Info("Setup Block Charges");

        foreach (var entry in Configs.BlockChargeAllowedItems.Value.ToDictionary(':'))
        {
            // A name with no ItemDrop prefab, or one whose m_itemData is null, is logged and
            // skipped without stopping the loop.
            if (!GlobalStatic.TryGetPrefab(entry.Key, out ItemDrop itemDrop) || itemDrop.m_itemData == null)
            {
                Zen.Logging<Plugin>.Warning($"Unable to find item prefab or itemData is null: {entry.Key}");
                continue;
            }

            // A count that is not an integer, for example "ShieldWoodTower:five", is logged and
            // skipped.
            if (!int.TryParse(entry.Value, out var blockCharges))
            {
                Zen.Logging<Plugin>.Warning($"{entry.Key} Unable to parse {entry.Value} as int");
                continue;
            }

            // Negative counts clamp to zero, so "ShieldBoneTower:-3" sets 0 charges.
            blockCharges = Mathf.Max(0,blockCharges);
            Zen.Logging<Plugin>.Info($"> {itemDrop.GetPrefabName()}: {blockCharges} Block Charges Enabled");
            // Both values are written to the shared item data on the prefab, not to any single
            // item in an inventory.
            itemDrop.m_itemData.m_shared.m_buildBlockCharges = true;
            itemDrop.m_itemData.m_shared.m_maxBlockCharges = blockCharges;
        }
    }

    /// <summary>
    /// Each mode extends reliable blocking to a wider set of block items, up to Always, which
    /// ignores the item.
    /// </summary>
    public enum ReliableBlockMode
    {
        Disabled = 0,
        TowerShields = 1,
        AllShields = 2,
        Always = 3
    }

    /// <summary>
    /// MatchEndForward stops on the stloc of local 11, and Insert places code before it. The bool
    /// left by AddStaggerDamage is then passed with this (ldarg.0) and local 0 into
    /// ShouldApplyReliableBlock, and the returned bool is what gets stored. This depends on local
    /// 11 holding the stagger flag and local 0 the block item.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static IEnumerable<CodeInstruction> Humanoid_BlockAttack(IEnumerable<CodeInstruction> codes,
        ILGenerator gen)
    {
        var matches = new[]
        {
            new CodeMatch(Call, AccessTools.DeclaredMethod(typeof(Character), nameof(Character.AddStaggerDamage))),
            new CodeMatch(c => c.IsStloc() && c.operand is LocalBuilder { LocalIndex: 11 }) // bool isStagger = stagger;
        };

        // The typed delegate exists only to get a compile-checked MethodInfo for the emitted call.
        Func<bool, Humanoid, ItemDrop.ItemData, bool> checkReliableBlock = ShouldApplyReliableBlock;

        var addInstructions = new[]
        {
            new CodeInstruction(Ldarg_0),
            new CodeInstruction(Ldloc_0),
            new CodeInstruction(Call, checkReliableBlock.Method)
        };

        return new CodeMatcher(codes, gen)
            .MatchEndForward(matches)
            .ThrowIfInvalid("Unable to match IL sequence")
            .Insert(addInstructions)
            .InstructionEnumeration();
    }

    /// <summary>
    /// The return value becomes the stagger flag BlockAttack continues with. Example: TowerShields
    /// mode, player staggered while blocking with a tower shield gives !true &amp;&amp; true =
    /// false; a round shield keeps true. Non-players always keep their original flag. Logs on every
    /// call.
    /// </summary>
    internal static bool ShouldApplyReliableBlock(bool isStagger, Humanoid defender, ItemDrop.ItemData blockItem)
    {
        Zen.Logging<Plugin>.Info(
            $"Defender: {defender.name} IsStagger: {isStagger} BlockItem: {blockItem.GetName()}");

        if (!defender.IsPlayer()) return isStagger;

        return Configs.ReliableBlock.Value switch
        {
            ReliableBlockMode.Disabled => isStagger,
            ReliableBlockMode.TowerShields => !blockItem.IsTowerShield() && isStagger,
            ReliableBlockMode.AllShields => !blockItem.IsItemType(ItemDrop.ItemData.ItemType.Shield) && isStagger,
            ReliableBlockMode.Always => false,
            _ => throw new ArgumentOutOfRangeException(nameof(Configs.ReliableBlock))
        };
    }
}

[HarmonyPatch]
internal static class Mounts
{
    public static class Configs
    {
        private const string SECTION_MOUNTS = "Mounts";
        
        /// <summary>
        /// Accepted range is 0 to 250, shared with the secondary drain; the third attack uses the
        /// mean of the two.
        /// </summary>
        public static readonly ConfigEntry<float> AttackPrimaryStaminaDrain = Define(
            true, SECTION_MOUNTS,
            "Stamina Drain - Primary Attack", 10f,
            AcceptRange(0f, 250f),
            "Stamina drain of mounts when they perform their primary attack.");

        public static readonly ConfigEntry<float> AttackSecondaryStaminaDrain = Define(
            true, SECTION_MOUNTS,
            "Stamina Drain - Secondary Attack", 25f,
            AcceptRange(0f, 250f),
            "Stamina drain of mounts when they perform their secondary attack.");
        
        /// <summary>
        /// Evaluated through IsAllowed on each fixed update that has a jump press.
        /// </summary>
        public static readonly ConfigEntry<Condition> CanJump = Define(
            true, SECTION_MOUNTS,
            "Can Jump", Condition.NotAllowed,
            $"The player can directly control the mount's jump (Vanilla: false)\r\n" +
            $"Note: The mount must be sprinting before they can jump. \r\n" +
            $"The vanilla animations are not designed for jumping mounts, they look odd.\r\n" +
            $"I think it looks bad and it breaks the gameplay somewhat, so it's disabled by default.\r\n" +
            $"If you enable this, you will need to change the Dismount Key to something other than spacebar.");

        public static readonly ConfigEntry<Condition> CanAttack = Define(true, SECTION_MOUNTS, 
            "Can Attack", Condition.Allowed, 
            $"When enabled the player can directly control the mount's attack (Vanilla: false)\r\n" +
            $"Controls:\r\n- Main Attack: Primary attack (if mount has an attack)\r\n" +
            $"- Secondary Attack:(if mount has 2 attacks)\r\n" +
            $"- Third Attack: Attack + Hold Block (if mount has 3 attacks)\r\n" +
            $"NOTE: Third attack stamina cost is the average of primary + secondary attacks");

        public static readonly ConfigEntry<bool> DismountRoll =
            Define(false, SECTION_MOUNTS, "Dismount Roll", true,
                $"Press and hold in a direction while pressing the dismount key/button to do a rolling dismount with style!\r\n" +
                $"Hold the dismount button without pressing in a direction to dismount without rolling.");

        /// <summary>
        /// A value of None makes SetupInputs register no buttons and makes CheckDismount fall back
        /// to the original OR of inputs.
        /// </summary>
        public static readonly ConfigEntry<KeyCode> DismountKey = Define(false,
            SECTION_MOUNTS, "Dismount Key", KeyCode.Space,
            $"Dedicated dismount button so that you can always dismount easily and intentionally.\r\nGamepad is assigned {Inputs.GAMEPAD_DISMOUNT}\r\n" +
            $"[Set to None to disable this button and use vanilla behavior]\r\n[restart required for changes to take effect]");
    }
    
    /// <summary>
    /// Binds the keyboard key and the fixed gamepad button to the same Dismount input.
    /// </summary>
    public static void SetupInputs()
    {
        if (Configs.DismountKey.Value == KeyCode.None) return;
        Inputs.Dismount.AddButton(Configs.DismountKey.Value);
        Inputs.Dismount.AddButton(Inputs.GAMEPAD_DISMOUNT);
    }

    /// <summary>
    /// The pattern is four argument loads joined by three ORs before a brfalse. Advance(2) reaches
    /// the first OR; the first two ORs become Nop and the last becomes a call to CheckDismount. The
    /// four loaded values therefore stay on the stack as its arguments, in load order, and its
    /// result feeds the branch.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static IEnumerable<CodeInstruction> Player_SetControls(IEnumerable<CodeInstruction> codes)
    {
        Func<bool, bool, bool, bool, bool> CheckDismount = SaddleAction.CheckDismount;
        
        var matches = new CodeMatch[]
        {
            new(Ldarg_S), new(Ldarg_2), new(Or), new(Ldarg_S), new(Or), new(Ldarg_S), new(Or), new(Brfalse)
        };

        return new CodeMatcher(codes)
            .MatchStartForward(matches)
            .ThrowIfInvalid("Unable to find IL match")
            .Advance(2)
            .SetAndAdvance(Nop, null).Advance(1)
            .SetAndAdvance(Nop, null).Advance(1)
            .Set(Call, CheckDismount.Method)
            .InstructionEnumeration();
    }
    
    /// <summary>
    /// NotEncumbered calls IsEncumbered, which also shows a message whenever it returns true; an
    /// unlisted value throws.
    /// </summary>
    private static bool IsAllowed(Condition condition) => condition switch 
    {
        Condition.NotAllowed => false,
        Condition.NotEncumbered => !IsEncumbered(),
        Condition.Allowed => true,
        _ => throw new ArgumentOutOfRangeException(nameof(condition), condition, "Invalid condition rule")
    };

    /// <summary>
    /// False when there is no local player, so a missing player never blocks an action.
    /// </summary>
    private static bool IsEncumbered()
    {
        if (!Player.m_localPlayer || !Player.m_localPlayer.IsEncumbered()) return false;
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$se_encumbered_repeat");
        return true;
    } 
    
    public enum Condition
    {
        NotAllowed = 0,
        NotEncumbered = 1,
        Allowed = 2,
    }

    [HarmonyPatch]
    private static class SaddleAction
    {
        /// <summary>
        /// Shared between the SetControls splice, the SetDoodadControlls prefix and the
        /// Sadle.FixedUpdate postfix, which clears it. The postfix's early returns skip that clear,
        /// so input can carry over to a later tick.
        /// </summary>
        private static InputState _input;

        /// <summary>
        /// Inputs are stored before any return, so the saddle still sees attacks and jumps; dodge
        /// is used only in the original fallback. With a dismount key, only that key dismounts.
        /// Example with roll on and dismount held: move input of magnitude 0.5 rolls and returns
        /// true; no move input returns false until the button has been held for 0.5 s.
        /// </summary>
        public static bool CheckDismount(bool jump, bool attack, bool secondaryAttack, bool dodge)
        {
            _input.Jump = jump;
            _input.Attack = attack;
            _input.SecondaryAttack = secondaryAttack;
            
            if (Configs.DismountKey.Value == KeyCode.None || Player.m_localPlayer.IsAttachedToShip())
                return jump | attack | secondaryAttack | dodge;

            // An open UI suppresses dismounting.
            var dismount = !Zen.Lib.UI.IsOpen && ZInput.GetButton(Inputs.Dismount);
            if (!dismount || !Configs.DismountRoll.Value) return dismount;

            if (_input.MoveDir.magnitude > 0.1f)
                DismountRoll(_input.MoveDir);
            else if (ZInput.GetButtonPressedTimer(Inputs.Dismount) < 0.5f)
                return false;

            return dismount;
        }

        private static void DismountRoll(Vector3 inputDir)
        {
            // The move input is turned into a world direction relative to the camera before
            // dodging.
            var moveDir = GameCamera.instance.transform.TransformDirection(inputDir);
            Zen.Logging<Plugin>.Info($"Dismount roll: {moveDir}");
            Player.m_localPlayer.Dodge(moveDir);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetDoodadControlls))]
        private static void Player_SetDoodadControls(Vector3 moveDir)
        {
            _input.MoveDir = moveDir;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.FixedUpdate))]
        private static void Saddle_FixedUpdate(Sadle __instance)
        {
            // The mount is cast to Humanoid because its inventory and EquipItem are used to pick
            // attacks.
            var mount = (Humanoid)__instance.m_monsterAI.m_character;
            if (!mount) return;

            if (!__instance.m_character.IsTamed()) return;

            // Only the client of the rider acts, so other clients don't replay this player's
            // inputs.
            if (!__instance.IsLocalUser()) return;

            // Cancel other logic if cannot pose in any way
            if  (!mount.IsOnGround() || mount.IsDead() || mount.InAttack() || mount.InDodge() || 
                 mount.IsKnockedBack() || mount.IsStaggering())
                return;

            var swimming = __instance.m_character.IsSwimming();

            if (_input.Jump && IsAllowed(Configs.CanJump.Value)) 
            {
                // A jump costs twice the saddle's run drain, for example 20 when m_runStaminaDrain
                // is 10, and needs Run speed, enough stamina and no swimming.
                var jumpStaminaDrain = 2f * __instance.m_runStaminaDrain;
                if (__instance.m_speed == Sadle.Speed.Run &&
                    _input.Jump &&
                    __instance.HaveStamina(jumpStaminaDrain) &&
                    !swimming)
                {
                    __instance.UseStamina(jumpStaminaDrain);
                    __instance.m_character.Jump(false);
                }
            }

            // Check attack input
            if (_input.Attack || _input.SecondaryAttack)
            {
                if (IsAllowed(Configs.CanAttack.Value))
                {
                    var primaryStamina = Configs.AttackPrimaryStaminaDrain.Value;
                    var secondaryStamina = Configs.AttackSecondaryStaminaDrain.Value;
                    // Example: defaults of 10 and 25 give a third-attack cost of 17.5.
                    var thirdStamina = (primaryStamina + secondaryStamina) / 2;

                    // Items with a primary attack in inventory order: index 0 is the main attack,
                    // 1 the secondary, 2 the third.
                    var mountAttacks =  mount.GetInventory().GetAllItems()
                        .Where(item => item.HavePrimaryAttack())
                        .ToArray();

                    if (_input.Attack && mountAttacks.Length > 0)
                    {
                        var isBlocking = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
                        var stamina = primaryStamina;
                        var attack = mountAttacks[0];

                        // The third attack needs at least three attack items, block held and no
                        // swimming; otherwise the main attack at index 0 is used.
                        if (mountAttacks.Length > 2 && isBlocking && !swimming)
                        {
                            // Triple attack
                            attack = mountAttacks[2];
                            stamina = thirdStamina;
                        }

                        // The item is equipped before DoAttack so the attack uses it. Stamina is
                        // charged only when the saddle has enough and DoAttack reports success.
                        mount.EquipItem(attack);
                        if (__instance.HaveStamina(stamina) && __instance.m_monsterAI.DoAttack(null, false))
                            __instance.UseStamina(stamina);
                        
                    }
                    else if (_input.SecondaryAttack && mountAttacks.Length > 1 && !swimming)
                    {
                        // Secondary attack needs at least two attack items and is not allowed
                        // while swimming.
                        mount.EquipItem(mountAttacks[1]);
                        if (__instance.HaveStamina(secondaryStamina) && __instance.m_monsterAI.DoAttack(null, false))
                            __instance.UseStamina(secondaryStamina);
                    }
                }
            }

            // Clearing the state stops a single press from firing again on the next fixed update.
            _input = default;
        }

        /// <summary>
        /// The default value clears all four fields at once.
        /// </summary>
        private struct InputState
        {
            public bool Jump;
            public bool Attack;
            public bool SecondaryAttack;
            public Vector3 MoveDir;
        }
    }
}
