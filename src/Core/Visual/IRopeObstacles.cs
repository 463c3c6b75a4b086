using System.Numerics;

namespace Velvinex.Core.Visual;

/// <summary>
/// The level geometry a rope of the given radius must stay out of.
/// </summary>
public interface IRopeObstacles
{
    /// <summary>
    /// Where a point moving from from toward to ends up, kept outside the geometry. With from equal
    /// to to it only pushes the point back out of whatever it overlaps.
    /// </summary>
    Vector3 Resolve(Vector3 from, Vector3 to, float radius);

    /// <summary>
    /// The first surface the rope meets on the way from from to to. False, with both outputs
    /// zero, when the way is clear.
    /// </summary>
    bool TryHit(Vector3 from, Vector3 to, float radius, out Vector3 point, out Vector3 normal);
}
