/*
 * Steers a body stalled against a lip onto footing beyond it. StuckFor accumulates while the lip
 * top lies between MinLipHeight and MaxLipHeight relative to the center and speed stays at or
 * below StuckSpeed. After StuckSeconds, a downward probe just past the lip looks for walkable
 * ground, and success fixes Target StandHeight above it. Later calls then skip those checks and
 * return a push-sized vector toward Target until it comes within ArriveDistance or PushSeconds
 * pass, after which Reset clears the push state.
 */
using System;
using Velvinex.Core.Visual;

namespace Velvinex.Core.Physics;

public sealed class MantleAssist
{
    public const float MaxLipHeight = 1.5f;

    public const float MinLipHeight = -0.5f;

    public const float StuckSpeed = 0.5f;

    public const float StuckSeconds = 0.4f;

    public const float PushSeconds = 2f;

    public const float ProbeHeight = 1.5f;

    public const float ProbeDepth = 3f;

    public const float ProbeRadius = 0.2f;

    public const float WalkableNormal = 0.7f;

    public const float StandHeight = 1f;

    public const float ArriveDistance = 0.3f;

    private float _pushedFor;

    public float StuckFor { get; private set; }

    public bool IsPushing { get; private set; }

    public System.Numerics.Vector3 Target { get; private set; }

    public System.Numerics.Vector3 Push(
        System.Numerics.Vector3 center,
        System.Numerics.Vector3 velocity,
        System.Numerics.Vector3 lip,
        System.Numerics.Vector3 beyondLip,
        bool canAssist,
        float step,
        float push,
        float deltaTime,
        IRopeObstacles obstacles)
    {
        if (!canAssist || step <= 0f || push <= 0f)
        {
            Reset();
            return System.Numerics.Vector3.Zero;
        }

        if (IsPushing)
        {
            return KeepPushing(center, push, deltaTime);
        }

        // Example: a lip at Y 2.3 and a center at Y 1.0 give 1.3, inside the band; a lip 2 above
        // or 1 below the center restarts the stall count.
        float lipHeight = lip.Y - center.Y;
        if (lipHeight > MaxLipHeight || lipHeight < MinLipHeight || velocity.Length() > StuckSpeed)
        {
            StuckFor = 0f;
            return System.Numerics.Vector3.Zero;
        }

        StuckFor += deltaTime;
        // The probe runs only once the stall has lasted long enough; a failed probe leaves
        // StuckFor as it is, so the probe is retried next call.
        if (StuckFor < StuckSeconds || !TryFindFooting(lip, beyondLip, step, obstacles, out System.Numerics.Vector3 footing))
        {
            return System.Numerics.Vector3.Zero;
        }

        Target = footing;
        IsPushing = true;
        _pushedFor = 0f;
        return KeepPushing(center, push, deltaTime);
    }

    public void Reset()
    {
        StuckFor = 0f;
        IsPushing = false;
        _pushedFor = 0f;
    }

    private System.Numerics.Vector3 KeepPushing(System.Numerics.Vector3 center, float push, float deltaTime)
    {
        _pushedFor += deltaTime;
        System.Numerics.Vector3 toward = Target - center;
        if (_pushedFor > PushSeconds || toward.Length() < ArriveDistance)
        {
            Reset();
            return System.Numerics.Vector3.Zero;
        }

        return System.Numerics.Vector3.Normalize(toward) * push;
    }

    private bool TryFindFooting(
        System.Numerics.Vector3 lip,
        System.Numerics.Vector3 beyondLip,
        float step,
        IRopeObstacles obstacles,
        out System.Numerics.Vector3 target)
    {
        target = System.Numerics.Vector3.Zero;
        // Only the horizontal direction from lip to beyondLip is kept; when the two are vertically
        // aligned there is no direction to step out.
        System.Numerics.Vector3 outward = beyondLip - lip;
        outward.Y = 0f;
        if (outward.LengthSquared() < float.Epsilon)
        {
            return false;
        }

        outward = System.Numerics.Vector3.Normalize(outward);
        // The probe starts step beyond the lip and ProbeHeight above it and sweeps ProbeDepth
        // down; a surface whose normal Y is below WalkableNormal is rejected.
        System.Numerics.Vector3 above = lip + outward * step + System.Numerics.Vector3.UnitY * ProbeHeight;
        System.Numerics.Vector3 below = above - System.Numerics.Vector3.UnitY * ProbeDepth;
        if (!obstacles.TryHit(above, below, ProbeRadius, out System.Numerics.Vector3 surface, out System.Numerics.Vector3 normal)
            || normal.Y < WalkableNormal)
        {
            return false;
        }

        target = surface + System.Numerics.Vector3.UnitY * StandHeight;
        return true;
    }
}
