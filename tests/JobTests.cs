/*
 * One test for each job of shared/JOBS.md, run through the example as a player runs it: the
 * plugin loaded in a game folder of its own, typed lines rolling the weather and using the
 * console.
 */
namespace Tests;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using HarmonyLib;
using MoreClearWeather;
using Xunit;

/// <summary>
/// Each test gets a fresh Game, so it has its own folder and captured console, and Dispose restores
/// the console and deletes the folder.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// This is the header line Save writes for the current version; settings files written with it
    /// are taken as current, unlike the files in
    /// Older_settings_files_are_backed_up_or_have_their_clear_rows_renamed, which lack it or name
    /// an older version.
    /// </summary>
    private const string Header = "## Settings file was created by plugin Clearer Weather v1.1.2";
    private static readonly MethodInfo Update = typeof(EnvMan).GetMethod("UpdateEnvironment");
    private readonly Game game = new();

    public void Dispose() => game.Dispose();

    /// <summary>
    /// Harmony returns null patch info for a method nobody patched, and the comparison with true
    /// turns that into false.
    /// </summary>
    private static bool Patched() => Harmony.GetPatchInfo(Update)?.Owners.Contains(Plugin.Id) == true;

    [Fact]
    public void Load_binds_settings_and_patches_or_keeps_the_games_weather_when_a_step_throws()
    {
        Plugin plugin = Host.Load(game.Folder);
        Assert.True(Patched());
        Assert.NotNull(Plugin.Settings);
        // The stub's ManualLogSource prefixes each line with its level and the attribute's plugin
        // name.
        Assert.Contains("[Info:Clearer Weather] Clearer Weather 1.1.2 loaded.", game.Lines());
        // Bind saves at once because SaveOnConfigSet defaults to true, so the General row is on
        // disk right after Awake, before any roll.
        Assert.Contains("[General]\n\n## Apply Clearer Weather. Set false to use the game's weather " +
            "in every biome.\nEnabled = true", File.ReadAllText(game.ConfigPath));
        // Patches are process-wide, so this unload must come before the second load, or a patch
        // left over from the first would make Patched true.
        Host.Unload(plugin);

        // A folder where the settings file belongs makes binding throw.
        File.Delete(game.ConfigPath);
        // The stub's Reload sees no file at a directory, but Save then fails to write over it.
        Directory.CreateDirectory(game.ConfigPath);
        plugin = Host.Load(game.Folder);
        // A failed start leaves no patch and no Settings, so the game's rolls stay as they are.
        Assert.False(Patched());
        Assert.Null(Plugin.Settings);
        Assert.Contains(game.Lines(), line =>
            line.StartsWith("[Error:Clearer Weather] Clearer Weather could not start. Using the game's weather."));
        Host.Unload(plugin);
    }

    [Fact]
    public void Rolls_are_drawn_from_the_sections_mix_keeping_the_wind()
    {
        // Swamp starts at Swamp Rain 70 and Mistlands_clear 30 against the game's Swamp Rain 100.
        string[] swamp = game.Run(Game.Repeat("Swamp", 100));
        // Each Run builds a new world and restarts the period count at 1, and UpdateEnvironment
        // seeds its draw with the period, so these rolls repeat from run to run; a replaced roll
        // prints as MoreClearWeather:native:target.
        Assert.All(swamp, roll => Assert.Contains(roll,
            (string[])["SwampRain", "MoreClearWeather:SwampRain:Mistlands_clear"]));
        // 20 to 40 of 100 brackets the expected 30.
        Assert.InRange(swamp.Count(roll => roll != "SwampRain"), 20, 40);
        // Sea storms use Ashlands Ocean (Sea Storm 50, Ash Rain 40, Mistlands_clear 10).
        string[] ocean = game.Run(Game.Repeat("Ocean", 200));
        // The game's Ocean table gives Ashlands_SeaStorm 1 of 5 weight, and both a replaced storm
        // and a kept one must appear in 200 rolls.
        Assert.Contains("MoreClearWeather:Ashlands_SeaStorm:Ashlands_ashrain", ocean);
        Assert.Contains("Ashlands_SeaStorm", ocean);
        // Dark Meadows starts at Mistlands_clear 70 where the game's Meadows has none.
        string[] dark = game.Run(Game.Repeat("Dark Meadows", 50));
        // 25 to 45 of 50 brackets the expected 35.
        Assert.InRange(dark.Count(roll => roll.EndsWith(":Mistlands_clear")), 25, 45);

        Plugin plugin = Host.Load(game.Folder);
        EnvMan manager = Host.BuildWorld();
        // Mistlands_clear's minimum wind is set to 5, so the replacement's wind shows which preset
        // it came from.
        manager.m_environments.Find(env => env.m_name == "Mistlands_clear").m_windMin = 5;
        EnvSetup current = null;
        // Each period draws afresh, so the loop ends at the first roll that falls in the replaced
        // share.
        for (long period = 1; current?.m_name.StartsWith("MoreClearWeather:") != true; period++)
            current = Host.Roll(manager, period, "Swamp");
        Host.Unload(plugin);
        // The replaced environment holds the 0.1 minimum wind of the SwampRain preset the game
        // rolled, not the 5 of Mistlands_clear.
        Assert.Equal(0.1f, current.m_windMin);
    }

    [Fact]
    public void The_games_roll_is_kept_on_a_server_when_disabled_and_for_a_missing_preset()
    {
        // ZNet.instance is static, and Game's constructor clears it only when a test starts, so it
        // is reset straight after this run.
        ZNet.instance = new() { m_dedicated = true };
        Assert.All(game.Run(Game.Repeat("Swamp", 30)), roll => Assert.Equal("SwampRain", roll));
        ZNet.instance = null;
        // Turning off either the whole plugin in General or only the Swamp section gives every
        // roll back to the game.
        foreach (string section in (string[])["General", "Swamp"])
        {
            game.WriteConfig(Header, $"[{section}]", "Enabled = false");
            Assert.All(game.Run(Game.Repeat("Swamp", 30)), roll => Assert.Equal("SwampRain", roll));
        }

        // Light Rain at 100 needs the LightRain preset, which is then removed from this world.
        game.WriteConfig(Header, "[Meadows]", "Light Rain (%) = 100");
        Plugin plugin = Host.Load(game.Folder);
        EnvMan manager = Host.BuildWorld();
        manager.m_environments.RemoveAll(env => env.m_name == "LightRain");
        for (long period = 1; period <= 30; period++)
            Assert.DoesNotContain("MoreClearWeather", Host.Roll(manager, period, "Meadows").m_name);
        Host.Unload(plugin);
        // The output holds everything printed since the last Run cleared it, and this warning must
        // appear once across all 30 rolls, not once per roll.
        Assert.Single(game.Lines(), line =>
            line == "[Warning:Clearer Weather] Weather preset 'LightRain' is unavailable. Using the original roll.");
    }

    [Fact]
    public void The_first_roll_writes_every_section_with_its_starting_chances()
    {
        // The weather command alone binds no biome section, so [Meadows] appears only after a
        // roll.
        game.Run("weather");
        Assert.DoesNotContain("[Meadows]", File.ReadAllText(game.ConfigPath));
        game.Run("Meadows");
        string text = File.ReadAllText(game.ConfigPath);
        Assert.StartsWith(Header, text);
        foreach (string section in (string[])["Meadows", "Swamp", "Mountains", "Black Forest",
            "Plains", "Ashlands", "Deep North", "Ocean", "Mistlands", "Ashlands Ocean", "Dark Meadows"])
            Assert.Contains($"[{section}]\n\n## Set false to use the game's weather here.\nEnabled = true", text);
        // Meadows' game weights give Clear 5 of 8, which is 62.5%.
        Assert.Contains("## Default 62.5% with all rows on Auto.\nClear (%) = Auto", text);
        Assert.Contains("## Default 30% with all rows on Auto.\nMistlands_clear (%) = Auto", text);
    }

    [Fact]
    public void The_players_chances_change_the_mix_and_a_total_over_100_is_scaled()
    {
        // With Clear at 100 and the other rows on Auto, the rest share 0%, so every roll ends as
        // Clear, kept or replaced.
        game.WriteConfig(Header, "[Meadows]", "Clear (%) = 100");
        Assert.All(game.Run(Game.Repeat("Meadows", 40)), roll =>
            Assert.True(roll is "Clear" || roll.EndsWith(":Clear"), roll));

        // The entered rows sum to 200, so each is scaled by 100/200 to 50%; the warning names
        // Misty and LightRain by their labels Fog and Light Rain, and is logged once over 40
        // rolls.
        game.WriteConfig(Header, "[Meadows]", "Clear (%) = 100", "Rain (%) = 100");
        string[] scaled = game.Run(Game.Repeat("Meadows", 40));
        Assert.Single(game.Lines(), line => line == "[Warning:Clearer Weather] Meadows weather. " +
            "Chances exceed 100%. Using Clear 50%, Rain 50%, Fog 0%, Light Rain 0%.");
        Assert.All(scaled, roll => Assert.True(roll is "Clear" or "Rain" ||
            roll.EndsWith(":Clear") || roll.EndsWith(":Rain"), roll));
    }

    [Fact]
    public void Older_settings_files_are_backed_up_or_have_their_clear_rows_renamed()
    {
        // A file without the header is treated as older: the first run copies it to .1.0.bak, and
        // with that backup present the next copy goes to .1.0.2.bak, leaving the first backup as
        // it was.
        game.WriteConfig("[Meadows]", "Clear chance (%) = 50");
        game.Run("Meadows");
        game.WriteConfig("[Meadows]", "Clear chance (%) = 60");
        game.Run("Meadows");
        Assert.Equal("[Meadows]\nClear chance (%) = 50\n", File.ReadAllText(game.ConfigPath + ".1.0.bak"));
        Assert.Equal("[Meadows]\nClear chance (%) = 60\n", File.ReadAllText(game.ConfigPath + ".1.0.2.bak"));
        Assert.DoesNotContain("Clear chance", File.ReadAllText(game.ConfigPath));

        // A v1.1.0 file keeps its values but has its Clear (Mistlands_clear) and Clear (Clear)
        // rows renamed.
        game.WriteConfig("## Settings file was created by plugin Clearer Weather v1.1.0", "[Mistlands]",
            "Clear (Mistlands_clear) (%) = 40", "Clear (Clear) (%) = 20");
        game.Run("Mistlands");
        string text = File.ReadAllText(game.ConfigPath);
        Assert.Contains("Mistlands_clear (%) = 40", text);
        Assert.Contains("\nClear (%) = 20", text);

        // A v1.1.1 file is neither backed up nor renamed; its unknown row stays an unbound value,
        // which the stub's Save writes back.
        game.WriteConfig("## Settings file was created by plugin Clearer Weather v1.1.1", "[Meadows]",
            "Clear chance (%) = 5");
        game.Run("Meadows");
        Assert.Contains("Clear chance (%) = 5", File.ReadAllText(game.ConfigPath));
        Assert.False(File.Exists(game.ConfigPath + ".1.0.3.bak"));
    }

    [Fact]
    public void The_weather_command_names_the_actual_and_the_vanilla_weather()
    {
        // Before any roll the current environment is null; after one Swamp roll the vanilla half
        // is SwampRain either way, the only weather in the game's Swamp table.
        string[] lines = game.Run("weather", "Swamp", "weather");
        Assert.Equal("Enter a world to check the weather.", lines[0]);
        Assert.Equal(lines[1] == "SwampRain" ? "SwampRain (Vanilla would be SwampRain)" :
            "Mistlands_clear (Vanilla would be SwampRain)", lines[2]);
    }

    [Fact]
    public void Unloading_gives_the_rolls_back_to_the_game()
    {
        // Host.Run's final Unload then gets null, which Unload ignores.
        string[] lines = game.Run([.. Game.Repeat("Swamp", 30), "unload", .. Game.Repeat("Swamp", 30)]);
        Assert.Contains(lines[..30], roll => roll.StartsWith("MoreClearWeather:"));
        Assert.All(lines[30..], roll => Assert.Equal("SwampRain", roll));
        Assert.False(Patched());
        Assert.Null(Plugin.Settings);

        // Loaded again over the same world, the plugin binds every section again.
        Plugin plugin = Host.Load(game.Folder);
        EnvMan manager = Host.BuildWorld();
        // The file is deleted between the loads, so the [Ocean] section can only come from the
        // second load's roll.
        Host.Roll(manager, 1, "Swamp");
        Host.Unload(plugin);
        File.Delete(game.ConfigPath);
        plugin = Host.Load(game.Folder);
        Host.Roll(manager, 2, "Swamp");
        Host.Unload(plugin);
        Assert.Contains("[Ocean]", File.ReadAllText(game.ConfigPath));
    }
}
