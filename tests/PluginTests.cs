/*
 * Tests drive the plugin the way the host does: mod GUIDs go into Chainloader.PluginInfos, the
 * Plugin component is added, frames run around SetupLanguage, and the Southsil item is registered
 * through ItemManager.Item. Dispose tears the plugin down and empties the mod table.
 * Localization.instance and Harmony's patches outlive each test, so each test resets them by
 * calling SetupLanguage, and the tests run one at a time.
 */
using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using IntegratedKoreanPatch;
using UnityEngine;
using Xunit;

// The plugin, the game's Localization and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests : IDisposable
{
    private const string Warfare = "Therzie.Warfare", Monstrum = "Therzie.Monstrum", Cuisine = "XutzBR.ValheimCuisine", Southsil = "southsil.SouthsilArmor";
    private Plugin plugin;

    private static Localization L => Localization.instance;

    /// <summary>
    /// Destroy runs OnDestroy at once, before the table is cleared, so the next test's Register
    /// starts with no mods loaded.
    /// </summary>
    public void Dispose()
    {
        if (plugin != null) UnityEngine.Object.Destroy(plugin);
        Chainloader.PluginInfos.Clear();
    }

    // As the host does: the mods are loaded, then the plugin, then the language is set up.
    private void Load(string language, params string[] mods)
    {
        // Mods are registered before AddComponent runs the plugin's Awake and Start, and a frame
        // runs on each side of SetupLanguage, which clears the words and the Localize cache.
        Register(mods);
        plugin = new GameObject("IntegratedKoreanPatch").AddComponent<Plugin>();
        MonoBehaviour.RunFrame();
        L.SetupLanguage(language);
        MonoBehaviour.RunFrame();
    }

    private static void Register(params string[] mods)
    {
        foreach (string guid in mods) Chainloader.PluginInfos[guid] = new PluginInfo { Instance = new GameObject(guid).AddComponent<ModPlugin>() };
    }

    // As SouthsilArmor does: an item of the Iron Guard set, registered through ItemManager.Item.
    private static ItemDrop.ItemData Item(string prefab = "ArmorIronGuardHelmet_SS")
    {
        GameObject gameObject = new GameObject(prefab);
        ItemDrop.ItemData item = gameObject.AddComponent<ItemDrop>().m_itemData;
        item.m_shared.m_name = "Iron Guard Helmet";
        item.m_shared.m_description = "A sturdy iron helmet.";
        item.m_shared.m_setName = "Iron Guard Set";
        // Each call builds fresh StatusEffect instances, so no test sees another test's rewritten
        // effect names.
        item.m_shared.m_setStatusEffect = new StatusEffect { name = "Iron Guard", m_name = "Iron Guard", m_tooltip = "Damage taken -10%." };
        item.m_shared.m_equipStatusEffect = new StatusEffect { name = "Steadfast", m_name = "Steadfast", m_tooltip = "Stagger resistance +20%." };
        // The default prefab name is the Southsil one; Item("SomeOtherMod_Helmet") gives the
        // unbound case.
        new ItemManager.Item(gameObject);
        return item;
    }

    private static string Tooltip(ItemDrop.ItemData item) => ItemDrop.ItemData.GetTooltip(item, 1, false, 0f, 1, false);

    [Fact]
    public void Words_OfLoadedMods_ShowInKorean()
    {
        Load("Korean", Warfare, Monstrum, Cuisine);

        Assert.Equal("철 대검", L.Localize("$wf_item_greatsword_iron"));
        Assert.Equal("늑대 왕", L.Localize("$ms_enemy_wolfking"));
        Assert.Equal("생선 스튜", L.Localize("$vc_food_fishstew"));
    }

    [Theory]
    [InlineData("Korean", "강철 수호 투구", "튼튼한 철 투구입니다.", "강철 수호", "비틀거림 저항 +20%.")]
    [InlineData("English", "Iron Guard Helmet", "A sturdy iron helmet.", "Iron Guard", "Stagger resistance +20%.")]
    public void SouthsilTexts_ShowInTheLanguage(string language, string name, string description, string setEffect, string equipTooltip)
    {
        ItemDrop.ItemData.SharedData shared = Item().m_shared;
        Load(language, Southsil);

        Assert.Equal(name, L.Localize(shared.m_name));
        Assert.Equal(description, L.Localize(shared.m_description));
        Assert.Equal(setEffect, L.Localize(shared.m_setStatusEffect.m_name));
        Assert.Equal(equipTooltip, L.Localize(shared.m_equipStatusEffect.m_tooltip));
    }

    [Fact]
    public void Tooltip_OfBoundItem_ShowsKoreanSetName()
    {
        ItemDrop.ItemData item = Item();
        Load("Korean", Southsil);

        // GetTooltip appends m_setName without Localize, so the Korean set name here must come
        // from the plugin.
        Assert.Equal("튼튼한 철 투구입니다.\n강철 수호 세트: 강철 수호", Tooltip(item));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Refresh_WhenObjectDBOrZNetSceneWakes_ShowsWordsOfModLoadedSince(bool objectDB)
    {
        Load("Korean");
        // With no mod loaded the key is unknown, so Localize wraps it in brackets.
        Assert.Equal("[wf_item_greatsword_iron]", L.Localize("$wf_item_greatsword_iron"));

        Register(Warfare);
        // AddComponent calls the patched Awake at once; the frame then advances any coroutine
        // still waiting.
        if (objectDB) new GameObject("ObjectDB").AddComponent<ObjectDB>();
        else new GameObject("ZNetScene").AddComponent<ZNetScene>();
        MonoBehaviour.RunFrame();

        Assert.Equal("철 대검", L.Localize("$wf_item_greatsword_iron"));
    }

    [Fact]
    public void Unload_RemovesPatchesAndRestoresTexts()
    {
        ItemDrop.ItemData.SharedData shared = Item().m_shared;
        Load("Korean", Southsil);

        UnityEngine.Object.Destroy(plugin);
        plugin = null;

        // After OnDestroy, no patch under the plugin's Harmony id remains.
        Assert.False(Harmony.HasAnyPatches("dravelix.integratedkoreanpatch"));
        Assert.Equal("Iron Guard Helmet", shared.m_name);
        Assert.Equal("A sturdy iron helmet.", shared.m_description);
        Assert.Equal("Iron Guard", shared.m_setStatusEffect.m_name);
        Assert.Equal("Stagger resistance +20%.", shared.m_equipStatusEffect.m_tooltip);
    }

    [Fact]
    public void BadTable_IsLoggedAndSkipped()
    {
        // The table is read from Data beside the plugin assembly, and the finally block restores
        // it and the console even if Load throws.
        string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Data", "Monstrum.tsv");
        string table = File.ReadAllText(path);
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        try
        {
            File.WriteAllText(path, "not base64\tx\n");
            Console.SetOut(log);
            Load("Korean", Warfare, Monstrum);
        }
        finally
        {
            Console.SetOut(console);
            File.WriteAllText(path, table);
        }

        // ManualLogSource writes to Console, so the failure shows in the captured log; Monstrum's
        // words are missing while Warfare's still load.
        Assert.Contains("Monstrum.tsv 번역 읽기 실패", log.ToString());
        Assert.Equal("[ms_enemy_wolfking]", L.Localize("$ms_enemy_wolfking"));
        Assert.Equal("철 대검", L.Localize("$wf_item_greatsword_iron"));
    }

    [Fact]
    public void ParseData_SkipsBlankLinesAndRejectsTheFileOnABadRow()
    {
        // Each cell is the Base64 of its UTF-8 text.
        static string Cell(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        string row = Cell("key") + "\t" + Cell("값");

        // Empty and whitespace-only lines are skipped, and the key's entry holds the decoded
        // cells, with the value at index 1.
        Assert.Equal("값", Plugin.ParseData(new[] { "", row, "  " }, 2)["key"][1]);
        // A two-column row against an expected count of five is rejected.
        Assert.Throws<InvalidDataException>(() => Plugin.ParseData(new[] { row }, 5));
        // A cell that is not Base64 surfaces Convert's FormatException.
        Assert.Throws<FormatException>(() => Plugin.ParseData(new[] { row, "not base64\t" + Cell("x") }, 2));
        // An empty key cell rejects the file.
        Assert.Throws<InvalidDataException>(() => Plugin.ParseData(new[] { "\t" + Cell("x") }, 2));
        // A repeated key rejects the file.
        Assert.Throws<InvalidDataException>(() => Plugin.ParseData(new[] { row, row }, 2));
    }

    [Fact]
    public void ResolveTranslationPath_TriesDataThenBesideTheDll()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        string inData = Path.Combine(directory, "Data", "Warfare.tsv"), beside = Path.Combine(directory, "Warfare.tsv");
        Directory.CreateDirectory(Path.Combine(directory, "Data"));
        File.WriteAllText(inData, "");
        File.WriteAllText(beside, "");

        // The given path under Data is tried first, then the same file name one folder up; with
        // neither present, FileNotFoundException is thrown.
        Assert.Equal(inData, Plugin.ResolveTranslationPath(inData));
        File.Delete(inData);
        Assert.Equal(beside, Plugin.ResolveTranslationPath(inData));
        File.Delete(beside);
        Assert.Throws<FileNotFoundException>(() => Plugin.ResolveTranslationPath(inData));
        Directory.Delete(directory, true);
    }

    [Fact]
    public void Words_AreNotAdded_ForAModNotLoadedOrAnotherLanguage()
    {
        const string keys = "$wf_item_greatsword_iron $ms_enemy_wolfking $vc_food_fishstew", unknown = "[wf_item_greatsword_iron] [ms_enemy_wolfking] [vc_food_fishstew]";
        Load("Korean");
        Assert.Equal(unknown, L.Localize(keys));

        // Registering mods after Load adds nothing by itself, and SetupLanguage to English adds no
        // Korean words either.
        Register(Warfare, Monstrum, Cuisine);
        L.SetupLanguage("English");
        MonoBehaviour.RunFrame();
        Assert.Equal(unknown, L.Localize(keys));
    }

    [Fact]
    public void Binding_AgainKeepsTheOriginal_AndRestoreLeavesARewrittenField()
    {
        ItemDrop.ItemData.SharedData shared = Item().m_shared;
        Load("Korean", Southsil);
        // A second Awake binds again, and restoring still brings back the first, untranslated
        // name.
        new GameObject("ObjectDB").AddComponent<ObjectDB>();
        MonoBehaviour.RunFrame();
        // A field the game rewrites after binding is left as rewritten on unload.
        shared.m_description = "Rewritten";

        UnityEngine.Object.Destroy(plugin);
        plugin = null;

        Assert.Equal("Iron Guard Helmet", shared.m_name);
        Assert.Equal("Rewritten", shared.m_description);
    }

    [Fact]
    public void Tooltip_OfUnboundItemOrUnderEnglish_IsLeftAsItWas()
    {
        ItemDrop.ItemData unbound = Item("SomeOtherMod_Helmet"), bound = Item();
        Load("Korean", Southsil);
        // The unbound item's tooltip stays English under Korean, and the bound one's after
        // switching to English.
        Assert.Equal("A sturdy iron helmet.\nIron Guard Set: Iron Guard", Tooltip(unbound));

        L.SetupLanguage("English");
        Assert.Equal("A sturdy iron helmet.\nIron Guard Set: Iron Guard", Tooltip(bound));
    }
}
