/*
 * Runs the in-game social panel as an immediate-mode GUI. It is drawn only while open and pulls
 * friends, gallery pages and the feed from the CloudSync singleton through callbacks. Each fetch
 * keeps an in-flight flag and a cached list, so re-opening a tab or repainting a frame does not
 * re-request. Callbacks only write fields, and the next OnGUI pass renders them. Feed timestamps
 * are compared against CloudSync.LastSeenFeedAt to produce the static Unread count, which stays
 * valid even while the panel is closed. Publishing is offered only while PublishAvailable holds,
 * and that is re-checked every frame.
 */
using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;
using UnityEngine;

namespace TowerTime.Client
{
    // The social/cloud panel: your friend code, the friends/neighbors list with add/remove/block,
    // the global gallery, the activity feed (publishes and reactions), and publishing a snapshot
    // of the tower being played. The panel exists whether or not you're signed in — it shows a
    // nudge from the account screen at the top when there's no account.
    public sealed class SocialScreen : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this component, so a
        /// second instance being destroyed cannot null out a live one.
        /// </summary>
        public static SocialScreen Instance { get; private set; }

        /// <summary>
        /// Gates OnGUI entirely; when false nothing is drawn, but pending callbacks still land in
        /// the fields below.
        /// </summary>
        private bool _open;
        private int _tab;                         // 0 friends · 1 gallery · 2 feed · 3 publish
        /// <summary>
        /// Shared by all tabs and reset to the top on Open and on every tab switch, so one tab's
        /// scroll offset never carries into another.
        /// </summary>
        private Vector2 _scroll;

        // friends tab
        private string _myCode;                   // null until fetched
        /// <summary>
        /// In-flight guard for FetchFriendCode; while true, LoadFriends will not start a second
        /// request even when forced.
        /// </summary>
        private bool _loadingCode;
        private string _codeEntry = "";
        private string _friendMsg;                // transient status line under the add row
        /// <summary>
        /// True between AddFriendClicked and its callback; it disables the Add button and swaps its
        /// label to an ellipsis.
        /// </summary>
        private bool _addingFriend;
        private List<JsonObject> _neighbors;      // null until first load
        private bool _loadingNeighbors;
        private string _neighborsError;
        private string _confirmBlockId;           // inline two-step confirm for the Block button

        // gallery tab
        private List<JsonObject> _gallery;        // null until first load
        /// <summary>
        /// Opaque token from the last gallery page; passed back to FetchGallery to get the next
        /// page, and a non-null value is what shows the Load more button.
        /// </summary>
        private string _galleryCursor;            // null when exhausted
        private bool _loadingGallery;
        private string _galleryError;

        // feed tab (also the source of the TopBar badge)
        private List<JsonObject> _feed;
        private bool _loadingFeed;
        private string _feedError;
        /// <summary>
        /// Separate from _loadingFeed so a silent badge refresh and a visible feed load track their
        /// own requests.
        /// </summary>
        private bool _badgeFetching;

        // publish tab — title defaults to the active save's name the first time the tab loads
        private string _pubTitle;
        private string _pubMsg;                   // transient status from the publish call
        private bool _publishing;
        /// <summary>
        /// Status line for the share row, such as link copied; cleared on Open and whenever a new
        /// publish starts.
        /// </summary>
        private string _shareMsg;

        // Unread count for the TopBar badge — computed against CloudSync.LastSeenFeedAt whenever the
        // feed is fetched, cleared to 0 when the feed tab is actually open.
        public static int Unread { get; private set; }

        // modal
        private UiModal _modal;

        /// <summary>
        /// Built lazily in EnsureStyles because GUI.skin is only usable inside OnGUI.
        /// </summary>
        private GUIStyle _row, _sub, _button, _danger, _dim, _field, _codeChip;

        public bool IsOpen => _open;

        /// <summary>
        /// Last Awake wins, so with two instances in a scene Instance refers to the most recently
        /// woken one.
        /// </summary>
        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Resets every transient status line and any pending block confirmation, so stale messages
        /// from a previous session are not shown. EnsureMe is asked of CloudSync before loading.
        /// </summary>
        public void Open()
        {
            _open = true;
            CloudSync.Instance?.EnsureMe();
            _friendMsg = null;
            _pubMsg = null;
            _shareMsg = null;
            _confirmBlockId = null;
            _scroll = Vector2.zero;
            // The Publish tab may have been left selected while a tower was playing; if publishing
            // no longer applies, the panel falls back to Friends instead of opening on a tab that
            // will not be listed.
            if (_tab == 3 && !PublishAvailable(out _, out _)) _tab = 0;
            LoadTab();
        }

        public void Close()
        {
            _open = false;
        }

        // Silent feed fetch (no status shown) so the TopBar chip can show "Feed · N" without the
        // player ever opening this panel first.
        public void RefreshBadge()
        {
            CloudSync cs = CloudSync.Instance;
            // Skips quietly when cloud sync is off or a badge fetch is already pending; there is
            // no status or error path here.
            if (cs == null || !cs.Enabled || _badgeFetching) return;
            _badgeFetching = true;
            cs.FetchFeed(items =>
            {
                _badgeFetching = false;
                // A failed fetch leaves the cached feed, its error and the badge count untouched.
                if (items == null) return;
                _feed = items;
                _feedError = null;
                string seen = cs.LastSeenFeedAt;
                int unread = 0;
                foreach (JsonObject it in items)
                    if (string.CompareOrdinal(it.GetString("at", ""), seen) > 0) unread++;
                // Unlike LoadFeed, this never advances the seen cursor, so the badge persists
                // until the Feed tab is actually viewed.
                Unread = unread;
            });
        }

        private void LoadTab()
        {
            // Friends re-checks both of its fetches, Gallery loads only when nothing is cached,
            // Feed always refetches, and Publish only seeds the default title.
            switch (_tab)
            {
                case 0: LoadFriends(false); break;
                case 1: if (_gallery == null) LoadGallery(null); break;
                case 2: LoadFeed(); break;
                case 3: if (_pubTitle == null) _pubTitle = DefaultPublishTitle(); break;
            }
        }

        /// <summary>
        /// Runs two independent requests, the player's own code and the neighbor list. Each starts
        /// only when missing or forced, and never while its own request is pending.
        /// </summary>
        private void LoadFriends(bool force)
        {
            CloudSync cs = CloudSync.Instance;
            if (cs == null) return;
            if ((_myCode == null || force) && !_loadingCode)
            {
                _loadingCode = true;
                cs.FetchFriendCode(code =>
                {
                    _loadingCode = false;
                    // An empty or null code is ignored, so an earlier good code stays visible
                    // after a failed refresh.
                    if (!string.IsNullOrEmpty(code)) _myCode = code;
                });
            }
            if ((_neighbors == null || force) && !_loadingNeighbors)
            {
                _loadingNeighbors = true;
                _neighborsError = null;
                cs.FetchNeighbors(list =>
                {
                    _loadingNeighbors = false;
                    // On failure the previous list is kept but the error is set, and DrawFriends
                    // checks the error first, so the error and Retry replace the list until a
                    // later load succeeds.
                    if (list == null) { _neighborsError = "couldn't load neighbors — check your connection"; return; }
                    _neighbors = list;
                });
            }
        }

        /// <summary>
        /// A null cursor requests the first page and replaces the list; a non-null cursor appends
        /// the next page. Only one gallery request runs at a time.
        /// </summary>
        private void LoadGallery(string cursor)
        {
            CloudSync cs = CloudSync.Instance;
            if (cs == null || _loadingGallery) return;
            _loadingGallery = true;
            _galleryError = null;
            cs.FetchGallery(cursor, (items, next) =>
            {
                _loadingGallery = false;
                if (items == null)
                {
                    // A failed later page is silent; the error only appears when there is nothing
                    // to show at all.
                    if (_gallery == null) _galleryError = "couldn't load the gallery — check your connection";
                    return;
                }
                // Replaces rather than appends when the list was cleared, for example after a
                // publish, even if an old cursor was passed in.
                if (cursor == null || _gallery == null) _gallery = items;
                else _gallery.AddRange(items);
                // A null next cursor marks the end, which hides Load more.
                _galleryCursor = next;
            });
        }

        private void LoadFeed()
        {
            CloudSync cs = CloudSync.Instance;
            if (cs == null || _loadingFeed) return;
            _loadingFeed = true;
            _feedError = null;
            cs.FetchFeed(items =>
            {
                _loadingFeed = false;
                // As with the gallery, a failed refresh over an existing feed keeps the old items
                // and shows no error.
                if (items == null) { if (_feed == null) _feedError = "couldn't load the feed — check your connection"; return; }
                _feed = items;
                // The fetch is asynchronous, so the tab is re-checked at callback time; if the
                // player has closed the panel or switched tabs, the items stay unread for the
                // badge.
                if (_open && _tab == 2) MarkFeedSeen();
            });
        }

        // Advances the local "seen" cursor to the newest item's `at` we currently know about and
        // clears the badge — only called while the Feed tab is actually showing.
        private void MarkFeedSeen()
        {
            CloudSync cs = CloudSync.Instance;
            if (cs == null) return;
            // Starts from the stored cursor and takes the maximum, so the cursor only moves
            // forward even if the fetched feed holds only older items.
            string seen = cs.LastSeenFeedAt;
            if (_feed != null)
                foreach (JsonObject it in _feed)
                {
                    string at = it.GetString("at", "");
                    if (string.CompareOrdinal(at, seen) > 0) seen = at;
                }
            // An empty result, with no cursor and no timestamps, is not written back, but the
            // badge is cleared either way.
            if (!string.IsNullOrEmpty(seen)) cs.LastSeenFeedAt = seen;
            Unread = 0;
        }

        // Publishing's enabled-state: cloud sync ON · a tower is actively playing · the playing
        // tower slot is cloud-linked. `boot`/`saves` come back as the scene's Bootstrap/SaveManager
        // instances so the caller can read them without a second FindObjectOfType pass.
        private static bool PublishAvailable(out Bootstrap boot, out SaveManager saves)
        {
            // Both lookups happen on every call, and DrawBody calls this once per GUI event, so
            // the out values always reflect the current scene.
            boot = FindObjectOfType<Bootstrap>();
            saves = FindObjectOfType<SaveManager>();
            CloudSync cs = CloudSync.Instance;
            if (cs == null || !cs.Enabled || boot == null || !boot.IsPlaying || saves == null || !saves.HasActiveSlot)
                return false;
            // The slot's metadata is read from SaveManager by the active id; a missing meta counts
            // as not linked.
            SaveManager.SlotMeta meta = SaveManager.ReadMeta(saves.ActiveId);
            return meta != null && meta.CloudLinked;
        }

        private static string DefaultPublishTitle()
        {
            SaveManager saves = FindObjectOfType<SaveManager>();
            // Falls back to a fixed title when no SaveManager is present or the active save has no
            // name.
            return saves != null && !string.IsNullOrEmpty(saves.ActiveName) ? saves.ActiveName : "My Tower";
        }

        // ------------------------------------------------------------------

        private void OnGUI()
        {
            if (!_open) return;
            // A lower GUI.depth draws in front of other OnGUI components, keeping the panel above
            // the HUD.
            GUI.depth = -100;
            float s = UiTheme.UiScale();
            EnsureStyles(s);
            // The modal is created on first draw; the integer is handed to UiModal as is.
            if (_modal == null) _modal = new UiModal(20673);
            // Draw returns true when the modal's close control is used, and the body is rendered
            // through the DrawBody callback.
            if (_modal.Draw("SOCIAL", 600f, 760f, DrawBody, true))
            {
                SoundManager.UiClick();
                Close();
            }
        }

        private int _fontSize = -1;
        private void EnsureStyles(float s)
        {
            // Base size 14 scaled by UI scale, for example scale 1.5 gives 21. Styles are rebuilt
            // only when this rounded size changes.
            int fs = Mathf.RoundToInt(14f * s);
            if (_row != null && _fontSize == fs) return;
            _fontSize = fs;
            _row = new GUIStyle(GUI.skin.label) { fontSize = fs, richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            _sub = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(11f * s), richText = true, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            _dim = new GUIStyle(_sub) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(12f * s) };
            _button = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(12f * s), richText = true };
            _danger = new GUIStyle(_button);
            _field = new GUIStyle(GUI.skin.textField) { fontSize = fs };
            _codeChip = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(21f * s), fontStyle = FontStyle.Bold };
            UiTheme.StyleButton(_button);
            UiTheme.StyleDanger(_danger);
            // The text field deliberately reuses the button styling helper, giving it the same
            // look as the buttons beside it.
            UiTheme.StyleButton(_field);
            UiTheme.StyleChip(_codeChip);
            _row.normal.textColor = UiTheme.Text;
            _sub.normal.textColor = UiTheme.TextDim;
            _dim.normal.textColor = UiTheme.TextDim;
            // The custom UI font is applied only to label styles; buttons and the field keep
            // whatever the theme helpers set.
            if (UiTheme.Ui != null)
            {
                _row.font = UiTheme.Ui;
                _sub.font = UiTheme.Ui;
                _dim.font = UiTheme.Ui;
            }
        }

        private void DrawBody()
        {
            float s = UiTheme.UiScale();
            // The account nudge sits above the tabs and is given Close, so acting on it can
            // dismiss this panel.
            AccountScreen.DrawNudge(s, Close);
            bool canPublish = PublishAvailable(out _, out _);
            // Re-checked every frame because the tower can stop playing or cloud sync can be
            // switched off while the panel is open, and the tab array below shrinks to three
            // entries.
            if (_tab == 3 && !canPublish) _tab = 0;
            string feedLabel = Unread > 0 ? "Feed · " + Unread : "Feed";
            string[] tabs = canPublish
                ? new[] { "Friends", "Gallery", feedLabel, "Publish" }
                : new[] { "Friends", "Gallery", feedLabel };
            // Segmented returns the index of the clicked tab; indices match the _tab numbering
            // because Publish is always the last entry.
            int picked = UiModal.Segmented(_tab, tabs, 54f * s, s);
            if (picked != _tab)
            {
                SoundManager.UiClick();
                _tab = picked;
                _scroll = Vector2.zero;
                LoadTab();
                // With a cached feed the badge clears at once; LoadFeed's callback marks again
                // once fresh items arrive.
                if (picked == 2 && _feed != null) MarkFeedSeen();
            }
            GUILayout.Space(10f * s);

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            switch (_tab)
            {
                case 0: DrawFriends(s); break;
                case 1: DrawGallery(s); break;
                case 2: DrawFeed(s); break;
                case 3: DrawPublish(s); break;
            }
            GUILayout.EndScrollView();
        }

        private void DrawFriends(float s)
        {
            UiModal.Eyebrow("YOUR FRIEND CODE", s);
            GUILayout.Space(6f * s);
            GUILayout.BeginHorizontal();
            // Shows the code, an ellipsis while it is loading, or a dash when it could not be
            // fetched.
            GUILayout.Label(_myCode ?? (_loadingCode ? "…" : "—"), _codeChip, GUILayout.ExpandWidth(true), GUILayout.Height(54f * s));
            GUILayout.Space(8f * s);
            // GUI.enabled is global state, so it is saved and restored around each disabled button
            // to avoid greying out everything drawn after it.
            bool was = GUI.enabled;
            GUI.enabled = _myCode != null;
            if (GUILayout.Button("Copy", _button, GUILayout.Width(96f * s), GUILayout.Height(54f * s)))
            {
                SoundManager.UiClick();
                GUIUtility.systemCopyBuffer = _myCode;
                _friendMsg = "code copied";
            }
            GUI.enabled = was;
            GUILayout.EndHorizontal();
            GUILayout.Space(4f * s);
            GUILayout.Label("share it — friends who add it see your published towers", _sub);
            // Offered only when there is no code and no request pending, so a click cannot stack
            // requests.
            if (_myCode == null && !_loadingCode && GUILayout.Button("Retry", _button, GUILayout.Height(44f * s)))
            {
                SoundManager.UiClick();
                LoadFriends(force: true);
            }

            GUILayout.Space(14f * s);
            UiModal.Eyebrow("ADD A NEIGHBOR", s);
            GUILayout.Space(6f * s);
            GUILayout.BeginHorizontal();
            _codeEntry = GUILayout.TextField(_codeEntry ?? "", _field, GUILayout.ExpandWidth(true), GUILayout.Height(54f * s));
            GUILayout.Space(8f * s);
            was = GUI.enabled;
            // The trimmed length only gates the button; AddFriendClicked sends the entry exactly
            // as typed.
            GUI.enabled = !_addingFriend && (_codeEntry ?? "").Trim().Length >= 8;
            if (GUILayout.Button(_addingFriend ? "…" : "Add", _button, GUILayout.Width(96f * s), GUILayout.Height(54f * s)))
            {
                SoundManager.UiClick();
                AddFriendClicked();
            }
            GUI.enabled = was;
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_friendMsg))
            {
                GUILayout.Space(4f * s);
                GUILayout.Label(_friendMsg, _sub);
            }

            GUILayout.Space(14f * s);
            UiModal.Eyebrow("NEIGHBORS", s);
            GUILayout.Space(6f * s);
            // Neighbor states are checked in order: error with Retry, not loaded yet, empty, then
            // one row per neighbor.
            if (_neighborsError != null)
            {
                GUILayout.Label(_neighborsError, _dim);
                GUILayout.Space(6f * s);
                if (GUILayout.Button("Retry", _button, GUILayout.Height(44f * s))) { SoundManager.UiClick(); LoadFriends(force: true); }
                return;
            }
            if (_neighbors == null)
            {
                GUILayout.Label(_loadingNeighbors ? "loading…" : "", _dim);
                return;
            }
            if (_neighbors.Count == 0)
            {
                GUILayout.Label("nobody yet — swap friend codes to follow each other's towers", _dim);
                return;
            }
            foreach (JsonObject n in _neighbors)
                DrawNeighborRow(n, s);
        }

        private void AddFriendClicked()
        {
            CloudSync cs = CloudSync.Instance;
            if (cs == null) return;
            _addingFriend = true;
            _friendMsg = null;
            // The callback receives an HTTP-style status and, on success, the added neighbor's
            // object.
            cs.AddFriend(_codeEntry, (status, neighbor) =>
            {
                _addingFriend = false;
                switch (status)
                {
                    case 200:
                        // Covers both a null neighbor and a missing displayName by falling back to
                        // a generic word.
                        _friendMsg = "now following " + (neighbor?.GetString("displayName", "them") ?? "them");
                        _codeEntry = "";
                        // A forced reload refetches both the code and the list, so the new
                        // neighbor shows up in the list.
                        LoadFriends(force: true);
                        break;
                    case 400: _friendMsg = "that code doesn't look right — the format is TT-XXXX-XXXX"; break;
                    case 403: _friendMsg = "you can't add this player"; break;
                    case 404: _friendMsg = "no player has that code — double-check it"; break;
                    case 429: _friendMsg = "follow limit reached for today — try again tomorrow"; break;
                    // Any status not listed above, including failures that never reached the
                    // server, gets the generic offline message.
                    default: _friendMsg = "couldn't reach the cloud — try again when online"; break;
                }
            });
        }

        private void DrawNeighborRow(JsonObject n, float s)
        {
            string id = n.GetString("accountId", "");
            // Display names are escaped before being placed inside rich-text markup, so a name
            // containing angle brackets cannot open or close tags.
            string name = Escape(n.GetString("displayName", "Guest"));
            JsonObject snap = n.GetObject("latestSnapshot");
            string snapLine = snap == null
                ? "nothing published yet"
                : "“" + Escape(snap.GetString("title", "")) + "” · ★" + snap.GetInt("star", 0) + " · " + FormatPop(snap.GetInt("population", 0));

            // Only the row whose account id matches the pending confirmation draws the inline
            // prompt, so at most one row is in confirm state at a time.
            if (_confirmBlockId == id)
            {
                GUILayout.BeginHorizontal(GUILayout.Height(44f * s));
                GUILayout.Label("Block <b>" + name + "</b>? They vanish from your lists both ways.", _row, GUILayout.ExpandWidth(true));
                if (GUILayout.Button("Block", _danger, GUILayout.Width(72f * s), GUILayout.Height(40f * s)))
                {
                    SoundManager.UiClick();
                    // The confirmation is cleared before the request so the row returns to normal
                    // while the block is in flight; the result shows in the friends status line.
                    _confirmBlockId = null;
                    CloudSync.Instance?.BlockAccount(id, ok =>
                    {
                        _friendMsg = ok ? "blocked" : "couldn't block — try again online";
                        LoadFriends(force: true);
                    });
                }
                if (GUILayout.Button("Keep", _button, GUILayout.Width(64f * s), GUILayout.Height(40f * s)))
                {
                    SoundManager.UiClick();
                    _confirmBlockId = null;
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(4f * s);
                return;
            }

            GUILayout.BeginHorizontal(GUILayout.Height(44f * s));
            GUILayout.Label("<b>" + name + "</b>\n<size=" + Mathf.RoundToInt(10f * s) + "><color=#9aa3bfcc>" + snapLine + "</color></size>", _row, GUILayout.ExpandWidth(true));
            // Visit is offered only when the neighbor has a latest snapshot; the snapshot's own id
            // is what gets visited.
            if (snap != null && GUILayout.Button("Visit", _button, GUILayout.Width(64f * s), GUILayout.Height(40f * s)))
            {
                SoundManager.UiClick();
                StartVisit(snap.GetString("id", ""), name);
            }
            if (GUILayout.Button("Remove", _button, GUILayout.Width(80f * s), GUILayout.Height(40f * s)))
            {
                SoundManager.UiClick();
                // The result flag is ignored, and the list is reloaded either way so it reflects
                // the server state.
                CloudSync.Instance?.RemoveFriend(id, _ => LoadFriends(force: true));
            }
            if (GUILayout.Button("Block", _danger, GUILayout.Width(64f * s), GUILayout.Height(40f * s)))
            {
                SoundManager.UiClick();
                _confirmBlockId = id;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f * s);
        }

        private void DrawGallery(float s)
        {
            if (_galleryError != null)
            {
                GUILayout.Space(12f * s);
                GUILayout.Label(_galleryError, _dim);
                GUILayout.Space(6f * s);
                if (GUILayout.Button("Retry", _button, GUILayout.Height(44f * s))) { SoundManager.UiClick(); LoadGallery(null); }
                return;
            }
            if (_gallery == null) { GUILayout.Label(_loadingGallery ? "loading…" : "", _dim); return; }
            if (_gallery.Count == 0) { GUILayout.Label("no towers published yet — be the first (Publish tab, in-game)", _dim); return; }

            foreach (JsonObject row in _gallery)
            {
                string owner = row.GetString("ownerName", "");
                // The owner segment is dropped when ownerName is missing, and the verified tag is
                // appended only when the row's verified flag is true.
                string line = (owner.Length > 0 ? "by " + Escape(owner) + " · " : "")
                    + "★" + row.GetInt("star", 0)
                    + " · " + FormatPop(row.GetInt("population", 0))
                    + " · " + FormatMoney(row.GetLong("funds", 0L))
                    + (row.GetBool("verified", false) ? " · <color=#7fd4ff>verified</color>" : "");
                GUILayout.BeginHorizontal(GUILayout.Height(44f * s));
                GUILayout.Label("<b>“" + Escape(row.GetString("title", "")) + "”</b>\n<size=" + Mathf.RoundToInt(10f * s) + "><color=#9aa3bfcc>" + line + "</color></size>",
                    _row, GUILayout.ExpandWidth(true));
                if (GUILayout.Button("Visit", _button, GUILayout.Width(64f * s), GUILayout.Height(40f * s)))
                {
                    SoundManager.UiClick();
                    // The owner name is passed unescaped here, while neighbor and feed rows pass
                    // the escaped name.
                    StartVisit(row.GetString("id", ""), owner);
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(4f * s);
            }
            if (_galleryCursor != null)
            {
                bool was = GUI.enabled;
                // Disabled while any gallery request is pending, matching LoadGallery's own guard.
                GUI.enabled = !_loadingGallery;
                if (GUILayout.Button(_loadingGallery ? "loading…" : "Load more", _button, GUILayout.Height(48f * s)))
                {
                    SoundManager.UiClick();
                    LoadGallery(_galleryCursor);
                }
                GUI.enabled = was;
            }
        }

        private void DrawFeed(float s)
        {
            if (_feedError != null)
            {
                GUILayout.Space(12f * s);
                GUILayout.Label(_feedError, _dim);
                GUILayout.Space(6f * s);
                if (GUILayout.Button("Retry", _button, GUILayout.Height(44f * s))) { SoundManager.UiClick(); LoadFeed(); }
                return;
            }
            if (_feed == null) { GUILayout.Label(_loadingFeed ? "loading…" : "", _dim); return; }
            if (_feed.Count == 0) { GUILayout.Label("nothing while you were away — publish a tower or add neighbors", _dim); return; }

            foreach (JsonObject it in _feed)
            {
                string from = Escape(it.GetString("fromDisplayName", "Someone"));
                string title = Escape(it.GetString("snapshotTitle", ""));
                // Reaction items read "X reacted <kind> to …"; everything else is a publish.
                string line = it.GetString("type", "") == "reaction"
                    ? "<b>" + from + "</b> reacted <i>" + Escape(it.GetString("kind", "")) + "</i> to “" + title + "”"
                    : "<b>" + from + "</b> published “" + title + "”";
                string at = it.GetString("at", "");
                // Keeps only the first ten characters of the timestamp, for example the date
                // portion of a date-time string; shorter values are shown whole.
                if (at.Length >= 10) at = at.Substring(0, 10);
                GUILayout.BeginHorizontal(GUILayout.Height(40f * s));
                GUILayout.Label(line + "\n<size=" + Mathf.RoundToInt(10f * s) + "><color=#9aa3bfcc>" + at + "</color></size>", _row, GUILayout.ExpandWidth(true));
                string sid = it.GetString("snapshotId", "");
                // Visit appears only when the item carries a snapshot id.
                if (sid.Length > 0 && GUILayout.Button("Visit", _button, GUILayout.Width(64f * s), GUILayout.Height(36f * s)))
                {
                    SoundManager.UiClick();
                    StartVisit(sid, from);
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(4f * s);
            }
        }

        private void DrawPublish(float s)
        {
            // Repeats the availability check because the tab can be drawn in the same frame the
            // conditions change, and uses the returned instances for the publish call.
            if (!PublishAvailable(out Bootstrap boot, out SaveManager saves))
            {
                GUILayout.Label("publishing needs cloud sync on and a cloud-saved tower", _dim);
                return;
            }
            UiModal.Eyebrow("PUBLISH “" + Escape(saves.ActiveName ?? "My Tower") + "”", s);
            GUILayout.Space(6f * s);
            GUILayout.Label("shares a read-only copy of this tower to the gallery and your neighbors' feeds (limit 4/day)", _sub);
            GUILayout.Space(8f * s);

            GUILayout.Label("Title", _sub);
            // The null fallback covers reaching this tab without LoadTab having seeded the title.
            _pubTitle = GUILayout.TextField(_pubTitle ?? DefaultPublishTitle(), _field, GUILayout.Height(54f * s));
            GUILayout.Space(10f * s);
            bool was = GUI.enabled;
            // Blocks double submission while a publish is pending and requires a non-blank title.
            GUI.enabled = !_publishing && (_pubTitle ?? "").Trim().Length > 0;
            if (GUILayout.Button(_publishing ? "publishing…" : "Publish Snapshot", _button, GUILayout.Height(54f * s)))
            {
                SoundManager.UiClick();
                _publishing = true;
                _pubMsg = null;
                _shareMsg = null;
                // Only the ok flag and message are read back; the message is shown as returned,
                // whether success or failure.
                CloudSync.Instance.PublishSnapshot(boot.World, saves.ActiveId, _pubTitle, (ok, verified, message, snapshotId) =>
                {
                    _publishing = false;
                    _pubMsg = message;
                    // Clearing the cached gallery makes the next LoadTab on the Gallery tab fetch
                    // the first page, which then includes the new snapshot.
                    if (ok) _gallery = null; // force a fresh first page next time the gallery tab opens
                });
            }
            GUI.enabled = was;
            if (!string.IsNullOrEmpty(_pubMsg)) GUILayout.Label(_pubMsg, _sub);

            DrawShareRow(s);
        }

        // Visit: hands the snapshot to the read-only visit overlay. The panel closes first so the
        // visit owns the screen.
        private void StartVisit(string snapshotId, string ownerName)
        {
            // Rows without an id do nothing, and the panel stays open.
            if (string.IsNullOrEmpty(snapshotId)) return;
            Close();
            // If no visit controller exists, the panel still closes and nothing else happens.
            VisitController.Instance?.BeginVisit(snapshotId, ownerName);
        }

        private void DrawShareRow(float s)
        {
            CloudSync cs = CloudSync.Instance;
            string id = cs != null ? cs.LastPublishedId : "";
            // The row appears only after something has been published; when CloudSync is missing
            // the id is empty, so cs is non-null past this point.
            if (string.IsNullOrEmpty(id)) return;
            GUILayout.Space(14f * s);
            UiModal.Eyebrow("SHARE LINK", s);
            GUILayout.Space(6f * s);
            string url = CloudSync.ShareUrl(id);
            string title = cs.LastPublishedTitle;
            // The title prefix is dropped when the last published title is empty.
            GUILayout.Label((title.Length > 0 ? "“" + Escape(title) + "” — " : "") + "anyone with the link can view this snapshot in a browser", _sub);
            GUILayout.Space(4f * s);
            GUILayout.BeginHorizontal();
            GUILayout.Label(url, _row, GUILayout.ExpandWidth(true), GUILayout.Height(48f * s));
            GUILayout.Space(8f * s);
            if (GUILayout.Button("Copy Link", _button, GUILayout.Width(130f * s), GUILayout.Height(48f * s)))
            {
                SoundManager.UiClick();
                GUIUtility.systemCopyBuffer = url;
                _shareMsg = "link copied";
            }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(_shareMsg))
            {
                GUILayout.Space(4f * s);
                GUILayout.Label(_shareMsg, _sub);
            }
        }

        /// <summary>
        /// Below 1000 the count is shown whole; above it, thousands with at most one decimal, for
        /// example 999 gives 999 pop, 1500 gives 1.5k pop and 12000 gives 12k pop.
        /// </summary>
        private static string FormatPop(int p) => p < 1000 ? p + " pop" : (p / 1000f).ToString("0.#") + "k pop";

        /// <summary>
        /// Formats the absolute value and prepends the sign, for example -2,500,000 gives -$2.5m,
        /// 1000 gives $1k and 999 gives $999.
        /// </summary>
        private static string FormatMoney(long v)
        {
            string sign = v < 0 ? "-" : "";
            long a = v < 0 ? -v : v;
            if (a >= 1_000_000) return sign + "$" + (a / 1_000_000f).ToString("0.#") + "m";
            if (a >= 1_000) return sign + "$" + (a / 1_000f).ToString("0.#") + "k";
            return sign + "$" + a;
        }

        /// <summary>
        /// Swaps angle brackets for lookalike characters so user-supplied text cannot form
        /// rich-text tags inside labels built with markup; null becomes an empty string.
        /// </summary>
        private static string Escape(string text)
            => string.IsNullOrEmpty(text) ? "" : text.Replace("<", "‹").Replace(">", "›");
    }
}
