/*
 * BepInEx entry point for the notices mod. Awake binds the server-synced settings through Synced
 * and the per-player look settings through the plain Config, hooks their change events, and hands
 * the contract text to the sync. It then patches, and registers the board and the notice item with
 * whatever scene and object database exist at that moment. Update pumps the sync, commands and
 * kill tracking each frame. OnDestroy undoes these in turn and clears the static references that
 * other classes read through Plugin.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeaveHo.Shared;
using Melvorio.Shared;
using UnityEngine;

namespace Wanted;

/// <summary>
/// Posted notices: a board to build, notices put up on it at dawn for the lands opened so
/// far, and rewards for carrying them out.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin {
    public const string Guid = "melvorio.valheim.wanted", Name = "Wanted", Version = "1.0.2";

    /// <summary>
    /// The upper bound comes from NoticeBoard.Slots, so the setting can never ask a board for more
    /// notices than it has places for.
    /// </summary>
    internal static ConfigEntry<int> MaxNotices;
    internal static ConfigEntry<int> FirstDawnLeast, FirstDawnMost;
    internal static ConfigEntry<string> BoardCost, BoardStation, MoreChances;
    internal static ConfigEntry<float> BoardSpacing;
    internal static ConfigEntry<int> MaxCarried, RewardPercent;
    /// <summary>
    /// Percent chances from 0 to 100, read when a notice is made; the reward extras add to the base
    /// pay and the looks ones choose a pin over a nail.
    /// </summary>
    internal static ConfigEntry<float> NewestLandShare, IdolChance, UsefulChance, ValuableChance, RareChance, ArrowChance, KnifeChance;
    // this client's own settings, never synced
    internal static ConfigEntry<bool> Illustrated;
    internal static ConfigEntry<Heading> NoticeHeading;
    internal static ServerSettings Synced;
    /// <summary>
    /// Kept so OnDestroy can remove the patches this instance applied, by the same Guid.
    /// </summary>
    private Harmony _harmony;

    /// <summary>
    /// Set first in Awake and cleared last in OnDestroy, so other code sees it only while the
    /// plugin is alive.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;

    private void Awake() {
        Instance = this;
        Log = Logger;
        Translations.Load(this);
        // Built before any server entry, since every Synced.Bind call below goes through it; the
        // logger it gets is the same one stored in Log.
        Synced = new ServerSettings(Guid, Config, base.Logger);
        // binding all the entries saves the file once, at the end, not per entry
        Config.SaveOnConfigSet = false;
        BoardCost = Synced.Bind("1 - Building", "Cost", "Wood:20, Resin:4, LeatherScraps:2",
            "What a Wanted board costs to build. " + Costs.Help);
        BoardStation = Synced.Bind("1 - Building", "Station", "piece_workbench",
            "The crafting station that must be near to build it. " + Costs.StationHelp);
        MaxNotices = Synced.Bind("2 - Notices", "Most notices on a board", 5,
            "The most notices a board shows at once (it has places for " + NoticeBoard.Slots.ToString() + ").",
            new AcceptableValueRange<int>(1, NoticeBoard.Slots));
        FirstDawnLeast = Synced.Bind("2 - Notices", "First dawn: fewest notices", 3,
            "A new board starts bare and gets its first notices at the next dawn: at least this many.",
            new AcceptableValueRange<int>(1, 10));
        FirstDawnMost = Synced.Bind("2 - Notices", "First dawn: most notices", 5,
            "...and at most this many (never more than the board's most).",
            new AcceptableValueRange<int>(1, 10));
        // Parsed elsewhere as a comma list of percents, each chance applied only if the one before
        // it hit. The defaults trace to the description's shares: one is 1 - 0.75 = 25%, two 0.75
        // × 0.45 ≈ 34%, three 0.75 × 0.55 × 0.6 ≈ 25%, four 0.75 × 0.55 × 0.4 × 0.8 ≈ 13%, five
        // 0.75 × 0.55 × 0.4 × 0.2 ≈ 3%, together 100%.
        MoreChances = Synced.Bind("2 - Notices", "More notices at dawn", "75, 55, 40, 20",
            "Each later dawn a board with room posts one notice, then each more with these chances (percent) in "
            + "turn: a second, a third if there was a second, and so on. The defaults give one 25%, two 35%, "
            + "three 25%, four 12%, five 3% of dawns.");
        BoardSpacing = Synced.Bind("1 - Building", "Least distance between boards", 50f,
            "A Wanted board can't be built closer than this (metres) to another one.",
            new AcceptableValueRange<float>(0f, 200f));
        NewestLandShare = Synced.Bind("2 - Notices", "Newest land share", 50f,
            "Notices are for any land opened so far (each boss beaten opens the next): this share (percent) is for the "
            + "newest, the same share of the rest for the one before it, and so on (50: newest "
            + "50%, one before 25%, two before 12.5%...). Higher keeps notices near the frontier; lower spreads them over the whole world.",
            new AcceptableValueRange<float>(1, 100));
        MaxCarried = Synced.Bind("2 - Notices", "Notices a player can carry", 3,
            "How many notices one player can carry at a time.",
            new AcceptableValueRange<int>(1, 10));
        RewardPercent = Synced.Bind("3 - Rewards", "Reward percent", 100,
            "Pay as a percentage of the standard rate (50 = half, 200 = double). Notices already posted keep their pay.",
            new AcceptableValueRange<int>(10, 500));
        IdolChance = Synced.Bind("3 - Rewards", "Idol chance", 3f,
            "The chance (percent) that a notice also pays one of the Forge of Potential's idols, of any land opened so far (each as "
            + "likely).",
            new AcceptableValueRange<float>(0, 100));
        UsefulChance = Synced.Bind("3 - Rewards", "Useful bonus chance", 20f,
            "The chance (percent) that a notice also pays something useful of its stage on top: a "
            + "mead or an oil, arrows or bolts, or a refined good (Eitr, linen thread, nails). Worth about half the reward.",
            new AcceptableValueRange<float>(0, 100));
        ValuableChance = Synced.Bind("3 - Rewards", "Valuable bonus chance", 10f,
            "The chance (percent) that a notice also pays a valuable on top (amber, amber pearls, "
            + "rubies, silver necklaces, other mods' too).",
            new AcceptableValueRange<float>(0, 100));
        RareChance = Synced.Bind("3 - Rewards", "Rare find chance", 5f,
            "The chance (percent) that a notice also pays a rare find of its stage on top: a "
            + "boss's summoning item or something hard to come by (Ancient Seeds, Dragon Tears, Thunderstones, "
            + "Sealbreaker fragments, Bell fragments...).",
            new AcceptableValueRange<float>(0, 100));
        ArrowChance = Synced.Bind("4 - Looks", "Arrow chance", 15f,
            "The chance (percent) that a new notice is pinned to the board with an arrow instead "
            + "of a nail.",
            new AcceptableValueRange<float>(0, 100));
        KnifeChance = Synced.Bind("4 - Looks", "Knife chance", 10f,
            "The chance (percent) that a new notice is pinned to the board with a knife instead "
            + "of a nail.",
            new AcceptableValueRange<float>(0, 100));
        // local only, not synced: how notices look is each player's own choice
        Illustrated = Config.Bind("5 - Your notices", "Illustrated notices", true,
            "Notices show a sketch of what they want (a creature's trophy, the item), inked in their kind's colour, "
            + "with the count as tally marks. Off: a plain exclamation mark in the kind's colour instead. "
            + "Only how they look to you.");
        NoticeHeading = Config.Bind("5 - Your notices", "Heading", Heading.Runes,
            "With illustrated notices, what's written across the top: Runes (each kind its own word in "
            + "the Elder Futhark: WANTED, NEEDED, PROOF, SUPPLY), Wanted (\"WANTED\" in letters, on bounties only), or None.");
        // from here on, changes are saved as they're made
        Config.SaveOnConfigSet = true;
        // Writes every entry bound so far in one go, since saving was off while they were bound.
        Config.Save();
        // Cost and station both feed the board's recipe, so a change to either reapplies it.
        BoardCost.SettingChanged += (_, _) => Board.ApplyCost();
        BoardStation.SettingChanged += (_, _) => Board.ApplyCost();
        // Both look settings only change how notices are drawn, so either one redraws every board.
        Illustrated.SettingChanged += (_, _) => NoticeBoard.RedrawAll();
        NoticeHeading.SettingChanged += (_, _) => NoticeBoard.RedrawAll();
        // the contracts travel to clients along with the synced settings
        Synced.AddText(ContractData.SyncKey, ContractData.OwnText, ContractData.Use);
        (_harmony = new Harmony(Guid)).PatchAll(typeof(Plugin).Assembly);
        // ZNetScene.instance and ObjectDB.instance are whatever exists at load time, which is null
        // when no world is loaded yet, as the check below allows for.
        Board.Register(ZNetScene.instance);
        NoticeItem.Register(ZNetScene.instance, ObjectDB.instance);
        // loaded while in game: notices already made point at the new notice prefab
        if (ZNetScene.instance != null) {
            // The lookup maps only the notice prefab's name to the freshly registered prefab and
            // gives null for any other name.
            ItemReload.Repoint(name => name == NoticeItem.PrefabName ? NoticeItem.Prefab : null);
        }

        Log.LogInfo(Name + " " + Version + " loaded");
    }

    /// <summary>
    /// Runs every frame; Synced is null-checked because OnDestroy sets it to null.
    /// </summary>
    private void Update() {
        Synced?.Update();
        Commands.Update();
        Kills.Update();
    }

    private void OnDestroy() {
        // Patches come off first. Then commands and kill hooks are unregistered, the board is
        // unloaded before its cached state is dropped, and the notice item is forgotten. Last, the
        // sync and translations are released and the statics cleared, so a later load starts from
        // nothing.
        _harmony?.UnpatchAll(Guid);
        Commands.Unregister();
        Kills.Unregister();
        Board.Unload();
        Board.Forget();
        NoticeItem.Forget();
        Synced?.Dispose();
        Translations.Unload();
        Instance = null;
        Synced = null;
    }
}
