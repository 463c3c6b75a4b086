using System.Collections.Generic;

namespace Velvinex.Plugin.Visual;

/// works out where a rope of my own aims, from the rope points gathered so far:
/// trims the few start points that follow the hand, so the direction does not
/// flip for a moment when the hand swings the rope around, and aims at a point
/// held at a fixed distance from the tip anchor, not at the one before it, so
/// the direction is anchored in one place and does not change once per segment
public sealed class OwnRopeAim
{
    private const float SharedStart = 0.6f;
    private const float HeadingReach = 1.5f;

    private readonly List<System.Numerics.Vector3> _trimmed = new();

    /// <summary>
    /// the returned list is a buffer that the next Trim overwrites and that HeadingPoint reads;
    /// fromStart false walks the points from the last one back
    /// </summary>
    public IReadOnlyList<System.Numerics.Vector3> Trim (IReadOnlyList<System.Numerics.Vector3> points, bool fromStart)
    {
        _trimmed.Clear();

        var count = points.Count;
        // fewer than two points, or a path shorter than 0.6, leaves the list empty
        if (count < 2) return _trimmed;

        var walked = 0f;
        var before = At(points, 0, fromStart);
        for (var i = 1; i < count; i++)
        {
            var point = At(points, i, fromStart);
            var step = System.Numerics.Vector3.Distance(before, point);

            if (_trimmed.Count == 0 && walked + step >= SharedStart)
            {
                // the first kept point lies exactly 0.6 along the path, e.g. steps 0.4 then 0.5
                // give t = (0.6 − 0.4) / 0.5 = 0.4; a zero-length step takes t = 0
                var t = step > 0f ? (SharedStart - walked) / step : 0f;
                _trimmed.Add(System.Numerics.Vector3.Lerp(before, point, t));
            }

            if (_trimmed.Count > 0)
                _trimmed.Add(point);

            walked += step;
            before = point;
        }

        return _trimmed;
    }

    /// <summary>
    /// must follow a Trim that kept at least one point, as the last-index read throws on an empty
    /// list
    /// </summary>
    public System.Numerics.Vector3 HeadingPoint()
    {
        var walked = 0f;
        for (var i = 1; i < _trimmed.Count; i++)
        {
            var step = System.Numerics.Vector3.Distance(_trimmed[i - 1], _trimmed[i]);
            if (walked + step >= HeadingReach)
            {
                var t = step > 0f ? (HeadingReach - walked) / step : 0f;
                return System.Numerics.Vector3.Lerp(_trimmed[i - 1], _trimmed[i], t);
            }

            walked += step;
        }

        // a trimmed path shorter than 1.5 aims at its last point
        return _trimmed[^1];
    }

    private static System.Numerics.Vector3 At (IReadOnlyList<System.Numerics.Vector3> points, int index, bool fromStart) =>
        fromStart ? points[index] : points[^(index + 1)];
}
