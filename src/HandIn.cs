/*
 * Hands in notices when a notice board's box is shut. The Harmony prefix on Container.SetInUse
 * calls Process on the owner's client as the lid closes. Process checks each notice in the box,
 * then removes it, takes the goods it asked for and adds its rewards. The box's ZDO holds the
 * state that lasts between closings: a comma-joined list of paid contract ids and another of
 * reward prefab names.
 */
namespace Wanted;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Melvorio.Shared;
using UnityEngine;

/// <summary>
/// Putting a notice in the notice board's box and shutting the lid is a handing in. A finished notice
/// still in the box when it closes is paid out into the box, and the goods it asked for are taken.
/// </summary>
internal static class HandIn
{
    /// <summary>The contracts this box has paid out, by id.</summary>
    private const string KeyPaid = "Wanted.paid";

    /// <summary>The prefab names of the rewards that have been paid into this box.</summary>
    public const string KeyPouch = "Wanted.pouch";

    /// <summary>
    /// Only the latest 200 paid ids are kept, and the oldest are dropped first.
    /// </summary>
    private const int PaidKept = 200;

    /// <summary>
    /// Adds up the stacks whose drop prefab has this name. Notices never count, even when they are
    /// the same prefab.
    /// </summary>
    public static int CountOf(Inventory inv, string prefab)
    {
        return inv.GetAllItems().Where(i => !NoticeItem.Is(i) && PrefabOf(i) == prefab).Sum(i => i.m_stack);
    }

    private static string PrefabOf(ItemDrop.ItemData item)
    {
        return item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
    }

    private static void Process(Container box)
    {
        var me = Player.m_localPlayer;
        var nview = box.GetComponent<ZNetView>();
        if (me == null || nview == null || !nview.IsValid()) { return; }
        var inv = box.GetInventory();
        var notices = inv.GetAllItems().Where(NoticeItem.Is).ToList();
        if (notices.Count == 0) { return; }
        Plugin.Log.LogInfo($"Box closed with {notices.Count} notice(s) in it: checking them");
        // An unset or empty key gives an empty list, so a new box has paid nothing.
        var paid = (nview.GetZDO().GetString(KeyPaid) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        var delivered = new List<Contract>();
        var pouch = new HashSet<string>((nview.GetZDO().GetString(KeyPouch) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        foreach (var i in notices)
        {
            var order = NoticeItem.ContractOf(i);
            if (order == null) { continue; }
            // A notice that was already paid stays in the box untouched.
            if (paid.Contains(order.Id))
            {
                me.Message(MessageHud.MessageType.Center, Translations.T("wanted_already_paid"));
                continue;
            }
            if (order.Kind == Kind.Kill)
            {
                // Kill progress is read off the notice item itself, not the box's contents.
                var got = Kills.Progress(i);
                if (got < order.Count) { me.Message(MessageHud.MessageType.Center, Translations.T("wanted_not_done", order.Line(), got, order.Count)); continue; }
            }
            else
            {
                var got = CountOf(inv, order.Target);
                if (got < order.Count) { me.Message(MessageHud.MessageType.Center, Translations.T("wanted_short", order.Line(), got, order.Count)); continue; }
            }
            var rewards = order.RewardItems().Select(r => (item: ZNetScene.instance.GetPrefab(r.Key), amount: r.Value)).Where(r => r.item != null && r.item.GetComponent<ItemDrop>() != null).ToList();
            // Each reward needs its amount over its stack size, rounded up: 25 of an item that
            // stacks to 10 takes 3 slots. Max(1, …) keeps a zero stack size from dividing by zero.
            var slots = rewards.Sum(r => Mathf.CeilToInt(r.amount / (float)Mathf.Max(1, r.item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize)));
            // The notice's own slot counts as free because it is removed before the rewards go in.
            // With 2 empty slots, a reward needing 3 slots still fits.
            if (inv.GetEmptySlots() + 1 < slots) { me.Message(MessageHud.MessageType.Center, Translations.T("wanted_box_full")); continue; }
            // The id is written to the ZDO before the goods are taken, so a later closing sees
            // this notice as paid.
            paid.Add(order.Id);
            if (paid.Count > PaidKept) { paid.RemoveRange(0, paid.Count - PaidKept); }
            nview.GetZDO().Set(KeyPaid, string.Join(",", paid));
            inv.RemoveItem(i);
            if (order.Kind != Kind.Kill) { Take(inv, order.Target, order.Count); }
            foreach (var (item, amount) in rewards)
            {
                // A failed add is only logged, and the reward's name still goes into the pouch.
                if (!inv.AddItem(item, amount)) { Plugin.Log.LogWarning($"The box had no room for {amount} {item.name} after all (notice {order.Id})"); }
                pouch.Add(item.name);
            }
            delivered.Add(order);
        }
        if (delivered.Count == 0) { return; }
        // The pouch is written only when at least one notice was paid.
        nview.GetZDO().Set(KeyPouch, string.Join(",", pouch));
        foreach (var order in delivered) { me.Message(MessageHud.MessageType.TopLeft, Translations.T("wanted_paid", order.Line(), order.RewardText())); }
        PlaySound(box.transform.position);
    }

    private static void Take(Inventory inv, string prefab, int count)
    {
        // Smallest stacks go first. ToList takes a snapshot because RemoveItem changes the
        // inventory during the loop.
        foreach (var i in inv.GetAllItems().Where(i => !NoticeItem.Is(i) && PrefabOf(i) == prefab).OrderBy(i => i.m_stack).ToList())
        {
            if (count <= 0) { break; }
            var n = Mathf.Min(count, i.m_stack);
            inv.RemoveItem(i, n);
            count -= n;
        }
    }

    private static void PlaySound(Vector3 at)
    {
        var sfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_coins_placed") : null;
        if (sfx != null) { UnityEngine.Object.Instantiate(sfx, at + Vector3.up * 0.5f, Quaternion.identity); }
    }

    /// <summary>
    /// When the owner of a notice board's box stops using it, the notices in it are handed in.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static class Container_SetInUse
    {
        private static void Prefix(Container __instance, bool inUse)
        {
            try
            {
                // The prefix runs before the flag changes, so IsInUse still true with inUse false
                // is the moment of closing. Only the owner's client handles it.
                if (inUse || __instance.GetComponent<NoticeBoard>() == null || !__instance.IsOwner() || !__instance.IsInUse()) { return; }
                Process(__instance);
            }
            catch (Exception e)
            {
                // The error is only logged, so SetInUse still runs and the box still closes.
                Plugin.Log.LogError("Handing in notices: " + e);
            }
        }
    }
}
