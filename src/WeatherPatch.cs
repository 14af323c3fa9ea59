/*
 * Rewrites EnvMan.UpdateEnvironment so that its single ordinary QueueEnvironment call receives
 * Weather.Replace's result. The inserted code pushes this, the seconds and the biome on top of the
 * EnvSetup already on the stack, then calls Replace, whose return becomes the queue call's
 * argument. Any mismatch throws, and Plugin catches that and keeps vanilla weather.
 */
namespace MoreClearWeather;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

[HarmonyPatch(typeof(EnvMan), "UpdateEnvironment",
    [typeof(long), typeof(BiomeSector)])]
internal static class WeatherPatch
{
    internal static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        MethodInfo queue = typeof(EnvMan).GetMethod("QueueEnvironment",
            BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(EnvSetup)], null);
        MethodInfo replace = typeof(Weather).GetMethod(nameof(Weather.Replace),
            BindingFlags.Static | BindingFlags.NonPublic);
        if (queue == null || replace == null)
            throw new InvalidOperationException(
                "Required weather methods are unavailable; weather patch was not applied.");
        var calls = code.FindAll(instruction => instruction.Calls(queue));
        // Exactly one call outside exception blocks is required; any other count means the method
        // does not have the shape this patch expects.
        if (calls.Count != 1 || calls[0].blocks.Count != 0)
            throw new InvalidOperationException(
                "Expected one ordinary-weather queue call; weather patch was not applied.");
        int index = code.IndexOf(calls[0]);
        var loadManager = new CodeInstruction(OpCodes.Ldarg_0);
        // Jumps that targeted the call now land on the inserted code, so Replace runs on every
        // path.
        calls[0].MoveLabelsTo(loadManager);
        code.InsertRange(index,
        [
            loadManager,
            new(OpCodes.Ldarg_1),
            new(OpCodes.Ldarg_2),
            new(OpCodes.Call, replace),
        ]);
        return code;
    }
}
