/*
 * Checks the contracts file and the wanted console tools. Contracts writes the contracts file
 * before start-up. Json takes the text from the first { to the last } of a command's output and
 * parses it, so tool replies can be read as JSON even with log text around them. Each test starts
 * a fresh world through Start.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Wanted.Tests;

public class ToolTests
{
    private static void Contracts(string root, string json) =>
        File.WriteAllText(Path.Combine(root, "config", "melvorio.valheim.wanted.contracts.json"), json);

    private static JToken Json(string output) => JToken.Parse(output.Substring(output.IndexOf('{'), output.LastIndexOf('}') - output.IndexOf('{') + 1));

    [Fact]
    public void TheContractsFileChangesWhatNoticesAskForAndAMistakeFallsBack()
    {
        // A valid file adds a Skittermole kill entry and removes Boar, so a sample of 60 notices
        // contains no Boar.
        using (var start = new Start(root => Contracts(root, "{ \"add\": [ { \"kind\": \"Kill\", \"tier\": 0, \"prefab\": \"Skittermole\", \"count\": 4, \"value\": 5 } ], \"remove\": [\"Boar\"] }")))
        {
            string[] sample = Json(start.Type("wanted sample 60 0"))["sample"].Select(t => (string)t).ToArray();
            Assert.DoesNotContain(sample, s => s.Contains(" Boar "));
            Assert.Contains(ContractData.Entries, e => e.Kind == Kind.Kill && e.Prefab == "Skittermole" && e.Value == 5);
        }
        // The text tier makes the file a mistake; the whole file is rejected with a warning, so
        // Boar stays in and Skittermole is not added.
        using (var start = new Start(root => Contracts(root, "{ \"add\": [ { \"kind\": \"Kill\", \"tier\": 0, \"prefab\": \"Skittermole\" }, { \"kind\": \"Gather\", \"tier\": \"x\", \"prefab\": \"Glowcap\" } ], \"remove\": [\"Boar\"] }")))
        {
            Assert.Contains("[Warning: Wanted] The contracts file has a mistake", start.Output);
            Assert.Contains(ContractData.Entries, e => e.Prefab == "Boar");
            Assert.DoesNotContain(ContractData.Entries, e => e.Prefab == "Skittermole");
        }
    }

    [Fact]
    public void DiscoveryFindsAnotherModsCreatureAndItemWithTierAndWorth()
    {
        using var start = new Start();
        // Found lists each discovered entry as kind, tier, prefab, count and worth with its
        // display name, and creaturesSkipped gives the reason a boss was left out.
        JToken found = Json(start.Type("wanted found"));
        Assert.Equal(new[] { "Kill t0 Skittermole x4 @4.5 (Skittermole)", "Gather t0 Glowcap x15 @1 (Glowcap)", "Trophy t0 TrophySkittermole x3 @9 (Skittermole trophy)" },
            found["found"].Select(t => (string)t).Where(s => s.Contains("Skittermole") || s.Contains("Glowcap")));
        Assert.Contains("Eikthyr (Eikthyr): a boss", found["creaturesSkipped"].Select(t => (string)t));
    }

    [Fact]
    public void TheLooksSettingsRedrawThePapersUp()
    {
        using var start = new Start();
        NoticeBoard board = start.Board();
        // The paper renderer of each of the ten slots is fetched once and rechecked after each
        // setting change.
        MeshRenderer[] papers = Enumerable.Range(0, 10).Select(s => board.transform.Find("wanted_look/notice_" + s + "/paper").GetComponent<MeshRenderer>()).ToArray();
        // Ten notices are posted after clearing, so every slot is filled.
        start.Type("set Most notices on a board = 10", "wanted post 10 clear");
        // The expected material is the sketch for the heading, or the kind's plain paper when
        // there is no heading or no sketch.
        Material Expected(int slot, Heading? heading) =>
            (heading.HasValue ? Sketch.For(board.ContractAt(slot), ZNetScene.instance, heading.Value) : null) ?? Paper.For(board.ContractAt(slot).Kind, ZNetScene.instance);
        void Shows(Heading? heading) => Assert.All(Enumerable.Range(0, 10), s => Assert.Same(Expected(s, heading), papers[s].sharedMaterial));
        Shows(Heading.Runes);
        // At least one paper must really show a sketch, so plain paper alone cannot pass the
        // check.
        Assert.Contains(papers, p => p.sharedMaterial.name.StartsWith("wanted_sketch_"));
        start.Type("set Illustrated notices = false");
        Shows(null);
        start.Type("set Illustrated notices = true");
        Shows(Heading.Runes);
        start.Type("set Heading = Wanted");
        Shows(Heading.Wanted);
    }

    [Fact]
    public void TheWantedCommandAnswersEachOfItsWords()
    {
        using var start = new Start();
        // Bare wanted prints its usage, and the world tier goes from 0 to 1 once defeated_eikthyr
        // is set.
        Assert.StartsWith("wanted boards [radius]", (string)Json(start.Type("wanted"))["usage"]);
        Assert.Equal(0, (int)Json(start.Type("wanted names"))["worldTier"]);
        Assert.Equal(1, (int)Json(start.Type("beat defeated_eikthyr", "wanted names"))["worldTier"]);
        Assert.Contains("Spawns_Meadows: biome=Meadows (1)", start.Type("wanted spawns Boar"));
        Assert.Empty(Json(start.Type("wanted spawns Nobody"))["spawns"]);
        Assert.All(Json(start.Type("wanted sample 5 0"))["sample"], s => Assert.Matches(@"^t0 \w+ \w+ x\d+ -> Coins:\d+", (string)s));
        // Sketch writes a paper file and an icon file; the paper starts with the PNG signature.
        JToken sketch = Json(start.Type("wanted sketch Kill Boar 6 runes"));
        Assert.True(File.Exists((string)sketch["paper"]) && File.Exists((string)sketch["icon"]));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes((string)sketch["paper"]).Take(4));
        // A bad kind, an unknown target and no board within 20 m each answer with an error line.
        Assert.Contains("error: Kind: Kill, Gather, Trophy or Provisions.", start.Type("wanted sketch Foo Boar 6"));
        Assert.Contains("error: No picture of Nothing.", start.Type("wanted sketch Kill Nothing 3"));
        Assert.Contains("error: No Wanted board within 20 m.", start.Type("wanted post 1"));
        NoticeBoard board = start.Board();
        // Post reads the count, clear, pins and kinds in order: the first notice gets Arrow and
        // Kill, the second Knife and Gather.
        Assert.Equal(3, (int)Json(start.Type("wanted post 3 clear arrow knife kill gather"))["posted"]);
        Contract[] up = Enumerable.Range(0, 10).Select(board.ContractAt).Where(c => c != null).ToArray();
        Assert.Equal((Pin.Arrow, Pin.Knife, Kind.Kill, Kind.Gather), (up[0].Pin, up[1].Pin, up[0].Kind, up[1].Kind));
        // Boards reports the one board, with zero plank wobble and exactly the notices string
        // stored in its ZDO.
        JToken shown = Json(start.Type("wanted boards"))["boards"].Single();
        Assert.Equal(0f, (float)shown["plank"]["wobble"]);
        Assert.Equal(board.GetComponent<ZNetView>().GetZDO().GetString("Wanted.notices"), (string)shown["notices"]);
        Assert.Contains("t0 TrophyDeer | Deer @3 x5 drops it 50 % | usual x2, each worth 6, notice for x2 pays 24", start.Type("wanted trophies"));
        // Gathers shows the old and new count and worth for each item: 15 at 1.3 is 19.5, shown as
        // 20.
        Assert.Contains("t0 Flint | was x15 @1 = 15 | one takes 1.3, most x30 | now x15 @1.3 = 20 | Rock_3[Rock] 0.75", start.Type("wanted gathers"));
    }
}
