/*
 * Hooks the GUI manager and the use-item progress bar to show carabiner widgets from
 * PelrirexHooks. The widgets attach when the GUI starts, and the carabiner reticle replaces the
 * active reticle while a link action runs. Prompts, the partner name and colour, and the hook
 * state are pushed on every reticle update. While the config window is open, the cursor and input
 * blocking are forced on.
 */
using HarmonyLib;
using TMPro;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Visual;
using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Patches
{
    // `GUIManager.Start/SetReticle/UpdateReticle/UpdateWindowStatus`: the carabiner
    // crosshair, its prompts, the hold progress and input blocking for the config window.
    [HarmonyPatch]
    public static class HudPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(GUIManager), "Start")]
        public static void CreateWidgets(GUIManager __instance) => PelrirexHooks.Hud?.Attach(__instance);

        [HarmonyPrefix, HarmonyPatch(typeof(GUIManager), "SetReticle")]
        public static void KeepCarabinerReticle(ref GameObject activeReticle)
        {
            // Only a non-null reticle is replaced, and only when the HUD and its reticle both
            // exist.
            if (activeReticle == null || !PelrirexHooks.ShowCarabinerReticle
                || PelrirexHooks.Hud == null || PelrirexHooks.Hud.Reticle == null) return;
            activeReticle = PelrirexHooks.Hud.Reticle;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GUIManager), "UpdateReticle")]
        public static void UpdateWidgets(GUIManager __instance)
        {
            var rope = __instance.currentInteractable as RopeInteractible;
            var ropeRaycast = rope != null;
            // When the rope's interaction text differs from the displayed prompt, the stock prompt
            // is refreshed so it matches the rope.
            if (ropeRaycast && __instance.interactPromptText.text != rope.GetInteractionText())
                __instance.RefreshInteractablePrompt();

            // The link prompt is hidden while the stock prompt already shows Release.
            var stockPrompt = ropeRaycast && __instance.interactPromptPrimary.activeSelf;
            var release = PelrirexHooks.ReleasePrompt && stockPrompt;
            PelrirexHooks.Hud?.Show(__instance, PelrirexHooks.ShowCarabinerReticle,
                new HudPromptLine(release ? null : PelrirexHooks.LinkPrompt, PelrirexHooks.LinkKeyPath),
                new HudPromptLine(PelrirexHooks.PullPrompt, PelrirexHooks.PullKeyPath),
                new HudPromptLine(PelrirexHooks.UnwindPrompt, PelrirexHooks.UnwindKeyPath),
                ropeRaycast ? rope.PartnerName : null, ropeRaycast ? rope.Color : Color.white,
                PelrirexHooks.Hook);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UI_UseItemProgress), "UpdateFillAmount")]
        public static void ShowLinkHoldProgress(UI_UseItemProgress __instance, ref bool __result)
        {
            // A stock progress that is already showing wins. Otherwise a positive link hold
            // progress fills the bar and reports it as shown; for example, 0.4 fills 40 percent.
            if (__result || PelrirexHooks.LinkHoldProgress <= 0f) return;
            __instance.fill.fillAmount = PelrirexHooks.LinkHoldProgress;
            __result = true;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
        public static void BlockInputForConfigWindow(GUIManager __instance)
        {
            // These flags are only ever forced on; while the window is closed, vanilla's own
            // values stand.
            if (!PelrirexHooks.ConfigWindowOpen) return;
            __instance.windowShowingCursor = true;
            __instance.windowBlockingInput = true;
        }
    }
}
