/*
 * Stand-in for the mod loader's log: each call writes one line, with its level and source, to the
 * console.
 */
namespace BepInEx.Logging;

using System;

public sealed class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data) =>
        Console.WriteLine($"[{level}:{sourceName}] {data}");
}
