/*
 * A link state published under a link key, carrying the writing actor and its sequence number so a
 * receiver can recognise the echo of its own write.
 */
namespace Velvinex.Core.Data
{
    public readonly struct LinkUpdate
    {
        public LinkUpdate(string key, LinkState state, int writerActor, int sequence)
        {
            Key = key;
            State = state;
            WriterActor = writerActor;
            Sequence = sequence;
        }

        public string Key { get; }
        public LinkState State { get; }
        public int WriterActor { get; }
        public int Sequence { get; }
    }
}
