/*
 * Boots the client scene, runs an immediate-mode start menu, and builds and wires a simulation
 * when the player picks a tower. Awake checks the JSON data and sprite database and adds the
 * screens that live for the whole session. OnGUI then draws either a failure box or the menu
 * sheet. Buttons only record an intent during layout, and that intent runs after the layout
 * closes: StartNew, ContinueTower and EnterVisitShell each create a SimWorld and call WireRuntime
 * to attach host, saves, renderer, camera rig, palette and sound. The cached `_towers` list is
 * cleared wherever the save list may have changed, and the next menu pass re-reads it.
 */
using System.Collections.Generic;
using TowerTime.SimCore.Core;
using UnityEngine;

namespace TowerTime.Client
{
    // Scene root. Two states: Menu (New Tower / Continue / Explore / Demo)
    // and Playing. Sim, renderer and input come up lazily when a tower is
    // loaded — the menu stays simulation-free.
    public sealed class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Picks the seed, starting funds, scripted build and camera framing in StartNew and
        /// FrameCamera; ContinueTower and EnterVisitShell pass Demo only to get its framing.
        /// </summary>
        enum StartMode { Fresh, Demo, Showcase }
        /// <summary>
        /// Failed is entered only through Fail and makes OnGUI draw the error box alone; Menu draws
        /// the sheet; Playing makes OnGUI draw nothing.
        /// </summary>
        enum State { Failed, Menu, Playing }

        /// <summary>
        /// Inspector slot; Awake falls back to Resources/SpriteDatabase when it is unassigned.
        /// </summary>
        [SerializeField] SpriteDatabase database;
        State _state = State.Menu;
        /// <summary>
        /// Written only by Fail; the error box is drawn only when this is non-null and the state is
        /// Failed.
        /// </summary>
        string _fatal;
        /// <summary>
        /// Created by WireRuntime, so it is null until a tower has been started, continued or
        /// visited; StartNew and EnterVisitShell call WireRuntime before using it.
        /// </summary>
        SaveManager _saves;
        /// <summary>
        /// Added once in Awake and kept across menu and play; WireRuntime hands it each new
        /// SimHost.
        /// </summary>
        BackgroundRenderer _bg;

        // Menu styles and art, built lazily at the current UI scale.
        GUIStyle _menuTitle, _menuTitleShadow, _menuSub, _menuButton, _menuPrimary;
        GUIStyle _menuLabel, _menuField, _menuBox, _menuBeta, _menuDanger, _menuQuiet;
        Texture2D _menuMark, _menuScrim;
        /// <summary>
        /// The cache key is the rounded body font size, and -1 forces the first build; a scale
        /// change that leaves the body size unchanged leaves every other style as it was too.
        /// </summary>
        int _menuFontSize = -1;
        /// <summary>
        /// Used only to measure the wordmark width so the beta tag sits just past it.
        /// </summary>
        static readonly GUIContent TitleContent = new GUIContent("TOWERTIME");
        static readonly GUIContent BetaContent = new GUIContent("BETA");
        // Amber-red beta tag colors.
        static readonly Color BetaTagBg = new Color(0.85f, 0.2f, 0.12f, 0.24f);
        static readonly Color BetaTagText = new Color(1f, 0.56f, 0.46f, 1f);
        bool _settingsOpen;
        /// <summary>
        /// Manage mode lists every tower, the first included, with Rename and Delete on each row;
        /// otherwise the first tower appears only as the Continue hero.
        /// </summary>
        bool _manage;
        bool _confirmCloudDelete;
        string _enterCodeText = "";
        bool _enterCodeOpen;
        /// <summary>
        /// Code minted by cloud sync, shown until the unscaled-time deadline in `_linkCodeUntil`.
        /// </summary>
        string _linkCode;
        float _linkCodeUntil;
        /// <summary>
        /// Slot id delivered by a cloud download callback; the next menu OnGUI consumes it and
        /// continues that tower.
        /// </summary>
        string _pendingContinueId;

        /// <summary>
        /// Reassigned by every start, continue, visit and ReplaceWorld.
        /// </summary>
        public SimWorld World { get; private set; }
        public string FacilitiesJson { get; private set; }
        public string BalanceJson { get; private set; }
        public SpriteDatabase Database => database;
        public bool IsPlaying => _state == State.Playing;

        /// <summary>
        /// Validation comes first: each Fail returns before any component is added, so a failed
        /// scene has no screens or background. The database is initialized before
        /// BackgroundRenderer.Init receives it.
        /// </summary>
        void Awake()
        {
            TextAsset facJson = Resources.Load<TextAsset>("TowerTimeData/facilities");
            TextAsset balJson = Resources.Load<TextAsset>("TowerTimeData/balance");
            // Both JSON assets are required; if either is missing the client stays in Failed.
            if (facJson == null || balJson == null) { Fail("Missing Resources/TowerTimeData/{facilities,balance}.json."); return; }
            if (database == null) database = Resources.Load<SpriteDatabase>("SpriteDatabase");
            if (database == null) { Fail("SpriteDatabase asset is not assigned and Resources/SpriteDatabase is missing."); return; }
            // A database asset with no sprites counts as a failure as well.
            if (database.Count == 0) { Fail("SpriteDatabase is empty (no sprites imported yet)."); return; }
            FacilitiesJson = facJson.text; BalanceJson = balJson.text;
            database.Initialize();
            ConfigureCamera();

            _bg = gameObject.AddComponent<BackgroundRenderer>();
            _bg.Init(database);
            // The cloud, leaderboard, social, visit and account components are added here rather
            // than in WireRuntime, so they already exist in the menu, where OnGUI reads their
            // static Instance.
            gameObject.AddComponent<CloudSync>();
            gameObject.AddComponent<LeaderboardScreen>();
            gameObject.AddComponent<SocialScreen>();
            gameObject.AddComponent<VisitController>();
            gameObject.AddComponent<AccountScreen>();
            // Fonts are registered before the first OnGUI, and EnsureMenuStyles applies UiTheme.Ui
            // only when it is non-null.
            UiTheme.SetFonts(
                Resources.Load<Font>("Fonts/SpaceGrotesk"),
                Resources.Load<Font>("Fonts/JetBrainsMono-Regular"));
            _state = State.Menu;
        }

        void StartNew(StartMode mode)
        {
            // Fresh draws a random seed from [1, int.MaxValue); Demo and Showcase use the fixed
            // seed 42, so their scripted builds play out the same each time.
            var cfg = SimConfig.Default(mode == StartMode.Fresh ? (ulong)Random.Range(1, int.MaxValue) : 42UL);
            cfg.CatalogJson = FacilitiesJson; cfg.BalanceJson = BalanceJson;
            // Showcase starts with 10,000,000, Demo with 25,000,000 and Fresh with 1,000,000, the
            // last being the figure on the New Tower button.
            if (mode == StartMode.Showcase) cfg.StartingFundsOverride = 10000000L;
            else if (mode == StartMode.Demo) cfg.StartingFundsOverride = 25000000L;
            else cfg.StartingFundsOverride = 1000000L;
            World = SimWorldFactory.CreateDefault(in cfg);
            switch (mode)
            {
                // A fresh lot only runs 75 before hand-over; the other modes run their own build
                // scripts, which advance the world much further.
                case StartMode.Fresh: World.Run(75); break;
                case StartMode.Demo: BuildDemoTower(World); break;
                case StartMode.Showcase: BuildShowcaseTower(World); break;
            }
            // Must run before ClearActive, because `_saves` is created inside WireRuntime.
            WireRuntime(mode);
            _saves.ClearActive();
            _state = State.Playing;
            LogBoot(mode.ToString());
        }

        void ContinueTower(string id)
        {
            // A blank world is created and wired before loading, because LoadSlot runs on the
            // SaveManager that WireRuntime attaches.
            var cfg = SimConfig.Default(1UL);
            cfg.CatalogJson = FacilitiesJson; cfg.BalanceJson = BalanceJson;
            World = SimWorldFactory.CreateDefault(in cfg);
            WireRuntime(StartMode.Demo); // frame around the whole tower
            // If the load fails, the components that WireRuntime added are destroyed and the state
            // returns to Menu, so a later start wires them once.
            if (!_saves.LoadSlot(id))
            {
                // Removes the same set WireRuntime adds. The camera rig is searched scene-wide
                // because it may sit on the main camera's object, and null entries such as a
                // DesktopQuit on non-desktop builds are skipped.
                foreach (Component c in new Component[] { GetComponent<SimHost>(), _saves, GetComponent<SnapshotRenderer>(), FindObjectOfType<CameraRig>(), GetComponent<BuildPalette>(), GetComponent<SoundManager>(), GetComponent<DesktopQuit>() })
                    if (c != null) Destroy(c);
                _state = State.Menu; return;
            }
            _state = State.Playing;
            LogBoot("Continue");
        }

        /// <summary>
        /// Attaches the per-tower components. The host is initialized first because saves,
        /// renderer, rig, palette and sound all take it, and the palette also needs the rig and
        /// saves.
        /// </summary>
        void WireRuntime(StartMode frameMode)
        {
            // Re-run so a main camera exists before the rig tries to attach to it.
            ConfigureCamera();
            var host = gameObject.AddComponent<SimHost>();
            _saves = gameObject.AddComponent<SaveManager>();
            var rend = gameObject.AddComponent<SnapshotRenderer>();
            // The rig goes on the main camera's object when there is one, otherwise on this
            // object.
            var rig = Camera.main != null ? Camera.main.gameObject.AddComponent<CameraRig>() : gameObject.AddComponent<CameraRig>();
            var palette = gameObject.AddComponent<BuildPalette>();
            host.Init(this); _saves.Init(this, host); rend.Init(this, host); rig.Init(host);
            palette.Init(this, host, rig, _saves);
            gameObject.AddComponent<SoundManager>().Init(this, host);
            // DesktopQuit is added only on desktop, which is why ContinueTower's teardown
            // tolerates it being absent.
            if (DesktopQuit.IsDesktop) gameObject.AddComponent<DesktopQuit>().Init(this, _saves);
            // Points the menu-time background at the new host.
            if (_bg != null) _bg.SetHost(host);
            // Framing runs last, after the rig has been added and initialized.
            FrameCamera(frameMode);
        }

        /// <summary>
        /// Reads World, so it is only called after a world is in place.
        /// </summary>
        void LogBoot(string mode) =>
            Debug.Log($"[TowerTime] Booted ({mode}) at {World.Time.Stamp}: sprites={database.Count}, " +
                      $"pop={World.People.StarPopulation}, funds=${World.Economy.Funds:n0}. " +
                      "Drag to pan, scroll to zoom, build via the bottom bar.");

        /// <summary>
        /// Mathf.RoundToInt rounds halves to even; for example 15 × 1.5 = 22.5 gives 22.
        /// </summary>
        static int Ri(float v) => Mathf.RoundToInt(v);

        /// <summary>
        /// Rebuilds every menu style at scale s. At s = 1 the body is 15 px, the title 34 px and
        /// the padding 12/8; at s = 2 these become 30, 68 and 24/16. A move from 1.0 to 1.02 gives
        /// 15.3, which rounds to 15, so nothing is rebuilt.
        /// </summary>
        void EnsureMenuStyles(float s)
        {
            var px = Ri(15f * s);
            if (_menuFontSize == px) return;
            _menuFontSize = px;
            int padH = Ri(12f * s), padV = Ri(8f * s);
            _menuTitle = new GUIStyle(GUI.skin.label) { fontSize = Ri(34f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            // The shadow copies the title's size and alignment so the offset print lines up; only
            // its color differs.
            _menuTitleShadow = new GUIStyle(_menuTitle);
            _menuBeta = new GUIStyle(GUI.skin.label) { fontSize = Ri(10f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            _menuSub = new GUIStyle(GUI.skin.label) { fontSize = Ri(12f * s), alignment = TextAnchor.MiddleCenter, richText = true };
            _menuLabel = new GUIStyle(GUI.skin.label) { fontSize = px, richText = true };
            _menuButton = new GUIStyle(GUI.skin.button) { fontSize = px, wordWrap = false, richText = true, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(padH, padH, padV, padV) };
            _menuField = new GUIStyle(GUI.skin.textField) { fontSize = px, padding = new RectOffset(padH, padH, padV, padV) };
            // The primary, quiet and danger styles copy `_menuButton` before any theme call, so
            // they inherit its padding and rich text.
            _menuPrimary = new GUIStyle(_menuButton); // accent CTA state
            _menuQuiet = new GUIStyle(_menuButton) { fontSize = Ri(13f * s) };
            _menuDanger = new GUIStyle(_menuButton) { fontSize = Ri(13f * s) };
            _menuBox = new GUIStyle(GUI.skin.box);
            UiTheme.StylePanel(_menuBox);
            UiTheme.StyleButton(_menuButton);
            UiTheme.StylePrimary(_menuPrimary);
            UiTheme.StyleDanger(_menuDanger);
            UiTheme.StyleButton(_menuField);
            UiTheme.StyleButton(_menuQuiet);
            _menuQuiet.normal.textColor = UiTheme.TextDim;
            _menuTitle.normal.textColor = UiTheme.Text;
            _menuTitleShadow.normal.textColor = TowerTimePalette.BgDeep;
            _menuBeta.normal.textColor = BetaTagText;
            _menuSub.normal.textColor = UiTheme.TextDim;
            _menuLabel.normal.textColor = UiTheme.Text;
            // Only labels and titles take the UI font; buttons and fields keep the font from the
            // skin or theme.
            if (UiTheme.Ui != null)
            {
                _menuTitle.font = UiTheme.Ui;
                _menuTitleShadow.font = UiTheme.Ui;
                _menuBeta.font = UiTheme.Ui;
                _menuSub.font = UiTheme.Ui;
                _menuLabel.font = UiTheme.Ui;
            }
        }

        // The tower mark: three setbacks in the floor-cell palette with a 1px
        // edge, antenna nub and lit windows. 30×40 RGBA.
        void EnsureMenuArt()
        {
            // Both textures are built once and then reused for the life of the component.
            if (_menuMark == null) _menuMark = BuildMark();
            if (_menuScrim == null) _menuScrim = BuildScrim();
        }

        /// <summary>
        /// Point filtering keeps the 30×40 pixels hard-edged when the mark is drawn at 84·s tall.
        /// </summary>
        static Texture2D BuildMark()
        {
            var tex = new Texture2D(30, 40, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
            };
            // Row-major with index y*30+x. SetPixels32 treats row 0 as the bottom, so the widest
            // block is the base and the nub at rows 37–39 is the top.
            var px = new Color32[30 * 40];
            Color32 body = TowerTimePalette.Panel2, edge = TowerTimePalette.BorderStrong;
            Color32 lit = new Color(1f, 0.87f, 0.45f, 1f), dim = TowerTimePalette.Accent;
            // Fills a block with body color and edges the left column, right column and top row;
            // the bottom row gets no edge. Windows are then placed every third pixel, inset two
            // from each side.
            void Block(int x0, int y0, int bw, int bh)
            {
                for (int y = y0; y < y0 + bh; y++)
                    for (int x = x0; x < x0 + bw; x++)
                        px[y * 30 + x] = (x == x0 || x == x0 + bw - 1 || y == y0 + bh - 1) ? edge : body;
                // A deterministic scatter of lit windows across the mass.
                for (int y = y0 + 2; y < y0 + bh - 2; y += 3)
                    for (int x = x0 + 2; x < x0 + bw - 2; x += 3)
                        px[y * 30 + x] = ((x * 7 + y * 13) % 10 < 6) ? lit : dim;
            }
            // The three setbacks are 26, 18 and 10 wide starting at x=2, 6 and 10, so each is
            // centered in the 30 px width; their heights of 14, 14 and 9 stack up to row 37.
            Block(2, 0, 26, 14);
            Block(6, 14, 18, 14);
            Block(10, 28, 10, 9);
            // Column 14, rows 37–38 take the edge color and row 39 the lit color, which fills the
            // texture to its top row.
            for (int y = 37; y < 39; y++) px[y * 30 + 14] = edge; // antenna nub
            px[39 * 30 + 14] = lit;                               // light on the nub
            tex.SetPixels32(px);
            tex.Apply();
            return tex;
        }

        // Vertical backdrop scrim so the title and the sheet read off the pan.
        static Texture2D BuildScrim()
        {
            var tex = new Texture2D(1, 64, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
            };
            // Color is a struct, so changing alpha on this copy leaves the palette value as it
            // was.
            Color c = TowerTimePalette.BgDeep;
            for (int y = 0; y < 64; y++)
            {
                // Row 0 is the bottom of the texture. Alpha runs from 0.92 at y=0 to 0 at y=63; at
                // y=32, t≈0.492 and alpha is about 0.398×0.92≈0.37.
                float t = 1f - y / 63f; // 1 at the bottom edge, 0 at the top
                c.a = Mathf.Pow(t, 1.3f) * 0.92f;
                tex.SetPixel(0, y, c);
            }
            tex.Apply();
            return tex;
        }

        // ---- Menu ----

        void OnGUI()
        {
            // Every measurement below is multiplied by the UI scale.
            float s = UiTheme.UiScale();
            // Styles must exist before the failure branch, which draws with `_menuBox` and
            // `_menuLabel`.
            EnsureMenuStyles(s);
            if (_state == State.Failed && _fatal != null)
            {
                // The box is min(92% of the screen width, 640·s) wide and 200·s tall, centered on
                // the screen.
                Rect fr = new Rect((Screen.width - Mathf.Min(Screen.width * 0.92f, 640f * s)) / 2f, (Screen.height - 200f * s) / 2f,
                    Mathf.Min(Screen.width * 0.92f, 640f * s), 200f * s);
                GUI.color = new Color(1f, 0.35f, 0.35f);
                GUI.Box(fr, "TowerTime — data/art not synced", _menuBox);
                GUI.color = Color.white;
                GUI.Label(new Rect(fr.x + 12f * s, fr.y + 28f * s, fr.width - 24f * s, fr.height - 36f * s), _fatal, _menuLabel);
                return;
            }
            if (_state != State.Menu) return;

            // Deferred from the download callback: OnGUI is the safe point to
            // replace the world.
            if (_pendingContinueId != null)
            {
                string id = _pendingContinueId;
                _pendingContinueId = null;
                // Cleared so that coming back to the menu reads the slot list again.
                _towers = null;
                ContinueTower(id);
                return;
            }
            // An open screen hides the sheet.
            if ((LeaderboardScreen.Instance != null && LeaderboardScreen.Instance.IsOpen)
                || (SocialScreen.Instance != null && SocialScreen.Instance.IsOpen)
                || (AccountScreen.Instance != null && AccountScreen.Instance.IsOpen)) return;
            // Lazy re-list: every place that nulls `_towers` lands here, which also asks cloud
            // sync for its tower list and refreshes the social badge.
            if (_towers == null)
            {
                _towers = SaveManager.List();
                var cs = CloudSync.Instance;
                if (cs != null && cs.Enabled) { cs.RefreshTowers(); SocialScreen.Instance?.RefreshBadge(); }
            }

            // `_towers[0]` becomes the Continue hero, so the order SaveManager.List returns
            // decides which tower that is.
            bool hasSaves = _towers.Count > 0;
            Rect safe = Screen.safeArea;
            // Screen.safeArea has a bottom-left origin while GUI coordinates start top-left, so
            // the top inset is the height minus yMax.
            float guiSafeTop = Screen.height - safe.yMax; // Screen space is bottom-left
            float w = Mathf.Min(safe.width * 0.92f, 480f * s);
            float heroH = 84f * s;      // primary action (Continue) stands proud
            float rowH = 56f * s;
            float rowSmall = 50f * s;   // tower-list rows
            float controlH = 46f * s;   // quiet chrome controls
            float gap = 8f * s;

            // Outside manage mode the hero tower is left out of the list. Example: with 5 saves, 4
            // are listable and 3 shown, so the list scrolls; in manage mode 5 are listable and 4
            // shown.
            int visibleTowers = _manage ? _towers.Count : Mathf.Max(0, _towers.Count - 1);
            int listShown = Mathf.Min(visibleTowers, _manage ? 4 : 3);
            bool scrolls = visibleTowers > listShown;
            // Each row adds 6·s, matching the Space(6·s) that DrawTowerList puts after every row.
            float listViewH = listShown > 0 ? listShown * (rowSmall + 6f * s) : 0f;
            var cloudOnly = CloudOnlyTowers();      // cloud rows with no local relation
            int cloudShown = Mathf.Min(cloudOnly.Count, 3);
            // Guarded by hasSaves, so indexing slot 0 only happens when the list has entries.
            bool contVisible = hasSaves && CloudNewer(_towers[0]);

            // Adds up the heights of the rows drawn below. When rows are added or resized here,
            // the matching layout code must change in step, or the area clips content or leaves a
            // gap.
            float heightHint = 0f;
            if (hasSaves) heightHint += heroH + gap;
            if (contVisible) heightHint += 34f * s;
            heightHint += (hasSaves ? rowH : heroH) + gap; // first-tower hero doubles as the CTA
            if (listShown > 0) heightHint += 34f * s + listViewH;
            if (cloudShown > 0) heightHint += 34f * s + cloudShown * (rowSmall + 6f * s);
            bool cloudOn = CloudSync.Instance != null && CloudSync.Instance.Enabled;
            heightHint += gap + 30f * s + controlH; // explore eyebrow row + one explore row
            heightHint += 10f * s + 48f * s;        // meta bar
            // The settings estimate is 348·s, plus 120·s while a link code is showing and 60·s
            // while the code-entry field is open.
            if (_settingsOpen) heightHint += 6f * s + (348f + (_linkCode != null ? 120f : 0f) + (_enterCodeOpen ? 60f : 0f)) * s;
            heightHint += 26f * s; // build footer (version + saves note)

            // Intrinsic height, capped at 80% of the safe area; the sheet sits
            // 16px above the bottom inset.
            heightHint = Mathf.Min(heightHint, safe.height * 0.8f);
            float left = safe.x + (safe.width - w) / 2f;
            float topY = guiSafeTop + safe.height - heightHint - 16f * s;

            EnsureMenuArt();
            // Scrim from above the sheet down to the bottom edge.
            GUI.DrawTexture(new Rect(0f, topY - 130f * s, Screen.width, Screen.height - topY + 130f * s), _menuScrim);
            DrawTitleBlock(s, safe, guiSafeTop, topY);

            // Button presses are only recorded here and acted on after EndArea, so the world swap
            // or list reset never happens in the middle of the layout.
            string heroLoad = null, delId = null, renId = null, renTo = null;
            (StartMode mode, bool fire) intent = default;

            GUILayout.BeginArea(new Rect(left, topY, w, heightHint));
            if (hasSaves)
            {
                var cont = _towers[0];
                if (GUILayout.Button(HeroLabel(cont, s), _menuPrimary, GUILayout.Height(heroH)))
                { SoundManager.UiClick(); heroLoad = cont.id; }
                if (contVisible && GUILayout.Button("Newer save in the cloud — tap to pull", _menuQuiet, GUILayout.Height(30f * s)))
                {
                    SoundManager.UiClick();
                    // The callback nulls the cache whatever the result, so the next pass re-lists
                    // and updates the newer-on-cloud flags.
                    CloudSync.Instance.PullSlot(cont.id, _ => _towers = null);
                }
                GUILayout.Space(gap);
            }
            string hint = hasSaves ? "#9aa3bfcc" : "#dce8facc";
            string newLabel = $"<b>New Tower</b>\n<size={Ri(11f * s)}><color={hint}>empty lot · $1,000,000 · you place the first lobby</color></size>";
            // With no saves, New Tower takes the hero height and primary style, and the line above
            // switches its subtitle tint to match.
            if (GUILayout.Button(newLabel, hasSaves ? _menuButton : _menuPrimary, GUILayout.Height(hasSaves ? rowH : heroH)))
            { SoundManager.UiClick(); intent = (StartMode.Fresh, true); }

            if (listShown > 0) DrawTowerList(s, rowSmall, listViewH, scrolls, ref heroLoad, ref delId, ref renId, ref renTo);
            if (cloudShown > 0) DrawCloudOnly(s, rowSmall, cloudOnly, cloudShown);

            GUILayout.Space(gap);
            UiModal.Eyebrow("EXPLORE A BUILT TOWER", s);
            GUILayout.Space(4f * s);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Demo — 3★ mixed-use", _menuQuiet, GUILayout.Height(controlH)))
            { SoundManager.UiClick(); intent = (StartMode.Demo, true); }
            GUILayout.Space(6f * s);
            if (GUILayout.Button("Sample — 2★ offices", _menuQuiet, GUILayout.Height(controlH)))
            { SoundManager.UiClick(); intent = (StartMode.Showcase, true); }
            GUILayout.EndHorizontal();
            GUILayout.Space(10f * s);
            DrawMetaBar(s, cloudOn);
            if (_settingsOpen)
            {
                GUILayout.Space(6f * s);
                DrawSettingsPanel(s);
            }
            // Pushes the version footer to the bottom of the area.
            GUILayout.FlexibleSpace();
            GUILayout.Label($"<color=#8a92ac>v{Application.version} · towers stay on this device unless cloud sync is on</color>", new GUIStyle(_menuSub) { fontSize = Ri(10f * s) });
            GUILayout.Space(4f * s);
            GUILayout.EndArea();

            // At most one action runs per frame, in this precedence: start, load, delete, rename.
            // Delete and rename clear their pending row state and force a re-list.
            if (intent.fire) StartNew(intent.mode);
            else if (heroLoad != null) ContinueTower(heroLoad);
            else if (delId != null) { SaveManager.DeleteSlot(delId); _pendingDeleteId = null; _towers = null; }
            else if (renId != null && renTo != null) { SaveManager.Rename(renId, renTo); _renameId = null; _towers = null; }
        }

        // Mark, wordmark with beta tag, subtitle and accent rule, centered
        // above the sheet.
        void DrawTitleBlock(float s, Rect safe, float guiSafeTop, float topY)
        {
            float cx = safe.x + safe.width / 2f;
            // The 3:4 ratio matches the 30×40 mark texture.
            float markH = 84f * s, markW = markH * 3f / 4f;
            float titleH = _menuTitle.fontSize * 1.3f;
            float subH = _menuSub.fontSize * 1.6f;
            float block = markH + 10f * s + titleH + subH + 14f * s;

            float available = topY - guiSafeTop;
            float y;
            if (available >= block + 32f * s)
            {
                y = guiSafeTop + Mathf.Clamp((available - block) * 0.4f, 16f * s, 170f * s);
            }
            else
            {
                // No room above the sheet: compact title without the mark.
                markH = 0f;
                y = guiSafeTop + 10f * s;
            }
            if (markH > 0f)
                GUI.DrawTexture(new Rect(cx - markW / 2f, y, markW, markH), _menuMark);
            float titleY = y + (markH > 0f ? markH + 10f * s : 0f);
            var trect = new Rect(safe.x, titleY, safe.width, titleH);
            // Dark offset under-print behind the wordmark.
            var shadowRect = trect;
            shadowRect.x += 2f * s; shadowRect.y += 2f * s;
            GUI.Label(shadowRect, "TOWERTIME", _menuTitleShadow);
            GUI.Label(trect, "TOWERTIME", _menuTitle);
            // Beta tag to the right of the wordmark.
            DrawBetaTag(cx + _menuTitle.CalcSize(TitleContent).x / 2f + 8f * s, titleY + titleH / 2f, s);
            GUI.Label(new Rect(safe.x, titleY + titleH, safe.width, subH), "a living tower, simulated to the tick", _menuSub);
            // Thin accent rule under the subtitle.
            GUI.DrawTexture(new Rect(cx - 60f * s, titleY + titleH + subH + 5f * s, 120f * s, 3f * s), Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, UiTheme.Accent, 0f, 0f);
        }

        void DrawBetaTag(float left, float centerY, float s)
        {
            Vector2 sz = _menuBeta.CalcSize(BetaContent);
            float h = sz.y + 6f * s, w = sz.x + 16f * s;
            var rect = new Rect(left, centerY - h / 2f, w, h);
            // A corner radius of half the height rounds the ends into a pill.
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, BetaTagBg, 0f, h / 2f);
            GUI.Label(rect, BetaContent, _menuBeta);
        }

        string HeroLabel(SaveManager.SlotMeta t, float s) =>
            $"<size={Ri(10f * s)}><color=#dce8fab4>CONTINUE</color></size>\n" +
            $"<size={Ri(19f * s)}><b>{t.name}</b></size>\n" +
            $"<size={Ri(12f * s)}><color=#dce8fab4>{TowerMeta(t)}</color></size>";

        string RowLabel(SaveManager.SlotMeta t, float s) =>
            $"<b>{t.name}</b>\n<size={Ri(11f * s)}><color=#9aa3bfcc>{TowerMeta(t)}{(CloudNewer(t) ? " · <color=#7fd4ff>newer on cloud</color>" : "")}</color></size>";

        /// <summary>
        /// True only when cloud sync is enabled, the slot is non-null and the cloud head revision
        /// is greater than the cloudRev recorded in the slot.
        /// </summary>
        bool CloudNewer(SaveManager.SlotMeta t)
        {
            var cs = CloudSync.Instance;
            return cs != null && cs.Enabled && t != null && cs.CloudHeadRev(t) > t.cloudRev;
        }

        // Cloud towers with no local slot (other device, cleared data).
        List<CloudSync.CloudTowerInfo> CloudOnlyTowers()
        {
            var list = new List<CloudSync.CloudTowerInfo>();
            var cs = CloudSync.Instance;
            if (cs == null || !cs.Enabled || cs.CloudTowers == null || _towers == null) return list;
            foreach (var t in cs.CloudTowers)
            {
                bool have = false;
                foreach (var m in _towers) if (m.cloudTowerId == t.Id) { have = true; break; }
                if (!have && t.HeadRev > 0) list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// Clicks are ignored while cloud sync is busy. The download callback only sets fields: a
        /// slot id is continued through `_pendingContinueId` on the next menu pass, and null just
        /// forces a re-list.
        /// </summary>
        void DrawCloudOnly(float s, float rowH, List<CloudSync.CloudTowerInfo> cloudOnly, int shown)
        {
            var cs = CloudSync.Instance;
            GUILayout.Space(8f * s);
            UiModal.Eyebrow("IN THE CLOUD", s);
            for (int i = 0; i < shown; i++)
            {
                var t = cloudOnly[i];
                if (GUILayout.Button($"<b>{t.Name}</b>\n<size={Ri(11f * s)}><color=#9aa3bfcc>in the cloud · tap to download</color></size>", _menuButton, GUILayout.Height(rowH)) && !cs.Busy)
                {
                    SoundManager.UiClick();
                    cs.DownloadTower(t.Id, t.Name, slotId =>
                    {
                        if (slotId != null) _pendingContinueId = slotId; // continue now
                        else _towers = null;
                    });
                }
                GUILayout.Space(6f * s);
            }
        }

        /// <summary>
        /// A negative star gives the generic label; otherwise star and funds, with population only
        /// when positive and the clock only when non-empty.
        /// </summary>
        static string TowerMeta(SaveManager.SlotMeta t)
        {
            if (t.star < 0) return "saved game";
            return $"★{t.star} · {Money(t.funds)}" + (t.population > 0 ? $" · {Population(t.population)}" : "")
                 + (string.IsNullOrEmpty(t.clock) ? "" : $" · {t.clock}");
        }

        /// <summary>
        /// Examples: 2,500,000 becomes "$2.5m", 45,300 becomes "$45.3k" and 999 becomes "$999".
        /// </summary>
        static string Money(long v) => v >= 1_000_000 ? "$" + (v / 1e6f).ToString("0.#") + "m" : v >= 1000 ? "$" + (v / 1e3f).ToString("0.#") + "k" : "$" + v;
        /// <summary>
        /// Examples: 1,500 becomes "1.5k pop" and 800 becomes "800 pop".
        /// </summary>
        static string Population(int p) => p >= 1000 ? (p / 1000f).ToString("0.#") + "k pop" : p + " pop";

        /// <summary>
        /// Each row is drawn as a rename editor, a delete confirmation or a plain row. Choices are
        /// passed back to OnGUI through the ref parameters. Only one row can be renaming or
        /// confirming at a time, because choosing one state clears the other.
        /// </summary>
        void DrawTowerList(float s, float rowH, float listH, bool scrolls, ref string loadId, ref string deleteId, ref string renameId, ref string renameTo)
        {
            GUILayout.Space(8f * s);
            // Switching manage mode drops any open rename or delete confirmation.
            if (UiModal.Eyebrow("YOUR TOWERS", s, _manage ? "Done" : "Manage"))
            { SoundManager.UiClick(); _manage = !_manage; _renameId = null; _pendingDeleteId = null; }
            // Scrolls only when more rows exist than fit, with the view fixed to the height OnGUI
            // budgeted.
            if (scrolls) _towersScroll = GUILayout.BeginScrollView(_towersScroll, GUILayout.Height(listH));
            // Starting at 1 outside manage mode skips the hero tower.
            for (int i = _manage ? 0 : 1; i < _towers.Count; i++)
            {
                var t = _towers[i];
                if (_renameId == t.id)
                {
                    GUILayout.BeginHorizontal();
                    // The field is seeded with the tower's name when `_renameText` is null.
                    _renameText = GUILayout.TextField(_renameText ?? t.name, _menuField, GUILayout.ExpandWidth(true), GUILayout.Height(rowH));
                    if (GUILayout.Button("Save", _menuQuiet, GUILayout.Width(76f * s), GUILayout.Height(rowH))) { SoundManager.UiClick(); renameId = t.id; renameTo = _renameText; }
                    if (GUILayout.Button("Cancel", _menuQuiet, GUILayout.Width(84f * s), GUILayout.Height(rowH))) { SoundManager.UiClick(); _renameId = null; }
                    GUILayout.EndHorizontal();
                }
                else if (_pendingDeleteId == t.id)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label($"Delete \"{t.name}\"?", _menuLabel, GUILayout.ExpandWidth(true), GUILayout.Height(rowH));
                    if (GUILayout.Button("Delete", _menuDanger, GUILayout.Width(88f * s), GUILayout.Height(rowH))) { SoundManager.UiClick(); deleteId = t.id; }
                    if (GUILayout.Button("Keep", _menuQuiet, GUILayout.Width(76f * s), GUILayout.Height(rowH))) { SoundManager.UiClick(); _pendingDeleteId = null; }
                    GUILayout.EndHorizontal();
                }
                else
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(RowLabel(t, s), _menuButton, GUILayout.ExpandWidth(true), GUILayout.Height(rowH)))
                    { SoundManager.UiClick(); if (!_manage) loadId = t.id; }
                    if (!_manage && CloudNewer(t) && GUILayout.Button("Pull", _menuQuiet, GUILayout.Width(70f * s), GUILayout.Height(rowH)))
                    { SoundManager.UiClick(); CloudSync.Instance.PullSlot(t.id, _ => _towers = null); }
                    if (_manage)
                    {
                        if (GUILayout.Button("Rename", _menuQuiet, GUILayout.Width(88f * s), GUILayout.Height(rowH)))
                        { SoundManager.UiClick(); _renameId = t.id; _renameText = t.name; _pendingDeleteId = null; }
                        if (GUILayout.Button("Delete", _menuDanger, GUILayout.Width(80f * s), GUILayout.Height(rowH)))
                        { SoundManager.UiClick(); _pendingDeleteId = t.id; _renameId = null; }
                    }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Space(6f * s);
            }
            if (scrolls) GUILayout.EndScrollView();
        }

        // Meta strip: Leaderboard, Social and Settings share a row when cloud
        // sync is on; otherwise a lone Settings button.
        void DrawMetaBar(float s, bool cloudOn)
        {
            float h = 48f * s;
            var row = GUILayoutUtility.GetRect(0f, h, GUILayout.ExpandWidth(true));
            int n = cloudOn ? 3 : 1;
            float gapX = 6f * s;
            float cellW = (row.width - gapX * (n - 1)) / n;
            int idx = 0;
            // Each call advances idx, so the order of the calls sets the left-to-right order of
            // the buttons.
            Rect Cell() => new Rect(row.x + (idx++) * (cellW + gapX), row.y, cellW, h);
            if (cloudOn)
            {
                if (GUI.Button(Cell(), "Leaderboard", _menuQuiet)) { SoundManager.UiClick(); LeaderboardScreen.Instance?.Open(); }
                var social = SocialScreen.Unread > 0 ? $"Social · {SocialScreen.Unread}" : "Social";
                if (GUI.Button(Cell(), social, _menuQuiet)) { SoundManager.UiClick(); SocialScreen.Instance?.Open(); }
                if (GUI.Button(Cell(), _settingsOpen ? "Close Settings" : "Settings", _menuQuiet))
                { SoundManager.UiClick(); _settingsOpen = !_settingsOpen; }
            }
            else if (GUI.Button(Cell(), _settingsOpen ? "Close Settings" : "Settings  ·  cloud: off", _menuQuiet))
            { SoundManager.UiClick(); _settingsOpen = !_settingsOpen; }
        }

        /// <summary>
        /// The minus button is disabled at zoom ≤ 1.001 and plus at ≥ 1.999, leaving some slack for
        /// float steps. GUI.enabled is restored after each button so later controls stay active.
        /// </summary>
        void DrawSettingsPanel(float s)
        {
            GUILayout.BeginVertical(_menuBox);
            GUILayout.BeginHorizontal();
            GUILayout.Label("UI Size", _menuLabel, GUILayout.Width(80f * s));
            var prevEnabled = GUI.enabled;
            GUI.enabled = UiTheme.UiZoom > 1.001f;
            if (GUILayout.Button("-", _menuQuiet, GUILayout.Width(52f * s))) { SoundManager.UiClick(); UiTheme.UiZoom -= UiTheme.ZoomStep; }
            GUI.enabled = prevEnabled;
            // Example: zoom 1.25 shows "125%".
            GUILayout.Label($"{Mathf.RoundToInt(UiTheme.UiZoom * 100f)}%", new GUIStyle(_menuLabel) { alignment = TextAnchor.MiddleCenter }, GUILayout.ExpandWidth(true));
            GUI.enabled = UiTheme.UiZoom < 1.999f;
            if (GUILayout.Button("+", _menuQuiet, GUILayout.Width(52f * s))) { SoundManager.UiClick(); UiTheme.UiZoom += UiTheme.ZoomStep; }
            GUI.enabled = prevEnabled;
            GUILayout.EndHorizontal();
            GUILayout.Space(4f * s);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Tips", _menuLabel, GUILayout.Width(80f * s));
            if (GUILayout.Button(BuildPalette.TipsEnabled ? "On" : "Off", _menuQuiet, GUILayout.Width(72f * s)))
            { SoundManager.UiClick(); BuildPalette.TipsEnabled = !BuildPalette.TipsEnabled; }
            GUILayout.Label("<color=#9aa3bfaa>starter hints shown in-game</color>", new GUIStyle(_menuSub) { alignment = TextAnchor.MiddleLeft, fontSize = Ri(11f * s) }, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.Space(4f * s);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Auto-Save", _menuLabel, GUILayout.Width(80f * s));
            if (GUILayout.Button(SaveManager.AutoSaveEnabled ? "On" : "Off", _menuQuiet, GUILayout.Width(72f * s)))
            { SoundManager.UiClick(); SaveManager.AutoSaveEnabled = !SaveManager.AutoSaveEnabled; }
            GUILayout.Label("<color=#9aa3bfaa>saves every 2 min + when you leave</color>", new GUIStyle(_menuSub) { alignment = TextAnchor.MiddleLeft, fontSize = Ri(11f * s) }, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            DrawCloudRow(s);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// With cloud sync off, shows Enable and code-based linking; with it on, shows either a
        /// live link code with a countdown or Link/Disable, then a confirmed account delete. A
        /// status line always follows.
        /// </summary>
        void DrawCloudRow(float s)
        {
            var cs = CloudSync.Instance;
            if (cs == null) return;
            GUILayout.Space(4f * s);
            string acct = cs.AccountEmail;
            if (GUILayout.Button(acct.Length > 0 ? "Account — " + acct : "Account — Sign In / Create", _menuQuiet, GUILayout.ExpandWidth(true)))
            { SoundManager.UiClick(); AccountScreen.Instance?.Open(); }
            GUILayout.Space(4f * s);
            if (!cs.Enabled)
            {
                if (GUILayout.Button("Enable Cloud Sync", _menuQuiet, GUILayout.ExpandWidth(true)))
                { SoundManager.UiClick(); cs.EnableAndAuth(); _towers = null; }
                GUILayout.Space(4f * s);
                if (_enterCodeOpen)
                {
                    GUILayout.BeginHorizontal();
                    _enterCodeText = GUILayout.TextField(_enterCodeText ?? "", _menuField, GUILayout.ExpandWidth(true), GUILayout.Height(40f * s));
                    // Link is allowed only when cloud sync is idle and the trimmed code has at
                    // least 8 characters.
                    bool can = !cs.Busy && (_enterCodeText ?? "").Trim().Length >= 8;
                    var prev = GUI.enabled; GUI.enabled = can;
                    if (GUILayout.Button("Link", _menuQuiet, GUILayout.Width(76f * s), GUILayout.Height(40f * s)))
                    { SoundManager.UiClick(); cs.LinkWithCode(_enterCodeText, ok => { if (ok) { _enterCodeOpen = false; _enterCodeText = ""; _towers = null; } }); }
                    GUI.enabled = prev;
                    if (GUILayout.Button("Cancel", _menuQuiet, GUILayout.Width(88f * s), GUILayout.Height(40f * s))) { SoundManager.UiClick(); _enterCodeOpen = false; }
                    GUILayout.EndHorizontal();
                }
                else if (GUILayout.Button("I have an account — enter code", _menuQuiet, GUILayout.ExpandWidth(true)))
                { SoundManager.UiClick(); _enterCodeOpen = true; _enterCodeText = ""; }
            }
            else if (_linkCode != null && Time.unscaledTime < _linkCodeUntil)
            {
                // Example: 125.3 s left rounds up to 126, shown as "2:06".
                int secs = Mathf.Max(0, Mathf.CeilToInt(_linkCodeUntil - Time.unscaledTime));
                // The code is split after its fourth character, with two spaces between the
                // halves.
                GUILayout.Label(_linkCode.Substring(0, 4) + "  " + _linkCode.Substring(4),
                    new GUIStyle(_menuTitle) { fontSize = Ri(26f * s) }, GUILayout.Height(40f * s));
                GUILayout.Label($"<color=#9aa3bfaa>enter this on the other device · expires in {secs / 60}:{(secs % 60):00}</color>", new GUIStyle(_menuSub) { fontSize = Ri(11f * s) });
                if (GUILayout.Button("Done", _menuQuiet, GUILayout.Height(34f * s))) { SoundManager.UiClick(); _linkCode = null; }
            }
            else
            {
                // This branch is also reached once the code expires; clearing it removes the extra
                // 120·s from the menu height estimate.
                _linkCode = null;
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Link Another Device", _menuQuiet, GUILayout.ExpandWidth(true)))
                { SoundManager.UiClick(); cs.MintLinkCode((code, ttl) => { if (code != null) { _linkCode = code; _linkCodeUntil = Time.unscaledTime + ttl; } }); }
                if (GUILayout.Button("Disable", _menuQuiet, GUILayout.Width(110f * s))) { SoundManager.UiClick(); cs.Enabled = false; }
                GUILayout.EndHorizontal();
            }
            if (cs.Enabled)
            {
                GUILayout.Space(4f * s);
                if (_confirmCloudDelete)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Delete cloud account + uploaded towers?", _menuLabel, GUILayout.ExpandWidth(true));
                    if (GUILayout.Button("Delete", _menuDanger, GUILayout.Width(88f * s))) { SoundManager.UiClick(); _confirmCloudDelete = false; cs.DeleteAccount(); }
                    if (GUILayout.Button("Keep", _menuQuiet, GUILayout.Width(76f * s))) { SoundManager.UiClick(); _confirmCloudDelete = false; }
                    GUILayout.EndHorizontal();
                }
                else if (GUILayout.Button("Delete Cloud Data…", _menuDanger))
                { SoundManager.UiClick(); _confirmCloudDelete = true; }
            }
            // When enabled, shows the sync status or a default line; when disabled, shows the
            // status only while the code field is open, otherwise the opt-in pitch.
            string status = cs.Enabled ? (cs.Status.Length > 0 ? cs.Status : "cloud sync on — saves also upload") : _enterCodeOpen && cs.Status.Length > 0 ? cs.Status : "optional — keeps your towers in the cloud, playable anywhere";
            GUILayout.Label($"<color=#9aa3bfaa>{status}</color>", new GUIStyle(_menuSub) { fontSize = Ri(11f * s) });
        }

        // ---- Visit / play shell ----

        // Hot-swap the shown world: the renderer and camera re-read the same
        // World each frame.
        public void ReplaceWorld(SimWorld world) => World = world;

        /// <summary>
        /// Creates a blank seed-1 world, wires it with Demo framing and switches to Playing,
        /// without loading any slot.
        /// </summary>
        public void EnterVisitShell()
        {
            var cfg = SimConfig.Default(1UL);
            cfg.CatalogJson = FacilitiesJson; cfg.BalanceJson = BalanceJson;
            World = SimWorldFactory.CreateDefault(in cfg);
            WireRuntime(StartMode.Demo);
            _saves.ClearActive();
            _state = State.Playing;
            LogBoot("Visit");
        }

        /// <summary>
        /// Creates a tagged main camera when none exists. A perspective camera is turned
        /// orthographic with size 12 at (30, 8, −10); an already orthographic camera keeps its size
        /// and position. The solid background is set every time.
        /// </summary>
        static void ConfigureCamera()
        {
            var cam = Camera.main;
            if (cam == null)
            {
                var go = new GameObject("Main Camera") { tag = "MainCamera" };
                cam = go.AddComponent<Camera>();
                go.transform.position = new Vector3(30f, 8f, -10f);
            }
            if (!cam.orthographic)
            {
                cam.orthographic = true;
                cam.orthographicSize = 12f;
                cam.transform.position = new Vector3(30f, 8f, -10f);
                cam.transform.rotation = Quaternion.identity;
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.063f, 0.063f, 0.102f, 1f);
        }

        void FrameCamera(StartMode mode)
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Showcase uses 26, Demo 34, and Fresh max(12, 13/aspect) with aspect floored at 0.3.
            // Examples: 16:9 gives 12, an aspect of 0.5 gives 26 and 0.2 gives about 43.3.
            float halfHeight = mode == StartMode.Showcase ? 26f : mode == StartMode.Demo ? 34f : Mathf.Max(12f, 13f / Mathf.Max(0.3f, cam.aspect));
            cam.orthographicSize = halfHeight;
            float cx = mode == StartMode.Fresh ? 30f : mode == StartMode.Demo ? 90f : 40f;
            // Height 0.55 × half-height puts ground level near the bottom of the view; for Demo
            // that is 18.7.
            cam.transform.position = new Vector3(cx, halfHeight * 0.55f, -10f);
        }

        // Zero-config first run: entering play mode without the scene object
        // still leaves a live client. Inert when a Bootstrap is present.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void EnsureExists()
        {
            // Runs once after the first scene loads; a Bootstrap placed in the scene makes it do
            // nothing.
            if (Object.FindObjectOfType<Bootstrap>() != null) return;
            new GameObject("TowerTime (auto)").AddComponent<Bootstrap>();
        }

        /// <summary>
        /// Only sets state and message; each caller in Awake returns right after, leaving the
        /// client in Failed.
        /// </summary>
        void Fail(string what)
        {
            _state = State.Failed;
            _fatal = what + "\n\nRun the Unity menu  TowerTime → Sync Data & Art  (or batch:\n" +
                     "Unity -batchmode -quit -projectPath unity/TowerTimeUnity -executeMethod " +
                     "TowerTime.Client.EditorTools.ArtImporter.BatchSync), then re-enter Play mode.";
            Debug.LogError("[TowerTime] " + _fatal);
        }

        // ---- Scripted demo towers ----

        static void BuildDemoTower(SimWorld world)
        {
            // Commands are queued and take effect on Step or Run. Shaft ids are assumed to follow
            // build order, 1–6 for the standard shafts and 7 for the express.
            var cat = world.Catalog;
            void Build(string kind, int floor, int cell, int width = -1) =>
                world.Enqueue(SimCommand.Build(cat.Find(kind), floor, cell, width));
            // Lobby and floors.
            Build("lobby", 0, 0, width: 200);
            // Extends floors 1–17 across cells 0–200, matching the lobby width.
            for (int f = 1; f <= 17; f++) world.Enqueue(SimCommand.ExtendFloor(f, 0, 200));
            // Offices on floors 1–14.
            for (int f = 1; f <= 14; f++)
                for (int bay = 0; bay < 6; bay++) { Build("office", f, bay * 18); Build("office", f, bay * 18 + 8); }
            Build("fastfood", 1, 138);
            // Six standard shafts at cells 16, 34, 52, 70, 88 and 106, each spanning floors 0–17.
            for (int s = 0; s < 6; s++) world.Enqueue(SimCommand.BuildShaft(ElevatorKind.Standard, 16 + s * 18, 0, 17));
            // Shafts must exist before cars can be added to them.
            world.Step();
            // Eight cars per shaft, with the second argument running 0, 2, …, 14.
            for (int s = 1; s <= 6; s++) for (int c = 0; c < 8; c++) world.Enqueue(SimCommand.AddCar(new ShaftId(s), c * 2));
            world.Step();
            // Runs at most 6 days, stopping once star 2 is reached.
            RunUntilStar(world, 2, 6);
            // Mixed-use: retail, security, parking, a hotel block, express shaft.
            Build("security", 3, 112);
            Build("housekeeping", 3, 122);
            Build("housekeeping", 4, 122);
            Build("fastfood", 2, 138); Build("restaurant", 1, 152); Build("restaurant", 2, 152);
            for (int k = 0; k < 12; k++) Build("hotel_single", 15, k * 4);
            Build("parking_ramp", -1, 90);
            for (int k = 0; k < 10; k++) Build("parking_space", -1, k * 4);
            // The seventh shaft built, so the cars below address it as ShaftId 7.
            world.Enqueue(SimCommand.BuildShaft(ElevatorKind.Express, 109, 0, 17));
            world.Step();
            for (int c = 0; c < 3; c++) world.Enqueue(SimCommand.AddCar(new ShaftId(7), c * 6));
            world.Step();
            // A second growth phase: up to 14 days waiting for star 3.
            RunUntilStar(world, 3, 14);
            Build("shop", 1, 170); Build("shop", 2, 170); Build("shop", 3, 170);
            Build("theater", 1, 112);
            Build("medical", 3, 134);
            for (int k = 0; k < 10; k++) Build("hotel_twin", 16, k * 6);
            for (int k = 0; k < 6; k++) Build("hotel_suite", 17, k * 10);
            world.Step();
            // Runs a fixed 3600, then steps on to a set weekday time for the opening view.
            world.Run(3600);
            RunToWeekdayLunch(world);
        }

        static void RunUntilStar(SimWorld world, int star, int capDays)
        {
            // Advances whole days and stops early once the star level reaches the target; capDays
            // ≤ 0 runs nothing.
            for (int d = 0; d < capDays && world.Economy.StarLevel < star; d++) world.Run(SimTime.TicksPerDay);
        }

        static void RunToWeekdayLunch(SimWorld world)
        {
            // Steps one at a time, stopping at weekday tick-of-day 525 or after 7200 steps,
            // whichever comes first.
            for (int t = 0; t < 7200; t++)
            {
                if (world.Time.DayKind == DayKind.Weekday && world.Time.TickOfDay == 525) break;
                world.Step();
            }
        }

        // Office tower with a lobby, three local elevators and service stairs.
        static void BuildShowcaseTower(SimWorld world)
        {
            // Lobby 80 wide, floors 1–12 with six offices at cells 10, 18, …, 50, stairs at 72,
            // and shafts at cells 2, 6 and 76 that get ids 1–3.
            var cat = world.Catalog;
            void Build(string kind, int floor, int cell, int width = -1) =>
                world.Enqueue(SimCommand.Build(cat.Find(kind), floor, cell, width));
            Build("lobby", 0, 0, width: 80);
            for (int f = 1; f <= 12; f++) world.Enqueue(SimCommand.ExtendFloor(f, 0, 80));
            for (int f = 1; f <= 12; f++)
                for (int bay = 0; bay < 6; bay++) Build("office", f, 10 + bay * 8);
            Build("fastfood", 1, 60); Build("fastfood", 2, 60);
            Build("stairs", 0, 72);
            // Three local elevators, 3 cars each.
            world.Enqueue(SimCommand.BuildShaft(ElevatorKind.Standard, 2, 0, 12));
            world.Enqueue(SimCommand.BuildShaft(ElevatorKind.Standard, 6, 0, 12));
            world.Enqueue(SimCommand.BuildShaft(ElevatorKind.Standard, 76, 0, 12));
            world.Step(); // shafts must exist before cars are added
            // Three cars per shaft, with the second argument at 2, 6 and 10.
            for (int s = 1; s <= 3; s++) for (int c = 0; c < 3; c++) world.Enqueue(SimCommand.AddCar(new ShaftId(s), 2 + c * 4));
            world.Step();
            world.Run(9000);
        }

        /// <summary>
        /// Id of the row showing the delete confirmation; cleared whenever a rename starts or
        /// manage mode toggles.
        /// </summary>
        string _pendingDeleteId;
        /// <summary>
        /// Row being renamed and its edit text; a rename is committed only through OnGUI's
        /// post-layout step.
        /// </summary>
        string _renameId, _renameText;
        Vector2 _towersScroll;
        /// <summary>
        /// Null means stale; OnGUI reloads it from SaveManager.List on the next menu pass.
        /// </summary>
        List<SaveManager.SlotMeta> _towers;
    }
}
