/*
 * Implements IDebugTools with empty methods, so callers can skip null checks.
 */
namespace Velvinex.Plugin.Debugging;

public sealed class NoDebugTools : IDebugTools
{
    public void TickInput(int actor, UnityEngine.Transform view) { }
    public void ShowOverlay(Character local, int actor) { }
    public void Hide() { }
    public void Dispose() { }
}
