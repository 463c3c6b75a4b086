/*
 * Computes a rope's pull from how far its path exceeds its length, plus a snap test on the two
 * actors' distance.
 */
using System;
using System.Numerics;
using Velvinex.Core.Data;

namespace Velvinex.Core.Physics
{
    public sealed class TensionSolver
    {
        private readonly IRopeSettings _settings;

        public TensionSolver(IRopeSettings settings)
        {
            _settings = settings;
        }

        public Vector3 Solve(RopeSpan span, Vector3 selfVelocity, float length, float stability)
        {
            float stretch = span.PathLength - length;
            if (stretch <= 0f)
                return Vector3.Zero;

            // Only velocity against span.Direction adds damping; moving along it adds none.
            float closing = MathF.Max(-Vector3.Dot(selfVelocity, span.Direction), 0f);
            float magnitude = _settings.Stiffness * stretch + _settings.Damping * closing;
            // The pull is capped at MaxPull before stability scales it, so stability 1 cancels it;
            // stiffness 10, stretch 2, no closing and MaxPull 15 give 15.
            magnitude = MathF.Min(magnitude, _settings.MaxPull) * (1f - stability);
            return span.Direction * magnitude;
        }

        public float Load(RopeSpan span, float length)
        {
            float stretch = span.PathLength - length;
            return stretch <= 0f ? 0f : MathF.Min(_settings.Stiffness * stretch, _settings.MaxPull);
        }

        public bool IsSnapped(Vector3 selfPosition, Vector3 partnerPosition)
        {
            // Compares squared distances, avoiding a square root.
            return Vector3.DistanceSquared(selfPosition, partnerPosition)
                > _settings.SnapDistance * _settings.SnapDistance;
        }
    }
}
