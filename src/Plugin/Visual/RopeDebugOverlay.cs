/*
 * A MonoBehaviour that keeps a copy of the lines given to Show and draws them in a box every OnGUI
 * until Hide is called.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// shows the report with IMGUI, drawn straight on the screen
public sealed class RopeDebugOverlay : MonoBehaviour
{
    private const float Margin = 12f;
    private const float LineHeight = 20f;
    private const float PanelWidth = 900f;

    private readonly List<string> _lines = new();
    private bool _visible;

    private void OnGUI ()
    {
        if (!_visible || _lines.Count == 0) return;

        // the box is one line taller than the text, which leaves a line of padding below.
        GUI.Box(new Rect(Margin, Margin, PanelWidth, LineHeight * (_lines.Count + 1)), GUIContent.none);

        for (var i = 0; i < _lines.Count; i++)
            GUI.Label(new Rect(Margin * 2f, Margin + LineHeight * i, PanelWidth - Margin * 2f, LineHeight), _lines[i]);
    }

    public void Show (IReadOnlyList<string> lines)
    {
        _visible = true;
        _lines.Clear();
        // lines are copied, so the caller may reuse or clear its own list afterwards.
        _lines.AddRange(lines);
    }

    public void Hide () => _visible = false;
}
