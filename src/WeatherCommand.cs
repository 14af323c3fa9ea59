/*
 * Adds a weather console command that prints the current environment and what the game rolled. A
 * replaced preset is named as the prefix, the escaped original, a colon, then the escaped actual
 * name. Describe splits that name back apart, and any other name is shown as both the actual and
 * the vanilla weather.
 */
namespace MoreClearWeather;

using System;

internal static class WeatherCommand
{
    private const string Prefix = "MoreClearWeather:";
    internal static void Register() => new Terminal.ConsoleCommand(
        "weather", "Show current weather and the original roll.", Report);
    private static void Report(Terminal.ConsoleEventArgs args)
    {
        EnvMan manager = EnvMan.instance;
        string name = manager != null ? manager.GetCurrentEnvironment()?.m_name : null;
        args.Context.AddString(Describe(name));
    }

    internal static string ReplacementName(string original, string weather) => Prefix +
        Uri.EscapeDataString(original) + ":" + Uri.EscapeDataString(weather);

    internal static string Describe(string name)
    {
        if (string.IsNullOrEmpty(name)) return "Enter a world to check the weather.";
        string original = name, actual = name;
        if (name.StartsWith(Prefix, StringComparison.Ordinal))
        {
            // Escaping turns colons inside names into %3A, so the first colon after the prefix is
            // the separator. For example, 'MoreClearWeather:Rain:Misty' gives Misty, with vanilla
            // Rain.
            int separator = name.IndexOf(':', Prefix.Length);
            if (separator > Prefix.Length && separator < name.Length - 1)
            {
                original = Uri.UnescapeDataString(name.Substring(
                    Prefix.Length, separator - Prefix.Length));
                actual = Uri.UnescapeDataString(name[(separator + 1)..]);
            }
        }
        return $"{actual} (Vanilla would be {original})";
    }
}
