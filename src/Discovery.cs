using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Wanted;

/// <summary>What notices could also ask for, beyond the curated lists. It is found in the live game once a world
/// has loaded: its spawn lists, vegetation, smelters and recipes, so what other mods add is found as well.</summary>
internal static class Discovery
{
    /// <summary>What the spawn system knows about, if anything.</summary>
    static readonly FieldInfo LiveSpawners = AccessTools.Field(typeof(SpawnSystem), "m_instances");

    /// <summary>Creatures, trophies, gatherables and provisions the curated lists don't name, with tier and worth.</summary>
    public static List<Entry> Found = new();

    /// <summary>Rewards the world can pay, and how hard each is to come by, from the structures that make them.</summary>
    public static List<PayEntry> FoundPay = new();

    /// <summary>Arrows and bolts, with the tier and worth of what makes them.</summary>
    public static List<PayEntry> Ammo = new();

    /// <summary>Valuables: things with a trader's value, and the tier they are found at.</summary>
    public static List<PayEntry> Valuables = new();

    /// <summary>The lowest tier each creature spawns at in the world.</summary>
    public static Dictionary<string, int> CreatureTiers = new();

    /// <summary>Creatures the game knows that no kill notice covers, and why each was left out.</summary>
    public static List<string> Skipped()
    {
        var skipped = new List<string>();
        var scene = ZNetScene.instance;
        if (scene == null) return skipped;

        // A creature that shares its name with one a kill notice names is covered by it.
        var tagged = new HashSet<string>(ContractData.AllEntries().Where(e => e.Kind == Kind.Kill)
            .Select(e => scene.GetPrefab(e.Prefab)?.GetComponent<Character>()?.m_name).Where(n => n != null));
        foreach (var prefab in scene.m_prefabs)
        {
            var character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null || character is Player || tagged.Contains(character.m_name)) continue;
            var why = character.m_boss ? "a boss"
                : prefab.GetComponent<BaseAI>() == null ? "no AI"
                : character.m_faction is Character.Faction.Players or Character.Faction.Dverger or Character.Faction.PlayerSpawned
                    or Character.Faction.TrainingDummy or Character.Faction.Boss ? $"faction {character.m_faction}"
                : !CreatureTiers.ContainsKey(prefab.name) ? "not in the world's spawn lists (spawned by a location, an event or its own mod)"
                : "?";
            skipped.Add($"{prefab.name} ({Contracts.DisplayName(prefab.name)}): {why}");
        }
        return skipped;
    }

    static ZNetScene _doneFor;

    /// <summary>Look the loaded world over once per scene, when the scene, the item database and the zone
    /// system are all there.</summary>
    public static void Ensure()
    {
        var scene = ZNetScene.instance;
        // The look runs only once per ZNetScene instance. A new scene after a reload compares
        // unequal and runs again.
        if (scene == null || ObjectDB.instance == null || ZoneSystem.instance == null || scene == _doneFor) return;
        // This is set before Run, so a world whose look threw an exception is not retried until
        // Forget.
        _doneFor = scene;
        try { Run(scene, ObjectDB.instance); }
        catch (Exception e) { Plugin.Log.LogWarning($"Finding other mods' creatures and items: {e}"); }
    }

    /// <summary>Let go of what was found, so the next world looks again.</summary>
    public static void Forget()
    {
        _doneFor = null;
        Found = new List<Entry>();
        FoundPay = new List<PayEntry>();
        Ammo = new List<PayEntry>();
        Valuables = new List<PayEntry>();
        // CreatureTiers is left as it was. It is replaced only when the next Run gets that far.
        Gathering.Forget();
    }

    /// <summary>The lowest tier among the biomes, Meadows being none, or -1 when there is none.</summary>
    static int TierOf(Heightmap.Biome biomes)
    {
        var best = int.MaxValue;
        void Is(Heightmap.Biome b, int tier)
        {
            if ((biomes & b) != 0) best = Math.Min(best, tier);
        }
        Is(Heightmap.Biome.Meadows, 0);
        Is(Heightmap.Biome.BlackForest, 1);
        Is(Heightmap.Biome.Swamp, 2);
        Is(Heightmap.Biome.Mountain, 3);
        Is(Heightmap.Biome.Ocean, 3);
        Is(Heightmap.Biome.Plains, 4);
        Is(Heightmap.Biome.Mistlands, 5);
        Is(Heightmap.Biome.AshLands, 6);
        Is(Heightmap.Biome.DeepNorth, 7);
        // A placement with no biome flag among these gives -1, and Lower then ignores it.
        return best == int.MaxValue ? -1 : best;
    }

    /// <summary>How many biomes a placement is in; all of them when every flag is set.</summary>
    static int Lands(Heightmap.Biome biomes)
    {
        var n = 0;
        // Each pass clears the lowest set bit, so the loop runs once per biome flag.
        for (int b = (int)biomes; b != 0; b &= b - 1) n++;
        // A negative value means the sign bit is set, which happens when every flag is set.
        // Clearing bits from a negative int would count at most 32, and 32 stands for everywhere.
        return biomes < 0 ? 32 : n;
    }

    /// <summary>The tier a spawn that waits on a boss's key belongs to.</summary>
    static int KeyTier(string key) => key switch
    {
        "defeated_eikthyr" => 1,
        "defeated_gdking" => 2,
        "defeated_bonemass" => 3,
        "defeated_dragon" => 4,
        "defeated_goblinking" => 5,
        "defeated_queen" => 6,
        "defeated_fader" => 7,
        _ => 0,
    };

    /// <summary>Keep the lowest tier anything gives a prefab.</summary>
    static void Lower(Dictionary<string, int> tiers, string prefab, int tier)
    {
        if (string.IsNullOrEmpty(prefab) || tier < 0) return;
        // Repeated sightings only ever lower a prefab's tier, never raise it.
        tiers[prefab] = tiers.TryGetValue(prefab, out var had) ? Math.Min(had, tier) : tier;
    }

    /// <summary>The middle value there is, or fallback when there is none.</summary>
    static float Median(IEnumerable<float> values, float fallback)
    {
        var a = values.OrderBy(x => x).ToList();
        // For an even count this takes the upper of the two middle values, not their average. For
        // example, [1, 2, 3, 4] gives 3.
        return a.Count > 0 ? a[a.Count / 2] : fallback;
    }

    static void Run(ZNetScene scene, ObjectDB db)
    {
        // What the curated lists name already has its notice or reward.
        var curated = ContractData.Entries;
        var pays = ContractData.Pay;
        var known = new HashSet<string>(curated.Select(e => e.Prefab).Concat(pays.Select(p => p.Prefab))
            .Concat(ContractData.Removed).Concat(ContractData.Bonus.Select(b => b.Prefab)));

        // What upgrades something is not asked for either.
        foreach (var r in db.m_recipes)
            foreach (var x in r?.m_resources ?? new Piece.Requirement[0])
                if (x != null && x.m_upgraderResource && x.m_resItem != null) known.Add(x.m_resItem.name);

        var found = new List<Entry>();
        var foundPay = new List<PayEntry>();
        var priced = new Dictionary<string, (int tier, float value)>();
        // Kill entries are left out here, so a creature prefab gets no item worth from its kill
        // notice.
        foreach (var e in curated.Where(e => e.Kind != Kind.Kill))
            if (!priced.ContainsKey(e.Prefab)) priced[e.Prefab] = (e.Tier, e.Value);
        foreach (var p in pays)
            if (!priced.ContainsKey(p.Prefab)) priced[p.Prefab] = (p.Tier, p.Value);

        // A creature's tier is the lowest it spawns at, in the world's spawn lists and those of every spawn
        // system running, held back by the boss it waits for.
        var creatureTier = new Dictionary<string, int>();
        var sources = new List<SpawnSystemList>();
        var zoneCtrl = scene.GetPrefab("_ZoneCtrl");
        if (zoneCtrl?.GetComponent<SpawnSystem>() is { m_spawnLists: { } mine })
            sources.AddRange(mine);
        foreach (var system in (LiveSpawners?.GetValue(null) as List<SpawnSystem>) ?? new List<SpawnSystem>())
            if (system != null && system.m_spawnLists != null) sources.AddRange(system.m_spawnLists);
        foreach (var list in sources.Where(l => l != null).Distinct())
            foreach (var s in list.m_spawners ?? new List<SpawnSystem.SpawnData>())
            {
                // Spawns tied to a persistent event are left out, since they appear only while
                // that event runs.
                if (s == null || !s.m_enabled || s.m_prefab == null || !string.IsNullOrEmpty(s.m_requiredPersistentEvent)) continue;
                var wide = Lands(s.m_biome);
                // The check is more than 5 rather than more than 1, so a spawn listed for a few
                // biomes still counts at the lowest of them.
                if (wide > 5) continue; // spread over most of the world, it says nothing of a tier
                // A spawn that waits on a boss key is never shallower than that boss's tier, even
                // when its biome is a lower one; one in no listed biome keeps its -1.
                var at = TierOf(s.m_biome);
                Lower(creatureTier, s.m_prefab.name, at < 0 ? at : Math.Max(at, KeyTier(s.m_requiredGlobalKey)));
            }
        // What the curated list says of a creature counts too.
        foreach (var e in curated.Where(e => e.Kind == Kind.Kill)) Lower(creatureTier, e.Prefab, e.Tier);
        CreatureTiers = creatureTier;

        // What a point of health is worth at each tier, from the curated kill notices; a tier without any takes the one below.
        var perHealth = new Dictionary<int, float>();
        // This runs in ascending order so that perHealth[t - 1] already exists when tier t has no
        // curated kill notice to take a median from. Tier 0 falls back to 0.08.
        for (int t = 0; t < Contracts.Tiers; t++)
            perHealth[t] = Median(curated.Where(e => e.Kind == Kind.Kill && e.Tier == t)
                .Select(e => (e, character: scene.GetPrefab(e.Prefab)?.GetComponent<Character>()))
                .Where(x => x.character != null && x.character.m_health > 0f)
                .Select(x => x.e.Value / x.character.m_health), t > 0 ? perHealth[t - 1] : 0.08f);

        // Creatures, their trophies, and the tier of what they drop.
        var itemTier = new Dictionary<string, int>();
        var named = new HashSet<string>(curated.Where(e => e.Kind == Kind.Kill)
            .Select(e => scene.GetPrefab(e.Prefab)?.GetComponent<Character>()?.m_name).Where(n => n != null));
        foreach (var kv in creatureTier)
        {
            var prefab = scene.GetPrefab(kv.Key);
            var character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (!Huntable(character)) continue;
            // Tiers above 7 are capped to the last rate. A creature is worth at least 1 whatever
            // its health. For example, 200 health at 0.1 per point gives 20.
            var value = Mathf.Max(1f, character.m_health * perHealth[Math.Min(kv.Value, 7)]);
            // named.Add fails for a second prefab whose display name is already taken, so variants
            // sharing a name give only one kill notice. Their trophies are still looked at.
            if (!known.Contains(kv.Key) && named.Add(character.m_name))
                found.Add(new Entry(Kind.Kill, kv.Value, kv.Key, CountFor(curated, Kind.Kill, kv.Value, value), Round(value)));
            // Its trophy, unless curated or already found; the chancier a trophy is, the more it pays.
            foreach (var d in prefab.GetComponent<CharacterDrop>()?.m_drops ?? new List<CharacterDrop.Drop>())
            {
                var item = d?.m_prefab != null ? d.m_prefab.GetComponent<ItemDrop>() : null;
                if (item == null) continue;
                if (item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                {
                    // Checking found too keeps a trophy dropped by several creatures to one entry,
                    // at the first creature's tier.
                    if (known.Contains(d.m_prefab.name) || found.Any(f => f.Prefab == d.m_prefab.name)) continue;
                    // The inverse chance is held between 2 and 6 and then halved, so a trophy pays
                    // between 1 and 3 times the creature's worth. A chance of 0.1 gives 10, which
                    // is clamped to 6, so the trophy pays 3 times. Chances below 0.05 are treated
                    // as 0.05, so a zero chance cannot divide by zero.
                    var pay = Round(value * Mathf.Clamp(1f / Mathf.Max(0.05f, d.m_chance), 2f, 6f) * 0.5f);
                    found.Add(new Entry(Kind.Trophy, kv.Value, d.m_prefab.name, CountFor(curated, Kind.Trophy, kv.Value, pay), pay));
                }
                else if (d.m_chance >= 0.25f) Lower(itemTier, d.m_prefab.name, kv.Value); // a likely drop is as deep as its creature
            }
        }

        // What grows or lies around is as deep as the biome it is placed in.
        foreach (var veg in ZoneSystem.instance.m_vegetation ?? new List<ZoneSystem.ZoneVegetation>())
        {
            if (veg == null || !veg.m_enable || veg.m_prefab == null || Lands(veg.m_biome) > 5) continue;
            var vegTier = TierOf(veg.m_biome);
            foreach (var drop in DropsOf(veg.m_prefab)) Lower(itemTier, drop.name, vegTier);
        }

        // What smelters turn into what, first way found for each output.
        var smelted = new Dictionary<string, string>();
        foreach (var prefab in scene.m_prefabs)
        {
            var smelter = prefab != null ? prefab.GetComponent<Smelter>() : null;
            // A smelter without fuel is skipped, so structures like that never give a smelting
            // route.
            if (smelter == null || smelter.m_fuelItem == null) continue;
            foreach (var c in smelter.m_conversion ?? new List<Smelter.ItemConversion>())
                if (c?.m_from != null && c.m_to != null && !smelted.ContainsKey(c.m_to.name))
                    smelted[c.m_to.name] = c.m_from.name;
        }

        // An ore and what it smelts into share their worth; when neither is known, the ore's tier decides,
        // at what the curated rewards of that tier pay.
        foreach (var kv in smelted)
        {
            var hasOut = priced.TryGetValue(kv.Key, out var outWorth);
            var hasIn = priced.TryGetValue(kv.Value, out var inWorth);
            // Only one side of a smelt being known copies its tier and worth across. When both are
            // known, each keeps its own.
            if (hasOut && !hasIn) priced[kv.Value] = outWorth;
            else if (hasIn && !hasOut) priced[kv.Key] = inWorth;
            else if (!hasOut && itemTier.TryGetValue(kv.Value, out var t))
            {
                // When no curated reward exists at this tier, the median over all rewards is used,
                // and 10 when there are none at all.
                var value = Median(pays.Where(p => p.Tier == t).Select(p => p.Value), Median(pays.Select(p => p.Value), 10f));
                priced[kv.Key] = priced[kv.Value] = (t, value);
            }
        }

        // Gathering is worth what curated gathering at the nearest tier is worth.
        float GatherValue(int level) => Median(curated
            .Where(e => e.Kind == Kind.Gather && e.Tier == NearestTier(curated, Kind.Gather, level)).Select(e => e.Value), 2f);
        // This first pass gives a worth only to gatherables that have none yet. The next pass adds
        // an entry for every unknown item that has a worth, whether it came from here or from a
        // smelter.
        foreach (var kv in itemTier)
        {
            var prefab = scene.GetPrefab(kv.Key);
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (!priced.ContainsKey(kv.Key) && Gatherable(item)) priced[kv.Key] = (kv.Value, GatherValue(kv.Value));
        }
        foreach (var kv in itemTier)
        {
            if (known.Contains(kv.Key) || !priced.TryGetValue(kv.Key, out var worth)) continue;
            if (Gatherable(scene.GetPrefab(kv.Key)?.GetComponent<ItemDrop>()))
                found.Add(new Entry(Kind.Gather, worth.tier, kv.Key, CountFor(curated, Kind.Gather, worth.tier, worth.value), Round(worth.value)));
        }

        // What smelters make can be paid out.
        foreach (var kv in smelted)
        {
            if (known.Contains(kv.Key) || !priced.TryGetValue(kv.Key, out var worth)) continue;
            if (scene.GetPrefab(kv.Key)?.GetComponent<ItemDrop>() != null)
                foundPay.Add(new PayEntry(worth.tier, kv.Key, Round(worth.value)));
        }

        // Food someone makes can be asked for.
        var maker = new Maker(scene, db, priced);
        foreach (var prefab in db.m_items)
        {
            var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || known.Contains(prefab.name) || !Edible(item) || !maker.IsMade(prefab.name)) continue;
            var cooked = maker.Of(prefab.name);
            if (cooked != null) found.Add(new Entry(Kind.Provisions, cooked.Value.tier, prefab.name,
                CountFor(curated, Kind.Provisions, cooked.Value.tier, cooked.Value.value), Round(cooked.Value.value)));
        }

        var ammo = new List<PayEntry>();
        var valuables = new List<PayEntry>();

        // Stackable ammunition at what makes it, and valuables at the tier they are curated or found at.
        foreach (var item in db.m_items)
        {
            var it = item != null ? item.GetComponent<ItemDrop>() : null;
            // A max stack of 1 or less rules out tools, weapons and armour. Both ammunition and
            // valuables have to stack.
            if (it == null || ContractData.Removed.Contains(item.name) || it.m_itemData.m_shared.m_maxStackSize <= 1) continue;
            var kind = it.m_itemData.m_shared.m_itemType;
            if (kind == ItemDrop.ItemData.ItemType.Ammo)
            {
                var cost = maker.Of(item.name);
                // Each arrow or bolt is worth at least 0.2, however cheap its ingredients are.
                if (cost != null) ammo.Add(new PayEntry(cost.Value.tier, item.name, Mathf.Max(0.2f, cost.Value.value)));
            }
            else if (it.m_itemData.m_shared.m_value > 0 && item.name != "Coins" && kind != ItemDrop.ItemData.ItemType.Trophy)
                valuables.Add(new PayEntry(ContractData.ValuableTiers.TryGetValue(item.name, out var tk) ? tk
                    : itemTier.TryGetValue(item.name, out var tc) ? tc : -1, item.name, it.m_itemData.m_shared.m_value));
        }

        // The results are published only at the end, so a failed Run leaves the previous lists in
        // place.
        Found = found;
        FoundPay = foundPay;
        Ammo = ammo;
        Valuables = valuables;
        Plugin.Log.LogInfo($"Found {found.Count} more things notices can ask for ({found.Count(e => e.Kind == Kind.Kill)} creatures), " +
            $"{foundPay.Count} more rewards, {ammo.Count} arrows and bolts and {valuables.Count} valuables (wanted found lists them)");
    }

    /// <summary>Creatures: characters with an AI and health that are no boss, player, dverger, tame or dummy.</summary>
    static bool Huntable(Character c)
    {
        if (c == null || c is Player || c.m_boss || c.m_health <= 0f || c.GetComponent<BaseAI>() == null) return false;
        if (c.m_name == null || c.m_name.Length == 0) return false;
        return c.m_faction is not Character.Faction.Players and not Character.Faction.Boss
            and not Character.Faction.Dverger and not Character.Faction.PlayerSpawned
            and not Character.Faction.TrainingDummy;
    }

    /// <summary>
    /// Stackable things nobody sells that someone could bring in: a material, or a food eaten as it is picked.
    /// </summary>
    static bool Gatherable(ItemDrop item)
    {
        // A notice item is kept out of gathering.
        if (item == null || item.name == NoticeItem.PrefabName) return false; // a notice has nothing to gather
        var s = item.m_itemData.m_shared;
        // Anything with a trader's value is a valuable, not a gatherable.
        if (s.m_value > 0 || s.m_maxStackSize <= 1) return false;
        return s.m_itemType == ItemDrop.ItemData.ItemType.Material
            || (s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && s.m_food > 0f);
    }

    /// <summary>Stackable consumables that feed or give an effect.</summary>
    static bool Edible(ItemDrop item)
    {
        var s = item.m_itemData.m_shared;
        return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && s.m_maxStackSize > 1
            && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_consumeStatusEffect != null);
    }

    /// <summary>Everything that can fall out of something: pickables, mining, chopping, destruction.</summary>
    static IEnumerable<GameObject> DropsOf(GameObject prefab)
    {
        var tables = new List<DropTable>();
        var pick = prefab.GetComponent<Pickable>();
        if (pick != null)
        {
            if (pick.m_itemPrefab != null) yield return pick.m_itemPrefab;
            tables.Add(pick.m_extraDrops);
        }
        tables.Add(prefab.GetComponent<MineRock>()?.m_dropItems);
        tables.Add(prefab.GetComponent<MineRock5>()?.m_dropItems);
        tables.Add(prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed);
        var tree = prefab.GetComponent<TreeBase>();
        if (tree != null)
        {
            tables.Add(tree.m_dropWhenDestroyed);
            tables.Add(tree.m_logPrefab != null ? tree.m_logPrefab.GetComponent<TreeLog>()?.m_dropWhenDestroyed : null);
        }
        // Tables that are null, from components the prefab doesn't have, are skipped here.
        foreach (var table in tables) if (table?.m_drops != null) foreach (var d in table.m_drops) if (d.m_item != null) yield return d.m_item;
    }

    /// <summary>
    /// How many to ask for: what curated notices of the kind at the nearest tier ask for in all, over what one
    /// is worth, capped per kind.
    /// </summary>
    static int CountFor(List<Entry> curated, Kind kind, int tier, float value)
    {
        var near = NearestTier(curated, kind, tier);
        var fair = Median(curated.Where(e => e.Kind == kind && e.Tier == near).Select(e => e.Count * e.Value), 30f);
        var top = kind == Kind.Gather ? 40 : kind == Kind.Kill ? 10 : kind == Kind.Trophy ? 5 : 8;
        // The worth is floored at 0.1 so a tiny value cannot blow up the count. For example, a
        // fair total of 30 over a worth of 4 is 7.5, which rounds to 8, and then the kind's cap
        // applies.
        return Mathf.Clamp(Mathf.RoundToInt(fair / Mathf.Max(0.1f, value)), 1, top);
    }

    /// <summary>The tier, or the nearest below it that the curated list has an entry of this kind for.</summary>
    static int NearestTier(List<Entry> curated, Kind kind, int tier)
    {
        while (tier > 0 && !curated.Any(e => e.Kind == kind && e.Tier == tier)) tier--;
        return tier;
    }

    /// <summary>
    /// Under 10 this rounds to the nearest half, and from 10 up to the nearest whole. For example,
    /// 3.3 becomes 3.5 and 12.4 becomes 12.
    /// </summary>
    static float Round(float v) => v < 10f ? Mathf.Round(v * 2f) / 2f : Mathf.Round(v);

    /// <summary>What an item is worth when something makes it: the lowest tier way among recipes, cooking and
    /// fermenting, from what its ingredients are worth.</summary>
    sealed class Maker
    {
        readonly Dictionary<string, (int tier, float value)> _known;
        readonly Dictionary<string, List<(Dictionary<string, float> need, float makes)>> _ways = new();
        readonly Dictionary<string, (int tier, float value)?> _done = new();
        readonly HashSet<string> _working = new();

        public Maker(ZNetScene scene, ObjectDB db, Dictionary<string, (int tier, float value)> known)
        {
            void Way(string to, Dictionary<string, float> need, float makes)
            {
                if (to == null || need.Count == 0) return;
                if (!_ways.TryGetValue(to, out var ways)) _ways[to] = ways = new List<(Dictionary<string, float> need, float makes)>();
                // A way that makes zero or fewer is treated as making 1, which keeps the division
                // in Of above zero.
                ways.Add((need, Mathf.Max(1f, makes)));
            }
            _known = known;
            foreach (var r in db.m_recipes)
            {
                // Recipes that take any one of their ingredients are left out, because summing
                // every ingredient would overstate their cost.
                if (r == null || !r.m_enabled || r.m_item == null || r.m_resources == null || r.m_requireOnlyOneIngredient) continue;
                var need = new Dictionary<string, float>();
                foreach (var x in r.m_resources)
                    if (x?.m_resItem != null && x.m_amount > 0 && !x.m_upgraderResource) need[x.m_resItem.name] = x.m_amount;
                Way(r.m_item.name, need, r.m_amount);
            }
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                foreach (var c in prefab.GetComponent<CookingStation>()?.m_conversion ?? new List<CookingStation.ItemConversion>())
                    if (c?.m_from != null && c.m_to != null)
                        Way(c.m_to.name, new Dictionary<string, float> { { c.m_from.name, 1f } }, 1f);
                foreach (var f in prefab.GetComponent<Fermenter>()?.m_conversion ?? new List<Fermenter.ItemConversion>())
                    if (f?.m_from != null && f.m_to != null)
                        Way(f.m_to.name, new Dictionary<string, float> { { f.m_from.name, 1f } }, f.m_producedItems);
            }
        }

        public bool IsMade(string prefab) => _ways.ContainsKey(prefab);

        /// <summary>The tier and worth of an item, known or made; null when nothing known makes it.</summary>
        public (int tier, float value)? Of(string prefab)
        {
            if (_known.TryGetValue(prefab, out var had)) return had;
            if (_done.TryGetValue(prefab, out var done)) return done;
            // Returns null while this prefab is already being worked out higher up the stack, so a
            // recipe loop (A made from B, B from A) ends instead of recursing forever. The null is
            // cached below only for the outer call, so an inner call may see a way fail that the
            // finished answer would have allowed.
            if (!_ways.TryGetValue(prefab, out var ways) || !_working.Add(prefab)) return null;
            (int tier, float value)? best = null;
            foreach (var (need, makes) in ways)
            {
                var tier = 0;
                var cost = 0f;
                var all = true;
                foreach (var kv in need)
                {
                    var part = Of(kv.Key);
                    if (part == null) { all = false; break; }
                    tier = Math.Max(tier, part.Value.tier);
                    cost += part.Value.value * kv.Value;
                }
                if (!all) continue;
                // A made item costs its ingredients' worth per item made, plus a quarter. For
                // example, 2 of a part worth 3 and 1 worth 4, making 2, gives (6 + 4) / 2 * 1.25 =
                // 6.25.
                var way = (tier, value: cost / makes * 1.25f);
                // Only a strictly lower tier replaces the way kept, so of ways at the same tier
                // the first listed wins, even when a later one is cheaper.
                if (best == null || way.tier < best.Value.tier) best = way;
            }
            _working.Remove(prefab);
            // Failures are cached as null too, so an item nothing known makes is not looked at
            // again.
            _done[prefab] = best;
            return best;
        }
    }
}
