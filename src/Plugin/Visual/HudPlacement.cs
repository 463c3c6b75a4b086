using JetBrains.Annotations;
using TMPro;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// Moves a UI element next to another one.
/// </summary>
[PublicAPI]
public static class HudPlacement
{
    /// <summary>
    /// Right edge of the last character of one text against the left edge of the first character of the other, the gap in the parent's space.
    /// </summary>
    public static void RightOf(RectTransform anchor, TMP_Text anchorLast, RectTransform moved, TMP_Text movedFirst, float gap)
    {
        // The reset comes first because the moved text's edge is measured from this position, so
        // repeat calls give the same result.
        moved.position = anchor.position; // start from the anchor's position

        // ForceMeshUpdate makes textBounds match the current text before measuring.
        anchorLast.ForceMeshUpdate();
        movedFirst.ForceMeshUpdate();
        var from = anchorLast.transform.TransformPoint(anchorLast.textBounds.max).x;
        var to = movedFirst.transform.TransformPoint(movedFirst.textBounds.min).x;

        // The gap is scaled by the parent's lossy x scale into world units. With edges at 100 and
        // 90, a gap of 4 and a scale of 0.5, it moves right by 100 + 2 − 90 = 12.
        moved.position += Vector3.right * (from + (gap * moved.parent.lossyScale.x) - to);
    }
}
