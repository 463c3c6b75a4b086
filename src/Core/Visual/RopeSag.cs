using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Velvinex.Core.Visual;

/// <summary>
/// How far each point of the rope is allowed to move away from the straight line
/// between its two contacts, and where it hangs.
///
/// A span whose material is longer than its chord sags along a parabola of the
/// matching length; a span with no spare length stays on its chord.
/// </summary>
public sealed class RopeSag
{
    /// <summary>
    /// Upper cap on how far a point may leave its target.
    /// </summary>
    public const float MaxFreedom = 0.45f;

    /// <summary>Freedom of a span with no slack.</summary>
    public const float TautFreedom = 0.03f;

    private const float MinSideways = 0.1f;
    private const float PeakFactor = 4f;

    /// <summary>Freedom granted per unit of sag depth or slack.</summary>
    private const float FreedomPerDepth = 0.8f;

    /// <summary>Bisection steps used to find the sag depth.</summary>
    private const int DepthSearchSteps = 20;

    private const int Attachments = 2;

    /// <summary>
    /// Fills the point chain between every pair of contacts. <paramref name="freedoms"/>
    /// caps how far each point may leave its target and rises to the middle of
    /// each span. <paramref name="spacings"/> holds each link's share of its span's material.
    /// </summary>
    public void Build(
        RopeWrapPath path,
        Vector3 down,
        int bones,
        float radius,
        IRopeObstacles? obstacles,
        List<Vector3> points,
        List<float> freedoms,
        List<float> spacings)
    {
        points.Clear();
        freedoms.Clear();
        spacings.Clear();
        IReadOnlyList<Vector3> contacts = path.Points;
        if (contacts.Count < Attachments)
        {
            return;
        }

        // Links are shared out by chord length. Example: 20 bones and a chord of 3 in a path of 10
        // give 6 links. Rounding can make the total differ from bones.
        float total = path.PathLength();
        points.Add(contacts[0]);
        // Contacts get freedom zero, so the simulation pins them.
        freedoms.Add(0f);
        for (int span = 0; span < contacts.Count - 1; span += 1)
        {
            float chord = path.Chord(span);
            float share = total < float.Epsilon ? 1f : chord / total;
            int count = Math.Max(1, (int)MathF.Round(bones * share));
            float slack = MathF.Max(path.Materials[span] - chord, 0f);
            AddSegment(contacts[span], contacts[span + 1], slack, down, count, radius, obstacles, points, freedoms);
            for (int bone = 0; bone < count; bone += 1)
            {
                // Example: material 3.3 over 6 links gives 0.55 per link.
                spacings.Add(path.Materials[span] / count);
            }
        }
    }

    /// <summary>
    /// How far below a straight chord of one length a span must reach to carry a
    /// parabola as long as its material, by bisection on arc length. Zero when the
    /// material does not exceed the chord.
    /// </summary>
    public static float SagDepth(float chord, float material)
    {
        if (material <= chord || chord < float.Epsilon)
        {
            return 0f;
        }

        float low = 0f;
        // An apex as deep as the material already gives an arc longer than the material, so the
        // root lies in this range.
        float high = material;
        for (int step = 0; step < DepthSearchSteps; step += 1)
        {
            float depth = (low + high) * 0.5f;
            if (ParabolaLength(chord, depth) < material)
            {
                low = depth;
            }
            else
            {
                high = depth;
            }
        }

        // After 20 halvings the interval is material / 2^20 wide.
        return (low + high) * 0.5f;
    }

    /// <summary>
    /// Length of the parabola through two points a chord apart whose apex on their
    /// perpendicular bisector is <paramref name="depth"/> below the chord.
    /// </summary>
    public static float ParabolaLength(float chord, float depth)
    {
        if (depth < float.Epsilon)
        {
            return chord;
        }

        float slope = (4f * depth) / chord;
        float root = MathF.Sqrt(1f + (slope * slope));
        // Example: chord 2 and depth 0.5 give slope 1 and length ≈ 1.414 + 0.881 = 2.295.
        return (chord * 0.5f * root) + ((chord * chord) / (8f * depth) * MathF.Log(slope + root));
    }

    private void AddSegment(
        Vector3 from,
        Vector3 to,
        float slack,
        Vector3 down,
        int count,
        float radius,
        IRopeObstacles? obstacles,
        List<Vector3> points,
        List<float> freedoms)
    {
        Vector3 chord = to - from;
        float length = chord.Length();
        Vector3 axis = length < float.Epsilon ? Vector3.Zero : chord / length;
        Vector3 sideways = down - (axis * Vector3.Dot(down, axis));

        float depth = 0f;
        // A chord close to the down direction, or no slack, leaves depth at zero, so the span is
        // placed straight.
        if (sideways.Length() >= MinSideways && slack > 0f)
        {
            sideways = Vector3.Normalize(sideways);
            depth = SagDepth(length, length + slack);
        }

        // Freedom grows with the larger of sag depth and slack, up to the cap.
        float maxFreedom = MathF.Min(
            MaxFreedom,
            TautFreedom + (MathF.Max(depth, slack) * FreedomPerDepth));

        // With a count of 1 no interior point is added, only the end contact.
        for (int bone = 1; bone < count; bone += 1)
        {
            float progress = bone / (float)count;
            Vector3 anchor = Vector3.Lerp(from, to, progress);
            // 4·p·(1−p) peaks at 1 midway, so the midpoint sags exactly by depth.
            Vector3 candidate = anchor + (sideways * (depth * PeakFactor * progress * (1f - progress)));

            // Where the move from the chord to the sagged position crosses geometry,
            // the point rests one radius off the surface it hit.
            Vector3 placed;
            Vector3 normal;
            if (obstacles != null && obstacles.TryHit(anchor, candidate, radius, out placed, out normal))
            {
                candidate = placed + normal * radius;
            }

            points.Add(candidate);
            // Freedom is zero at both contacts and greatest at the middle of the span.
            freedoms.Add(maxFreedom * MathF.Sin(MathF.PI * progress));
        }

        points.Add(to);
        freedoms.Add(0f);
    }
}
