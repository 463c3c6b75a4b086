// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout, GUIContent, GUILayoutOption):
// nothing is drawn; every text goes to GuiHost, which also answers clicks and field entries.
namespace UnityEngine
{
    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent(string.Empty);

        public GUIContent(string text)
            : this(text, string.Empty)
        {
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public string text { get; set; }

        public string tooltip { get; set; }
    }

    /// <summary>A size hint for a layout control; held only, as nothing is laid out.</summary>
    public sealed class GUILayoutOption
    {
        internal enum Kind
        {
            Width,
            Height
        }

        internal GUILayoutOption(Kind kind, float value)
        {
            Type = kind;
            Value = value;
        }

        internal Kind Type { get; }

        internal float Value { get; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>No pointer hovers anything here, so this is empty each frame unless the code sets it.</summary>
        public static string tooltip
        {
            get => GuiHost.Tooltip;
            set => GuiHost.Tooltip = value ?? string.Empty;
        }

        /// <summary>Draws the title, then the window's contents at once; the window keeps its rect.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GuiHost.Draw(text);
            func(id);
            return clientRect;
        }

        /// <summary>Without a pointer no drag ever starts, so the window stays where it is.</summary>
        public static void DragWindow()
        {
        }

        public static void Box(Rect position, GUIContent content) => GuiHost.Draw(content.text);

        public static void Label(Rect position, string text) => GuiHost.Label(text);
    }

    public static class GUILayout
    {
        /// <summary>Nothing scrolls without a pointer, so the position comes back as given.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GuiHost.BeginGroup();
            return scrollPosition;
        }

        public static void EndScrollView() => GuiHost.EndGroup(nameof(EndScrollView));

        public static void BeginHorizontal(params GUILayoutOption[] options) => GuiHost.BeginGroup();

        public static void EndHorizontal() => GuiHost.EndGroup(nameof(EndHorizontal));

        public static void Label(string text, params GUILayoutOption[] options) => GuiHost.Label(text);

        public static void Label(GUIContent content, params GUILayoutOption[] options) => GuiHost.Label(content.text);

        public static bool Button(string text, params GUILayoutOption[] options) => GuiHost.Button(text);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GuiHost.Toggle(value, text);

        public static string TextField(string text, params GUILayoutOption[] options) => GuiHost.TextField(text);

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
    }
}
