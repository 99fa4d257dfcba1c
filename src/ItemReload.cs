using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Wanted
{
    /// <summary>
    /// Swaps ready-made items into a running game under their names, and repoints items already held at
    /// the new prefabs.
    /// </summary>
    internal static class ItemReload
    {
        /// <summary>
        /// This is the scene's name-hash lookup, which is kept in step with m_prefabs below.
        /// </summary>
        private static readonly FieldInfo NamedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        private static readonly MethodInfo UpdateRegisters = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

        /// <summary>
        /// True while a world is running.
        /// </summary>
        public static bool KeepOnUnload { get { return ZNetScene.instance != null; } }

        /// <summary>
        /// Put ready-made items into the scene and the object database, replacing any other prefab of the same name.
        /// </summary>
        public static void Replace(ZNetScene scene, ObjectDB db, IEnumerable<GameObject> items)
        {
            bool registers = false;
            foreach (GameObject item in items)
            {
                if (item == null) continue;
                if (scene != null)
                {
                    // Another prefab under the same name would shadow this one; drop it.
                    scene.m_prefabs.RemoveAll(p => p != item && p != null && p.name == item.name);
                    if (!scene.m_prefabs.Contains(item)) scene.m_prefabs.Add(item);
                    Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)NamedField.GetValue(scene);
                    // The hash now points at this item, whatever was stored under it before.
                    named[item.name.GetStableHashCode()] = item;
                }
                // An item already in the list leaves the database untouched and triggers no
                // rebuild.
                if (db != null && !db.m_items.Contains(item))
                {
                    db.m_items.RemoveAll(i => i == null || (i != item && i.name == item.name));
                    db.m_items.Add(item);
                    registers = true;
                }
            }
            // The registers are rebuilt once, after all items, and only if the database changed.
            // With a null db this never runs.
            if (registers && UpdateRegisters != null) UpdateRegisters.Invoke(db, null);
        }

        /// <summary>
        /// Point items already held - in the player's inventory, in containers, on the ground and in
        /// <paramref name="more"/> - at the current prefab of their name. Returns how many were repointed.
        /// </summary>
        public static int Repoint(System.Func<string, GameObject> current, params ItemDrop.ItemData[] more)
        {
            int n = 0;
            void One(ItemDrop.ItemData item)
            {
                GameObject old = item?.m_dropPrefab;
                if (old == null) return;
                GameObject now = current(old.name);
                // An item already on the current prefab is skipped, so a second pass, or one item
                // reached twice, is counted once.
                if (now == null || now == old) return;
                ItemDrop.ItemData.SharedData oldShared = old.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                item.m_dropPrefab = now;
                // Shared data is swapped only while the item still uses the old prefab's. Items
                // with shared data of their own keep it.
                if (oldShared != null && item.m_shared == oldShared) item.m_shared = now.GetComponent<ItemDrop>().m_itemData.m_shared;
                n++;
            }
            if (Player.m_localPlayer != null)
                foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems()) One(item);
            // This covers every loaded container, unsorted.
            foreach (Container c in Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                if (c == null || c.GetInventory() == null) continue;
                foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems()) One(item);
            }
            foreach (ItemDrop dropped in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (dropped != null) One(dropped.m_itemData);
            if (more != null) foreach (ItemDrop.ItemData item in more) One(item);
            return n;
        }
    }
}
