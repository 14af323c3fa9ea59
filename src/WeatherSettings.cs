/*
 * Owns the settings file. Construction first upgrades or backs up files in older layouts, then
 * binds the global switch. Weather.Replace calls BindBiomes once per EnvMan to create tables for
 * every biome, the Ashlands sea and Dark Meadows, and calls BindTable on each roll to fetch one
 * section's table. Starting chances begin from the game's percentages, add extra weathers at zero,
 * and then apply either a fixed baseline or a single shift. Saving is held back during binding so
 * that many rows cost one write.
 */
namespace MoreClearWeather;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

internal sealed class WeatherSettings
{
    /// <summary>
    /// Extra weathers each section offers at 0%, added only when the preset exists.
    /// </summary>
    private static readonly Dictionary<string, string[]> ExtraWeather = new()
    {
        ["Swamp"] = [WeatherNames.MistlandsClear, WeatherNames.Fog],
        ["Ashlands"] = [WeatherNames.MistlandsClear],
        ["Ashlands Ocean"] = [WeatherNames.AshRain, WeatherNames.MistlandsClear],
        ["Plains"] = [WeatherNames.Thunderstorm, "Rain"],
        ["Dark Meadows"] = [WeatherNames.MistlandsClear, "Rain", WeatherNames.Fog,
            WeatherNames.Thunderstorm],
        ["Mountains"] = ["Twilight_Clear"],
        ["Mistlands"] = ["DeepForest Mist"],
    };
    /// <summary>
    /// Each entry is (from, to, amount): chance moves from 'from' until 'to' reaches the amount,
    /// limited by what 'from' has.
    /// </summary>
    private static readonly Dictionary<string, (string, string, double)> StartingShifts = new()
    {
        ["Swamp"] = ("SwampRain", WeatherNames.MistlandsClear, 30),
        ["Ashlands"] = (WeatherNames.AshRain, WeatherNames.MistlandsClear, 30),
        ["Plains"] = ("Heath clear", WeatherNames.Thunderstorm, 2),
    };
    /// <summary>
    /// Fixed starting chances for the sea section, used only when every one of these presets is
    /// present.
    /// </summary>
    private static readonly Dictionary<string, double> SeaStart = new()
    {
        [WeatherNames.SeaStorm] = 50,
        [WeatherNames.AshRain] = 40,
        [WeatherNames.MistlandsClear] = 10,
    };
    private static readonly Dictionary<string, double> DarkMeadowsStart = new()
    {
        [WeatherNames.MistlandsClear] = 70,
        ["Rain"] = 10,
        [WeatherNames.Fog] = 10,
        [WeatherNames.Thunderstorm] = 10,
    };
    /// <summary>
    /// Finding any of these keys makes UpgradeConfig back up the file and reset it.
    /// </summary>
    private static readonly HashSet<string> LegacyKeys = new(StringComparer.Ordinal)
    {
        "Clear chance (%)", "Storm chance (%)", "Fog chance (%)",
        "Rain chance (%)", "Thunderstorm chance (%)",
        "Added rain chance (%)", "Alternative weather chance (%)",
        "Alternative clear chance (%)", "Clear environment",
        "Clear weather style", "Custom environment name",
    };

    private readonly ConfigFile config;
    internal readonly ConfigEntry<bool> Enabled;
    private readonly Dictionary<string, WeatherTable> tables = new();

    internal WeatherSettings(ConfigFile config)
    {
        this.config = config;
        UpgradeConfig(config);
        Enabled = config.Bind("General", "Enabled", true,
            "Apply Clearer Weather. Set false to use the game's weather in every biome.");
    }

    internal void BindBiomes(IEnumerable<BiomeEnvSetup> biomes,
        Func<string, bool> hasPreset, bool hasDarkMeadows)
    {
        // Saving on set is turned off so binding every section writes the file once at the end.
        // The finally restores the setting even on failure.
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            bool hasAshlandsOcean = false;
            foreach (BiomeEnvSetup entry in biomes)
            {
                string section = WeatherNames.Section(entry.m_biome);
                BindTable(section, StartingChances(section,
                    WeatherPolicy.NativeChances(entry.m_environments), hasPreset));
                // The sea section is bound only when a biome has an Ashlands override entry for
                // the sea storm and that preset exists.
                hasAshlandsOcean |= entry.m_environments.Any(environment =>
                    environment.m_ashlandsOverride &&
                        (environment.m_env?.m_name ?? environment.m_environment) ==
                            WeatherNames.SeaStorm);
            }
            if (hasAshlandsOcean && hasPreset(WeatherNames.SeaStorm))
                BindTable(WeatherNames.AshlandsOcean,
                    StartingChances(WeatherNames.AshlandsOcean, SeaChances(), hasPreset));
            // Dark Meadows starts from an empty native table, so its rows come from ExtraWeather
            // and its baseline alone.
            if (hasDarkMeadows)
                BindTable(WeatherNames.DarkMeadows, StartingChances(
                    WeatherNames.DarkMeadows, [], hasPreset));
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }
        if (save) SaveConfig();
    }

    internal WeatherTable BindTable(string section,
        IReadOnlyDictionary<string, double> starting)
    {
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        WeatherTable table;
        bool changed;
        try
        {
            // The file is written only for a new table or when BindRows returns true, and only if
            // saving was on.
            changed = !tables.TryGetValue(section, out table);
            if (changed)
            {
                table = new(config, section);
                tables.Add(section, table);
            }
            changed |= table.BindRows(starting);
        }
        finally
        {
            config.SaveOnConfigSet = save;
        }
        if (changed && save) SaveConfig();
        return table;
    }

    private void SaveConfig()
    {
        // IO and permission errors are logged rather than thrown, so an unwritable file does not
        // stop the weather.
        try
        {
            config.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Plugin.Log?.LogWarning($"Could not save weather settings. {ex.Message}");
        }
    }

    internal static Dictionary<string, double> SeaChances() =>
        new() { [WeatherNames.SeaStorm] = 100 };

    internal static Dictionary<string, double> StartingChances(string section,
        Dictionary<string, double> native, Func<string, bool> hasPreset)
    {
        var starting = new Dictionary<string, double>(native, StringComparer.Ordinal);
        // TryAdd keeps the native chance of any extra weather that is already present.
        if (ExtraWeather.TryGetValue(section, out string[] additions))
            foreach (string name in additions)
                if (hasPreset(name))
                    starting.TryAdd(name, 0);
        Dictionary<string, double> baseline = section == WeatherNames.AshlandsOcean ?
            SeaStart : section == WeatherNames.DarkMeadows ? DarkMeadowsStart : null;
        // A baseline replaces every chance, and any row it does not name gets 0. For example, Dark
        // Meadows with all four presets gets Mistlands_clear 70 and 10 for each of the others.
        // Without all of them, the shift is tried instead.
        if (baseline != null && baseline.Keys.All(starting.ContainsKey))
        {
            foreach (string name in starting.Keys.ToArray())
                starting[name] = baseline.TryGetValue(name, out double chance) ? chance : 0;
        }
        else if (StartingShifts.TryGetValue(section, out (string From, string To, double Amount) shift) &&
            starting.TryGetValue(shift.From, out double from) &&
            starting.TryGetValue(shift.To, out double to))
        {
            // For Swamp with SwampRain 50 and Mistlands_clear 0, this moves min(50, 30 - 0) = 30,
            // leaving 20 and 30. If 'to' already has the amount, nothing moves.
            double move = Math.Min(from, Math.Max(0, shift.Amount - to));
            starting[shift.From] -= move;
            starting[shift.To] += move;
        }
        return starting;
    }

    /// <summary>
    /// Files whose header names 1.1.1 or later are left alone. A file with any legacy key is copied
    /// to a backup and emptied. Any other file only has its clear rows renamed.
    /// </summary>
    private static void UpgradeConfig(ConfigFile config)
    {
        string path = config.ConfigFilePath;
        if (!File.Exists(path)) return;
        string[] lines = File.ReadAllLines(path);
        string createdBy = lines.FirstOrDefault(line => line.StartsWith(
            "## Settings file was created by plugin Clearer Weather v",
            StringComparison.Ordinal));
        if (createdBy != null && Version.TryParse(createdBy[
            "## Settings file was created by plugin Clearer Weather v".Length..],
            out Version version) && version >= new Version(1, 1, 1))
            return;
        if (!lines.Any(line =>
        {
            int separator = line.IndexOf('=');
            return separator > 0 && LegacyKeys.Contains(line[..separator].Trim());
        }))
        {
            RenameMistlandsClearRows(config, lines);
            return;
        }
        string backup = path + ".1.0.bak";
        int number = 2;
        // Backups never overwrite one another: .1.0.bak comes first, then .1.0.2.bak, .1.0.3.bak
        // and so on.
        while (File.Exists(backup))
        {
            backup = path + ".1.0." + number + ".bak";
            number++;
        }
        File.Copy(path, backup);
        File.WriteAllText(path, "");
        // Emptying and reloading before any Bind call means every row is created with its starting
        // default.
        config.Reload();
        Plugin.Log?.LogInfo(
            $"Saved the previous weather config to {Path.GetFileName(backup)}.");
    }

    private static void RenameMistlandsClearRows(ConfigFile config, string[] lines)
    {
        string path = config.ConfigFilePath;
        // Maps (section, key) to its line and to whether the '## ' description just above it
        // mentions Mistlands lighting; the flag is null when no description preceded the key.
        var keys =
            new Dictionary<(string Group, string Name), (int Line, bool? MistlandsLighting)>();
        string group = "";
        bool? mistlandsLighting = null;
        for (int index = 0; index < lines.Length; index++)
        {
            string line = lines[index].Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                group = line[1..^1]; mistlandsLighting = null;
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                mistlandsLighting = line.Contains(" Uses Mistlands lighting.");
            }
            else if (line.Length > 0 && !line.StartsWith("#"))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    string name = line[..separator].TrimEnd();
                    if (name is "Clear (%)" or "Clear (Clear) (%)" or
                        "Clear (Mistlands_clear) (%)" or "Mistlands_clear (%)")
                        keys[(group, name)] = (index, mistlandsLighting);
                }
                // Cleared after each key, so a description applies only to the next key.
                mistlandsLighting = null;
            }
        }
        bool changed = false;
        void Rename(string group, string from, string to)
        {
            var row = keys[(group, from)];
            string old = lines[row.Line];
            // If the target key already exists, the old line is blanked instead of duplicated.
            // Otherwise the key is swapped and the '=' with its value is kept.
            lines[row.Line] = keys.ContainsKey((group, to)) ?
                "" : to + " " + old[old.IndexOf('=')..];
            keys.Remove((group, from));
            keys.TryAdd((group, to), row);
            changed = true;
        }
        foreach (string section in keys.Keys.Select(key => key.Group).Distinct().ToArray())
        {
            bool hasClearClear = keys.ContainsKey((section, "Clear (Clear) (%)"));
            if (keys.ContainsKey((section,
                "Clear (Mistlands_clear) (%)")))
            {
                Rename(section, "Clear (Mistlands_clear) (%)", "Mistlands_clear (%)");
            }
            else if (keys.TryGetValue((section, "Clear (%)"), out var oldClear))
            {
                bool mistlands = section == "Mistlands" || ExtraWeather.TryGetValue(
                    section, out string[] extra) &&
                    extra.Contains(WeatherNames.MistlandsClear);
                // A generic Clear row becomes Mistlands_clear when its description names Mistlands
                // lighting or when a 'Clear (Clear)' row will take the Clear name. With no
                // description, it is renamed only in a Mistlands-capable section that lacks a
                // Mistlands_clear row.
                if (oldClear.MistlandsLighting == true || hasClearClear ||
                    oldClear.MistlandsLighting == null &&
                    mistlands && !keys.ContainsKey((section, "Mistlands_clear (%)")))
                    Rename(section, "Clear (%)", "Mistlands_clear (%)");
            }
            // This runs after the Clear row has moved away, so 'Clear (Clear)' can take the name.
            // If Clear (%) stayed, this line is blanked instead.
            if (hasClearClear) Rename(section, "Clear (Clear) (%)", "Clear (%)");
        }
        if (!changed) return;
        // The rewrite goes to a uniquely named temporary file that File.Replace swaps in. The
        // finally removes the temporary file if the swap did not happen.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllLines(temporary, lines);
            File.Replace(temporary, path, null);
        }
        finally
        {
            File.Delete(temporary);
        }
        config.Reload();
    }
}
