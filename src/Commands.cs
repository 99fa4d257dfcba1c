/*
 * Adds a 'wanted' console command to a separate tools plugin, which it finds at run time through
 * BepInEx's plugin registry and binds only by reflection, so this assembly needs no build-time
 * reference to it. Update polls for that plugin every two seconds and registers once per plugin
 * instance. Unregister removes the registration again under the Owner key. When the command runs,
 * Run picks a subcommand from the second argument; the subcommands inspect nearby boards, the
 * contract catalogue, discovery results and spawn lists, render notice pictures to PNG, or post
 * notices on the nearest board. Each subcommand reports through a callback that Wrap turns into
 * JSON and then into the tools plugin's own result type.
 */
using System.Collections.Generic;
using System.Linq;

namespace Wanted;

internal static class Commands
{
    /// <summary>
    /// Key under which the command is registered and later removed in Unregister, so both calls
    /// must use this same value.
    /// </summary>
    private const string Owner = "Wanted";

    /// <summary>
    /// Help text passed to the tools plugin at registration, and returned by Run for any subcommand
    /// it does not handle.
    /// </summary>
    private const string Usage =
        "wanted boards [radius]: the Wanted boards near the player, which way they face, their notices and" +
        " materials | wanted names: prefab names the contract lists use that this game doesn't have, and" +
        " the world's stage | wanted found: what discovery adds beyond the built-in lists (other mods'" +
        " creatures, things, food, metals) | wanted spawns <creature>: its entries in the world's spawn" +
        " lists | wanted sample [count] [stage]: notices as a board would write them, nothing posted |" +
        " wanted sketch <kind> <prefab> <count> [runes|wanted|none]: a notice's illustrated paper and bag" +
        " icon as PNGs in claude/shots | wanted post [count] [clear] [nail|arrow|knife ...]" +
        " [kill|gather|trophy|provisions ...]: put notices up (clear: take the others down first; pins and" +
        " kinds in place order) on the nearest board now (single player, host or devcommands)";

    /// <summary>
    /// The plugin instance that last received the command. Update compares it by reference, so a
    /// reloaded tools plugin gets a fresh registration. Unregister clears it.
    /// </summary>
    private static BepInEx.BaseUnityPlugin _registeredWith;
    /// <summary>
    /// Unscaled time before which Update returns at once. This keeps the plugin lookup to at most
    /// once every two seconds, even while game time is paused or slowed.
    /// </summary>
    private static float _nextLook;

    /// <summary>
    /// Polls for the tools plugin and registers the command with it. Calling it often is cheap
    /// because of the two-second throttle.
    /// </summary>
    internal static void Update()
    {
        if (UnityEngine.Time.unscaledTime < _nextLook)
        {
            return;
        }

        _nextLook = UnityEngine.Time.unscaledTime + 2f;
        BepInEx.BaseUnityPlugin found = null;
        // Takes the first id in ToolGuids that has a live instance, so the earlier id wins if both
        // plugins are loaded.
        foreach (string id in ToolGuids)
        {
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(id, out BepInEx.PluginInfo info)
                && info.Instance != null)
            {
                found = info.Instance;
                break;
            }
        }

        // Does nothing if no tools plugin is loaded or if this same instance already has the
        // command.
        if (found == null || ReferenceEquals(found, _registeredWith))
        {
            return;
        }

        // Recorded before the reflection calls, so a registration that throws is not attempted
        // again against the same instance.
        _registeredWith = found;
        try
        {
            System.Reflection.MethodInfo register = found.GetType()
                .GetMethod("RegisterCommand", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            // A tools plugin without a public static RegisterCommand is left alone, but it still
            // counts as registered.
            if (register == null)
            {
                return;
            }

            // The third parameter is Func<string[], Action<T>, Action<string>, IEnumerator>; bind
            // T from the assembly's own type and serialise what Output hands us, without any
            // build-time reference to it.
            System.Type t = register.GetParameters()[3].ParameterType.GetGenericArguments()[1].GetGenericArguments()[0];
            // Static Parse(string) on the result type. If it is missing, parse is null, and the
            // delegate creation inside Wrap throws into the catch below.
            System.Reflection.MethodInfo parse = t.GetMethod("Parse", new[] { typeof(string) });
            // Wrap has to be closed over T by reflection, because T is only known at run time.
            object wrapper = typeof(Commands)
                .GetMethod(nameof(Wrap), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .MakeGenericMethod(t)
                .Invoke(null, new object[] { parse });
            // The arguments are owner key, command word, help text and handler, in that order; the
            // handler sits at index 3, where T was read from.
            register.Invoke(null, new object[] { Owner, "wanted", Usage, wrapper });
        }
        catch (System.Exception ex)
        {
            // Any reflection mismatch ends here as a logged warning and does not stop the plugin.
            Plugin.Log.LogWarning("Couldn't add the 'wanted' command to Claude Tools (" + ex.Message + ").");
        }
    }

    // Braces the delegate to the assembly's own T and serialises what Output hands us.
    private static System.Func<string[], System.Action<T>, System.Action<string>, System.Collections.IEnumerator>
        Wrap<T>(System.Reflection.MethodInfo parse)
    {
        // Binds Parse as a Func<string, T>. This throws if Parse does not fit that shape; Update's
        // catch reports the error.
        System.Func<string, T> fromJson = (System.Func<string, T>)System.Delegate
            .CreateDelegate(typeof(System.Func<string, T>), parse);
        // Each result goes from object to JSON text to T, so Run can build plain dictionaries and
        // lists while the tools plugin still receives its own type.
        return (args, output, error) => Run(args,
            o => output(fromJson(Newtonsoft.Json.JsonConvert.SerializeObject(o))), error);
    }

    // Removes this mod's commands from the tools plugin.
    internal static void Unregister()
    {
        // Does nothing when nothing was registered. The null-conditional calls also skip a tools
        // plugin that has no UnregisterAll.
        try
        {
            _registeredWith?.GetType()
                .GetMethod("UnregisterAll", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                ?.Invoke(null, new object[] { Owner });
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning("Couldn't remove the 'wanted' command (" + ex.Message + ").");
        }

        // Cleared even when removal failed, so the next Update registers again with whichever
        // plugin it finds.
        _registeredWith = null;
    }

    /// <summary>
    /// Handles one invocation, with the subcommand in args[1], matched in lower case. All work runs
    /// synchronously and the method returns null, not an enumerator. Each branch reports once,
    /// through either output or error, and any exception becomes an error carrying its message.
    /// </summary>
    private static System.Collections.IEnumerator Run(string[] args, System.Action<object> output,
        System.Action<string> error)
    {
        try
        {
            // With no subcommand, what is empty and falls through to the usage output near the
            // end.
            string what = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            // Without a creature name, the spawns branch is skipped and usage is returned.
            if (what == "spawns" && args.Length > 2)
            {
                // The creature's entries in the world's spawn lists, with what each asks for.
                var lines = new List<string>();
                var lists = new List<SpawnSystemList>();
                // Spawn lists are read from the _ZoneCtrl prefab's SpawnSystem. If that is
                // missing, the reported list is empty.
                SpawnSystem system = ZNetScene.instance.GetPrefab("_ZoneCtrl")?.GetComponent<SpawnSystem>();
                if (system != null) { lists.AddRange(system.m_spawnLists); }
                foreach (SpawnSystemList list in lists)
                {
                    foreach (SpawnSystem.SpawnData d in list.m_spawners)
                    {
                        // Prefab names are compared with args[2] exactly, case included.
                        if (d.m_prefab != null && d.m_prefab.name == args[2])
                        {
                            lines.Add($"{list.name}: biome={d.m_biome} ({(int)d.m_biome}) area={d.m_biomeArea} enabled={d.m_enabled}"
                                + $" key='{d.m_requiredGlobalKey}' event='{d.m_requiredPersistentEvent}' night={d.m_spawnAtNight}/{d.m_spawnAtDay}");
                        }
                    }
                }

                output(new Dictionary<string, object> { ["spawns"] = lines });
                return null;
            }

            if (what == "post")
            {
                // && binds tighter than ||, so this reads: running as server, or cheats enabled in
                // the console.
                bool authority = ZNet.instance != null && ZNet.instance.IsServer()
                    || Console.instance != null && Console.instance.IsCheatsEnabled();
                if (!authority)
                {
                    error("wanted post changes the world: single player, the host, or with devcommands.");
                    return null;
                }

                Player me = Player.m_localPlayer;
                if (me == null)
                {
                    error("Not in a world.");
                    return null;
                }

                // Picks the nearest loaded board by straight-line distance. Destroyed boards
                // compare equal to null in Unity and are filtered out first.
                NoticeBoard best = NoticeBoard.Loaded.Where(b => b != null)
                    .OrderBy(b => UnityEngine.Vector3.Distance(b.transform.position, me.transform.position)).FirstOrDefault();
                // A board farther than 20 m counts as none; one at 25 m gives this error.
                if (best == null || UnityEngine.Vector3.Distance(best.transform.position, me.transform.position) > 20f)
                {
                    error("No Wanted board within 20 m.");
                    return null;
                }

                // The notice count defaults to 1 when it is absent or not an integer, so 'post x'
                // also posts one.
                int n = args.Length > 2 && int.TryParse(args[2], out int given) ? given : 1;
                var posted = new List<Pin>();
                var kinds = new List<Kind>();
                bool clear = false;
                // Options start after the count. Each word is checked for 'clear' first, then
                // tried as a Pin, then as a Kind; words that fit none are dropped. Order is kept,
                // so 'nail arrow kill' gives pins [nail, arrow] and kinds [kill]. A numeric word
                // parses as a Pin value.
                for (int i = 3; i < args.Length; i++)
                {
                    if (args[i].Equals("clear", System.StringComparison.OrdinalIgnoreCase))
                    {
                        clear = true;
                        continue;
                    }

                    if (System.Enum.TryParse(args[i], true, out Pin pin))
                    {
                        posted.Add(pin);
                    }
                    else if (System.Enum.TryParse(args[i], true, out Kind k))
                    {
                        kinds.Add(k);
                    }
                }

                // PostNow's return value is reported unchanged under 'posted'.
                output(new Dictionary<string, object>
                {
                    ["posted"] = best.PostNow(n, posted, kinds, clear),
                });
                return null;
            }

            // Needs kind, prefab and count. With fewer words, sketch falls through to usage.
            if (what == "sketch" && args.Length > 4)
            {
                // A notice's paper (and bag icon), rendered to PNG.
                if (!System.Enum.TryParse(args[2], true, out Kind sketchKind))
                {
                    error("Kind: Kill, Gather, Trophy or Provisions.");
                    return null;
                }

                // A contract used only for drawing. A non-numeric count falls back to 1, and the
                // Id is fixed.
                var sketch = new Contract
                {
                    Kind = sketchKind, Target = args[3],
                    Count = int.TryParse(args[4], out int sketchCount) ? sketchCount : 1, Id = "sketch",
                };
                // An optional fifth word picks the heading style. When it is absent or unparsable,
                // the configured NoticeHeading is used.
                Heading heading = args.Length > 5 && System.Enum.TryParse(args[5], true, out Heading h)
                    ? h : Plugin.NoticeHeading.Value;
                UnityEngine.Material paper = Sketch.For(sketch, ZNetScene.instance, heading);
                UnityEngine.Sprite icon = Sketch.IconFor(sketch, ZNetScene.instance, heading, false);
                if (paper == null || icon == null)
                {
                    error("No picture of " + args[3] + ".");
                    return null;
                }

                // WriteAllBytes does not create this folder. If it is missing, the resulting
                // exception is reported by the catch at the end of Run.
                string dir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "claude", "shots");
                // The paper file name includes kind, prefab, count and heading, so sketching the
                // same notice again overwrites one file. The icon file name leaves out the count.
                string file = System.IO.Path.Combine(dir,
                    $"wanted_sketch_{sketchKind}_{args[3]}_{sketch.Count}_{heading}.png");
                string iconFile = System.IO.Path.Combine(dir,
                    $"wanted_icon_{sketchKind}_{args[3]}_{heading}.png");
                // The cast needs the paper's main texture to be a readable Texture2D. Otherwise
                // the cast or EncodeToPNG throws, which becomes an error.
                System.IO.File.WriteAllBytes(file,
                    ((UnityEngine.Texture2D)paper.mainTexture).EncodeToPNG());
                System.IO.File.WriteAllBytes(iconFile, icon.texture.EncodeToPNG());
                output(new Dictionary<string, object>
                {
                    ["paper"] = file, ["icon"] = iconFile,
                    ["picture"] = Sketch.PictureInfo(sketch, ZNetScene.instance),
                });
                return null;
            }

            if (what == "trophies")
            {
                // For each trophy notice, the creature that supplies it, its chance of dropping one,
                // and what we pay per kill.
                var lines = new List<string>();
                var all = ContractData.AllEntries().ToList();
                foreach (Entry e in all.Where(e => e.Kind == Kind.Trophy))
                {
                    // TrophySource returns the creature entry that supplies this trophy and sets p
                    // to its drop chance.
                    Entry src = Contracts.TrophySource(e.Prefab, all, out float p);
                    if (src == null)
                    {
                        lines.Add($"t{e.Tier} {e.Prefab}: no creature found, priced @{e.Value} x{e.Count}");
                        continue;
                    }

                    // One trophy is worth the creature's kill value divided by the drop chance,
                    // with p floored at 0.01 so it never divides by zero. A value of 20 at p 0.25
                    // gives 80 each.
                    float each = src.Value / UnityEngine.Mathf.Max(0.01f, p);
                    // Expected trophies from the creature's usual kill count, at least 1. A count
                    // of 3 at p 0.25 rounds 0.75 up to 1.
                    int expected = System.Math.Max(1, UnityEngine.Mathf.RoundToInt(src.Count * p));
                    // The pay shown is expected count times worth each times the trophy premium.
                    lines.Add($"t{e.Tier} {e.Prefab} | {src.Prefab} @{src.Value} x{src.Count} drops it {p:P0} | "
                        + $"usual x{expected}, each worth {each:0}, notice for x{expected} pays "
                        + $"{expected * each * Contracts.Premium(Kind.Trophy):0}");
                }

                output(new Dictionary<string, object> { ["trophies"] = lines });
                return null;
            }

            if (what == "gathers")
            {
                // Each gathering entry with where the prefab appears in the world, and what that reads as.
                var lines = new List<string>();
                var all = ContractData.AllEntries().ToList();
                // Maps a prefab name to the places it can be gathered from.
                Dictionary<string, List<Gathering.Source>> sources =
                    Gathering.Sources();
                foreach (Entry e in all.Where(e => e.Kind == Kind.Gather).OrderBy(e => e.Tier))
                {
                    // Lists up to three sources with the highest Each yield, or 'no source found'
                    // when the prefab has none.
                    string places = sources.TryGetValue(e.Prefab, out var list)
                        ? string.Join(", ", list.OrderByDescending(s => s.Each).Take(3)
                            .Select(s => $"{s.Prefab}[{s.Way}] {s.Each:0.##}"))
                        : "no source found";
                    // Entries missing from the built-in list are marked '(found)'.
                    bool builtin = ContractData.Entries.Any(b => b.Kind == Kind.Gather && b.Prefab == e.Prefab);
                    // Price gives the count and per-item value the entry is priced at now; these
                    // are shown next to the catalogue figures after 'was'.
                    Gathering.Price(e, all, out int nowCount, out float nowValue);
                    // When Easiest succeeds, both of its outputs are shown; otherwise 'no way
                    // found'.
                    string via = Gathering.Easiest(e, all, out float easy, out int most)
                        ? $"one takes {easy:0.#}, most x{most}" : "no way found";
                    lines.Add($"t{e.Tier} {e.Prefab}{(builtin ? "" : " (found)")} | was x{e.Count} @{e.Value} = {e.Count * e.Value:0} | {via} | "
                        + $"now x{nowCount} @{nowValue:0.#} = {nowCount * nowValue:0} | {places}");
                }

                output(new Dictionary<string, object> { ["gathers"] = lines });
                return null;
            }

            if (what == "sample")
            {
                // A handful of notices as a board would write them, without posting anything.
                int samples = args.Length > 2 && int.TryParse(args[2], out int given) ? given : 10;
                // The count defaults to 10 and the stage to -1 when missing or unparsable. The
                // stage goes to Contracts.Make unchanged.
                int stage = args.Length > 3 && int.TryParse(args[3], out int st) ? st : -1;
                // Unseeded, so each call draws different notices.
                System.Random rng = new System.Random();
                var lines = new List<string>();
                for (int i = 0; i < samples; i++)
                {
                    Contract c = Contracts.Make(rng, stage);
                    // Draws where Make returns null are skipped, so fewer lines than requested can
                    // come back.
                    if (c != null)
                    {
                        lines.Add($"t{c.Tier} {c.Kind} {c.Target} x{c.Count} -> {c.Reward}");
                    }
                }

                output(new Dictionary<string, object> { ["sample"] = lines });
                return null;
            }
            if (what == "found")
            {
                // What discovery adds beyond the built-in lists: how many found, by tier, and the
                // builtin-list size for contrast.
                Discovery.Forget();
                var all = ContractData.AllEntries().ToList();
                output(new Dictionary<string, object>
                {
                    ["found"] = Discovery.Found.OrderBy(e => e.Tier).ThenBy(e => e.Kind)
                        .Select(e => $"{e.Kind} t{e.Tier} {e.Prefab} x{e.Count} @{e.Value} ({Contracts.DisplayName(e.Prefab)})").ToList(),
                    ["foundRewards"] = Discovery.FoundPay
                        .Select(p => $"t{p.Tier} {p.Prefab} @{p.Value} ({Contracts.DisplayName(p.Prefab)})").ToList(),
                    ["arrows"] = Discovery.Ammo.OrderBy(a => a.Tier)
                        .Select(a => $"t{a.Tier} {a.Prefab} @{a.Value} ({Contracts.DisplayName(a.Prefab)})").ToList(),
                    ["valuables"] = Discovery.Valuables
                        .Select(v => $"{v.Prefab} @{v.Value} ({Contracts.DisplayName(v.Prefab)})").ToList(),
                    ["creaturesSkipped"] = Discovery.Skipped(),
                    ["builtIn"] = ContractData.Entries.Count,
                    ["total"] = all.Count,
                });
                return null;
            }
            if (what == "names")
            {
                // Which prefabs the contract lists ask for that this game doesn't have (so the
                // reward would come out at the fallback).
                output(new Dictionary<string, object>
                {
                    ["unknown"] = Contracts.Unknown(), ["worldTier"] = Contracts.WorldTier(),
                });
                return null;
            }
            // Any subcommand not handled above, including an empty one, gets the usage text.
            if (what != "boards")
            {
                output(new Dictionary<string, object> { ["usage"] = Usage });
                return null;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                error("Not in a world.");
                return null;
            }

            // The radius defaults to 30 m when absent or unparsable.
            float radius = args.Length > 2 && float.TryParse(args[2], out float r) ? r : 30f;
            output(new Dictionary<string, object>
            {
                ["boards"] = Boards(player.transform.position, radius),
            });
        }
        catch (System.Exception ex)
        {
            error(ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Scans every networked object in the scene and keeps those whose ZDO prefab hash matches the
    /// board prefab and lie within the radius. For each kept board it reports position, yaw, the
    /// look's materials and the saved notice state.
    /// </summary>
    private static List<object> Boards(UnityEngine.Vector3 from, float radius)
    {
        var result = new List<object>();
        // ZDOs store the prefab as a stable hash of its name, so the board prefab name is hashed
        // the same way before comparing.
        int hash = Board.PrefabName.GetStableHashCode();
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(
            UnityEngine.FindObjectsSortMode.None))
        {
            if (view == null || view.GetZDO() == null || view.GetZDO().GetPrefab() != hash)
            {
                continue;
            }

            UnityEngine.Transform board = view.transform;
            if (UnityEngine.Vector3.Distance(board.position, from) > radius)
            {
                continue;
            }

            // Child paths under wanted_look. When the look is absent, plank and paper are
            // described as null.
            UnityEngine.Transform look = board.Find("wanted_look");
            UnityEngine.MeshRenderer plank = look != null
                ? look.Find("plank")?.GetComponent<UnityEngine.MeshRenderer>() : null;
            UnityEngine.MeshRenderer paper = look != null
                ? look.Find("notice_0/paper")?.GetComponent<UnityEngine.MeshRenderer>() : null;
            result.Add(new Dictionary<string, object>
            {
                ["at"] = new[] { Round(board.position.x), Round(board.position.y), Round(board.position.z) },
                ["yaw"] = Round(board.eulerAngles.y),
                // Whether the board has the moved chest (0.1.3 or later) or the older middle one.
                ["chest"] = board.Find("wanted_chest") != null ? "moved (0.1.3 or later)" : "in the middle (older)",
                ["plank"] = Describe(plank),
                ["paper"] = Describe(paper),
                ["notices"] = view.GetZDO().GetString("Wanted.notices", ""),
                ["day"] = view.GetZDO().GetInt("Wanted.day", -1),
            });
        }

        return result;
    }

    /// <summary>
    /// Returns null for a missing renderer, a string when it has no material, and otherwise the
    /// material name with its wobble and ripple settings. A property the shader lacks is reported
    /// as -1.
    /// </summary>
    private static object Describe(UnityEngine.Renderer r)
    {
        if (r == null)
        {
            return null;
        }

        UnityEngine.Material m = r.sharedMaterial;
        if (m == null)
        {
            return "no material";
        }

        return new Dictionary<string, object>
        {
            ["material"] = m.name,
            ["wobble"] = m.HasProperty("_ValueNoiseVertex") ? m.GetFloat("_ValueNoiseVertex") : -1f,
            ["wobbleKeyword"] = m.IsKeywordEnabled("_VALUENOISEVERTEX_ON"),
            ["ripple"] = m.HasProperty("_RippleDistance") ? m.GetFloat("_RippleDistance") : -1f,
        };
    }

    private static float Round(float v)
    {
        // Three decimals keep the output short: 12.34567 becomes 12.346.
        return (float)System.Math.Round(v, 3);
    }

    // Plugin ids the tools plugin is looked up under, in order.
    private static readonly string[] ToolGuids = { "com.quad.claudetools", "com.dhack.claudetools" };
}
