namespace Velvinex.Core.Data
{
    /// <summary>
    /// Auto shares one bone budget between all ropes. Fixed gives every rope the same cap.
    /// </summary>
    public enum SegmentMode
    {
        Auto,
        Fixed,
    }
}
