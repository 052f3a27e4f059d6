// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUILayoutUtility).
// Nothing is drawn: each OnGUI pass records the controls it makes so the host can print a window,
// and takes the host's queued input (a click on a button or grid cell by its text, a value for a
// slider or toggle by caption, text for a focused text field). A disabled control refuses input.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public enum FontStyle { Bold = 1 }

    public enum TextAnchor { MiddleRight = 5 }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
            normal = new GUIStyleState();
        }

        public GUIStyle(GUIStyle other) : this()
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            richText = other.richText;
            normal.textColor = other.normal.textColor;
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { fontSize = 12 };
        public GUIStyle textField = new GUIStyle { fontSize = 12 };
    }

    public sealed class GUILayoutOption
    {
        internal string Kind;
        internal float Value;
    }

    /// <summary>One control drawn in an OnGUI pass.</summary>
    public sealed class GUIControl
    {
        public string Window;
        public string Kind;
        public string Text;
        public string Caption;
        public string Value;
        public string Name;
        public bool Enabled;
    }

    /// <summary>What the host reads and queues: the controls of the last pass and the input for the next.</summary>
    public static class GUIRecorder
    {
        private static List<GUIControl> current = new List<GUIControl>();
        private static string pendingKind;
        private static string pendingTarget;
        private static string pendingValue;
        internal static string Row;
        internal static string Window;
        internal static string NextName;
        internal static string Focused = string.Empty;
        internal static string FocusedText;

        public static IList<GUIControl> Controls { get; private set; } = new List<GUIControl>();

        /// <summary>"done", "disabled" or "not found": what became of the last queued input.</summary>
        public static string LastOutcome { get; private set; }

        public static void Click(string text) { Queue("click", text, null); }
        public static void Set(string caption, string value) { Queue("set", caption, value); }

        /// <summary>Focuses the text field with that caption in the last pass and types the text into it.</summary>
        public static void Type(string caption, string text)
        {
            Queue("type", caption, text);
            GUIControl field = Find(Controls, "TextField", caption);
            if (field != null && field.Name != null)
            {
                Focused = field.Name;
                FocusedText = text;
            }
        }

        private static void Queue(string kind, string target, string value)
        {
            Focused = kind == "type" ? Focused : string.Empty;
            pendingKind = kind;
            pendingTarget = target;
            pendingValue = value;
            LastOutcome = "not found";
        }

        private static GUIControl Find(IList<GUIControl> controls, string kind, string caption)
        {
            foreach (bool exact in new[] { true, false })
            {
                foreach (GUIControl c in controls)
                {
                    if (kind != null && c.Kind != kind) continue;
                    string key = c.Caption ?? c.Text ?? string.Empty;
                    if (exact ? key == caption : key.StartsWith(caption, StringComparison.Ordinal)) return c;
                }
            }
            return null;
        }

        internal static void BeginPass()
        {
            current = new List<GUIControl>();
            Row = null;
            Window = null;
        }

        /// <summary>Input that found no control in this pass is dropped.</summary>
        internal static void EndPass()
        {
            Controls = current;
            pendingKind = null;
        }

        internal static GUIControl Record(string kind, string text, string value)
        {
            var control = new GUIControl
            {
                Window = Window,
                Kind = kind,
                Text = text,
                Value = value,
                Caption = kind == "Toggle" || kind == "Button" || kind == "Cell" || kind == "Label" ? text : Row,
                Name = NextName,
                Enabled = GUI.enabled
            };
            NextName = null;
            current.Add(control);
            if (kind == "Label") Row = text;
            return control;
        }

        /// <summary>True when the queued input is for this control; a disabled control refuses it.</summary>
        internal static bool Takes(GUIControl control, string inputKind)
        {
            if (pendingKind != inputKind) return false;
            string key = inputKind == "click" ? control.Text : control.Caption ?? control.Text;
            if (key == null || !key.StartsWith(pendingTarget, StringComparison.Ordinal)) return false;
            pendingKind = null;
            if (!control.Enabled)
            {
                LastOutcome = "disabled";
                return false;
            }
            LastOutcome = "done";
            return true;
        }

        internal static string PendingValue { get { return pendingValue; } }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin defaultSkin;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        public static GUISkin skin
        {
            get { return defaultSkin ?? (defaultSkin = new GUISkin()); }
            set { defaultSkin = value; }
        }

        public static Rect Window(int id, Rect rect, WindowFunction function, string title)
        {
            string previous = GUIRecorder.Window;
            GUIRecorder.Window = title;
            GUIRecorder.Record("Window", title, null);
            function(id);
            GUIRecorder.Window = previous;
            return rect;
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where dragging inside the given area moves the window.
        /// </summary>
        public static void DragWindow(Rect rect) { }

        public static void DrawTexture(Rect rect, Texture texture)
        {
            DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
        }

        public static void DrawTexture(Rect rect, Texture texture, ScaleMode mode, bool alphaBlend)
        {
            Color c = color;
            GUIRecorder.Record("Image", texture != null ? texture.name : string.Empty,
                "RGBA(" + c.r.ToString("0.###", CultureInfo.InvariantCulture) + ", " + c.g.ToString("0.###", CultureInfo.InvariantCulture) + ", " +
                c.b.ToString("0.###", CultureInfo.InvariantCulture) + ", " + c.a.ToString("0.###", CultureInfo.InvariantCulture) + ")");
        }

        public static void SetNextControlName(string name) { GUIRecorder.NextName = name; }
        public static string GetNameOfFocusedControl() { return GUIRecorder.Focused ?? string.Empty; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption { Kind = "Width", Value = width }; }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption { Kind = "Height", Value = height }; }

        public static void Label(string text, params GUILayoutOption[] options) { GUIRecorder.Record("Label", text, null); }
        /// <summary>
        /// This stub ignores the style, and it ignores layout options on every control; Unity
        /// applies both to size and draw the control.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIRecorder.Record("Label", text, null); }
        /// <summary>
        /// This stub reserves no space, unlike Unity's automatic layout, which leaves that many
        /// pixels before the next control.
        /// </summary>
        public static void Space(float pixels) { }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUIControl c = GUIRecorder.Record("Button", text, null);
            return GUIRecorder.Takes(c, "click");
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUIRecorder.Row = null; }
        public static void EndHorizontal() { GUIRecorder.Row = null; }

        /// <summary>
        /// This stub returns the given position unchanged and ignores the flags and options; in
        /// Unity the returned position follows the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 position, bool alwaysHorizontal, bool alwaysVertical, params GUILayoutOption[] options)
        {
            return position;
        }

        public static void EndScrollView() { }

        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] options)
        {
            GUIControl c = GUIRecorder.Record("Slider", null, Format(value) + " [" + Format(min) + ".." + Format(max) + "]");
            float parsed;
            if (GUIRecorder.Takes(c, "set") && float.TryParse(GUIRecorder.PendingValue, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return Mathf.Clamp(parsed, Mathf.Min(min, max), Mathf.Max(min, max));
            }
            return value;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUIControl c = GUIRecorder.Record("Toggle", text, value ? "on" : "off");
            if (GUIRecorder.Takes(c, "set"))
            {
                string v = (GUIRecorder.PendingValue ?? string.Empty).Trim().ToLowerInvariant();
                return v == "true" || v == "on" || v == "1";
            }
            return value;
        }

        /// <summary>The focused field takes the host's typed text in the pass after the type command.</summary>
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIControl c = GUIRecorder.Record("TextField", null, text);
            if (c.Name != null && c.Name == GUIRecorder.Focused && GUIRecorder.Takes(c, "type"))
            {
                c.Value = GUIRecorder.FocusedText;
                return GUIRecorder.FocusedText;
            }
            return text;
        }

        /// <summary>
        /// This stub ignores the column count and records the cells as one flat run of controls;
        /// Unity lays them out in rows of that many cells.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int columns, params GUILayoutOption[] options)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                GUIControl c = GUIRecorder.Record("Cell", texts[i], i == selected ? "selected" : null);
                if (GUIRecorder.Takes(c, "click")) result = i;
            }
            return result;
        }

        private static string Format(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This stub always places the rect at the origin; Unity reserves the space in the current
        /// layout and returns a rect at that position.
        /// </summary>
        public static Rect GetRect(float width, float height)
        {
            return new Rect(0f, 0f, width, height);
        }
    }
}
