/*
 * Drives the plug-in's config editor through a hosted game loop, checking that the editor key
 * opens and closes a window that shows every config entry. A typed value stays a draft until
 * Apply, which writes it to the config entry, saves it to the config file and publishes it as a
 * room property. Reset and Close throw the draft away. While the window is open, the game's link
 * and anchor keys do nothing. EditorSteps holds the steps the tests share, and each test starts
 * from a fresh PluginHost that is disposed at its end.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Velvinex.Tests;

/// <summary>Steps through the config editor of the loaded plug-in.</summary>
internal static class EditorSteps
{
    public const string EditorKey = "<Keyboard>/f7";

    public static ConfigEntryBase Entry(PluginHost host, string section, string key) =>
        host.Plugin.Config[new ConfigDefinition(section, key)];

    /// <summary>The text drawn right after a row's name and scope labels: its value.</summary>
    public static string Shown(string key)
    {
        var drawn = GuiHost.Drawn.ToList();
        // Each row draws its name, then its scope label, then its value, so the value is two
        // entries past the name. A key that is never drawn gives IndexOf -1, and this then returns
        // the second drawn text.
        return drawn[drawn.IndexOf(key) + 2];
    }

    /// <summary>
    /// Types a value into the row of the key, then clicks a button of the window and runs one more
    /// frame, as the click's frame drew the rows before the button.
    /// </summary>
    public static void EnterAndClick(PluginHost host, string key, string value, string button)
    {
        GuiHost.Enter(key, value);
        host.Run(PluginHost.Frame);
        GuiHost.Click(button);
        // Two frames: the first handles the click, and the second redraws the rows with the
        // outcome.
        host.Run(2 * PluginHost.Frame);
    }
}

public class EditorTests
{
    [Fact]
    public void EditorKeyOpensTheSettingsAndApplySetsSavesAndPublishesThemThenTheKeyCloses()
    {
        using var host = new PluginHost();
        host.Press(EditorSteps.EditorKey);
        Assert.Contains("[Rope]", GuiHost.Drawn);
        // The entry right after the row's name is its scope label.
        Assert.Equal("host, for everyone", GuiHost.Drawn[GuiHost.Drawn.ToList().IndexOf("MaxLength") + 1]);
        Assert.Equal("14", EditorSteps.Shown("MaxLength"));
        // An open editor must both show the cursor and block game input; the Close test checks
        // that the block is lifted again.
        Assert.True(host.World.Gui.windowShowingCursor && host.World.Gui.windowBlockingInput);

        GuiHost.Enter("MaxLength", "20");
        host.Run(PluginHost.Frame);
        // After a frame the typed 20 is only a draft, and the entry still holds its default 14
        // until Apply.
        Assert.Equal(14f, EditorSteps.Entry(host, "Rope", "MaxLength").BoxedValue);
        GuiHost.Click("Apply");
        host.Run(0.1f);

        Assert.Equal(20f, EditorSteps.Entry(host, "Rope", "MaxLength").BoxedValue);
        // Apply also publishes the value as a room property, so the other clients see it.
        Assert.Equal("20", PhotonNetwork.CurrentRoom.CustomProperties["rkb.cfg.maxLength"]);
        Assert.Contains("MaxLength = 20", File.ReadAllText(host.ConfigPath));
        host.Press(EditorSteps.EditorKey);
        Assert.Empty(GuiHost.Drawn);
        Assert.False(host.World.Gui.windowBlockingInput);
    }

    [Theory]
    [InlineData("Visual", "StableCamera", "true", "[x]")]
    [InlineData("Performance", "SegmentMode", "Fixed", "Fixed")]
    [InlineData("Input", "LinkAimAngle", "20", "20")]
    public void ApplySetsEachKindOfRow(string section, string key, string entered, string shown)
    {
        using var host = new PluginHost();
        host.Press(EditorSteps.EditorKey);
        EditorSteps.EnterAndClick(host, key, entered, "Apply");
        // Each case covers a different kind of row: a bool, which is drawn as "[x]" when true, an
        // enum, and a number. The stored entry must serialize exactly as typed.
        Assert.Equal(entered, EditorSteps.Entry(host, section, key).GetSerializedValue());
        Assert.Equal(shown, EditorSteps.Shown(key));
    }

    [Fact]
    public void AValueThatDoesNotParseLeavesTheEntryAndTheRowShowsItAgain()
    {
        using var host = new PluginHost();
        host.Press(EditorSteps.EditorKey);
        EditorSteps.EnterAndClick(host, "ReelSpeed", "fast", "Apply");
        // "fast" does not parse as a float, so ReelSpeed keeps 10, and the row goes back to
        // showing the stored value instead of the bad text.
        Assert.Equal(10f, EditorSteps.Entry(host, "Rope", "ReelSpeed").BoxedValue);
        Assert.Equal("10", EditorSteps.Shown("ReelSpeed"));
    }

    [Theory]
    [InlineData("Reset")]
    [InlineData("Close")]
    public void ResetAndCloseDropTheDraft(string button)
    {
        using var host = new PluginHost();
        host.Press(EditorSteps.EditorKey);
        EditorSteps.EnterAndClick(host, "MaxLength", "30", button);
        // Close hides the window, so it is opened again before its rows are read.
        if (button == "Close")
        {
            Assert.Empty(GuiHost.Drawn);
            host.Press(EditorSteps.EditorKey);
        }

        Assert.Equal("14", EditorSteps.Shown("MaxLength"));
        // Pressing Apply after the draft is dropped must still store 14, which proves that no
        // stale 30 remained.
        GuiHost.Click("Apply");
        host.Run(PluginHost.Frame);
        Assert.Equal(14f, EditorSteps.Entry(host, "Rope", "MaxLength").BoxedValue);
    }

    [Theory]
    [InlineData("<Keyboard>/g", 0f, 0f)] // on the teammate ahead
    [InlineData("<Keyboard>/t", 1f, 0f)] // on the wall to the right
    [InlineData("<Keyboard>/f9", 0f, -1f)] // on the floor ahead
    public void WhileOpenTheGameKeysDoNothing(string key, float right, float down)
    {
        using var host = new PluginHost();
        // The look direction is (right, down, 1 - right) normalized: (0,0,1) faces the teammate,
        // (1,0,0) faces the wall, and (0,-1,1) faces the floor ahead.
        host.World.Local.data.lookDirection = new Vector3(right, down, 1f - right).normalized;
        host.Press(EditorSteps.EditorKey);
        // 1.5 s is longer than the 0.8 s tie hold, so the key would have tied or anchored if the
        // editor had let it through.
        host.Hold(key, 1.5f);
        Assert.DoesNotContain(PhotonNetwork.CurrentRoom.CustomProperties.Keys,
            k => k.ToString().StartsWith("rkb.link.") || k.ToString().StartsWith("rkb.anchor."));
        Assert.DoesNotContain(Object.FindObjectsOfType<Rigidbody>(), body => body.name == "Velvinex Test Dummy");
    }
}
