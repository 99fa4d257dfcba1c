using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using Random = System.Random;

namespace Wanted
{
    internal static class Contracts
    {
        public const int Tiers = 8;
        /// <summary>Share of a contract's worth paid in coin.</summary>
        public const float CoinShare = 0.4f;
        public const float BonusShare = 0.5f;

        /// <summary>How much more a hunt or a trophy pays than other work.</summary>
        public static float Premium(Kind kind)
        {
            switch (kind)
            {
                case Kind.Kill: case Kind.Trophy: return 2f;
                default: return 1.5f;
            }
        }

        /// <summary>The beast a trophy is asked for: the first hunt whose creature drops that trophy, and how often it drops it, or null if no hunted beast drops it.</summary>
        public static Entry TrophySource(string trophy, IEnumerable<Entry> all, out float chance)
        {
            chance = 0f;
            var scene = ZNetScene.instance;
            if (scene == null) return null;
            foreach (var kill in all.Where(e => e.Kind == Kind.Kill))
            {
                var drop = scene.GetPrefab(kill.Prefab)?.GetComponent<CharacterDrop>();
                if (drop == null) continue;
                foreach (var d in drop.m_drops)
                    if (d?.m_prefab != null && d.m_prefab.name == trophy && d.m_chance > 0f)
                    {
                        chance = Mathf.Min(1f, d.m_chance);
                        return kill;
                    }
            }
            return null;
        }

        /// <summary>How far along the world is, judged by which bosses have been defeated in order.</summary>
        private static readonly string[] BossKeys =
            { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };

        public static int WorldTier()
        {
            var zs = ZoneSystem.instance;
            if (zs == null) return 0; // no world loaded
            int t = 0;
            while (t < BossKeys.Length && zs.GetGlobalKey(BossKeys[t])) t++;
            return t;
        }

        public static Contract Make(Random rnd) => Make(rnd, -1);

        public static Contract Make(Random rnd, int forTier)
        {
            int world = WorldTier();
            // Without a set tier, the newest land the world has reached is picked most often, older ones less.
            int tier = forTier >= 0 ? forTier : PickLand(rnd, world);
            var all = ContractData.AllEntries().ToList();
            // The tier falls back to the nearest lower tier the lists have, so a land without
            // entries still gets contracts.
            int list = ListTier(tier, all.Select(e => e.Tier));
            // The kind of work comes first, then the entry: kinds with no known entries at that tier are left out.
            var pools = new List<List<Entry>>();
            // Kill is listed twice, so when every kind has entries, hunts make up 2 of the 5
            // pools.
            foreach (var k in new[] { Kind.Kill, Kind.Kill, Kind.Gather, Kind.Trophy, Kind.Provisions }) // hunts come up twice as often
            {
                var here = all.Where(e => e.Kind == k && e.Tier == list && Known(e.Prefab)).ToList();
                if (here.Count > 0) pools.Add(here);
            }
            // There is no contract when no listed prefab exists in the running game at that tier.
            if (pools.Count == 0) return null;
            var pool = pools[rnd.Next(pools.Count)];
            var entry = pool[rnd.Next(pool.Count)];

            int count = entry.Count;
            float value = entry.Value;
            // A trophy is worth the hunt of the beast that drops it, spread over how often it drops; gathering is priced by its sources.
            float chance = 0f;
            Entry source = null;
            if (entry.Kind == Kind.Trophy) source = TrophySource(entry.Prefab, all, out chance);
            if (source != null)
            {
                // The trophy count is the beasts a usual hunt asks for times the drop chance, at
                // least 1. For example, 8 beasts at 0.25 asks for 2 trophies.
                count = Math.Max(1, Mathf.RoundToInt(source.Count * chance));
                // A trophy is worth the hunt spread over its drop chance, so a rarer drop pays
                // more each. For example, a hunt worth 10 with a 0.25 chance makes each trophy
                // worth 40. The 0.01 floor caps this at 100 times the hunt's value.
                value = source.Value / Mathf.Max(0.01f, chance);
            }
            else if (entry.Kind == Kind.Gather) Gathering.Price(entry, all, out count, out value);
            int asked = Amount(rnd, count);
            var contract = new Contract { Kind = entry.Kind, Target = entry.Prefab, Count = asked, Tier = tier,
                Reward = MakeReward(rnd, tier, asked * value * Premium(entry.Kind)) };
            // Two draws of Next give 16 hex characters. Next is never negative, so the top bit of
            // each half is always 0.
            contract.Id = $"{(uint)rnd.Next():x8}{(uint)rnd.Next():x8}";
            contract.Pin = PickPin(rnd);
            return contract;
        }

        /// <summary>The land a contract comes from: starting at the newest, each land is taken with the configured share,
        /// otherwise the next older one is tried, down to the first.</summary>
        private static int PickLand(Random rnd, int newest)
        {
            // The setting is clamped to 1 to 100, so the walk down always has some chance of
            // stopping at each land.
            double share = Mathf.Clamp(Plugin.NewestLandShare.Value, 1f, 100f) / 100d;
            // Each land from the newest down is taken with the share, and land 0 takes whatever is
            // left. At a share of 60, the newest comes up 60% of the time, the one below it 24%,
            // and so on. At 100 the newest is always taken.
            for (int t = newest; t > 0; t--) if (rnd.NextDouble() < share) return t;
            return 0;
        }

        /// <summary>How many a contract asks for: usual times 0.6 to 1.5.</summary>
        private static int Amount(Random rnd, int usual)
        {
            // high is at least low + 1, so even a usual count of 0 or 1 gives a range of 1 to 2.
            // With usual 10, low is 6 and high is 15.
            int low = Math.Max(1, (int)Math.Floor(usual * 0.6)), high = Math.Max(low + 1, (int)Math.Ceiling(usual * 1.5));
            // Next's upper bound is exclusive, so high + 1 makes high itself possible.
            return rnd.Next(low, high + 1);
        }

        /// <summary>The highest tier at or below the given one that the list has entries for, or 0.</summary>
        private static int ListTier(int tier, IEnumerable<int> have)
        {
            var owned = new HashSet<int>(have);
            while (tier > 0 && !owned.Contains(tier)) tier--;
            return tier;
        }

        /// <summary>What a contract's pinned to the board with.</summary>
        private static Pin PickPin(Random rnd)
        {
            double pick = rnd.NextDouble() * 100;
            // The chances are cumulative percentages. If arrow and knife add up to 100 or more, a
            // nail is never picked.
            if (pick < Plugin.ArrowChance.Value) return Pin.Arrow;
            if (pick < Plugin.ArrowChance.Value + Plugin.KnifeChance.Value) return Pin.Knife;
            return Pin.Nail;
        }

        /// <summary>The reward: a coin amount, up to one payment item, up to one bonus item, and sometimes an upgrade idol.</summary>
        private static string MakeReward(Random rnd, int tier, float worth)
        {
            // The reward percent scales the whole worth before it is split, so coin, pay item and
            // bonus all move together.
            worth *= Plugin.RewardPercent.Value / 100f;
            var parts = new List<string>();
            // Coin is at least 1 even when the worth rounds to nothing. For example, a worth of
            // 100 gives 40 coins.
            int coin = Math.Max(1, (int)Math.Round(worth * CoinShare));
            parts.Add("Coins:" + coin.ToString(CultureInfo.InvariantCulture));
            var pay = ContractData.AllPay().ToList();
            int payTier = ListTier(tier, pay.Select(p => p.Tier));
            var payPool = pay.Where(p => p.Tier == payTier && Known(p.Prefab)).ToList();
            if (payPool.Count > 0)
            {
                var item = payPool[rnd.Next(payPool.Count)];
                // The pay item is sized at 0.6 of the worth, on top of the coin share. A worth of
                // 100 with an item valued 5 gives 12. The 0.1 floor keeps a zero value from
                // dividing by zero.
                int n = Math.Max(1, (int)Math.Round(worth * 0.6f / Math.Max(0.1f, item.Value)));
                parts.Add(item.Prefab + ":" + n.ToString(CultureInfo.InvariantCulture));
            }
            var bonus = Bonus(rnd, tier, worth * BonusShare);
            if (bonus != null) parts.Add(bonus);
            if (rnd.NextDouble() * 100 < Plugin.IdolChance.Value)
            {
                // The idol's level is any up to the higher of the contract's and the world's tier, at most 7.
                int idol = rnd.Next(0, Math.Max(tier, WorldTier()) + 1);
                var idolName = $"Upgrader{Math.Min(idol, 7)}{(rnd.Next(2) == 0 ? "Weapon" : "Armor")}";
                // An idol whose prefab the game lacks is dropped silently rather than offered.
                if (Known(idolName)) parts.Add(idolName + ":1");
            }
            return string.Join(",", parts);
        }

        /// <summary>One bonus item: rare, valuable or useful, each by its configured chance, or none.</summary>
        private static string Bonus(Random rnd, int tier, float worth)
        {
            double draw = rnd.NextDouble() * 100;
            float rare = Plugin.RareChance.Value, valuable = Plugin.ValuableChance.Value, useful = Plugin.UsefulChance.Value;
            // Rare, valuable and useful are cumulative bands of one draw from 0 to 100. Whatever
            // is left past their sum gives no bonus.
            if (draw < rare)
                return Pick(rnd, Nearest(ContractData.Bonus.Where(b => b.Group == "Rare" && !ContractData.Removed.Contains(b.Prefab))
                    .Select(b => (b.Tier, b.Prefab, b.Value)), tier), worth, 3);
            if (draw < rare + valuable)
            {
                // Any discovered valuable whose tier fits and that costs no more than the bonus is worth; failing that, the cheapest.
                var vs = Discovery.Valuables.Where(v => Known(v.Prefab) && (v.Tier >= 0 ? v.Tier <= tier : v.Value <= 25f * (tier + 1))).OrderBy(v => v.Value).ToList();
                var fit = vs.Where(v => v.Value <= worth).ToList();
                // If none fits the worth, the cheapest is given, so a valuable draw still yields
                // an item whenever any qualify.
                var chosen = fit.Count > 0 ? fit[rnd.Next(fit.Count)] : vs.FirstOrDefault();
                return chosen != null ? Amount(chosen.Prefab, chosen.Value, worth, 10) : null;
            }
            if (draw < rare + valuable + useful)
            {
                var brews = ContractData.AllEntries().Where(e => e.Kind == Kind.Provisions && IsBrew(e.Prefab))
                        .Select(e => (e.Tier, e.Prefab, e.Value));
                var ammo = Discovery.Ammo.Select(a => (a.Tier, a.Prefab, a.Value));
                var refined = ContractData.Bonus.Where(b => b.Group == "Refined" && !ContractData.Removed.Contains(b.Prefab))
                        .Select(b => (b.Tier, b.Prefab, b.Value));
                // Only groups that have items at or below the tier are candidates, so an empty
                // group never swallows the draw.
                var from = new[] { Nearest(brews, tier), Nearest(ammo, tier), Nearest(refined, tier) }.Where(g => g.Count > 0).ToList();
                return from.Count == 0 ? null : Pick(rnd, from[rnd.Next(from.Count)], worth, 100); // a batch of the cheap stuff, not one item
            }
            return null;
        }

        /// <summary>From the given tier down, the first tier there are items for.</summary>
        private static List<(int Tier, string Prefab, float Value)> Nearest(IEnumerable<(int Tier, string Prefab, float Value)> all, int tier)
        {
            var known = all.Where(a => Known(a.Prefab)).ToList();
            // The walk goes down to tier 0. If nothing is known at any tier, an empty list comes
            // back and Pick returns null.
            for (int t = tier; t >= 0; t--)
            {
                var here = known.Where(a => a.Tier == t).ToList();
                if (here.Count > 0) return here;
            }
            return new List<(int Tier, string Prefab, float Value)>();
        }

        private static string Pick(Random rnd, List<(int Tier, string Prefab, float Value)> from, float worth, int most)
        {
            if (from.Count == 0) return null;
            var pick = from[rnd.Next(from.Count)];
            return Amount(pick.Prefab, pick.Value, worth, most);
        }

        /// <summary>How many of an item a contract's worth buys at what it's worth, at most a stack.</summary>
        private static string Amount(string prefab, float value, float worth, int most)
        {
            // An item with no prefab or ItemDrop is treated as stacking to 1.
            int stack = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_maxStackSize ?? 1;
            // The count is worth over value, clamped between 1 and the smaller of most and the
            // stack size. For example, a worth of 30 at value 4 gives 8.
            int n = Mathf.Clamp(Mathf.RoundToInt(worth / Mathf.Max(0.1f, value)), 1, Math.Max(1, Math.Min(most, stack)));
            return prefab + ":" + n.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Drinkable provisions: the ones that give no food, health, stamina or eitr.</summary>
        private static bool IsBrew(string prefab)
        {
            var s = ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // An item missing from the game is never a brew.
            return s != null && s.m_food <= 0 && s.m_foodStamina <= 0 && s.m_foodEitr <= 0;
        }

        /// <summary>Whether an item or a beast exists in the running game.</summary>
        public static bool Known(string prefab) => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) != null;

        /// <summary>Prefab names in the contract lists that the running game doesn't have.</summary>
        public static List<string> Unknown() =>
            ContractData.Entries.Select(e => e.Prefab).Concat(ContractData.Pay.Select(p => p.Prefab))
                .Concat(ContractData.Bonus.Select(b => b.Prefab)).Distinct().Where(p => !Known(p)).ToList();

        /// <summary>What a prefab's called in the game: enemies and creatures are characters, items are items, both from their prefab.</summary>
        public static string DisplayName(string prefab)
        {
            var obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            string token = null;
            if (obj != null)
            {
                var c = obj.GetComponent<Character>();
                var d = obj.GetComponent<ItemDrop>();
                token = c != null ? c.m_name : (d != null ? d.m_itemData.m_shared.m_name : null);
            }
            if (string.IsNullOrEmpty(token)) return prefab;
            // The raw token is shown when localization isn't up yet. The prefab name is shown when
            // there is no token at all.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        public static string Describe(Contract c)
        {
            var sb = new StringBuilder();
            // The kind's ink is lightened 35% toward white before use as the heading color.
            sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(Color.Lerp(Paper.Ink(c.Kind), Color.white, 0.35f)))
              .Append(">").Append(c.KindName()).Append("</color>\n");
            sb.Append(c.Line()).Append('\n');
            sb.Append(Melvorio.Shared.Translations.T("wanted_reward", c.RewardText()));
            return sb.ToString();
        }
    }

    /// <summary>Building and recipe costs and crafting stations, written as text, checked and applied.</summary>
    internal static class Costs
    {
        /// <summary>What the mistake messages and the settings box say a cost string looks like.</summary>
        public const string Help = "Item prefab names and amounts, separated by commas, like FineWood:12, BronzeNails:30 (Claude Tools' `prefabs <text>` shows exact names). A cost with a mistake in it keeps the last good one.";
        public const string StationHelp = "The crafting station's prefab name (piece_workbench, forge, piece_stonecutter, piece_artisanstation, blackforge, piece_magetable), or none.";

        /// <summary>A cost string as Valheim's own: one Requirement per item, with the amounts per upgrade level and whether the
        /// item comes back when you destroy the building too. Any line that names an item the game doesn't have or an amount that
        /// doesn't add up is reported instead of applied; a cost with nothing in it worth applying returns null, and the building
        /// keeps what it had rather than becoming free.</summary>
        public static Piece.Requirement[] Parse(string text, List<string> problems, bool forRecipe)
        {
            problems = problems ?? new List<string>();
            // Only problems added from here on decide the result, so a caller may pass a list that
            // already holds entries.
            int asked = problems.Count;
            var requirements = new List<Piece.Requirement>();
            foreach (var line in (text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var bit = line.Trim();
                if (bit.Length == 0) continue;
                var parts = bit.Split(':').Select(p => p.Trim()).ToArray();
                if (parts.Length < 2 || parts.Length > 3 || !Whole(parts[1], out int amount) || amount < 1)
                { problems.Add("\"" + bit + "\" isn't Name:amount"); continue; }
                int perLevel = 0; bool recover = true;
                if (parts.Length == 3)
                {
                    // The third part means the per-level amount for recipes and whether the item
                    // is recovered for buildings.
                    bool ok = forRecipe ? Whole(parts[2], out perLevel) && perLevel >= 0 : bool.TryParse(parts[2], out recover);
                    if (!ok) { problems.Add(forRecipe ? "\"" + bit + "\": the upgrade amount isn't a number" : "\"" + bit + "\": the last part isn't true or false"); continue; }
                }
                var item = FindItem(parts[0]);
                if (item == null) { problems.Add("no item called \"" + parts[0] + "\""); continue; }
                // The same item twice is refused rather than merged.
                if (requirements.Any(r => r.m_resItem == item)) { problems.Add(parts[0] + " is listed twice"); continue; }
                requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel, m_recover = recover });
            }
            // An empty cost is reported as a problem, so the caller keeps the old cost instead of
            // making the thing free.
            if (requirements.Count == 0 && problems.Count == asked) problems.Add("it's empty (nothing would be free: write at least one item)");
            // Any single problem rejects the whole string. The good lines are not applied on their
            // own.
            return problems.Count == asked ? requirements.ToArray() : null;
        }

        private static bool Whole(string text, out int value) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// <summary>The same, written back out, for what the settings box says a cost now is.</summary>
        public static string Write(IEnumerable<Piece.Requirement> cost, bool forRecipe) =>
            string.Join(", ", (cost ?? Enumerable.Empty<Piece.Requirement>()).Where(r => r?.m_resItem != null)
                .Select(r => r.m_resItem.name + ":" + r.m_amount + (forRecipe ? (r.m_amountPerLevel > 0 ? ":" + r.m_amountPerLevel : "") : (r.m_recover ? "" : ":false"))).ToArray());

        /// <summary>An item's prefab by its prefab name.</summary>
        public static ItemDrop FindItem(string name)
        {
            var obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            // Items missing from the scene's prefabs are looked up in the ObjectDB as well.
            if (obj == null && ObjectDB.instance != null) obj = ObjectDB.instance.GetItemPrefab(name);
            return obj != null ? obj.GetComponent<ItemDrop>() : null;
        }

        /// <summary>The station a building needs, by its prefab name ("none" for a build you do on your own), or null when the name
        /// doesn't point at anything, so a mistake keeps the station the building had rather than losing it.</summary>
        public static CraftingStation FindStation(string name, out bool found)
        {
            name = (name ?? "").Trim();
            // found stays true for empty or "none". A null station then means "no station", not a
            // failed lookup.
            found = true;
            if (name.Length == 0 || name.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
            var obj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            var s = obj != null ? obj.GetComponent<CraftingStation>() : null;
            found = s != null;
            return s;
        }

        public static bool Apply(Piece piece, string text, ManualLogSource log)
        {
            if (piece == null) return false;
            var problems = new List<string>();
            var cost = Parse(text, problems, false);
            Report(log, piece.name, problems);
            if (cost == null) return false;
            // The parsed array replaces the old one only after parsing succeeded.
            piece.m_resources = cost;
            return true;
        }

        public static bool Apply(Recipe recipe, string text, ManualLogSource log)
        {
            if (recipe == null) return false;
            var problems = new List<string>();
            var cost = Parse(text, problems, true);
            Report(log, recipe.name, problems);
            if (cost == null) return false;
            recipe.m_resources = cost;
            return true;
        }

        public static bool ApplyStation(Piece piece, string text, ManualLogSource log)
        {
            if (piece == null) return false;
            // A building has no station level, so anything after a colon is ignored.
            var name = (text ?? "").Split(':')[0];
            var s = FindStation(name, out bool found);
            if (!found) { log?.LogWarning(piece.name + ": no crafting station called \"" + text + "\", it keeps its station"); return false; }
            piece.m_craftingStation = s;
            return true;
        }

        public static bool ApplyStation(Recipe recipe, string text, ManualLogSource log)
        {
            if (recipe == null) return false;
            var bits = (text ?? "").Split(':');
            var s = FindStation(bits[0], out bool found);
            // Without a level part, the recipe needs station level 1.
            int level = 1;
            // A bad or below-1 level rejects the station change as well, so station and level
            // change together or not at all.
            if (!found || bits.Length > 1 && (!Whole(bits[1].Trim(), out level) || level < 1))
            { log?.LogWarning(recipe.name + ": \"" + text + "\" isn't a crafting station (and level), it keeps its station"); return false; }
            recipe.m_craftingStation = s;
            recipe.m_minStationLevel = level;
            return true;
        }

        private static void Report(ManualLogSource log, string what, List<string> problems)
        {
            if (problems.Count > 0) log?.LogWarning(what + "'s cost setting has a mistake, so it keeps its last cost: " + string.Join("; ", problems));
        }
    }
}
