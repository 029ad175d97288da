// Stand-in for Unity: IMGUI (GUI, GUILayout, GUILayoutUtility, GUIUtility, GUISkin, GUIStyle,
// GUIContent). Not Unity; only the members TowerTime's client calls. Nothing is drawn: each frame's
// labels, boxes, buttons and text fields are recorded (kind, text, enabled, a rough rect) so that a
// player can print them, press a button or fill a text field. OnGUI runs once a frame and GUILayout
// places controls in that one pass, roughly; a button or field is hit in the frame after the
// player chose it from the last frame's controls, by its owner, text and rank among equals; that
// frame runs OnGUI twice, an event pass and the repaint pass whose controls are kept.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>
    /// Each frame, Imgui.BeginFrame takes the press or typing queued last frame and turns a
    /// left-button release over the button it went down on into the target. BeginCall then clears
    /// GUI state, ranks and the layout stacks for each behaviour. Every control is given a rect
    /// through Next and recorded with its rank among equal kind and text. EndFrame keeps the list
    /// as Last for hit-testing and for the player.
    /// </summary>
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public Font font { get; set; }
        public Vector2 contentOffset { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            richText = other.richText; wordWrap = other.wordWrap; font = other.font;
            contentOffset = other.contentOffset; clipping = other.clipping;
            padding = Copy(other.padding); border = Copy(other.border);
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy();
        }

        static RectOffset Copy(RectOffset o) => new RectOffset(o.left, o.right, o.top, o.bottom);

        /// <summary>Rough: 0.55 em a character, 1.3 em a line, plus padding; rich-text tags not counted.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Imgui.Strip(content?.text ?? "").Split('\n');
            float em = fontSize > 0 ? fontSize : 13;
            return new Vector2(lines.Max(l => l.Length) * em * 0.55f + padding.horizontal, lines.Length * em * 1.3f + padding.vertical);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle button { get; set; } = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle box { get; set; } = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
    }

    /// <summary>One control drawn in a frame, as recorded for the player.</summary>
    public sealed class GuiControl
    {
        /// <summary>label, box, button, field or password.</summary>
        public string Kind { get; internal set; }
        /// <summary>The text shown, rich-text tags removed and line breaks as " | " (a password masked).</summary>
        public string Text { get; internal set; }
        public bool Enabled { get; internal set; }
        /// <summary>Screen rect, IMGUI coordinates (top-left origin), rough.</summary>
        public Rect Rect { get; internal set; }
        internal MonoBehaviour Owner;
        internal string Raw;
        internal int Rank;
        internal bool Same(GuiControl o) => o != null && Owner == o.Owner && Kind == o.Kind && Raw == o.Raw && Rank == o.Rank;
    }

    public sealed class GUILayoutOption
    {
        internal readonly char Kind; // w width, h height, W expand width, H expand height
        internal readonly float Value;
        internal GUILayoutOption(char kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUI
    {
        static GUISkin _default, _skin;
        public static GUISkin skin { get => _skin ?? (_skin = _default ?? (_default = new GUISkin())); set => _skin = value; }
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        /// <summary>Kept per behaviour; a lower depth draws on top, after the others.</summary>
        public static int depth
        {
            get => Imgui.Owner != null ? Imgui.Owner.guiDepth : 0;
            set { if (Imgui.Owner != null) Imgui.Owner.guiDepth = value; }
        }

        public static void Label(Rect position, string text, GUIStyle style) => Imgui.Record("label", position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Imgui.Record("label", position, content.text);
        public static void Box(Rect position, string text, GUIStyle style) => Imgui.Record("box", position, text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Imgui.Record("box", position, content.text);
        public static bool Button(Rect position, string text, GUIStyle style) => Imgui.Button(position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Imgui.Button(position, content.text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
                                       Color color, float borderWidth, float borderRadius) { }

        internal static void ResetState() { _skin = null; color = Color.white; enabled = true; }
    }

    public static class GUIUtility
    {
        /// <summary>
        /// In this stub this is a plain string that starts empty and touches nothing else, while
        /// Unity's systemCopyBuffer reads and writes the operating system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            Imgui.Next(new Vector2(width, height), options, false);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption('w', width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption('h', height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption('W', expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption('H', expand ? 1f : 0f);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Imgui.Button(Imgui.Next(style.CalcSize(new GUIContent(text)), options, true), text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Imgui.Record("label", Imgui.Next(style.CalcSize(new GUIContent(text)), options, true), text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) =>
            Imgui.Field(Imgui.Next(style.CalcSize(new GUIContent(text)), options, true), text, null);
        public static string PasswordField(string password, char maskChar, GUIStyle style, params GUILayoutOption[] options) =>
            Imgui.Field(Imgui.Next(style.CalcSize(new GUIContent(password)), options, true), password, maskChar);

        public static void Space(float pixels) => Imgui.Space(pixels);
        /// <summary>
        /// This does nothing here, so controls after it keep their packed positions. In Unity a
        /// flexible space takes up the group's leftover room and pushes later controls toward the
        /// far edge.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) => Imgui.BeginGroup(true, options);
        /// <summary>
        /// The style is ignored here, so its padding never shifts the group's contents. In Unity a
        /// styled group draws that style behind it and offsets its contents by the style's padding.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Imgui.BeginGroup(true, options);
        public static void EndHorizontal() => Imgui.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => Imgui.BeginGroup(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Imgui.BeginGroup(false, options);
        public static void EndVertical() => Imgui.EndGroup();
        public static void BeginArea(Rect screenRect) => Imgui.BeginArea(screenRect, Vector2.zero);
        public static void EndArea() => Imgui.EndArea();

        /// <summary>Every control in the view is recorded, scrolled out of sight or not.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var r = Imgui.Next(new Vector2(0f, Imgui.Remaining()), options, true);
            Imgui.BeginArea(new Rect(r.x, r.y, r.width, 100000f), scrollPosition);
            // This always returns the position it was given, because the stub has no scrollbars or
            // wheel input. Unity returns the position as changed by the user's scrolling.
            return scrollPosition;
        }
        public static void EndScrollView() => Imgui.EndArea();
    }

    static class Imgui
    {
        sealed class Group { public Rect R; public bool H; public float Cur, Extent; public GUILayoutOption[] Opts; }

        const float Gap = 4f;
        internal static List<GuiControl> Last = new List<GuiControl>();
        static List<GuiControl> _current = new List<GuiControl>();
        internal static MonoBehaviour Owner;
        static readonly Dictionary<(string, string), int> Ranks = new Dictionary<(string, string), int>();
        static readonly Stack<Vector2> Origins = new Stack<Vector2>();
        static readonly Stack<Group> Groups = new Stack<Group>();
        // A press or typing chosen by the player (Typed non-null for a field), applied in the next frame.
        internal static GuiControl Pending; internal static string PendingText;
        static GuiControl _target; static string _typed;
        static GuiControl _mouseDownOn; static bool _mouseWasHeld;
        internal static bool Taken;

        // True when this frame has a press or typing to deliver (an event pass).
        internal static bool BeginFrame()
        {
            _current = new List<GuiControl>();
            _target = Pending; _typed = PendingText; Pending = null; PendingText = null;
            Taken = false;
            // A click: left button released over the same control it went down on (topmost first).
            bool held = Input.GetMouseButton(0);
            if (Input.GetMouseButtonDown(0)) _mouseDownOn = HitTest();
            else if (!held && _mouseWasHeld)
            {
                var up = HitTest();
                if (up != null && up.Same(_mouseDownOn) && up.Kind == "button" && _target == null) _target = up;
                _mouseDownOn = null;
            }
            _mouseWasHeld = held;
            return _target != null;
        }

        internal static void Repaint() { _current = new List<GuiControl>(); _target = null; _typed = null; }

        static GuiControl HitTest()
        {
            var p = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            foreach (var owner in Last.Select(c => c.Owner).Distinct().Reverse())
                foreach (var c in Last)
                    if (c.Owner == owner && (c.Kind == "button" || c.Kind == "field" || c.Kind == "password") && c.Rect.Contains(p)) return c;
            return null;
        }

        internal static void BeginCall(MonoBehaviour owner)
        {
            Owner = owner;
            GUI.ResetState();
            Ranks.Clear(); Origins.Clear(); Groups.Clear();
            Origins.Push(Vector2.zero);
            Groups.Push(new Group { R = new Rect(0f, 0f, Screen.width, Screen.height) });
        }

        internal static void EndFrame() { Last = _current; Owner = null; _target = null; }

        internal static void Reset() { Last = new List<GuiControl>(); Pending = null; PendingText = null; _mouseDownOn = null; _mouseWasHeld = false; }

        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>");
        internal static string Strip(string s) => Tags.Replace(s ?? "", "");

        internal static GuiControl Record(string kind, Rect r, string raw, string shown = null)
        {
            raw = raw ?? "";
            if (raw.Length == 0 && kind != "button" && kind != "field" && kind != "password") return null;
            Ranks.TryGetValue((kind, raw), out int rank);
            Ranks[(kind, raw)] = rank + 1;
            var o = Origins.Peek();
            var c = new GuiControl
            {
                Kind = kind, Raw = raw, Rank = rank, Owner = Owner, Enabled = GUI.enabled,
                Text = (shown ?? Strip(raw)).Replace("\r", "").Replace("\n", " | "),
                Rect = new Rect(r.x + o.x, r.y + o.y, r.width, r.height),
            };
            _current.Add(c);
            return c;
        }

        static bool IsTarget(GuiControl c) => c.Enabled && c.Same(_target);

        internal static bool Button(Rect r, string text)
        {
            var c = Record("button", r, text);
            if (!IsTarget(c) || _typed != null) return false;
            _target = null; Taken = true;
            return true;
        }

        internal static string Field(Rect r, string text, char? mask)
        {
            text = text ?? "";
            var c = Record(mask.HasValue ? "password" : "field", r, text, mask.HasValue ? new string(mask.Value, text.Length) : null);
            if (!IsTarget(c) || _typed == null) return text;
            string typed = _typed;
            _target = null; _typed = null; Taken = true;
            return typed;
        }

        static float? Opt(GUILayoutOption[] opts, char kind)
        {
            if (opts != null) foreach (var o in opts) if (o.Kind == kind) return o.Value;
            return null;
        }

        // Places the next layout item in the current group: a vertical group gives it the full width
        // unless it has a Width (or ExpandWidth(false)); a horizontal one lines items up left to right.
        internal static Rect Next(Vector2 size, GUILayoutOption[] opts, bool stretchWidth)
        {
            var g = Groups.Peek();
            float? w = Opt(opts, 'w'), ew = Opt(opts, 'W');
            float h = Opt(opts, 'h') ?? size.y, width;
            if (!g.H) width = w ?? ((ew ?? (stretchWidth ? 1f : 0f)) > 0f ? g.R.width : Mathf.Min(size.x, g.R.width));
            else width = w ?? (ew == 1f ? Mathf.Max(size.x, (g.R.width - g.Cur) / 2f) : size.x);
            var r = g.H ? new Rect(g.R.x + g.Cur, g.R.y, width, h) : new Rect(g.R.x, g.R.y + g.Cur, width, h);
            Advance(g, width, h);
            return r;
        }

        static void Advance(Group g, float w, float h)
        {
            g.Cur += (g.H ? w : h) + Gap;
            g.Extent = Mathf.Max(g.Extent, g.H ? h : w);
        }

        internal static float Remaining() { var g = Groups.Peek(); return g.H ? g.R.height : g.R.height - g.Cur; }

        internal static void Space(float px) => Groups.Peek().Cur += px;

        internal static void BeginGroup(bool horizontal, GUILayoutOption[] opts)
        {
            var p = Groups.Peek();
            float? w = Opt(opts, 'w'), h = Opt(opts, 'h');
            var r = p.H ? new Rect(p.R.x + p.Cur, p.R.y, w ?? p.R.width - p.Cur, h ?? p.R.height)
                        : new Rect(p.R.x, p.R.y + p.Cur, w ?? p.R.width, h ?? p.R.height - p.Cur);
            Groups.Push(new Group { R = r, H = horizontal, Opts = opts });
        }

        internal static void EndGroup()
        {
            // An EndHorizontal or EndVertical with no open group is silently ignored here. Unity
            // reports a layout error for such a mismatch.
            if (Groups.Count < 2) return;
            var g = Groups.Pop();
            float used = Mathf.Max(0f, g.Cur - Gap);
            Advance(Groups.Peek(), Opt(g.Opts, 'w') ?? (g.H ? used : g.R.width), Opt(g.Opts, 'h') ?? (g.H ? g.Extent : used));
        }

        internal static void BeginArea(Rect r, Vector2 scroll)
        {
            Origins.Push(Origins.Peek() + r.position - scroll);
            Groups.Push(new Group { R = new Rect(0f, 0f, r.width, r.height) });
        }

        internal static void EndArea()
        {
            // An EndArea or EndScrollView with nothing open is also skipped without any error
            // here, unlike Unity's mismatch check.
            if (Groups.Count < 2) return;
            Groups.Pop(); Origins.Pop();
        }
    }
}
