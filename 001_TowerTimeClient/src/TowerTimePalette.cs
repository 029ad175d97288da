using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// The UI palette: deep blue-slate panels stepping up in lightness from the backdrop to the
    /// pressed button, cool off-white text and one blue accent. UiTheme aliases the text and
    /// accent colours; the menu, modals and screens read the rest from here.
    /// </summary>
    public static class TowerTimePalette
    {
        // Surfaces, darkest first.
        public static readonly Color BgDeep = new Color(0.043f, 0.055f, 0.09f, 1f);
        public static readonly Color Panel = new Color(0.082f, 0.102f, 0.157f, 1f);
        public static readonly Color Panel2 = new Color(0.11f, 0.133f, 0.208f, 1f);
        public static readonly Color Surface = new Color(0.122f, 0.149f, 0.227f, 1f);
        public static readonly Color SurfaceHover = new Color(0.157f, 0.188f, 0.286f, 1f);
        public static readonly Color SurfaceActive = new Color(0.192f, 0.231f, 0.349f, 1f);

        // Edges: soft for hairlines, plain for panels, strong for buttons.
        public static readonly Color BorderSoft = new Color(0.137f, 0.165f, 0.251f, 1f);
        public static readonly Color Border = new Color(0.173f, 0.208f, 0.314f, 1f);
        public static readonly Color BorderStrong = new Color(0.231f, 0.275f, 0.404f, 1f);

        // Text matches the menu's rich-text hex colours (#dce8fa, #9aa3bf).
        public static readonly Color Text = new Color(0.863f, 0.91f, 0.98f, 1f);
        public static readonly Color TextDim = new Color(0.604f, 0.639f, 0.749f, 1f);

        public static readonly Color Accent = new Color(0.24f, 0.48f, 0.94f, 1f);
        public static readonly Color AccentHi = new Color(0.435f, 0.627f, 1f, 1f);
        public static readonly Color AccentDeep = new Color(0.165f, 0.357f, 0.753f, 1f);

        public static readonly Color StateBad = new Color(1f, 0.42f, 0.37f, 1f);
        /// <summary>Translucent backdrop laid under panels so they read off the tower.</summary>
        public static readonly Color Scrim = new Color(0.016f, 0.024f, 0.055f, 0.72f);
    }
}
