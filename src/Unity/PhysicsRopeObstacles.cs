using Velvinex.Core.Visual;
using UnityEngine;

namespace Velvinex.Unity;

/// <summary>
/// Keeps the rope off real level geometry.
///
/// A sphere is cast instead of a ray, so the rope keeps its own width against the
/// surfaces it meets. Colliders the filter marks as shells are handled separately:
/// the point is placed back onto the shell's outer surface instead of being
/// separated by penetration depth.
/// </summary>
public sealed class PhysicsRopeObstacles : IRopeObstacles
{
    /// <summary>
    /// Casts shorter than this are skipped. RoundOutward also uses it as a squared-length
    /// threshold.
    /// </summary>
    private const float MinimumTravel = 0.0001f;
    private const int MaxOverlaps = 16;

    /// <summary>
    /// Smallest radius of the overlap query, so shells near the point are found even
    /// when the rope itself is thin.
    /// </summary>
    private const float ShellProbe = 0.75f;

    private const float ShellReachScale = 2f;

    private const int MaxHits = 16;
    private const string ProbeName = "Velvinex Rope Probe";

    /// <summary>Unity's "Ignore Raycast" layer, so the probe never blocks casts that vanilla issues later.</summary>
    private const string ProbeLayer = "Ignore Raycast";

    /// <summary>
    /// The probe is only read through ComputePenetration, which takes an explicit pose. The probe
    /// is a trigger, and every query here ignores triggers, so it never finds itself.
    /// </summary>
    private static readonly Vector3 ProbeParkingPosition = new(0f, -10000f, 0f);

    private readonly int _layerMask;
    private readonly IColliderFilter _filter;
    private readonly SphereCollider _probe;
    private readonly Collider[] _overlaps = new Collider[MaxOverlaps];
    private readonly RaycastHit[] _hits = new RaycastHit[MaxHits];

    public PhysicsRopeObstacles(int layerMask, Transform parent, IColliderFilter filter)
    {
        _layerMask = layerMask;
        _filter = filter;
        GameObject probeObject = new(ProbeName)
        {
            layer = LayerMask.NameToLayer(ProbeLayer),
        };
        // Parented so the probe lives and dies with the parent object.
        probeObject.transform.SetParent(parent, false);
        probeObject.transform.position = ProbeParkingPosition;
        _probe = probeObject.AddComponent<SphereCollider>();
        _probe.isTrigger = true;
    }

    public System.Numerics.Vector3 Resolve(
        System.Numerics.Vector3 from,
        System.Numerics.Vector3 to,
        float radius)
    {
        Vector3 target = Sweep(from.ToUnity(), to.ToUnity(), radius);
        return Depenetrate(target, radius).ToNumerics();
    }

    public bool TryHit(
        System.Numerics.Vector3 from,
        System.Numerics.Vector3 to,
        float radius,
        out System.Numerics.Vector3 point,
        out System.Numerics.Vector3 normal)
    {
        point = System.Numerics.Vector3.Zero;
        normal = System.Numerics.Vector3.Zero;
        if (!TryCast(from.ToUnity(), to.ToUnity(), radius, out RaycastHit hit))
        {
            return false;
        }

        point = hit.point.ToNumerics();
        normal = hit.normal.ToNumerics();
        return true;
    }

    /// <summary>
    /// Returns the nearest hit the filter keeps. At most MaxHits hits are considered, and the
    /// NonAlloc call drops any beyond that. A move shorter than MinimumTravel reports no hit.
    /// </summary>
    private bool TryCast(Vector3 start, Vector3 end, float radius, out RaycastHit nearest)
    {
        nearest = default;
        Vector3 direction = end - start;
        float length = direction.magnitude;
        if (length < MinimumTravel)
        {
            return false;
        }

        int count = Physics.SphereCastNonAlloc(
            start,
            radius,
            direction / length,
            _hits,
            length,
            _layerMask,
            QueryTriggerInteraction.Ignore);

        bool found = false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = _hits[i];

            // A sphere that starts already embedded reports distance zero at a
            // zero point; such hits are skipped.
            if (hit.distance <= 0f && hit.point == Vector3.zero)
            {
                continue;
            }

            // The distance test runs before the filter, so the filter is only asked about hits
            // that could become the nearest.
            if (found && hit.distance >= nearest.distance)
            {
                continue;
            }

            if (_filter.Ignores(hit.collider))
            {
                continue;
            }

            nearest = hit;
            found = true;
        }

        return found;
    }

    private Vector3 Sweep(Vector3 start, Vector3 end, float radius)
    {
        if (!TryCast(start, end, radius, out RaycastHit nearest))
        {
            return end;
        }

        // Stop where the center actually rode, one radius off the surface, then
        // continue along it rather than stopping dead.
        Vector3 resting = nearest.point + nearest.normal * radius;
        // The slide is not cast again. Anything it runs into is left to Depenetrate, which Resolve
        // calls next.
        return resting + Vector3.ProjectOnPlane(end - resting, nearest.normal);
    }

    /// <summary>
    /// Lifts a point back outside whatever it overlaps.
    ///
    /// Shells are resolved against their own surface; every other collider is
    /// separated by its penetration depth.
    /// </summary>
    private Vector3 Depenetrate(Vector3 point, float radius)
    {
        // ComputePenetration tests the probe, so its radius must match the rope before the loop.
        _probe.radius = radius;
        // The query can be wider than the rope, so it may return colliders the rope does not
        // touch. ComputePenetration then returns false and the point stays.
        int count = Physics.OverlapSphereNonAlloc(
            point,
            Mathf.Max(radius, ShellProbe),
            _overlaps,
            _layerMask,
            QueryTriggerInteraction.Ignore);

        // Corrections apply in turn, and each collider is tested from the already moved point.
        for (int i = 0; i < count; i++)
        {
            Collider collider = _overlaps[i];
            if (_filter.Ignores(collider))
            {
                continue;
            }

            ShellShape shell = _filter.ShellOf(collider);
            if (shell != ShellShape.None)
            {
                point = KeepOutside(point, radius, collider, shell);
                continue;
            }

            if (Physics.ComputePenetration(
                    _probe,
                    point,
                    Quaternion.identity,
                    collider,
                    collider.transform.position,
                    collider.transform.rotation,
                    out Vector3 separation,
                    out float distance))
            {
                point += separation * distance;
            }
        }

        return point;
    }

    private Vector3 KeepOutside(
        Vector3 point,
        float radius,
        Collider shell,
        ShellShape shape)
    {
        Bounds bounds = shell.bounds;
        if (shape == ShellShape.Top && point.y < bounds.min.y - radius)
        {
            // A point below a top shell is left where it is.
            return point;
        }

        Vector3 outward = shape == ShellShape.Top
            ? Vector3.up
            : shape == ShellShape.Slab
                ? SlabOutward(point, bounds)
                : RoundOutward(point, bounds);
        // Starts well outside the bounds. Example: extents (1, 0.5, 1) have magnitude 1.5, so
        // reach is 3 + radius.
        float reach = bounds.extents.magnitude * ShellReachScale + radius;

        // Cast from beyond the bounds back toward the point, with backfaces enabled,
        // so the shell's outer surface is found even from inside it.
        bool backfaces = Physics.queriesHitBackfaces;
        // This is a global physics flag. It is restored right after the cast so later queries
        // elsewhere keep their setting.
        Physics.queriesHitBackfaces = true;
        bool hit = shell.Raycast(new Ray(point + outward * reach, -outward), out RaycastHit surface, reach + radius);
        Physics.queriesHitBackfaces = backfaces;

        // On a miss the point is returned unchanged.
        return hit ? surface.point + outward * radius : point;
    }

    /// <summary>
    /// Straight out from the center of the shell's bounds.
    /// </summary>
    private Vector3 RoundOutward(Vector3 point, Bounds bounds)
    {
        Vector3 radial = point - bounds.center;
        // A point at the center has no direction, so up is used.
        return radial.sqrMagnitude < MinimumTravel ? Vector3.up : radial.normalized;
    }

    /// <summary>
    /// Along the thinnest axis of the shell's bounds, on the side the point lies.
    /// </summary>
    private Vector3 SlabOutward(Vector3 point, Bounds bounds)
    {
        Vector3 extents = bounds.extents;
        // On equal extents, y is preferred, then x, then z.
        Vector3 thinAxis = extents.y <= extents.x && extents.y <= extents.z
            ? Vector3.up
            : extents.x <= extents.z ? Vector3.right : Vector3.forward;
        return Vector3.Dot(point - bounds.center, thinAxis) < 0f ? -thinAxis : thinAxis;
    }
}
