// Does the loader's and the game's part, on the stand-ins in stubs/: loads the plug-in, starts the
// game (input, item prefabs), spawns the local player and lets it make one melee attack.
using System;
using System.Linq;
using UnityEngine;
using ZenCombat;

// Adding the Plugin component loads the plug-in, and its Config is read on the next line, so every
// setting is bound by the time the component exists.
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
// Settings are grouped by section and General is left out, so the printed total and the
// per-section counts cover only the combat sections; Debug Mode is named separately in the
// message.
var sections = plugin.Config.Keys.Where(key => key.Section != "General").GroupBy(key => key.Section).ToList();
Console.WriteLine($"{Plugin.NAME} {Plugin.VERSION} loaded: {sections.Sum(section => section.Count())} settings bound ("
                  + string.Join(", ", sections.Select(section => $"{section.Key} {section.Count()}")) + "), and the Debug Mode setting");

ZInput.Initialize();
var game = new GameObject("_GameMain");
// The game object stays inactive while ObjectDB and its six shield prefabs are added, then is
// activated, so the item list is already full when the object comes alive and the block-charge
// count printed next can be read from ShieldWoodTower.
game.SetActive(false);
var objectDB = game.AddComponent<ObjectDB>();
foreach (var name in new[] { "ShieldWoodTower", "ShieldBoneTower", "ShieldIronTower", "ShieldSerpentscale", "ShieldBlackmetalTower", "ShieldFlametalTower" })
    objectDB.m_items.Add(new GameObject(name).AddComponent<ItemDrop>().gameObject);
game.SetActive(true);
Console.WriteLine($"Item prefabs loaded: ShieldWoodTower has {objectDB.GetItemPrefab("ShieldWoodTower").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxBlockCharges} block charges");

var player = new GameObject("Player(Clone)").AddComponent<Player>();
// The player becomes the local player before it equips the sword and sends controls, so the attack
// below is started as the local player's.
Player.m_localPlayer = player;
var sword = new ItemDrop.ItemData { m_shared = { m_name = "SwordIron", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon } };
sword.m_shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing_longsword" };
player.EquipItem(sword);
Console.WriteLine($"{sword.m_shared.m_name} {sword.m_shared.m_attack.m_attackType} attack, force multiplier before: {sword.m_shared.m_attack.m_forceMultiplier}");
// One frame of controls with only attack pressed starts the sword's attack, and the next line
// reads that attack from m_previousAttack, with its force multiplier already scaled.
player.SetControls(new Vector3(), attack: true, attackHold: false, secondaryAttack: false, secondaryAttackHold: false,
    block: false, blockHold: false, jump: false, crouch: false, run: false, autoRun: false);
Console.WriteLine($"Force multiplier after the attack: {player.m_previousAttack.m_forceMultiplier}");
