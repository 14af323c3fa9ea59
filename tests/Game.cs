/*
 * Each test's own game folder in the temporary folder, the example run on typed lines there, and
 * the console captured. Harmony's patches and the plugin's statics are process-wide, so no test
 * runs in parallel with another.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using MoreClearWeather;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public sealed class Game : IDisposable
{
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter output = new();
    public string Folder { get; } = Directory.CreateTempSubdirectory("weather").FullName;
    public string ConfigPath => Path.Combine(Folder, "BepInEx", "config", Plugin.Id + ".cfg");
    public string Output => output.ToString();

    public Game()
    {
        Console.SetOut(output);
        ZNet.instance = null;
    }

    /// <summary>Runs the example on these lines and returns the weather it printed.</summary>
    public string[] Run(params string[] lines)
    {
        output.GetStringBuilder().Clear();
        Host.Run(Folder, new StringReader(string.Join('\n', lines)));
        return Lines().Where(line => !line.StartsWith('[')).ToArray();
    }

    public string[] Lines() => Output.Split('\n',
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static string[] Repeat(string line, int count) => Enumerable.Repeat(line, count).ToArray();

    public void WriteConfig(params string[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllLines(ConfigPath, lines);
    }

    public void Dispose()
    {
        Console.SetOut(console);
        Directory.Delete(Folder, true);
    }
}
