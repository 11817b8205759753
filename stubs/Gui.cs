/*
 * Stand-in for Unity's immediate-mode GUI (IMGUI), which can't be had outside the game. It draws
 * no pixels: during Repaint each control adds one text line (a window's title, a label, a
 * [button caption], a text field's text, a slider's value, a box's fill colour as hex), and the
 * controls of a horizontal group share a line, so the window as last drawn can be printed. In the
 * frame's input event the queued user action reaches its control: a click makes the first button
 * whose caption contains the text return true, typed text goes to the text field named just before
 * it, which takes the focus, and a drag moves the slider drawn right after the matching label.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseDrag = 3,
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
        Used = 12,
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        KeypadMultiply = 268,
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    /// <summary>The GUI event being handled by the current OnGUI call.</summary>
    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        /// <summary>Marks the event handled, so that no other control acts on it.</summary>
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.background = other.normal.background;
            normal.textColor = other.normal.textColor;
            hover.background = other.hover.background;
            hover.textColor = other.hover.textColor;
        }

        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent();

        public string text { get; set; } = "";
    }

    /// <summary>A width or height hint; layout is not computed here.</summary>
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static int s_horizontal;
        private static bool s_lineOpen;
        private static string s_nextName;
        private static string s_focused = "";
        private static string s_lastLabel;
        private static bool s_inputTaken;

        /// <summary>The lines of the last complete Repaint.</summary>
        internal static List<string> Drawn { get; private set; } = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Line(text.Trim());
            func(id);
            return clientRect;
        }

        public static void DragWindow(Rect position) { }

        public static void SetNextControlName(string name) => s_nextName = name;

        public static string GetNameOfFocusedControl() => s_focused;

        /// <summary>Starts one OnGUI pass; a Repaint starts the window's lines anew, so a
        /// closed window leaves none.</summary>
        internal static void BeginPass(bool repaint)
        {
            if (repaint) Drawn = new List<string>();
            s_horizontal = 0;
            s_lineOpen = false;
            s_nextName = null;
            s_lastLabel = null;
            s_inputTaken = false;
        }

        internal static void Restart()
        {
            BeginPass(true);
            s_focused = "";
        }

        /// <summary>Adds a control's text during Repaint, to the open line inside a horizontal
        /// group.</summary>
        internal static void Line(string text)
        {
            if (Event.current.type != EventType.Repaint) return;
            if (s_lineOpen) Drawn[Drawn.Count - 1] += "  " + text;
            else Drawn.Add(text);
            s_lineOpen = s_horizontal > 0;
        }

        internal static void Group(int change)
        {
            s_horizontal += change;
            s_lineOpen = false;
        }

        /// <summary>The queued input, once, in the frame's input event.</summary>
        private static Engine.UserInput Input()
        {
            var type = Event.current.type;
            return s_inputTaken || type == EventType.Layout || type == EventType.Repaint ? null : Engine.Current;
        }

        internal static bool Clicked(string caption)
        {
            var input = Input();
            if (input?.Click == null || !caption.Contains(input.Click)) return false;
            s_inputTaken = true;
            return true;
        }

        internal static string Typed(string text, int maxLength)
        {
            string name = s_nextName;
            s_nextName = null;
            var input = Input();
            if (name == null || input?.Typed == null) return text;
            s_inputTaken = true;
            s_focused = name;
            return input.Typed.Length > maxLength ? input.Typed.Substring(0, maxLength) : input.Typed;
        }

        internal static void Labelled(string text) => s_lastLabel = text;

        internal static float Slid(float value)
        {
            var input = Input();
            if (input?.SlideLabel == null || input.SlideLabel != s_lastLabel) return value;
            s_inputTaken = true;
            return input.SlideValue;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.Group(1);
        public static void EndHorizontal() => GUI.Group(-1);
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, null, options);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Line(text);
            GUI.Labelled(text);
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, null, options);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Line("[" + text + "]");
            return GUI.Clicked(text);
        }

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            text = GUI.Typed(text, maxLength);
            GUI.Line(text);
            return text;
        }

        /// <summary>Drawn as its fill, GUI.color, in hex.</summary>
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Line("■ #" + ColorUtility.ToHtmlStringRGBA(GUI.color));

        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            value = Mathf.Clamp(GUI.Slid(value), leftValue, rightValue);
            GUI.Line(value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }
    }
}
