using System;
using System.Collections.Generic;
using Velvinex.Unity;

namespace Velvinex.Plugin.Visual;

/// hides the rope's start and end inside the grip they leave: the points lying
/// within a small sphere around each grip are pulled onto the crossing of that
/// sphere with the rope, so the end does not stick out of the climber's body
public sealed class RopeEndMask
{
    /// radius of the sphere around a grip inside which the rope is hidden
    private const float Radius = 0.315f;

    /// <summary>
    /// squared distances avoid a square root; a point exactly on the sphere counts as outside
    /// </summary>
    private const float HiddenSq = Radius * Radius;

    public void Apply (
        List<System.Numerics.Vector3> points,
        System.Numerics.Vector3? start,
        System.Numerics.Vector3? end)
    {
        // the start collapses forward from index 0 and the end backward from the last index; the
        // end pass runs second and sees the start's changes, and an empty list returns at once
        // from both
        if (start is { } gripStart) Collapse(points, gripStart, 0, 1);
        if (end is { } gripEnd) Collapse(points, gripEnd, points.Count - 1, -1);
    }

    /// every point from first up to the first one outside the sphere moves onto
    /// the crossing with the sphere; when all lie inside, onto the last point
    private void Collapse (List<System.Numerics.Vector3> points, System.Numerics.Vector3 center, int first, int step)
    {
        var outside = first;
        while (outside >= 0 && outside < points.Count && Inside(points[outside], center))
            outside += step;

        // already free
        if (outside == first) return;

        // when the walk runs off the list, every point moves onto the last one visited
        var crossing = outside >= 0 && outside < points.Count ? Boundary(points[outside - step], points[outside], center) : points[outside - step];

        for (var i = first; i != outside; i += step)
            points[i] = crossing;
    }

    private bool Inside (System.Numerics.Vector3 point, System.Numerics.Vector3 center) =>
        System.Numerics.Vector3.DistanceSquared(point, center) < HiddenSq;

    /// crossing of segment inside–outside with a sphere around center, where inside
    /// lies within and outside beyond it; the kept root of the quadratic is the positive one
    private System.Numerics.Vector3 Boundary (
        System.Numerics.Vector3 inside,
        System.Numerics.Vector3 outside,
        System.Numerics.Vector3 center)
    {
        var displacement = outside - inside;
        var fromCenter = inside - center;

        var a = displacement.LengthSquared();
        var b = 2f * System.Numerics.Vector3.Dot(fromCenter, displacement);
        var c = fromCenter.LengthSquared() - HiddenSq;

        var discriminant = b * b - 4f * a * c;
        // a zero-length segment or a missed sphere yields the outer point
        if (a <= 0f || discriminant < 0f) return outside;

        // inside lies within the sphere, so c < 0 and the roots have opposite signs; e.g. inside
        // at the centre and outside 1 away give t = 0.315
        var t = (-b + (float) Math.Sqrt(discriminant)) / (2f * a);
        return inside + displacement * t;
    }
}
