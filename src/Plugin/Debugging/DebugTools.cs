/*
 * Forwards debug calls to the test dummy input, the rope report and its overlay. The overlay is
 * rebuilt and shown on each call while ShowDebugOverlay is on, and hidden otherwise.
 */
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Input;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Debugging;

public sealed class DebugTools : IDebugTools
{
    private readonly PelrirexConfig _config;
    private readonly RopeDebugReport _report;
    private readonly RopeDebugOverlay _overlay;
    private readonly KeyBinding _dummyKey;
    private readonly TestDummyInput _dummyInput;

    public DebugTools(PelrirexConfig config, RopeDebugReport report, RopeDebugOverlay overlay,
        KeyBinding dummyKey, TestDummyInput dummyInput)
    {
        _config = config;
        _report = report;
        _overlay = overlay;
        _dummyKey = dummyKey;
        _dummyInput = dummyInput;
    }

    public void TickInput(int actor, Transform view)
    {
        _dummyInput.Tick(actor, view);
    }

    public void ShowOverlay(Character local, int actor)
    {
        // The report is built only when the overlay is on, so its cost is paid only then.
        if (_config.ShowDebugOverlay.Value) _overlay.Show(_report.Build(local, actor));
        else _overlay.Hide();
    }

    public void Hide()
    {
        _overlay.Hide();
    }

    public void Dispose()
    {
        // Only the key binding is disposed here; the overlay and report are left as they are.
        _dummyKey.Dispose();
    }
}
