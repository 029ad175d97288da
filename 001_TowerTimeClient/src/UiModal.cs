using System;
using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// Blocking modal drawn with IMGUI: a dim full-screen backdrop and an eased-in panel with a
    /// title bar and an optional close button, centred in the screen's safe area.
    /// </summary>
    public sealed class UiModal
    {
        const float OpenSeconds = 0.14f;
        readonly int _id;
        float _t;
        Rect _win;
        GUIStyle _panel;
        GUIStyle _titleStyle;
        GUIStyle _closeStyle;
        /// <summary>
        /// The value -1 means never drawn, so the first Step does not reset _t.
        /// </summary>
        int _lastFrame = -1;
        int _fs = -1;

        public UiModal(int windowId) { _id = windowId; }

        /// <summary>
        /// Starts far in the past, so InputLocked is false before any modal has been drawn.
        /// </summary>
        static int _lockFrame = -1000;

        /// <summary>
        /// True during any frame in which a modal was drawn and the frame after it, so input
        /// handlers elsewhere can ignore clicks that were meant for the modal.
        /// </summary>
        public static bool InputLocked => Time.frameCount - _lockFrame <= 1;

        /// <summary>
        /// Draws this frame. Returns true only when the user pressed the close button (shown when
        /// <paramref name="closable"/>); clicks on the dim backdrop are swallowed.
        /// </summary>
        public bool Draw(string title, float maxWidthUnits, float maxHeightUnits, Action body,
                         bool closable = true)
        {
            float scale = UiTheme.UiScale();
            EnsureStyles(scale);
            Step();
            // Ease-out quadratic on the linear progress, so the opening starts fast and settles.
            // For example, _t = 0.5 gives 0.75. Both the backdrop alpha and the slide offset below
            // use this eased value.
            float t = _t * (2f - _t);

            // Records this frame for InputLocked. It is set on every draw, so the lock lasts as
            // long as the modal stays visible, plus one frame.
            _lockFrame = Time.frameCount;
            Rect safe = Screen.safeArea;
            // Screen.safeArea uses a bottom-left origin, while GUI rects are top-left. The y value
            // is flipped here. For example, with a height of 1000 and safeArea.yMax 960, the top
            // inset becomes 40.
            Rect s = new Rect(safe.x, Screen.height - safe.yMax, safe.width, safe.height);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture,
                            ScaleMode.StretchToFill, true, 0, new Color(0.016f, 0.024f, 0.055f, 0.82f * t), 0, 0);
            // Keeps 10 scaled units of margin on each side of the safe area. The requested maximum
            // wins only when it is smaller.
            float w = Mathf.Min(s.width - 20f * scale, maxWidthUnits * scale);
            float h = Mathf.Min(s.height - 24f * scale, maxHeightUnits * scale);
            float x = s.x + (s.width - w) / 2f;
            // The panel starts 22 scaled units lower and slides up into place as t reaches 1.
            float y = s.y + (s.height - h) / 2f + (1f - t) * 22f * scale;
            _win = new Rect(x, y, w, h);
            GUI.Box(_win, GUIContent.none, _panel);

            float titleH = 56f * scale;
            // Header plate inset from the panel edge, with a hairline below it.
            GUI.DrawTexture(new Rect(_win.x + 3, _win.y + 3, _win.width - 6, titleH - 3),
                            Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                            TowerTimePalette.Panel2, 0, 5f);
            GUI.DrawTexture(new Rect(_win.x + 2, _win.y + titleH, _win.width - 4, Hairline(scale)),
                            Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                            TowerTimePalette.BorderSoft, 0, 0);
            GUI.Label(new Rect(_win.x, _win.y, _win.width, titleH), title, _titleStyle);
            // Short-circuit: no close button is drawn or hit-tested when the modal is not
            // closable.
            bool userClosed = closable && GUI.Button(new Rect(_win.xMax - titleH, _win.y, titleH, titleH), "×", _closeStyle);

            float pad = 16f * scale;
            // The body area sits 10 units below the title bar and leaves 14 units at the bottom,
            // inside the horizontal padding.
            GUILayout.BeginArea(new Rect(_win.x + pad, _win.y + titleH + 10f * scale,
                                         _win.width - pad * 2, _win.height - titleH - 10f * scale - 14f * scale));
            body?.Invoke();
            GUILayout.EndArea();

            // Invisible full-screen button last: swallows clicks no control above has claimed.
            GUI.Button(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none, GUIStyle.none);
            return userClosed;
        }

        void EnsureStyles(float scale)
        {
            int fs = Mathf.RoundToInt(16f * scale);
            // Styles are rebuilt only when the rounded font size changes, for example after a
            // resize or a zoom change, not on every frame.
            if (_panel != null && _fs == fs) { return; }
            _fs = fs;
            _panel = new GUIStyle();
            UiTheme.StyleModalPanel(_panel);
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fs,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
            };
            _titleStyle.normal.textColor = UiTheme.Text;
            _closeStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = Mathf.RoundToInt(26f * scale),
                alignment = TextAnchor.MiddleCenter,
            };
            UiTheme.StyleGhost(_closeStyle);
            if (UiTheme.Ui != null) { _titleStyle.font = UiTheme.Ui; _closeStyle.font = UiTheme.Ui; }
        }

        void Step()
        {
            int frame = Time.frameCount;
            // Several Draw calls in one frame (IMGUI sends Layout and Repaint events, among
            // others) must advance the animation only once.
            if (frame == _lastFrame) { return; }
            // If more than two frames passed since the last draw, the modal is treated as closed
            // and reopened, so the opening animation plays again from zero.
            if (_lastFrame >= 0 && frame - _lastFrame > 2) { _t = 0f; }
            _lastFrame = frame;
            // Capping the frame delta at 0.05 s keeps one long hitch from finishing the animation
            // in a single jump. At 60 fps each step adds about 0.119, so the open takes roughly
            // nine frames.
            _t = Mathf.MoveTowards(_t, 1f, Mathf.Min(Time.unscaledDeltaTime, 0.05f) / OpenSeconds);
        }

        /// <summary>
        /// Hairline / rule thickness for the given UI scale, at least one pixel.
        /// </summary>
        public static float Hairline(float s) => Mathf.Max(1f, Mathf.Round(s * 0.66f));

        /// <summary>
        /// Draws the standard dim full-screen scrim.
        /// </summary>
        public static void Scrim()
        {
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture,
                            ScaleMode.StretchToFill, true, 0, new Color(0.016f, 0.024f, 0.055f, 0.82f), 0, 0);
        }

        // ---- Small reusable widgets ----

        static int _wfs = -1;
        static GUIStyle _segOff, _segOn, _eyebrow, _eyebrowAct;
        static readonly Color RuleColor = new Color(0.24f, 0.27f, 0.37f, 0.9f);
        /// <summary>
        /// One shared GUIContent is reused for every CalcSize call, to avoid allocating one per
        /// measurement.
        /// </summary>
        static readonly GUIContent Measure = new GUIContent();

        static void EnsureWidgets(float s)
        {
            int fs = Mathf.RoundToInt(13f * s);
            // Widget styles are static and shared by every caller. They are rebuilt whenever a
            // different scale produces a new font size.
            if (_segOff != null && _wfs == fs) { return; }
            _wfs = fs;
            _segOff = new GUIStyle(GUI.skin.button)
            {
                fontSize = fs,
                richText = true,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = false,
            };
            // Copied before either style is themed, so both start from the same base and then
            // diverge only in their theme.
            _segOn = new GUIStyle(_segOff);
            UiTheme.StyleButton(_segOff);
            UiTheme.StylePrimary(_segOn);
            _eyebrow = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(11f * s),
                fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft,
            };
            _eyebrow.normal.textColor = UiTheme.TextDim;
            _eyebrowAct = new GUIStyle(GUI.skin.button)
            {
                fontSize = Mathf.RoundToInt(12f * s),
                fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight,
            };
            UiTheme.StyleGhost(_eyebrowAct);
            if (UiTheme.Ui != null)
            {
                _segOff.font = UiTheme.Ui; _segOn.font = UiTheme.Ui;
                _eyebrow.font = UiTheme.Ui; _eyebrowAct.font = UiTheme.Ui;
            }
        }

        /// <summary>
        /// Segmented control: a full-width row of equal-width, non-wrapping buttons; the selected
        /// one uses the primary style. Returns the new selected index (== input when nothing was
        /// clicked).
        /// </summary>
        public static int Segmented(int selected, string[] labels, float heightPx, float s)
        {
            EnsureWidgets(s);
            // The row is reserved before the empty check, so the layout takes the same space in
            // the Layout and Repaint events even with no labels.
            Rect row = GUILayoutUtility.GetRect(0, heightPx, GUILayout.ExpandWidth(true));
            if (labels == null || labels.Length == 0) { return selected; }
            float gap = 4f * s;
            // Equal widths after the gaps. For example, a 400-unit row with three labels and a gap
            // of 4 gives (400 − 8) / 3 ≈ 130.7 each.
            float w = (row.width - gap * (labels.Length - 1)) / labels.Length;
            int result = selected;
            for (int i = 0; i < labels.Length; i++)
            {
                Rect r = new Rect(row.x + i * (w + gap), row.y, w, row.height);
                // Clicking the already selected segment leaves the result unchanged.
                if (GUI.Button(r, labels[i], i == selected ? _segOn : _segOff) && i != selected)
                {
                    result = i;
                }
            }
            return result;
        }

        /// <summary>
        /// Section eyebrow: small bold label, optional right-aligned ghost action button, then a
        /// hairline rule extended to the row's right edge, or to the action button's left edge
        /// when one is present. Returns true when the action button was clicked.
        /// </summary>
        public static bool Eyebrow(string text, float s, string action = null)
        {
            EnsureWidgets(s);
            Rect row = GUILayoutUtility.GetRect(0, 26f * s, GUILayout.ExpandWidth(true));
            Measure.text = text;
            float labelW = _eyebrow.CalcSize(Measure).x;
            // The extra 2 units keep the measured text from clipping at its last glyph.
            GUI.Label(new Rect(row.x, row.y, labelW + 2, row.height), text, _eyebrow);
            bool clicked = false;
            float ruleEnd = row.xMax;
            if (action != null)
            {
                Measure.text = action;
                // Adds 12 scaled units of padding around the action text.
                float aw = _eyebrowAct.CalcSize(Measure).x + 12f * s;
                Rect ar = new Rect(row.xMax - aw, row.y, aw, row.height);
                clicked = GUI.Button(ar, action, _eyebrowAct);
                ruleEnd = ar.x - 10f * s;
            }
            float ruleStart = row.x + labelW + 10f * s;
            // The rule is skipped when fewer than 8 scaled units remain between the label and the
            // rule's end.
            if (ruleEnd - ruleStart > 8f * s)
            {
                GUI.DrawTexture(new Rect(ruleStart, row.y + row.height / 2f, ruleEnd - ruleStart, Hairline(s)),
                                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, RuleColor, 0, 0);
            }
            return clicked;
        }

        /// <summary>
        /// Shortens <paramref name="text"/> with a trailing ellipsis so it fits
        /// <paramref name="width"/> with <paramref name="style"/>. Measurement is CalcSize, never
        /// text length, since fonts are proportional.
        /// </summary>
        public static string Ellipsis(string text, GUIStyle style, float width)
        {
            // Null and empty input both return an empty string, never null.
            if (string.IsNullOrEmpty(text)) { return ""; }
            Measure.text = text;
            if (style.CalcSize(Measure).x <= width) { return text; }
            // Largest kept-prefix whose "prefix…" still fits — binary search over its length.
            int lo = 1, hi = text.Length - 1;
            while (lo < hi)
            {
                // Rounding mid upward makes lo = mid always shrink the range, so the loop ends.
                int mid = (lo + hi + 1) / 2;
                Measure.text = text.Substring(0, mid) + "…";
                if (style.CalcSize(Measure).x <= width) { lo = mid; } else { hi = mid - 1; }
            }
            return text.Substring(0, lo) + "…";
        }
    }

    /// <summary>
    /// Shared IMGUI theme: palette aliases, fonts, UI scale and persisted zoom, and rounded
    /// textures for panels, buttons and chips.
    /// </summary>
    public static class UiTheme
    {
        // Palette aliases of TowerTimePalette.
        public static readonly Color Text = TowerTimePalette.Text;
        public static readonly Color TextDim = TowerTimePalette.TextDim;
        public static readonly Color Accent = TowerTimePalette.Accent;

        /// <summary>
        /// UI and monospace fonts, set through SetFonts; null keeps the skin's font.
        /// </summary>
        public static Font Ui;
        public static Font Mono;

        /// <summary>Key of the persisted zoom multiplier.</summary>
        const string ZoomKey = "tt.uiZoom2";
        /// <summary>Old key, read once to migrate and then deleted.</summary>
        const string ZoomKeyOld = "tt.uiZoom";
        public const float ZoomMin = 1f;
        public const float ZoomMax = 2f;
        public const float ZoomStep = 0.25f;
        static float _zoom = -1f;

        public static void SetFonts(Font ui, Font mono)
        {
            Ui = ui;
            Mono = mono;
        }

        /// <summary>Device-derived scale: the shorter screen edge over 640 on desktop (480
        /// elsewhere), clamped to 1–3.75, times the user's UiZoom.</summary>
        public static float UiScale()
        {
            float baseline = Mathf.Min(Screen.width, Screen.height);
            // For example, a 1080×1920 phone gives 1080 / 480 = 2.25, and a 1080-line desktop
            // gives 1080 / 640 = 1.6875. Both are then multiplied by the zoom.
            float legacyCap = IsDesktop ? 640f : 480f;
            return Mathf.Clamp(baseline / legacyCap, 1f, 3.75f) * UiZoom;
        }

        static bool IsDesktop =>
            Application.platform == RuntimePlatform.OSXPlayer
            || Application.platform == RuntimePlatform.WindowsPlayer
            || Application.platform == RuntimePlatform.LinuxPlayer
            || Application.platform == RuntimePlatform.OSXEditor
            || Application.platform == RuntimePlatform.WindowsEditor;

        /// <summary>Persisted user zoom multiplier, clamped to ZoomMin..ZoomMax.</summary>
        public static float UiZoom
        {
            get
            {
                // A value of -1 marks the zoom as not loaded yet. PlayerPrefs is read once, and
                // later reads return the cached value.
                if (_zoom < 0f)
                {
                    // One-time migration from the old key: the old value is divided by 1.25,
                    // snapped to ZoomStep and stored under the new key.
                    if (!PlayerPrefs.HasKey(ZoomKey) && PlayerPrefs.HasKey(ZoomKeyOld))
                    {
                        // For example, an old value of 1.5 becomes 1.5 / 1.25 = 1.2, snaps to 1.25
                        // and is stored as 1.25.
                        float migrated = PlayerPrefs.GetFloat(ZoomKeyOld, 1.25f) / 1.25f;
                        migrated = Mathf.Round(migrated / ZoomStep) * ZoomStep;
                        PlayerPrefs.SetFloat(ZoomKey, Mathf.Clamp(migrated, ZoomMin, ZoomMax));
                        PlayerPrefs.DeleteKey(ZoomKeyOld);
                        PlayerPrefs.Save();
                    }
                    // Stored values outside 1–2 are clamped on read, but the clamped value is not
                    // written back.
                    _zoom = Mathf.Clamp(PlayerPrefs.GetFloat(ZoomKey, ZoomMin), ZoomMin, ZoomMax);
                }
                return _zoom;
            }
            set
            {
                // The value is clamped before it is cached and persisted, so out-of-range input is
                // saved as the nearest bound.
                _zoom = Mathf.Clamp(value, ZoomMin, ZoomMax);
                PlayerPrefs.SetFloat(ZoomKey, _zoom);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Created lazily once and then cached.
        /// </summary>
        public static Texture2D ScrimTex => _scrim != null ? _scrim : (_scrim = Solid(TowerTimePalette.Scrim));

        static Texture2D _panel, _btn, _btnHover, _btnOn, _btnPress, _accent, _accentHi, _accentPress,
                         _danger, _scrim, _modalPanel, _chip;

        static void EnsureTextures()
        {
            // All textures are built together on first use. A non-null _panel therefore means all
            // of them already exist.
            if (_panel != null) { return; }
            // Plain panels are slightly translucent, while modal panels are forced fully opaque.
            Color panelFill = TowerTimePalette.Panel; panelFill.a = 0.96f;
            _panel = Rounded(panelFill, TowerTimePalette.Border);
            _btn = Rounded(TowerTimePalette.Surface, TowerTimePalette.BorderStrong);
            _btnHover = Rounded(TowerTimePalette.SurfaceHover, TowerTimePalette.BorderStrong);
            _btnOn = Rounded(TowerTimePalette.Accent, TowerTimePalette.AccentHi);   // primary
            _btnPress = Rounded(TowerTimePalette.SurfaceActive, TowerTimePalette.BorderStrong);
            _accent = Rounded(TowerTimePalette.Accent, TowerTimePalette.AccentHi);  // same look as _btnOn
            _accentHi = Rounded(TowerTimePalette.AccentHi, TowerTimePalette.AccentHi);
            _accentPress = Rounded(TowerTimePalette.AccentDeep, TowerTimePalette.AccentHi);
            _danger = Rounded(TowerTimePalette.Surface, new Color(0.61f, 0.29f, 0.27f));
            Color modalFill = TowerTimePalette.Panel; modalFill.a = 1f;
            _modalPanel = Rounded(modalFill, TowerTimePalette.Border);
            _chip = Rounded(TowerTimePalette.SurfaceActive, TowerTimePalette.Accent);
        }

        /// <summary>Plain panel: rounded panel texture with the theme's text color.</summary>
        public static void StylePanel(GUIStyle s)
        {
            EnsureTextures();
            s.normal.background = _panel;
            s.border = new RectOffset(12, 12, 12, 12);
            s.normal.textColor = Text;
            if (Ui != null) { s.font = Ui; }
        }

        /// <summary>
        /// Standard button: surface fill with hover/pressed states; the "on" states use the
        /// accent fill.
        /// </summary>
        public static void StyleButton(GUIStyle s)
        {
            EnsureTextures();
            s.normal.background = _btn;
            s.hover.background = _btnHover;
            s.active.background = _btnPress;
            s.onNormal.background = _btnOn;
            s.onHover.background = _btnOn;
            s.onActive.background = _btnOn;
            s.border = new RectOffset(12, 12, 12, 12);
            s.normal.textColor = Text; s.hover.textColor = Text; s.active.textColor = Color.white;
            s.onNormal.textColor = Color.white; s.onHover.textColor = Color.white;
            if (Ui != null) { s.font = Ui; }
        }

        /// <summary>Primary call-to-action: accent fill with white text.</summary>
        public static void StylePrimary(GUIStyle s)
        {
            EnsureTextures();
            s.normal.background = _accent;
            s.hover.background = _accentHi;
            s.active.background = _accentPress;
            s.border = new RectOffset(12, 12, 12, 12);
            s.normal.textColor = Color.white; s.hover.textColor = Color.white;
            if (Ui != null) { s.font = Ui; }
        }

        public static void StyleDanger(GUIStyle s)
        {
            EnsureTextures();
            s.normal.background = _danger;
            s.hover.background = _danger;
            s.border = new RectOffset(12, 12, 12, 12);
            s.normal.textColor = TowerTimePalette.StateBad;
            s.hover.textColor = Color.white;
            if (Ui != null) { s.font = Ui; }
        }

        /// <summary>Modal panel: opaque panel texture for both normal and onNormal, no padding
        /// or content offset.</summary>
        public static void StyleModalPanel(GUIStyle s)
        {
            EnsureTextures();
            s.normal.background = _modalPanel;
            s.onNormal.background = _modalPanel;
            s.border = new RectOffset(12, 12, 12, 12);
            s.padding = new RectOffset(0, 0, 0, 0);
            s.contentOffset = Vector2.zero;
            s.normal.textColor = Text;
            if (Ui != null) { s.font = Ui; }
        }

        /// <summary>Ghost button: no background, distinguished only by its text color.</summary>
        public static void StyleGhost(GUIStyle s)
        {
            // Only clears backgrounds, so it needs no EnsureTextures call.
            s.normal.background = null;
            s.hover.background = null;
            s.active.background = null;
            s.onNormal.background = null;
            s.border = new RectOffset(0, 0, 0, 0);
            s.normal.textColor = TextDim; s.hover.textColor = Text; s.active.textColor = Color.white;
            if (Ui != null) { s.font = Ui; }
        }

        /// <summary>Centered chip, preferring the mono font.</summary>
        public static void StyleChip(GUIStyle s)
        {
            EnsureTextures();
            s.normal.background = _chip;
            s.border = new RectOffset(12, 12, 12, 12);
            s.alignment = TextAnchor.MiddleCenter;
            s.normal.textColor = TowerTimePalette.AccentHi;
            if (Mono != null) { s.font = Mono; }
            else if (Ui != null) { s.font = Ui; }
        }

        public static void StyleLabel(GUIStyle s)
        {
            s.normal.textColor = Text;
            if (Ui != null) { s.font = Ui; }
        }

        public static void StyleLabelDim(GUIStyle s)
        {
            s.normal.textColor = TextDim;
            if (Ui != null) { s.font = Ui; }
        }

        /// <summary>HUD text: theme text color, mono font when available.</summary>
        public static void StyleHud(GUIStyle s)
        {
            s.normal.textColor = Text;
            if (Mono != null) { s.font = Mono; }
        }

        static Texture2D Rounded(Color fill, Color border)
        {
            // A 24-pixel texture with a 12-pixel RectOffset border in the styles, so GUI stretches
            // it as nine slices and the corners stay unscaled.
            const int W = 24;
            const int Radius = 6;
            const int Inner = Radius - 2;
            Texture2D t = new Texture2D(W, W, TextureFormat.RGBA32, false);
            // Point filtering keeps the pixel-drawn border crisp when the slices are stretched.
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < W; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Offset into the corner square of the nearest corner, 0 along the straight edges.
                    int dxq = x < Radius ? Radius - x : (x >= W - Radius ? x - (W - Radius - 1) : 0);
                    int dyq = y < Radius ? Radius - y : (y >= W - Radius ? y - (W - Radius - 1) : 0);
                    // Pixels outside the corner radius are transparent, which rounds the corners.
                    if (dxq * dxq + dyq * dyq > Radius * Radius)
                    {
                        t.SetPixel(x, y, Color.clear);
                        continue;
                    }
                    // The border is 2 pixels wide along the straight edges and follows the ring
                    // between radii 4 and 6 at the corners.
                    bool edge = x < 2 || y < 2 || x >= W - 2 || y >= W - 2 ||
                                dxq * dxq + dyq * dyq > Inner * Inner;
                    t.SetPixel(x, y, edge ? border : fill);
                }
            }
            t.Apply();
            return t;
        }

        static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }
    }
}
