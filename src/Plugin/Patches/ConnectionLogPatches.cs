/*
 * Stores each PlayerConnectionLog instance as it wakes, so plugin code can reach it through
 * PelrirexHooks.
 */
using HarmonyLib;

namespace Velvinex.Plugin.Patches
{
    [HarmonyPatch]
    public static class ConnectionLogPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(PlayerConnectionLog), "Awake")]
        public static void Remember(PlayerConnectionLog __instance) => PelrirexHooks.ConnectionLog = __instance;
    }
}
