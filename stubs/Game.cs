// Plain stand-in of the host game: the members that the plug-in calls, and the state a host sets
// to play the plug-in's jobs through them. An attack hits as soon as it starts (no animation), and
// there is no physics, network or rendering. Player.SetControls and Humanoid.BlockAttack compile
// to the IL that the plug-in's transpilers match; the methods that the plug-in patches and this
// file calls itself are not inlined, so the patches apply.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GamepadInput { None, ButtonA, TriggerL }

public class Character : MonoBehaviour
{
    public bool m_staggerWhenBlocked = true;
    public float m_health = 100f;
    public float m_staggerLimit = 20f;
    public float m_pushForce;
    public bool m_tamed, m_swimming, m_onGround = true, m_inDodge, m_knockedBack, m_staggering, m_blocking;
    /// <summary>Seconds since the block was raised.</summary>
    public float m_blockTimer;
    private float m_staggerDamage;

    public void Awake() { }

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsSwimming() => m_swimming;
    public bool IsOnGround() => m_onGround;
    public bool IsDead() => m_health <= 0f;
    public virtual bool InAttack() => false;
    public bool InDodge() => m_inDodge;
    public bool IsKnockedBack() => m_knockedBack;
    public bool IsStaggering() => m_staggering;
    public bool IsBlocking() => m_blocking;
    public void Stagger() => m_staggering = true;

    public void Jump(bool force = false)
    {
        if (force || IsOnGround()) m_onGround = false;
    }

    /// <summary>True when the damage so far reaches the stagger limit: the character staggers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStaggerDamage(float damage)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < m_staggerLimit) return false;
        m_staggerDamage = 0f;
        Stagger();
        return true;
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    public ItemDrop.ItemData m_unarmedWeapon = new() { m_shared = { m_attack = new Attack { m_attackAnimation = "unarmed_attack0" } } };
    public Attack m_currentAttack, m_previousAttack;
    public float m_stamina = 100f;
    public float m_blockStaminaDrain = 10f;
    private readonly Inventory m_inventory = new();

    public Inventory GetInventory() => m_inventory;
    public override bool InAttack() => m_currentAttack != null;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else m_rightItem = item;
        return true;
    }

    /// <summary>Starts an attack with the current weapon; it hits at once.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = m_rightItem ?? m_unarmedWeapon;
        var attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || InAttack()) return false;
        m_currentAttack = attack.Clone();
        m_currentAttack.m_character = this;
        m_currentAttack.OnAttackTrigger();
        m_previousAttack = m_currentAttack;
        m_currentAttack = null;
        return true;
    }

    /// <summary>
    /// Blocks the hit with the current blocker, lowering hit.m_damage. A hit that staggers the
    /// defender voids the block's defense. A parry (a block raised just before the hit, with an
    /// item that has a parry bonus) staggers the attacker.
    /// </summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = m_leftItem ?? m_rightItem;
        if (blocker == null || !IsBlocking()) return false;
        var parry = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < 0.25f;
        var quality = blocker.m_quality;
        var blockPower = blocker.m_shared.m_blockPower * (parry ? blocker.m_shared.m_timedBlockBonus : 1f);
        var damage = hit.m_damage;
        var blocked = Math.Min(damage, blockPower);
        var overflow = damage - blocked;
        var staminaUse = parry ? 0f : m_blockStaminaDrain * blocked / Math.Max(blockPower, 1f);
        var haveStamina = m_stamina >= staminaUse;
        var deflection = blocker.GetDeflectionForce(quality);
        var pushed = attacker && !hit.m_ranged;
        var stagger = AddStaggerDamage(haveStamina ? overflow : damage);
        if (haveStamina) m_stamina -= staminaUse;
        if (haveStamina && !stagger) hit.m_damage = overflow;
        if (pushed) attacker.m_pushForce += deflection;
        if (parry && attacker && attacker.m_staggerWhenBlocked)
        {
            attacker.Stagger();
            if (this == Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft,
                    $"Parried {attacker.name}: {blocked:0} of {damage:0} damage blocked");
        }
        m_blockTimer = -1f;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_attackTowardsPlayerLookDir;
    public bool m_attached, m_attachedToShip, m_encumbered;
    public GameObject m_hovering;
    public Character m_hoveringCreature;
    public Sadle m_doodadController;
    public Vector3 m_queuedDodgeDir;
    public float m_queuedDodgeTimer;

    public override bool IsPlayer() => true;
    public GameObject GetHoverObject() => m_hovering;
    public Character GetHoverCreature() => m_hoveringCreature;
    public bool IsAttached() => m_attached || m_doodadController;
    public bool IsAttachedToShip() => m_attachedToShip;
    public bool IsEncumbered() => m_encumbered;
    public bool AlwaysRotateCamera() => IsBlocking() || InAttack();

    public void Dodge(Vector3 dodgeDir)
    {
        m_queuedDodgeTimer = 0.5f;
        m_queuedDodgeDir = dodgeDir;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer) MessageHud.ShowMessage(type, msg);
    }

    /// <summary>
    /// The frame's input. While riding, the move input goes to the saddle, and jump, attack,
    /// secondary attack or dodge dismounts; on foot, attack starts an attack.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (m_doodadController)
        {
            SetDoodadControlls(movedir, run, blockHold);
            if (jump | attack | secondaryAttack | dodge)
            {
                var saddle = m_doodadController;
                saddle.m_user = null;
                saddle.m_speed = Sadle.Speed.Stop;
                m_doodadController = null;
                Message(MessageHud.MessageType.TopLeft,
                    $"Dismounted {saddle.m_character.name} ({saddle.m_stamina:0}/{saddle.m_maxStamina:0} stamina)");
            }
            return;
        }
        if (attack | attackHold) StartAttack(null, false);
        else if (secondaryAttack | secondaryAttackHold) StartAttack(null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDoodadControlls(Vector3 moveDir, bool run, bool block) => m_doodadController.ApplyControlls(moveDir, run);
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_forceMultiplier = 1f;
    public float m_recoilPushback;
    public Humanoid m_character;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>The moment the attack hits: melee, area or ranged by its type.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical: DoMeleeAttack(); break;
            case AttackType.Area: DoAreaAttack(); break;
            case AttackType.Projectile: ProjectileAttackTriggered(); break;
        }
    }

    // Finding and hitting the targets is the engine's physics, which is not rebuilt here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered() { }
}

public class HitData
{
    public float m_damage;
    public bool m_ranged;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Shield, TwoHandedWeapon }

        public SharedData m_shared = new();
        public int m_quality = 1;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Attack m_attack, m_secondaryAttack;
            public float m_blockPower = 10f, m_timedBlockBonus = 1.5f;
            public float m_deflectionForce, m_deflectionForcePerLevel;
            public bool m_buildBlockCharges;
            public int m_maxBlockCharges;
        }

        public bool HavePrimaryAttack() => !string.IsNullOrEmpty(m_shared.m_attack?.m_attackAnimation);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce(int quality) => m_shared.m_deflectionForce + (quality - 1) * m_shared.m_deflectionForcePerLevel;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

/// <summary>The game's item data base: the item prefabs, loaded in Awake.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    public void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class MonsterAI : MonoBehaviour
{
    public Character m_character;

    public void Awake() => m_character = GetComponent<Character>();

    /// <summary>Starts an attack with the character's current weapon.</summary>
    public bool DoAttack(Character target, bool isFriend) => m_character is Humanoid humanoid && humanoid.StartAttack(target, false);
}

/// <summary>The saddle of a tamed mount, with its own stamina.</summary>
public class Sadle : MonoBehaviour
{
    public enum Speed { Stop, Walk, Run }

    public Character m_character;
    public MonsterAI m_monsterAI;
    public Player m_user;
    public Speed m_speed;
    public float m_maxStamina = 100f, m_stamina = 100f, m_runStaminaDrain = 5f;

    public void Awake() => (m_character, m_monsterAI) = (GetComponent<Character>(), GetComponent<MonsterAI>());

    public bool Interact(Player user)
    {
        m_user = user;
        user.m_doodadController = this;
        return true;
    }

    public void ApplyControlls(Vector3 moveDir, bool run) =>
        m_speed = moveDir.magnitude < 0.1f ? Speed.Stop : run ? Speed.Run : Speed.Walk;

    public bool IsLocalUser() => m_user && m_user == Player.m_localPlayer;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public void UseStamina(float amount) => m_stamina = Math.Max(0f, m_stamina - amount);

    // Moving the mount is the engine's physics, which is not rebuilt here.
    public void FixedUpdate() { }
}

/// <summary>
/// The game's input: named buttons bound to keys and gamepad buttons. The host holds inputs down
/// (Hold, Release) with the time they have been held.
/// </summary>
public class ZInput
{
    public static ZInput instance;
    private static readonly Dictionary<Enum, float> s_held = new();
    private readonly Dictionary<string, List<Enum>> m_buttons = new();

    public static void Initialize()
    {
        instance = new ZInput();
        instance.AddButton("Block", KeyCode.Mouse1);
        instance.AddButton("JoyBlock", GamepadInput.TriggerL);
    }

    public void AddButton(string name, KeyCode key) => Bind(name, key);
    public void AddButton(string name, GamepadInput button) => Bind(name, button);

    private void Bind(string name, Enum input)
    {
        if (!m_buttons.TryGetValue(name, out var inputs)) m_buttons[name] = inputs = new List<Enum>();
        inputs.Add(input);
    }

    public static void Hold(Enum input, float seconds = 0f) => s_held[input] = seconds;
    public static void Release(Enum input) => s_held.Remove(input);

    public static bool GetButton(string name) => HeldFor(name) >= 0f;
    public static float GetButtonPressedTimer(string name) => Math.Max(0f, HeldFor(name));

    private static float HeldFor(string name)
    {
        var held = -1f;
        foreach (var input in instance.m_buttons.GetValueOrDefault(name) ?? new List<Enum>())
            if (s_held.TryGetValue(input, out var seconds)) held = Math.Max(held, seconds);
        return held;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public void Awake() => instance = this;
}

/// <summary>A game panel (the inventory); the host opens and closes it.</summary>
public static class InventoryGui
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>The messages shown, newest last.</summary>
    public static readonly List<(MessageType Type, string Text)> m_messages = new();

    public static void ShowMessage(MessageType type, string text) => m_messages.Add((type, text));
}

public class Piece : MonoBehaviour { }
