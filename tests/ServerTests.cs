/*
 * Checks what passes between server and client: the settings and contracts package sent to each
 * peer, a client adopting it and restoring its own values afterwards, translation files and their
 * fallback, and a reload that swaps in a new copy of the mod's components. Packages reads the
 * package strings sent to one peer over the routed RPC named after the mod's guid. Client turns
 * this peer into a client and, when given a package, delivers it as if from peer 99, with a frame
 * before and after so the mod can react.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Melvorio.Shared;
using UnityEngine;
using Xunit;

namespace Wanted.Tests;

public class ServerTests
{
    /// <summary>
    /// Serves as the name of the routed RPC method, as the translations folder name, and as the
    /// start of the settings file names.
    /// </summary>
    private const string Guid = "melvorio.valheim.wanted";

    private static string[] Packages(long peer) =>
        ZRoutedRpc.instance.Sent.Where(m => m.target == peer && m.method == Guid).Select(m => (string)m.parameters[0]).ToArray();

    /// <summary>This peer as a client of a server that sends the package it was given.</summary>
    private static void Client(Start start, string package)
    {
        ZNet.instance.m_isServer = false;
        start.Game.Frames(1f);
        if (package != null) ZRoutedRpc.instance.Receive(99, Guid, package);
        start.Game.Frames(1f);
    }

    [Fact]
    public void TheServersSettingsAndContractsReachClientsWithoutBeingSaved()
    {
        using var start = new Start(root => File.WriteAllText(Path.Combine(root, "config", "melvorio.valheim.wanted.contracts.json"), "{ \"remove\": [\"Boar\"] }"));
        // A new peer gets one package on the next frame.
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 7 });
        start.Game.Frames(1f);
        Assert.Single(Packages(7));
        // Changing a setting sends a second package that carries the new percent and the Boar
        // removal from the contracts file.
        start.Type("set Reward percent = 300");
        string package = Packages(7).Last();
        Assert.Equal(2, Packages(7).Length);
        Assert.Contains("300", package);
        Assert.Contains("Boar", package);
        // A peer joining later gets just one package.
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 8 });
        start.Game.Frames(1f);
        Assert.Single(Packages(8));

        // A local 150 and empty contract data are set before the package arrives, to show that the
        // package overrides both.
        start.Type("set Reward percent = 150");
        ContractData.Use("");
        Client(start, package);
        Assert.Equal(300, Plugin.RewardPercent.Value);
        Assert.DoesNotContain(ContractData.Entries, e => e.Prefab == "Boar");
        // The server's 300 is used but never written; the file keeps the local 150.
        Assert.Contains("Reward percent = 150", start.Config("melvorio.valheim.wanted.cfg"));
    }

    [Fact]
    public void AClientBuildsTheBoardOnlyWithTheServersSettingsAndGetsItsOwnBackOnLeaving()
    {
        using var start = new Start();
        ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 7 });
        start.Type("set Most notices on a board = 8");
        string package = Packages(7).Last();
        start.Type("set Most notices on a board = 2");
        // Without a package the client does not offer the board for building; once the package
        // arrives the board appears and the server's 8 is used.
        Client(start, null);
        Assert.DoesNotContain("Wanted board", start.Type("pieces"));
        Client(start, package);
        Assert.Contains("Wanted board", start.Type("pieces"));
        Assert.Equal(8, Plugin.MaxNotices.Value);
        // Destroying ZNet ends the session, and the local value of 2 comes back.
        Object.Destroy(ZNet.instance.gameObject);
        start.Game.Frames(1f);
        Assert.Equal(2, Plugin.MaxNotices.Value);
    }

    [Fact]
    public void EnglishShipsAndAPlayersFileOverridesItAfterTheLanguageChanges()
    {
        using var start = new Start(root =>
        {
            string dir = Directory.CreateDirectory(Path.Combine(root, "config", "translations", Guid)).FullName;
            File.WriteAllText(Path.Combine(dir, "German.json"), "{\"wanted_take\": \"Nehmen\"}");
        });
        start.Post(start.Board(), Start.Notice(Kind.Kill, "Boar", 3));
        // Shipped English text ends the hover; after switching to German, the player's file
        // supplies the take word while a key it lacks still shows English.
        Assert.EndsWith("[E] Take", start.Type("hover 0").Trim());
        string german = start.Type("language German", "hover 0");
        Assert.EndsWith("[E] Nehmen", german.Trim());
        Assert.Contains("Bounty", german);
    }

    [Fact]
    public void TranslationsFallBackAndThePlayersFileGoesOverTheShippedOne()
    {
        using var start = new Start(root =>
        {
            string dir = Directory.CreateDirectory(Path.Combine(root, "config", "translations", Guid)).FullName;
            File.WriteAllText(Path.Combine(dir, "English.json"), "{\"wanted_take\": \"Grab\", \"wanted_progress\": \"{0} {7}\"}");
            // French.json is a link to a missing file, so reading it fails.
            File.CreateSymbolicLink(Path.Combine(dir, "French.json"), Path.Combine(dir, "gone"));
        });
        // The player's English file overrides take; an unknown key comes back as itself; the
        // player's progress text uses {7}, past the three arguments, so formatting falls back to
        // the shipped text.
        Assert.Equal("Grab", Translations.T("wanted_take"));
        Assert.Equal("wanted_nothing", Translations.T("wanted_nothing"));
        Assert.Equal("Neck: 1/2", Translations.T("wanted_progress", "Neck", 1, 2));
        // The failed read is reported, and afterwards wanted_take gives the shipped Take rather
        // than the player's Grab.
        Assert.Contains("couldn't read the player's French file", start.Type("language French"));
        Assert.Equal("Take", Translations.T("wanted_take"));
    }

    [Fact]
    public void AReloadedModKeepsItsBoardsAndHeldNoticesWorking()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        start.Post(board, Start.Notice(Kind.Kill, "Boar", 3), Start.Notice(Kind.Kill, "Neck", 2));
        start.Type("take 0");
        // Reload loads a new copy of the mod and gives the one standing board the new components,
        // so the board prefab's last component comes from another assembly.
        Assert.Contains("Gave 1 standing board(s) this copy's components", start.Type("reload"));
        Assert.NotSame(typeof(NoticeBoard).Assembly, ZNetScene.instance.GetPrefab("melvorio_wanted_board").GetComponents<MonoBehaviour>().Last().GetType().Assembly);
        // Each action after the reload must be reported exactly once, the held notice keeps its
        // kill count, and every held item uses the registered notice prefab.
        Assert.Contains("Slay 2 Neck", start.Type("hover 1"));
        Assert.Single(Regex.Matches(start.Type("take 1"), "You took a notice"));
        Assert.Single(Regex.Matches(start.Type("kill Boar"), @"Boar: 1/3"));
        string inv = start.Type("inv");
        Assert.Single(Regex.Matches(inv, "Kills: 1/3"));
        Assert.All(start.Player.GetInventory().GetAllItems(), i => Assert.Same(ZNetScene.instance.GetPrefab("melvorio_wanted_notice"), i.m_dropPrefab));
        // Dawn posting still works after the reload.
        start.Type("dawn");
        Assert.Contains("| Reward: ", start.Type("hover"));
    }
}
