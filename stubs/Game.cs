/*
 * Stand-in for the game's types that the mod uses: the biomes, the weather presets and each
 * biome's weighted table, the environment manager that rolls the weather, the network's
 * dedicated-server flag and the console. The host fills EnvMan.instance with the world's tables.
 * UpdateEnvironment draws one entry by weight, seeded by the weather period, and hands it to one
 * QueueEnvironment call, the shape that WeatherPatch rewrites.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class Heightmap
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

public class EnvSetup
{
    public string m_name;
    public float m_windMin;
    public float m_windMax;

    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

public class EnvEntry
{
    public string m_environment;
    public EnvSetup m_env;
    public float m_weight;
    public bool m_ashlandsOverride;
    public bool m_deepnorthOverride;
}

public class BiomeEnvSetup
{
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = [];
}

public class AltBiome
{
    public string m_name;
    public Heightmap.Biome m_biome;
    public bool m_enabled;
}

public static class AltBiomeList
{
    public static List<AltBiome> m_altBiomes = [];
}

public class BiomeSector
{
    public Heightmap.Biome Biome;
    public List<AltBiome> AltBiomes = [];
}

public class ZNet
{
    public static ZNet instance;
    public bool m_dedicated;

    public bool IsDedicated() => m_dedicated;
}

public class EnvMan
{
    public static EnvMan instance;
    public List<EnvSetup> m_environments = [];
    public List<BiomeEnvSetup> m_biomes = [];
    public long m_environmentDuration;
    private EnvSetup current;

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome) =>
        m_biomes.Find(setup => setup.m_biome == biome.Biome)?.m_environments;

    public EnvSetup GetCurrentEnvironment() => current;

    // Not inlined, so a caller compiled before the patch still runs the patched method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEnvironment(long sec, BiomeSector biome)
    {
        List<EnvEntry> entries = GetAvailableEnvironments(biome)?.FindAll(entry => entry.m_weight > 0);
        if (entries == null || entries.Count == 0) return;
        float total = 0;
        for (int index = 0; index < entries.Count; index++) total += entries[index].m_weight;
        // Every roll in one weather period draws the same entry.
        float pick = (float)new Random((int)(sec / m_environmentDuration)).NextDouble() * total;
        EnvEntry selected = entries[^1];
        for (int index = 0; index < entries.Count; index++)
        {
            if (pick < entries[index].m_weight)
            {
                selected = entries[index];
                break;
            }
            pick -= entries[index].m_weight;
        }
        QueueEnvironment(selected.m_env);
    }

    private void QueueEnvironment(EnvSetup env) => current = env;
}

public class Terminal
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleCommand> Commands = [];

    public class ConsoleEventArgs(Terminal context)
    {
        public Terminal Context { get; } = context;
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            this.action = action;
            Commands[command] = this;
        }

        internal void Run(Terminal context) => action(new(context));
    }

    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Runs a line typed into the console; its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        string command = text.Trim().Split(' ')[0];
        if (command.Length == 0) return;
        if (Commands.TryGetValue(command, out ConsoleCommand found)) found.Run(this);
        else AddString($"Unknown command '{command}'.");
    }
}
