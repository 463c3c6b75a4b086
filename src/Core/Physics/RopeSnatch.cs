/*
 * Per link key, remembers the last stretch and returns how fast it grew minus the caller's own
 * separating speed, never below zero. First readings, slack, non-positive deltaTime and jumps
 * above MaxStepGrowth return zero, but the stretch is still stored.
 */
using System;
using System.Collections.Generic;

namespace Velvinex.Core.Physics;

public sealed class RopeSnatch
{
    public const float MaxStepGrowth = 2f;

    private readonly Dictionary<string, float> _lastStretch = [];

    public float Measure(string linkKey, float stretch, float ownSeparatingSpeed, float deltaTime)
    {
        bool known = _lastStretch.TryGetValue(linkKey, out float previous);
        _lastStretch[linkKey] = stretch;
        if (!known || stretch <= 0f || deltaTime <= 0f)
        {
            return 0f;
        }

        // Prior slack counts as zero growth base.
        float growth = stretch - MathF.Max(previous, 0f);
        if (growth > MaxStepGrowth)
        {
            return 0f;
        }

        return MathF.Max(growth / deltaTime - ownSeparatingSpeed, 0f);
    }

    public void Forget(string linkKey)
    {
        _lastStretch.Remove(linkKey);
    }

    public void Clear()
    {
        _lastStretch.Clear();
    }
}
