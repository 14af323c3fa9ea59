/*
 * Turns the game's weighted entries into percentages and merges them with player-entered values
 * into a target that sums to 100. For each rolled weather it then decides whether to move that
 * roll elsewhere, so the overall mix matches the target. The draw is a deterministic hash of
 * period and biome.
 */
namespace MoreClearWeather;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class WeatherPolicy
{
    private const double Epsilon = 0.000000001;

    internal static Dictionary<string, double> NativeChances(
        IEnumerable<EnvEntry> entries)
    {
        var totals = new Dictionary<string, double>(StringComparer.Ordinal);
        if (entries == null) return totals;
        foreach (EnvEntry entry in entries)
        {
            // Override entries and non-positive, NaN or infinite weights are skipped. Duplicate
            // names add their weights together.
            if (entry.m_ashlandsOverride || entry.m_deepnorthOverride ||
                entry.m_weight <= 0 || float.IsNaN(entry.m_weight) ||
                float.IsInfinity(entry.m_weight)) continue;
            string name = entry.m_env?.m_name ?? entry.m_environment;
            if (string.IsNullOrEmpty(name)) continue;
            totals.TryGetValue(name, out double total);
            totals[name] = total + entry.m_weight;
        }
        double sum = totals.Values.Sum();
        // Weights 2, 1 and 1 become 50, 25 and 25. An empty table skips the division.
        return totals.ToDictionary(pair => pair.Key,
            pair => pair.Value * 100 / sum, StringComparer.Ordinal);
    }

    internal static Dictionary<string, double> Resolve(
        IReadOnlyDictionary<string, double> starting,
        IReadOnlyDictionary<string, double> entered, out bool scaled)
    {
        double enteredTotal = 0, autoTotal = 0;
        foreach (var row in starting)
            if (entered.TryGetValue(row.Key, out double value)) enteredTotal += value;
            else autoTotal += row.Value;
        // Entered rows stay fixed, and blank rows share what is left of 100 in proportion to their
        // starting values. For example, with Clear 50, Rain 30 and Fog 20, entering Rain 60 gives
        // Clear 40*50/70≈28.6 and Fog ≈11.4.
        scaled = enteredTotal > 100 + Epsilon;
        double remaining = Math.Max(0, 100 - enteredTotal);
        // Null means some share is left with no automatic row to take it.
        if (remaining > Epsilon && autoTotal <= 0) return null;
        double fixedScale = enteredTotal > 100 ? 100 / enteredTotal : 1;
        double autoScale = autoTotal > 0 ? remaining / autoTotal : 0;
        return starting.ToDictionary(row => row.Key,
            row => entered.TryGetValue(row.Key, out double value) ?
                value * fixedScale : row.Value * autoScale, StringComparer.Ordinal);
    }

    internal static string Replacement(string original,
        IReadOnlyDictionary<string, double> native,
        IReadOnlyDictionary<string, double> target, double roll)
    {
        if (!native.TryGetValue(original, out double originalChance)) return null;
        target.TryGetValue(original, out double targetChance);
        double moved = originalChance - targetChance;
        // A weather keeps its roll with probability target/native. For example, with native Rain
        // 40 and target 10, rolls below 30/40 = 0.75 are moved.
        if (moved <= Epsilon || roll * originalChance >= moved) return null;
        double surplus = target.Sum(row =>
            Math.Max(0, row.Value - ChanceOf(native, row.Key)));
        // The moved part of the roll is stretched over the total surplus of the rows whose target
        // exceeds native, then walked row by row. The fallback covers rounding at the end.
        double point = roll * originalChance / moved * surplus;
        string fallback = null;
        foreach (var row in target)
        {
            double rowSurplus = row.Value - ChanceOf(native, row.Key);
            if (rowSurplus <= Epsilon) continue;
            if (point < rowSurplus) return row.Key;
            point -= rowSurplus;
            fallback = row.Key;
        }
        return fallback;
    }

    private static double ChanceOf(IReadOnlyDictionary<string, double> chances,
        string weather) => chances.TryGetValue(weather, out double chance) ? chance : 0;

    internal static double Roll(long period, int biome)
    {
        unchecked
        {
            // Mixes period and biome into 64 bits and keeps the top 53, which gives a double in
            // [0, 1).
            ulong value = (ulong)period + 0x9E3779B97F4A7C15 +
                (uint)biome * 0xD1B54A32D192ED03;
            value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9;
            value = (value ^ (value >> 27)) * 0x94D049BB133111EB;
            value ^= value >> 31;
            return (value >> 11) * (1.0 / (1UL << 53));
        }
    }
}
