namespace Velvinex.Plugin.Data;

/// <summary>
/// What this build was compiled with. The Debug configuration defines VELVINEX_DEBUG_TOOLS; the
/// Release configuration does not.
/// </summary>
public static class BuildFlavor
{
    /// <summary>
    /// A property rather than a constant, so the branches that test it do not read as unreachable
    /// code in either build.
    /// </summary>
#if VELVINEX_DEBUG_TOOLS
    public static bool HasDebugTools => true;
#else
    public static bool HasDebugTools => false;
#endif
}
