/*
 * Checks riding: a tamed Lox with MonsterAI and a saddle that the player has already mounted in
 * the constructor, holding bite, stomp and charge attack items. Ride sends one frame of the
 * rider's controls and then runs the saddle's FixedUpdate, so each assertion sees the result of
 * that frame. The tests cover dismounting only by the dismount key, the dismount roll, jumping on
 * a running mount with its stamina cost, the encumbered rider, and mount attacks paid from the
 * saddle's stamina.
 */
using UnityEngine;
using Xunit;
using static ItemDrop.ItemData;
using static ZenCombat.Section.Mounts;

namespace ZenCombat.Tests;

public class MountsTests : GameTest
{
    private readonly Humanoid _mount = Spawn<Humanoid>("Lox(Clone)");
    private readonly Sadle _saddle;
    private static readonly Vector3 Forward = new(0f, 0f, 1f);

    public MountsTests()
    {
        _mount.m_tamed = true;
        _mount.gameObject.AddComponent<MonsterAI>();
        _saddle = _mount.gameObject.AddComponent<Sadle>();
        // Interacting with the saddle puts the player on the mount, so every test starts while
        // riding.
        _saddle.Interact(Player);
        foreach (var animation in new[] { "bite", "stomp", "charge" })
            _mount.GetInventory().GetAllItems().Add(Item(ItemType.OneHandedWeapon, new Attack { m_attackAnimation = animation }));
    }

    /// <summary>
    /// The player counts as riding while the saddle is its doodad controller.
    /// </summary>
    private bool Riding => Player.m_doodadController == _saddle;

    /// <summary>One frame of the rider's input, then the saddle's fixed update.</summary>
    private void Ride(Vector3 move = default, bool attack = false, bool secondaryAttack = false, bool jump = false,
        bool dodge = false, bool run = false)
    {
        // The controls must come first, because the saddle's FixedUpdate reads them within the
        // same frame.
        Controls(move, attack, secondaryAttack, jump: jump, dodge: dodge, run: run);
        _saddle.FixedUpdate();
    }

    [Fact]
    public void OnlyTheDismountButtonDismounts()
    {
        // Jump, attack, secondary attack and dodge no longer dismount the rider.
        Ride(jump: true, attack: true, secondaryAttack: true, dodge: true);
        Assert.True(Riding);
        // Holding Space for 1 does nothing while the inventory is open and dismounts once it is
        // closed. Holding the gamepad A button after Space is released does not dismount.
        Hold(KeyCode.Space, 1f);
        InventoryGui.m_visible = true;
        Ride();
        Assert.True(Riding);
        InventoryGui.m_visible = false;
        Ride();
        Assert.False(Riding);
        _saddle.Interact(Player);
        Hold(GamepadInput.ButtonA, 1f);
        ZInput.Release(KeyCode.Space);
        Ride();
        Assert.False(Riding);
    }

    [Fact]
    public void WithoutADismountKeyOrOnAShipTheGamesRuleStays()
    {
        // ZInput is initialized again after each key change so the new binding takes effect. With
        // no dismount key, A does nothing and dodge dismounts as in the game; on a ship, an attack
        // press still dismounts.
        Set("Mounts", "Dismount Key", KeyCode.None);
        ZInput.Initialize();
        Hold(GamepadInput.ButtonA, 1f);
        Ride();
        Assert.True(Riding);
        Ride(dodge: true);
        Assert.False(Riding);

        Set("Mounts", "Dismount Key", KeyCode.Space);
        ZInput.Initialize();
        _saddle.Interact(Player);
        Player.m_attachedToShip = true;
        Ride(attack: true);
        Assert.False(Riding);
    }

    [Fact]
    public void ADismountWithADirectionRollsThatWayAndWithoutItNeedsAHold()
    {
        // With the camera turned 90 degrees, forward input points along world x, so the
        // directional dismount queues a 0.5 dodge towards x = 1, z = 0.
        GameCamera.instance.transform.eulerAngles = new Vector3(0f, 90f, 0f);
        Hold(KeyCode.Space, 0f);
        Ride(Forward);
        Assert.False(Riding);
        Assert.Equal(0.5f, Player.m_queuedDodgeTimer);
        Assert.Equal(1f, Player.m_queuedDodgeDir.x, 3);
        Assert.Equal(0f, Player.m_queuedDodgeDir.z, 3);

        _saddle.Interact(Player);
        Player.m_queuedDodgeTimer = 0f;
        // Without a direction, a tap of length 0 keeps the rider on, while a hold of 0.5 dismounts
        // without queuing a roll.
        Ride();
        Assert.True(Riding);
        Hold(KeyCode.Space, 0.5f);
        Ride();
        Assert.False(Riding);
        Assert.Equal(0f, Player.m_queuedDodgeTimer);

        // With Dismount Roll off, a directional dismount still happens but queues no dodge.
        Set("Mounts", "Dismount Roll", false);
        _saddle.Interact(Player);
        Hold(KeyCode.Space, 0f);
        Ride(Forward);
        Assert.False(Riding);
        Assert.Equal(0f, Player.m_queuedDodgeTimer);
    }

    [Fact]
    public void ARunningMountJumpsForTwiceItsRunDrain()
    {
        // The mount does not jump at the default Can Jump setting, nor when Allowed but not
        // running, nor with only 9 stamina. At 100 it jumps, and the jump costs 10, leaving 90.
        Ride(Forward, jump: true, run: true);
        Assert.True(_mount.IsOnGround());
        Set("Mounts", "Can Jump", Condition.Allowed);
        Ride(Forward, jump: true);
        Assert.True(_mount.IsOnGround());
        _saddle.m_stamina = 9f;
        Ride(Forward, jump: true, run: true);
        Assert.True(_mount.IsOnGround());
        _saddle.m_stamina = 100f;
        Ride(Forward, jump: true, run: true);
        Assert.False(_mount.IsOnGround());
        Assert.Equal(90f, _saddle.m_stamina);
    }

    [Fact]
    public void AnEncumberedRiderIsToldAndCannotJump()
    {
        Set("Mounts", "Can Jump", Condition.NotEncumbered);
        Player.m_encumbered = true;
        // While encumbered under NotEncumbered, the jump is refused and the encumbered message is
        // shown; once the rider is unencumbered, the same input jumps.
        Ride(Forward, jump: true, run: true);
        Assert.True(_mount.IsOnGround());
        Assert.Contains((MessageHud.MessageType.Center, "$se_encumbered_repeat"), MessageHud.m_messages);
        Player.m_encumbered = false;
        Ride(Forward, jump: true, run: true);
        Assert.False(_mount.IsOnGround());
    }

    /// <summary>The animation of the mount's attack this frame, or null; the stamina it cost.</summary>
    private (string, float) MountAttack(bool attack = false, bool secondaryAttack = false)
    {
        // The stamina cost is the saddle's stamina before the frame minus after it, and clearing
        // m_previousAttack makes a frame with no attack return null.
        var stamina = _saddle.m_stamina;
        _mount.m_previousAttack = null;
        Ride(attack: attack, secondaryAttack: secondaryAttack);
        return (_mount.m_previousAttack?.m_attackAnimation, stamina - _saddle.m_stamina);
    }

    [Fact]
    public void TheRiderAttacksWithTheMountForStamina()
    {
        // Bite costs 10 and stomp 25, and holding Mouse1 with attack gives the charge for 17.5. A
        // swimming mount can still bite but cannot stomp.
        Assert.Equal(("bite", 10f), MountAttack(attack: true));
        Assert.Equal(((string)null, 0f), MountAttack());
        Assert.Equal(("stomp", 25f), MountAttack(secondaryAttack: true));
        Hold(KeyCode.Mouse1);
        Assert.Equal(("charge", 17.5f), MountAttack(attack: true));
        _mount.m_swimming = true;
        Assert.Equal(("bite", 10f), MountAttack(attack: true));
        Assert.Equal(((string)null, 0f), MountAttack(secondaryAttack: true));
        _mount.m_swimming = false;

        _saddle.m_stamina = 5f;
        // With only 5 stamina, the stomp is refused, yet the mount's right item has already been
        // switched to stomp.
        Assert.Equal(((string)null, 0f), MountAttack(secondaryAttack: true));
        Assert.Equal("stomp", _mount.m_rightItem.m_shared.m_attack.m_attackAnimation);
        Set("Mounts", "Can Attack", Condition.NotAllowed);
        _saddle.m_stamina = 100f;
        Assert.Equal(((string)null, 0f), MountAttack(attack: true));
    }
}
