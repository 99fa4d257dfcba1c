// The game's stand-in program: loads the plugins beside it as the mod loader does, then the world, runs its
// frames and takes typed commands, each the game's own act.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Game;

public sealed class Session
{
    private const string Help = @"help                          these commands
wanted ...                    a command of the tools plugin
pieces                        the hammer's build menu: each piece, its cost and station
build [x z]                   place the Wanted board (default: 4 m ahead)
give PREFAB [n]               items into the inventory
inv                           the inventory
hover [slot]                  what the crosshair shows over the nearest board, or over its paper in that slot
take SLOT                     take the paper in that slot of the nearest board
kill CREATURE [n]             that many die by your hand beside you
open / put PREFAB|notice [n] / close    the nearest board's box
dawn [days]                   the night passes
beat KEY                      a boss is beaten: the world's global key (defeated_eikthyr ...)
set KEY = VALUE               a setting of a loaded plugin
language NAME                 the game's language
reload                        the mod unloaded and a fresh copy of it loaded
quit";

    private readonly List<PluginInfo> _plugins = new();
    private World _world;

    public string Root { get; }

    public Session(string root) { Root = root; }

    public Player Player => _world.Player;

    /// <summary>The plugins, then the world, then three seconds of it.</summary>
    public void Start()
    {
        Chainloader.Initialize(Root);
        World.Words();
        Localization.instance.SetLanguage("English");
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            Assembly assembly;
            try { assembly = Assembly.Load(AssemblyName.GetAssemblyName(file)); }
            catch (Exception) { continue; }
            if (assembly.GetReferencedAssemblies().Any(r => r.Name == "BepInEx")) _plugins.AddRange(Chainloader.Load(assembly));
        }
        _world = World.Load();
        _world.Start();
        Frames(3f);
    }

    public void Quit()
    {
        foreach (PluginInfo plugin in _plugins) Chainloader.Unload(plugin);
        _plugins.Clear();
        Engine.UnloadAll();
    }

    public void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.1f) Engine.RunFrame(0.1f);
    }

    /// <summary>One typed command, then about three seconds of the world; false on quit.</summary>
    public bool Command(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "help": System.Console.WriteLine(Help); break;
                case "set": Set(line.Trim().Substring(3)); break;
                default:
                    if (!Game.ClaudeTools.Run(words)) System.Console.WriteLine("Unknown command: " + words[0] + " (help lists them)");
                    break;
            }
        }
        catch (Exception e)
        {
            System.Console.WriteLine("That failed: " + e.Message);
        }
        Frames(3f);
        return true;
    }

    // A setting changed as a config manager changes it: by its key, in whichever plugin has it.
    private void Set(string text)
    {
        int at = text.IndexOf('=');
        if (at < 0) { System.Console.WriteLine("set KEY = VALUE"); return; }
        string key = text.Substring(0, at).Trim(), value = text.Substring(at + 1).Trim();
        var entry = Chainloader.PluginInfos.Values.Where(p => p.Instance != null)
            .SelectMany(p => p.Instance.Config.Entries).FirstOrDefault(e => e.Definition.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (entry == null) { System.Console.WriteLine("No setting called " + key); return; }
        entry.SetSerializedValue(value);
        System.Console.WriteLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
    }

    private static string Plain(string text) => Regex.Replace(text, "<[^>]*>", "");
}
