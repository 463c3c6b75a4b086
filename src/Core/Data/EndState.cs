/*
 * Immutable snapshot of one rope end, tagged with the tie id it belongs to, so ends from an older
 * tie can be told apart.
 */
namespace Velvinex.Core.Data
{
    public readonly struct EndState
    {
        public EndState(long tieId, bool isHeld, float reel)
        {
            TieId = tieId;
            IsHeld = isHeld;
            Reel = reel;
        }

        public long TieId { get; }
        public bool IsHeld { get; }
        public float Reel { get; }
    }
}
