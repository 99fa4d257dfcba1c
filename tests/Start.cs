using System;
using System.IO;
using System.Linq;
using Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wanted.Tests;

/// <summary>The game started as a user starts it, in a folder of its own, with what it prints kept.</summary>
public sealed class Start : IDisposable
{
    private readonly StringWriter _out = new();
    private readonly TextWriter _was = System.Console.Out;

    public Session Game { get; }
    public string Root { get; }

    public Start(Action<string> before = null)
    {
        Root = Path.Combine(Path.GetTempPath(), "wanted-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        before?.Invoke(Root);
        System.Console.SetOut(_out);
        Game = new Session(Root);
        Game.Start();
    }

    /// <summary>What the commands print, each run as if typed.</summary>
    public string Type(params string[] lines)
    {
        int from = _out.GetStringBuilder().Length;
        foreach (string line in lines) Game.Command(line);
        return _out.ToString().Substring(from);
    }

    public string Output => _out.ToString();

    public string Config(string file) => File.ReadAllText(Path.Combine(Root, "config", file));

    public void Dispose()
    {
        Game.Quit();
        System.Console.SetOut(_was);
        Directory.Delete(Root, true);
    }
}
