/*
 * Reshapes a movement pull when a body makes no headway along it. StuckFor adds frame time while
 * the velocity component along the pull stays at or below StuckSpeed, and it resets to zero on
 * progress, on zero pull or when assist is disabled. After StuckSeconds, a sphere probe reaching
 * ProbeDistance ahead looks for a wall.
 */
namespace Velvinex.Core.Physics;

using System;
using Velvinex.Core.Visual;

public sealed class LedgeAssist
{
    public const float StuckSpeed = 0.3f;

    public const float StuckSeconds = 0.3f;

    public const float ProbeDistance = 0.6f;

    public const float ProbeRadius = 0.2f;

    public float StuckFor { get; private set; }

    public bool IsPushing { get; private set; }

    public System.Numerics.Vector3 Adjust(
        System.Numerics.Vector3 pull,
        System.Numerics.Vector3 center,
        System.Numerics.Vector3 velocity,
        bool canAssist,
        float push,
        float deltaTime,
        IRopeObstacles obstacles)
    {
        IsPushing = false;
        if (!canAssist || pull.LengthSquared() < float.Epsilon)
        {
            StuckFor = 0f;
            return pull;
        }

        System.Numerics.Vector3 direction = System.Numerics.Vector3.Normalize(pull);
        if (System.Numerics.Vector3.Dot(velocity, direction) > StuckSpeed)
        {
            StuckFor = 0f;
            return pull;
        }

        StuckFor += deltaTime;
        if (StuckFor < StuckSeconds
            || !obstacles.TryHit(
                center,
                center + direction * ProbeDistance,
                ProbeRadius,
                out _,
                out System.Numerics.Vector3 wall))
        {
            return pull;
        }

        float headingWall = System.Numerics.Vector3.Dot(pull, wall);
        if (headingWall >= 0f)
        {
            return pull;
        }

        IsPushing = true;
        // Cancels the into-wall part of the pull and adds push along the normal; pull (0,0,-2)
        // against normal (0,0,1) gives headingWall -2 and returns (0,0,push).
        return pull - wall * headingWall + wall * push;
    }
}
