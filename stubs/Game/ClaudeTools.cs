// A stand-in for the tools plugin ("Claude Tools") that other plugins add commands to: commands are filed
// under their owner, typed in as words, and answer with JSON or an error. Its shots folder is where pictures go.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Game;

[BepInPlugin("com.quad.claudetools", "Claude Tools", "1.0.0")]
public class ClaudeTools : BaseUnityPlugin
{
    private static readonly List<(string owner, string name, string usage, Func<string[], Action<JToken>, Action<string>, IEnumerator> run)> Commands = new();

    private void Awake() => Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "claude", "shots"));

    public static void RegisterCommand(string owner, string name, string usage, Func<string[], Action<JToken>, Action<string>, IEnumerator> run)
    {
        Commands.RemoveAll(c => c.name == name);
        Commands.Add((owner, name, usage, run));
    }

    public static void UnregisterAll(string owner) => Commands.RemoveAll(c => c.owner == owner);

    /// <summary>Runs the command the first word names; false when there is none.</summary>
    public static bool Run(string[] words)
    {
        var command = Commands.Find(c => c.name == words[0]);
        if (command.run == null) return false;
        IEnumerator steps = command.run(words, json => System.Console.WriteLine(json.ToString(Formatting.Indented)), error => System.Console.WriteLine("error: " + error));
        while (steps != null && steps.MoveNext()) { }
        return true;
    }
}
