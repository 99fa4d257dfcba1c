// The start: dotnet run --project stubs/Game [-- --root DIR]. Reads one command a line until quit or the end of the input.
using System;
using System.IO;

namespace Game;

public static class Program
{
    public static int Main(string[] args)
    {
        int at = Array.IndexOf(args, "--root");
        var session = new Session(at >= 0 && at + 1 < args.Length ? Path.GetFullPath(args[at + 1]) : Path.Combine(AppContext.BaseDirectory, "BepInEx"));
        session.Start();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            System.Console.WriteLine("> " + line);
            if (!session.Command(line)) break;
        }
        session.Quit();
        return 0;
    }
}
