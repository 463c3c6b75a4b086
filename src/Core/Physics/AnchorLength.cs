/*
 * Holds a rope length that follows the path length plus Slack, clamped to a range, until a fall
 * freezes it. Support thaws it, and while it is frozen Retract can only shorten it, down to a
 * floor.
 */
using System;

namespace Velvinex.Core.Physics;

public sealed class AnchorLength
{
    public const float Slack = 0.2f;

    private bool _locked;

    private float _length = -1f;

    public bool IsLocked => _locked;

    public float Next(
        float pathLength,
        bool supported,
        bool falling,
        float minLength,
        float maxLength)
    {
        // _length is -1 until the first unfrozen call, so no lock can happen before a length
        // exists.
        if (!_locked && falling && _length >= 0f)
        {
            _locked = true;
        }

        if (_locked && supported)
        {
            _locked = false;
        }

        if (!_locked)
        {
            _length = Math.Clamp(pathLength + Slack, minLength, maxLength);
        }

        return _length;
    }

    public float Retract(float amount, float closest)
    {
        if (_locked && _length > closest)
        {
            _length = Math.Max(_length - amount, closest);
        }

        return _length;
    }

    public void Reset()
    {
        _locked = false;
        _length = -1f;
    }
}
