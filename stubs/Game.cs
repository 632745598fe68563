// Stand-in for the game's own classes that the plugin patches and reads: Localization, ObjectDB,
// ZNetScene, ItemDrop and StatusEffect. The patched methods are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly LocalizeCache m_cache = new LocalizeCache();
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    private void AddWord(string key, string text) => m_translations[key] = text;

    // Selects the language; its words and the cache are cleared.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        m_cache.EvictAll();
        return true;
    }

    public string GetSelectedLanguage() => m_language;

    // Each $word becomes its word, an unknown one [word]; the result stays cached until EvictAll.
    public string Localize(string text)
    {
        if (!m_cache.TryGetValue(text, out string result))
            m_cache[text] = result = Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
        return result;
    }

    public sealed class LocalizeCache : Dictionary<string, string>
    {
        public void EvictAll() => Clear();
    }
}

public class ObjectDB : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { }
}

public class ZNetScene : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        // The localized description, then the set name beside the localized name of its effect.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool flag)
        {
            Localization localization = Localization.instance;
            SharedData shared = item.m_shared;
            string tooltip = localization.Localize(shared.m_description);
            if (!string.IsNullOrEmpty(shared.m_setName)) tooltip += "\n" + shared.m_setName + ": " + localization.Localize(shared.m_setStatusEffect == null ? "" : shared.m_setStatusEffect.m_name);
            return tooltip;
        }

        public class SharedData
        {
            public string m_name = "", m_description = "", m_setName = "";
            public StatusEffect m_setStatusEffect, m_equipStatusEffect;
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "", m_tooltip = "";
}
