using TowerTime.SimCore.Core;
using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>
    /// The in-game bottom bar. The static flags are what the rest of the client reads: the camera
    /// stays still while the pointer is over the bar or a handle is being dragged, autosave waits
    /// for a drag or an open panel to finish, and a visit hides the bar (read-only: no building).
    ///
    /// The bar holds the HUD (funds, stars, population, clock), the speed menu, the build tools,
    /// the facility overlay picker, the SAVE panel and the way to the Social screen. A tool is
    /// used on the tower itself: press where it starts, drag if it spans (a floor strip, a lobby,
    /// an elevator's floors) and release to queue the command; the sim answers on its next tick
    /// and a refusal shows above the bar.
    /// </summary>
    public sealed class BuildPalette : MonoBehaviour
    {
        const string TipsPref = "tt.tips";
        const float ErrorSeconds = 4f;
        const int GhostOrder = 60;   // above every layer SnapshotRenderer draws

        /// <summary>Starter hints shown in-game; on by default and kept across runs.</summary>
        public static bool TipsEnabled
        {
            get => PlayerPrefs.GetInt(TipsPref, 1) == 1;
            set { PlayerPrefs.SetInt(TipsPref, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Read from the mouse at call time, not cached from the last OnGUI, so a press that lands
        /// on the bar in the same frame the mouse arrived there is still the bar's. Any modal on
        /// screen (this bar's panels or another screen's) counts as UI too; the lock UiModal keeps
        /// for the frame after this bar's own panel closes does not, as the click that closed it
        /// has already been taken.
        /// </summary>
        public static bool PointerOverUI
        {
            get
            {
                if (Hidden || Time.frameCount - _barFrame > 1) return false;
                if (AnyModalOpen || (UiModal.InputLocked && Time.frameCount - _panelFrame > 1)) return true;
                Vector3 m = Input.mousePosition;
                return _barRect.Contains(new Vector2(m.x, Screen.height - m.y));
            }
        }

        public static bool DraggingHandle { get; private set; }
        public static bool AnyModalOpen { get; private set; }
        public static bool Hidden { get; set; }

        enum ToolKind { None, Floor, Facility, Shaft, AddCar, Demolish, RemoveCar }
        enum Panel { None, Tools, Save }

        static readonly string[] OverlayLabels = { "None", "Rating", "Value", "Rooms" };

        // The bar's rect in GUI space and the frame it was last drawn; PointerOverUI reads both.
        static Rect _barRect;
        static int _barFrame = -10, _panelFrame = -10;

        Bootstrap _boot;
        SimHost _host;
        CameraRig _rig;
        SaveManager _saves;

        ToolKind _tool;
        FacilityKindId _kind;
        ElevatorKind _elevator;
        // Grid cell under the pointer now, and where the current press started.
        int _curFloor, _curCell, _downFloor, _downCell;
        SpriteRenderer _ghost;

        Panel _open;
        UiModal _modal;
        Vector2 _toolsScroll;
        string _saveName = "";

        GUIStyle _panel, _hud, _label, _note, _error, _button, _primary, _field;
        int _fontSize = -1;

        public void Init(Bootstrap boot, SimHost host, CameraRig rig, SaveManager saves)
        {
            _boot = boot;
            _host = host;
            _rig = rig;
            _saves = saves;
            // Footprint of the tool under the pointer: a 1×1-unit white sprite scaled to the cells
            // it covers, placed through the rig's grid mapping like the renderer's fills.
            var white = Texture2D.whiteTexture;
            _ghost = new GameObject("BuildGhost").AddComponent<SpriteRenderer>();
            _ghost.sprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), Vector2.zero, white.width);
            _ghost.sortingOrder = GhostOrder;
            _ghost.color = new Color(UiTheme.Accent.r, UiTheme.Accent.g, UiTheme.Accent.b, 0.45f);
            _ghost.enabled = false;
            // The chip's unread count comes from a silent feed fetch; it does nothing with cloud sync off.
            SocialScreen.Instance?.RefreshBadge();
        }

        void OnDestroy()
        {
            // The flags are static and outlive a scene reload; a bar that is gone holds nothing.
            DraggingHandle = false;
            AnyModalOpen = false;
            _barFrame = _panelFrame = -10;
        }

        SimWorld LiveWorld => _boot != null && _boot.IsPlaying && !Hidden ? _host.World : null;

        void Update()
        {
            var world = LiveWorld;
            if (world == null)
            {
                // A visit starting mid-gesture or with a panel up drops both; nothing is built.
                DraggingHandle = false;
                AnyModalOpen = false;
                _open = Panel.None;
                if (_ghost != null) _ghost.enabled = false;
                return;
            }
            _rig.ScreenToGrid(Input.mousePosition, out _curFloor, out _curCell);
            if (_tool != ToolKind.None && Input.GetMouseButtonDown(0) && !PointerOverUI)
            {
                _downFloor = _curFloor;
                _downCell = _curCell;
                DraggingHandle = true;
            }
            else if (DraggingHandle && !Input.GetMouseButton(0))
            {
                // The footprint is read before the flag drops, while it still spans from the press.
                Apply(world);
                DraggingHandle = false;
            }

            bool show = _tool != ToolKind.None && (DraggingHandle || !PointerOverUI);
            _ghost.enabled = show;
            if (!show) return;
            Footprint(world, out int floor, out int cell, out int w, out int h);
            _ghost.transform.position = _rig.GridToWorld(floor, cell);
            _ghost.transform.localScale = new Vector3(w, h * SnapshotRenderer.FloorHeight, 1f);
        }

        /// <summary>
        /// Bottom floor, left cell and size of what the tool would make. A strip (floor, a dragged
        /// lobby) runs along the floor where the press started; an elevator runs up or down the
        /// column where it started; everything else sits under the pointer, a facility centred on
        /// it.
        /// </summary>
        void Footprint(SimWorld world, out int floor, out int cell, out int w, out int h)
        {
            int f0 = DraggingHandle ? _downFloor : _curFloor, c0 = DraggingHandle ? _downCell : _curCell;
            floor = _curFloor; cell = _curCell; w = 1; h = 1;
            bool strip = _tool == ToolKind.Floor;
            if (_tool == ToolKind.Facility)
            {
                var def = world.Catalog.Get(_kind);
                h = Mathf.Max(1, def.HeightFloors);
                // A click on a variable-width kind gives its narrowest width, as SimCore's -1 does.
                strip = def.Has(PlacementRule.VariableWidth) && c0 != _curCell;
                w = Mathf.Max(def.WidthCells, def.MinWidth);
                cell = _curCell - w / 2;
            }
            if (strip)
            {
                floor = f0;
                cell = Mathf.Min(c0, _curCell);
                w = Mathf.Max(c0, _curCell) - cell + 1;
            }
            else if (_tool == ToolKind.Shaft)
            {
                cell = c0;
                floor = Mathf.Min(f0, _curFloor);
                h = Mathf.Max(f0, _curFloor) - floor + 1;
                w = world.Balance.ShaftWidthCells(_elevator);
            }
        }

        /// <summary>
        /// Queues the tool's command. Where nothing is under the pointer the command still goes
        /// with an empty id, so the sim's NotFound comes back to the player like any refusal.
        /// </summary>
        void Apply(SimWorld world)
        {
            Footprint(world, out int floor, out int cell, out int w, out int h);
            ShaftId shaft = ShaftAt(world, floor, cell, out int cars);
            switch (_tool)
            {
                case ToolKind.Floor: _host.EnqueueCommand(SimCommand.ExtendFloor(floor, cell, w)); break;
                case ToolKind.Facility: _host.EnqueueCommand(SimCommand.Build(_kind, floor, cell, w)); break;
                case ToolKind.Shaft: _host.EnqueueCommand(SimCommand.BuildShaft(_elevator, cell, floor, floor + h - 1)); break;
                case ToolKind.AddCar: _host.EnqueueCommand(SimCommand.AddCar(shaft, floor)); break;
                case ToolKind.RemoveCar: _host.EnqueueCommand(SimCommand.RemoveCar(shaft, cars - 1)); break;
                case ToolKind.Demolish:
                    // A facility wins over a shaft running past it; the two are separate grid layers.
                    FacilityId f = world.Facilities.FacilityAt(floor, cell);
                    _host.EnqueueCommand(f.IsNone && !shaft.IsNone ? SimCommand.RemoveShaft(shaft) : SimCommand.Demolish(f));
                    break;
            }
        }

        static ShaftId ShaftAt(SimWorld world, int floor, int cell, out int cars)
        {
            var shafts = world.Transit.Shafts;
            for (int i = 0; i < shafts.Count; i++)
            {
                var s = shafts[i];
                if (floor >= s.FloorMin && floor <= s.FloorMax && cell >= s.Cell && cell < s.Cell + world.Balance.ShaftWidthCells(s.Kind))
                {
                    cars = s.CarCount;
                    return s.Id;
                }
            }
            cars = 0;
            return ShaftId.None;
        }

        // ---- Bar ----

        void OnGUI()
        {
            var world = LiveWorld;
            if (world == null) return;
            float s = UiTheme.UiScale();
            EnsureStyles(s);
            if (_modal == null) _modal = new UiModal(20681);

            // A panel replaces the bar while it is up, so no bar button answers under the modal.
            if (_open != Panel.None)
            {
                bool tools = _open == Panel.Tools;
                if (_modal.Draw(tools ? "BUILD" : "SAVE", tools ? 640f : 480f, tools ? 680f : 330f, tools ? (System.Action)DrawTools : DrawSave))
                { SoundManager.UiClick(); _open = Panel.None; }
                AnyModalOpen = _open != Panel.None;
                _barFrame = _panelFrame = Time.frameCount;
                return;
            }
            AnyModalOpen = false;

            Rect safe = Screen.safeArea;
            float rowH = 40f * s, pad = 8f * s, barH = rowH * 2f + pad * 3f;
            // safe.y is the bottom inset in Screen space (bottom-left origin), so the bar's top in
            // GUI space sits barH above Screen.height - safe.y.
            _barRect = new Rect(safe.x, Screen.height - safe.y - barH, safe.width, barH);
            _barFrame = Time.frameCount;
            DrawNote(s, world);
            GUI.Box(_barRect, GUIContent.none, _panel);
            GUILayout.BeginArea(new Rect(_barRect.x + pad, _barRect.y + pad, _barRect.width - pad * 2f, barH - pad * 2f));

            GUILayout.BeginHorizontal(GUILayout.Height(rowH));
            GUILayout.Label($"${world.Economy.Funds:n0}   ★{world.Economy.StarLevel}   {world.People.StarPopulation} pop   {world.Time.Stamp}",
                _hud, GUILayout.Width(470f * s), GUILayout.Height(rowH));
            // The speed menu: each tap steps pause → 1× → 2× → 4× → pause.
            if (GUILayout.Button(_host.Paused ? "Paused" : $"Speed {_host.Speed}×", _button, GUILayout.Width(110f * s), GUILayout.Height(rowH)))
            { SoundManager.UiClick(); _host.CycleSpeed(); }
            GUILayout.FlexibleSpace();
            var cs = CloudSync.Instance;
            if (cs != null && cs.Enabled
                && GUILayout.Button(SocialScreen.Unread > 0 ? "Feed · " + SocialScreen.Unread : "Social", _button, GUILayout.Width(110f * s), GUILayout.Height(rowH)))
            { SoundManager.UiClick(); SocialScreen.Instance?.Open(); }
            GUILayout.EndHorizontal();

            GUILayout.Space(pad);
            GUILayout.BeginHorizontal(GUILayout.Height(rowH));
            if (GUILayout.Button("Build", _primary, GUILayout.Width(96f * s), GUILayout.Height(rowH)))
            { SoundManager.UiClick(); _open = Panel.Tools; }
            GUILayout.Label(ToolHint(world), _label, GUILayout.ExpandWidth(true), GUILayout.Height(rowH));
            if (_tool != ToolKind.None && GUILayout.Button("Cancel", _button, GUILayout.Width(84f * s), GUILayout.Height(rowH)))
            { SoundManager.UiClick(); _tool = ToolKind.None; }
            GUILayout.BeginVertical(GUILayout.Width(300f * s));
            var overlay = (SnapshotRenderer.FacilityOverlay)UiModal.Segmented((int)SnapshotRenderer.Overlay, OverlayLabels, rowH, s);
            GUILayout.EndVertical();
            if (overlay != SnapshotRenderer.Overlay) { SoundManager.UiClick(); SnapshotRenderer.Overlay = overlay; }
            if (GUILayout.Button("Save", _button, GUILayout.Width(84f * s), GUILayout.Height(rowH)))
            {
                SoundManager.UiClick();
                _saveName = _saves.HasActiveSlot ? _saves.ActiveName : "My Tower";
                _open = Panel.Save;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        /// <summary>A refused command for a few seconds, else a starter tip when tips are on.</summary>
        void DrawNote(float s, SimWorld world)
        {
            bool failed = !string.IsNullOrEmpty(_host.LastCommandError) && Time.unscaledTime - _host.LastCommandErrorTime < ErrorSeconds;
            string text = failed ? _host.LastCommandError : TipsEnabled ? Tip(world) : null;
            if (text == null) return;
            float w = Mathf.Min(_barRect.width * 0.9f, 720f * s), h = 34f * s;
            var r = new Rect(_barRect.x + (_barRect.width - w) / 2f, _barRect.y - h - 6f * s, w, h);
            GUI.Box(r, GUIContent.none, _panel);
            GUI.Label(r, text, failed ? _error : _note);
        }

        string Tip(SimWorld world)
        {
            if (world.Facilities.CountOf(world.Catalog.KindLobby) == 0)
                return "Tip: open Build, pick Lobby and drag along the ground floor.";
            if (world.Grid.MaxFloorBuilt < 1)
                return "Tip: pick Floor and drag above the lobby, then put offices and shops on it.";
            if (world.Transit.CountShafts == 0)
                return "Tip: people need a way up. Pick an elevator and drag from the lobby to the top floor.";
            return "Tip: Speed steps the clock (Space pauses); right-drag pans while a tool is picked.";
        }

        string ToolHint(SimWorld world)
        {
            switch (_tool)
            {
                case ToolKind.Floor: return $"Floor · ${world.Balance.SlabCostPerCell:n0} a cell — drag along a floor";
                case ToolKind.Facility:
                    var def = world.Catalog.Get(_kind);
                    return $"{def.DisplayName} · ${def.BuildCost:n0} — " + (def.Has(PlacementRule.VariableWidth) ? "drag along the floor" : "click to place");
                case ToolKind.Shaft: return $"{_elevator} elevator — drag from its bottom floor to its top";
                case ToolKind.AddCar: return "Add car — click a shaft on the car's home floor";
                case ToolKind.RemoveCar: return "Remove car — click a shaft";
                case ToolKind.Demolish: return "Demolish — click a facility or an elevator";
                default: return "<color=#9aa3bfcc>Pick a tool from Build</color>";
            }
        }

        // ---- Panels ----

        void DrawTools()
        {
            float s = UiTheme.UiScale();
            var world = _host.World;
            float cellW = 180f * s, cellH = 52f * s;
            int col = 0;
            // Three tools a row; a pick closes the panel and arms the tool.
            void Pick(string label, ToolKind tool, FacilityKindId kind = default, ElevatorKind elevator = default)
            {
                if (col == 0) GUILayout.BeginHorizontal();
                if (GUILayout.Button(label, _button, GUILayout.Width(cellW), GUILayout.Height(cellH)))
                {
                    SoundManager.UiClick();
                    _tool = tool; _kind = kind; _elevator = elevator;
                    _open = Panel.None;
                }
                if (++col == 3) { GUILayout.EndHorizontal(); col = 0; }
            }
            void EndRows() { if (col > 0) GUILayout.EndHorizontal(); col = 0; GUILayout.Space(8f * s); }

            _toolsScroll = GUILayout.BeginScrollView(_toolsScroll, GUILayout.ExpandHeight(true));
            UiModal.Eyebrow("FLOORS & FACILITIES", s);
            Pick($"<b>Floor</b>\n${world.Balance.SlabCostPerCell:n0} a cell", ToolKind.Floor);
            foreach (var def in world.Catalog.Defs)
            {
                // Locked kinds stay pickable: the sim's refusal tells the player what it takes.
                string locked = world.Economy.IsUnlocked(def.Kind) ? "" : $"  <color=#9aa3bfcc>★{def.StarRequired}</color>";
                Pick($"<b>{def.DisplayName}</b>\n${def.BuildCost:n0}{locked}", ToolKind.Facility, def.Kind);
            }
            EndRows();
            UiModal.Eyebrow("ELEVATORS", s);
            foreach (ElevatorKind k in System.Enum.GetValues(typeof(ElevatorKind)))
                Pick($"<b>{k} elevator</b>\nfrom ${world.Balance.ShaftCost(k) + world.Balance.ShaftPerFloorCost + world.Balance.CarCost(k):n0}", ToolKind.Shaft, default, k);
            Pick("<b>Add car</b>\nto a shaft", ToolKind.AddCar);
            EndRows();
            UiModal.Eyebrow("REMOVE", s);
            Pick("<b>Demolish</b>\nfacility or elevator", ToolKind.Demolish);
            Pick("<b>Remove car</b>\nfrom a shaft", ToolKind.RemoveCar);
            EndRows();
            GUILayout.EndScrollView();
        }

        void DrawSave()
        {
            float s = UiTheme.UiScale();
            GUILayout.Label(_saves.HasActiveSlot ? $"Saving to “{_saves.ActiveName}”" : "This tower isn't saved yet.", _label);
            if (GUILayout.Button("Save", _primary, GUILayout.Height(48f * s)))
            { SoundManager.UiClick(); _saves.SaveActive(_saveName); }
            GUILayout.Space(10f * s);
            UiModal.Eyebrow("SAVE AS NEW", s);
            GUILayout.BeginHorizontal();
            _saveName = GUILayout.TextField(_saveName ?? "", _field, GUILayout.ExpandWidth(true), GUILayout.Height(44f * s));
            if (GUILayout.Button("Save as New", _button, GUILayout.Width(140f * s), GUILayout.Height(44f * s)))
            { SoundManager.UiClick(); _saves.SaveAsNew(_saveName); }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f * s);
            if (_saves.Status.Length > 0) GUILayout.Label(_saves.Status, _note);
        }

        void EnsureStyles(float s)
        {
            int fs = Mathf.RoundToInt(14f * s);
            // Rebuilt only when the scaled font size changes; GUI.skin is only readable in OnGUI.
            if (_panel != null && _fontSize == fs) return;
            _fontSize = fs;
            _panel = new GUIStyle(GUI.skin.box);
            _hud = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(15f * s), fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            _label = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(13f * s), richText = true, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip };
            _note = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(12f * s), richText = true, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            _error = new GUIStyle(_note);
            _button = new GUIStyle(GUI.skin.button) { fontSize = Mathf.RoundToInt(12f * s), richText = true, alignment = TextAnchor.MiddleCenter };
            _primary = new GUIStyle(_button) { fontSize = fs, fontStyle = FontStyle.Bold };
            _field = new GUIStyle(GUI.skin.textField) { fontSize = fs };
            UiTheme.StylePanel(_panel);
            UiTheme.StyleHud(_hud);
            UiTheme.StyleLabel(_label);
            UiTheme.StyleLabelDim(_note);
            UiTheme.StyleLabel(_error);
            _error.normal.textColor = TowerTimePalette.StateBad;
            UiTheme.StyleButton(_button);
            UiTheme.StylePrimary(_primary);
            UiTheme.StyleButton(_field);
        }
    }
}
