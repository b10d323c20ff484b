/*
 * Checks how the plug-in scales knockback: the force multiplier of an attack by its type and
 * animation, recoil pushback, the push a block gives the attacker, and the debug output. Each test
 * changes settings with Set and then starts a fresh attack through Hit, so every change is seen on
 * the next attack. With no changes, a melee attack gets a factor of 0.4.
 */
using Xunit;

namespace ZenCombat.Tests;

public class KnockbackTests : GameTest
{
    /// <summary>The attack as it hits: the player starts it with a weapon that has it.</summary>
    private Attack Hit(Attack.AttackType type, string animation = "swing")
    {
        // Each call equips a new item whose recoil pushback is 2, so recoil is always scaled from
        // 2 and never from an earlier result; if StartAttack fails, the test stops here instead of
        // reading an older attack.
        Player.EquipItem(Item(ItemDrop.ItemData.ItemType.OneHandedWeapon,
            new Attack { m_attackType = type, m_attackAnimation = animation, m_recoilPushback = 2f }));
        Assert.True(Player.StartAttack(null, false));
        return Player.m_previousAttack;
    }

    [Fact]
    public void AttackForceIsScaledByItsType()
    {
        Assert.Equal(0.4f, Hit(Attack.AttackType.Horizontal).m_forceMultiplier);
        Set("Knockback", "Melee Attack", 1.5f);
        Set("Knockback", "Area Attack", 0.25f);
        Set("Knockback", "Ranged Attack", 2.5f);
        Assert.Equal(1.5f, Hit(Attack.AttackType.Horizontal).m_forceMultiplier);
        // Horizontal and Vertical both follow Melee Attack, Area follows Area Attack and
        // Projectile follows Ranged Attack, so the 2.5 set for ranged comes back as 2.
        Assert.Equal(1.5f, Hit(Attack.AttackType.Vertical).m_forceMultiplier);
        Assert.Equal(0.25f, Hit(Attack.AttackType.Area).m_forceMultiplier);
        Assert.Equal(2f, Hit(Attack.AttackType.Projectile).m_forceMultiplier); // clamped to 0..2
    }

    [Fact]
    public void TheDefaultAnimationFactorAppliesWithoutAnyChange()
    {
        // With every setting at its default, the atgeir_secondary animation gets a factor of 1
        // instead of the melee 0.4, because a default animation entry applies.
        Assert.Equal(1f, Hit(Attack.AttackType.Horizontal, "atgeir_secondary").m_forceMultiplier);
    }

    [Fact]
    public void AnimationListIgnoresCaseCountsABadFactorAsOneAndIsRebuiltOnChange()
    {
        // The new list replaces the default one. Swing_Axe matches swing_AXE despite the case and
        // gives 0.2, and stab's factor abc cannot be parsed, so it counts as 1. atgeir_secondary
        // is no longer listed, so it falls back to the melee 0.4.
        Set("Knockback", "Animation", new Zen.Lib.StringList { "Swing_Axe:0.2", "stab:abc" });
        Assert.Equal(0.2f, Hit(Attack.AttackType.Horizontal, "swing_AXE").m_forceMultiplier);
        Assert.Equal(1f, Hit(Attack.AttackType.Area, "stab").m_forceMultiplier);
        Assert.Equal(0.4f, Hit(Attack.AttackType.Horizontal, "atgeir_secondary").m_forceMultiplier);
    }

    [Fact]
    public void RecoilIsScaledOnEachTrigger()
    {
        Assert.Equal(2f, Hit(Attack.AttackType.Horizontal).m_recoilPushback);
        Set("Knockback", "Recoil", 0.5f);
        // The item's recoil of 2 times the Recoil setting of 0.5 gives 1.
        Assert.Equal(1f, Hit(Attack.AttackType.Horizontal).m_recoilPushback);
    }

    [Fact]
    public void BlockPushbackFollowsBlockDeflection()
    {
        var attacker = Spawn<Humanoid>("Greyling(Clone)");
        var shield = Item(ItemDrop.ItemData.ItemType.Shield);
        shield.m_shared.m_deflectionForce = 20f;
        Player.EquipItem(shield);
        Player.m_blocking = true;
        Assert.True(Player.BlockAttack(new HitData { m_damage = 5f }, attacker));
        // At the default setting the block pushes the attacker with 0 force; at 1.5, the shield's
        // deflection force of 20 gives 20 × 1.5 = 30.
        Assert.Equal(0f, attacker.m_pushForce);
        Set("Knockback", "Block Deflection", 1.5f);
        Player.BlockAttack(new HitData { m_damage = 5f }, attacker);
        Assert.Equal(30f, attacker.m_pushForce);
    }

    [Fact]
    public void DebugModeShowsEachAttackAndLogsItsForce()
    {
        // With Debug Mode off, no attack line is logged and no HUD message is queued.
        Assert.DoesNotContain("Attack:", Log(() => Hit(Attack.AttackType.Vertical)));
        Assert.Empty(MessageHud.m_messages);
        Set("General", "Debug Mode", true);
        var log = Log(() => Hit(Attack.AttackType.Vertical, "swing_sledge"));
        // The log line carries type, animation and force, while the centre message shows only type
        // and animation.
        Assert.Contains("Attack: Vertical, Animation: swing_sledge, Force: 0.4", log);
        Assert.Equal((MessageHud.MessageType.Center, "Attack: Vertical - swing_sledge"), Assert.Single(MessageHud.m_messages));
    }
}
