using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Velvinex.Core.Visual;

public readonly struct RopeLengthState(float total, float firstReel, float secondReel)
{
    public float Total { get; } = total;

    public float FirstReel { get; } = firstReel;

    public float SecondReel { get; } = secondReel;
}

/// <summary>
/// Smooths the visual rope over time.
///
/// Every point remembers where it has already been, so it moves toward its target
/// with inertia instead of snapping to it. Links are kept from stretching past their
/// length, and every point is kept within its freedom of its target.
/// </summary>
public sealed class RopeLooseness
{
    public const float Damping = 0.97f;

    public const int Iterations = 8;

    private const float LengthAllowance = 1.02f;
    private const float SharedCorrection = 0.5f;
    private const float MaxStep = 1f / 30f;

    private readonly List<Vector3> _positions = [];
    private readonly List<Vector3> _previous = [];

    public IReadOnlyList<Vector3> Positions => _positions;

    /// <summary>
    /// freedoms must match targets in length, and spacings must hold at least one entry fewer. A
    /// freedom of zero or less pins the point to its target.
    /// </summary>
    public void Step(
        IReadOnlyList<Vector3> targets,
        IReadOnlyList<float> freedoms,
        IReadOnlyList<float> spacings,
        Vector3 gravity,
        float deltaTime,
        float radius,
        IRopeObstacles? obstacles)
    {
        if (_positions.Count != targets.Count)
        {
            // A change in point count restarts from the targets and drops all carried velocity.
            Reset(targets);
        }

        // Velocity is carried as two positions, so a rendering hitch must not turn
        // that inertia into a burst the next frame pays back.
        float dt = Math.Clamp(deltaTime, 0f, MaxStep);
        // Example: at the 1/30 cap with gravity -9.81, each step adds about -0.0109 of
        // displacement.
        Vector3 accelerated = gravity * dt * dt;
        int last = _positions.Count - 1;
        for (int i = 0; i <= last; i += 1)
        {
            Vector3 position = _positions[i];
            Vector3 next = freedoms[i] <= 0f
                ? targets[i]
                : position + (position - _previous[i]) * Damping + accelerated;
            // Pinned points get previous equal to target, so they carry no velocity into the next
            // step.
            _previous[i] = freedoms[i] <= 0f ? targets[i] : position;
            _positions[i] = next;
        }

        for (int pass = 0; pass < Iterations; pass += 1)
        {
            // Tether runs after spacing in every pass, so the freedom bound is the last constraint
            // applied before collision.
            KeepSpacing(spacings, freedoms);
            Tether(targets, freedoms);
        }

        Collide(targets, freedoms, radius, obstacles);
    }

    public void Clear()
    {
        _positions.Clear();
        _previous.Clear();
    }

    public void Reset(IReadOnlyList<Vector3> targets)
    {
        _positions.Clear();
        _previous.Clear();
        _positions.AddRange(targets);
        _previous.AddRange(targets);
    }

    /// <summary>
    /// Stops a link from stretching past its own length. The correction goes to the
    /// free end, is split when both ends are free, and is skipped when both are pinned.
    /// </summary>
    private void KeepSpacing(IReadOnlyList<float> spacings, IReadOnlyList<float> freedoms)
    {
        for (int i = 0; i < _positions.Count - 1; i += 1)
        {
            // Links may stretch 2% before they are corrected.
            float spacing = spacings[i] * LengthAllowance;
            Vector3 gap = _positions[i + 1] - _positions[i];
            float distance = gap.Length();
            if (distance <= spacing || distance < float.Epsilon)
            {
                continue;
            }

            // This is the full excess, not half of it. Example: spacing 1 (1.02 allowed) at
            // distance 1.22 gives 0.2, and two free ends move 0.1 each.
            Vector3 excess = gap * ((distance - spacing) / distance);
            bool firstPinned = freedoms[i] <= 0f;
            bool secondPinned = freedoms[i + 1] <= 0f;
            if (firstPinned && secondPinned)
            {
                continue;
            }

            if (firstPinned)
            {
                _positions[i + 1] -= excess;
            }
            else if (secondPinned)
            {
                _positions[i] += excess;
            }
            else
            {
                _positions[i] += excess * SharedCorrection;
                _positions[i + 1] -= excess * SharedCorrection;
            }
        }
    }

    /// <summary>
    /// Keeps every point within its freedom of its target.
    /// </summary>
    private void Tether(IReadOnlyList<Vector3> targets, IReadOnlyList<float> freedoms)
    {
        for (int i = 0; i < _positions.Count; i += 1)
        {
            Vector3 offset = _positions[i] - targets[i];
            float distance = offset.Length();
            if (distance > freedoms[i])
            {
                _positions[i] = distance < float.Epsilon
                    ? targets[i]
                    : targets[i] + (offset * (freedoms[i] / distance));
            }
        }
    }

    /// <summary>
    /// Keeps every free point off level geometry. Resolved after the tether, so the
    /// resolved position is the one that gets drawn.
    /// </summary>
    private void Collide(
        IReadOnlyList<Vector3> targets,
        IReadOnlyList<float> freedoms,
        float radius,
        IRopeObstacles? obstacles)
    {
        if (obstacles == null)
        {
            return;
        }

        for (int i = 0; i < _positions.Count; i += 1)
        {
            if (freedoms[i] > 0f)
            {
                // The move is swept from the target to the simulated position.
                _positions[i] = obstacles.Resolve(targets[i], _positions[i], radius);
            }
        }
    }
}
