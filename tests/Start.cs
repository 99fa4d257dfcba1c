using System;
using System.IO;
using System.Linq;
using Game;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wanted.Tests;

/// <summary>The game started as a user starts it, in a folder of its own, with what it prints kept.</summary>
internal sealed class Start : IDisposable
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

    public Player Player => Game.Player;

    /// <summary>A Wanted board built 4 m ahead, paid for as a user pays.</summary>
    public NoticeBoard Board()
    {
        Type("give Wood 20", "give Resin 4", "give LeatherScraps 2", "build 0 4");
        Xunit.Assert.True(NoticeBoard.Loaded.Count == 1, Output);
        return NoticeBoard.Loaded.Single();
    }

    /// <summary>Notices up on the board, slot by slot, as its owner stores them.</summary>
    public void Post(NoticeBoard board, params Contract[] notices)
    {
        board.GetComponent<ZNetView>().GetZDO().Set("Wanted.notices", string.Join(";", notices.Select(c => c?.Write() ?? "")));
        Game.Frames(1f);
    }

    public static Contract Notice(Kind kind, string target, int count, string reward = "Coins:5") =>
        new() { Kind = kind, Target = target, Count = count, Reward = reward, Id = Guid.NewGuid().ToString("N") };

    public string Config(string file) => File.ReadAllText(Path.Combine(Root, "config", file));

    public void Dispose()
    {
        Game.Quit();
        System.Console.SetOut(_was);
        Directory.Delete(Root, true);
    }
}
