/*
 * Says whether a pair is tied and under which tie. ComposeTieId puts the writer actor in the high
 * 32 bits and the sequence, as unsigned, in the low 32 bits, so writer 2 with sequence 5 gives
 * 8589934597.
 */
namespace Velvinex.Core.Data
{
    public readonly struct LinkState
    {
        public const long NoTie = 0L;
        private const int WriterShift = 32;

        public LinkState(bool isTied, long tieId)
        {
            IsTied = isTied;
            TieId = tieId;
        }

        public bool IsTied { get; }
        public long TieId { get; }

        public static LinkState Untied => new LinkState(false, NoTie);

        public static long ComposeTieId(int writerActor, int sequence)
            => ((long)writerActor << WriterShift) | (uint)sequence;
    }
}
