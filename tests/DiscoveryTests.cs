/*
 * Checks how contracts come from the world's content: the contracts file's remove and add lists, a
 * creature's tier from the biomes it spawns in and the keys it needs, the worth of things found
 * through drops, smelters and cooking stations, pricing gathering by its easiest source, and the
 * post command's words. Add copies a prefab the scene already has, as another mod would, and
 * registers it through ItemReload.Replace, while Spawns puts a creature into the first spawn list
 * on the _ZoneCtrl prefab. Both change shared scene objects, so each test starts from a fresh
 * Start and calls Discovery.Forget before Ensure so that discovery runs again and sees what was
 * added.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Wanted.Tests;

public class DiscoveryTests
{
    /// <summary>A prefab another mod would add: a copy of one of the world's, renamed and changed.</summary>
    private static GameObject Add(string from, string name, System.Action<GameObject> change)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(from), NoticeItem.Prefab.transform.parent);
        go.name = name;
        change(go);
        // Registration comes after the rename and the change, so what is registered carries the
        // new name and data.
        ItemReload.Replace(ZNetScene.instance, ObjectDB.instance, new[] { go });
        return go;
    }

    /// <summary>
    /// Only the first spawn list is used, and the entry needs the global key only when one is
    /// given.
    /// </summary>
    private static void Spawns(GameObject creature, Heightmap.Biome biome, string key = "") =>
        ZNetScene.instance.GetPrefab("_ZoneCtrl").GetComponent<SpawnSystem>().m_spawnLists[0].m_spawners.Add(
            new SpawnSystem.SpawnData { m_prefab = creature, m_biome = biome, m_requiredGlobalKey = key });

    [Fact]
    public void TheContractsFileRemovesBeforeItAddsAndSkipsOrWarnsOfBadEntries()
    {
        using var start = new Start();
        // The remove list holds a number as well as a name. Kinds are matched in any case, so rARE
        // and REFINED are read.
        ContractData.Use("{ \"remove\": [\"Boar\", 3], \"add\": [ { \"kind\": \"kill\", \"tier\": 0, \"prefab\": \"Boar\", \"count\": 0, \"value\": 9 },"
            + " { \"kind\": \"rARE\", \"tier\": 2, \"prefab\": \"Amber\" }, { \"kind\": \"REFINED\", \"tier\": 1, \"prefab\": \"Flint\", \"value\": 2 },"
            + " { \"kind\": \"Gather\", \"tier\": 8, \"prefab\": \"Stone\" }, { \"kind\": \"Loot\", \"tier\": 1, \"prefab\": \"Resin\" } ] }");
        Entry boar = ContractData.Entries.Single(e => e.Prefab == "Boar");
        // The Boar entry's count of 0 comes back as 1, and its value of 9 is kept.
        Assert.Equal((Kind.Kill, 1, 9f), (boar.Kind, boar.Count, boar.Value));
        // Rare and Refined entries land in Bonus, grouped by kind, rather than among the entries.
        Assert.Contains(ContractData.Bonus, b => (b.Group, b.Tier, b.Prefab) == ("Rare", 2, "Amber"));
        Assert.Contains(ContractData.Bonus, b => (b.Group, b.Prefab, b.Value) == ("Refined", "Flint", 2f));
        // A tier of 8 is out of range, so that Stone entry is dropped, and an unknown kind is
        // named in a warning.
        Assert.DoesNotContain(ContractData.Entries, e => e.Prefab == "Stone" && e.Tier == 8);
        Assert.Contains("\"Loot\" isn't a kind", start.Output);
        // This file's other entry gives its tier as an array rather than a number, and after it no
        // Glowcap entry is found.
        ContractData.Use("{ \"add\": [ { \"kind\": \"Gather\", \"tier\": 0, \"prefab\": \"Glowcap\" }, { \"kind\": \"Gather\", \"tier\": [], \"prefab\": \"Stone\" } ] }");
        Assert.DoesNotContain(ContractData.Entries, e => e.Prefab == "Glowcap");
    }

    [Fact]
    public void ACreaturesTierIsItsLowestLandHeldBackByItsBossAndWideSpreadsSaySomething()
    {
        using var start = new Start();
        // Bogmole spawns in Swamp and Mountain and gets tier 2, the lower of the two.
        Spawns(Add("Skittermole", "Bogmole", c => c.GetComponent<Character>().m_name = "$enemy_bogmole"), Heightmap.Biome.Swamp | Heightmap.Biome.Mountain);
        // Keymole lives in Meadows but needs the defeated_bonemass key, which holds it back to
        // tier 3.
        Spawns(Add("Skittermole", "Keymole", c => c.GetComponent<Character>().m_name = "$enemy_keymole"), Heightmap.Biome.Meadows, "defeated_bonemass");
        // The 0x3f mask covers the six biomes from Meadows to AshLands. Anymole gets no tier and
        // is listed among the skipped with the reason checked below.
        Spawns(Add("Skittermole", "Anymole", c => c.GetComponent<Character>().m_name = "$enemy_anymole"), (Heightmap.Biome)0x3f);
        Discovery.Forget();
        Discovery.Ensure();
        Assert.Equal(2, Discovery.CreatureTiers["Bogmole"]);
        Assert.Equal(3, Discovery.CreatureTiers["Keymole"]);
        Assert.False(Discovery.CreatureTiers.ContainsKey("Anymole"));
        Assert.Contains(Discovery.Skipped(), s => s.StartsWith("Anymole") && s.EndsWith("not in the world's spawn lists (spawned by a location, an event or its own mod)"));
    }

    [Fact]
    public void FoundThingsAreWorthTheirHealthTheirChanceWhatSmeltsThemAndWhatCooksThem()
    {
        using var start = new Start();
        GameObject ore = Add("Stone", "MoonOre", o => o.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_moonore");
        GameObject bar = Add("Copper", "MoonBar", o => o.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_moonbar");
        GameObject stew = Add("CookedMeat", "MoonStew", o => o.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_moonstew");
        // The new ore drops from Skittermole half the time, smelts into MoonBar and cooks into
        // MoonStew, so each of the three is found by a different path.
        ZNetScene.instance.GetPrefab("Skittermole").GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ore, m_chance = 0.5f });
        ZNetScene.instance.GetPrefab("smelter").GetComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = bar.GetComponent<ItemDrop>() });
        ZNetScene.instance.GetPrefab("piece_cookingstation").GetComponent<CookingStation>().m_conversion.Add(
            new CookingStation.ItemConversion { m_from = ore.GetComponent<ItemDrop>(), m_to = stew.GetComponent<ItemDrop>() });
        Discovery.Forget();
        Discovery.Ensure();
        // Tier 0 kills pay 0.1, 0.3, 0.3 and 0.4 a point of health: the median, 0.3, over 15 health.
        Assert.Equal(4.5f, Discovery.Found.Single(e => e.Prefab == "Skittermole").Value);
        // The Skittermole trophy is worth 9, twice the kill's 4.5.
        Assert.Equal(9f, Discovery.Found.Single(e => e.Prefab == "TrophySkittermole").Value);
        // MoonBar is found as pay at tier 0 rather than as an entry.
        Assert.Contains(Discovery.FoundPay, p => (p.Tier, p.Prefab, p.Value) == (0, "MoonBar", 1f));
        // MoonOre becomes a tier 0 Gather entry, and MoonStew a tier 0 Provisions entry, both
        // worth 1.
        Assert.Contains(Discovery.Found, e => (e.Kind, e.Tier, e.Prefab, e.Value) == (Kind.Gather, 0, "MoonOre", 1f));
        Assert.Contains(Discovery.Found, e => (e.Kind, e.Tier, e.Prefab, e.Value) == (Kind.Provisions, 0, "MoonStew", 1f));
    }

    [Fact]
    public void GatheringIsPricedByItsEasiestWay()
    {
        using var start = new Start();
        var all = ContractData.AllEntries().ToList();
        Gathering.Price(all.Single(e => e.Prefab == "Flint"), all, out int count, out float each);
        // Flint is asked for 15 at 4/3 each, 20 in all, and Feathers for 4 at 4.5, 18 in all.
        Assert.Equal((15, 4f / 3f), (count, each));
        Gathering.Price(all.Single(e => e.Prefab == "Feathers"), all, out count, out each);
        Assert.Equal((4, 4.5f), (count, each));
        // Honey has no easiest way, yet it is still priced at 6 for 2 each.
        Assert.False(Gathering.Easiest(all.Single(e => e.Prefab == "Honey"), all, out _, out _));
        Gathering.Price(all.Single(e => e.Prefab == "Honey"), all, out count, out each);
        Assert.Equal((6, 2f), (count, each));
        // TrophyDeer is traced to the Deer entry, with a 0.5 chance of dropping.
        Assert.Equal("Deer", Wanted.Contracts.TrophySource("TrophyDeer", all, out float chance).Prefab);
        Assert.Equal(0.5f, chance);
        // Once the Boar entries are left out, TrophyBoar has no source.
        Assert.Null(Wanted.Contracts.TrophySource("TrophyBoar", all.Where(e => e.Prefab != "Boar"), out _));
    }

    [Fact]
    public void PostTakesItsWordsInAnyOrder()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        // The second post gives its number, kind, pin and other words in its own order and case,
        // and a word it doesn't know does not stop it.
        start.Type("wanted post 1", "wanted post 2 trophy KNIFE clear nonsense");
        // Slots 0 to 9 of the board are read, and the empty ones are skipped.
        Contract[] up = Enumerable.Range(0, 10).Select(board.ContractAt).Where(c => c != null).ToArray();
        Assert.Equal(2, up.Length);
        Assert.Contains(up, c => c.Kind == Kind.Trophy && c.Pin == Pin.Knife);
    }
}
