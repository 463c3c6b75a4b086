using HarmonyLib;
using UnityEngine.UI;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Patches
{
    // `GUIManager.Start/AudioLevels.Update`: link badges on the player list rows, forgotten
    // whenever the GUI starts anew.
    [HarmonyPatch]
    public static class PlayerListPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(GUIManager), "Start")]
        public static void ForgetRows() => PelrirexHooks.Badges?.Forget();

        [HarmonyPostfix, HarmonyPatch(typeof(AudioLevels), "Update")]
        public static void ShowLinkBadges(AudioLevels __instance)
        {
            // Badges use the default reticle material and wait until a GUIManager exists.
            if (GUIManager.instance != null)
                PelrirexHooks.Badges?.Show(__instance, GUIManager.instance.reticleDefaultImage.material);
        }
    }
}
