using Velvinex.Core.Data;

namespace Velvinex.Core.Interaction
{
    /// <summary>
    /// Holding and reeling out need Standing or Airborne. Bracing and reeling in need Grounded,
    /// which is the same footing as Standing, so a player on the ground can hold the rope and
    /// brace or reel in with it.
    /// </summary>
    public sealed class RopeHandPolicy
    {
        public bool CanHold(Footing footing)
            => footing == Footing.Standing || footing == Footing.Airborne;

        public bool CanBrace(Footing footing)
            => footing == Footing.Grounded;

        public bool CanReelIn(Footing footing)
            => footing == Footing.Grounded;

        public bool CanReelOut(Footing footing)
            => CanHold(footing);
    }
}
