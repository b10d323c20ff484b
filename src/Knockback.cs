/*
 * Scales the push forces of attacks, blocks and recoil by configurable factors through Harmony
 * hooks on the game's Attack and ItemData methods. Melee, area and ranged attacks each get a
 * prefix that multiplies the attack's force multiplier before the game's method runs. The factor
 * comes from a per-animation table when the animation is listed there, and from the per-type
 * setting otherwise. The table is a lowercase dictionary rebuilt from a string list setting
 * whenever that setting changes. Block deflection is scaled after the game computes it, and recoil
 * is scaled when the attack triggers.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Zen.Lib;
using Zen.Lib.Config;

namespace ZenCombat.Section
{
    [HarmonyPatch]
    static class Knockback
    {
        static class Configs
        {
            private const string SECTION_KNOCKBACK = "Knockback";

            public static readonly ConfigEntry<float> BlockDeflection = Config.Define(true, SECTION_KNOCKBACK, "Block Deflection", 0.0f, Config.AcceptRange(0.0f, 2.0f),
                $"The percent of vanilla pushback force to apply for block deflection (Vanilla: 1)\r\n" +
                $"By default this is set to 0 to prevent monsters from bouncing away from you when you block.\r\n" +
                $"NOTE: This is applied to both player and monster deflection, i.e. you won't bounce off their shield either..");

            public static readonly ConfigEntry<float> AttackMelee = Config.Define(true, SECTION_KNOCKBACK, "Melee Attack", 0.4f, Config.AcceptRange(0.0f, 2.0f),
                $"The percent of vanilla pushback force to apply for melee attacks (Vanilla: 1)\r\n" +
                $"Melee attacks are defined as horizontal and vertical attacks.\r\n" +
                $"By default this is set to lower than 100% to make it feel weighty.\r\n" +
                $"Otherwise things get flinged around far to easily and feels weightless.\r\n" +
                $"NOTE: This is applied to both player and monster attacks.");

            public static readonly ConfigEntry<float> AttackArea = Config.Define(true, SECTION_KNOCKBACK, "Area Attack", 0.5f, Config.AcceptRange(0.0f, 2.0f),
                $"The percent of vanilla pushback force to apply with Area attacks (Vanilla: 1)\r\n" +
                $"By default this is set to lower than 100% to make it feel weighty.\r\n" +
                $"Otherwise things get flinged around far to easily and feels weightless.\r\n" +
                $"NOTE: This is applied to both player and monster attacks.");

            public static readonly ConfigEntry<float> AttackRanged = Config.Define(true, SECTION_KNOCKBACK, "Ranged Attack", 0.5f, Config.AcceptRange(0.0f, 2.0f),
                $"The percent of vanilla pushback force to apply with ranged attacks (Vanilla: 1)\r\n" +
                $"By default this is set to lower than 100% to make it feel weighty.\r\n" +
                $"Otherwise things get flinged around far to easily and feels weightless.\r\n" +
                $"NOTE: This is applied to both player and monster attacks.");

            /// <summary>
            /// Each entry has the form name:factor, as in the default. With the defaults, the
            /// atgeir secondary attack keeps full force even though melee attacks use 0.4.
            /// </summary>
            private static readonly ConfigEntry<StringList> AttackAnim = Config.Define(true, SECTION_KNOCKBACK, "Animation", new StringList { "atgeir_secondary:1.0" },
                $"Comma separated list of animation names and the percent of pushback to apply for that animation.\r\n" +
                $"If defined this will override the attack type specified from the other configs in this section.\r\n" +
                $"You can view the animation names of different attacks by turning on debug mode in this mod's config options.\r\n" +
                $"When you attack you will see the animation name on the screen and in the log.");

            /// <summary>
            /// Maps a lowercased animation name to its pushback factor. The static constructor
            /// fills it from AttackAnim, and GetAttackKnockback reads it.
            /// </summary>
            public static readonly Dictionary<string, float> AttackAnimValues = new();

            public static readonly ConfigEntry<float> Recoil = Config.Define(true, SECTION_KNOCKBACK, "Recoil", 1.0F, Config.AcceptRange(0.0f, 2.0f),
                $"The recoil strength of certain weapons. (Vanilla: 100%)");

            static Configs()
            {
                // The table is built at start and rebuilt when the setting changes. It is cleared
                // first so that removed names stop applying.
                System.EventHandler rebuild = (_, _) =>
                {
                    AttackAnimValues.Clear();

                    // A fixed en-US culture makes '.' the decimal separator whatever the system
                    // locale, so '0.5' parses the same on every machine.
                    var culture = new System.Globalization.CultureInfo("en-US");
                    foreach (var (key, value) in AttackAnim.Value.ToDictionary(':').AsTuple())
                    {
                        // A factor that does not parse falls back to 1.0, which is vanilla force.
                        // If two names differ only by case, both lowercase to the same key and the
                        // later entry wins.
                        AttackAnimValues[key.ToLower()] =
                            (float.TryParse(value, System.Globalization.NumberStyles.Float, culture, out var pushback) ? pushback : 1.0F);
                    }
                };
                // Called once directly so the table is filled before any attack, then subscribed
                // so later edits rebuild it.
                rebuild(null, null);
                AttackAnim.SettingChanged += rebuild;
            }
        }

        /// <summary>
        /// Returns the table's factor when the lowercased animation name is listed, else
        /// defaultValue. Example: a melee attack with animation 'Atgeir_Secondary' matches
        /// 'atgeir_secondary' and yields 1.0 instead of the melee default 0.4.
        /// </summary>
        private static float GetAttackKnockback(Attack attack, float defaultValue)
        {
            var force = Configs.AttackAnimValues.TryGetValue(attack.m_attackAnimation.ToLower(), out var value) ? value : defaultValue;
            Log.Info($"Attack: {attack.m_attackType}, Animation: {attack.m_attackAnimation}, Force: {force}");
            
            return force;
        }

        // Scale the player body pushback also, 'cause why not?
        [HarmonyPrefix, HarmonyPatch(typeof(Attack), "OnAttackTrigger"), HarmonyPriority(Priority.VeryHigh)]
        static void Attack_OnAttackTrigger(Attack __instance)
        {
            // At 0 there is no recoil, and at 2 the recoil is doubled. This runs as a prefix, so
            // OnAttackTrigger sees the scaled value.
            __instance.m_recoilPushback *= Configs.Recoil.Value;
            // Debug aid: the attack type and animation name appear center-screen so they can be
            // copied into the Animation setting.
            if (Log.IsEnabled)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"Attack: {__instance.m_attackType} - {__instance.m_attackAnimation}");
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Attack), "ProjectileAttackTriggered"), HarmonyPriority(Priority.VeryHigh)]
        static void Pushback_Attack_ProjectileAttackTriggered(Attack __instance)
        {
            // Because this is a prefix, the ranged attack runs with the scaled multiplier. A
            // listed animation overrides the Ranged Attack setting.
            __instance.m_forceMultiplier *= GetAttackKnockback(__instance, Configs.AttackRanged.Value);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Attack), "DoAreaAttack"), HarmonyPriority(Priority.VeryHigh)]
        static void Pushback_Attack_DoAreaAttack(Attack __instance)
        {
            // Same scaling for area attacks, with Area Attack as the fallback factor.
            __instance.m_forceMultiplier *= GetAttackKnockback(__instance, Configs.AttackArea.Value);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Attack), "DoMeleeAttack"), HarmonyPriority(Priority.VeryHigh)]
        static void Pushback_Attack_DoMeleeAttack(Attack __instance)
        {
            // Same scaling for melee attacks, with Melee Attack as the fallback factor.
            __instance.m_forceMultiplier *= GetAttackKnockback(__instance, Configs.AttackMelee.Value);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", typeof(int))]
        static void ItemData_GetDeflectionForce(ref float __result)
        {
            // Postfix on the computed force: the default 0 cancels block pushback for both sides,
            // and 1 keeps the game's value.
            __result *= Configs.BlockDeflection.Value;
        }
    }
}
