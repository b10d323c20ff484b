/*
 * Checks the melee settings: a parry that leaves ranged attackers and listed mobs unstaggered, an
 * unarmed attack at furniture that is dropped, blocking that turns towards the look direction,
 * block defense that is kept when a block is staggered, and block charges written onto shield
 * prefabs. Each helper sets the player's state directly, calls a single game method and returns
 * one result, so each test reads as a row of cases. A setting changed with Set affects only calls
 * made after it.
 */
using System;
using UnityEngine;
using Xunit;
using static ItemDrop.ItemData;
using static ZenCombat.Section.MeleeReliableBlock;

namespace ZenCombat.Tests;

public class MeleeTests : GameTest
{
    /// <summary>The player parries (raises a shield just before the hit); whether the attacker staggers.</summary>
    private bool ParryStaggers(Character attacker, bool ranged)
    {
        // A block timer of 0.1 while blocking is what makes this block a parry rather than a plain
        // block.
        Player.EquipItem(Item(ItemType.Shield));
        (Player.m_blocking, Player.m_blockTimer) = (true, 0.1f);
        Player.BlockAttack(new HitData { m_damage = 5f, m_ranged = ranged }, attacker);
        return attacker.IsStaggering();
    }

    [Fact]
    public void ParryingARangedHitDoesNotStunTheAttacker()
    {
        // A fresh attacker is spawned for each parry, so a stagger from one check cannot carry
        // into the next.
        Assert.False(ParryStaggers(Spawn<Humanoid>("Skeleton(Clone)"), ranged: true));
        Assert.True(ParryStaggers(Spawn<Humanoid>("Skeleton(Clone)"), ranged: false));
        Set("Melee", "Parry - No Stun Ranged Attack", false);
        Assert.True(ParryStaggers(Spawn<Humanoid>("Skeleton(Clone)"), ranged: true));
    }

    [Fact]
    public void ListedMobsAreNeverStunnedByAParry()
    {
        var troll = Spawn<Humanoid>("Troll(Clone)");
        // m_staggerWhenBlocked is already decided when the mob spawns: Troll is on the default
        // no-stun list and Greyling is not.
        Assert.False(troll.m_staggerWhenBlocked);
        Assert.False(ParryStaggers(troll, ranged: false));
        Assert.True(Spawn<Humanoid>("Greyling(Clone)").m_staggerWhenBlocked);
        Set("Melee", "Parry - No Stun Mobs", new Zen.Lib.StringList { "greyling" });
        // The new list replaces the default one and matches greyling against Greyling(Clone)
        // regardless of case. Only mobs spawned after the change follow it, which is why a new
        // Troll is spawned to see it stagger again.
        Assert.False(Spawn<Humanoid>("Greyling(Clone)").m_staggerWhenBlocked);
        Assert.True(Spawn<Humanoid>("Troll(Clone)").m_staggerWhenBlocked);
    }

    /// <summary>Whether an attack press starts an attack once the setup is done.</summary>
    private bool Attacks(Action setup = null, bool block = false)
    {
        (Player.m_previousAttack, Player.m_hoveringCreature, Player.m_attached, Player.m_rightItem) = (null, null, false, null);
        // The hovered object is a child whose parent is a chair piece, so the attack is aimed at
        // part of the furniture and not at the piece itself.
        Player.m_hovering = new GameObject("chair_child");
        Player.m_hovering.transform.parent = Spawn<Piece>("piece_chair(Clone)").transform;
        setup?.Invoke();
        Controls(attack: true, block: block);
        // An attack counts as started only if m_previousAttack is set again, which is why the
        // helper clears it first.
        return Player.m_previousAttack != null;
    }

    [Fact]
    public void AnUnarmedAttackOnFurnitureIsDropped()
    {
        // Only the plain case is dropped: blocking, hovering a creature, hovering a non-piece,
        // hovering nothing, being attached or holding a weapon each lets the attack through.
        Assert.False(Attacks());
        Assert.True(Attacks(block: true));
        Assert.True(Attacks(() => Player.m_hoveringCreature = Spawn<Humanoid>("Boar(Clone)")));
        Assert.True(Attacks(() => Player.m_hovering = new GameObject("Rock(Clone)")));
        Assert.True(Attacks(() => Player.m_hovering = null));
        Assert.True(Attacks(() => Player.m_attached = true));
        Assert.True(Attacks(() => Player.EquipItem(Item(ItemType.OneHandedWeapon, new Attack { m_attackAnimation = "swing" }))));
        Set("Melee", "Prevent Unarmed Attack Furniture", false);
        Assert.True(Attacks());
    }

    [Fact]
    public void BlockingTurnsTowardsTheLookDirection()
    {
        Player.m_blocking = true;
        // While blocking, AlwaysRotateCamera is true until m_attackTowardsPlayerLookDir is set for
        // the local player. Another player with the same state still gets true, and turning the
        // setting off restores true for the local player as well.
        Assert.True(Player.AlwaysRotateCamera());
        Player.m_attackTowardsPlayerLookDir = true;
        Assert.False(Player.AlwaysRotateCamera());
        var other = Spawn<Player>("Player(Clone)");
        (other.m_blocking, other.m_attackTowardsPlayerLookDir) = (true, true);
        Assert.True(other.AlwaysRotateCamera());
        Set("Melee", "Block Towards Look Direction", false);
        Assert.True(Player.AlwaysRotateCamera());
    }

    /// <summary>The damage taken from a hit that staggers the blocking defender.</summary>
    private static float DamageThroughStaggeredBlock(Humanoid defender, ItemDrop.ItemData blocker)
    {
        defender.EquipItem(blocker);
        (defender.m_blocking, defender.m_blockTimer) = (true, 1f);
        var hit = new HitData { m_damage = 40f };
        defender.BlockAttack(hit, null);
        return hit.m_damage;
    }

    [Theory]
    [InlineData((int)ReliableBlockMode.Disabled, 40f, 40f, 40f)]
    [InlineData((int)ReliableBlockMode.TowerShields, 30f, 40f, 40f)]
    [InlineData((int)ReliableBlockMode.AllShields, 30f, 30f, 40f)]
    [InlineData((int)ReliableBlockMode.Always, 30f, 30f, 30f)]
    public void AStaggeredBlockKeepsItsDefenseByMode(int mode, float towerShield, float roundShield, float weapon)
    {
        // A kept defense takes the 40 damage down to 30. The shield made with a timed block bonus
        // of 1 keeps it from TowerShields upwards, the plain shield from AllShields upwards and
        // the two-handed weapon only in Always. The Draugr is not a Player and takes the full 40
        // in every mode.
        Set("Melee", "Reliable Block", (ReliableBlockMode)mode);
        Assert.Equal(towerShield, DamageThroughStaggeredBlock(Player, Item(ItemType.Shield, timedBlockBonus: 1f)));
        Assert.Equal(roundShield, DamageThroughStaggeredBlock(Spawn<Player>("Player(Clone)"), Item(ItemType.Shield)));
        Assert.Equal(weapon, DamageThroughStaggeredBlock(Spawn<Player>("Player(Clone)"), Item(ItemType.TwoHandedWeapon)));
        Assert.Equal(40f, DamageThroughStaggeredBlock(Spawn<Humanoid>("Draugr(Clone)"), Item(ItemType.Shield, timedBlockBonus: 1f)));
    }

    [Fact]
    public void BlockChargesAreSetWhenTheItemPrefabsLoad()
    {
        var shield = ObjectDB.instance.GetItemPrefab("ShieldWoodTower").GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.True(shield.m_buildBlockCharges);
        // A shield loaded when the game starts already has build block charges on and 5 charges by
        // default.
        Assert.Equal(5, shield.m_maxBlockCharges);

        // -3 is stored as 0 charges, many cannot be parsed so the iron tower ends without build
        // block charges, and the missing prefab is only logged.
        Set("Melee", "Block Charges - Items", new Zen.Lib.StringList { "ShieldWoodTower:-3", "ShieldIronTower:many", "ShieldMissing:2" });
        var log = Log(() => LoadItemPrefabs("ShieldWoodTower", "ShieldIronTower"));
        Assert.Contains("Unable to find item prefab or itemData is null: ShieldMissing", log);
        Assert.Contains("ShieldIronTower Unable to parse many as int", log);
        var items = ObjectDB.instance.m_items;
        Assert.Equal(0, items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_maxBlockCharges);
        Assert.True(items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildBlockCharges);
        Assert.False(items[1].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildBlockCharges);

        Set("Melee", "Block Charges - Active", false);
        // With Block Charges - Active off, reloading leaves build block charges off even for the
        // wood tower.
        LoadItemPrefabs("ShieldWoodTower");
        Assert.False(ObjectDB.instance.m_items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildBlockCharges);
    }
}
