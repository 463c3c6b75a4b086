// The start: a console host doing BepInEx's part (loading the plug-in) and the game's (the world,
// the room, the frames), driven by commands on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Velvinex.Plugin;

const float Frame = 1f / 60f;

// BepInEx creates the plug-in on its manager object before the game's scene exists.
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
// The plug-in is added before the world is built so that, as in the game, its patches are already
// in place when the world's objects wake and start.
manager.AddComponent<PelrirexPlugin>();
GameWorld world = GameWorld.BuildExample();
Console.WriteLine("Commands: down <path>, up <path>, look <x> <y> <z>, wait <seconds>, gui, click <button>, enter <setting> <value>, quit");
// The screen as last printed; Report compares each frame's new screen against it and then replaces
// it.
List<string> shown = Screen();
Print(shown);
// Counts of feed messages and played sounds already printed, so each Report prints only the ones
// added since.
int feed = 0, sounds = 0;

string line;
while ((line = Console.ReadLine()) != null)
{
    // At most two words, the command and everything after it, so "look 0 0 1" keeps "0 0 1" whole
    // for TryVector and "enter" keeps its setting and value together.
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    if (words[0] == "quit") break;
    switch (words[0])
    {
        case "down" when words.Length == 2:
            Keyboard.Press(words[1]);
            break;
        case "up" when words.Length == 2:
            Keyboard.Release(words[1]);
            break;
        // A direction that TryVector rejects (not three finite numbers, or all zero) matches no
        // case and reaches the default, which echoes the line after a question mark.
        case "look" when words.Length == 2 && TryVector(words[1], out Vector3 direction):
            world.Local.data.lookDirection = direction.normalized;
            break;
        case "wait" when words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
            // Runs whole frames until the requested time is covered, so "wait 0.5" runs 30 steps;
            // the 1e-5 margin stops float rounding in the summed t, which can land just under 0.5,
            // from adding a 31st step.
            for (float t = 0f; t < seconds - 1e-5f; t += Frame)
            {
                PlayerLoop.Step(Frame);
                Report();
            }

            break;
        case "gui":
            foreach (string text in GuiHost.Drawn) Console.WriteLine("  gui: " + text);
            break;
        case "click" when words.Length == 2:
            GuiHost.Click(words[1]);
            break;
        // The rest must split once more into a setting name and a value, so "enter Stiffness 120"
        // gives entry = ["Stiffness", "120"], and the value may itself hold spaces.
        case "enter" when words.Length == 2 && words[1].Split(' ', 2) is { Length: 2 } entry:
            GuiHost.Enter(entry[0], entry[1]);
            break;
        default:
            Console.WriteLine("? " + line);
            break;
    }
}

// Destroying the manager object takes the plug-in's component with it once the loop ends, on quit
// or at the end of input.
UnityEngine.Object.Destroy(manager);
Console.WriteLine("plug-in destroyed");

// Prints what changed on the player's screen since the last frame: new feed lines and sounds, and
// the lines of prompts, reticle, gauge, ropes, hooks and room properties that went (-) or came (+).
void Report()
{
    string at = "[" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s] ";
    List<string> log = world.ConnectionLog.messages;
    for (; feed < log.Count; feed++) Console.WriteLine(at + "feed: " + log[feed]);
    List<SFX_Player.PlayedSound> played = world.Sfx.played;
    for (; sounds < played.Count; sounds++) Console.WriteLine(at + "sound: " + played[sounds].Clip.name + " at " + played[sounds].Position);
    List<string> now = Screen();
    // Except works as a set difference, so identical lines count once: a line shown twice and then
    // once is not reported as gone.
    foreach (string gone in shown.Except(now)) Console.WriteLine(at + "- " + gone);
    foreach (string added in now.Except(shown)) Console.WriteLine(at + "+ " + added);
    shown = now;
}

List<string> Screen()
{
    var lines = new List<string>();
    GUIManager gui = world.Gui;
    // Only reticles that are active in the hierarchy count, so a reticle that is switched off, or
    // that sits under an inactive parent, drops out of the screen.
    foreach (GameObject reticle in gui.reticleList.Where(r => r.activeInHierarchy)) lines.Add("reticle: " + reticle.name);
    foreach (TMP_Text text in gui.GetComponentsInChildren<TMP_Text>().Where(t => !string.IsNullOrEmpty(t.text)))
        lines.Add("text: " + text.text);
    if (world.UseItemProgress.fill.gameObject.activeInHierarchy) lines.Add("progress: " + world.UseItemProgress.fill.fillAmount.ToString("0.0", CultureInfo.InvariantCulture));
    if (gui.ui_rope.gameObject.activeInHierarchy) lines.Add("rope gauge: " + gui.ui_rope.shownSegments + " segments");
    lines.Add("ropes: " + UnityEngine.Object.FindObjectsOfType<Velvinex.Unity.RopeTubeView>().Length
        + ", hooks: " + UnityEngine.Object.FindObjectsOfType<RopeAnchor>().Length);
    // Room properties are ordered by their key's text so that the list compares the same from
    // frame to frame, whatever order the property table keeps.
    if (PhotonNetwork.CurrentRoom != null)
        foreach (KeyValuePair<object, object> property in PhotonNetwork.CurrentRoom.CustomProperties.OrderBy(p => p.Key.ToString()))
            lines.Add("room " + property.Key + " = " + Show(property.Value));
    return lines;
}

static bool TryVector(string text, out Vector3 vector)
{
    // A word that does not parse becomes NaN instead of being dropped, so it still counts toward
    // the three and is then rejected by the finiteness test.
    float[] xyz = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
    vector = xyz.Length == 3 ? new Vector3(xyz[0], xyz[1], xyz[2]) : Vector3.zero;
    // A zero vector is refused too, since the caller normalizes the result; "0 0 1" gives (0, 0,
    // 1) and true, while "1 2" gives zero and false.
    return xyz.Length == 3 && xyz.All(float.IsFinite) && vector != Vector3.zero;
}

// Arrays are shown as their elements joined by commas, so an int[] {1, 2} reads "1,2"; any other
// value goes through invariant-culture conversion.
static string Show(object value) => value is Array array ? string.Join(",", array.Cast<object>()) : Convert.ToString(value, CultureInfo.InvariantCulture);

static void Print(List<string> lines)
{
    foreach (string l in lines) Console.WriteLine("  " + l);
}
