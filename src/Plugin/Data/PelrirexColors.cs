/*
 * Holds fixed colors: a ten-entry palette for rope links, plus separate colors for a locked hook
 * and a hook at its maximum.
 */
using UnityEngine;

namespace Velvinex.Plugin.Data;

public static class PelrirexColors
{
    public static readonly Color[] LinkPalette =
    {
        new Color(0.95f, 0.30f, 0.25f),
        new Color(0.25f, 0.65f, 1.00f),
        new Color(0.40f, 0.85f, 0.30f),
        new Color(1.00f, 0.80f, 0.20f),
        new Color(0.75f, 0.40f, 0.95f),
        new Color(1.00f, 0.55f, 0.15f),
        new Color(0.20f, 0.90f, 0.85f),
        new Color(1.00f, 0.45f, 0.75f),
        new Color(0.60f, 0.45f, 0.25f),
        new Color(0.85f, 0.85f, 0.85f),
    };

    public static readonly Color HookLocked = new Color(0.95f, 0.20f, 0.20f);
    public static readonly Color HookAtMax = new Color(1.00f, 0.60f, 0.15f);
}
