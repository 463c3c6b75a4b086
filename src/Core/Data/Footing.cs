namespace Velvinex.Core.Data
{
    /// <summary>
    /// What holds an actor up. Grounded is another name for Standing, not a state of its own:
    /// ActorStates reports a body on the ground as Grounded, while the hand rules, the hook aim and
    /// the assists ask for Standing, and both must mean the same player.
    /// </summary>
    public enum Footing
    {
        Standing,
        Grounded = Standing,
        Airborne,
        Climbing,
        Unconscious,
    }
}
