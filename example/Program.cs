// The host's part, as the game with BepInEx and the four mods would play it:
//   dotnet run --project example -- LANGUAGE [TEXT ...]
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using IntegratedKoreanPatch;
using UnityEngine;

// BepInEx has loaded the four mods.
foreach (string guid in new[] { "Therzie.Warfare", "Therzie.Monstrum", "XutzBR.ValheimCuisine", "southsil.SouthsilArmor" })
    Chainloader.PluginInfos[guid] = new PluginInfo { Instance = new GameObject(guid).AddComponent<ModPlugin>() };

// SouthsilArmor registers two items of one set.
StatusEffect setEffect = new StatusEffect { name = "Iron Guard", m_name = "Iron Guard", m_tooltip = "Damage taken -10%." };
// Only the helmet gets this equip effect; the chest gets null, so it prints just its set effect.
StatusEffect equipEffect = new StatusEffect { name = "Steadfast", m_name = "Steadfast", m_tooltip = "Stagger resistance +20%." };
ItemDrop[] items =
{
    Register("ArmorIronGuardHelmet_SS", "Iron Guard Helmet", "A sturdy iron helmet.", equipEffect),
    Register("ArmorIronGuardChest_SS", "Iron Guard Chest", "A heavy iron breastplate.", null),
};

// BepInEx loads the plugin; the game sets its language up and wakes its databases.
Plugin plugin = new GameObject("IntegratedKoreanPatch").AddComponent<Plugin>();
// Advances once any coroutine the plugin's Start left waiting, before a language is chosen.
MonoBehaviour.RunFrame();
// The first argument picks the language, English when none is given; the choice clears the words
// and the Localize cache.
Localization.instance.SetupLanguage(args.Length > 0 ? args[0] : "English");
// AddComponent calls Awake at once, so both databases wake here, and the next frame advances
// whatever they started.
new GameObject("ObjectDB").AddComponent<ObjectDB>();
new GameObject("ZNetScene").AddComponent<ZNetScene>();
MonoBehaviour.RunFrame();

Localization localization = Localization.instance;
// Every argument after the language is localized; an unknown $word prints as [word].
foreach (string text in args.Skip(1)) Console.WriteLine(text + " => " + localization.Localize(text));
foreach (ItemDrop item in items)
{
    ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
    Console.WriteLine(item.gameObject.name + ": " + localization.Localize(shared.m_name) + " / " + localization.Localize(shared.m_description));
    // The null equip effect of the chest is filtered out.
    foreach (StatusEffect effect in new[] { shared.m_setStatusEffect, shared.m_equipStatusEffect }.Where(effect => effect != null))
        Console.WriteLine("  " + effect.name + ": " + localization.Localize(effect.m_name) + " / " + localization.Localize(effect.m_tooltip));
    // The tooltip's newlines become bars to keep it on one line.
    Console.WriteLine("  tooltip: " + ItemDrop.ItemData.GetTooltip(item.m_itemData, 1, false, 0, 1, false).Replace("\n", " | "));
}

// Destroy calls OnDestroy at once, so the next line reads the names after the plugin has unloaded.
UnityEngine.Object.Destroy(plugin);
foreach (ItemDrop item in items) Console.WriteLine("after unload: " + item.m_itemData.m_shared.m_name);

// This local function captures setEffect, so both items share one set StatusEffect instance.
ItemDrop Register(string prefab, string name, string description, StatusEffect equip)
{
    GameObject gameObject = new GameObject(prefab);
    ItemDrop drop = gameObject.AddComponent<ItemDrop>();
    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
    shared.m_name = name;
    shared.m_description = description;
    shared.m_setName = "Iron Guard Set";
    shared.m_setStatusEffect = setEffect;
    shared.m_equipStatusEffect = equip;
    // The constructor adds the item to ItemManager's list of registered items.
    new ItemManager.Item(gameObject);
    return drop;
}
