/*
 * Each region's settings section holds one text entry per weather key, containing either a
 * percentage or Auto. BindRows must cover every key of a starting mix before Resolve sees that
 * mix, because Resolve looks up each key directly and an unbound key throws. Resolve parses the
 * entries, passes the explicit chances to WeatherPolicy.Resolve to fill in the rest, and remembers
 * the accepted requests. If an entry is bad or the remainder is left unassigned, it replays the
 * last accepted requests or returns the defaults. Warnings go through a callback and are repeated
 * only when the message changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;

namespace MoreClearWeather;

internal sealed class WeatherTable
{
    private const string Auto = "Auto";
    private readonly Dictionary<string, ConfigEntry<string>> rows = new();
    private readonly ConfigFile config;
    private readonly string section;
    private Dictionary<string, double> lastValid;
    private string lastWarning;
    internal readonly ConfigEntry<bool> Enabled;

    internal WeatherTable(ConfigFile config, string section)
    {
        this.config = config;
        this.section = section;
        Enabled = config.Bind(section, "Enabled", true,
            "Set false to use the game's weather here.");
    }

    internal bool BindRows(IReadOnlyDictionary<string, double> starting)
    {
        var added = false;
        foreach (var row in starting)
        {
            // Keys that are already bound are skipped, so repeated calls only add new weathers,
            // and the return value reports whether anything was added.
            if (rows.ContainsKey(row.Key)) continue;
            var label = WeatherNames.Label(row.Key);
            // A label containing any of these characters is replaced by the escaped raw key.
            if (label.IndexOfAny(new[] { '=', '\n', '\r', '\t', '[', ']', '\\', '"', '\'' }) >= 0)
                label = Uri.EscapeDataString(row.Key);
            // When two weathers share a label, the escaped raw key is appended so each entry keeps
            // its own key.
            if (rows.Values.Any(entry => entry.Definition.Key == label + " (%)"))
                label += " (" + Uri.EscapeDataString(row.Key) + ")";
            rows.Add(row.Key, config.Bind(section, label + " (%)", Auto,
                "Default " + Percent(row.Value) + "% with all rows on Auto."));
            added = true;
        }
        return added;
    }

    internal IReadOnlyDictionary<string, double> Resolve(
        Dictionary<string, double> starting, Action<string> warn)
    {
        var requests = new Dictionary<string, double>();
        foreach (var key in starting.Keys)
        {
            var entry = rows[key];
            var raw = entry.Value?.Trim();
            if (string.Equals(raw, Auto, StringComparison.OrdinalIgnoreCase))
                continue;
            // Only digits and a decimal point parse, so "12.5" passes while "-5", "1e2" or a null
            // value fall back.
            if (!double.TryParse(raw, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var chance)
                || double.IsNaN(chance) || chance < 0.0 || chance > 100.0)
                return FallBack(starting, entry.Definition.Key + " needs a number from 0 to 100 or Auto.", warn);
            requests.Add(key, chance);
        }
        var scaled = false;
        // When every row is on Auto, the starting mix is returned unchanged and no scaling is
        // reported.
        var resolved = requests.Count == 0
            ? starting
            : WeatherPolicy.Resolve(starting, requests, out scaled);
        if (resolved == null)
            return FallBack(starting, "The remaining chance is unassigned. Set a total of 100% or put a preset with a nonzero default on Auto.", warn);
        // The requests are stored rather than the resolved mix, so a later fallback re-resolves
        // them against the starting mix passed at that time.
        lastValid = requests;
        // Passing null clears the remembered warning, so a recurring problem is reported again.
        Report(scaled
            ? "Chances exceed 100%. Using " + string.Join(", ", resolved.Select(
                row => WeatherNames.Label(row.Key) + " " + Percent(row.Value) + "%")) + "."
            : null, warn);
        return resolved;
    }

    private IReadOnlyDictionary<string, double> FallBack(
        Dictionary<string, double> starting, string message, Action<string> warn)
    {
        var resolved = lastValid == null
            ? null : WeatherPolicy.Resolve(starting, lastValid, out _);
        Report(message + (resolved == null
            ? " Using this biome's defaults." : " Using the last valid mix."), warn);
        return resolved ?? starting;
    }

    private void Report(string message, Action<string> warn)
    {
        if (message != null && message != lastWarning && warn != null)
            warn(section + " weather. " + message);
        // This is recorded even without a callback.
        lastWarning = message;
    }

    private static string Percent(double chance)
        => chance.ToString("0.##", CultureInfo.InvariantCulture);
}
