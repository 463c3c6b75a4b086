/*
 * Pairs a unit direction along a rope with its path length; Straight measures between two points
 * and uses a zero direction when they coincide.
 */
namespace Velvinex.Core.Physics;

public readonly struct RopeSpan
{
    public RopeSpan(System.Numerics.Vector3 direction, float pathLength)
    {
        Direction = direction;
        PathLength = pathLength;
    }

    public System.Numerics.Vector3 Direction { get; }

    public float PathLength { get; }

    public static RopeSpan Straight(System.Numerics.Vector3 self, System.Numerics.Vector3 partner)
    {
        System.Numerics.Vector3 offset = partner - self;
        float distance = offset.Length();
        return new RopeSpan(distance > 0f ? offset / distance : System.Numerics.Vector3.Zero, distance);
    }
}
