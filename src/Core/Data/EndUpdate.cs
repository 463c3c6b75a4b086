/*
 * Pairs an end key built by LinkKeys.BuildEnd with the end state published or received under it.
 */
namespace Velvinex.Core.Data
{
    public readonly struct EndUpdate
    {
        public EndUpdate(string key, EndState state)
        {
            Key = key;
            State = state;
        }

        public string Key { get; }
        public EndState State { get; }
    }
}
