/*
 * Stand-in for the one Harmony member that Plugin calls and Lib.Harmony 2.4.3 lacks: UnpatchSelf
 * removes every patch made under this Harmony instance's id, through Lib.Harmony's own UnpatchAll.
 */
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
