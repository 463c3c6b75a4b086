using HarmonyLib;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Patches;

/// <summary>
/// Extra UI behaviour for the vanilla rope-length gauge
/// (<see cref="GUIManager.ui_rope"/>), which the game only shows for the
/// spool item.
/// </summary>
[HarmonyPatch]
public static class RopeGaugePatches
{
    /// <summary>
    /// The game's gauge counts rope segments, not meters. With 0.25 m per segment, a held length of
    /// 3 m shows as 12 segments.
    /// </summary>
    private const float MetersPerSegment = 0.25f;

    /// <summary>
    /// Show the gauge for the held rope length while the player holds no
    /// item, tinted with the held rope's colour when it has one. Otherwise
    /// the tint is restored and the game draws the gauge itself.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GUIManager), nameof(GUIManager.UpdateRope))]
    public static bool ShowHeldRope(GUIManager __instance)
    {
        // With no held rope, or with an item in hand, the gauge belongs to the game, so any tint
        // of ours must be taken off first.
        if (PelrirexHooks.HeldRopeLength <= 0f
            || Character.localCharacter.data.currentItem != null)
        {
            PelrirexHooks.GaugeTint.Restore(__instance.ui_rope);
            // Returning true lets the game's own UpdateRope run. Returning false below skips it.
            return true;
        }

        __instance.ui_rope.gameObject.SetActive(true);
        if (PelrirexHooks.HeldRopeColor is { } color)
        {
            PelrirexHooks.GaugeTint.Paint(__instance.ui_rope, color,
                PelrirexHooks.HeldRopeTint);
        }
        else
        {
            PelrirexHooks.GaugeTint.Restore(__instance.ui_rope);
        }

        __instance.ui_rope.UpdateRope(
            Mathf.RoundToInt(PelrirexHooks.HeldRopeLength / MetersPerSegment));
        return false;
    }
}
