/*
 * Covers posting and taking notices on a board: how many are posted at dawn and the settings that
 * drive this, hover text, taking into the bag up to its limit, notice item text and icons, and
 * removal of notices whose target the world lacks. It also covers the text form of a Contract and
 * reward making. Start gives each test a fresh world, dawn commands advance to the next dawn, and
 * Count and ContractAt read back the notices posted in slots 0 to 9.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Wanted.Tests;

public class NoticeTests
{
    [Fact]
    public void ANewBoardWaitsForDawnThenPostsNeverPastTheMost()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        Assert.Equal(0, board.Count());
        // With default settings the first dawn posts 3 to 5; three more dawns reach 5 and stop, so
        // 5 is the default most.
        start.Type("dawn");
        Assert.InRange(board.Count(), 3, 5);
        start.Type("dawn 3");
        Assert.Equal(5, board.Count());
        // Raising the most to 8 lets nine further dawns fill the board to exactly 8.
        start.Type("set Most notices on a board = 8", "dawn 9");
        Assert.Equal(8, board.Count());
    }

    [Fact]
    public void HoverShowsTheEmptyHintOrEachNotice()
    {
        using var start = new Start();
        start.Board();
        Assert.Contains("No notices up yet", start.Type("hover"));
        string shown = start.Type("dawn", "hover");
        // Each notice is one line: slot digit, kind, task with count and a capitalised name, and a
        // coin reward; no raw item_ or enemy_ key may leak through.
        Assert.InRange(Regex.Matches(shown, @"^\d: (Bounty|Gathering|Trophies|Provisions) \| (Slay|Gather|Bring|Deliver) \d+ [A-Z][a-z].* \| Reward: \d+ Coins", RegexOptions.Multiline).Count, 3, 5);
        Assert.DoesNotMatch(@"\[(item|enemy)_", shown);
    }

    [Fact]
    public void TakingPutsTheNoticeInTheBagUpToTheCap()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        start.Type("set First dawn: fewest notices = 5", "dawn");
        // Slots are found by scanning 0 to 9, because posted notices need not sit in the first
        // slots.
        int[] slots = Enumerable.Range(0, 10).Where(s => board.ContractAt(s) != null).ToArray();
        Contract first = board.ContractAt(slots[0]);
        Assert.Contains("You took a notice: " + first.Line(), start.Type("take " + slots[0]));
        Assert.Null(board.ContractAt(slots[0]));
        Assert.Equal(first.Id, NoticeItem.ContractOf(start.Player.GetInventory().GetAllItems().Single(NoticeItem.Is)).Id);
        // A taken slot is left empty, so taking it again finds nothing.
        Assert.Contains("Nothing there", start.Type("take " + slots[0]));
        start.Type("take " + slots[1], "take " + slots[2]);
        // The fourth take is refused at the carry limit of 3, and that notice stays on the board.
        Assert.Contains("You can carry 3 notices at most.", start.Type("take " + slots[3]));
        Assert.Equal(3, NoticeItem.Carried(start.Player));
        Assert.NotNull(board.ContractAt(slots[3]));
    }

    [Fact]
    public void TheNoticeShowsItsContractStatusAndSketch()
    {
        using var start = new Start();
        start.Post(start.Board(), Start.Notice(Kind.Kill, "Neck", 4), Start.Notice(Kind.Gather, "Stone", 9));
        string inv = start.Type("take 0", "take 1", "give Stone 3", "inv");
        // Kill notices show kills so far and gather notices the count carried, here 3 of 9; with
        // illustration on, the icon is the target's sketch, and with it off, the kind's icon.
        Assert.Contains("Bounty\n    Slay 4 Neck\n    Reward: 5 Coins\n    Kills: 0/4", inv);
        Assert.Contains("Gathering\n    Gather 9 Stone\n    Reward: 5 Coins\n    You have 3/9", inv);
        Assert.Contains("icon: wanted_sketch_icon_Neck", inv);
        Assert.Contains("icon: wanted_sketch_icon_Stone", inv);
        inv = start.Type("set Illustrated notices = false", "inv");
        Assert.Contains("icon: wanted_icon_Kill\n", inv);
        Assert.Contains("icon: wanted_icon_Gather\n", inv);
    }

    [Fact]
    public void TheFirstDawnPostsBetweenTheFewestAndTheMostNeverUnderTheFewest()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        // A most below the fewest does not lower the first post: fewest 4 and most 1 give exactly
        // 4.
        start.Type("set First dawn: fewest notices = 4", "set First dawn: most notices = 1", "dawn");
        Assert.Equal(4, board.Count());
    }

    [Fact]
    public void LaterDawnsTakeEachChanceInTurnAndStopAtAMissOrABadEntry()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        // The first dawn posts exactly 1.
        start.Type("set Most notices on a board = 10", "set First dawn: fewest notices = 1", "set First dawn: most notices = 1", "dawn");
        // The counts show each later dawn posts one notice and then rolls the chances in order: 1
        // + 1 + two hits = 4, and the bad x stops the list before the last 100.
        start.Type("set More notices at dawn = 100, 100, x, 100", "dawn");
        Assert.Equal(4, board.Count());
        // A first chance of 0 misses and stops the list, so only the dawn's single notice is
        // added: 5.
        start.Type("set More notices at dawn = 0, 100", "dawn");
        Assert.Equal(5, board.Count());
        // 5 + 1 + four hits would be 10, but the most of 7 caps it.
        start.Type("set More notices at dawn = 100, 100, 100, 100", "set Most notices on a board = 7", "dawn");
        Assert.Equal(7, board.Count());
    }

    [Fact]
    public void MissedDawnsCatchUpToFiveAndADayGoingBackPostsNothing()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        start.Type("set Most notices on a board = 10", "set First dawn: fewest notices = 1", "set First dawn: most notices = 1",
            "set More notices at dawn = 0", "dawn", "dawn 8");
        // Eight missed dawns are caught up only five times, so 1 + 5 = 6.
        Assert.Equal(6, board.Count());
        // After moving back three days, the next two dawns post nothing; posting resumes on the
        // dawn after.
        EnvMan.instance.SkipDays(-3);
        start.Type("dawn 2");
        Assert.Equal(6, board.Count());
        start.Type("dawn");
        Assert.Equal(7, board.Count());
    }

    [Fact]
    public void ANoticeForSomethingTheWorldLacksComesDown()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        start.Post(board, Start.Notice(Kind.Kill, "Nobody", 3), Start.Notice(Kind.Kill, "Boar", 3));
        // A notice for a target the world lacks is taken down within a few frames, while the Boar
        // notice in slot 1 stays.
        start.Game.Frames(3f);
        Assert.Null(board.ContractAt(0));
        Assert.Equal("Boar", board.ContractAt(1).Target);
    }

    [Fact]
    public void ContractTextReadsBackAndBadTextReadsAsNothing()
    {
        // The reward holds a zero count, an entry with no count and a non-numeric count to test
        // parsing.
        var c = new Contract { Kind = Kind.Trophy, Target = "TrophyBoar", Count = 2, Tier = 1, Reward = "Coins:3,Flint:0,Bad,Resin:x,Wood:4", Id = "ab", Pin = Pin.Knife };
        Contract back = Contract.Read(c.Write());
        Assert.Equal((Kind.Trophy, "TrophyBoar", 2, 1, "ab", Pin.Knife), (back.Kind, back.Target, back.Count, back.Tier, back.Id, back.Pin));
        // Only entries with a name and a count above zero survive: Flint:0, Bad and Resin:x are
        // dropped.
        Assert.Equal(new[] { "Coins", "Wood" }, back.RewardItems().Select(r => r.Key));
        // Six fields with no pin read as Pin.None; null, empty, five fields, a non-numeric kind or
        // a non-numeric count all read as null.
        Assert.Equal(Pin.None, Contract.Read("0|Boar|3|0|Coins:1|id").Pin);
        foreach (string bad in new[] { null, "", "0|Boar|3|0|Coins:1", "x|Boar|3|0|Coins:1|id", "0|Boar|three|0|Coins:1|id" })
            Assert.Null(Contract.Read(bad));
    }

    [Fact]
    public void ATakeWithAStaleIdGetsNothing()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        start.Post(board, Start.Notice(Kind.Kill, "Boar", 3));
        // The Take RPC carries the slot and the expected Id; a mismatched Id leaves the notice on
        // the board and the bag empty.
        board.GetComponent<ZNetView>().InvokeRPC("Wanted_Take", 0, "stale");
        Assert.NotNull(board.ContractAt(0));
        Assert.Equal(0, NoticeItem.Carried(start.Player));
    }

    [Fact]
    public void AFullBagRefusesTheNotice()
    {
        using var start = new Start();
        start.Post(start.Board(), Start.Notice(Kind.Kill, "Boar", 3));
        // 1600 Stone is enough to fill the bag, leaving no slot for the notice.
        start.Type("give Stone 1600");
        Assert.Contains("Your bag is full.", start.Type("take 0"));
    }

    [Fact]
    public void TheRewardPaysItsCoinShareAndAPayItemForTheRest()
    {
        using var start = new Start();
        start.Type("set Idol chance = 0", "set Useful bonus chance = 0", "set Valuable bonus chance = 0", "set Rare find chance = 0");
        // MakeReward is private and is reached by reflection; the chance settings are zeroed so
        // only the coin share and the pay item remain.
        MethodInfo make = typeof(Contracts).GetMethod("MakeReward", BindingFlags.NonPublic | BindingFlags.Static);
        // With seed 3, tier 0 and value 100, coins come to 40, and the pay item's count depends on
        // which item is picked: 30 for DeerHide, otherwise 60.
        var reward = new Contract { Reward = (string)make.Invoke(null, new object[] { new Random(3), 0, 100f }) }.RewardItems().ToList();
        Assert.Equal(("Coins", 40), (reward[0].Key, reward[0].Value));
        Assert.Equal(reward[1].Key == "DeerHide" ? 30 : 60, reward[1].Value);
        start.Type("set Reward percent = 200");
        // Doubling the reward percent with the same seed doubles the coins to 80.
        Assert.Contains("Coins:80,", (string)make.Invoke(null, new object[] { new Random(3), 0, 100f }));
    }
}
