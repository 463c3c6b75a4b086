namespace Velvinex.Plugin.Data;

/// <summary>
/// Texts shown to players: prompts, the rope's name, feed lines and the settings window's buttons.
/// </summary>
public static class PelrirexTexts
{
    public static string Grab => "Grab";
    public static string Release => "Release";
    public static string RopeName => "Rope";
    public static string Tie => "Tie";
    public static string Untie => "Untie";
    public static string Pull => "Reel in";
    public static string Unwind => "Let out";

    public static string TiesAllowed => "the host allows tying and untying";
    public static string TiesForbidden => "the host locked the ties: no tying or untying";
    public static string HooksAllowed => "the host allows wall hooks";
    public static string HooksForbidden => "the host turned wall hooks off";

    public static string SettingsTitle => "Settings";
    public static string SettingsNote => "Point at a setting's name to read what it does. Apply sets the values and saves the file. In a room, settings scoped to the host follow the host's values.";
    public static string Apply => "Apply";
    public static string Reset => "Reset";
    public static string Close => "Close";

    /// <summary>
    /// A format for string.Format: {0} is the player who untied, {1} the names of the partners.
    /// One partner gives "{0} untied from {1}"; three give "{0} untied from 3 players: {1}".
    /// </summary>
    public static string UntiedFrom(int count)
        => count == 1 ? "{0} untied from {1}" : "{0} untied from " + count + " players: {1}";
}
