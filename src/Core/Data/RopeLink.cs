/*
 * A tied rope between two actors, normalised so FirstActor is the smaller id, with one RopeEnd per
 * actor. Its Key equals LinkKeys.Build for either order of the pair. Retie installs a new tie id
 * and clears both ends.
 */
namespace Velvinex.Core.Data
{
    public sealed class RopeLink
    {
        public RopeLink(int firstActor, int secondActor, long tieId)
        {
            FirstActor = firstActor < secondActor ? firstActor : secondActor;
            SecondActor = firstActor < secondActor ? secondActor : firstActor;
            First = new RopeEnd(FirstActor);
            Second = new RopeEnd(SecondActor);
            TieId = tieId;
            Key = LinkKeys.Build(FirstActor, SecondActor);
        }

        public int FirstActor { get; }
        public int SecondActor { get; }
        public RopeEnd First { get; }
        public RopeEnd Second { get; }
        public long TieId { get; private set; }
        public string Key { get; }
        public bool IsHeld => First.IsHeld || Second.IsHeld;
        /// <summary>
        /// Only held ends count toward the total.
        /// </summary>
        public float TotalReel => First.HeldReel + Second.HeldReel;

        public bool Contains(int actor)
            => actor == FirstActor || actor == SecondActor;

        /// <summary>
        /// Partner and EndOf do not check membership: any actor other than FirstActor yields
        /// FirstActor or Second, so call Contains first when unsure.
        /// </summary>
        public int Partner(int actor)
            => actor == FirstActor ? SecondActor : FirstActor;

        public RopeEnd EndOf(int actor)
            => actor == FirstActor ? First : Second;

        public bool IsHeldBy(int actor)
            => Contains(actor) && EndOf(actor).IsHeld;

        public string EndKey(int actor)
            => LinkKeys.BuildEnd(FirstActor, SecondActor, actor);

        public void Retie(long tieId)
        {
            TieId = tieId;
            First.Reset();
            Second.Reset();
        }
    }
}
