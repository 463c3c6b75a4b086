using Velvinex.Core.Data;

namespace Velvinex.Core.Interaction
{
    /// <summary>
    /// Holding and reeling out need Standing or Airborne. Bracing and reeling in need Grounded,
    /// which does not allow holding.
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
