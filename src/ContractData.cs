/*
 * Holds the live catalogues the bounty board draws from: entries that notices can ask for, items
 * they pay in, bonus items, and prefab names to drop. Each list starts as a built-in default. Use
 * rebuilds all of them from the defaults plus an optional JSON text, so changes to the file only
 * take effect once Use runs again. OwnText supplies that text, writing a template file first when
 * none exists. AllEntries and AllPay merge the live lists with what Discovery found, passing
 * discovered prefabs through Removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Melvorio.Shared;

namespace Wanted;

/// The bounty board's contents: what notices ask for at each tier, what they
/// pay in, and the bonuses paid on top; built-in lists that a JSON file can
/// add to and take from.
internal static class ContractData
{
    public const string SyncKey = "contracts";

    /// <summary>
    /// Use swaps in whole new instances instead of editing these, so a caller still holding an
    /// earlier list keeps its earlier contents.
    /// </summary>
    public static List<Entry> Entries = new(Defaults());
    public static List<PayEntry> Pay = new(DefaultPay());
    public static List<BonusEntry> Bonus = new(DefaultBonus());
    /// <summary>
    /// Built-in entries named here are already dropped inside Use, so at read time this set filters
    /// discovered prefabs, which AllEntries and AllPay check on every call. It stays empty until
    /// Use runs.
    /// </summary>
    public static HashSet<string> Removed = [];

    /// What notices can ask for, by tier: creatures to kill, trophies,
    /// gathered items and provisions.
    static List<Entry> Defaults() => [
        K(0, "Boar", 6, 3), K(0, "Deer", 5, 3), K(0, "Neck", 6, 2), K(0, "Greyling", 8, 2),
        T(0, "TrophyBoar", 3, 10), T(0, "TrophyDeer", 3, 8), T(0, "TrophyNeck", 3, 8),
        G(0, "Wood", 40, .5f), G(0, "Stone", 30, .5f), G(0, "Flint", 15, 1), G(0, "Resin", 15, 1),
        G(0, "LeatherScraps", 15, 1), G(0, "DeerHide", 8, 2), G(0, "Raspberry", 20, .5f),
        G(0, "Mushroom", 15, 1), G(0, "Feathers", 10, 1), G(0, "Honey", 6, 2),
        P(0, "CookedMeat", 8, 3), P(0, "CookedDeerMeat", 6, 3), P(0, "NeckTailGrilled", 8, 2),
        K(1, "Greydwarf", 8, 3), K(1, "Greydwarf_Elite", 3, 10), K(1, "Greydwarf_Shaman", 3, 8), K(1, "Skeleton", 6, 4), K(1, "Troll", 1, 40),
        T(1, "TrophyGreydwarf", 5, 8), T(1, "TrophyGreydwarfBrute", 2, 25), T(1, "TrophyGreydwarfShaman", 2, 25), T(1, "TrophySkeleton", 3, 20), T(1, "TrophyFrostTroll", 1, 60),
        G(1, "CopperOre", 15, 5), G(1, "TinOre", 15, 5), G(1, "GreydwarfEye", 15, 1), G(1, "BoneFragments", 15, 1),
        G(1, "Thistle", 10, 2), G(1, "Blueberries", 20, 1), G(1, "SurtlingCore", 4, 8), G(1, "RoundLog", 20, 2), G(1, "TrollHide", 4, 8),
        P(1, "QueensJam", 6, 6), P(1, "DeerStew", 5, 8), P(1, "CarrotSoup", 5, 6), P(1, "MinceMeatSauce", 5, 8), P(1, "BoarJerky", 6, 6),
        P(1, "MeadHealthMinor", 4, 10), P(1, "MeadStaminaMinor", 4, 10), P(1, "MeadTasty", 4, 8),
        K(2, "Draugr", 6, 8), K(2, "Draugr_Elite", 3, 20), K(2, "Blob", 6, 6), K(2, "Leech", 5, 6),
        K(2, "Surtling", 5, 8), K(2, "Wraith", 2, 25), K(2, "Abomination", 1, 60),
        T(2, "TrophyDraugr", 3, 30), T(2, "TrophyDraugrElite", 2, 40), T(2, "TrophyBlob", 3, 20), T(2, "TrophyLeech", 3, 20),
        T(2, "TrophySurtling", 3, 20), T(2, "TrophyWraith", 1, 60), T(2, "TrophyAbomination", 1, 100),
        G(2, "IronScrap", 20, 14), G(2, "Guck", 10, 3), G(2, "Ooze", 10, 2), G(2, "WitheredBone", 4, 10),
        G(2, "Bloodbag", 10, 3), G(2, "Entrails", 10, 2), G(2, "ElderBark", 20, 2), G(2, "FineWood", 20, 1.5f),
        G(2, "Chain", 2, 15),
        P(2, "Sausages", 6, 8), P(2, "TurnipStew", 5, 8), P(2, "BlackSoup", 5, 8), P(2, "ShocklateSmoothie", 4, 10),
        P(2, "MeadPoisonResist", 4, 15), P(2, "MeadHealthMedium", 4, 15), P(2, "MeadStaminaMedium", 4, 15),
        K(3, "Wolf", 5, 12), K(3, "Hatchling", 4, 15), K(3, "Fenring", 2, 30), K(3, "StoneGolem", 1, 80), K(3, "Ulv", 3, 20), K(3, "Bat", 6, 5),
        T(3, "TrophyWolf", 3, 30), T(3, "TrophyHatchling", 3, 30), T(3, "TrophyFenring", 2, 60), T(3, "TrophySGolem", 1, 120), T(3, "TrophyUlv", 2, 50),
        G(3, "SilverOre", 20, 18), G(3, "Obsidian", 20, 3), G(3, "WolfPelt", 8, 5), G(3, "FreezeGland", 8, 5),
        G(3, "Crystal", 8, 6), G(3, "WolfFang", 8, 4),
        P(3, "OnionSoup", 5, 12), P(3, "Eyescream", 5, 12), P(3, "CookedWolfMeat", 8, 6), P(3, "WolfMeatSkewer", 5, 12),
        P(3, "WolfJerky", 6, 10), P(3, "MeadFrostResist", 4, 20),
        K(4, "Goblin", 6, 15), K(4, "GoblinBrute", 2, 50), K(4, "GoblinShaman", 2, 30), K(4, "Deathsquito", 4, 15), K(4, "Lox", 2, 40), K(4, "BlobTar", 4, 15),
        T(4, "TrophyGoblin", 3, 40), T(4, "TrophyGoblinBrute", 1, 80), T(4, "TrophyGoblinShaman", 1, 60), T(4, "TrophyDeathsquito", 3, 40), T(4, "TrophyLox", 2, 60), T(4, "TrophyGrowth", 2, 40),
        G(4, "BlackMetalScrap", 20, 22), G(4, "Barley", 30, 2), G(4, "Flax", 30, 2), G(4, "Needle", 15, 4),
        G(4, "LoxPelt", 6, 10), G(4, "Tar", 15, 4), G(4, "Cloudberry", 20, 2),
        P(4, "Bread", 5, 15), P(4, "LoxPie", 4, 25), P(4, "BloodPudding", 5, 15), P(4, "FishWraps", 5, 20),
        P(4, "CookedLoxMeat", 8, 10), P(4, "BarleyWine", 4, 25),
        K(5, "Seeker", 6, 25), K(5, "SeekerBrute", 1, 100), K(5, "Tick", 6, 10), K(5, "Gjall", 1, 120), K(5, "Hare", 6, 8),
        T(5, "TrophySeeker", 3, 50), T(5, "TrophySeekerBrute", 1, 150), T(5, "TrophyTick", 3, 30), T(5, "TrophyGjall", 1, 200), T(5, "TrophyHare", 3, 25),
        G(5, "Softtissue", 20, 6), G(5, "Carapace", 20, 8), G(5, "YggdrasilWood", 30, 3), G(5, "BlackMarble", 20, 3),
        G(5, "Sap", 15, 4), G(5, "MushroomMagecap", 10, 4), G(5, "MushroomJotunPuffs", 10, 4), G(5, "RoyalJelly", 10, 4),
        P(5, "MisthareSupreme", 4, 30), P(5, "Salad", 5, 20), P(5, "MushroomOmelette", 5, 20),
        P(5, "MeatPlatter", 4, 30), P(5, "HoneyGlazedChicken", 4, 30), P(5, "CookedHareMeat", 8, 10),
        P(5, "MeadEitrMinor", 4, 30), P(5, "MeadStaminaLingering", 4, 30), P(5, "MeadHealthLingering", 4, 30),
        K(6, "Charred_Melee", 6, 30), K(6, "Charred_Archer", 4, 30), K(6, "Charred_Mage", 2, 50), K(6, "Asksvin", 4, 30),
        K(6, "Morgen", 1, 150), K(6, "Volture", 4, 25), K(6, "FallenValkyrie", 1, 150), K(6, "BlobLava", 4, 20),
        T(6, "TrophyCharredMelee", 3, 60), T(6, "TrophyCharredArcher", 2, 60), T(6, "TrophyCharredMage", 2, 80),
        T(6, "TrophyAsksvin", 3, 50), T(6, "TrophyMorgen", 1, 250), T(6, "TrophyVolture", 3, 50), T(6, "TrophyFallenValkyrie", 1, 250),
        G(6, "FlametalOreNew", 20, 30), G(6, "CharcoalResin", 20, 4), G(6, "Blackwood", 30, 3), G(6, "AskHide", 6, 10),
        G(6, "CelestialFeather", 3, 25), G(6, "Grausten", 30, 1),
        P(6, "ScorchingMedley", 4, 35), P(6, "PiquantPie", 4, 35), P(6, "SizzlingBerryBroth", 4, 35),
        P(6, "MashedMeat", 4, 35), P(6, "CookedVoltureMeat", 8, 12), P(6, "CookedAsksvinMeat", 8, 12),
        P(1, "melvorio_oil_ember", 3, 8), P(1, "melvorio_oil_keen", 3, 8), P(1, "melvorio_oil_trollfat", 3, 10), P(1, "melvorio_oil_barkhide", 3, 10),
        P(2, "melvorio_oil_venom", 3, 14), P(2, "melvorio_oil_leech", 3, 14), P(3, "melvorio_oil_rime", 3, 18),
        P(4, "melvorio_oil_storm", 3, 24), P(4, "melvorio_oil_loxfat", 3, 24), P(5, "melvorio_oil_wisp", 3, 32),
        P(5, "melvorio_oil_royal", 3, 32), P(6, "melvorio_oil_cinder", 3, 40)
    ];

    /// <summary>
    /// Written as the contracts file when none exists, so a first run leaves a template with
    /// instructions. Its one add entry is a tier-1 Provisions item with usual count 4 and worth 10,
    /// and its remove list is empty.
    /// </summary>
    const string Example = """
    {
      "_help": [
        "Add things Wanted notices can ask for, or pay in, and take built-in ones out. Kinds: Kill (a creature prefab), Gather, Trophy,",
        "Provisions (item prefabs), Pay (an item notices of that stage pay in), Rare and Refined (bonuses now and then paid on top).",
        "Other mods' creatures, items, food, meads, arrows and valuables are found by themselves: this is for fine-tuning. Tier: 0 Meadows, 1 Black Forest, 2 Swamp,",
        "3 Mountain, 4 Plains, 5 Mistlands, 6 Ashlands, 7 Deep North. Count: a usual amount (a notice asks for 60% to 150% of it).",
        "Value: what one is worth in coins; the reward is the notice's worth times a premium for its kind. Remove: prefab names to drop",
        "from the built-in lists. Names this game doesn't have are skipped (Claude Tools: wanted names). On a server, the server's file",
        "applies to everyone. Changes apply to notices posted afterwards."
      ],
      "add": [
        { "kind": "Provisions", "tier": 1, "prefab": "ExampleModStew", "count": 4, "value": 10 }
      ],
      "remove": []
    }

    """;

    /// Items notices pay in, by stage, with their worth in coins.
    static List<PayEntry> DefaultPay() => [
        new(0, "Resin", 1), new(0, "Flint", 1), new(0, "LeatherScraps", 1), new(0, "DeerHide", 2),
        new(1, "Copper", 5), new(1, "Tin", 5), new(1, "Bronze", 12),
        new(2, "Iron", 14), new(3, "Silver", 18), new(4, "BlackMetal", 22),
        new(5, "BlackMarble", 3), new(5, "Carapace", 8), new(6, "FlametalNew", 30)
    ];

    /// Bonuses now and then paid on top, by stage: rare drops and refined goods.
    static List<BonusEntry> DefaultBonus() => [
        R(1, "AncientSeed", 40), R(1, "SurtlingCore", 15),
        R(2, "WitheredBone", 40), R(2, "Chain", 25),
        R(3, "DragonTear", 80),
        R(4, "GoblinTotem", 80), R(4, "YmirRemains", 60), R(4, "Thunderstone", 60),
        R(5, "DvergrKeyFragment", 100), R(5, "BlackCore", 80),
        R(6, "BellFragment", 150), R(6, "MoltenCore", 80),
        F(1, "BronzeNails", 1.2f), F(2, "IronNails", 1.4f), F(4, "LinenThread", 3), F(5, "Eitr", 25)
    ];

    /// The contracts file in the config folder.
    public static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "melvorio.valheim.wanted.contracts.json");

    /// Built-in plus discovered entries, without removed ones.
    public static IEnumerable<Entry> AllEntries()
    {
        // Ensure runs before Found is read so discovered entries are in place for the merge.
        // Built-in entries come first, then discovered ones whose prefab isn't in Removed.
        Discovery.Ensure();
        return Entries.Concat(Discovery.Found.Where(f => !Removed.Contains(f.Prefab)));
    }

    /// Built-in plus discovered pay-ins.
    public static IEnumerable<PayEntry> AllPay()
    {
        // The same merge as AllEntries, applied to pay items.
        Discovery.Ensure();
        return Pay.Concat(Discovery.FoundPay.Where(f => !Removed.Contains(f.Prefab)));
    }

    /// The file as written (a template with its instructions when nothing is
    /// there), for synchronizing to clients.
    public static string OwnText()
    {
        // A missing file is created from the template and then read back. If any file operation
        // throws, the warning is logged and an empty string is returned, which Use treats like no
        // file and answers with the built-in lists.
        try { if (!File.Exists(FilePath)) File.WriteAllText(FilePath, Example); return File.ReadAllText(FilePath); }
        catch (Exception e) { Plugin.Log.LogWarning("Could not read " + FilePath + ": " + e.Message); return ""; }
    }

    /// Valuables and the stage each belongs to.
    public static readonly Dictionary<string, int> ValuableTiers = new()
    {
        ["Amber"] = 0, ["AmberPearl"] = 0, ["Ruby"] = 1, ["SilverNecklace"] = 2,
        ["AncientCoin"] = 7, ["AncientGemstoneGreen"] = 7, ["AncientGemstoneOrange"] = 7, ["AncientGemstonePurple"] = 7, ["AncientGemstoneBlack"] = 7
    };

    /// The default catalogues with an optional file applied on top; also runs
    /// on each client for what the server synchronized.
    public static void Use(string? text)
    {
        // Every call starts from fresh copies of the defaults. The same text therefore always
        // gives the same lists, and a built-in entry removed by an earlier text comes back once a
        // later text stops removing it.
        var entries = new List<Entry>(Defaults());
        var pay = new List<PayEntry>(DefaultPay());
        var removed = new HashSet<string>();
        var bonus = new List<BonusEntry>(DefaultBonus());
        try
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                // JObject.Parse throws on malformed JSON or on a top-level value that isn't an
                // object, and the catch turns either into the built-in lists.
                var root = JObject.Parse(text);
                // A missing or non-array remove counts as empty, and null items inside it are
                // skipped.
                foreach (string r in (root["remove"] as JArray)?.Select(t => (string?)t).Where(s => s != null) ?? [])
                    removed.Add(r);
                // Removals happen before additions. A file that removes Boar and also adds a Kill
                // entry for Boar therefore keeps only its own Boar entry, while Removed still
                // holds Boar for filtering discovered entries.
                entries.RemoveAll(e => removed.Contains(e.Prefab));
                pay.RemoveAll(p => removed.Contains(p.Prefab));
                bonus.RemoveAll(b => removed.Contains(b.Prefab));
                foreach (var add in root["add"] as JArray ?? [])
                {
                    // A missing kind or prefab becomes an empty string, and a missing tier becomes
                    // 0.
                    string kind = (string?)add?["kind"] ?? "", prefab = (string?)add?["prefab"] ?? "";
                    int tier = (int?)add?["tier"] ?? 0;
                    // An entry with no prefab, or with a tier outside 0 to Contracts.Tiers minus
                    // one, is dropped without a warning.
                    if (prefab == "" || tier < 0 || tier >= Contracts.Tiers) continue;
                    // Kind names match in any letter case. Rare and refined are rewritten so
                    // "RARE" becomes "Rare", the same string the R and F helpers use. Pay is
                    // checked before the Kind enum is tried.
                    if (string.Equals(kind, "rare", StringComparison.OrdinalIgnoreCase) || string.Equals(kind, "refined", StringComparison.OrdinalIgnoreCase))
                        bonus.Add(new BonusEntry(char.ToUpperInvariant(kind[0]) + kind.Substring(1).ToLowerInvariant(), tier, prefab, (float?)add?["value"] ?? 1));
                    else if (string.Equals(kind, "pay", StringComparison.OrdinalIgnoreCase))
                        pay.Add(new PayEntry(tier, prefab, (float?)add?["value"] ?? 1));
                    else if (Enum.TryParse<Kind>(kind, true, out var k))
                        entries.Add(new Entry(k, tier, prefab, Math.Max(1, (int?)add?["count"] ?? 1), (float?)add?["value"] ?? 1));
                    else
                        Plugin.Log.LogWarning("Contracts file: \"" + kind + "\" isn't a kind (Kill, Gather, Trophy, Provisions, Pay, Rare or Refined)");
                }
            }
        }
        catch (Exception e)
        {
            // Anything that throws while the text is read lands here, including a field that can't
            // convert to the expected number. Additions already made are discarded too, not only
            // removals.
            Plugin.Log.LogWarning("The contracts file has a mistake (" + e.Message + "): using the built-in lists only");
            // Removals already made are undone, so the built-in lists stand whole.
            (entries, pay, removed, bonus) = (new List<Entry>(Defaults()), new List<PayEntry>(DefaultPay()), new HashSet<string>(), new List<BonusEntry>(DefaultBonus()));
        }
        // The file's lists, or after a mistake the built-in ones, replace the live ones.
        Entries = entries;
        Pay = pay;
        Removed = removed;
        Bonus = bonus;
        // Called last, once the new lists and the new Removed set are in place.
        Discovery.Forget();
    }

    /// <summary>
    /// Helpers for the default lists, taking tier, prefab, usual count and worth in coins. K(0,
    /// "Boar", 6, 3) is a tier-0 Kill entry for Boar with usual count 6, each worth 3.
    /// </summary>
    static Entry K(int t, string p, int n, float v) => new(Kind.Kill, t, p, n, v);
    static Entry T(int t, string p, int n, float v) => new(Kind.Trophy, t, p, n, v);
    static Entry G(int t, string p, int n, float v) => new(Kind.Gather, t, p, n, v);
    static Entry P(int t, string p, int n, float v) => new(Kind.Provisions, t, p, n, v);
    /// <summary>
    /// These fix the bonus kind to "Rare" or "Refined" and take only tier, prefab and worth, since
    /// a bonus entry has no count.
    /// </summary>
    static BonusEntry R(int t, string p, float v) => new("Rare", t, p, v);
    static BonusEntry F(int t, string p, float v) => new("Refined", t, p, v);
}
