using JetBrains.Annotations;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// One prompt line: its text and the input path of its key.
/// </summary>
[PublicAPI]
public readonly struct HudPromptLine
{
    public HudPromptLine(string text, string keyPath)
    {
        Text = text;
        KeyPath = keyPath;
    }

    /// <summary>
    /// A null Text makes HudPrompt.Show hide the prompt; a default line also has a null Text.
    /// </summary>
    public string Text { get; }

    public string KeyPath { get; }
}
