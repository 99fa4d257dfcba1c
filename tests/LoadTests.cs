/*
 * Checks start-up: the loaded log line with no warnings, a settings file with 18 documented
 * settings in five numbered sections, the contracts template, the English translation, and that
 * values written before start-up are read.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Wanted.Tests;

public class LoadTests
{
    [Fact]
    public void TheModLoadsAndWritesItsSettingsAndTemplate()
    {
        using var start = new Start();
        // 999 is above the allowed range and is held at 500, both in the reply and in the written
        // file.
        string said = start.Type("set Reward percent = 999");

        Assert.Contains("Wanted 1.0.2 loaded", start.Output);
        Assert.DoesNotMatch(@"\[(Warning|Error)", start.Output);
        string cfg = start.Config("melvorio.valheim.wanted.cfg");
        Assert.Equal(18, Regex.Matches(cfg, @"^# Default value: ", RegexOptions.Multiline).Count);
        Assert.Equal(new[] { "1 - Building", "2 - Notices", "3 - Rewards", "4 - Looks", "5 - Your notices" },
            Regex.Matches(cfg, @"^\[(.+)\]$", RegexOptions.Multiline).Select(m => m.Groups[1].Value));
        Assert.Contains("Reward percent = 500", said);
        Assert.Contains("\nReward percent = 500", cfg);
        Assert.Contains("\"_help\"", start.Config("melvorio.valheim.wanted.contracts.json"));
        Assert.Equal("Bounty", Melvorio.Shared.Translations.T("wanted_kind_kill"));
    }

    [Fact]
    public void AValueWrittenBeforeTheStartIsUsed()
    {
        using var start = new Start(root => File.WriteAllText(Path.Combine(root, "config", "melvorio.valheim.wanted.cfg"),
            "[3 - Rewards]\nReward percent = 250\n[2 - Notices]\nMost notices on a board = 40\n"));

        Assert.Equal(250, Plugin.RewardPercent.Value);
        // A value of 40 for the most notices comes back as 10, so that setting is capped at 10.
        Assert.Equal(10, Plugin.MaxNotices.Value);
    }
}
