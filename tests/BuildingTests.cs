/*
 * Checks the wanted board as a building piece: how it is listed on the hammer with the configured
 * cost and station, that it is built only from carried materials and not too near another board,
 * and how cost strings and station names are read. Each test makes a fresh Start in a using, so
 * whatever a test changes is thrown away when it ends.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Wanted.Tests;

public class BuildingTests
{
    [Fact]
    public void TheBoardIsOnTheHammerWithItsCostAndStationSettings()
    {
        using var start = new Start();
        Assert.Contains("Wanted board (melvorio_wanted_board): Wood:20, Resin:4, LeatherScraps:2, at piece_workbench", start.Type("pieces"));
        // The second listing shows that setting Cost changes what the hammer lists.
        Assert.Contains("Wanted board (melvorio_wanted_board): Wood:5, Flint:2, at piece_workbench", start.Type("set Cost = Wood:5, Flint:2", "pieces"));
        // A cost that names an unknown item is refused with a warning that quotes the name, and
        // the last good cost, Wood:5, Flint:2, stays in place.
        string bad = start.Type("set Cost = Wood:5, Nothing:2", "pieces");
        Assert.Contains("[Warning: Wanted]", bad);
        Assert.Contains("\"Nothing\"", bad);
        Assert.Contains("Wood:5, Flint:2, at piece_workbench", bad);
        // Setting the station to none keeps the cost and lists the board with no station.
        Assert.Contains("Wood:5, Flint:2, no station", start.Type("set Station = none", "pieces"));
    }

    [Fact]
    public void TheBoardIsBuiltWithItsMaterialsAndNotTooCloseToAnother()
    {
        using var start = new Start();
        start.Type("set Cost = Wood:5, Flint:2");
        // With no wood or flint carried, the board is not built and no board is loaded.
        Assert.Contains("Not built", start.Type("build 0 6"));
        Assert.Empty(NoticeBoard.Loaded);
        string built = start.Type("give Wood 10", "give Flint 4", "build 0 6", "inv");
        Assert.Contains("Built Wanted board", built);
        Assert.Contains("Wood x5", built);
        Assert.Contains("Flint x2", built);
        // A spot at 0 20 is 14 m from the board built at 0 6, and the refusal gives that distance
        // against the least distance of 50.
        Assert.Contains("(14 m of 50)", start.Type("build 0 20"));
        Assert.Contains("Built Wanted board", start.Type("build 0 70"));
        Assert.Equal(2, NoticeBoard.Loaded.Count);
        // The board's ZDO holds the stable hash of its prefab name with any "(Clone)" cut off, the
        // same value ZNetView's Awake stores.
        Assert.Equal(Utils.GetPrefabName(NoticeBoard.Loaded[0].gameObject).GetStableHashCode(), NoticeBoard.Loaded[0].GetComponent<ZNetView>().GetZDO().GetPrefab());
    }

    [Fact]
    public void CostsRefuseMistakesAndReadTheThirdPartByUse()
    {
        using var start = new Start();
        // Each of these is refused: no amount, a zero amount, an amount that isn't a number, an
        // unknown item, an item named twice, an empty cost, and a third part that isn't true or
        // false for a building.
        foreach (string bad in new[] { "Wood", "Wood:0", "Wood:x", "Nothing:2", "Wood:2, Wood:3", "", "Wood:2:maybe" })
            Assert.Null(Costs.Parse(bad, new List<string>(), false));
        // For a building, the third part says whether the resource is recovered, and a resource
        // with no third part is recovered; for a recipe, the third part is the amount per level,
        // and a negative one is refused.
        Piece.Requirement[] building = Costs.Parse("Wood:2:false, Flint:1", null, false);
        Assert.Equal(new[] { false, true }, building.Select(r => r.m_recover));
        Piece.Requirement recipe = Costs.Parse("Wood:2:3", null, true).Single();
        Assert.Equal(3, recipe.m_amountPerLevel);
        Assert.Null(Costs.Parse("Wood:2:-1", null, true));
        Assert.NotNull(Costs.FindItem("Resin"));
    }

    [Fact]
    public void StationsAreLookedUpByPrefabNameOrNone()
    {
        using var start = new Start();
        // Spaces around the name are trimmed, and "None" gives no station while still counting as
        // found, unlike an unknown name.
        Assert.Equal("piece_workbench", Costs.FindStation(" piece_workbench ", out bool found).name);
        Assert.True(found);
        Assert.Null(Costs.FindStation("None", out found));
        Assert.True(found);
        Assert.Null(Costs.FindStation("forge", out found));
        Assert.False(found);
    }

    [Fact]
    public void SpacingRefusesUnderTheLeastDistanceAndZeroTurnsItOff()
    {
        using var start = new Start();
        start.Board();
        // A point 54 along z is far enough and gets null; half a metre nearer, it gets back 49.5,
        // the distance that falls short of the least distance.
        Assert.Null(Spacing.TooClose(new Vector3(0f, 0f, 54f)));
        Assert.Equal(49.5f, Spacing.TooClose(new Vector3(0f, 0f, 53.5f)).Value, 3);
        // With a least distance of 0 the check is off, so even a point 4.5 along z passes.
        start.Type("set Least distance between boards = 0");
        Assert.Null(Spacing.TooClose(new Vector3(0f, 0f, 4.5f)));
    }
}
