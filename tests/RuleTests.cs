/*
 * The rules that the jobs rest on: the policy's chances and draws, the starting chances, a
 * section's table and its fallbacks, the upgrade of older settings files, the patch's refusal of
 * an unexpected method and the command's reading of replaced names.
 */
namespace Tests;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using MoreClearWeather;
using Xunit;

/// <summary>
/// These tests call the plugin's types directly over a ConfigFile at the test folder's settings
/// path, with no host run.
/// </summary>
public sealed class RuleTests : IDisposable
{
    private readonly Game game = new();
    /// <summary>
    /// An_older_file_has_each_kind_of_clear_row_renamed replaces this field, because a ConfigFile
    /// reads its file only when created or reloaded.
    /// </summary>
    private ConfigFile config;

    public RuleTests() => config = NewConfig();

    public void Dispose() => game.Dispose();

    private ConfigFile NewConfig() =>
        new(game.ConfigPath, new BepInPlugin(Plugin.Id, "Clearer Weather", Plugin.Version));

    /// <summary>
    /// Bind returns the entry already bound under this key, or binds a new one that takes the
    /// file's value, so "none" means the file holds no such row.
    /// </summary>
    private string Value(string section, string key) => config.Bind(section, key, "none", "").Value;

    /// <summary>
    /// Comparing sorted names fails on any missing or extra weather; each chance is then compared
    /// to 6 decimal places.
    /// </summary>
    private static void AssertChances(IReadOnlyDictionary<string, double> actual,
        params (string Name, double Chance)[] expected)
    {
        Assert.Equal(expected.Select(row => row.Name).Order(), actual.Keys.Order());
        foreach (var (name, chance) in expected) Assert.Equal(chance, actual[name], 6);
    }

    [Fact]
    public void Native_chances_skip_overrides_and_bad_weights_and_add_duplicates()
    {
        EnvEntry Entry(string name, float weight) => new() { m_environment = name, m_weight = weight };
        // Clear 2+1 and Rain 1, plus the entry whose preset is named Rain although m_environment
        // says Clear, which counts as Rain, give Clear 3 and Rain 2 of 5, that is 60 and 40; zero,
        // negative, NaN and infinite weights and both override entries add nothing.
        AssertChances(WeatherPolicy.NativeChances(
        [
            Entry("Clear", 2), Entry("Rain", 1), Entry("Clear", 1), Entry("Misty", 0),
            Entry("Misty", -1), Entry("Misty", float.NaN), Entry("Misty", float.PositiveInfinity),
            new() { m_env = new() { m_name = "Rain" }, m_environment = "Clear", m_weight = 1 },
            new() { m_environment = "Ashlands_SeaStorm", m_weight = 5, m_ashlandsOverride = true },
            new() { m_environment = "SnowStorm", m_weight = 5, m_deepnorthOverride = true },
        ]), ("Clear", 60), ("Rain", 40));
    }

    [Fact]
    public void Resolve_keeps_entered_rows_shares_the_rest_and_scales_past_100()
    {
        Dictionary<string, double> starting = new() { ["Clear"] = 50, ["Rain"] = 30, ["Misty"] = 20 };
        // Rain is entered at 60, and the other 40 is split 50:20 by the starting shares of the
        // unentered rows: Clear 28.57 and Misty 11.43, with no scaling.
        AssertChances(WeatherPolicy.Resolve(starting, new Dictionary<string, double> { ["Rain"] = 60 },
            out bool scaled), ("Clear", 40 * 50 / 70.0), ("Rain", 60), ("Misty", 40 * 20 / 70.0));
        Assert.False(scaled);
        // The entered rows sum to 200, so both are scaled by 100/200 to 75 and 25, the Auto row
        // gets 0, and scaled is set.
        AssertChances(WeatherPolicy.Resolve(starting, new Dictionary<string, double>
            { ["Clear"] = 150, ["Rain"] = 50 }, out scaled), ("Clear", 75), ("Rain", 25), ("Misty", 0));
        Assert.True(scaled);
        // Clear at 50 leaves 50 for Misty, whose starting share is 0, so nothing can take it and
        // Resolve returns null.
        Assert.Null(WeatherPolicy.Resolve(new Dictionary<string, double> { ["Clear"] = 100, ["Misty"] = 0 },
            new Dictionary<string, double> { ["Clear"] = 50 }, out _));
    }

    [Fact]
    public void Replacement_moves_the_surplus_share_of_rolls_and_keeps_the_others()
    {
        Dictionary<string, double> native = new() { ["Clear"] = 50, ["Rain"] = 40, ["Misty"] = 10 };
        Dictionary<string, double> target = new() { ["Clear"] = 70, ["Rain"] = 10, ["Misty"] = 20 };
        // 1000 evenly spaced values in [0, 1) stand for a uniform draw.
        double[] rolls = Enumerable.Range(0, 1000).Select(index => index / 1000.0).ToArray();
        string[] rain = rolls.Select(roll => WeatherPolicy.Replacement("Rain", native, target, roll)).ToArray();
        // Rain falls from 40 to 10, so 30/40 of Rain rolls, 750, move; Clear gains 20 and Misty 10
        // of that 30, so 20/30 of 750, that is 500, become Clear.
        Assert.Equal(750, rain.Count(name => name != null));
        Assert.Equal(500, rain.Count(name => name == "Clear"));
        // Clear rises from 50 to 70, so no Clear roll moves, and a weather absent from the native
        // mix is never replaced.
        Assert.All(rolls, roll => Assert.Null(WeatherPolicy.Replacement("Clear", native, target, roll)));
        Assert.Null(WeatherPolicy.Replacement("SnowStorm", native, target, 0));
    }

    [Fact]
    public void Starting_chances_add_extra_weathers_then_a_baseline_or_a_shift()
    {
        Func<string, bool> all = _ => true;
        // The predicate tells which presets the world has: Mountains gets Twilight_Clear at 0 only
        // when that preset exists.
        AssertChances(WeatherSettings.StartingChances("Mountains", new() { ["SnowStorm"] = 100 }, all),
            ("SnowStorm", 100), ("Twilight_Clear", 0));
        AssertChances(WeatherSettings.StartingChances("Mountains", new() { ["SnowStorm"] = 100 },
            name => name != "Twilight_Clear"), ("SnowStorm", 100));
        // Swamp moves 30 of SwampRain's 100 to Mistlands_clear and adds Misty at 0.
        AssertChances(WeatherSettings.StartingChances("Swamp", new() { ["SwampRain"] = 100 }, all),
            ("SwampRain", 70), ("Mistlands_clear", 30), ("Misty", 0));
        // Plains keeps its native mix and adds Rain at 0.
        AssertChances(WeatherSettings.StartingChances("Plains",
            new() { ["Heath clear"] = 90, ["ThunderStorm"] = 10 }, all),
            ("Heath clear", 90), ("ThunderStorm", 10), ("Rain", 0));
        // Dark Meadows turns the native Clear 100 into Mistlands_clear 70 and Rain, Misty and
        // ThunderStorm 10 each; without ThunderStorm it keeps Clear 100 and adds the others at 0.
        AssertChances(WeatherSettings.StartingChances("Dark Meadows", new() { ["Clear"] = 100 }, all),
            ("Clear", 0), ("Mistlands_clear", 70), ("Rain", 10), ("Misty", 10), ("ThunderStorm", 10));
        AssertChances(WeatherSettings.StartingChances("Dark Meadows", new() { ["Clear"] = 100 },
            name => name != "ThunderStorm"), ("Clear", 100), ("Mistlands_clear", 0), ("Rain", 0), ("Misty", 0));
    }

    [Fact]
    public void A_table_falls_back_to_its_last_valid_mix_else_the_defaults_warning_once()
    {
        Dictionary<string, double> starting = new() { ["Clear"] = 50, ["Rain"] = 30, ["Misty"] = 20 };
        var table = new WeatherTable(config, "Meadows");
        // BindRows binds string entries, so the config.Bind calls below return the table's own
        // entries, and each Value set saves the file.
        table.BindRows(starting);
        var warnings = new List<string>();
        config.Bind("Meadows", "Rain (%)", "", "").Value = "abc";
        // With no valid mix yet, a bad value returns the starting dictionary itself, and the
        // repeat call adds no second warning.
        Assert.Same(starting, table.Resolve(starting, warnings.Add));
        Assert.Same(starting, table.Resolve(starting, warnings.Add));
        config.Bind("Meadows", "Rain (%)", "", "").Value = "60";
        AssertChances(table.Resolve(starting, warnings.Add),
            ("Clear", 40 * 50 / 70.0), ("Rain", 60), ("Misty", 40 * 20 / 70.0));
        // -5 and then 101 are both out of range; each returns the last valid mix with Rain at 60,
        // and the two give one warning between them.
        config.Bind("Meadows", "Rain (%)", "", "").Value = "-5";
        table.Resolve(starting, warnings.Add);
        config.Bind("Meadows", "Rain (%)", "", "").Value = "101";
        Assert.Equal(60, table.Resolve(starting, warnings.Add)["Rain"], 6);
        // Clear, Rain and Fog, Misty's label, at 10 each leave no row on Auto, so 70% is
        // unassigned and the last valid mix stays.
        config.Bind("Meadows", "Rain (%)", "", "").Value = "10";
        config.Bind("Meadows", "Clear (%)", "", "").Value = "10";
        config.Bind("Meadows", "Fog (%)", "", "").Value = "10";
        Assert.Equal(60, table.Resolve(starting, warnings.Add)["Rain"], 6);
        // Three warnings in all: each message is given once, however often its case recurs.
        Assert.Equal(
        [
            "Meadows weather. Rain (%) needs a number from 0 to 100 or Auto. Using this biome's defaults.",
            "Meadows weather. Rain (%) needs a number from 0 to 100 or Auto. Using the last valid mix.",
            "Meadows weather. The remaining chance is unassigned. Set a total of 100% or put a preset " +
                "with a nonzero default on Auto. Using the last valid mix.",
        ], warnings);
    }

    [Fact]
    public void Weathers_with_one_label_or_a_reserved_character_keep_rows_of_their_own()
    {
        // Misty's label and the preset named Fog both read Fog, so one row keeps Fog (%) and the
        // other adds its name in parentheses; the = in a=b would split the key in the stub's
        // Reload, so it is written as %3D.
        new WeatherTable(config, "Meadows").BindRows(
            new Dictionary<string, double> { ["Misty"] = 50, ["Fog"] = 50, ["a=b"] = 0 });
        string text = File.ReadAllText(game.ConfigPath);
        Assert.Contains("\nFog (%) = Auto", text);
        Assert.Contains("\nFog (Fog) (%) = Auto", text);
        Assert.Contains("\na%3Db (%) = Auto", text);
    }

    [Fact]
    public void An_older_file_has_each_kind_of_clear_row_renamed()
    {
        // These are the kinds of old clear rows, with their descriptions and comment lines, and in
        // Deep North an old row beside an existing Mistlands_clear row.
        game.WriteConfig("[Mistlands]", "Clear (Mistlands_clear) (%) = 40", "Clear (Clear) (%) = 20",
            "[Swamp]", "## Clear sky. Uses Mistlands lighting.", "# Setting type: String", "Clear (%) = 30",
            "[Plains]", "Clear (%) = 25", "Clear (Clear) (%) = 15",
            "[Ashlands]", "Clear (%) = 35",
            "[Meadows]", "Clear (%) = 45",
            "[Ocean]", "## Clear sky.", "Clear (%) = 55",
            "[Deep North]", "Clear (Mistlands_clear) (%) = 65", "Mistlands_clear (%) = 66");
        // This ConfigFile reads the file just written; the one from the constructor was opened
        // before the file existed.
        config = NewConfig();
        _ = new WeatherSettings(config);
        string[] sections = ["Mistlands", "Swamp", "Plains", "Ashlands", "Meadows", "Ocean", "Deep North"];
        // Swamp, Plains and Ashlands move plain Clear to Mistlands_clear, Mistlands and Deep North
        // move Clear (Mistlands_clear), and in Deep North the existing value 66 wins over 65.
        Assert.Equal(["40", "30", "25", "35", "none", "none", "66"],
            sections.Select(section => Value(section, "Mistlands_clear (%)")));
        // Clear (Clear) becomes Clear, and plain Clear stays Clear in Meadows and Ocean.
        Assert.Equal(["20", "none", "15", "none", "45", "55", "none"],
            sections.Select(section => Value(section, "Clear (%)")));
        Assert.Equal("none", Value("Mistlands", "Clear (Clear) (%)"));
        Assert.Equal("none", Value("Deep North", "Clear (Mistlands_clear) (%)"));
    }

    [Fact]
    public void The_patch_refuses_a_method_without_exactly_one_ordinary_queue_call()
    {
        // The stub's UpdateEnvironment has a single QueueEnvironment call, so this one is
        // accepted.
        var update = PatchProcessor.GetOriginalInstructions(typeof(EnvMan).GetMethod("UpdateEnvironment"));
        CodeInstruction queue = update.Single(instruction => instruction.operand is System.Reflection.MethodInfo
            { Name: "QueueEnvironment" });
        // An accepted method gains four instructions.
        Assert.Equal(update.Count + 4, WeatherPatch.Transpiler(update).Count());
        // Removing the call or adding a second copy of it both throw.
        Assert.Throws<InvalidOperationException>(() => WeatherPatch.Transpiler(update.Where(i => i != queue)));
        Assert.Throws<InvalidOperationException>(() => WeatherPatch.Transpiler([.. update, queue.Clone()]));
        // Adding a block changes the instruction held inside update itself, so this check runs
        // last and the checks above see it unmarked.
        queue.blocks.Add(new(ExceptionBlockType.BeginExceptionBlock));
        Assert.Throws<InvalidOperationException>(() => WeatherPatch.Transpiler(update));
    }

    [Fact]
    public void The_command_reads_escaped_replaced_names_and_shows_others_as_they_are()
    {
        // ReplacementName takes the vanilla name, then the actual one, and escapes both so ':' and
        // '%' inside them survive; Describe shows them unescaped.
        Assert.Equal("Heavy: Rain (Vanilla would be Clear%20Sky:1)", WeatherCommand.Describe(
            WeatherCommand.ReplacementName("Clear%20Sky:1", "Heavy: Rain")));
        // A prefixed name with an empty part is shown unchanged on both sides.
        Assert.Equal("MoreClearWeather:Rain: (Vanilla would be MoreClearWeather:Rain:)",
            WeatherCommand.Describe("MoreClearWeather:Rain:"));
        Assert.Equal("Rain (Vanilla would be Rain)", WeatherCommand.Describe("Rain"));
        // A null current environment means no world has rolled weather yet.
        Assert.Equal("Enter a world to check the weather.", WeatherCommand.Describe(null));
    }
}
