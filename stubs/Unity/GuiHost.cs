// Host side of the IMGUI stand-in (GUI, GUILayout): the texts drawn since the frame began, and clicks
// and field entries that the next frame's controls answer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GuiHost
    {
        private static readonly List<string> DrawnTexts = new List<string>();
        private static readonly List<string> LabelsSinceControl = new List<string>();
        private static readonly List<HostInput> Pending = new List<HostInput>();
        private static int _groupDepth;

        internal static string Tooltip = string.Empty;

        /// <summary>
        /// Every non-empty title, label, box, button and text-field text drawn since BeginFrame, in order;
        /// a toggle as its state, "[x]" or "[ ]", then its text.
        /// </summary>
        public static IReadOnlyList<string> Drawn => DrawnTexts.ToArray();

        /// <summary>
        /// Called by the player loop before OnGUI. A click or entry that a whole frame has passed
        /// without answering is dropped here.
        /// </summary>
        public static void BeginFrame()
        {
            DrawnTexts.Clear();
            LabelsSinceControl.Clear();
            _groupDepth = 0;
            Tooltip = string.Empty;
            Pending.RemoveAll(input => input.Live && !input.Answered);
            foreach (HostInput input in Pending)
            {
                input.Live = true;
                input.Answered = false;
            }
        }

        /// <summary>The next Button with this text returns true once; the next Toggle with it flips once.</summary>
        public static void Click(string buttonText) => Pending.Add(new HostInput(true, null, buttonText));

        /// <summary>
        /// Sets the control that follows a label with this text (any label drawn since the previous
        /// control): a TextField returns newText, a Toggle returns newText parsed as a bool, and a
        /// Button is clicked once a frame until it shows newText (or shows a text a second time).
        /// </summary>
        public static void Enter(string label, string newText) => Pending.Add(new HostInput(false, label, newText));

        public static void Reset()
        {
            DrawnTexts.Clear();
            LabelsSinceControl.Clear();
            Pending.Clear();
            _groupDepth = 0;
            Tooltip = string.Empty;
        }

        internal static void Draw(string text)
        {
            if (!string.IsNullOrEmpty(text)) DrawnTexts.Add(text);
        }

        internal static void Label(string text)
        {
            Draw(text);
            LabelsSinceControl.Add(text);
        }

        internal static bool Button(string text)
        {
            Draw(text);
            bool pressed = TakeClick(text);
            if (!pressed && FollowingEntry() is { } entry)
            {
                if (text == entry.Text || !entry.Shown.Add(text))
                {
                    // Reached the wanted text, or went round without meeting it.
                    Pending.Remove(entry);
                }
                else
                {
                    entry.Answered = true;
                    pressed = true;
                }
            }

            LabelsSinceControl.Clear();
            return pressed;
        }

        internal static bool Toggle(bool value, string text)
        {
            Draw((value ? "[x]" : "[ ]") + (string.IsNullOrEmpty(text) ? string.Empty : " " + text));
            if (TakeClick(text))
            {
                value = !value;
            }
            else if (FollowingEntry() is { } entry)
            {
                Pending.Remove(entry);
                if (bool.TryParse(entry.Text, out bool entered)) value = entered;
            }

            LabelsSinceControl.Clear();
            return value;
        }

        internal static string TextField(string text)
        {
            Draw(text);
            if (FollowingEntry() is { } entry)
            {
                Pending.Remove(entry);
                text = entry.Text;
            }

            LabelsSinceControl.Clear();
            return text;
        }

        internal static void BeginGroup() => _groupDepth++;

        internal static void EndGroup(string caller)
        {
            if (_groupDepth == 0)
            {
                Debug.LogError($"GUILayout.{caller}: no group was begun");
                return;
            }

            _groupDepth--;
        }

        private static bool TakeClick(string text)
        {
            int index = Pending.FindIndex(input => input.IsClick && input.Text == text);
            if (index < 0) return false;
            Pending.RemoveAt(index);
            return true;
        }

        private static HostInput FollowingEntry() =>
            Pending.Find(input => !input.IsClick && LabelsSinceControl.Contains(input.Label));

        private sealed class HostInput
        {
            public HostInput(bool click, string label, string text)
            {
                IsClick = click;
                Label = label ?? string.Empty;
                Text = text ?? string.Empty;
            }

            public bool IsClick { get; }

            /// <summary>The label an entry follows; empty for a click.</summary>
            public string Label { get; }

            public string Text { get; }

            /// <summary>Button texts already met while cycling towards Text.</summary>
            public HashSet<string> Shown { get; } = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>A frame has begun since the input was given.</summary>
            public bool Live { get; set; }

            /// <summary>Answered in the current frame but not finished, so it stays for the next.</summary>
            public bool Answered { get; set; }
        }
    }
}
