// Stand-in for Unity's immediate-mode GUI, IMGUI (not the engine; it is not available here): controls return what EngineHost queued for them and every control drawn is recorded as text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Only the name, font size, font style and alignment are copied here, while Unity's copy
        /// constructor copies every property of the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
        }
        public string name { get; set; } = string.Empty;
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public static GUIStyle none => new GUIStyle { name = "none" };
        /// <summary>A style by name from the current skin, as in GUILayout.BeginHorizontal("box").</summary>
        public static implicit operator GUIStyle(string str) => GUI.skin.GetStyle(str);
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter };
        public GUIStyle GetStyle(string styleName)
        {
            // This skin holds only these five styles. Unity's GUISkin also has text field, text
            // area, slider, scrollbar and custom styles, and its GetStyle finds those too.
            foreach (GUIStyle style in new[] { label, button, box, toggle, window })
                if (string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase)) return style;
            Debug.LogWarning("Unable to find style '" + styleName + "' in skin");
            return GUIStyle.none;
        }
    }

    /// <summary>
    /// The copy buffer is a plain static string here. In Unity, systemCopyBuffer reads and writes
    /// the system clipboard.
    /// </summary>
    public static class GUIUtility
    {
        /// <summary>The clipboard.</summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        private static GUISkin _skin;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin
        {
            get { EngineHost.RequireGui(); return _skin ??= new GUISkin(); }
            set { EngineHost.RequireGui(); _skin = value; }
        }

        public static void SetNextControlName(string name) => EngineHost.NextControlName = name ?? string.Empty;
        public static string GetNameOfFocusedControl() => EngineHost.FocusedControl;
        public static void FocusControl(string name) => EngineHost.FocusedControl = name ?? string.Empty;

        /// <summary>Draws the window now: records the title and calls func with the id. Nothing drags it (there is no pointer), so the rect comes back unchanged.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            EngineHost.RequireGui();
            EngineHost.Draw(text ?? string.Empty);
            // The window function runs at once inside this call. Unity runs window contents
            // separately, after the rest of the pass's GUI code.
            func?.Invoke(id);
            return clientRect;
        }

        public static void Box(Rect position, string text)
        {
            EngineHost.RequireGui();
            EngineHost.Draw(text ?? string.Empty);
        }

        /// <summary>There is no pointer to drag with here; only checks that it is called during OnGUI.</summary>
        public static void DragWindow(Rect position) => EngineHost.RequireGui();
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float width) => new GUILayoutOption("MinWidth", width);
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption("MinHeight", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1f : 0f);

        /// <summary>
        /// Every control here ignores its style and layout options, so nothing is measured or
        /// placed. Unity's GUILayout sizes and places each control from its style and options.
        /// </summary>
        public static void Label(string text, params GUILayoutOption[] options) => Label(text, null, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            EngineHost.RequireGui();
            EngineHost.TakeControlName();
            EngineHost.Draw(text ?? string.Empty);
        }

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, null, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            EngineHost.RequireGui();
            EngineHost.TakeControlName();
            text = text ?? string.Empty;
            EngineHost.Draw(GUI.enabled ? "[" + text + "]" : "[" + text + "] (disabled)");
            return EngineHost.TakeClick(text);
        }

        public static string TextField(string text, params GUILayoutOption[] options) => EngineHost.TextControl(text, -1);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => EngineHost.TextControl(text, maxLength);
        public static string TextArea(string text, params GUILayoutOption[] options) => EngineHost.TextControl(text, -1);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => EngineHost.TextControl(text, maxLength);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            EngineHost.RequireGui();
            EngineHost.TakeControlName();
            text = text ?? string.Empty;
            if (EngineHost.TakeClick(text)) value = !value;
            EngineHost.Draw((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            EngineHost.RequireGui();
            EngineHost.TakeControlName();
            texts = texts ?? new string[0];
            for (int i = 0; i < texts.Length; i++)
                if (EngineHost.TakeClick(texts[i] ?? string.Empty)) selected = i;
            for (int i = 0; i < texts.Length; i++)
                EngineHost.Draw(i == selected ? "[*" + texts[i] + "*]" : "[" + texts[i] + "]");
            return selected;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => EngineHost.BeginGroup();
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => EngineHost.BeginGroup();
        public static void EndHorizontal() => EngineHost.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => EngineHost.BeginGroup();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => EngineHost.BeginGroup();
        public static void EndVertical() => EngineHost.EndGroup();
        /// <summary>There is no wheel or drag here, so the scroll position comes back unchanged.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { EngineHost.BeginGroup(); return scrollPosition; }
        public static void EndScrollView() => EngineHost.EndGroup();
        public static void Space(float pixels) => EngineHost.RequireGui();
        public static void FlexibleSpace() => EngineHost.RequireGui();
    }

    public static partial class EngineHost
    {
        private sealed class QueuedClick { public string Caption; public int Nth, Seen; public bool Used; }
        private static readonly List<QueuedClick> Clicks = new List<QueuedClick>();
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        private static List<string> _record = new List<string>(), _drawing;
        private static readonly HashSet<string> NamesDrawn = new HashSet<string>();
        private static List<QueuedClick> _passClicks = new List<QueuedClick>();
        private static Dictionary<string, string> _passTexts = new Dictionary<string, string>();
        private static int _groupDepth;
        internal static string NextControlName = string.Empty, FocusedControl = string.Empty;

        /// <summary>What IMGUI drew during the last frame's OnGUI pass, in order: labels as text, buttons "[caption]" (disabled: "[caption] (disabled)"),
        /// text fields "&lt;value&gt;", toggles "[x] caption"/"[ ] caption", toolbar captions "[caption]" with the selected one "[*caption*]", window titles and boxes as text.</summary>
        public static IReadOnlyList<string> LastGuiRecord => _record.ToList();

        /// <summary>Whether every click and text queued for the last OnGUI pass found its control.</summary>
        public static bool LastGuiQueueMatched { get; private set; } = true;

        /// <summary>During the next OnGUI pass the Nth enabled Button (or Toggle, or Toolbar caption) whose caption contains the text (ignoring case) is clicked once.</summary>
        public static void QueueGuiClick(string captionContains, int nth = 1)
        {
            if (string.IsNullOrEmpty(captionContains)) throw new ArgumentException("A caption is needed", nameof(captionContains));
            Clicks.Add(new QueuedClick { Caption = captionContains, Nth = Math.Max(1, nth) });
        }

        /// <summary>During the next OnGUI pass the enabled TextField/TextArea drawn right after GUI.SetNextControlName(controlName) returns value once (cut to its max length) and takes the focus.</summary>
        public static void QueueGuiText(string controlName, string value)
        {
            if (string.IsNullOrEmpty(controlName)) throw new ArgumentException("A control name is needed", nameof(controlName));
            Texts[controlName] = value ?? string.Empty;
        }

        internal static void RequireGui()
        {
            if (_drawing == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
        }

        internal static void Draw(string line) => _drawing.Add(line);

        internal static string TakeControlName()
        {
            string name = NextControlName;
            NextControlName = string.Empty;
            if (name.Length > 0) NamesDrawn.Add(name);
            return name;
        }

        internal static bool TakeClick(string caption)
        {
            if (!GUI.enabled) return false;
            foreach (QueuedClick click in _passClicks)
            {
                if (click.Used || caption.IndexOf(click.Caption, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (++click.Seen == click.Nth) { click.Used = true; return true; }
            }
            return false;
        }

        internal static string TextControl(string text, int maxLength)
        {
            RequireGui();
            string name = TakeControlName();
            text = text ?? string.Empty;
            if (GUI.enabled && name.Length > 0 && _passTexts.TryGetValue(name, out string typed))
            {
                _passTexts.Remove(name);
                text = maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                FocusedControl = name;
            }
            Draw("<" + text + ">");
            return text;
        }

        internal static void BeginGroup() { RequireGui(); _groupDepth++; }
        internal static void EndGroup()
        {
            RequireGui();
            if (_groupDepth == 0) throw new ArgumentException("GUILayout: Mismatched LayoutGroup (an End call without its Begin)");
            _groupDepth--;
        }

        private static void BeginGuiPass()
        {
            _passClicks = Clicks.ToList();
            _passTexts = new Dictionary<string, string>(Texts);
            Clicks.Clear();
            Texts.Clear();
            NamesDrawn.Clear();
            _drawing = new List<string>();
        }

        // One script's OnGUI, with the GUI state reset as Unity does before each call.
        private static void GuiCall(MonoBehaviour b)
        {
            GUI.enabled = true;
            GUI.color = GUI.backgroundColor = Color.white;
            NextControlName = string.Empty;
            _groupDepth = 0;
            // Unity sends OnGUI several times a frame: at least one layout and one repaint event,
            // plus one for each input event. This stub sends it once per pass.
            Send(b, "OnGUI");
            if (_groupDepth != 0) Debug.LogError("GUILayout: Mismatched LayoutGroup in " + b.GetType().Name + ".OnGUI (" + _groupDepth + " group(s) left open)");
        }

        private static void EndGuiPass()
        {
            _record = _drawing ?? new List<string>();
            _drawing = null;
            LastGuiQueueMatched = _passClicks.All(c => c.Used) && _passTexts.Count == 0;
            _passClicks = new List<QueuedClick>();
            _passTexts = new Dictionary<string, string>();
            // A focused control that was not drawn in this pass no longer exists.
            if (FocusedControl.Length > 0 && !NamesDrawn.Contains(FocusedControl)) FocusedControl = string.Empty;
            GUI.enabled = true;
        }

        private static void ResetGui()
        {
            Clicks.Clear();
            Texts.Clear();
            _passClicks = new List<QueuedClick>();
            _passTexts = new Dictionary<string, string>();
            _record = new List<string>();
            _drawing = null;
            NamesDrawn.Clear();
            NextControlName = FocusedControl = string.Empty;
            LastGuiQueueMatched = true;
            GUI.enabled = true;
            GUI.color = GUI.backgroundColor = Color.white;
            GUIUtility.systemCopyBuffer = string.Empty;
        }
    }
}
