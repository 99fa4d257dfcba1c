using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Wanted
{
    /// <summary>
    /// A contract that is met by killing enough of one kind of creature. Kills are counted on the notice
    /// itself, for every player near the creature when it dies.
    /// </summary>
    internal static class Kills
    {
        private const string Rpc = "Wanted_Kill";

        /// <summary>
        /// Players this close to a dying creature share the kill.
        /// </summary>
        private const float ShareRange = 30f;

        /// <summary>The kills counted so far against a notice.</summary>
        private const string KeyProgress = "Wanted.progress";

        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
        private static readonly System.Reflection.FieldInfo FunctionsField = AccessTools.Field(typeof(ZRoutedRpc), "m_functions");
        private static ZRoutedRpc _registeredWith;

        /// <summary>The routed RPC's table of handlers.</summary>
        private static IDictionary Functions(ZRoutedRpc rpc) { return (IDictionary)FunctionsField.GetValue(rpc); }

        /// <summary>
        /// Registers the kill handler once for each new routed RPC instance.
        /// </summary>
        public static void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // A new routed RPC instance, as after reconnecting, gets the handler again. The same
            // instance is left alone.
            if (rpc == null || rpc == _registeredWith) return;
            _registeredWith = rpc;
            // Any handler already under this hash is dropped first, so only this one remains.
            Functions(rpc).Remove(Rpc.GetStableHashCode());
            rpc.Register<string>(Rpc, (sender, prefab) => Credit(prefab));
        }

        /// <summary>
        /// Removes the kill handler from the instance it was registered with.
        /// </summary>
        public static void Unregister()
        {
            if (_registeredWith != null) Functions(_registeredWith).Remove(Rpc.GetStableHashCode());
            _registeredWith = null;
        }

        /// <summary>How many kills have been counted against the notice - kept on the notice itself.</summary>
        public static int Progress(ItemDrop.ItemData notice)
        {
            // A missing or unparsable value counts as no kills.
            return notice.m_customData.TryGetValue(KeyProgress, out string value) && int.TryParse(value, out int n) ? n : 0;
        }

        public static bool Done(ItemDrop.ItemData notice, Contract c)
        {
            return c.Kind == Kind.Kill && Progress(notice) >= c.Count;
        }

        private static bool SameCreature(string target, string killed)
        {
            // Prefabs with the same creature name match. A missing prefab or one without a
            // Character never matches another name.
            if (target == killed) return true;
            // The same creature under another prefab name - a named variant or a per-level copy keeps its name.
            string a = ZNetScene.instance?.GetPrefab(target)?.GetComponent<Character>()?.m_name;
            string b = ZNetScene.instance?.GetPrefab(killed)?.GetComponent<Character>()?.m_name;
            return a != null && a == b;
        }

        /// <summary>
        /// Counts the kill on each of the local player's notices that it matches.
        /// </summary>
        private static void Credit(string prefab)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null) return;
                foreach (ItemDrop.ItemData notice in me.GetInventory().GetAllItems())
                {
                    Contract c = NoticeItem.ContractOf(notice);
                    if (c == null || c.Kind != Kind.Kill || !SameCreature(c.Target, prefab)) continue;
                    int n = Progress(notice);
                    // A completed notice takes no more kills and sends no more messages.
                    if (n >= c.Count) continue; // already complete
                    // The count is stored as text in the item's custom data, which is where
                    // Progress reads it.
                    notice.m_customData[KeyProgress] = (++n).ToString();
                    if (n >= c.Count)
                    {
                        NoticeItem.MarkDone(notice, c);
                        me.Message(MessageHud.MessageType.Center, Melvorio.Shared.Translations.T("wanted_done", c.Line()));
                    }
                    else
                        me.Message(MessageHud.MessageType.TopLeft, Melvorio.Shared.Translations.T("wanted_progress", c.TargetName(), n, c.Count));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Counting a kill: " + e.Message);
            }
        }

        /// <summary>
        /// On the owner of a creature killed by a player, notes who stands near it before it dies, and once
        /// the death has gone through credits the local player and sends the kill to the others.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath
        {
            private sealed class Death
            {
                public string Prefab;
                public bool Local;
                public List<long> Peers = new List<long>();
            }

            /// <summary>
            /// Only the owner of the creature's network view notes the death, so it is noted on one
            /// machine rather than on every peer.
            /// </summary>
            private static void Prefix(Character __instance, out Death __state)
            {
                __state = null;
                try
                {
                    if (__instance == null || __instance.IsPlayer()) return;
                    ZNetView view = __instance.GetComponent<ZNetView>();
                    if (view == null || !view.IsValid() || !view.IsOwner()) return;
                    Player attacker = LastHit(__instance)?.GetAttacker() as Player;
                    if (attacker == null) return; // not killed by a player
                    Death d = new Death { Prefab = Utils.GetPrefabName(__instance.gameObject) };
                    var near = new List<Player>();
                    // Players are gathered before the death goes through. The killer is added even
                    // from beyond ShareRange.
                    Player.GetPlayersInRange(__instance.transform.position, ShareRange, near);
                    if (!near.Contains(attacker)) near.Add(attacker);
                    foreach (Player p in near)
                    {
                        // The local player is credited directly. Everyone else is reached by the
                        // routed RPC, addressed to the owner of their ZDO.
                        if (p == Player.m_localPlayer) { d.Local = true; continue; }
                        ZNetView pv = p.GetComponent<ZNetView>();
                        if (pv != null && pv.IsValid()) d.Peers.Add(pv.GetZDO().GetOwner());
                    }
                    __state = d;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Noting a kill: " + e.Message); }
            }

            private static void Postfix(Death __state, bool __runOriginal)
            {
                // If another prefix skipped OnDeath, nobody is credited.
                if (__state == null || !__runOriginal) return;
                try
                {
                    if (__state.Local) Credit(__state.Prefab);
                    foreach (long peer in __state.Peers)
                        ZRoutedRpc.instance?.InvokeRoutedRPC(peer, Rpc, __state.Prefab);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Sharing a kill: " + e.Message); }
            }
        }
    }
}
