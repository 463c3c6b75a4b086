namespace Velvinex.Core.Data
{
    /// <summary>
    /// How many bones a drawn rope may have. FixedSegments applies in Fixed mode; SegmentBudget and
    /// AutoMaxSegments in Auto mode.
    /// </summary>
    public interface ISegmentSettings
    {
        SegmentMode SegmentMode { get; }
        int FixedSegments { get; }
        int SegmentBudget { get; }
        int AutoMaxSegments { get; }
        float SegmentLength { get; }
    }
}
