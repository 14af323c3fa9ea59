/*
 * The start: does the host's part over the stand-ins in stubs/. It points the loader's config
 * folder at GAME_FOLDER/BepInEx/config, creates the plugin and calls Awake as the loader does, and
 * builds the game's world: the presets and a weighted table for every biome. Then it reads lines
 * to the end of the input. A biome's name, or Dark Meadows, moves the clock on one weather period,
 * rolls the weather there and prints the environment now current; 'unload' destroys the plugin;
 * any other line is typed into the game's console.
 */
namespace Example;

using System;
using System.IO;
using System.Reflection;
using BepInEx;
using MoreClearWeather;

public static class Host
{
    private const string DarkMeadows = "Dark Meadows";

    public static void Main(string[] args) => Run(args.Length > 0 ? args[0] : ".", Console.In);

    public static void Run(string gameFolder, TextReader input)
    {
        Plugin plugin = Load(gameFolder);
        EnvMan manager = BuildWorld();
        var terminal = new Terminal();
        long period = 0;
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line == DarkMeadows || line != nameof(Heightmap.Biome.None) &&
                Enum.IsDefined(typeof(Heightmap.Biome), line))
                Console.WriteLine(Roll(manager, ++period, line)?.m_name);
            else if (line == "unload")
            {
                Unload(plugin);
                plugin = null;
            }
            else terminal.TryRunCommand(line);
        }
        Unload(plugin);
    }

    public static Plugin Load(string gameFolder)
    {
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        var plugin = new Plugin();
        Call(plugin, "Awake");
        return plugin;
    }

    public static void Unload(Plugin plugin)
    {
        if (plugin != null) Call(plugin, "OnDestroy");
    }

    /// <summary>Rolls the weather of this weather period at this place; returns the current one.</summary>
    public static EnvSetup Roll(EnvMan manager, long period, string place)
    {
        manager.UpdateEnvironment(period * manager.m_environmentDuration, Sector(place));
        return manager.GetCurrentEnvironment();
    }

    private static BiomeSector Sector(string place) => place == DarkMeadows
        ? new() { Biome = Heightmap.Biome.Meadows, AltBiomes = [AltBiomeList.m_altBiomes[0]] }
        : new() { Biome = Enum.Parse<Heightmap.Biome>(place) };

    /// <summary>The game's presets and weighted biome tables, with the Dark Meadows alt biome.</summary>
    public static EnvMan BuildWorld()
    {
        var manager = new EnvMan { m_environmentDuration = 666 };
        foreach (string name in (string[])["Clear", "Rain", "Misty", "LightRain", "ThunderStorm",
            "SwampRain", "Heath clear", "DeepForest Mist", "SnowStorm", "Twilight_Clear",
            "Mistlands_clear", "Ashlands_ashrain", "Ashlands_SeaStorm"])
            manager.m_environments.Add(new() { m_name = name, m_windMin = 0.1f, m_windMax = 0.6f });
        void Table(Heightmap.Biome biome, params (string Name, float Weight)[] entries)
        {
            var setup = new BiomeEnvSetup { m_biome = biome };
            foreach (var (name, weight) in entries)
                setup.m_environments.Add(new()
                {
                    m_environment = name,
                    m_env = manager.m_environments.Find(env => env.m_name == name),
                    m_weight = weight,
                    m_ashlandsOverride = name == "Ashlands_SeaStorm",
                });
            manager.m_biomes.Add(setup);
        }
        Table(Heightmap.Biome.Meadows, ("Clear", 5), ("Rain", 1), ("Misty", 1), ("LightRain", 1));
        Table(Heightmap.Biome.Swamp, ("SwampRain", 1));
        Table(Heightmap.Biome.Mountain, ("SnowStorm", 1), ("Misty", 1));
        Table(Heightmap.Biome.BlackForest, ("DeepForest Mist", 2), ("Rain", 1), ("Misty", 1),
            ("ThunderStorm", 1));
        Table(Heightmap.Biome.Plains, ("Heath clear", 5), ("Misty", 1), ("LightRain", 1));
        Table(Heightmap.Biome.AshLands, ("Ashlands_ashrain", 1));
        Table(Heightmap.Biome.DeepNorth, ("Twilight_Clear", 1), ("SnowStorm", 1));
        Table(Heightmap.Biome.Ocean, ("Clear", 2), ("Rain", 1), ("ThunderStorm", 1),
            ("Ashlands_SeaStorm", 1));
        Table(Heightmap.Biome.Mistlands, ("Mistlands_clear", 2), ("Misty", 1));
        AltBiomeList.m_altBiomes =
            [new() { m_name = DarkMeadows, m_biome = Heightmap.Biome.Meadows, m_enabled = true }];
        return EnvMan.instance = manager;
    }

    private static void Call(Plugin plugin, string method) => typeof(Plugin)
        .GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
}
