// Stand-in geometry behind Unity's physics queries: a collider's world shape (a capsule, of which a
// sphere is the zero-length case, or an oriented box) and the ray, sweep, overlap and penetration tests.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Each value holds one world-space solid, either a capsule (a segment and a radius, a sphere
    /// when both ends coincide) or a box turned by a normalized rotation, and answers bounds,
    /// closest-point, ray, sphere-sweep and penetration queries on it. Sweeps become ray casts
    /// against the shape grown by the sweep radius, so the ray and capsule helpers serve both kinds
    /// of query. Penetration picks a routine by the kinds of the two shapes, and a box tested
    /// against a capsule swaps the pair and flips the direction so the result still moves this
    /// shape.
    /// </summary>
    internal struct PhysicsShape
    {
        private const float Tiny = 1e-9f;

        private bool _isBox;

        // Capsule: the segment A-B inflated by Radius.
        private Vector3 _a;
        private Vector3 _b;
        private float _radius;

        // Box: Center, turned by Rotation, with half sizes Half along its own axes.
        private Vector3 _center;
        private Quaternion _rotation;
        private Vector3 _half;
        private bool _hollow;

        public static PhysicsShape Capsule(Vector3 a, Vector3 b, float radius) =>
            new PhysicsShape { _a = a, _b = b, _radius = radius, _rotation = Quaternion.identity };

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 half, bool hollow) =>
            new PhysicsShape { _isBox = true, _center = center, _rotation = rotation.normalized, _half = half, _hollow = hollow };

        public Bounds Bounds
        {
            get
            {
                var bounds = new Bounds();
                if (_isBox)
                {
                    Vector3 x = Axis(0) * _half.x, y = Axis(1) * _half.y, z = Axis(2) * _half.z;
                    var extents = new Vector3(
                        MathF.Abs(x.x) + MathF.Abs(y.x) + MathF.Abs(z.x),
                        MathF.Abs(x.y) + MathF.Abs(y.y) + MathF.Abs(z.y),
                        MathF.Abs(x.z) + MathF.Abs(y.z) + MathF.Abs(z.z));
                    bounds.center = _center;
                    bounds.extents = extents;
                    return bounds;
                }

                var inflate = new Vector3(_radius, _radius, _radius);
                bounds.SetMinMax(
                    new Vector3(MathF.Min(_a.x, _b.x), MathF.Min(_a.y, _b.y), MathF.Min(_a.z, _b.z)) - inflate,
                    new Vector3(MathF.Max(_a.x, _b.x), MathF.Max(_a.y, _b.y), MathF.Max(_a.z, _b.z)) + inflate);
                return bounds;
            }
        }

        /// <summary>The nearest point of the solid shape (the point itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 point)
        {
            if (_isBox)
            {
                Vector3 local = ToLocal(point);
                var clamped = new Vector3(
                    Math.Clamp(local.x, -_half.x, _half.x),
                    Math.Clamp(local.y, -_half.y, _half.y),
                    Math.Clamp(local.z, -_half.z, _half.z));
                return FromLocal(clamped);
            }

            Vector3 onAxis = ClosestOnSegment(point, _a, _b);
            Vector3 offset = point - onAxis;
            float distance = offset.magnitude;
            return distance <= _radius ? point : onAxis + offset / distance * _radius;
        }

        /// <summary>Distance from the point to the solid shape, 0 inside.</summary>
        public float Distance(Vector3 point) => (point - ClosestPoint(point)).magnitude;

        /// <summary>
        /// The first surface the ray enters within maxDistance. A ray starting inside finds nothing, except
        /// in a hollow shape with backfaces on, where it finds the far side.
        /// </summary>
        public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, bool backfaces, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            bool hit;
            if (_isBox)
            {
                hit = RayBox(origin, direction, _center, _half, out float enter, out Vector3 enterNormal, out float exit, out Vector3 exitNormal);
                if (hit && enter >= 0f)
                {
                    distance = enter;
                    normal = enterNormal;
                }
                else if (hit && _hollow && backfaces)
                {
                    distance = exit;
                    normal = exitNormal;
                }
                else
                {
                    hit = false;
                }
            }
            else
            {
                hit = Distance(origin) > 0f && RayCapsule(origin, direction, _a, _b, _radius, out distance, out normal);
            }

            return hit && distance <= maxDistance;
        }

        /// <summary>
        /// Sweeps a sphere of the given radius, not touching the shape at the start, along the ray: the ray
        /// is cast against the shape grown by the radius. Gives the travel, the normal and the contact point.
        /// </summary>
        public bool SphereCast(
            Vector3 origin,
            Vector3 direction,
            float radius,
            float maxDistance,
            out float distance,
            out Vector3 normal,
            out Vector3 point)
        {
            point = Vector3.zero;
            bool hit = _isBox
                ? RayRoundedBox(origin, direction, radius, out distance, out normal)
                : RayCapsule(origin, direction, _a, _b, _radius + radius, out distance, out normal);
            if (!hit || distance > maxDistance)
            {
                return false;
            }

            point = origin + direction * distance - normal * radius;
            return true;
        }

        /// <summary>
        /// The shortest move of this shape out of the other: a unit direction and a depth. False when the
        /// shapes do not overlap.
        /// </summary>
        public bool Penetration(PhysicsShape other, out Vector3 direction, out float depth)
        {
            bool overlap;
            if (!_isBox && !other._isBox)
            {
                overlap = CapsuleCapsule(this, other, out direction, out depth);
            }
            else if (!_isBox)
            {
                overlap = CapsuleBox(this, other, out direction, out depth);
            }
            else if (!other._isBox)
            {
                overlap = CapsuleBox(other, this, out direction, out depth);
                direction = -direction;
            }
            else
            {
                overlap = BoxBox(this, other, out direction, out depth);
            }

            if (!overlap || depth <= 0f)
            {
                direction = Vector3.zero;
                depth = 0f;
                return false;
            }

            return true;
        }

        private Vector3 Axis(int index) =>
            _rotation * (index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward);

        private Vector3 ToLocal(Vector3 point) => Quaternion.Inverse(_rotation) * (point - _center);

        private Vector3 FromLocal(Vector3 local) => _center + _rotation * local;

        private static float Coord(Vector3 v, int index) => index == 0 ? v.x : index == 1 ? v.y : v.z;

        private static Vector3 ClosestOnSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float lengthSqr = ab.sqrMagnitude;
            if (lengthSqr < Tiny)
            {
                return a;
            }

            float t = Math.Clamp(Vector3.Dot(point - a, ab) / lengthSqr, 0f, 1f);
            return a + ab * t;
        }

        /// <summary>The line through the box (local slabs): where it enters and leaves, with the face normals.</summary>
        private bool RayBox(
            Vector3 origin,
            Vector3 direction,
            Vector3 center,
            Vector3 half,
            out float enter,
            out Vector3 enterNormal,
            out float exit,
            out Vector3 exitNormal)
        {
            Quaternion inverse = Quaternion.Inverse(_rotation);
            Vector3 localOrigin = inverse * (origin - center);
            Vector3 localDirection = inverse * direction;
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            var enterLocal = Vector3.zero;
            var exitLocal = Vector3.zero;
            enterNormal = Vector3.zero;
            exitNormal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float o = Coord(localOrigin, i);
                float d = Coord(localDirection, i);
                float h = Coord(half, i);
                if (MathF.Abs(d) < Tiny)
                {
                    if (o < -h || o > h)
                    {
                        return false;
                    }

                    continue;
                }

                float near = (-h - o) / d;
                float far = (h - o) / d;
                float sign = d > 0f ? 1f : -1f;
                if (near > far)
                {
                    (near, far) = (far, near);
                }

                if (near > enter)
                {
                    enter = near;
                    enterLocal = UnitAxis(i) * -sign;
                }

                if (far < exit)
                {
                    exit = far;
                    exitLocal = UnitAxis(i) * sign;
                }
            }

            if (enter > exit || exit < 0f)
            {
                return false;
            }

            enterNormal = _rotation * enterLocal;
            exitNormal = _rotation * exitLocal;
            return true;
        }

        private static Vector3 UnitAxis(int index) =>
            index == 0 ? Vector3.right : index == 1 ? Vector3.up : Vector3.forward;

        /// <summary>
        /// The ray against this box grown by a radius: the union of the box stretched along each of its
        /// axes and the twelve edges as capsules (whose ends make the rounded corners).
        /// </summary>
        private bool RayRoundedBox(Vector3 origin, Vector3 direction, float radius, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                Vector3 half = _half + UnitAxis(i) * radius;
                if (RayBox(origin, direction, _center, half, out float enter, out Vector3 enterNormal, out _, out _)
                    && enter >= 0f && enter < distance)
                {
                    distance = enter;
                    normal = enterNormal;
                }
            }

            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 from = Corner(corner);
                for (int axis = 0; axis < 3; axis++)
                {
                    // Each edge once: from a corner on the negative side of the axis to its neighbour.
                    if ((corner & (1 << axis)) != 0)
                    {
                        continue;
                    }

                    Vector3 to = Corner(corner | (1 << axis));
                    if (RayCapsule(origin, direction, from, to, radius, out float along, out Vector3 edgeNormal) && along < distance)
                    {
                        distance = along;
                        normal = edgeNormal;
                    }
                }
            }

            return !float.IsPositiveInfinity(distance);
        }

        private Vector3 Corner(int index) =>
            FromLocal(new Vector3(
                (index & 1) != 0 ? _half.x : -_half.x,
                (index & 2) != 0 ? _half.y : -_half.y,
                (index & 4) != 0 ? _half.z : -_half.z));

        /// <summary>The first entry, at or ahead of the origin, into the capsule a-b of the given radius.</summary>
        private static bool RayCapsule(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float radius, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity;
            normal = Vector3.zero;
            Vector3 axis = b - a;
            float axisSqr = axis.sqrMagnitude;
            if (axisSqr > Tiny)
            {
                // The side: points at the radius from the infinite line, kept between the ends.
                Vector3 fromA = origin - a;
                float axisDir = Vector3.Dot(axis, direction);
                float axisFrom = Vector3.Dot(axis, fromA);
                float k2 = axisSqr - axisDir * axisDir;
                float k1 = axisSqr * Vector3.Dot(fromA, direction) - axisFrom * axisDir;
                float k0 = axisSqr * fromA.sqrMagnitude - axisFrom * axisFrom - radius * radius * axisSqr;
                float h = k1 * k1 - k2 * k0;
                if (k2 > Tiny && h >= 0f)
                {
                    float t = (-k1 - MathF.Sqrt(h)) / k2;
                    float along = axisFrom + t * axisDir;
                    if (t >= 0f && along > 0f && along < axisSqr)
                    {
                        distance = t;
                        normal = (origin + direction * t - (a + axis * (along / axisSqr))).normalized;
                    }
                }
            }

            RaySphere(origin, direction, a, radius, ref distance, ref normal);
            if (axisSqr > Tiny)
            {
                RaySphere(origin, direction, b, radius, ref distance, ref normal);
            }

            return !float.IsPositiveInfinity(distance);
        }

        /// <summary>Keeps the sphere's entry when it is ahead of the origin and nearer than the current one.</summary>
        private static void RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float radius, ref float distance, ref Vector3 normal)
        {
            Vector3 offset = origin - center;
            float b = Vector3.Dot(offset, direction);
            float c = offset.sqrMagnitude - radius * radius;
            float h = b * b - c;
            if (h < 0f)
            {
                return;
            }

            float t = -b - MathF.Sqrt(h);
            if (t < 0f || t >= distance)
            {
                return;
            }

            distance = t;
            normal = (origin + direction * t - center).normalized;
        }

        private static bool CapsuleCapsule(PhysicsShape mover, PhysicsShape other, out Vector3 direction, out float depth)
        {
            ClosestBetweenSegments(mover._a, mover._b, other._a, other._b, out Vector3 onMover, out Vector3 onOther);
            Vector3 offset = onMover - onOther;
            float distance = offset.magnitude;
            depth = mover._radius + other._radius - distance;
            if (distance > 1e-6f)
            {
                direction = offset / distance;
                return depth > 0f;
            }

            // The axes cross: out across both of them.
            direction = Vector3.Cross(mover._b - mover._a, other._b - other._a).normalized;
            if (direction == Vector3.zero)
            {
                direction = Vector3.Cross(mover._b - mover._a + other._b - other._a, Vector3.right).normalized;
            }

            if (direction == Vector3.zero)
            {
                direction = Vector3.up;
            }

            return depth > 0f;
        }

        /// <summary>
        /// A capsule (or sphere) against a box. Apart from the box, the axis point nearest the box is pushed
        /// straight away from it; with the axis inside, out through the face that needs the least travel.
        /// </summary>
        private static bool CapsuleBox(PhysicsShape capsule, PhysicsShape box, out Vector3 direction, out float depth)
        {
            // The distance to a convex box is convex along the segment, so a ternary search finds its minimum.
            float lo = 0f, hi = 1f;
            Vector3 segment = capsule._b - capsule._a;
            if (segment.sqrMagnitude > Tiny)
            {
                for (int i = 0; i < 40; i++)
                {
                    float m1 = lo + (hi - lo) / 3f;
                    float m2 = hi - (hi - lo) / 3f;
                    if (box.Distance(capsule._a + segment * m1) <= box.Distance(capsule._a + segment * m2))
                    {
                        hi = m2;
                    }
                    else
                    {
                        lo = m1;
                    }
                }
            }

            Vector3 nearest = capsule._a + segment * ((lo + hi) * 0.5f);
            Vector3 onBox = box.ClosestPoint(nearest);
            Vector3 offset = nearest - onBox;
            float distance = offset.magnitude;
            if (distance > 1e-6f)
            {
                direction = offset / distance;
                depth = capsule._radius - distance;
                return depth > 0f;
            }

            direction = Vector3.zero;
            depth = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = box.Axis(i);
                float h = Coord(box._half, i);
                float pa = Vector3.Dot(capsule._a - box._center, axis);
                float pb = Vector3.Dot(capsule._b - box._center, axis);
                float outward = h - (MathF.Min(pa, pb) - capsule._radius);
                float inward = MathF.Max(pa, pb) + capsule._radius + h;
                if (outward < depth)
                {
                    depth = outward;
                    direction = axis;
                }

                if (inward < depth)
                {
                    depth = inward;
                    direction = -axis;
                }
            }

            return depth > 0f;
        }

        /// <summary>Separating axes: the three face axes of each box and their nine cross products.</summary>
        private static bool BoxBox(PhysicsShape mover, PhysicsShape other, out Vector3 direction, out float depth)
        {
            direction = Vector3.zero;
            depth = float.PositiveInfinity;
            Vector3 between = mover._center - other._center;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? mover.Axis(i)
                    : i < 6 ? other.Axis(i - 3)
                    : Vector3.Cross(mover.Axis((i - 6) / 3), other.Axis((i - 6) % 3));
                if (axis.sqrMagnitude < 1e-6f)
                {
                    continue;
                }

                axis.Normalize();
                float reach = mover.Reach(axis) + other.Reach(axis);
                float gap = Vector3.Dot(between, axis);
                float overlap = reach - MathF.Abs(gap);
                if (overlap <= 0f)
                {
                    depth = 0f;
                    return false;
                }

                if (overlap < depth)
                {
                    depth = overlap;
                    direction = gap >= 0f ? axis : -axis;
                }
            }

            return true;
        }

        /// <summary>Half the length of the box's shadow on the axis.</summary>
        private float Reach(Vector3 axis) =>
            _half.x * MathF.Abs(Vector3.Dot(Axis(0), axis))
            + _half.y * MathF.Abs(Vector3.Dot(Axis(1), axis))
            + _half.z * MathF.Abs(Vector3.Dot(Axis(2), axis));

        private static void ClosestBetweenSegments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1;
            Vector3 d2 = q2 - p2;
            Vector3 r = p1 - p2;
            float a = d1.sqrMagnitude;
            float e = d2.sqrMagnitude;
            float f = Vector3.Dot(d2, r);
            float s;
            float t;
            if (a <= Tiny && e <= Tiny)
            {
                s = 0f;
                t = 0f;
            }
            else if (a <= Tiny)
            {
                s = 0f;
                t = Math.Clamp(f / e, 0f, 1f);
            }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= Tiny)
                {
                    t = 0f;
                    s = Math.Clamp(-c / a, 0f, 1f);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2);
                    float denominator = a * e - b * b;
                    s = denominator > Tiny ? Math.Clamp((b * f - c * e) / denominator, 0f, 1f) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Math.Clamp(-c / a, 0f, 1f);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Math.Clamp((b - c) / a, 0f, 1f);
                    }
                }
            }

            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }
    }
}
