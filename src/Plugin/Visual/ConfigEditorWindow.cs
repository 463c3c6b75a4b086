/*
 * Shows a draggable IMGUI window that lists every entry of a BepInEx config file as an editable
 * row. Initialize must run first to set the file and centre the window. Open rebuilds the rows
 * sorted by section, and OnGUI draws them only while IsOpen. Each row keeps a string draft in the
 * entry's serialized form; Apply writes the changed drafts back and saves the file, and Revert
 * overwrites the drafts from the entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using JetBrains.Annotations;
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// A small settings window drawn with IMGUI, so it works in every scene.
///
/// Nothing is cached between opens: every open re-reads the rows from the config, and a value only reaches the file when Apply is pressed.
/// </summary>
[PublicAPI]
public sealed class ConfigEditorWindow : MonoBehaviour
{
    private const int WindowId = 0x5245504B; // "REPK"
    private const float WindowWidth = 680f;
    private const float WindowHeight = 640f;
    private const float NameWidth = 200f;
    private const float ScopeWidth = 150f;
    private const float HintHeight = 54f;
    private const string TitleSeparator = " — ";
    private const string TrueText = "true";

    private readonly List<ConfigRow> _rows = [];
    private ConfigFile _file;
    private Rect _window;
    private Vector2 _scroll;

    public bool IsOpen { get; private set; }

    private void OnGUI()
    {
        if (!IsOpen)
        {
            return;
        }

        // GUI.Window returns the rect after any drag, so storing it keeps the window where the
        // user moved it.
        _window = GUI.Window(WindowId, _window, DrawWindow, "Rope Carabiner" + TitleSeparator + PelrirexTexts.SettingsTitle);
    }

    public void Initialize(ConfigFile file)
    {
        _file = file;
        // Centred on screen: on a 1920 by 1080 screen the window starts at x (1920 - 680) / 2 =
        // 620 and y (1080 - 640) / 2 = 220.
        _window = new Rect((Screen.width - WindowWidth) / 2f, (Screen.height - WindowHeight) / 2f, WindowWidth, WindowHeight);
    }

    public void Toggle()
    {
        if (IsOpen)
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    public void Close()
    {
        IsOpen = false;
    }

    private void Open()
    {
        _rows.Clear();
        // grouped by section
        foreach (var entry in _file.Keys.OrderBy(definition => definition.Section).Select(definition => _file[definition]))
        {
            _rows.Add(new ConfigRow(entry));
        }

        IsOpen = true;
    }

    private void DrawWindow(int id)
    {
        _scroll = GUILayout.BeginScrollView(_scroll);

        string section = null;
        foreach (var row in _rows)
        {
            // A header is printed each time the section differs from the previous row's, so each
            // section gets exactly one header only because Open sorted the rows by section.
            if (row.Entry.Definition.Section != section)
            {
                section = row.Entry.Definition.Section;
                GUILayout.Label($"[{section}]");
            }

            DrawRow(row);
        }

        GUILayout.EndScrollView();

        // The name label carries the entry's description as its tooltip, so hovering a name shows
        // that description here; otherwise the general note is shown.
        GUILayout.Label(string.IsNullOrEmpty(GUI.tooltip) ? PelrirexTexts.SettingsNote : GUI.tooltip, GUILayout.Height(HintHeight));

        GUILayout.BeginHorizontal();
        if (GUILayout.Button(PelrirexTexts.Apply)) Apply();
        if (GUILayout.Button(PelrirexTexts.Reset)) Revert();
        if (GUILayout.Button(PelrirexTexts.Close)) Close();
        GUILayout.EndHorizontal();

        // the whole window is draggable
        GUI.DragWindow();
    }

    private void DrawRow(ConfigRow row)
    {
        var entry = row.Entry;

        GUILayout.BeginHorizontal();
        GUILayout.Label(new GUIContent(entry.Definition.Key, entry.Description.Description), GUILayout.Width(NameWidth));
        GUILayout.Label(SettingScopes.Of(entry.Definition.Key), GUILayout.Width(ScopeWidth));

        if (entry.SettingType == typeof(bool))
        {
            // A bool draft is the lowercase text true or false. Any other draft shows as unchecked
            // and becomes false on the next draw.
            row.Draft = GUILayout.Toggle(row.Draft == TrueText, string.Empty)
                ? TrueText
                : false.ToString().ToLowerInvariant();
        }
        else if (entry.SettingType.IsEnum)
        {
            if (GUILayout.Button(row.Draft))
            {
                row.Draft = NextEnum(entry.SettingType, row.Draft);
            }
        }
        else
        {
            // Any other type is edited as raw text, and the entry parses it only in Apply.
            row.Draft = GUILayout.TextField(row.Draft);
        }

        GUILayout.EndHorizontal();
    }

    private void Apply()
    {
        foreach (var row in _rows)
        {
            // Only drafts that differ from the entry's current serialized value are written back.
            if (row.Draft != row.Entry.GetSerializedValue())
            {
                row.Entry.SetSerializedValue(row.Draft);
            }
        }

        _file.Save();

        // re-read so the rows show the values the entries accepted
        Revert();
    }

    private void Revert()
    {
        foreach (var row in _rows)
        {
            row.Draft = row.Entry.GetSerializedValue();
        }
    }

    private string NextEnum(Type type, string current)
    {
        var names = Enum.GetNames(type);
        // A name that is not found gives index -1, so the cycle restarts at the first name. With
        // names A, B, C and current C, the next index is (2 + 1) % 3 = 0, which is A.
        var index = Array.IndexOf(names, current);

        return names[(index + 1) % names.Length];
    }

    /// <summary>
    /// One editable row: the entry plus the draft string being edited.
    /// </summary>
    private sealed class ConfigRow
    {
        public ConfigRow(ConfigEntryBase entry)
        {
            Entry = entry;
            Draft = entry.GetSerializedValue();
        }

        public ConfigEntryBase Entry { get; }

        public string Draft { get; set; }
    }
}
