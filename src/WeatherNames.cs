/*
 * Maps game identifiers to the text the settings use. Section turns a biome into the name of its
 * settings section, and Label turns an environment preset name into a readable label. A value with
 * no case of its own passes through unchanged, so the biome's enum name or the preset's own name
 * is used.
 */
namespace MoreClearWeather;

internal static class WeatherNames
{
    internal const string MistlandsClear = "Mistlands_clear";
    internal const string AshRain = "Ashlands_ashrain";
    internal const string SeaStorm = "Ashlands_SeaStorm";
    internal const string Fog = "Misty";
    internal const string Thunderstorm = "ThunderStorm";
    /// <summary>
    /// These two are section names for extra tables, not presets in the game's environment list.
    /// </summary>
    internal const string AshlandsOcean = "Ashlands Ocean";
    internal const string DarkMeadows = "Dark Meadows";

    internal static string Section(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.AshLands => "Ashlands",
        Heightmap.Biome.BlackForest => "Black Forest",
        Heightmap.Biome.DeepNorth => "Deep North",
        Heightmap.Biome.Mountain => "Mountains",
        _ => biome.ToString(),
    };

    internal static string Label(string environment) => environment switch
    {
        AshRain => "Ash Rain",
        SeaStorm => "Sea Storm",
        Fog => "Fog",
        Thunderstorm => "Thunderstorm",
        "SwampRain" => "Swamp Rain",
        "LightRain" => "Light Rain",
        "DeepForest Mist" => "Forest Mist",
        "Heath clear" => "Heath Clear",
        "SnowStorm" => "Blizzard",
        "Twilight_Clear" => "Northern Clear",
        "Twilight_Snow" => "Northern Snow",
        "Twilight_SnowStorm" => "Northern Blizzard",
        "Ashlands_misty" => "Ash Mist",
        "Ashlands_CinderRain" => "Cinder Rain",
        "Ashlands_storm" => "Ash Storm",
        "Mistlands_rain" => "Mistlands Rain",
        "Mistlands_thunder" => "Mistlands Thunderstorm",
        _ => environment,
    };
}
