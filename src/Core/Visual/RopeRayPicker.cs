using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Velvinex.Core.Visual;

/// <summary>
/// Aims a world ray at a rope by testing each span of its point chain.
/// </summary>
public sealed class RopeRayPicker
{
    private const float ParallelThreshold = 1e-6f;

    /// <summary>
    /// True when the ray passes within <paramref name="tolerance"/> of any span of the
    /// rope. The span nearest along the ray wins.
    /// </summary>
    public bool TryPick(
        Vector3 origin,
        Vector3 direction,
        float maxDistance,
        float tolerance,
        IReadOnlyList<Vector3> points,
        out float hitDistance)
    {
        hitDistance = float.MaxValue;
        bool found = false;
        float toleranceSquared = tolerance * tolerance;
        for (int i = 1; i < points.Count; i += 1)
        {
            ClosestBetweenRayAndSegment(
                origin,
                direction,
                points[i - 1],
                points[i],
                out float distance,
                out float gapSquared);
            // Negative distances lie behind the origin and are rejected.
            if (gapSquared > toleranceSquared || distance < 0f || distance > maxDistance || distance >= hitDistance)
            {
                continue;
            }

            hitDistance = distance;
            found = true;
        }

        return found;
    }

    /// <summary>
    /// Closest approach of an infinite ray to a segment, solved together so neither
    /// is clamped to the other's extent.
    /// </summary>
    private void ClosestBetweenRayAndSegment(
        Vector3 origin,
        Vector3 direction,
        Vector3 start,
        Vector3 end,
        out float rayDistance,
        out float gapSquared)
    {
        // These are the line-line closest-point terms, with the ray's squared length taken as 1.
        Vector3 edge = end - start;
        Vector3 offset = origin - start;
        float edgeLengthSquared = Vector3.Dot(edge, edge);
        float along = Vector3.Dot(direction, edge);
        float fromOrigin = Vector3.Dot(direction, offset);
        float edgeOffset = Vector3.Dot(edge, offset);

        // The denominator is zero when the two lines are parallel, where any position
        // along the segment lies equally close; the division is guarded there.
        float denominator = edgeLengthSquared - (along * along);
        float segmentFraction = denominator > ParallelThreshold ? ((edgeOffset - (along * fromOrigin)) / denominator) : 0f;
        // A zero-length segment collapses to its start point.
        segmentFraction = edgeLengthSquared > ParallelThreshold ? Math.Clamp(segmentFraction, 0f, 1f) : 0f;

        Vector3 nearest = start + (edge * segmentFraction);
        // The ray point is projected again from the clamped segment point, so the gap is measured
        // to the segment itself.
        rayDistance = Vector3.Dot(nearest - origin, direction);
        Vector3 nearestRay = origin + (direction * rayDistance);
        gapSquared = Vector3.DistanceSquared(nearestRay, nearest);
    }
}
