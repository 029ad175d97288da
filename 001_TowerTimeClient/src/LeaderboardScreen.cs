/*
 * Shows a paged, ranked leaderboard in a modal window and lets the player jump from a row into a
 * visit of that player's saved tower. Open, Reload and Fetch drive the data side: Reload clears
 * the state, and Fetch asks CloudSync for one page whose callback either starts the row list or
 * extends it. OnGUI rebuilds its styles only when the scaled font size changes, then draws the
 * modal with DrawBody. DrawBody turns the metric and scope choices into reloads and then draws an
 * error, an empty state, or the rows through DrawRow. All of these share the _rows, _cursor,
 * _loading and _error fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TowerTime.SimCore;

namespace TowerTime.Client
{
    /// <summary>The ranked board. It sorts three ways (Population, Funds, Stars), over Global or Friends. Tapping a row
    /// opens that player's most recently saved tower. "Load more" fetches the next page. Fetches are read-only; see
    /// `CloudSync.FetchLeaderboard`. Names are escaped so that `<` and `>` show as `‹` and `›` rather than
    /// being read as rich-text tags.</summary>
    public sealed class LeaderboardScreen : MonoBehaviour
    {
        /// <summary>
        /// Each Awake sets this, so the most recently woken screen is the one reachable through
        /// Instance.
        /// </summary>
        public static LeaderboardScreen Instance { get; private set; }

        static readonly string[] MetricLabels = { "Population", "Funds", "Stars" };
        /// <summary>
        /// These are parallel to MetricLabels. _metric indexes both arrays, and Value switches on
        /// the same index (0 population, 1 funds, 2 star).
        /// </summary>
        static readonly string[] MetricNames  = { "population", "funds", "star" };
        static readonly string[] ScopeLabels  = { "Global", "Friends" };
        static readonly Color AltRowTint      = new Color(1f, 1f, 1f, 0.035f);
        static readonly Color MeRowTint       = new Color(0.27f, 0.49f, 0.78f, 0.18f);

        public bool IsOpen { get; private set; }

        int _metric;                                     // index into Metric* above - game-local, not persisted
        bool _friends;
        List<CloudSync.LeaderboardRow> _rows;
        string _cursor;                                  // null = no further page
        bool _loading;
        string _error;
        Vector2 _scroll;

        UiModal _modal;
        GUIStyle _rank;
        GUIStyle _rankMe;
        GUIStyle _name;
        GUIStyle _nameMeasure;
        GUIStyle _value;
        GUIStyle _chev;
        GUIStyle _button;
        GUIStyle _dim;
        string _accentHex;
        int _fontSize = -1;

        void Awake() { Instance = this; }

        void OnDestroy()
        {
            // Only clears Instance if it still points here, so destroying an older duplicate
            // leaves the newer screen registered.
            if (Instance == this) Instance = null;
        }

        /// <summary>Opens the board. It reloads only if the board has never loaded or the last attempt failed.
        /// Reloading a board that is already present would send the player back to the top of the list.</summary>
        public void Open()
        {
            IsOpen = true;
            CloudSync.Instance?.EnsureMe();
            if (_rows == null && !_loading) Reload();
        }

        public void Close() { IsOpen = false; }

        /// <summary>
        /// Clearing _rows is what makes Fetch's callback treat the next page as the first one
        /// rather than appending it. The scroll is reset so the new list starts at the top.
        /// </summary>
        void Reload()
        {
            _rows = null;
            _cursor = null;
            _error = null;
            _scroll = Vector2.zero;
            Fetch(null);
        }

        void Fetch(string cursor)
        {
            CloudSync sync = CloudSync.Instance;
            // Without a sync object, _loading stays false, so the error view with its Retry button
            // shows at once.
            if (sync == null) { _error = "cloud sync is off"; return; }
            _loading = true;
            sync.FetchLeaderboard(MetricNames[_metric], _friends ? "friends" : "global", cursor, (rows, next) =>
            {
                _loading = false;
                if (rows == null)
                {
                    // A failed first page shows the error view. A failed later page keeps the rows
                    // and the old cursor, so "Load more" simply reappears and can be tapped again.
                    if (_rows == null) _error = "couldn't load the leaderboard — check your connection";
                    return;
                }
                _error = null;
                // A null cursor means the next page starts a fresh list. Any other cursor adds the
                // page to the end of the rows already shown.
                if (_rows == null) _rows = rows; else _rows.AddRange(rows);
                _cursor = next;
            });
        }

        void OnGUI()
        {
            if (!IsOpen) return;
            // Lower GUI.depth draws over other OnGUI scripts, so the modal sits above the rest of
            // the HUD.
            GUI.depth = -100;
            float s = UiTheme.UiScale();                 // once per frame: the panel chrome and the row bodies agree
            EnsureStyles(s);
            _modal ??= new UiModal(7853);
            // When Draw returns true the screen plays a click and closes. The loaded rows stay in
            // memory for the next Open.
            if (_modal.Draw("LEADERBOARD", 560f, 720f, DrawBody, true))
            {
                SoundManager.UiClick();
                Close();
            }
        }

        void EnsureStyles(float s)
        {
            int size = Mathf.RoundToInt(14f * s);
            // Styles are rebuilt only when the rounded size changes. For example, a scale of 1.5
            // gives 21 px, and 1.52 also rounds to 21, so no rebuild happens.
            if (_rank != null && _fontSize == size) return;
            _fontSize = size;
            _accentHex = ColorUtility.ToHtmlStringRGB(TowerTimePalette.AccentHi);  // for rich-text colours
            _rank = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleRight, wordWrap = false };
            _rank.normal.textColor = UiTheme.TextDim;
            _rankMe = new GUIStyle(_rank);
            _rankMe.normal.textColor = TowerTimePalette.AccentHi;
            _name = new GUIStyle(GUI.skin.label) { fontSize = size, richText = true, alignment = TextAnchor.MiddleLeft,
                wordWrap = false, clipping = TextClipping.Clip };
            _name.normal.textColor = UiTheme.Text;
            // This is the same as _name but bold and without rich text. Ellipsis then measures the
            // visible name as it will be drawn inside the <b> tag, with no tags counted.
            _nameMeasure = new GUIStyle(_name) { fontStyle = FontStyle.Bold, richText = false };
            // The value style derives from _name, so it inherits rich text, clipping and no
            // wrapping, and only the alignment changes.
            _value = new GUIStyle(_name) { alignment = TextAnchor.MiddleRight };
            _chev = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(22f * s), alignment = TextAnchor.MiddleCenter };
            _chev.normal.textColor = UiTheme.TextDim;
            _button = new GUIStyle(GUI.skin.button) { fontSize = size, richText = true };
            _dim = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(12f * s), richText = true,
                alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _dim.normal.textColor = UiTheme.TextDim;
            UiTheme.StyleButton(_button);
            if (UiTheme.Ui != null)
            {
                _rank.font = UiTheme.Ui; _rankMe.font = UiTheme.Ui; _name.font = UiTheme.Ui; _nameMeasure.font = UiTheme.Ui;
                _value.font = UiTheme.Ui; _chev.font = UiTheme.Ui; _dim.font = UiTheme.Ui;
            }
        }

        void DrawBody()
        {
            float s = UiTheme.UiScale();
            AccountScreen.DrawNudge(s, Close);
            int prevMetric = _metric, prevScope = _friends ? 1 : 0;

            int m = UiModal.Segmented(_metric, MetricLabels, 54f * s, s);
            // While a fetch is in flight the tap is ignored. _metric keeps its old value, so the
            // segmented control snaps back on the next frame.
            if (m != prevMetric && !_loading)
            {
                SoundManager.UiClick();
                _metric = m;
                Reload();
            }
            GUILayout.Space(8f * s);
            // The friends flag is mapped to index 1 of ScopeLabels and back, so it matches the
            // order "Global", "Friends".
            int scope = UiModal.Segmented(prevScope, ScopeLabels, 54f * s, s);
            if (scope != prevScope && !_loading)
            {
                SoundManager.UiClick();
                _friends = scope == 1;
                Reload();
            }
            GUILayout.Space(10f * s);

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            // An error takes priority over any rows. In practice it is only set when no page has
            // loaded, or when cloud sync is missing.
            if (_error != null)
            {
                GUILayout.Space(28f * s);
                GUILayout.Label(_error, _dim);
                GUILayout.Space(10f * s);
                if (GUILayout.Button("Retry", _button, GUILayout.Height(48f * s)))
                {
                    SoundManager.UiClick();
                    Reload();
                }
            }
            else if (_rows == null)
            {
                GUILayout.Space(40f * s);
                // The label is blank when nothing is loading and no error is set. That state
                // should not last, because Reload always starts a fetch or sets an error.
                GUILayout.Label(_loading ? "loading the board…" : "", _dim);
            }
            else if (_rows.Count == 0)
            {
                GUILayout.Space(40f * s);
                GUILayout.Label(_friends
                    ? "no friends on the board yet\n<size=" + Mathf.RoundToInt(11f * s) + ">add neighbors by friend code — Social → Friends</size>"
                    : "no towers yet — be the first\n<size=" + Mathf.RoundToInt(11f * s) + ">save a tower with cloud sync on</size>", _dim);
            }
            else
            {
                int i = 0;
                foreach (CloudSync.LeaderboardRow row in _rows) DrawRow(row, s, i++);
                if (_cursor != null)
                {
                    GUILayout.Space(6f * s);
                    // Disabled (not just unresponsive) while a fetch is in flight - a double-tap must not issue two
                    // fetches for the same cursor and append the page twice.
                    bool wasEnabled = GUI.enabled;
                    GUI.enabled = !_loading;
                    if (GUILayout.Button(_loading ? "loading…" : "Load more", _button, GUILayout.Height(48f * s)))
                    {
                        SoundManager.UiClick();
                        Fetch(_cursor);
                    }
                    GUI.enabled = wasEnabled;
                }
            }
            GUILayout.EndScrollView();
        }

        /// <summary>Draws one leaderboard row. The "you" row has an accent tint and an accent bar on its left edge.
        /// Odd rows have a faint zebra tint. A row with a saved snapshot acts as a single tap target that opens a visit
        /// to that tower, and it shows a chevron in its right column.</summary>
        void DrawRow(CloudSync.LeaderboardRow r, float s, int index)
        {
            float rowH = 62f * s;
            Rect box = GUILayoutUtility.GetRect(0f, rowH, GUILayout.ExpandWidth(true));
            bool jump = !string.IsNullOrEmpty(r.SnapshotId);

            if (r.IsMe)
            {
                // The "you" tint replaces the zebra tint, so the player's row never carries both.
                GUI.DrawTexture(box, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, MeRowTint, 0f, 6f);
                GUI.DrawTexture(new Rect(box.x, box.y + 6f * s, 3f * s, box.height - 12f * s), Texture2D.whiteTexture,
                    ScaleMode.StretchToFill, true, 0f, UiTheme.Accent, 0f, 1.5f);
            }
            else if ((index & 1) == 1)
            {
                GUI.DrawTexture(box, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, AltRowTint, 0f, 6f);
            }
            // The invisible button is drawn before the labels, so the text paints over it. It
            // still covers the whole row for taps. Close runs before the visit starts, so the
            // board is hidden from the next frame.
            if (jump && GUI.Button(box, GUIContent.none, GUIStyle.none))
            {
                SoundManager.UiClick();
                Close();
                VisitController.Instance?.BeginVisit(r.SnapshotId, r.DisplayName);
            }

            // The body takes what's left, so it clips first when the panel narrows.
            float rankW = 44f * s, chevW = jump ? 30f * s : 8f * s, valueW = 108f * s;
            Rect rankR = new Rect(box.x + 4f * s, box.y, rankW, box.height);
            Rect chevR = new Rect(box.xMax - chevW, box.y, chevW, box.height);
            Rect valR = new Rect(chevR.x - valueW, box.y, valueW, box.height);
            float bodyX = rankR.xMax + 12f * s;
            // Worked example at s = 1 with the box from x 0 to 500: chevR starts at 470, valR at
            // 362, and the body starts at 60 and is 294 wide.
            Rect bodyR = new Rect(bodyX, box.y, valR.x - bodyX - 8f * s, box.height);
            GUI.Label(rankR, r.Rank.ToString(), r.IsMe ? _rankMe : _rank);

            // This gives an eight-digit hex colour, RGB plus alpha. The player's own accent is at
            // partial opacity, and other rows get a fixed muted grey.
            string sub = r.IsMe ? _accentHex + "b4" : "9aa3bfcc";
            // The name is shortened before it is wrapped in tags, so the ellipsis width applies to
            // visible text only.
            string nameLine = UiModal.Ellipsis(Escape(r.DisplayName) + (r.IsMe ? " (you)" : ""), _nameMeasure, bodyR.width);
            string meta = Escape(r.TowerName) + (r.SnapshotTitle.Length > 0 ? " · “" + Escape(r.SnapshotTitle) + "”" : "")
                + (r.TowerRank ? " · <color=#f0c33c>TOWER</color>" : "");
            GUI.Label(bodyR, (r.IsMe ? "<b><color=#" + _accentHex + ">" + nameLine + "</color></b>" : "<b>" + nameLine + "</b>")
                + "\n<size=" + Mathf.RoundToInt(10f * s) + "><color=#" + sub + ">" + meta + "</color></size>", _name);

            // At most five stars are drawn. A Star of 7 shows five glyphs, while Value still
            // reports "★7" under the Stars metric.
            string stars = r.Star > 0 ? new string('★', Mathf.Min(r.Star, 5)) : "—";
            GUI.Label(valR, (r.IsMe ? "<b><color=#" + _accentHex + ">" + Value(r) + "</color></b>" : "<b>" + Value(r) + "</b>")
                + "\n<size=" + Mathf.RoundToInt(10f * s) + "><color=#f0c33c>" + stars + "</color></size>", _value);
            if (jump) GUI.Label(chevR, "›", _chev);
            GUILayout.Space(2f * s);
        }

        string Value(CloudSync.LeaderboardRow r)
        {
            switch (_metric)
            {
                case 1: return Money(r.Funds);
                case 2: return "★" + r.Star;
                default: return Population(r.Population);
            }
        }

        /// <summary>
        /// Scales by the absolute value and puts the sign back in front. For example, 1500000 gives
        /// "$1.5m", -2500 gives "-$2.5k", and 999 gives "$999".
        /// </summary>
        static string Money(long v)
        {
            string neg = v < 0 ? "-" : "";
            long a = v < 0 ? -v : v;
            if (a >= 1000000) return neg + "$" + (a / 1000000f).ToString("0.#") + "m";
            if (a >= 1000) return neg + "$" + (a / 1000f).ToString("0.#") + "k";
            return neg + "$" + a;
        }

        /// <summary>
        /// Values below 1000 print as they are, and larger ones print in thousands with one
        /// decimal. For example, 999 gives "999 pop" and 12340 gives "12.3k pop".
        /// </summary>
        static string Population(int p) => p < 1000 ? p + " pop" : (p / 1000f).ToString("0.#") + "k pop";

        /// <summary>
        /// A null or empty name becomes an empty string, so callers can concatenate the result
        /// without checking.
        /// </summary>
        static string Escape(string text) => string.IsNullOrEmpty(text) ? "" : text.Replace("<", "‹").Replace(">", "›");
    }
}
