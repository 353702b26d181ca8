/*
 * Stand-in for the one call of BepInEx's Harmony build that Lib.Harmony lacks: UnpatchSelf, which
 * removes every patch made under this Harmony instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
