/*
 * Builds the carried notice item by copying the game's leather scraps prefab into a hidden,
 * persistent holder, and registers it whenever the scene or object database wakes or the database
 * copies another. Give clones that prefab's item data, writes the contract string into it, and
 * drops the item at the player's feet when the inventory refuses it. Two Harmony postfixes read
 * the contract back: the tooltip gains a description and progress line, and the icon becomes a
 * sketch or one of eight prebuilt sprites chosen by kind and the done mark that MarkDone sets.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Melvorio.Shared;

namespace Wanted
{
    // The notice you carry. The contract lives in the item's own m_customData, which rides the save as a
    // string->string map, so nothing of Wanted's own needs saving.
    internal static class NoticeItem
    {
        public const string PrefabName = "melvorio_wanted_notice";
        public const string ItemName = "$wanted_notice";
        private const string KeyContract = "Wanted.contract";
        internal static GameObject Prefab;
        private static GameObject _holder;
        private const int Kinds = 4;
        private const string KeyDone = "Wanted.done"; // a notice marked done

        /// <summary>
        /// Field ref to InventoryGui's private open-container field, used by Status to find the
        /// chest being sorted.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, Container> OpenChest = AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

        /// <summary>
        /// Either argument may be null, and with both null nothing happens. A missing scene falls
        /// back to ZNetScene.instance, the prefab is built only once, and m_dropPrefab is set again
        /// on every call before ItemReload.Replace.
        /// </summary>
        public static void Register(ZNetScene scene, ObjectDB db)
        {
            if (scene == null && db == null) return;
            scene = scene != null ? scene : ZNetScene.instance;
            if (Prefab == null && scene != null) Prefab = Build(scene);
            if (Prefab == null) return;
            Prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = Prefab;
            ItemReload.Replace(scene, db, new[] { Prefab });
        }

        // While a world runs the old holder stays: notices already carried still point at its prefab.
        public static void Forget() { if (!ItemReload.KeepOnUnload && _holder != null) UnityEngine.Object.Destroy(_holder); Prefab = null; _holder = null; }

        public static void MarkDone(ItemDrop.ItemData item, Contract c)
        {
            // The flag written here is what the GetIcon postfix reads to choose the done sprite or
            // sketch.
            item.m_customData[KeyDone] = "1";
        }

        private static bool IsDone(ItemDrop.ItemData item) => item.m_customData.TryGetValue(KeyDone, out var v) && v == "1";

        /// <summary>
        /// Recognises a notice by its shared item name rather than by prefab.
        /// </summary>
        public static bool Is(ItemDrop.ItemData item) => item != null && item.m_shared.m_name == ItemName;

        public static Contract ContractOf(ItemDrop.ItemData item)
        {
            // Any other item, or a notice without the contract key, yields null, which both
            // postfixes treat as leaving the game's result alone.
            if (!Is(item) || !item.m_customData.TryGetValue(KeyContract, out var v)) return null;
            return Contract.Read(v);
        }

        /// <summary>
        /// Counts item entries; with a stack size of 1, each notice counts once. RequestTake
        /// compares this against the carry cap.
        /// </summary>
        public static int Carried(Player player) => player.GetInventory().GetAllItems().Count(Is);

        public static void Give(Player player, Contract contract)
        {
            if (Prefab == null || player == null) return;
            // Each notice starts as a fresh clone of the prefab's item data, forced to a stack of
            // 1 so every contract stays on its own item.
            var item = Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = Prefab;
            item.m_stack = 1;
            item.m_customData[KeyContract] = contract.Write();
            // The board's answer arrives after RequestTake's empty-slot check, so the bag may be
            // full by now. The item then drops 0.6 ahead of the player and 1 up.
            if (!player.GetInventory().AddItem(item))
            {
                var t = player.transform;
                ItemDrop.DropItem(item, 1, t.position + t.forward * 0.6f + Vector3.up, t.rotation);
                player.Message(MessageHud.MessageType.Center, Translations.T("wanted_dropped"));
            }
        }

        /// <summary>
        /// Returns null and leaves _holder unset when the game has no leather scraps. The inactive
        /// holder keeps the copy from living in the world, and DontDestroyOnLoad keeps it across
        /// scene loads.
        /// </summary>
        private static GameObject Build(ZNetScene scene)
        {
            var leather = scene.GetPrefab("LeatherScraps");
            if (leather == null) { Plugin.Log.LogWarning("The game has no leather scraps to copy: no notices this session"); return null; }
            _holder = new GameObject("Wanted_items");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            var go = UnityEngine.Object.Instantiate(leather, _holder.transform);
            go.name = PrefabName;
            var drop = go.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = ItemName;
            shared.m_description = "$wanted_notice_desc";
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_maxStackSize = 1;
            shared.m_autoStack = false;
            shared.m_value = 0;
            shared.m_weight = 0.1f;
            shared.m_teleportable = true;
            try { Dress(go, scene); } catch (Exception e) { Plugin.Log.LogWarning("Notice look: " + e.Message); }
            // Index i gives kind i % 4 and done when i >= 4, so a done kind-2 notice uses
            // icons[6]. The set is installed only when all eight exist, matching GetIcon's length
            // check.
            var icons = new Sprite[8]; // [kind] open, [kind + 4] done
            for (var i = 0; i < icons.Length; i++) icons[i] = Paper.IconFor((Kind)(i % Kinds), scene, i >= Kinds);
            if (icons.All(i => i != null)) shared.m_icons = icons;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        /// <summary>
        /// Hides the copied model and lays the paper on a thin box without a collider.
        /// </summary>
        private static void Dress(GameObject go, ZNetScene scene)
        {
            // The true argument also disables renderers on inactive children, so none of the
            // leather model shows.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var face = Paper.For(Kind.Kill, scene);
            if (face == null) return;
            var quad = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the sheet adds no physics of its own. Every dropped
            // notice wears the Kill face.
            UnityEngine.Object.DestroyImmediate(quad.GetComponent<Collider>());
            quad.name = "wanted_sheet";
            quad.transform.SetParent(go.transform, false);
            quad.transform.localScale = new Vector3(Paper.Width, 0.004f, Paper.Height);
            quad.GetComponent<MeshRenderer>().sharedMaterial = face;
        }

        /// <summary>
        /// Kill contracts report stored kill progress. Other kinds count the target in whichever
        /// inventory holds this notice, the player's before the open chest. For example, needing 5
        /// while holding 3 gives the plain "have" line, and 5 or more turns it green.
        /// </summary>
        private static string Status(ItemDrop.ItemData item, Contract c)
        {
            if (c.Kind == Kind.Kill)
            {
                var done = Kills.Progress(item);
                return done < c.Count ? Translations.T("wanted_status_kills", done, c.Count) : "<color=#99e68c>" + Translations.T("wanted_status_done") + "</color>";
            }

            var player = Player.m_localPlayer;
            var inv = player != null ? player.GetInventory() : null;
            var chest = InventoryGui.instance != null ? OpenChest(InventoryGui.instance)?.GetInventory() : null;
            string where;
            if (inv != null && inv.ContainsItem(item)) where = Translations.T("wanted_status_have", HandIn.CountOf(inv, c.Target), c.Count);
            else if (chest != null && chest.ContainsItem(item)) where = Translations.T("wanted_status_box", HandIn.CountOf(chest, c.Target), c.Count);
            else return Translations.T("wanted_status_needs", c.Count); // dropped, or in a chest you aren't sorting
            // Same choice of inventory as above, repeated to decide the colour.
            var now = HandIn.CountOf(inv != null && inv.ContainsItem(item) ? inv : chest, c.Target);
            return now < c.Count ? where : "<color=#99e68c>" + where + "</color>";
        }

        /// <summary>
        /// Logs instead of rethrowing, so a failed registration doesn't abort the patched Awake or
        /// CopyOtherDB.
        /// </summary>
        private static void Guarded(Action register)
        {
            try { register(); } catch (Exception e) { Plugin.Log.LogError("Registering the notice failed: " + e); }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class ItemData_GetTooltip
        {
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    var c = ContractOf(item);
                    if (c == null) return;
                    // Contract text and status go above the game's own tooltip text.
                    __result = Contracts.Describe(c) + "\n" + Status(item, c) + "\n\n" + __result;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Notice tooltip: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        private static class ItemData_GetIcon
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                if (!Is(__instance)) return;
                var icons = __instance.m_shared.m_icons;
                var c = ContractOf(__instance);
                if (c == null || icons == null || icons.Length < 8) return;
                var done = IsDone(__instance);
                var sketched = Plugin.Illustrated.Value ? Sketch.IconFor(c, ZNetScene.instance, Plugin.NoticeHeading.Value, done) : null;
                // Fallback order: a sketch when Illustrated is on, then the kind/done sprite, then
                // the game's original icon.
                __result = sketched ?? icons[(int)c.Kind + (done ? Kinds : 0)] ?? __result;
            }
        }

        /// <summary>
        /// Register is called from three hooks because the scene and the database may wake in
        /// either order, and each call needs the scene to build.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix(ZNetScene __instance) => Guarded(() => Register(__instance, ObjectDB.instance));
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake
        {
            private static void Postfix(ObjectDB __instance) => Guarded(() => Register(ZNetScene.instance, __instance));
        }

        /// <summary>
        /// Covers a database filled by copying another, so the notice is added there too.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class ObjectDB_CopyOtherDB
        {
            private static void Postfix(ObjectDB __instance) => Guarded(() => Register(ZNetScene.instance, __instance));
        }
    }
}
