/*
 * Loads translation tables from a Data folder beside the plugin assembly and feeds them into the
 * game's Localization through a reflected AddWord delegate. Harmony postfixes on language setup
 * and on object database and scene creation queue a refresh for the next frame, and Start runs one
 * more refresh. Three of the tables are added only while their target plugin is loaded and the
 * language is exactly "Korean". The armor table instead rewrites item and status-effect text
 * fields to "$" tokens and registers Korean or English words for them. OnDestroy removes the
 * patches and puts back original text wherever the token is still in place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace IntegratedKoreanPatch
{
    /// <summary>
    /// The soft dependencies make BepInEx load this plugin after those plugins when they are
    /// installed, without requiring any of them.
    /// </summary>
    [BepInPlugin(Guid, "통합한글패치", "1.7.1")]
    [BepInDependency("XutzBR.ValheimCuisine", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("southsil.SouthsilArmor", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Therzie.Monstrum", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Therzie.Warfare", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches made
        /// here.
        /// </summary>
        private const string Guid = "dravelix.integratedkoreanpatch";
        /// <summary>
        /// Static handle used by the static Harmony postfixes to reach this instance; they do
        /// nothing while it is null.
        /// </summary>
        private static Plugin self;
        private Harmony harmony;
        /// <summary>
        /// Open-instance delegate: the first argument becomes the Localization the word is added
        /// to.
        /// </summary>
        private Action<Localization, string, string> addWord;
        /// <summary>
        /// The reflected cache and its EvictAll method are used to drop cached lookups after words
        /// are added, so new text is picked up on the next lookup.
        /// </summary>
        private FieldInfo cacheField, singletonField;
        private MethodInfo evictCache;
        private readonly Dictionary<string, string> cuisine = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Starting at -1 makes the first apply log even for an empty table, since a count of 0
        /// still differs from -1.
        /// </summary>
        private int lastCuisineCount = -1;
        private readonly Dictionary<string, string> monstrum = new Dictionary<string, string>(StringComparer.Ordinal);
        private int lastMonstrumCount = -1;
        private readonly Dictionary<string, string> warfare = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// pending keeps several triggers within one frame down to a single queued refresh.
        /// </summary>
        private bool pending, warfareActive;
        private int lastWarfareCount = -1;
        private bool southsilActive;
        private int lastSouthsilCount = -1;
        /// <summary>
        /// Armor rows keyed by prefab name; column 1 and 2 are the English and Korean names, column
        /// 3 and 4 the English and Korean descriptions.
        /// </summary>
        private readonly Dictionary<string, string[]> southsil = new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Filled by BindText: token key to Korean text here, and token key to English text in
        /// southsilEnglish.
        /// </summary>
        private readonly Dictionary<string, string> southsilWords = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> southsilEnglish = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string[]> effects = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> setNames = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Shared item data whose fields were rewritten to tokens; the tooltip postfix only edits
        /// tooltips for these items.
        /// </summary>
        private readonly HashSet<ItemDrop.ItemData.SharedData> ownedItems = new HashSet<ItemDrop.ItemData.SharedData>();
        private readonly List<BoundText> boundTexts = new List<BoundText>();
        /// <summary>
        /// Set only when SetupLanguage runs on the Localization singleton; while null, the selected
        /// language is used instead.
        /// </summary>
        private string mainLanguage;
        /// <summary>
        /// Makes a binding failure log one warning instead of one per refresh.
        /// </summary>
        private bool bindingWarning;

        /// <summary>
        /// Each reflection lookup throws when it fails, which ends Awake before any table is loaded
        /// or any patch is installed.
        /// </summary>
        private void Awake()
        {
            self = this;
            MethodInfo add = typeof(Localization).GetMethod("AddWord", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string), typeof(string) }, null);
            // The void check is needed because CreateDelegate to an Action cannot bind a method
            // that returns a value.
            if (add == null || add.ReturnType != typeof(void)) throw new MissingMethodException("Localization.AddWord(string,string)");
            addWord = (Action<Localization, string, string>)Delegate.CreateDelegate(typeof(Action<Localization, string, string>), add);
            cacheField = typeof(Localization).GetField("m_cache", BindingFlags.Instance | BindingFlags.NonPublic);
            if (cacheField == null) throw new MissingFieldException("Localization.m_cache");
            singletonField = typeof(Localization).GetField("m_instance", BindingFlags.Static | BindingFlags.NonPublic);
            if (singletonField == null) throw new MissingFieldException("Localization.m_instance");
            evictCache = cacheField.FieldType.GetMethod("EvictAll", Type.EmptyTypes);
            if (evictCache == null) throw new MissingMethodException("Localization cache EvictAll");
            // ResolveTranslationPath also accepts each file directly in the assembly folder when
            // Data lacks it.
            string data = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data");
            LoadData(Path.Combine(data, "Monstrum.tsv"), 2, monstrum, null);
            LoadData(Path.Combine(data, "Warfare.tsv"), 2, warfare, null);
            LoadData(Path.Combine(data, "ValheimCuisine.tsv"), 2, cuisine, null);
            // Five-column tables go only into the record dictionaries, because words is null.
            LoadData(Path.Combine(data, "SouthsilArmor.tsv"), 5, null, southsil);
            LoadData(Path.Combine(data, "SouthsilEffects.tsv"), 5, null, effects);
            // Maps an English armor set name to its Korean name, used by the tooltip postfix.
            LoadData(Path.Combine(data, "SouthsilSets.tsv"), 2, setNames, null);
            harmony = new Harmony(Guid);
            // The handler argument names one of the private static methods below, looked up by
            // name in Install.
            Install(typeof(Localization), "SetupLanguage", new[] { typeof(string) }, "LanguageReady");
            Install(typeof(ObjectDB), "Awake", Type.EmptyTypes, "DatabaseReady");
            Install(typeof(ObjectDB), "CopyOtherDB", new[] { typeof(ObjectDB) }, "DatabaseReady");
            Install(typeof(ZNetScene), "Awake", Type.EmptyTypes, "DatabaseReady");
            // Six-parameter GetTooltip overload; the postfix reads the item as __0 and edits the
            // returned text.
            Install(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }, "ItemTooltipReady");
            Logger.LogInfo("통합한글패치 1.7.1: Warfare / SouthsilArmor / ValheimCuisine / Monstrum 번역.");
        }

        /// <summary>
        /// Callers pass exactly one target: words takes column 1 of each row, records takes the
        /// whole decoded row.
        /// </summary>
        private void LoadData(string path, int columns, Dictionary<string, string> words, Dictionary<string, string[]> records)
        {
            try
            {
                // Any failure while reading leaves the target dictionary empty.
                // The load is logged and skipped, not rethrown, so the other tables still load.
                // Rows are added only after the whole file has parsed, so a parse error adds no
                // rows at all.
                Dictionary<string, string[]> rows = ParseData(File.ReadAllLines(ResolveTranslationPath(path), Encoding.ASCII), columns);
                foreach (KeyValuePair<string, string[]> row in rows)
                {
                    if (words != null) words.Add(row.Key, row.Value[1]);
                    if (records != null) records.Add(row.Key, row.Value);
                }
            }
            catch (Exception error)
            {
                Logger.LogError(Path.GetFileName(path) + " 번역 읽기 실패: " + error.Message);
            }
        }

        /// <summary>
        /// Example: a missing ".../Mod/Data/Warfare.tsv" falls back to ".../Mod/Warfare.tsv"; if
        /// neither exists the FileNotFoundException is logged by LoadData.
        /// </summary>
        internal static string ResolveTranslationPath(string expectedPath)
        {
            if (File.Exists(expectedPath)) return expectedPath;
            string pluginDirectory = Path.GetDirectoryName(Path.GetDirectoryName(expectedPath));
            string directPath = Path.Combine(pluginDirectory, Path.GetFileName(expectedPath));
            if (File.Exists(directPath)) return directPath;
            throw new FileNotFoundException("Translation file not found in Data or plugin directory: " + Path.GetFileName(expectedPath), expectedPath);
        }

        /// <summary>
        /// Each non-blank line must split on tabs into exactly columns fields, and each field is
        /// base64 text decoded as UTF-8, which is why LoadData can read the file as ASCII.
        /// </summary>
        internal static Dictionary<string, string[]> ParseData(string[] lines, int columns)
        {
            Dictionary<string, string[]> rows = new Dictionary<string, string[]>(StringComparer.Ordinal);
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] parts = line.Split('\t');
                // Example: with columns 2, a line with three tab-separated fields throws here and
                // the whole file is rejected.
                if (parts.Length != columns) throw new InvalidDataException("잘못된 번역 열 개수");
                for (int i = 0; i < parts.Length; i++) parts[i] = Encoding.UTF8.GetString(Convert.FromBase64String(parts[i]));
                // A key that decodes to empty or repeats an earlier row rejects the file, so no
                // key is ever added twice.
                if (string.IsNullOrEmpty(parts[0]) || rows.ContainsKey(parts[0])) throw new InvalidDataException("비어 있거나 중복된 번역 키: " + parts[0]);
                rows.Add(parts[0], parts);
            }
            return rows;
        }

        /// <summary>
        /// Attaches the named handler as a postfix with last priority, ordered after another
        /// plugin's patches, so its edits come after theirs.
        /// </summary>
        private void Install(Type type, string name, Type[] parameters, string handler)
        {
            MethodInfo target = type.GetMethod(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic, null, parameters, null);
            // A missing target throws out of Awake, leaving the later postfixes uninstalled.
            if (target == null) throw new MissingMethodException(type.FullName, name);
            HarmonyMethod post = new HarmonyMethod(typeof(Plugin).GetMethod(handler, BindingFlags.Static | BindingFlags.NonPublic));
            post.priority = Priority.Last;
            post.after = new[] { "shudnal.MyLittleUI" };
            harmony.Patch(target, postfix: post);
        }

        /// <summary>
        /// Runs one refresh a frame after Start, whether or not any patched method has fired yet.
        /// </summary>
        private IEnumerator Start()
        {
            yield return null;
            Refresh();
        }

        /// <summary>
        /// Words are applied to whatever instance ran SetupLanguage; only the singleton also
        /// records the language and queues the full refresh.
        /// </summary>
        private static void LanguageReady(Localization __instance, string __0)
        {
            if (self == null) return;
            self.Apply(__instance, __0);
            if (ReferenceEquals(__instance, self.singletonField.GetValue(null)))
            {
                self.mainLanguage = __0;
                self.QueueRefresh();
            }
        }

        /// <summary>
        /// A rebuilt database or scene queues a refresh, which runs BindSouthsilKeys again and
        /// applies the words again.
        /// </summary>
        private static void DatabaseReady() { if (self != null) self.QueueRefresh(); }

        private void QueueRefresh()
        {
            // StartCoroutine fails on an inactive behaviour, so requests made while disabled are
            // dropped.
            if (pending || !isActiveAndEnabled) return;
            pending = true;
            StartCoroutine(RefreshNextFrame());
        }

        private IEnumerator RefreshNextFrame()
        {
            yield return null;
            // Cleared before Refresh so anything triggered during the refresh can queue another
            // one.
            pending = false;
            Refresh();
        }

        private void Refresh()
        {
            Localization localization = Localization.instance;
            if (localization != null) Apply(localization, mainLanguage ?? localization.GetSelectedLanguage());
        }

        private static bool IsLoaded(string guid)
        {
            PluginInfo info;
            // A plugin counts as loaded only when BepInEx has created its instance.
            return Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null && info.Instance != null;
        }

        /// <summary>
        /// Ordinal comparison: "korean" or "Korean " does not match.
        /// </summary>
        internal static bool ShouldApplyMonstrum(bool loaded, string language)
        {
            return loaded && string.Equals(language, "Korean", StringComparison.Ordinal);
        }

        /// <summary>
        /// Loaded flags are checked again on every call, and every matching table is added in full
        /// each time.
        /// </summary>
        private void Apply(Localization localization, string language)
        {
            if (localization == null) return;
            bool korean = string.Equals(language, "Korean", StringComparison.Ordinal);
            warfareActive = IsLoaded("Therzie.Warfare");
            southsilActive = IsLoaded("southsil.SouthsilArmor");
            bool monstrumLoaded = IsLoaded("Therzie.Monstrum");
            if (ShouldApplyMonstrum(monstrumLoaded, language))
            {
                foreach (KeyValuePair<string, string> word in monstrum) addWord(localization, word.Key, word.Value);
                if (lastMonstrumCount != monstrum.Count) { lastMonstrumCount = monstrum.Count; Logger.LogInfo("Monstrum 한글 번역 적용: " + monstrum.Count + "개"); }
            }
            bool cuisineLoaded = IsLoaded("XutzBR.ValheimCuisine");
            if (cuisineLoaded && korean)
            {
                foreach (KeyValuePair<string, string> word in cuisine) addWord(localization, word.Key, word.Value);
                if (lastCuisineCount != cuisine.Count) { lastCuisineCount = cuisine.Count; Logger.LogInfo("ValheimCuisine 한글 보완 적용: " + cuisine.Count + "개"); }
            }
            if (warfareActive && korean)
            {
                foreach (KeyValuePair<string, string> word in warfare) addWord(localization, word.Key, word.Value);
                if (lastWarfareCount != warfare.Count) { lastWarfareCount = warfare.Count; Logger.LogInfo("Warfare 한글 번역 적용: " + warfare.Count + "개"); }
            }
            if (southsilActive)
            {
                BindSouthsilKeys();
                // Values are passed through Localize before being added, so a value that is itself
                // a "$" token is resolved first.
                foreach (KeyValuePair<string, string> word in korean ? southsilWords : southsilEnglish) addWord(localization, word.Key, localization.Localize(word.Value));
                // Logs only when the number of bound keys has changed since the last log.
                if (lastSouthsilCount != southsilWords.Count) { lastSouthsilCount = southsilWords.Count; Logger.LogInfo("SouthsilArmor 번역 키 등록: " + southsilWords.Count + "개 (장비 " + southsil.Count + "종, 효과 " + effects.Count + "종, 세트명 " + setNames.Count + "개)"); }
            }
            // The cache is evicted whenever any of these tables could have been applied, including
            // the armor words, which do not require Korean.
            if (warfareActive || southsilActive || ((cuisineLoaded || monstrumLoaded) && korean)) evictCache.Invoke(cacheField.GetValue(localization), null);
        }

        /// <summary>
        /// Reads the armor plugin's static item registry by reflection and rewrites the name,
        /// description and set or equip effect text of each listed prefab to tokens. Any failure is
        /// caught and warned about once.
        /// </summary>
        private void BindSouthsilKeys()
        {
            try
            {
                PluginInfo info;
                if (!Chainloader.PluginInfos.TryGetValue("southsil.SouthsilArmor", out info) || info.Instance == null) return;
                // Passing true makes a missing type throw, which the catch below turns into the
                // warning.
                Type itemType = info.Instance.GetType().Assembly.GetType("ItemManager.Item", true);
                FieldInfo registeredField = itemType.GetField("registeredItems", BindingFlags.NonPublic | BindingFlags.Static);
                FieldInfo prefabField = itemType.GetField("Prefab", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (registeredField == null || prefabField == null) throw new MissingFieldException("Southsil ItemManager binding");
                IEnumerable registered = registeredField.GetValue(null) as IEnumerable;
                if (registered == null) return;
                foreach (object wrapper in registered)
                {
                    GameObject gameObject = prefabField.GetValue(wrapper) as GameObject;
                    string[] record;
                    if (gameObject == null || !southsil.TryGetValue(gameObject.name, out record)) continue;
                    ItemDrop itemDrop = gameObject.GetComponent<ItemDrop>();
                    if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null) continue;
                    ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                    ownedItems.Add(shared);
                    // Example: a prefab named Foo gets the key "rex_ikp_item_Foo_name" and its
                    // m_name becomes "$rex_ikp_item_Foo_name".
                    BindText(shared, "m_name", "rex_ikp_item_" + gameObject.name + "_name", record[1], record[2]);
                    BindText(shared, "m_description", "rex_ikp_item_" + gameObject.name + "_desc", record[3], record[4]);
                    BindEffect(shared.m_setStatusEffect);
                    BindEffect(shared.m_equipStatusEffect);
                }
            }
            catch (Exception error)
            {
                if (!bindingWarning) Logger.LogWarning("Southsil 번역 연결 실패: " + error.Message);
                bindingWarning = true;
            }
        }

        /// <summary>
        /// Registers both language texts under the key, then sets the string field to "$" plus the
        /// key.
        /// </summary>
        private void BindText(object target, string fieldName, string key, string english, string korean)
        {
            if (target == null) return;
            FieldInfo field = target.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null || field.FieldType != typeof(string)) throw new MissingFieldException(fieldName);
            string token = "$" + key;
            southsilWords[key] = korean;
            southsilEnglish[key] = english;
            // A field bound before keeps its first saved original; only the token is written
            // again, so the original is never replaced by a token.
            foreach (BoundText bound in boundTexts) if (ReferenceEquals(bound.Target, target) && bound.Field.Name == fieldName) { field.SetValue(target, token); return; }
            boundTexts.Add(new BoundText { Target = target, Field = field, Original = field.GetValue(target) as string, Token = token });
            field.SetValue(target, token);
        }

        private sealed class BoundText
        {
            public object Target;
            public FieldInfo Field;
            public string Original;
            public string Token;
        }

        /// <summary>
        /// Looks up the effect by its object name; spaces become underscores in the key, so "Set
        /// Bonus" yields "rex_ikp_effect_Set_Bonus_name".
        /// </summary>
        private void BindEffect(StatusEffect effect)
        {
            string[] record;
            if (effect == null || !effects.TryGetValue(effect.name, out record)) return;
            string prefix = "rex_ikp_effect_" + effect.name.Replace(" ", "_");
            BindText(effect, "m_name", prefix + "_name", record[1], record[2]);
            BindText(effect, "m_tooltip", prefix + "_desc", record[3], record[4]);
        }

        /// <summary>
        /// For bound items only, and only in Korean, replaces every occurrence of the item's
        /// English set name in the finished tooltip with the Korean set name.
        /// </summary>
        private static void ItemTooltipReady(ItemDrop.ItemData __0, ref string __result)
        {
            if (self == null || __0 == null || __0.m_shared == null || string.IsNullOrEmpty(__result) || !self.ownedItems.Contains(__0.m_shared)) return;
            if (!string.Equals(self.mainLanguage ?? Localization.instance.GetSelectedLanguage(), "Korean", StringComparison.Ordinal)) return;
            string set = __0.m_shared.m_setName;
            string korean;
            if (!string.IsNullOrEmpty(set) && self.setNames.TryGetValue(set, out korean)) __result = __result.Replace(set, korean);
        }

        /// <summary>
        /// A field is restored only while it still holds the token, so a value changed elsewhere
        /// since binding is left as it is.
        /// </summary>
        internal void RestoreTextBindings()
        {
            foreach (BoundText bound in boundTexts) if (string.Equals(bound.Field.GetValue(bound.Target) as string, bound.Token, StringComparison.Ordinal)) bound.Field.SetValue(bound.Target, bound.Original);
        }

        /// <summary>
        /// Patches are removed before text is restored; self is cleared only if it still refers to
        /// this instance.
        /// </summary>
        private void OnDestroy()
        {
            if (harmony != null) harmony.UnpatchSelf();
            RestoreTextBindings();
            if (self == this) self = null;
        }
    }
}
