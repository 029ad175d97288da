/*
 * Lets the player view a shared tower snapshot in place of their own world, read-only, and then
 * return to it. BeginVisit starts a coroutine that gets the snapshot metadata through CloudSync,
 * downloads its blob and decodes it into a new SimWorld. It then stores the current world, camera
 * and sim speed, swaps the snapshot in and fills the banner fields. OnGUI draws the banner with
 * reaction, copy-link and exit buttons while Visiting, or a short-lived status box otherwise.
 * ExitVisit puts the stored world back, or reloads the scene when there is none, and clears the
 * static SaveManager and BuildPalette flags that the visit set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TowerTime.SimCore.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TowerTime.Client
{
    /// <summary>
    /// "Visit": while a shared tower (snapshot) is swapped in, this controller exposes the exit affordance,
    /// the reaction buttons, and per-visit state.
    /// </summary>
    public sealed class VisitController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this object, so
        /// destroying an older instance cannot wipe a newer registration.
        /// </summary>
        public static VisitController Instance { get; private set; }

        /// <summary>True while a shared tower is being viewed in place of the live world.</summary>
        public bool Visiting { get; private set; }

        /// <summary>
        /// True while BeginRoutine runs; every failure path after it is set resets it, so
        /// BeginVisit can be called again.
        /// </summary>
        private bool _busy;
        private string _status = "";
        /// <summary>
        /// Time of the last SetStatus; OnGUI shows the status for 4 seconds after it when not
        /// visiting.
        /// </summary>
        private float _statusTime;
        // Current visit.
        private string _snapshotId;
        private string _ownerName;
        private string _title;
        private int _star;
        private int _population;
        private long _funds;
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();   // reaction kind → count
        private string _myReaction;       // this device's reaction this round (null = none)
        /// <summary>
        /// True while a reaction request is in flight; it disables the reaction buttons and blocks
        /// React.
        /// </summary>
        private bool _reacting;
        /// <summary>
        /// Starts far in the past so the "Copied ✓" label, shown for 2 seconds after a copy, is not
        /// visible at start.
        /// </summary>
        private float _linkCopiedTime = -999f;
        // Memento to restore when exiting.
        private SimWorld _returnWorld;
        private Vector3 _returnCamPos;
        private float _returnCamSize;
        private int _returnSpeed = 1;

        private GUIStyle _line;
        private GUIStyle _sub;
        private GUIStyle _button;
        private GUIStyle _exit;
        private GUIStyle _panel;

        /// <summary>
        /// Parallel to ReactionLabels: OnGUI indexes both with the same i, so the two arrays must
        /// keep the same length and order.
        /// </summary>
        private static readonly string[] ReactionKinds = { "applaud", "wow", "roach" };
        private static readonly string[] ReactionLabels = { "Applaud", "Wow", "Roach" };

        void Awake()
        {
            // A scene reload, such as ExitVisit does when there is no world to restore, runs Awake
            // again and clears both static flags.
            Instance = this;
            SaveManager.Suspended = false;
            BuildPalette.Hidden = false;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Kick off a visit: fetch the snapshot, swap it into the world, show the banner.</summary>
        public void BeginVisit(string snapshotId, string ownerName)
        {
            // Ignores repeat calls during a visit or a fetch; a null owner becomes "" so OnGUI can
            // read _ownerName.Length.
            if (Visiting || _busy || string.IsNullOrEmpty(snapshotId)) return;
            StartCoroutine(BeginRoutine(snapshotId, ownerName ?? ""));
        }

        private IEnumerator BeginRoutine(string snapshotId, string ownerName)
        {
            var cs = CloudSync.Instance;
            var boot = FindObjectOfType<Bootstrap>();
            // Returns without any status message and before _busy is set when either service
            // object is missing.
            if (cs == null || boot == null) yield break;
            _busy = true;
            SetStatus("fetching tower…");

            // 1) metadata (carries the blob URL)
            JsonObject meta = null; bool metaDone = false;
            // The callback result is turned into a coroutine wait by polling a done flag once per
            // frame.
            cs.FetchSnapshot(snapshotId, (JsonObject m) => { meta = m; metaDone = true; });
            while (!metaDone) yield return null;
            if (meta == null) { _busy = false; SetStatus("couldn't fetch that tower — check your connection"); yield break; }

            string url = meta.GetString("blobUrl", "");
            string blob = null; bool blobDone = false;
            // An empty blobUrl skips the download and leaves blob null, which leads to the
            // download error below.
            if (url.Length > 0) cs.DownloadBlob(url, (string b) => { blob = b; blobDone = true; });
            else blobDone = true;
            while (!blobDone) yield return null;
            if (string.IsNullOrEmpty(blob)) { _busy = false; SetStatus("couldn't download that tower — try again"); yield break; }

            // 2) decode into a fresh world
            SimWorld w;
            try
            {
                // Decodes into new subsystem instances with the bootstrap's facility and balance
                // data; any exception is reported as a load failure.
                w = SimWorld.LoadFromJson(blob, new TowerTime.SimCore.Transit.TransitSystem(), new TowerTime.SimCore.People.PeopleSystem(),
                                          new TowerTime.SimCore.Facilities.FacilitySystem(), new TowerTime.SimCore.Economy.EconomySystem(),
                                          boot.FacilitiesJson, boot.BalanceJson);
            }
            catch (Exception e) { Debug.LogException(e); _busy = false; SetStatus("that tower couldn't be loaded (version mismatch?)"); yield break; }

            // 3) swap: remember the current world + camera, save the current world first if one is open.
            bool homeWasNone = !boot.IsPlaying;
            var sm = FindObjectOfType<SaveManager>();
            // The open world is saved before the swap; with no world playing, the visit shell is
            // entered instead and _returnWorld stays null.
            if (!homeWasNone && sm != null) sm.AutoSave(isLifecycle: true);
            if (homeWasNone) boot.EnterVisitShell();
            _returnWorld = homeWasNone ? null : boot.World;
            var host = FindObjectOfType<SimHost>();
            // This return happens before the static flags are set or the world is replaced.
            if (host == null) { _busy = false; SetStatus("visit failed — no sim host"); yield break; }
            _returnSpeed = host.SpeedIndex;
            var cam = Camera.main;
            if (cam != null) { _returnCamPos = cam.transform.position; _returnCamSize = cam.orthographicSize; }

            // Set only after the snapshot decoded and a host was found, so failed attempts never
            // leave these flags set.
            SaveManager.Suspended = true;
            BuildPalette.Hidden = true;        // read-only: no building
            boot.ReplaceWorld(w);
            // ReplaceWorld is followed by NotifyWorldReplaced both here and in ExitVisit.
            host.NotifyWorldReplaced();
            host.SetSpeedIndex(1);             // play at 1x
            FrameCameraOn(w);

            // 4) banner state
            _snapshotId = snapshotId;
            _ownerName = ownerName;
            _title = meta.GetString("title", "");
            _star = meta.GetInt("star", 0);
            _population = meta.GetInt("population", 0);
            _funds = meta.GetLong("funds", 0);
            _counts.Clear();
            _myReaction = null;
            _linkCopiedTime = -999f;
            // Each row carries a kind and a count; a row that throws is skipped, and a missing
            // kind is stored under "".
            var rx = meta.GetArray("reactions");
            if (rx != null)
                for (int i = 0; i < rx.Count; i++)
                {
                    try { var o = rx[i].AsObject(); _counts[o.GetString("kind", "")] = o.GetInt("count", 0); }
                    catch (Exception) { /* skip malformed rows */ }
                }

            // Set last, so the banner appears only once every field above is filled.
            Visiting = true;
            _busy = false;
            SetStatus("");
        }

        /// <summary>Close the shared tower and restore the player's own world (or reload if there isn't one to restore).</summary>
        public void ExitVisit()
        {
            if (!Visiting) return;
            // The flags are cleared before restoring, so they are cleared even when the scene
            // reload path is taken.
            Visiting = false;
            SaveManager.Suspended = false;
            BuildPalette.Hidden = false;

            var boot = FindObjectOfType<Bootstrap>();
            var host = FindObjectOfType<SimHost>();
            // A restore needs the stored world plus both scene objects; if any is missing, the
            // scene reloads instead.
            if (_returnWorld != null && boot != null && host != null)
            {
                boot.ReplaceWorld(_returnWorld);
                host.NotifyWorldReplaced();
                host.SetSpeedIndex(_returnSpeed);
                var cam = Camera.main;
                if (cam != null) { cam.transform.position = _returnCamPos; cam.orthographicSize = _returnCamSize; }
                _returnWorld = null;   // memento consumed
            }
            else
            {
                // No prior world to restore: reload the scene.
                SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
            }
        }

        private static void FrameCameraOn(SimWorld world)
        {
            var cam = Camera.main;
            if (cam == null) return;
            // With a half-height of 30 the camera sits at (60, 16.5, -10) with orthographic size 30.
            float halfHeight = 30f;
            cam.orthographicSize = halfHeight;
            cam.transform.position = new Vector3(60f, halfHeight * 0.55f, -10f);
        }

        // ------------------------------------------------------------------ HUD

        void OnGUI()
        {
            float s = UiTheme.UiScale();
            EnsureStyles(s);
            // safeArea has a bottom-left origin while IMGUI uses top-left, hence the conversion
            // below; for example, height 2436 and yMax 2392 give top 44.
            Rect safe = Screen.safeArea;
            // Anchor below the top safe-area edge.
            float top = Screen.height - safe.yMax;

            if (!Visiting)
            {
                // No banner — just transient errors when not visiting.
                if (_status.Length > 0 && Time.unscaledTime - _statusTime < 4f)
                {
                    // The box width is the smaller of 90% of the safe width and 420*s, and the box
                    // is centred within the safe area.
                    float w = Mathf.Min(safe.width * 0.9f, 420f * s);
                    GUI.Box(new Rect(safe.x + (safe.width - w) / 2f, top + 8 * s, w, 34f * s), _status, _panel);
                    GUI.Label(new Rect(safe.x + (safe.width - w) / 2f, top + 8 * s, w, 34f * s), _status, _sub);
                }
                return;
            }

            // For example, with s=1 and a safe width of 800, bw=min(768,640)=640 and the banner
            // starts 80 px inside the safe area.
            float bw = Mathf.Min(safe.width * 0.96f, 640f * s);
            float bh = 100f * s;
            var banner = new Rect(safe.x + (safe.width - bw) / 2f, top + 8 * s, bw, bh);
            GUI.Box(banner, GUIContent.none, _panel);
            GUILayout.BeginArea(new Rect(banner.x + 10 * s, banner.y + 6 * s, banner.width - 20 * s, banner.height - 12 * s));

            // _line renders rich text, so owner and title pass through Escape to stop angle
            // brackets from being read as tags.
            string who = _ownerName.Length > 0 ? Escape(_ownerName) + "'s " : "";
            GUILayout.Label("<b>VISITING</b> — " + who + "“" + Escape(_title) + "”  ·  ★" + _star + " · " + FormatPop(_population) + " · " + FormatMoney(_funds) + "  <color=#9aa3bfcc>(read-only)</color>", _line);

            GUILayout.BeginHorizontal();
            // The previous GUI.enabled value is restored after the loop, so only the reaction
            // buttons are disabled during a request.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = !_reacting;
            for (int i = 0; i < ReactionKinds.Length; i++)
            {
                string kind = ReactionKinds[i];
                // For a kind with no entry, TryGetValue leaves n at 0 and the label gets no count
                // suffix.
                int n; _counts.TryGetValue(kind, out n);
                bool mine = kind == _myReaction;
                string label = (mine ? "✓ " : "") + ReactionLabels[i] + (n > 0 ? " (" + n + ")" : "");
                if (GUILayout.Button(label, _button, GUILayout.Height(40f * s)))
                {
                    SoundManager.UiClick();
                    React(kind);
                }
                GUILayout.Space(4 * s);
            }
            GUI.enabled = wasEnabled;

            GUILayout.FlexibleSpace();
            string linkLabel = (Time.unscaledTime - _linkCopiedTime < 2f) ? "Copied ✓" : "Copy Link";
            if (GUILayout.Button(linkLabel, _button, GUILayout.Width(104f * s), GUILayout.Height(40f * s)))
            {
                SoundManager.UiClick();
                // The clipboard gets the share URL built from the current snapshot id.
                GUIUtility.systemCopyBuffer = CloudSync.ShareUrl(_snapshotId);
                _linkCopiedTime = Time.unscaledTime;
            }
            GUILayout.Space(6 * s);
            if (GUILayout.Button("Exit Visit", _exit, GUILayout.Width(110f * s), GUILayout.Height(40f * s)))
            {
                SoundManager.UiClick();
                // ExitVisit runs mid-layout; the End calls below still run, so the layout stays
                // balanced this frame.
                ExitVisit();
            }
            GUILayout.EndHorizontal();

            GUILayout.EndArea();
        }

        /// <summary>
        /// Allows one request at a time. On success, the reacted kind is marked as this device's
        /// and all counts are replaced by the server's list. On a null result, the previous counts
        /// and _myReaction are kept.
        /// </summary>
        private void React(string kind)
        {
            var cs = CloudSync.Instance;
            if (cs == null || _reacting) return;
            _reacting = true;
            cs.React(_snapshotId, kind, (List<JsonObject> counts) =>
            {
                _reacting = false;
                if (counts == null) { SetStatus("reaction didn't send — check your connection"); return; }
                _myReaction = kind;
                _counts.Clear();
                foreach (var o in counts) _counts[o.GetString("kind", "")] = o.GetInt("count", 0);
            });
        }

        // ------------------------------------------------------------------ styles / formatting

        private int _fontSize = -1;
        /// <summary>
        /// Styles are rebuilt only when the rounded font size changes; for example, s=1 gives 13
        /// and s=2 gives 26.
        /// </summary>
        private void EnsureStyles(float s)
        {
            int size = Mathf.RoundToInt(13f * s);
            if (_line != null && _fontSize == size) return;
            _fontSize = size;
            _line = new GUIStyle(GUI.skin.label) { fontSize = size, richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            _sub = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11f * s), richText = true, alignment = TextAnchor.MiddleCenter };
            _button = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(12f * s), richText = true };
            // _exit copies _button before StyleButton runs, then gets StylePrimary instead.
            _exit = new GUIStyle(_button);
            _panel = new GUIStyle();
            UiTheme.StyleButton(_button);
            UiTheme.StylePrimary(_exit);
            UiTheme.StyleModalPanel(_panel);
            _line.normal.textColor = UiTheme.Text;
            _sub.normal.textColor = UiTheme.TextDim;
            if (UiTheme.Ui != null) { _line.font = UiTheme.Ui; _sub.font = UiTheme.Ui; }
        }

        /// <summary>
        /// Null becomes "" and the timestamp starts the 4-second display window; non-empty messages
        /// are also logged.
        /// </summary>
        private void SetStatus(string s) { _status = s ?? ""; _statusTime = Time.unscaledTime; if (_status.Length > 0) Debug.Log("[TowerTime] visit: " + _status); }

        /// <summary>
        /// For example, 1500 gives "1.5k pop" and 999 gives "999 pop".
        /// </summary>
        private static string FormatPop(int p) { return p >= 1000 ? (p / 1000f).ToString("0.#") + "k pop" : p + " pop"; }
        /// <summary>
        /// The sign is split off and the magnitude scaled; for example, -2500000 gives "-$2.5m" and
        /// 1200 gives "$1.2k".
        /// </summary>
        private static string FormatMoney(long v)
        {
            string sign = v < 0 ? "-" : "";
            long a = v < 0 ? -v : v;
            if (a >= 1000000) return sign + "$" + (a / 1000000f).ToString("0.#") + "m";
            if (a >= 1000) return sign + "$" + (a / 1000f).ToString("0.#") + "k";
            return sign + "$" + a;
        }
        /// <summary>
        /// Angle brackets become single guillemets, so the text looks the same but cannot form
        /// rich-text tags.
        /// </summary>
        private static string Escape(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            return t.Replace("<", "‹").Replace(">", "›");
        }
    }
}
