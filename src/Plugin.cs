/*
 * Starts the mod: it binds settings, registers the weather console command and applies every
 * Harmony patch in this assembly. If any step throws, the patches are removed and Settings is left
 * null, so Weather.Replace returns the game's own roll. OnDestroy undoes the same work and clears
 * the cached biome binding.
 */
namespace MoreClearWeather;

using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

[BepInPlugin(Id, "Clearer Weather", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "AlbeRel.MoreClearWeather";
    internal const string Version = "1.1.2";
    internal static WeatherSettings Settings;
    internal static ManualLogSource Log;
    private Harmony harmony;

    private void Awake()
    {
        Log = Logger;
        harmony = new(Id);
        try
        {
            Settings = new(Config);
            WeatherCommand.Register();
            harmony.PatchAll(typeof(WeatherPatch).Assembly);
            Logger.LogInfo($"Clearer Weather {Version} loaded.");
        }
        catch (Exception ex)
        {
            harmony.UnpatchSelf();
            Settings = null;
            Logger.LogError($"Clearer Weather could not start. Using the game's weather. {ex}");
        }
    }

    private void OnDestroy()
    {
        harmony?.UnpatchSelf();
        Settings = null;
        Weather.Reset();
    }
}
