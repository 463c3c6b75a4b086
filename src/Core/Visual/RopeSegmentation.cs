using System;
using Velvinex.Core.Data;

namespace Velvinex.Core.Visual;

/// <summary>
/// How many links a rope is built from.
/// </summary>
public sealed class RopeSegmentation
{
    /// <summary>
    /// Fewest links a rope is ever built from.
    /// </summary>
    public const int MinSegments = 4;

    /// <summary>
    /// Floor for the configured segment length, so the division stays finite.
    /// </summary>
    private const float MinSegmentLength = 0.01f;

    private readonly ISegmentSettings _settings;

    public RopeSegmentation(ISegmentSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// One link per segment length, but never fewer than <see cref="MinSegments"/> and
    /// never more than the cap.
    /// </summary>
    public int Count(float length, int ropeCount)
    {
        // Example: length 10 at segment length 0.5 gives 20, then clamped. Cap never returns below
        // MinSegments, so the clamp range is always valid.
        return Math.Clamp(
            (int)MathF.Ceiling(length / MathF.Max(_settings.SegmentLength, MinSegmentLength)),
            MinSegments,
            Cap(ropeCount));
    }

    public int Cap(int ropeCount)
    {
        if (_settings.SegmentMode == SegmentMode.Fixed)
        {
            return Math.Max(_settings.FixedSegments, MinSegments);
        }

        // The budget is split evenly across ropes, with a ropeCount of zero treated as one.
        // Example: 200 over 5 ropes gives 40, reduced to 32 if AutoMaxSegments is 32.
        return Math.Clamp(
            _settings.SegmentBudget / Math.Max(ropeCount, 1),
            MinSegments,
            Math.Max(_settings.AutoMaxSegments, MinSegments));
    }
}
