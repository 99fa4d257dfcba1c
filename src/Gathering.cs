namespace Wanted;

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Where an item comes from, read off the prefabs: the trees give the logs, the rocks give the stone and ore,
/// the plants are picked and the beasts drop hides and meat. The effort a notice is worth is counted in
/// <see cref="Chore">chores</see>.
/// </summary>
internal static class Gathering
{
    /// <summary>
    /// The most rounds of tree work a notice may ask for. Together with the next two caps it bounds
    /// how many items one notice can demand.
    /// </summary>
    private const int MostChores = 15;
    private const int MostPieces = 40;

    private const int MostPicks = 25;

    /// <summary>
    /// A creature's drop is priced at half the reward of the kill notice for that same creature.
    /// </summary>
    private const float KillShare = 0.5f;

    /// <summary>The world's ways of getting one item, the prefab of each and what one round of it is worth. Built once the world is up, and then kept.</summary>
    private static Dictionary<string, List<Source>> _sources;

    /// <summary>The world has gone. The ways of getting things are the prefabs', and the prefabs are the world's.</summary>
    public static void Forget() { _sources = null; }

    /// <summary>What one piece of work is worth at a tier: every tier is a fifty-per-cent step on it.</summary>
    public static float Chore(int tier) { return 1f + 0.5f * tier; }

    /// <summary>The cheapest way of getting one of <paramref name="e"/>, and the most a notice asks for. A notice never asks for more than the easiest way of getting it allows. A notice for something that drops nowhere is worth what the entry says, and asks the same.</summary>
    public static void Price(Entry e, List<Entry> all, out int usual, out float each)
    {
        usual = e.Count;
        each = e.Value;
        if (!Easiest(e, all, out var cost, out var most))
        {
            return;
        }
        // The reward per item never drops below the entry's own value, however cheap the easiest
        // way is.
        each = Mathf.Max(e.Value, cost);
        // The count is kept between 1 and what the easiest way yields. A yield of 0 still allows
        // 1.
        usual = Mathf.Clamp(usual, 1, Math.Max(1, most));
    }

    /// <summary>The cheapest way of getting one of a prefab, and the most that chores of it come to.</summary>
    public static bool Easiest(Entry e, List<Entry> all, out float cost, out int most)
    {
        // float.MaxValue means no way has been found yet. The method returns false if it is still
        // there at the end.
        cost = float.MaxValue;
        most = 0;
        if (!Sources().TryGetValue(e.Prefab, out var from))
        {
            return false;
        }
        foreach (var s in from)
        {
            float spent;
            int chores;
            if (s.Way == Way.Kill)
            {
                // A creature only counts as a way if the entry list has a kill notice for it.
                // Otherwise it is passed over.
                var kill = all.FirstOrDefault(k => k.Kind == Kind.Kill && k.Prefab == s.Prefab);
                if (kill == null) { continue; }
                // For example, a kill notice worth 10 for 3 kills gives spent 5 and 6 chores.
                spent = kill.Value * KillShare;
                chores = 2 * kill.Count;
            }
            else
            {
                spent = Chore(e.Tier);
                chores = s.Way == Way.Pick ? MostPicks : s.Way == Way.Rock ? MostPieces : MostChores;
            }
            // This is the cost per item. For example, Chore(2) = 2 with Each 4 gives 0.5. Each is
            // always above zero because of the filter when sources are built.
            var perItem = spent / s.Each;
            if (perItem < cost)
            {
                cost = perItem;
                // The yield is counted in whole items, rounded down. For example, 15 chores at 2.5
                // each give 37.
                most = Mathf.FloorToInt(chores * s.Each);
            }
        }
        return cost < float.MaxValue;
    }

    /// <summary>
    /// The ways of getting something, by prefab: what each of the world's trees, plants, rocks, beasts and breakable vegetation gives, read off the prefabs' drop tables.
    /// </summary>
    public static Dictionary<string, List<Source>> Sources()
    {
        // The table is built once and reused until Forget clears it.
        if (_sources != null)
        {
            return _sources;
        }
        var found = new Dictionary<string, List<Source>>();
        var scene = ZNetScene.instance;
        if (scene == null)
        {
            // With no scene, an empty table is returned but not cached, so a later call tries
            // again.
            return found;
        }
        var bushes = new HashSet<string>((ZoneSystem.instance?.m_vegetation ?? new List<ZoneSystem.ZoneVegetation>()).Where(v => v != null && v.m_prefab != null).Select(v => v.m_prefab.name));
        foreach (var prefab in scene.m_prefabs)
        {
            if (prefab == null) { continue; }
            var drops = new Dictionary<string, float>();
            Way way;
            var pickable = prefab.GetComponent<Pickable>();
            var tree = prefab.GetComponent<TreeBase>();
            var rock = prefab.GetComponent<MineRock>();
            var bigger = prefab.GetComponent<MineRock5>();
            var character = prefab.GetComponent<CharacterDrop>();
            // The checks run in a fixed order, so a prefab with several of these components counts
            // only under the first match.
            if (pickable != null)
            {
                way = Way.Pick;
                if (pickable.m_itemPrefab != null) { drops[pickable.m_itemPrefab.name] = pickable.m_amount; }
                Table(pickable.m_extraDrops, drops);
            }
            else if (tree != null)
            {
                way = Way.Tree;
                Table(tree.m_dropWhenDestroyed, drops);
                Log(tree.m_logPrefab, drops, 0);
            }
            else if (rock != null || bigger != null)
            {
                way = Way.Rock;
                Table(rock?.m_dropItems, drops);
                Table(bigger?.m_dropItems, drops);
            }
            else if (character != null && prefab.GetComponent<Character>() != null)
            {
                way = Way.Kill;
                foreach (var d in character.m_drops ?? new List<CharacterDrop.Drop>())
                {
                    if (d?.m_prefab != null) { Add(drops, d.m_prefab.name, d.m_chance * (d.m_amountMin + d.m_amountMax) / 2f); }
                }
            }
            else if (bushes.Contains(prefab.name))
            {
                way = Way.Break;
                Table(prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, drops);
            }
            else
            {
                continue;
            }
            foreach (var kv in drops)
            {
                // Zero and negative yields are dropped, so Each is never zero when it is divided
                // by.
                if (kv.Value <= 0) { continue; }
                if (!found.TryGetValue(kv.Key, out var list)) { found[kv.Key] = list = new List<Source>(); }
                list.Add(new Source { Prefab = prefab.name, Way = way, Each = kv.Value });
            }
        }
        // The table is cached only when the scene was there to read.
        return _sources = found;
    }

    private static void Add(Dictionary<string, float> into, string name, float amount)
    {
        into.TryGetValue(name, out var have);
        into[name] = have + amount;
    }

    /// <summary>What one roll of <paramref name="t"/> drops of each item on average, counting the chance of the drop, the weights and the average of each stack's size.</summary>
    private static void Table(DropTable t, Dictionary<string, float> into)
    {
        if (t?.m_drops == null || t.m_drops.Count == 0) { return; }
        // This is the expected number of rolls. For example, min 1, max 3 and chance 0.5 give 1.
        var rolls = (t.m_dropMin + t.m_dropMax) / 2f * Mathf.Clamp01(t.m_dropChance);
        var weight = t.m_drops.Sum(d => d.m_weight);
        foreach (var d in t.m_drops)
        {
            if (d.m_item == null) { continue; }
            // With one-of-each, an item's share is capped at 1. Otherwise it follows its weight,
            // and all zero weights split evenly.
            var share = t.m_oneOfEach ? Mathf.Min(1f, rolls / t.m_drops.Count) : rolls * (weight > 0 ? d.m_weight / weight : 1f / t.m_drops.Count);
            Add(into, d.m_item.name, share * (d.m_stackMin + d.m_stackMax) / 2f);
        }
    }

    /// <summary>A felled tree is its log and the pieces the log breaks into: all of it counts to <see cref="Way.Tree"/>'s worth.</summary>
    private static void Log(GameObject log, Dictionary<string, float> into, int depth)
    {
        var l = log != null ? log.GetComponent<TreeLog>() : null;
        // The depth limit stops log recursion after five levels.
        if (l == null || depth > 4) { return; }
        Table(l.m_dropWhenDestroyed, into);
        if (l.m_subLogPrefab != null)
        {
            // Each sub-log point adds one more sub-log with its own drops.
            for (var i = 0; i < (l.m_subLogPoints?.Length ?? 0); i++) { Log(l.m_subLogPrefab, into, depth + 1); }
        }
    }

    /// <summary>A way of getting one of the items a notice asks for: the prefab it comes from, how it is got, and how much one of them gives.</summary>
    internal struct Source { public string Prefab; public Way Way; public float Each; }

    internal enum Way { Kill, Tree, Rock, Pick, Break }
}
