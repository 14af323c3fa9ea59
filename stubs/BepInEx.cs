/*
 * Stand-in for the mod loader's plug-in types. The host sets Paths.ConfigPath, then creates the
 * plugin; BaseUnityPlugin reads its class's BepInPlugin attribute and gives it a log named after
 * the plugin and a settings file at <ConfigPath>/<GUID>.cfg.
 */
namespace BepInEx;

using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    public string Version { get; } = Version;
}

public static class Paths
{
    public static string ConfigPath { get; set; } = "";
}

public abstract class BaseUnityPlugin
{
    protected ManualLogSource Logger { get; }
    protected ConfigFile Config { get; }

    protected BaseUnityPlugin()
    {
        BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>() ??
            throw new InvalidOperationException($"{GetType()} has no BepInPlugin attribute.");
        Logger = new(info.Name);
        Config = new(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), info);
    }
}
