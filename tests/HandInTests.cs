/*
 * Exercises handing in notices at a board. Each test builds a fresh world through Start, posts or
 * gives contracts, and drives the player with typed console commands. It then reads back chat
 * lines, box contents, notice progress and the board's ZDO. Held gives the player a contract as a
 * notice item, and Box reaches the board's container inventory, where notices and goods are put to
 * be paid. Payment is settled on closing the box, so every hand-in sequence ends with close.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Wanted.Tests;

public class HandInTests
{
    /// <summary>
    /// Returns the last notice in the inventory, which is taken to be the one Give just added when
    /// several notices are already held.
    /// </summary>
    private static ItemDrop.ItemData Held(Start start, Contract c)
    {
        NoticeItem.Give(start.Player, c);
        return start.Player.GetInventory().GetAllItems().Last(NoticeItem.Is);
    }

    private static Inventory Box(NoticeBoard board) => board.GetComponent<Container>().GetInventory();

    [Fact]
    public void KillsOfTheNoticesCreatureCountOnIt()
    {
        using var start = new Start();
        start.Post(start.Board(), Start.Notice(Kind.Kill, "Neck", 2));
        // The Boar kill must not count for a Neck notice; the first Neck kill shows 1/2 at the top
        // left, the second completes it, and no 0/2 line ever appears.
        string said = start.Type("take 0", "kill Boar", "kill Neck 2", "inv");
        Assert.Contains("[TopLeft] Neck: 1/2", said);
        Assert.Contains("[Center] Slay 2 Neck: done!", said);
        Assert.DoesNotContain("0/2", said);
        Assert.Contains("Done: hand it in", said);
        ItemDrop.ItemData notice = start.Player.GetInventory().GetAllItems().Single(NoticeItem.Is);
        // A done notice's icon is the sketch built with the true flag and not the one built with
        // false, so finishing a notice changes its icon.
        Assert.Same(Sketch.IconFor(NoticeItem.ContractOf(notice), ZNetScene.instance, Heading.Runes, true), notice.GetIcon());
        Assert.NotSame(Sketch.IconFor(NoticeItem.ContractOf(notice), ZNetScene.instance, Heading.Runes, false), notice.GetIcon());
    }

    [Fact]
    public void FinishedNoticesInTheClosedBoxArePaidAndTakeTheirGoods()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        start.Post(board, Start.Notice(Kind.Kill, "Neck", 1, "Coins:7,Flint:3"), Start.Notice(Kind.Gather, "Stone", 12));
        // The gather notice stays on the board; only the finished kill notice goes in the box, and
        // closing pays 7 Coins and 3 Flint into that box.
        string paid = start.Type("take 0", "kill Neck", "open", "put notice 1", "close");
        Assert.Contains("Paid for Slay 1 Neck: 7 Coins, 3 Flint", paid);
        Assert.Equal(new[] { "Coins x7", "Flint x3" }, Box(board).GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack));
        // The board's ZDO keeps the paid item names under HandIn.KeyPouch, and the pouch model
        // under wanted_look becomes visible.
        Assert.Equal("Coins,Flint", board.GetComponent<ZNetView>().GetZDO().GetString(HandIn.KeyPouch));
        Assert.True(board.transform.Find("wanted_look/wanted_pouch").gameObject.activeSelf);
        // With only 11 of the 12 Stone in the box, closing refuses payment and leaves all 11 Stone
        // in place.
        string shortBy = start.Type("take 1", "give Stone 20", "open", "put notice 1", "put Stone 11", "close");
        Assert.Contains("Gather 12 Stone: only 11 of 12 in the box.", shortBy);
        Assert.Equal(11, HandIn.CountOf(Box(board), "Stone"));
        // Adding 5 makes 16; payment takes exactly 12, leaving 4, and the notice itself is removed
        // from the box.
        Assert.Contains("Paid for Gather 12 Stone: 5 Coins", start.Type("open", "put Stone 5", "close"));
        Assert.Equal(4, HandIn.CountOf(Box(board), "Stone"));
        Assert.DoesNotContain(Box(board).GetAllItems(), NoticeItem.Is);
    }

    [Fact]
    public void AVariantOfTheCreatureCountsAndADoneNoticeTakesNoMore()
    {
        using var start = new Start();
        // A clone of the Neck prefab, renamed Neck_Elder, is registered through ItemReload.Replace
        // so that a kill under that name can be recorded.
        GameObject elder = Object.Instantiate(ZNetScene.instance.GetPrefab("Neck"), NoticeItem.Prefab.transform.parent);
        elder.name = "Neck_Elder";
        ItemReload.Replace(ZNetScene.instance, null, new[] { elder });
        ItemDrop.ItemData notice = Held(start, Start.Notice(Kind.Kill, "Neck", 2));
        // A Neck_Elder kill counts toward a Neck notice as a variant of it.
        start.Type("kill Neck_Elder");
        Assert.Equal(1, Kills.Progress(notice));
        Assert.Contains("done!", start.Type("kill Neck"));
        // Once progress reaches 2 of 2, a further kill shows no progress line and the count stays
        // at 2.
        Assert.DoesNotContain("[TopLeft]", start.Type("kill Neck"));
        Assert.Equal(2, Kills.Progress(notice));
    }

    [Fact]
    public void TheKillRpcIsRegisteredOncePerRoutedRpcAndOnANewOne()
    {
        using var start = new Start();
        ItemDrop.ItemData notice = Held(start, Start.Notice(Kind.Kill, "Boar", 5));
        // The frames let the mod register its Wanted_Kill handler before the RPC is invoked
        // directly.
        start.Game.Frames(3f);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), "Wanted_Kill", "Boar");
        Assert.Equal(1, Kills.Progress(notice));
        // A new ZRoutedRpc is expected to become ZRoutedRpc.instance; after one frame the handler
        // must be on it, and progress going from 1 to exactly 2 shows each kill counted once.
        _ = new ZRoutedRpc(true);
        start.Game.Frames(1f);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), "Wanted_Kill", "Boar");
        Assert.Equal(2, Kills.Progress(notice));
    }

    [Fact]
    public void HandingInRefusesWhatIsNotDoneAlreadyPaidOrHasNoRoom()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        Held(start, Start.Notice(Kind.Kill, "Boar", 1));
        // A kill notice at 0/1 is refused with its progress shown and stays in the box; the box is
        // then cleared for the next case.
        Assert.Contains("Slay 1 Boar: not done yet (0/1).", start.Type("open", "put notice 1", "close"));
        Assert.Single(Box(board).GetAllItems(), NoticeItem.Is);
        Box(board).GetAllItems().Clear();
        Contract twice = Start.Notice(Kind.Kill, "Boar", 1, "Coins:1");
        // Both notices carry the same contract Id, so the second one put in is refused as already
        // paid and stays as the only notice in the box.
        Held(start, twice);
        Held(start, twice);
        string said = start.Type("kill Boar", "open", "put notice 1", "put notice 1", "close");
        Assert.Contains("This notice has been paid already.", said);
        Assert.Single(Box(board).GetAllItems(), NoticeItem.Is);
        Box(board).GetAllItems().Clear();
        // Nine Hammer stacks fill the box so the three-item reward has no room; pay is refused and
        // the notice remains.
        for (int i = 0; i < 9; i++) Box(board).AddItem(ZNetScene.instance.GetPrefab("Hammer"), 1);
        Held(start, Start.Notice(Kind.Kill, "Boar", 1, "Coins:1,Flint:1,Resin:1"));
        Assert.Contains("The box has no room for the reward.", start.Type("kill Boar", "open", "put notice 1", "close"));
        Assert.Single(Box(board).GetAllItems(), NoticeItem.Is);
    }

    [Fact]
    public void SmallerStacksAreTakenFirstAndThePaidListKeepsTheNewest200()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        ZDO zdo = board.GetComponent<ZNetView>().GetZDO();
        // The paid list starts full, with 200 Ids from old0 to old199.
        zdo.Set("Wanted.paid", string.Join(",", Enumerable.Range(0, 200).Select(i => "old" + i)));
        GameObject stone = ZNetScene.instance.GetPrefab("Stone");
        start.Type("give Stone 50", "open", "put Stone 50");
        // A second Stone stack of 10 goes in directly, so the box holds stacks of 50 and 10.
        Box(board).AddItem(new ItemDrop.ItemData { m_shared = stone.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = stone, m_stack = 10 });
        Contract c = Start.Notice(Kind.Gather, "Stone", 20);
        Held(start, c);
        start.Type("put notice 1", "close");
        // The 20 Stone are taken from the 10 stack first and then 10 from the 50, leaving a single
        // stack of 40.
        Assert.Equal(new[] { 40 }, Box(board).GetAllItems().Where(i => i.m_dropPrefab == stone).Select(i => i.m_stack));
        string[] paid = zdo.GetString("Wanted.paid").Split(',');
        // Adding the new Id drops the oldest, old0, so the list stays at 200 with old1 first and
        // the contract's Id last.
        Assert.Equal(200, paid.Length);
        Assert.Equal(("old1", c.Id), (paid[0], paid[199]));
    }
}
