using System;
using System.IO;
using Xunit;

// The game is static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Plays the game through the start: the plugin is loaded once per test assembly, as the host loads
// it, and each test begins a new game.
internal static class Play
{
    static Play()
    {
#if MODS
        Start.LoadPlugin(true, true);
#else
        Start.LoadPlugin(false, false);
#endif
    }

    // A new scene and the character as its save holds it, not yet spawned.
    internal static Player NewGame()
    {
        Start.LoadGame();
        return Start.Character;
    }

    // Runs the start's commands, each followed by a frame, and returns what they printed.
    internal static string Run(params string[] lines)
    {
        TextWriter console = System.Console.Out;
        StringWriter output = new StringWriter();
        System.Console.SetOut(output);
        try
        {
            foreach (string line in lines)
            {
                Start.Run(line);
            }
        }
        finally
        {
            System.Console.SetOut(console);
        }
        return output.ToString();
    }

    // A spawned character that bought the second bar.
    internal static Player WithBar()
    {
        Player player = NewGame();
        Run("spawn", "globalkey defeated_gdking", "coins 2000", "buy Second Hotbar");
        return player;
    }
}
