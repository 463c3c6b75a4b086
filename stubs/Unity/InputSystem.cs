// Stand-in for Unity's Input System (UnityEngine.InputSystem): actions bound to keyboard control paths
// such as <Keyboard>/g. The host presses and releases keys by path through Keyboard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    /// <summary>The stand-in keyboard: the host presses and releases keys by control path between frames.</summary>
    public static class Keyboard
    {
        private static readonly HashSet<string> Held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Down = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _previous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Unity's Keyboard is a device object reached through Keyboard.current and has no Press or
        /// Release; in this stub the host sets key state directly by control path.
        /// </summary>
        public static void Press(string path)
        {
            Held.Add(path);
            Down.Add(path);
        }

        public static void Release(string path) => Held.Remove(path);

        internal static bool IsPressed(string path) => _current.Contains(path);

        internal static bool WasPressed(string path) => _current.Contains(path) && !_previous.Contains(path);

        internal static bool WasReleased(string path) => !_current.Contains(path) && _previous.Contains(path);

        /// <summary>Takes the keys pressed since the last frame; a tap between two frames still counts once.</summary>
        internal static void NextFrame()
        {
            _previous = _current;
            _current = new HashSet<string>(Held.Concat(Down), StringComparer.OrdinalIgnoreCase);
            Down.Clear();
        }

        internal static void Reset()
        {
            Held.Clear();
            Down.Clear();
            _current.Clear();
            _previous.Clear();
        }
    }

    public struct InputBinding
    {
        public string path { get; set; }

        /// <summary>
        /// Always the stored path, since this stub has no binding override; Unity's effectivePath
        /// returns the override path when one is set.
        /// </summary>
        public string effectivePath => path;
    }

    public sealed class InputAction : IDisposable
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private bool _enabled;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding { path = binding });
        }

        public string name { get; }

        public IReadOnlyList<InputBinding> bindings => _bindings;

        public void Enable() => _enabled = true;

        public void Disable() => _enabled = false;

        public void Dispose()
        {
            _enabled = false;
            _bindings.Clear();
        }

        public bool IsPressed() => _enabled && _bindings.Any(b => Keyboard.IsPressed(b.effectivePath));

        public bool WasPressedThisFrame() => _enabled && _bindings.Any(b => Keyboard.WasPressed(b.effectivePath));

        public bool WasReleasedThisFrame() => _enabled && _bindings.Any(b => Keyboard.WasReleased(b.effectivePath));
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 2
        }

        /// <summary>"&lt;Keyboard&gt;/leftShift" reads "Left Shift [Keyboard]", or "Left Shift" without the device.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            // Words come from splitting the control name at capitals, while Unity takes display
            // names from the control layouts.
            int slash = path.IndexOf('/');
            string device = slash > 0 ? path.Substring(0, slash).Trim('<', '>') : string.Empty;
            string control = slash >= 0 ? path.Substring(slash + 1) : path;
            var words = new System.Text.StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                char c = control[i];
                if (i > 0 && char.IsUpper(c)) words.Append(' ');
                words.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }

            string readable = words.ToString();
            return (options & HumanReadableStringOptions.OmitDevice) != 0 || device.Length == 0 ? readable : readable + " [" + device + "]";
        }
    }
}
