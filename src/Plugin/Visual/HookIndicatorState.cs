/*
 * Carries one frame's anchor status from the caller to HookIndicatorView.Show, which reads all
 * five values.
 */
using JetBrains.Annotations;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// What the reticle's anchor indicator should show this frame.
/// </summary>
[PublicAPI]
public readonly struct HookIndicatorState
{
    public HookIndicatorState(bool placed, bool locked, bool atMax, bool retracting, float meters)
    {
        Placed = placed;
        Locked = locked;
        AtMax = atMax;
        Retracting = retracting;
        Meters = meters;
    }

    public bool Placed { get; }

    public bool Locked { get; }

    public bool AtMax { get; }

    public bool Retracting { get; }

    /// <summary>
    /// Rope length in metres; Show rounds it to a whole number for display.
    /// </summary>
    public float Meters { get; }
}
