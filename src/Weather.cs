/*
 * Swaps the ordinary weather the game is about to queue for one drawn from the player's per-biome
 * chances, and keeps the original's wind range. The patched UpdateEnvironment passes each roll to
 * Replace. Replace binds every section's table once per EnvMan, works out the native and starting
 * chances for the current section, resolves the player's table and asks WeatherPolicy whether to
 * swap. The bound manager and the missing-preset set are static and last until Reset.
 */
namespace MoreClearWeather;

using System.Collections.Generic;

internal static class Weather
{
    private static EnvMan boundManager;
    private static readonly HashSet<string> MissingPresets = [];
    internal static EnvSetup Replace(EnvSetup original, EnvMan manager, long seconds,
        BiomeSector biome)
    {
        WeatherSettings settings = Plugin.Settings;
        // Missing input, a non-positive duration (used as a divisor below) or a dedicated server
        // keeps the game's roll.
        if (settings == null || original == null || biome == null ||
            manager.m_environmentDuration <= 0 ||
            ZNet.instance != null && ZNet.instance.IsDedicated())
            return original;
        // A different manager, or the null that Reset leaves, causes every section to be bound
        // again.
        if (boundManager != manager)
        {
            bool hasDarkMeadows = AltBiomeList.m_altBiomes.Exists(alt =>
                alt.m_enabled && alt.m_biome == Heightmap.Biome.Meadows &&
                    alt.m_name == WeatherNames.DarkMeadows);
            settings.BindBiomes(manager.m_biomes, name =>
                manager.m_environments.Exists(env => env.m_name == name), hasDarkMeadows);
            boundManager = manager;
        }
        if (!settings.Enabled.Value) return original;
        // Sea storms come from Ashlands override entries, which NativeChances skips, so they get
        // their own section and a fixed native table.
        bool sea = original.m_name == WeatherNames.SeaStorm;
        string section = sea ? WeatherNames.AshlandsOcean :
            IsDarkMeadows(biome) ? WeatherNames.DarkMeadows :
            WeatherNames.Section(biome.Biome);
        var native = sea ? WeatherSettings.SeaChances() :
            WeatherPolicy.NativeChances(manager.GetAvailableEnvironments(biome));
        // Rolls that are not in the native table are left alone.
        if (!native.ContainsKey(original.m_name)) return original;
        var starting = WeatherSettings.StartingChances(section, native,
            name => manager.m_environments.Exists(env => env.m_name == name));
        WeatherTable table = settings.BindTable(section, starting);
        if (!table.Enabled.Value) return original;
        var target = table.Resolve(starting, message => Plugin.Log?.LogWarning(message));
        // Seconds divided by the duration gives the weather period, so every roll in one period
        // and biome gets the same draw.
        string name = WeatherPolicy.Replacement(original.m_name, native, target,
            WeatherPolicy.Roll(seconds / manager.m_environmentDuration, (int)biome.Biome));
        if (name == null) return original;
        EnvSetup env = manager.m_environments.Find(env => env.m_name == name);
        if (env == null)
        {
            // Each missing preset is warned about only once until Reset.
            if (MissingPresets.Add(name))
                Plugin.Log?.LogWarning($"Weather preset '{name}' is unavailable. Using the original roll.");
            return original;
        }
        return CopyAppearance(original, env);
    }

    internal static void Reset()
    {
        boundManager = null;
        MissingPresets.Clear();
    }

    internal static bool IsDarkMeadows(BiomeSector biome) =>
        biome != null && biome.Biome == Heightmap.Biome.Meadows &&
        biome.AltBiomes.Exists(alt => alt.m_name == WeatherNames.DarkMeadows);

    internal static EnvSetup CopyAppearance(EnvSetup original, EnvSetup appearance)
    {
        EnvSetup selected = appearance.Clone();
        selected.m_name = WeatherCommand.ReplacementName(original.m_name, appearance.m_name);
        selected.m_windMin = original.m_windMin;
        selected.m_windMax = original.m_windMax;
        return selected;
    }
}
