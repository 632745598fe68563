// Stand-in for the four mods (Warfare, Monstrum, ValheimCuisine, SouthsilArmor): one plugin class
// that the host registers under each mod's GUID, and SouthsilArmor's item registry. Both live in
// this assembly, where the plugin looks ItemManager.Item up.
using System.Collections.Generic;
using UnityEngine;

public sealed class ModPlugin : BepInEx.BaseUnityPlugin { }

namespace ItemManager
{
    public class Item
    {
        private static readonly List<Item> registeredItems = new List<Item>();

        public GameObject Prefab;

        public Item(GameObject prefab)
        {
            Prefab = prefab;
            registeredItems.Add(this);
        }
    }
}
