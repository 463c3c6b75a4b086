namespace Velvinex.Plugin.Debugging;

/// <summary>
/// The debug build's extras: test dummies and the on-screen rope report.
/// </summary>
public interface IDebugTools
{
    void TickInput(int actor, UnityEngine.Transform view);

    void ShowOverlay(Character local, int actor);

    void Hide();

    void Dispose();
}
