using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Melvorio.Shared;
using Random = System.Random;

namespace Wanted
{
    // The board: the owner posts contracts at dawn and keeps them on the ZDO, so every client draws the same
    // papers. Taking one is an RPC to the owner, which answers with the contract or with nothing.
    internal sealed class NoticeBoard : MonoBehaviour
    {
        public const int Slots = 10;
        private const string KeyNotices = "Wanted.notices"; // Slots contracts, ';'-separated; "" empties a slot
        private const string KeyDay = "Wanted.day"; // the day the board was last refilled
        private const string KeyFirst = "Wanted.first"; // the first dawn gets its own count

        // The RPCs: one per direction each, so a button can never mean the wrong thing
        private const string RpcTake = "Wanted_Take"; // colleague -> owner
        private const string RpcTaken = "Wanted_Taken"; // owner -> colleague, the answer: a contract or nothing

        internal static readonly List<NoticeBoard> Loaded = new List<NoticeBoard>();
        private ZNetView _view;
        private GameObject[] _slots;
        private MeshRenderer[] _papers;
        private GameObject[][] _pins; // [slot][the nail, the arrow, the knife]: only the matching one's shown
        private GameObject _pouch;
        private Container _box;
        private string _shown;
        private float _nextShow;
        private float _nextPost;
        private float _pendingSince;
        private int _pendingSlot = -1;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _slots = new GameObject[Slots];
            _papers = new MeshRenderer[Slots];
            _pins = new GameObject[Slots][];
            for (var s = 0; s < Slots; s++)
            {
                var slot = transform.Find("wanted_look/notice_" + s);
                _slots[s] = slot != null ? slot.gameObject : null;
                _papers[s] = slot != null ? slot.Find("paper")?.GetComponent<MeshRenderer>() : null;
                _pins[s] = new[] { slot?.Find("pin_nail")?.gameObject, slot?.Find("pin_arrow")?.gameObject, slot?.Find("pin_knife")?.gameObject };
            }

            _pouch = transform.Find("wanted_look/wanted_pouch")?.gameObject;
            _box = GetComponent<Container>();
            if (_view == null || !_view.IsValid()) return;
            Loaded.Add(this);
            _view.Register<int, string>(RpcTake, RPC_Take);
            _view.Register<int, string>(RpcTaken, RPC_Taken);
            Show(force: true);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
            if (_view == null) return;
            try { _view.Unregister(RpcTake); _view.Unregister(RpcTaken); }
            catch (Exception) { }
        }

        private void Update()
        {
            if (_view == null || !_view.IsValid()) return;
            var t = Time.time;
            // Only the owner writes the ZDO; other clients just redraw from it, so posting and
            // pouch clearing run on the owner alone, at most every two seconds.
            if (t >= _nextPost && _view.IsOwner())
            {
                _nextPost = t + 2f;
                try { Post(); ClearPouch(); } catch (Exception e) { Plugin.Log.LogWarning("Posting notices: " + e.Message); }
            }

            if (t >= _nextShow)
            {
                _nextShow = t + 0.5f;
                Show(force: false);
            }

            // The pending slot blocks every further take from this client, so it expires after
            // five seconds without an answer rather than waiting forever.
            if (_pendingSlot >= 0 && t - _pendingSince > 5f) _pendingSlot = -1; // a lost answer doesn't lock the board
        }

        private string[] Read()
        {
            var current = new string[Slots];
            // Read always returns exactly Slots entries: a short or missing string pads with empty
            // slots, and extra parts past Slots are ignored.
            var parts = (_view.GetZDO().GetString(KeyNotices, "") ?? "").Split(';');
            for (var s = 0; s < Slots; s++) current[s] = s < parts.Length ? parts[s] : "";
            return current;
        }

        private void Write(string[] slots) => _view.GetZDO().Set(KeyNotices, string.Join(";", slots));

        public int Count()
        {
            if (_view == null || !_view.IsValid()) return 0;
            return Read().Count(s => Contract.Read(s) != null);
        }

        public Contract ContractAt(int slot)
        {
            if (_view == null || !_view.IsValid() || slot < 0 || slot >= Slots) return null;
            return Contract.Read(Read()[slot]);
        }

        public static void RedrawAll()
        {
            foreach (var board in Loaded) if (board != null && board._view != null && board._view.IsValid()) board.Show(force: true);
        }

        private void Show(bool force) // the papers are on the ZDO, so every client draws the same thing
        {
            if (_pouch != null) _pouch.SetActive(!string.IsNullOrEmpty(_view.GetZDO().GetString(HandIn.KeyPouch, "")));
            var raw = _view.GetZDO().GetString(KeyNotices, "");
            // Redraws only when the stored string changed since the last draw, unless forced; a
            // config change needs RedrawAll because the string stays the same.
            if (!force && raw == _shown) return;
            _shown = raw;
            var slots = Read();
            for (var s = 0; s < Slots; s++)
            {
                var c = Contract.Read(slots[s]);
                if (_slots[s] != null) _slots[s].SetActive(c != null);
                // Shows the pin matching the contract's Pin; a Pin value past the last model falls
                // back to the nail, so a paper is never left without one.
                if (c != null) for (var p = 0; p < _pins[s].Length; p++) if (_pins[s][p] != null) _pins[s][p].SetActive(p == (int)c.Pin || (p == 0 && (int)c.Pin >= _pins[s].Length));
                if (c != null && _papers[s] != null)
                {
                    // A failed or disabled sketch falls back to the plain paper for the kind; if
                    // both are null the paper keeps its old material.
                    var sketched = Plugin.Illustrated.Value ? Sketch.For(c, ZNetScene.instance, Plugin.NoticeHeading.Value) : null;
                    var face = sketched ?? Paper.For(c.Kind, ZNetScene.instance);
                    if (face != null) _papers[s].sharedMaterial = face;
                }
            }
        }

        private void Post()
        {
            if (EnvMan.instance == null || ZNetScene.instance == null) return;
            var day = EnvMan.instance.GetDay();
            // Orphans come down on every pass, even on days with nothing new to post.
            TakeDownOrphans();
            var last = _view.GetZDO().GetInt(KeyDay, -1);
            // Same day: nothing to post, so the rest runs once per dawn.
            if (last == day) return;
            // Both branches only store the day and post nothing, so a new board or a clock that
            // went backwards waits for the next dawn before filling.
            if (last < 0 || day < last) // a fresh board's never been filled; a day under the stored one only resets the count
            {
                _view.GetZDO().Set(KeyDay, day);
                if (last < 0) _view.GetZDO().Set(KeyFirst, 1);
                return;
            }
            var slots = Read();
            var rnd = new Random();
            var posted = 0;
            if (_view.GetZDO().GetInt(KeyFirst, 0) == 1)
            {
                var least = Plugin.FirstDawnLeast.Value;
                var most = Math.Max(least, Plugin.FirstDawnMost.Value);
                // Random.Next's upper bound is exclusive, hence most + 1; with least 2 and most 4
                // the first dawn posts 2, 3 or 4.
                posted += Fill(slots, rnd.Next(least, most + 1), rnd);
                _view.GetZDO().Set(KeyFirst, 0);
            }
            else
            {
                // Catches up at most five missed dawns, so a long absence cannot flood the board
                // in one pass.
                for (var d = 0; d < Math.Min(day - last, 5); d++) posted += Fill(slots, DawnCount(rnd), rnd);
            }

            if (posted > 0) Write(slots);
            // The day is stored even when nothing was posted, so a full board doesn't retry every
            // two seconds.
            _view.GetZDO().Set(KeyDay, day);
        }

        public int PostNow(int count, IList<Pin> pins, IList<Kind> kinds, bool clear)
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return 0;
            var slots = clear ? new string[Slots] : Read();
            // Slots filled before this call; only the newly posted ones get the requested kinds
            // and pins below.
            var used = new HashSet<int>(Enumerable.Range(0, Slots).Where(i => !string.IsNullOrEmpty(slots[i])));
            var rnd = new Random();
            var posted = Fill(slots, count, rnd);
            var pi = 0;
            var ki = 0;
            for (var s = 0; s < Slots; s++) if (!used.Contains(s))
            {
                var pc = Contract.Read(slots[s]);
                if (pc == null) continue;
                // Rerolls up to 200 times for the wanted kind, keeping the old pin; if none turns
                // up, the last roll stands with a different kind.
                if (ki < kinds.Count) { var want = kinds[ki++]; for (var tries = 0; tries < 200 && pc.Kind != want; tries++) { var m = Contracts.Make(rnd); if (m != null) { m.Pin = pc.Pin; pc = m; } } }
                if (pi < pins.Count) pc.Pin = pins[pi++];
                slots[s] = pc.Write();
            }

            // Clearing always writes, even when nothing was posted, so the board really empties.
            if (clear) { Write(slots); return posted; }
            if (posted > 0) Write(slots);
            return posted;
        }

        private void TakeDownOrphans() // a contract whose target nothing in the world resolves comes down
        {
            var slots = Read();
            var changed = false;
            for (var s = 0; s < Slots; s++)
            {
                var c = Contract.Read(slots[s]);
                if (c == null || Contracts.Known(c.Target)) continue;
                slots[s] = "";
                changed = true;
            }

            if (changed) Write(slots);
        }

        private static int DawnCount(Random rnd)
        {
            var count = 1;
            // Each entry is a percent chance for one more contract, tried in order and stopping at
            // the first miss or unparsable entry; "50,25" gives 1, 2 or 3.
            foreach (var part in (Plugin.MoreChances.Value ?? "").Split(','))
            {
                if (!float.TryParse(part.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var chance)) break;
                if (rnd.NextDouble() * 100 >= chance) break;
                count++;
            }

            return count;
        }

        private static int Fill(string[] slots, int count, Random rnd)
        {
            var posted = 0;
            for (var i = 0; i < count; i++)
            {
                // MaxNotices caps the filled slots across the board, counting contracts already
                // there, not just those posted now.
                if (slots.Count(s => !string.IsNullOrEmpty(s)) >= Plugin.MaxNotices.Value) break;
                var empty = Enumerable.Range(0, Slots).Where(s => string.IsNullOrEmpty(slots[s])).ToArray();
                if (empty.Length == 0) break;
                var contract = Contracts.Make(rnd);
                // No contract could be made; stop instead of looping on the same failure.
                if (contract == null) break;
                slots[empty[rnd.Next(empty.Length)]] = contract.Write();
                posted++;
            }

            return posted;
        }

        private void ClearPouch() // the pouch stays only while the box still holds one of the prefabs it names
        {
            var word = _view.GetZDO().GetString(HandIn.KeyPouch, "");
            if (string.IsNullOrEmpty(word) || _box == null) return;
            var held = word.Split(',');
            // The pouch flag holds comma-separated prefab names and is cleared once the box holds
            // none of them.
            if (!_box.GetInventory().GetAllItems().Any(i => i.m_dropPrefab != null && held.Contains(i.m_dropPrefab.name))) _view.GetZDO().Set(HandIn.KeyPouch, "");
        }

        public void RequestTake(int slot)
        {
            var player = Player.m_localPlayer;
            var contract = ContractAt(slot);
            // Only one take may be in flight per client; a second click waits for the answer or
            // the timeout.
            if (player == null || contract == null || _pendingSlot >= 0) return;
            var cap = Plugin.MaxCarried.Value;
            if (NoticeItem.Carried(player) >= cap) { player.Message(MessageHud.MessageType.Center, Translations.T("wanted_too_many", cap)); return; }
            if (!player.GetInventory().HaveEmptySlot()) { player.Message(MessageHud.MessageType.Center, Translations.T("wanted_bag_full")); return; }
            _pendingSlot = slot;
            _pendingSince = Time.time;
            // The id goes with the slot so the owner only hands over the exact paper the player
            // saw.
            _view.InvokeRPC(RpcTake, slot, contract.Id);
        }

        private void RPC_Take(long sender, int slot, string id) // owner: the only place the answer is decided
        {
            try
            {
                var answer = "";
                // A non-owner or an out-of-range slot still answers, with "", so the asker is
                // never left waiting.
                if (_view.IsOwner() && slot >= 0 && slot < Slots)
                {
                    var slots = Read();
                    var current = Contract.Read(slots[slot]);
                    if (current != null && current.Id == id) // the id match is what keeps a replayed RPC from taking the next paper posted into a slot
                    {
                        answer = slots[slot];
                        slots[slot] = "";
                        Write(slots);
                        Show(force: true);
                    }
                }

                _view.InvokeRPC(sender, RpcTaken, slot, answer);
            }
            catch (Exception e) { Plugin.Log.LogError("Taking a notice (owner): " + e); }
        }

        private void RPC_Taken(long sender, int slot, string answer) // colleague: whatever the owner decided
        {
            try
            {
                // An empty answer for another slot, or one arriving after the timeout reset, is
                // ignored; a paper the owner already took off the board is still handed over.
                if (slot == _pendingSlot) _pendingSlot = -1;
                else if (Contract.Read(answer) == null) return;
                var player = Player.m_localPlayer;
                if (player == null) return;
                var contract = Contract.Read(answer);
                if (contract == null) { player.Message(MessageHud.MessageType.Center, Translations.T("wanted_gone")); return; }
                NoticeItem.Give(player, contract);
                player.Message(MessageHud.MessageType.TopLeft, Translations.T("wanted_took", contract.Line()));
            }
            catch (Exception e) { Plugin.Log.LogError("Taking a notice: " + e); }
        }
    }

    // One slot's paper: the same panel, hover and reach as the board it's on. Hoverable and Interactable are
    // picked up by Player.FindHoverObject on their own, so the cursor, the prompt and the range all come with
    // the class.
    internal sealed class NoticePaper : MonoBehaviour, Hoverable, Interactable
    {
        private int _slot = -1;
        private NoticeBoard _board;

        private void Awake()
        {
            // The slot comes from the trailing number of the object name, as in notice_3; without
            // one it stays -1 and ContractAt returns null.
            int.TryParse(name.Substring(name.LastIndexOf('_') + 1), out _slot);
            _board = GetComponentInParent<NoticeBoard>(); // it's only interactable somewhere it has a board to speak for it
        }

        public string GetHoverText()
        {
            var c = _board != null ? _board.ContractAt(_slot) : null;
            if (c == null) return "";
            return Localization.instance.Localize(Contracts.Describe(c) + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Translations.T("wanted_take"));
        }

        public string GetHoverName() => Translations.T("wanted_notice_name");
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player can ask; holding the key doesn't repeat the take.
            if (hold || _board == null || user != Player.m_localPlayer) return false;
            _board.RequestTake(_slot);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    // The frame around them: tells why a board is empty, so a wall with no wanted notices on it doesn't look
    // broken.
    internal sealed class BoardFace : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverText()
        {
            var board = GetComponentInParent<NoticeBoard>();
            // The empty hint shows only when no slot holds a readable contract.
            var why = board != null && board.Count() == 0 ? Translations.T("wanted_board_empty") : Translations.T("wanted_board_hint");
            return Localization.instance.Localize(Board.PieceName) + "\n<size=80%><color=#bdb7a9>" + why + "</color></size>";
        }

        public string GetHoverName() => Localization.instance.Localize(Board.PieceName);
        public float GetHoverOffset() => 0f;
        public bool Interact(Humanoid user, bool hold, bool alt) => false;
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
