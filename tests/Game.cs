using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Overrun.Tests;

/// <summary>The mod started once per test process as BepInEx starts it (Harmony patches once), in the runner's world.</summary>
internal static class Game
{
    private static readonly OverrunPlugin Plugin;

    static Game()
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "overrun-tests-" + Guid.NewGuid().ToString("N"));
        Runner.LoadPlugins(typeof(OverrunPlugin).Assembly);
        Plugin = UnityEngine.Object.FindObjectOfType<OverrunPlugin>();
    }

    /// <summary>Every setting at its default, then <paramref name="configure"/>, then a new world and one frame.</summary>
    internal static ClutterSystem NewWorld(Action configure = null)
    {
        foreach (ConfigEntryBase e in Plugin.Config)
            e.BoxedValue = e.DefaultValue;
        configure?.Invoke();
        Runner.BuildWorld();
        Runner.Frame();
        return UnityEngine.Object.FindObjectOfType<ClutterSystem>();
    }

    /// <summary>Types the commands as a player would and returns what the game printed.</summary>
    internal static string Run(params string[] commands)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            foreach (string c in commands)
                Runner.Command(c);
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>The number of the first control listed on or after the line of the given texts, in order, in a `ui` listing.</summary>
    internal static int Number(string ui, params string[] after)
    {
        int at = after.Aggregate(0, (i, text) => ui.IndexOf(text, i, StringComparison.Ordinal));
        at = ui.LastIndexOf('\n', at) + 1;
        return int.Parse(Regex.Match(ui.Substring(at), @"\[(\d+)\]").Groups[1].Value);
    }

    internal static ClutterSystem.Clutter Entry(ClutterSystem cs, string name) => cs.m_clutter.Single(c => c.m_name == name);
}
