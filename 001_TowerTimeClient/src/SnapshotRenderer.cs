/*
 * Draws the tower's render snapshot as pooled Unity sprites, and rebuilds them only when the
 * snapshot version, the zoom tier or the overlay changes, or while a fire or the helicopter is
 * animating. LateUpdate steps the helicopter first and then calls Rebuild. Rebuild resets the pool
 * and runs fixed passes: corridors, structure, facilities, transit pieces, shafts, cars, then
 * queues and people when zoomed in, and last the helicopter. DrawShafts fills the shaft-id map
 * that the car and queue passes read, so it must run before them. Renderers not taken from the
 * pool during a rebuild are deactivated at its end.
 */
using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;
using UnityEngine;

namespace TowerTime.Client
{
    /// <summary>Draws the tower from the current render snapshot using pooled sprite renderers.</summary>
    public sealed class SnapshotRenderer : MonoBehaviour
    {
        /// <summary>
        /// World units per cell and per floor; every x is cell * CellWidth and every y is floor *
        /// FloorHeight, so generated sprites are sized to match, for example the corridor sprite is
        /// exactly 1 by 3 units.
        /// </summary>
        public const float CellWidth = 1f;
        public const float FloorHeight = 3f;
        /// <summary>
        /// Camera orthographic size above which the far tier is used: queues and people are
        /// skipped, shafts collapse to one stretched wall, and facility art stops animating. It
        /// also stands in for the helicopter's half screen width when there is no camera.
        /// </summary>
        public const float LodOrthoSize = 60f;

        // Dim factor for unpowered facilities and for loaded cars.
        private const float DarkDim = 0.6f;

        // Sort orders (higher draws later).
        private const int OrderSlab = 0;
        private const int OrderSlabEdge = 1;
        private const int OrderFacility = 10;
        private const int OrderBanner = 13;
        private const int OrderTransitPiece = OrderFacility + 4;
        private const int OrderTruss = OrderFacility + 3;
        private const int OrderShaft = 20;
        private const int OrderUnserved = 22;
        private const int OrderCar = 24;
        private const int OrderDoors = 26;
        private const int OrderQueue = 30;
        private const int OrderPerson = 40;
        private const int OrderHeli = 50;
        private const int OrderFire = 46;       // above facility art, below people

        /// <summary>
        /// Cap on ghost figures drawn beside one queue; real waiters standing near the queue are
        /// subtracted from it.
        /// </summary>
        private const int MaxGhostsPerQueue = 6;
        /// <summary>
        /// World units per second, passed to Vector2.MoveTowards as the per-frame step scaled by
        /// Time.deltaTime.
        /// </summary>
        private const float HeliSpeed = 22f;
        /// <summary>
        /// Categories treated as rooms by the Rooms overlay; they get a flat state colour instead
        /// of their art.
        /// </summary>
        private const FacilityCategoryMask RoomKinds = FacilityCategoryMask.Residential | FacilityCategoryMask.Hotel;

        private Bootstrap _boot;
        private SimHost _host;
        private Camera _cam;
        private SpritePool _pool;
        private Sprite _whiteSprite;
        private Sprite _corridorSprite;
        private Sprite[] _digits;
        /// <summary>
        /// Starts at int.MinValue so the first LateUpdate with a snapshot never matches the cache
        /// and always rebuilds.
        /// </summary>
        private int _lastVersion = int.MinValue;
        private bool _lastFar;
        private FacilityOverlay _lastOverlay;
        /// <summary>
        /// Set by DrawFireOverlay during a rebuild and cleared at the start of the next one, so it
        /// stays true only while some run is still flagged OnFire.
        /// </summary>
        private bool _hasFire;
        private bool _heliVisible;
        /// <summary>
        /// True from the frame the fire event ends until the helicopter reaches its exit point;
        /// while set, the exit target is not recomputed.
        /// </summary>
        private bool _heliLeaving;
        private bool _heliFacingRight;
        private float _heliX;
        private float _heliY;
        private float _heliTargetX;
        private float _heliTargetY;
        /// <summary>
        /// Scratch sets and map reused on every rebuild instead of being reallocated; each is
        /// cleared at the start of the pass that fills it.
        /// </summary>
        private readonly HashSet<int> _restFloors = new HashSet<int>();
        private readonly HashSet<int> _multiFloorSeen = new HashSet<int>();
        /// <summary>
        /// ShaftId to index into snap.Shafts, filled by DrawShafts and read by DrawCars, DrawQueues
        /// and the unserved-stop pass, so a car or queue whose shaft id is absent is skipped.
        /// </summary>
        private readonly Dictionary<int, int> _shaftIndexById = new Dictionary<int, int>();
        // Floor -> (SlabStart, SlabEndEx) for the truss and roof cap pass; rebuilt per Rebuild call.
        private readonly Dictionary<int, (int Start, int End)> _slabByFloor = new Dictionary<int, (int, int)>();
        /// <summary>
        /// Floor and cell of each person waiting for an elevator, gathered in DrawQueues so ghosts
        /// are not drawn where a real waiter already stands.
        /// </summary>
        private readonly List<(int Floor, float Cell)> _detailedWaiters = new List<(int Floor, float Cell)>(64);

        private static readonly Color SlabColor = new Color(0.16f, 0.16f, 0.21f, 1f);
        private static readonly Color SlabDeckColor = new Color(0.1254902f, 0.14117648f, 0.18039216f, 1f);
        private static readonly Color SlabLipColor = new Color(0.2901961f, 0.32156864f, 0.3764706f, 1f);
        private static readonly Color ParapetColor = new Color(0.55f, 0.6f, 0.68f, 1f);
        private static readonly Color UnservedTint = new Color(0f, 0f, 0f, 0.45f);
        private static readonly Color DirtyTint = new Color(1.0f, 0.92f, 0.5f, 1f);
        private static readonly Color InfestedTint = new Color(1.0f, 0.45f, 1.0f, 1f);
        private static readonly Color FireTint = new Color(1.0f, 0.25f, 0.15f, 1f);

        /// <summary>Archetype rotation for queue ghosts; derived from ids each frame, no extra client state needed.</summary>
        private static readonly Archetype[] GhostArchetypes =
        {
            Archetype.OfficeWorker, Archetype.Visitor, Archetype.Disruptor, Archetype.Resident, Archetype.PersonOfInterest,
        };

        /// <summary>
        /// Tints multiplied into occupied parking spaces; CarTint picks one by hashing the facility
        /// id, so a given space keeps the same colour across frames.
        /// </summary>
        private static readonly Color[] CarTints =
        {
            new Color(1f, 1f, 1f),
            new Color(0.84f, 0.9f, 1f),
            new Color(1f, 0.86f, 0.8f),
            new Color(0.84f, 1f, 0.9f),
            new Color(1f, 0.96f, 0.78f),
            new Color(1f, 0.84f, 0.88f),
        };

        public enum FacilityOverlay { None, Rating, Value, Rooms }

        /// <summary>
        /// Static and shared by every renderer instance; it is set from outside, and LateUpdate
        /// compares it with _lastOverlay to force a rebuild when it changes.
        /// </summary>
        public static FacilityOverlay Overlay;

        /// <summary>
        /// Overlay palette: Rating maps A, B and C to green, yellow and red, Value blends red
        /// through yellow to green, and Rooms uses blue, red, the dark green infested colour and
        /// OvDim.
        /// </summary>
        private static readonly Color OvGreen = new Color(0.30f, 0.82f, 0.38f);
        private static readonly Color OvYellow = new Color(0.95f, 0.80f, 0.28f);
        private static readonly Color OvRed = new Color(0.90f, 0.34f, 0.30f);
        private static readonly Color OvGrey = new Color(0.42f, 0.45f, 0.50f);
        private static readonly Color OvBlue = new Color(0.36f, 0.56f, 0.95f);
        private static readonly Color OvInfested = new Color(0.10f, 0.26f, 0.12f);
        private static readonly Color OvDim = new Color(0.20f, 0.22f, 0.26f); // Rooms overlay: non-room facilities

        /// <summary>
        /// Also reused by the far-view marker in DrawFacilities, so dirty and infested runs read
        /// the same in both places.
        /// </summary>
        internal static readonly Color RoomsDirty = OvRed; // "room needs cleaning" in the Rooms overlay
        internal static readonly Color RoomsInfested = OvInfested; // "room has roaches" in the Rooms overlay

        /// <summary>
        /// Keys for SpriteDatabase lookups; callers check for a null result or go through Place,
        /// which draws nothing for a null sprite.
        /// </summary>
        private const string FireEventId = "fire";
        private const string FlameId0 = "fx.fire.flame0";
        private const string FlameId1 = "fx.fire.flame1";
        private const string FlameId2 = "fx.fire.flame2";
        private const string SmokeId0 = "fx.fire.smoke0";
        private const string SmokeId1 = "fx.fire.smoke1";
        private const string EmberId = "fx.fire.ember";
        private const string CharredId = "fx.fire.charred";
        private const string HeliBody0 = "fx.heli.body0";
        private const string HeliBody1 = "fx.heli.body1";
        private const string HeliSprayId = "fx.heli.spray";
        private const string CorridorDayId = "fx.corridor.day";
        private const string CorridorNightId = "fx.corridor.night";
        private const string CorridorDoorDayId = "fx.corridor.door.day";
        private const string CorridorDoorNightId = "fx.corridor.door.night";
        private const string TrussId = "fx.truss";
        private const string BannerForSale = "ui.sign.banner.for_sale";
        private const string BannerForLease = "ui.sign.banner.for_lease";
        private const string BannerOpenSoon = "ui.sign.banner.open_soon";
        private const string BadgeFull = "ui.sign.badge.full";

        /// <summary>
        /// Must run before LateUpdate can draw anything; until _host is set, LateUpdate returns at
        /// once. Camera.main is captured once here.
        /// </summary>
        public void Init(Bootstrap boot, SimHost host)
        {
            _boot = boot;
            _host = host;
            _cam = Camera.main;
            // Every pooled renderer is parented under this object.
            var parent = new GameObject("TowerView").transform;
            _pool = new SpritePool(parent);
            // White sprite for flat fills (slabs, overlays, markers).
            var white = Texture2D.whiteTexture;
            // Pixels per unit equals the texture width and the pivot is the bottom-left corner, so
            // the sprite is one unit square and a renderer's localScale gives its size in world
            // units directly.
            _whiteSprite = Sprite.Create(white, new Rect(0, 0, white.width, white.height), Vector2.zero, white.width);
            _corridorSprite = MakeCorridorSprite();
            _digits = MakeDigits();
        }

        /// <summary>
        /// Builds ten 3 by 5 pixel glyph sprites at 6 pixels per unit, so each digit is 0.5 units
        /// wide and 5/6 units tall, matching the digit width used in DrawNumber.
        /// </summary>
        private static Sprite[] MakeDigits()
        {
            // Hand-rolled 3x5 bitmaps, rows top-to-bottom; '1' bits are lit pixels, '0' are left transparent.
            string[] glyphs =
            {
                "111" + "101" + "101" + "101" + "111", // 0
                "010" + "010" + "010" + "010" + "010", // 1
                "111" + "001" + "111" + "100" + "111", // 2
                "111" + "001" + "111" + "001" + "111", // 3
                "101" + "101" + "111" + "001" + "001", // 4
                "111" + "100" + "111" + "001" + "111", // 5
                "111" + "100" + "111" + "101" + "111", // 6
                "111" + "001" + "001" + "010" + "010", // 7
                "111" + "101" + "111" + "101" + "111", // 8
                "111" + "101" + "111" + "001" + "111", // 9
            };
            var digits = new Sprite[10];
            for (int d = 0; d < 10; d++)
            {
                var tex = new Texture2D(3, 5, TextureFormat.RGBA32, false);
                // Point filtering keeps each lit pixel a sharp block when the tiny texture is
                // scaled up on screen.
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                for (int row = 0; row < 5; row++)
                {
                    for (int col = 0; col < 3; col++)
                    {
                        bool lit = glyphs[d][row * 3 + col] == '1';
                        // Texture rows count from the bottom, so string row 0, the top of the
                        // glyph, is written to pixel row 4.
                        tex.SetPixel(col, 4 - row, lit ? Color.white : Color.clear);
                    }
                }
                tex.Apply();
                digits[d] = Sprite.Create(tex, new Rect(0f, 0f, 3f, 5f), Vector2.zero, 6f);
            }
            return digits;
        }

        /// <summary>
        /// Fallback corridor sprite, 16 by 48 pixels at 16 per unit, so it is one cell wide and one
        /// floor tall; DrawCorridors stretches it across a whole floor with localScale.x.
        /// </summary>
        private static Sprite MakeCorridorSprite()
        {
            var tex = new Texture2D(16, 48, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            var floorColor = new Color(0.2f, 0.17f, 0.14f);
            var wallColor = new Color(0.17f, 0.18f, 0.23f);
            var ceilingColor = new Color(0.26f, 0.28f, 0.35f);
            var skirtColor = new Color(0.13f, 0.13f, 0.17f);
            for (int y = 0; y < 48; y++)
            {
                // Bottom to top: rows 0 to 4 are floor, 5 and 6 skirting, 45 to 47 ceiling, and
                // everything between is wall.
                var c = y < 5 ? floorColor : y < 7 ? skirtColor : y >= 45 ? ceilingColor : wallColor;
                for (int x = 0; x < 16; x++)
                    tex.SetPixel(x, y, c);
            }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, 16f, 48f), Vector2.zero, 16f);
        }

        private void LateUpdate()
        {
            // Nothing is drawn until Init has supplied a host and the host has produced a
            // snapshot.
            if (_host == null || _host.Snapshot == null) return;
            var snap = _host.Snapshot;
            // Runs every frame before the cache check, so the helicopter keeps moving and its
            // state is current when deciding whether to rebuild.
            UpdateHelicopter(snap);
            // Far tier when the camera is zoomed out past LodOrthoSize; with no camera it is
            // always the near tier.
            bool far = _cam != null && _cam.orthographicSize > LodOrthoSize;
            // Rebuild is normally gated on a new snapshot version, but the fire animation and the helicopter glide both need
            // re-emitting every frame while there is (or was) an active fire, so those two states bypass the version cache.
            // Overlay and zoom-tier changes also force a rebuild.
            if (!_hasFire && !_heliVisible && _host.Version == _lastVersion && far == _lastFar && Overlay == _lastOverlay) return;
            _lastVersion = _host.Version;
            _lastFar = far;
            _lastOverlay = Overlay;
            Rebuild(snap, far);
        }

        /// <summary>Periods 4 and later count as night, as does period 0 before tick 75.</summary>
        public static bool IsDayTime(SimTime t) => t.Period < 4 && !(t.Period == 0 && t.TickOfPeriod < 75);

        /// <summary>
        /// One full redraw: every pass pulls renderers from the pool in turn, and EndFrame hides
        /// whatever this redraw did not use. Passes set sorting orders explicitly, so the call
        /// order decides pool slots, not what draws on top.
        /// </summary>
        private void Rebuild(RenderSnapshot snap, bool far)
        {
            var world = _host.World;
            // With no world the pool is neither reset nor ended, so the sprites from the previous
            // rebuild stay as they were.
            if (world == null) return;
            var catalog = world.Catalog;
            var db = _boot.Database;
            bool day = IsDayTime(snap.Time);

            _pool.BeginFrame();
            // DrawFireOverlay (emitted inside DrawFacilities) sets this.
            _hasFire = false;
            DrawCorridors(snap, db, day, far);
            DrawStructure(snap, db, far);
            DrawFacilities(snap, world, catalog, db, day, far);
            DrawTransitPieces(snap, world, catalog, db, day, far);
            DrawShafts(snap, db, far);
            DrawCars(snap, db);
            if (!far)
            {
                DrawQueues(snap, db);
                DrawPeople(snap, db);
            }
            DrawHelicopter(db);
            _pool.EndFrame();
        }

        /// <summary>
        /// Near tier with corridor art: one tile per slab cell, some of them door tiles. Far tier
        /// or no art: a single generated corridor sprite stretched over the floor's slab span and
        /// dimmed to 0.62 at night. A floor with no slab cells draws nothing.
        /// </summary>
        private void DrawCorridors(RenderSnapshot snap, SpriteDatabase db, bool day, bool far)
        {
            // Corridor tile art per cell when zoomed in and available; otherwise one stretched generated corridor sprite per floor.
            Sprite corridorDay = null, corridorDoor = null;
            if (!far)
            {
                corridorDay = db.Get(day ? CorridorDayId : CorridorNightId);
                corridorDoor = db.Get(day ? CorridorDoorDayId : CorridorDoorNightId);
                // A missing door tile falls back to the plain tile, so door cells still get a
                // corridor.
                if (corridorDoor == null) corridorDoor = corridorDay;
            }
            // The brightness factor only colours the generated fallback sprite; the tile art gets
            // its day or night look from the sprite id chosen above.
            float bright = day ? 1f : 0.62f;
            var c = new Color(bright, bright, bright, 1f);
            for (int i = 0; i < snap.Floors.Count; i++)
            {
                var f = snap.Floors[i];
                int count = f.SlabEndEx - f.SlabStart;
                if (count <= 0) continue;
                if (corridorDay != null)
                {
                    float fy = f.Floor * FloorHeight;
                    for (int cell = f.SlabStart; cell < f.SlabEndEx; cell++)
                    {
                        // The cell is hashed with a fixed multiplier, the floor is added, and the
                        // result is taken mod 4, so about one cell in four shows a door, always
                        // the same cells for a given layout.
                        bool door = ((uint)(cell * unchecked((int)0x9E3779B1) + f.Floor) % 4u) == 0u;
                        Place(door ? corridorDoor : corridorDay, cell * CellWidth, fy, orderOverride: 0);
                    }
                    continue;
                }
                // One renderer per floor: it starts at the slab's first cell and is scaled on x by
                // the cell count, for example slab cells 3 to 10 give x = 3 and a width of 7
                // units.
                var corridor = _pool.Acquire();
                corridor.sprite = _corridorSprite;
                corridor.color = c;
                corridor.sortingOrder = 0;
                corridor.transform.position = new Vector3(f.SlabStart * CellWidth, f.Floor * FloorHeight, 0f);
                corridor.transform.localScale = new Vector3(count * CellWidth, 1f, 1f);
            }
        }

        /// <summary>Slabs with their lip strip, truss pillars at segment ends (none on basement floors) and the roof parapet.
        /// A floor with no slab segment draws nothing.</summary>
        private void DrawStructure(RenderSnapshot snap, SpriteDatabase db, bool far)
        {
            // First pass: record each floor's slab span and find the highest floor that has one,
            // because the truss rule needs the floor above and the roof needs the top floor.
            _slabByFloor.Clear();
            int topFloor = int.MinValue;
            for (int i = 0; i < snap.Floors.Count; i++)
            {
                var f = snap.Floors[i];
                if (f.SlabEndEx <= f.SlabStart) continue;
                _slabByFloor[f.Floor] = (f.SlabStart, f.SlabEndEx);
                if (f.Floor > topFloor) topFloor = f.Floor;
            }
            // No floor has a slab, so there is no structure, truss or parapet to draw.
            if (topFloor == int.MinValue) return;

            var trussSprite = db.Get(TrussId);

            for (int i = 0; i < snap.Floors.Count; i++)
            {
                var f = snap.Floors[i];
                int count = f.SlabEndEx - f.SlabStart;
                if (count <= 0) continue;
                float fx = f.SlabStart * CellWidth;
                float fy = f.Floor * FloorHeight;
                // Concrete slab + brighter lip strip.
                var deck = _pool.Acquire();
                deck.sprite = _whiteSprite;
                deck.color = SlabDeckColor;
                deck.sortingOrder = 1;
                deck.transform.position = new Vector3(fx, fy, 0f);
                // The deck is a 0.15-unit strip at the floor's base, and the lip is a 0.0625-unit
                // strip along its top edge.
                deck.transform.localScale = new Vector3(count * CellWidth, 0.15f, 1f);
                var lip = _pool.Acquire();
                lip.sprite = _whiteSprite;
                lip.color = SlabLipColor;
                lip.sortingOrder = 2;
                lip.transform.position = new Vector3(fx, fy + 0.15f - 0.0625f, 0f);
                lip.transform.localScale = new Vector3(count * CellWidth, 0.0625f, 1f);

                // Truss pillars where this floor extends past the one above, and on top of the highest floor; none below ground.
                if (trussSprite == null || f.Floor < 0) continue;

                // Example: floor 2 spans cells 0 to 10 (end exclusive) and floor 3 spans 2 to 8,
                // so floor 2 gets pillars at x = 0 and x = 9. A floor above that covers this one
                // fully adds no pillars.
                bool upContinues = _slabByFloor.TryGetValue(f.Floor + 1, out var above);
                if (upContinues)
                {
                    if (f.SlabStart < above.Start) Place(trussSprite, fx, fy, orderOverride: OrderTruss);
                    if (f.SlabEndEx > above.End) Place(trussSprite, (f.SlabEndEx - 1) * CellWidth, fy, orderOverride: OrderTruss);
                }
                else if (f.Floor == topFloor)
                {
                    // The top floor gets pillars standing on its roof line, one floor up, at both
                    // ends; a one-cell slab gets only one.
                    var upY = (f.Floor + 1) * FloorHeight;
                    Place(trussSprite, fx, upY, orderOverride: OrderTruss);
                    if (count > 1) Place(trussSprite, (f.SlabEndEx - 1) * CellWidth, upY, orderOverride: OrderTruss);
                }
            }

            // Parapet: a 0.1-unit strip across the top floor's span, sitting on its roof line.
            if (_slabByFloor.TryGetValue(topFloor, out var top))
            {
                var parapet = _pool.Acquire();
                parapet.sprite = _whiteSprite;
                parapet.color = ParapetColor;
                parapet.sortingOrder = 1;
                parapet.transform.position = new Vector3(top.Start * CellWidth, (topFloor + 1) * FloorHeight, 0f);
                parapet.transform.localScale = new Vector3((top.End - top.Start) * CellWidth, 0.1f, 1f);
            }
        }

        /// <summary>
        /// For each facility row this picks one look: construction art, charred debris, a Rooms
        /// flat fill, lobby tiles, or sprite art with tint, level, frame and variant resolved. It
        /// then adds any fire overlay, far-view dirt marker, or sale or lease banner.
        /// </summary>
        private void DrawFacilities(RenderSnapshot snap, SimWorld world, FacilityCatalog catalog, SpriteDatabase db, bool day, bool far)
        {
            _multiFloorSeen.Clear();
            for (int i = 0; i < snap.Facilities.Count; i++)
            {
                var run = snap.Facilities[i];
                var def = catalog.Defs[run.KindIndex];
                int floor = run.Floor;
                if (def.HeightFloors > 1)
                {
                    // Draw a multi-floor facility once, anchored at its real Floor; the snapshot emits one row per spanned floor.
                    if (!_multiFloorSeen.Add(run.FacilityId)) continue;
                    // Only the first row seen for a facility id is drawn, and its floor is
                    // replaced by the world's stored floor so the art is anchored at the
                    // facility's base. If the lookup fails, the row's own floor is used.
                    if (world.Facilities.TryGet(new FacilityId(run.FacilityId), out var fs)) floor = fs.Floor;
                }

                // Under construction: draw the construction art over every spanned cell and floor, plus an "open soon" banner
                // in the last build phase.
                if ((run.Flags & FacilityViewFlags.UnderConstruction) != 0)
                {
                    // A HeightFloors below 1 is treated as one floor here and in the other span
                    // calculations below.
                    int span = def.HeightFloors < 1 ? 1 : def.HeightFloors;
                    var cSprite = db.GetConstructionSprite(run.BuildPhase);
                    if (cSprite != null)
                    {
                        for (int dy = 0; dy < span; dy++)
                            for (int dx = 0; dx < run.Width; dx++)
                                Place(cSprite, (run.Cell + dx) * CellWidth, (floor + dy) * FloorHeight, OrderFacility);
                    }
                    // The banner is drawn even when the construction sprite is missing; a
                    // construction row never falls through to normal art.
                    if (run.BuildPhase == 2) DrawBanner(db, BannerOpenSoon, run.Cell * CellWidth, floor * FloorHeight, run.Width, span);
                    continue;
                }

                // Destroyed and no longer burning: draw charred debris over every spanned cell and floor instead of the normal art.
                if ((run.Flags & FacilityViewFlags.Damaged) != 0 && (run.Flags & FacilityViewFlags.OnFire) == 0)
                {
                    var charred = db.Get(CharredId);
                    if (charred != null)
                    {
                        int dspan = def.HeightFloors < 1 ? 1 : def.HeightFloors;
                        for (int dy = 0; dy < dspan; dy++)
                            for (int dx = 0; dx < run.Width; dx++)
                                Place(charred, (run.Cell + dx) * CellWidth, (floor + dy) * FloorHeight, OrderFacility);
                        // Only skips to the next facility when the charred sprite exists; without
                        // it the damaged run falls through to its normal art.
                        continue;
                    }
                }

                float x = run.Cell * CellWidth;
                float y = floor * FloorHeight;
                var flags = run.Flags;
                // Service facilities get the Working flag during their active periods or events.
                // Only the copy used for art and tint changes; checks below that read run.Flags do
                // not see it.
                if (InfraActive(def.Id, snap, world)) flags |= FacilityViewFlags.Working;

                // Rooms overlay: rooms are drawn as a flat fill in their state colour instead of their sprite.
                if (Overlay == FacilityOverlay.Rooms && (def.Category & RoomKinds) != 0)
                {
                    var r = _pool.Acquire();
                    r.sprite = _whiteSprite;
                    r.color = OverlayColor(def, run, world);
                    r.sortingOrder = OrderFacility + 1;
                    r.transform.position = new Vector3(x, y, 0f);
                    r.transform.localScale = new Vector3(run.Width * CellWidth, FloorHeight, 1f);
                    continue;
                }
                var tint = TintFor(def.Id, flags, day, db);
                // Any active overlay replaces the state tint, so dirt, fire and dark dimming do
                // not show while an overlay is on.
                if (Overlay != FacilityOverlay.None) tint = OverlayColor(def, run, world);
                else if (def.Id == "parking_space" && (run.Flags & FacilityViewFlags.Occupied) != 0) tint *= CarTint(run.FacilityId);

                if ((def.Category & FacilityCategoryMask.Lobby) != 0)
                {
                    // Lobby footprint is composed from left/mid/right lobby tiles.
                    DrawLobbyRun(db, def.Id, run.Cell, run.Width, floor, day, tint);
                    if ((run.Flags & FacilityViewFlags.OnFire) != 0)
                    {
                        // Lobbies draw their own tiled art and only the fire overlay on top; they
                        // get no banner and no far-view marker.
                        int ovSpan = def.HeightFloors < 1 ? 1 : def.HeightFloors;
                        DrawFireOverlay(db, run, floor, ovSpan, day);
                    }
                    continue;
                }

                int level = run.Level;
                // An occupied run reported at level 0 is drawn at level 1, but food, shop and
                // entertainment runs that are not Open drop back to level 0 regardless.
                if (level == 0 && (run.Flags & FacilityViewFlags.Occupied) != 0) level = 1;
                if ((def.Category & (FacilityCategoryMask.Food | FacilityCategoryMask.Shop | FacilityCategoryMask.Entertainment)) != 0 && (run.Flags & FacilityViewFlags.Open) == 0) level = 0;

                int frame = 0;
                if (!far && Overlay == FacilityOverlay.None)
                {
                    int variants = def.Id == "theater" ? 3 : 2;
                    // Animation frame advances every 4 ticks and is offset by facility id so
                    // neighbours do not animate in step; theaters cycle 3 frames, everything else
                    // 2. Far view and overlays freeze on frame 0.
                    frame = (int)((uint)(snap.Tick / 4 + run.FacilityId) % (uint)variants);
                }

                int variant = run.VariantIndex;
                // Parking spaces ignore the snapshot variant and pick one of three from a hash of
                // their id, so each space keeps a stable look.
                if (def.Id == "parking_space") variant = (int)((uint)(run.FacilityId * unchecked((int)0x9E3779B1) >> 16) % 3u);

                var sprite = db.GetFacilitySprite(def.Id, def.ArtCategory, day, flags, run.KindIndex, level, variant, frame);
                if (sprite == null) continue;

                var r2 = _pool.Acquire();
                r2.sprite = sprite;
                r2.color = tint;
                r2.sortingOrder = OrderFacility;
                r2.transform.position = new Vector3(x, y, 0f);
                // Art is 16px/cell; scale horizontally to the run's span; vertical stays as is.
                float wUnits = sprite.rect.width / 16f;
                // Art is read as 16 pixels per cell, so a 32-pixel sprite covers 2 cells; on a
                // 4-cell run it is stretched by 2 on x, while its height is left unscaled.
                float scaleX = wUnits > 0 ? run.Width / wUnits : 1f;
                r2.transform.localScale = new Vector3(scaleX, 1f, 1f);

                // Far view only: flat marker over dirty or infested runs.
                if (far && Overlay == FacilityOverlay.None && (run.Flags & (FacilityViewFlags.Dirty | FacilityViewFlags.Infested)) != 0)
                {
                    var mark = _pool.Acquire();
                    mark.sprite = _whiteSprite;
                    mark.color = (run.Flags & FacilityViewFlags.Infested) != 0 ? RoomsInfested : RoomsDirty;
                    mark.sortingOrder = OrderFacility + 2;
                    mark.transform.position = new Vector3(x, y, 0f);
                    mark.transform.localScale = new Vector3(run.Width * CellWidth, FloorHeight, 1f);
                }

                // Burning facilities get the fire overlay; otherwise untenanted condos, offices and retail get a sale/lease banner.
                int bannerSpan = def.HeightFloors < 1 ? 1 : def.HeightFloors;
                if ((run.Flags & FacilityViewFlags.OnFire) != 0)
                {
                    DrawFireOverlay(db, run, floor, bannerSpan, day);
                }
                else if (Overlay == FacilityOverlay.None && (run.Flags & FacilityViewFlags.Damaged) == 0)
                {
                    string banner = null;
                    // Untenanted means the Leased flag is clear; a condo gets For Sale, an office
                    // or any shop gets For Lease, and damaged runs or an active overlay get no
                    // banner.
                    bool untenanted = (run.Flags & FacilityViewFlags.Leased) == 0;
                    if (def.Id == "condo" && untenanted)
                        banner = BannerForSale;
                    else if (untenanted && (def.Id == "office" || (def.Category & FacilityCategoryMask.Shop) != 0))
                        banner = BannerForLease;
                    if (banner != null) DrawBanner(db, banner, x, y, run.Width, bannerSpan);
                }
            }
        }

        /// <summary>Draws a slightly tilted banner sized from its own sprite rect (keeps true aspect) and centered on the
        /// facility run.</summary>
        private void DrawBanner(SpriteDatabase db, string id, float x, float y, int widthCells, int heightFloors)
        {
            const float tiltDeg = -8f;
            var banner = db.Get(id);
            if (banner == null) return;
            // Sizes are in world units taken from the sprite's own pixels per unit, not the 16
            // used for facility art.
            float wUnits = banner.rect.width / banner.pixelsPerUnit, hUnits = banner.rect.height / banner.pixelsPerUnit;
            if (wUnits <= 0f) return;
            float s = widthCells * CellWidth * 0.9f / wUnits;
            // Tilt about the banner's own center, then shift so that center lands on the run's center.
            var rot = Quaternion.Euler(0f, 0f, tiltDeg);
            var r = _pool.Acquire();
            r.sprite = banner;
            r.color = Color.white;
            r.sortingOrder = OrderBanner;
            r.transform.rotation = rot;
            r.transform.localScale = new Vector3(s, s, 1f);
            // The sprite pivot is taken as its bottom-left corner, so the rotated half-size vector
            // is subtracted from the run's centre to land the banner's centre there after the
            // tilt.
            Vector3 tiltedHalf = rot * new Vector3(wUnits * s * 0.5f, hUnits * s * 0.5f, 0f);
            r.transform.position = new Vector3(x + widthCells * CellWidth * 0.5f, y + heightFloors * FloorHeight * 0.5f, 0f) - tiltedHalf;
        }

        /// <summary>Flames over every cell and floor the facility spans, smoke above its top floor and, at night, embers on its
        /// bottom floor; frames advance with Time.time.</summary>
        private void DrawFireOverlay(SpriteDatabase db, FacilityRun run, int bottomFloor, int heightFloors, bool day)
        {
            // Marking a fire keeps LateUpdate rebuilding every frame so the flames keep animating
            // while the snapshot stays unchanged.
            _hasFire = true;
            // Eight animation slots per second from Time.time, independent of sim ticks.
            int frameSlot = (int)(Time.time * 8f);
            for (int fy = 0; fy < heightFloors; fy++)
            {
                for (int dx = 0; dx < run.Width; dx++)
                {
                    // Adding cell and floor offsets to the slot staggers the three flame frames,
                    // so adjacent cells flicker out of step.
                    int rotIndex = (frameSlot + run.Cell + dx + fy) % 3;
                    var flameId = rotIndex == 1 ? FlameId1 : rotIndex == 0 ? FlameId0 : FlameId2;
                    var flame = db.Get(flameId);
                    Place(flame, (run.Cell + dx) * CellWidth, (bottomFloor + fy) * FloorHeight, orderOverride: OrderFire);
                }
            }
            // Smoke drifts above the run's top floor, alternating two frames over time.
            float topY = (bottomFloor + heightFloors) * FloorHeight;
            // Runs 4 or more cells wide get two smoke puffs, narrower ones one; puffs sit at equal
            // fractions of the width, for example 1/3 and 2/3, shifted left by half a unit.
            int smokeCount = run.Width >= 4 ? 2 : 1;
            for (int s = 0; s < smokeCount; s++)
            {
                var puff = db.Get(((frameSlot / 2 + s) & 1) == 0 ? SmokeId0 : SmokeId1);
                float sx = run.Cell * CellWidth + (s + 1) * run.Width * CellWidth / (smokeCount + 1f) - 0.5f;
                // Each puff bobs 0.3 units up on alternate slots, and the two puffs are out of
                // phase with each other.
                float drift = 0.3f * ((frameSlot + s) % 2);
                Place(puff, sx, topY + 0.2f + drift, orderOverride: OrderFire, color: new Color(1f, 1f, 1f, 0.85f));
            }
            if (!day)
            {
                var ember = db.Get(EmberId);
                for (int dx = 0; dx < run.Width; dx++)
                    Place(ember, (run.Cell + dx) * CellWidth, bottomFloor * FloorHeight, orderOverride: OrderFire);
            }
        }

        /// <summary>Fire helicopter: flies in over the burning cell while a fire event is active, then glides off the nearest
        /// horizontal screen edge once the event ends. Animation state lives here, not in the sim.</summary>
        private void UpdateHelicopter(RenderSnapshot snap)
        {
            var world = _host.World;
            bool hasFire = false;
            int fireCell = 0;
            if (world != null)
            {
                var economy = world.Economy;
                int count = economy.ActiveEventCount;
                for (int i = 0; i < count; i++)
                {
                    var info = economy.GetActiveEvent(i);
                    if (info.Id == FireEventId) { hasFire = true; fireCell = info.Cell; break; }
                }
            }
            if (!hasFire && !_heliVisible) return;

            // Hover height: three floors above the topmost floor.
            int topFloor = 0;
            // The hover height starts from 0, so a tower with only basement floors still hovers at
            // floor 3, y = 9.
            for (int i = 0; i < snap.Floors.Count; i++)
                if (snap.Floors[i].Floor > topFloor) topFloor = snap.Floors[i].Floor;
            float targetX = fireCell * CellWidth;
            float targetY = (topFloor + 3) * FloorHeight;

            var camX = _cam != null ? _cam.transform.position.x : targetX;
            var halfWidth = _cam != null ? _cam.orthographicSize * _cam.aspect : LodOrthoSize;
            if (hasFire)
            {
                if (!_heliVisible)
                {
                    // Appear from whichever side is closer to the burning facility.
                    bool fromLeft = (targetX - (camX - halfWidth)) < ((camX + halfWidth) - targetX);
                    _heliX = fromLeft ? camX - halfWidth - 6f : camX + halfWidth + 6f;
                    _heliY = targetY;
                    _heliVisible = true;
                }
                // A fire that restarts mid-exit cancels the leave and turns the helicopter back
                // toward the new target.
                _heliLeaving = false;
                _heliTargetX = targetX;
                _heliTargetY = targetY;
            }
            else if (!_heliLeaving)
            {
                // Pick the exit edge once, so a camera pan mid-exit doesn't keep re-picking it each frame.
                _heliLeaving = true;
                // Exits 8 units past the edge on the side it is already on relative to the camera
                // centre, keeping its current height so the exit glide is level.
                _heliTargetX = _heliX < camX ? camX - halfWidth - 8f : camX + halfWidth + 8f;
                _heliTargetY = _heliY;
            }

            // A 0.05-unit dead band keeps the last facing when it is nearly on target, so it does
            // not flip back and forth while hovering.
            float dxTo = _heliTargetX - _heliX;
            if (dxTo > 0.05f) _heliFacingRight = true;
            else if (dxTo < -0.05f) _heliFacingRight = false;

            // Glide toward the current target; once it reaches the exit point after leaving, hide it.
            var step = Vector2.MoveTowards(new Vector2(_heliX, _heliY), new Vector2(_heliTargetX, _heliTargetY), HeliSpeed * Time.deltaTime);
            _heliX = step.x;
            _heliY = step.y;
            // Hidden once within 0.1 units of the exit point; after that, UpdateHelicopter returns
            // early until the next fire.
            if (_heliLeaving && Mathf.Abs(_heliX - _heliTargetX) < 0.1f && Mathf.Abs(_heliY - _heliTargetY) < 0.1f)
                _heliVisible = false;
        }

        private void DrawHelicopter(SpriteDatabase db)
        {
            if (!_heliVisible) return;
            // Body frames alternate ten times per second; the position is the helicopter's centre,
            // so the sprite is offset by half its size.
            var body = db.Get(((int)(Time.time * 10f) & 1) == 0 ? HeliBody0 : HeliBody1);
            if (body == null) return;
            float w = body.rect.width / body.pixelsPerUnit, h = body.rect.height / body.pixelsPerUnit;
            var r = _pool.Acquire();
            r.sprite = body;
            r.color = Color.white;
            r.sortingOrder = OrderHeli;
            r.flipX = _heliFacingRight; // art faces left; flip when moving right
            r.transform.position = new Vector3(_heliX - w * 0.5f, _heliY - h * 0.5f, 0f);
            r.transform.localScale = Vector3.one;

            // Spray only while parked over the target, never during the exit glide.
            if (!_heliLeaving && Mathf.Abs(_heliX - _heliTargetX) < 0.75f && Mathf.Abs(_heliY - _heliTargetY) < 0.75f)
            {
                var spray = db.Get(HeliSprayId);
                if (spray != null)
                {
                    float sw = spray.rect.width / spray.pixelsPerUnit, sh = spray.rect.height / spray.pixelsPerUnit;
                    Place(spray, _heliX - sw * 0.5f, _heliY - h * 0.5f - sh, orderOverride: OrderHeli - 1, color: new Color(1f, 1f, 1f, 0.9f));
                }
            }
        }

        /// <summary>
        /// Lighting and working rules by kind: security and medical work whenever any economy event
        /// is active, housekeeping in periods 1 and 2, recycling in period 0, and tube stations in
        /// periods 0 and 3; every other kind gets false.
        /// </summary>
        private static bool InfraActive(string kindId, RenderSnapshot snap, SimWorld world)
        {
            switch (kindId)
            {
                case "security": case "medical": return world.Economy.ActiveEventCount > 0;
                case "housekeeping": return snap.Time.Period == 1 || snap.Time.Period == 2;
                case "recycling": return snap.Time.Period == 0;
                case "tube_station": return snap.Time.Period == 0 || snap.Time.Period == 3;
                default: return false;
            }
        }

        /// <summary>
        /// Left and right end tiles are 4 cells wide and middle tiles 8. Example, width 20: left at
        /// cell, one middle tile at cell + 4, a 4-cell remainder drawn at cell + 12 scaled to 0.5,
        /// and right at cell + 16. Widths of 8 or less get no middle.
        /// </summary>
        private void DrawLobbyRun(SpriteDatabase db, string kindId, int cell, int width, int floor, bool day, Color tint)
        {
            var left = db.GetLobbyTile(kindId, "left", day);
            var mid = db.GetLobbyTile(kindId, "mid", day);
            var right = db.GetLobbyTile(kindId, "right", day);
            float y = floor * FloorHeight;
            // The cell index is passed as the x position directly and is not multiplied by
            // CellWidth.
            Place(left, cell, y, orderOverride: OrderFacility, color: tint);
            int middle = width - 8;
            int tiles = middle / 8, remainder = middle - tiles * 8;
            for (int i = 0; i < tiles; i++)
                Place(mid, cell + 4 + i * 8, y, orderOverride: OrderFacility, color: tint);
            if (remainder > 0 && mid != null)
            {
                // Scale the last partial middle tile to the leftover width.
                var partial = Place(mid, cell + 4 + tiles * 8, y, orderOverride: OrderFacility, color: tint);
                if (partial != null)
                    partial.transform.localScale = new Vector3(remainder / 8f, 1f, 1f);
            }
            Place(right, cell + width - 4, y, orderOverride: OrderFacility, color: tint);
        }

        /// <summary>Groups the transit system's per-(cell, floor) vertical pieces into horizontal runs on each floor and emits
        /// stair and escalator sprites for each run.</summary>
        private void DrawTransitPieces(RenderSnapshot snap, SimWorld world, FacilityCatalog catalog, SpriteDatabase db, bool day, bool far)
        {
            // Scans the rectangle from the lowest to the highest snapshot floor and from the
            // leftmost slab cell to the rightmost slab end, asking the transit system per cell.
            if (snap.Floors.Count == 0) return;
            int lowFloor = int.MaxValue, highFloor = int.MinValue, lowCell = int.MaxValue, highCellEx = int.MinValue;
            for (int i = 0; i < snap.Floors.Count; i++)
            {
                var f = snap.Floors[i];
                if (f.Floor < lowFloor) lowFloor = f.Floor;
                if (f.Floor > highFloor) highFloor = f.Floor;
                if (f.SlabEndEx > f.SlabStart)
                {
                    if (f.SlabStart < lowCell) lowCell = f.SlabStart;
                    if (f.SlabEndEx > highCellEx) highCellEx = f.SlabEndEx;
                }
            }
            if (lowCell > highCellEx) return; // no slab cell on any floor
            var transit = world.Transit;
            for (int f = lowFloor; f <= highFloor; f++)
            {
                int runStart = -1;
                // The loop runs one cell past the last slab cell, where has is forced false, so a
                // run touching the right edge is still closed and drawn.
                for (int cell = lowCell; cell <= highCellEx; cell++)
                {
                    bool has = cell < highCellEx && transit.HasVerticalPieceAt(f, cell);
                    if (has && runStart < 0) runStart = cell;
                    if (!has && runStart >= 0)
                    {
                        EmitTransitRun(db, runStart, cell - runStart, f, day, far, snap.Tick);
                        runStart = -1;
                    }
                }
            }
        }

        /// <summary>
        /// Splits a run greedily: lengths divisible by 4 become 4-cell stairs, other runs of 6 or
        /// more take a 6-cell escalator, and short tails become stairs of the leftover width.
        /// Example: 10 gives escalator 6 then stairs 4; 7 gives escalator 6 then stairs 1.
        /// </summary>
        private void EmitTransitRun(SpriteDatabase db, int start, int length, int floor, bool day, bool far, int tick)
        {
            int cell = start, remaining = length;
            while (remaining > 0)
            {
                int width;
                string pieceKind;
                if (remaining % 4 == 0) { width = 4; pieceKind = "stairs"; }
                else if (remaining >= 6) { width = 6; pieceKind = "escalator"; }
                else { width = remaining < 4 ? remaining : 4; pieceKind = "stairs"; }
                // Escalators cycle 3 frames every 2 ticks, offset by cell and floor; stairs and
                // the far tier always use frame 0.
                int frame = far || pieceKind != "escalator" ? 0 : (int)((uint)(tick / 2 + (cell + floor)) % 3u);
                var sprite = db.GetTransitPiece(pieceKind, day, frame);
                if (sprite != null)
                {
                    var r = _pool.Acquire();
                    r.sprite = sprite;
                    r.color = Color.white; // day/night variants come from SpriteDatabase.GetTransitPiece
                    r.sortingOrder = OrderTransitPiece;
                    r.transform.position = new Vector3(cell * CellWidth, floor * FloorHeight, 0f);
                    r.transform.localScale = Vector3.one; // no runtime stretch
                }
                cell += width;
                remaining -= width;
            }
        }

        /// <summary>
        /// Near tier: one wall sprite per floor, a header one floor above the top, a floor label
        /// per floor, and unserved-stop shading. Far tier: one wall sprite stretched over the whole
        /// span. Shafts without wall art are still indexed but draw nothing.
        /// </summary>
        private void DrawShafts(RenderSnapshot snap, SpriteDatabase db, bool far)
        {
            _shaftIndexById.Clear();
            for (int i = 0; i < snap.Shafts.Count; i++)
            {
                var shaft = snap.Shafts[i];
                _shaftIndexById[shaft.ShaftId] = i;
                var wallSprite = db.GetElevatorPart(shaft.Kind, ElevatorPartKind.Wall);
                if (wallSprite == null) continue;
                float x = shaft.Cell * CellWidth;
                if (far)
                {
                    var r = _pool.Acquire();
                    r.sprite = wallSprite;
                    r.color = Color.white;
                    r.sortingOrder = OrderShaft;
                    r.transform.position = new Vector3(x, shaft.FloorMin * FloorHeight, 0f);
                    // The wall is scaled on y by the number of floors served, for example floors 0
                    // to 9 give a scale of 10.
                    r.transform.localScale = new Vector3(CellWidth, shaft.FloorMax - shaft.FloorMin + 1, 1f);
                }
                else
                {
                    for (int fl = shaft.FloorMin; fl <= shaft.FloorMax; fl++)
                        Place(wallSprite, x, fl * FloorHeight, OrderShaft);
                    // Header sits one floor above the shaft span.
                    var header = db.GetElevatorPart(shaft.Kind, ElevatorPartKind.Header);
                    Place(header, x, (shaft.FloorMax + 1) * FloorHeight, OrderShaft);

                    // Floor label over each shaft floor; floors that are the waiting floor of a car in this shaft are
                    // highlighted pink, the rest use the dim label colour.
                    float doorX = x + shaft.WidthCells * CellWidth * 0.5f;
                    // Collects the waiting floor of every car in this shaft, so those floor labels
                    // are drawn in pink.
                    _restFloors.Clear();
                    for (int c = 0; c < snap.Cars.Count; c++)
                    {
                        var cs = snap.Cars[c];
                        if (cs.ShaftId == shaft.ShaftId) _restFloors.Add(cs.WaitingFloor);
                    }
                    var dimLabel = new Color(0.78f, 0.82f, 0.9f, 0.9f);
                    var restLabel = new Color(1f, 0.45f, 0.7f, 1f);
                    for (int fl = shaft.FloorMin; fl <= shaft.FloorMax; fl++)
                        DrawNumber(fl, doorX, fl * FloorHeight + 1.5f, _restFloors.Contains(fl) ? restLabel : dimLabel, OrderUnserved, chip: true);
                }
            }

            if (far) return;
            // Unserved stops get a translucent dark block the full width of their shaft on that
            // floor; stops whose shaft is not in this snapshot are skipped.
            for (int i = 0; i < snap.UnservedStops.Count; i++)
            {
                var u = snap.UnservedStops[i];
                if (!_shaftIndexById.TryGetValue(u.ShaftId, out var idx)) continue;
                var shaft = snap.Shafts[idx];
                var r = _pool.Acquire();
                r.sprite = _whiteSprite;
                r.color = UnservedTint;
                r.sortingOrder = OrderUnserved;
                r.transform.position = new Vector3(shaft.Cell * CellWidth, u.Floor * FloorHeight, 0f);
                r.transform.localScale = new Vector3(shaft.WidthCells * CellWidth, FloorHeight, 1f);
            }
        }

        /// <summary>
        /// Cabs sit 0.125 units into the shaft at the car's fractional floor position, so a moving
        /// car is drawn between floors. Idle cabs are greyed.
        /// </summary>
        private void DrawCars(RenderSnapshot snap, SpriteDatabase db)
        {
            for (int i = 0; i < snap.Cars.Count; i++)
            {
                var car = snap.Cars[i];
                if (!_shaftIndexById.TryGetValue(car.ShaftId, out var si)) continue;
                var shaft = snap.Shafts[si];
                float x = shaft.Cell * CellWidth + 0.125f;
                float y = car.FloorPos.ToFloat() * FloorHeight;

                var cab = db.GetElevatorPart(shaft.Kind, ElevatorPartKind.Cab);
                var cabRenderer = Place(cab, x, y, OrderCar, car.Idle ? new Color(0.8f, 0.8f, 0.8f, 1f) : Color.white);
                if (cabRenderer != null && car.Capacity > 0 && car.Load > 0)
                {
                    // Warm tint as the cab fills toward capacity.
                    float fill = Mathf.Clamp01((float)car.Load / car.Capacity);
                    cabRenderer.color = Color.Lerp(cabRenderer.color, new Color(1f, 0.85f, 0.5f, 1f), fill * DarkDim);
                }

                // Door art is drawn only for a nonzero DoorPhase, and the phase picks which door
                // frame to draw.
                if (car.DoorPhase > 0)
                    Place(db.GetElevatorDoors(shaft.Kind, car.DoorPhase), x, y, OrderDoors);

                // Full-load badge above the cab when Load >= Capacity.
                if (car.Capacity > 0 && car.Load >= car.Capacity)
                {
                    var badge = db.Get(BadgeFull);
                    if (badge != null)
                    {
                        float bw = badge.rect.width / badge.pixelsPerUnit;
                        float shaftCenterX = shaft.Cell * CellWidth + shaft.WidthCells * CellWidth * 0.5f;
                        float badgeX = shaftCenterX - bw * 0.5f;
                        // The Full badge is centred on the shaft and drawn 2.5 units above the
                        // cab's base, one order above the doors.
                        Place(badge, badgeX, y + 2.5f, OrderDoors + 1);
                    }
                }
            }
        }

        /// <summary>
        /// Lays the digits of value out centred on cx, 0.5 units wide with a 1/6-unit gap. Example:
        /// 12 is 1.167 units wide, so it starts 0.583 left of cx. A minus sign takes space but
        /// draws no glyph.
        /// </summary>
        private void DrawNumber(int value, float cx, float baselineY, Color col, int order, bool chip = false)
        {
            if (_digits == null) return;
            string s = value.ToString();
            float digitW = 0.5f, gap = 1f / 6f;
            float totalW = s.Length * digitW + (s.Length - 1) * gap;
            float startX = cx - totalW * 0.5f;
            // Backing chip under the glyphs so the number reads cleanly over busy facility art.
            if (chip)
            {
                var bg = _pool.Acquire();
                bg.sprite = _whiteSprite;
                bg.color = new Color(0.08f, 0.09f, 0.12f, 0.85f);
                bg.sortingOrder = order - 1;
                bg.transform.position = new Vector3(startX - 0.1f, baselineY - 0.09f, 0f);
                // The chip is the text block plus a 0.1-unit margin on each side, and its height
                // is the 5/6-unit glyph height plus 0.18.
                bg.transform.localScale = new Vector3(totalW + 0.2f, 5f / 6f + 0.18f, 1f);
            }
            float glyphX = startX;
            foreach (var ch in s)
            {
                int d = ch - '0';
                if (d >= 0 && d <= 9)
                {
                    var glyph = _pool.Acquire();
                    glyph.sprite = _digits[d];
                    glyph.color = col;
                    glyph.sortingOrder = order;
                    glyph.transform.position = new Vector3(glyphX, baselineY, 0f);
                    glyph.transform.localScale = Vector3.one;
                }
                glyphX += digitW + gap;
            }
        }

        /// <summary>
        /// Ghost figures stand in for waiters in each queue with no person sprite of their own;
        /// they are tinted by the longest wait and picked from archetypes by a hash of shaft, floor
        /// and slot, so the same queue looks the same from frame to frame.
        /// </summary>
        private void DrawQueues(RenderSnapshot snap, SpriteDatabase db)
        {
            if (snap.Queues.Count == 0) return;
            // Waiters already drawn as real people near a queue reduce its ghost count, so they aren't drawn twice.
            const float occupancyTolerance = 0.6f;
            _detailedWaiters.Clear();
            for (int i = 0; i < snap.People.Count; i++)
            {
                var p = snap.People[i];
                if (p.Activity != ActivityKind.WaitingElevator) continue;
                _detailedWaiters.Add((p.Floor, p.Cell.ToFloat()));
            }

            for (int i = 0; i < snap.Queues.Count; i++)
            {
                var q = snap.Queues[i];
                if (q.Waiting <= 0) continue;
                if (!_shaftIndexById.TryGetValue(q.ShaftId, out var si)) continue;
                var shaft = snap.Shafts[si];
                float dir = q.Dir == VDir.Down ? -1f : 1f;
                // Down queues line up leftward from 0.9 units left of the shaft; up queues line up
                // rightward from 0.2 units right of it, with figures 0.7 units apart.
                float x0 = q.Dir == VDir.Down ? shaft.Cell * CellWidth - 0.9f : (shaft.Cell + shaft.WidthCells) * CellWidth + 0.2f;
                int realCount = Mathf.Min(q.Waiting, MaxGhostsPerQueue);
                float sampleStart = 4.2f;
                // A real waiter counts against the ghosts when it stands on the same floor inside
                // the first 4.2 units of the line, plus 0.6 on either side. Example: an up queue
                // at a shaft in cell 10, 2 wide, starts at 12.2 and checks cells 11.6 to 17.0.
                float lo = Mathf.Min(x0, x0 + dir * sampleStart) - occupancyTolerance, hi = Mathf.Max(x0, x0 + dir * sampleStart) + occupancyTolerance;
                for (int k = 0; k < _detailedWaiters.Count && realCount > 0; k++)
                {
                    if (_detailedWaiters[k].Floor != q.Floor) continue;
                    if (_detailedWaiters[k].Cell < lo || _detailedWaiters[k].Cell > hi) continue;
                    realCount--; // already represented by a real Waiting sprite here; don't double up with a ghost
                }
                // Wait-time band from the oldest waiter on this queue: white, then pink (80 ticks), then red (120 ticks).
                int waitBand = q.LongestWaitTicks >= 120 ? 2 : q.LongestWaitTicks >= 80 ? 1 : 0;
                var ghostColor = waitBand >= 2 ? new Color(1f, 0.3f, 0.3f, 1f) : waitBand == 1 ? new Color(1f, 0.55f, 0.8f, 1f) : Color.white;
                for (int k = 0; k < realCount; k++)
                {
                    var arch = GhostArchetypes[(int)((uint)(q.ShaftId * 5 + q.Floor * 3 + k) % (uint)GhostArchetypes.Length)];
                    // The frame index is passed as the sprite variant argument, and the animation
                    // argument stays 0.
                    int frame = (int)((uint)((q.ShaftId * 7 + q.Floor * 5 + k) * unchecked((int)0x9E3779B1)) % 3u);
                    var sprite = db.GetPersonSprite(arch, waitBand, 0, frame); // idle frame only, never a walk frame
                    if (sprite == null) continue;
                    var r = _pool.Acquire();
                    r.sprite = sprite;
                    r.color = ghostColor;
                    r.sortingOrder = OrderQueue;
                    r.transform.position = new Vector3(x0 + dir * k * 0.7f, q.Floor * FloorHeight, 0f);
                    r.transform.localScale = Vector3.one;
                }
            }
        }

        /// <summary>
        /// People riding elevators or on stairs are not drawn here. Walking, service, evacuating
        /// and fire-alarm activities alternate animation frames 1 and 2 every 3 ticks, offset by
        /// id; everything else uses frame 0.
        /// </summary>
        private void DrawPeople(RenderSnapshot snap, SpriteDatabase db)
        {
            for (int i = 0; i < snap.People.Count; i++)
            {
                var p = snap.People[i];
                if (p.Activity == ActivityKind.RidingElevator || p.Activity == ActivityKind.OnStairs) continue; // cars/stairs own their id
                int anim = p.Activity == ActivityKind.Walking || p.Activity == ActivityKind.Service || p.Activity == ActivityKind.Evacuating || p.Activity == ActivityKind.PullingFireAlarm
                    ? 1 + ((snap.Tick / 3 + p.PersonId) % 2) : 0;
                // Sprite variant is hashed from the person id into 0 to 2, so a person keeps the
                // same look every frame.
                int variant = (int)((uint)(p.PersonId * unchecked((int)0x9E3779B1)) % 3u); // deterministic by id
                var sprite = db.GetPersonSprite(p.Archetype, p.StressBand, anim, variant);
                if (sprite == null) continue;
                var r = _pool.Acquire();
                r.sprite = sprite;
                // Waiting people are tinted by stress band: white, pink, then red.
                r.color = p.Activity == ActivityKind.WaitingElevator
                    ? (p.StressBand >= 2 ? new Color(1f, 0.3f, 0.3f, 1f) : p.StressBand == 1 ? new Color(1f, 0.55f, 0.8f, 1f) : Color.white)
                    : Color.white;
                r.sortingOrder = OrderPerson;
                r.transform.position = new Vector3(p.Cell.ToFloat() * CellWidth, p.Floor * FloorHeight, 0f);
                r.transform.localScale = Vector3.one;

                // Favorite: a small gold marker over the person's head.
                if (p.Favorite)
                {
                    var fav = _pool.Acquire();
                    fav.sprite = _whiteSprite;
                    fav.color = new Color(1f, 0.85f, 0.25f, 1f);
                    fav.sortingOrder = OrderPerson + 1;
                    // A 0.25-unit square placed 1.7 units above the person's feet and 0.2 units
                    // right of their position.
                    fav.transform.position = new Vector3(p.Cell.ToFloat() * CellWidth + 0.2f, p.Floor * FloorHeight + 1.7f, 0f);
                    fav.transform.localScale = new Vector3(0.25f, 0.25f, 1f);
                }
            }
        }

        /// <summary>
        /// The id is multiplied by a fixed constant and its upper 16 bits are taken mod the number
        /// of tints, giving one of the six colours.
        /// </summary>
        private static Color CarTint(int facilityId)
        {
            return CarTints[(int)(((uint)(facilityId * unchecked((int)0x9E3779B1)) >> 16) % (uint)CarTints.Length)];
        }

        /// <summary>
        /// Reads the static Overlay. Value applies only to office, shop, residential and hotel
        /// kinds. In the Rooms overlay the checks run in order, so an infested room shows infested
        /// even if it is also dirty or occupied.
        /// </summary>
        private static Color OverlayColor(FacilityDef def, FacilityRun run, SimWorld world)
        {
            switch (Overlay)
            {
                case FacilityOverlay.Rating:
                    switch (run.Rating)
                    {
                        case Rating.A: return OvGreen;
                        case Rating.B: return OvYellow;
                        case Rating.C: return OvRed;
                        default: return OvGrey;
                    }
                case FacilityOverlay.Value:
                    if ((def.Category & (FacilityCategoryMask.Office | FacilityCategoryMask.Shop | FacilityCategoryMask.Residential | FacilityCategoryMask.Hotel)) == 0)
                        return OvGrey;
                    // Appeal is divided by 100 and fed to Heat, which clamps the result to the
                    // range 0 to 1.
                    return Heat(world.Facilities.GetAppeal(new FacilityId(run.FacilityId)) / 100f);
                case FacilityOverlay.Rooms:
                    if ((def.Category & RoomKinds) == 0)
                        return OvDim;
                    if ((run.Flags & FacilityViewFlags.Infested) != 0) return OvInfested;
                    if ((run.Flags & FacilityViewFlags.Dirty) != 0) return OvRed;
                    if ((run.Flags & FacilityViewFlags.Occupied) != 0) return OvBlue;
                    return OvGreen;
                default:
                    return Color.white;
            }
        }

        /// <summary>
        /// Two linear segments: 0 to 0.5 blends red to yellow, and 0.5 to 1 blends yellow to green.
        /// Example: 0.2 gives red blended 40% toward yellow; 0.75 gives halfway between yellow and
        /// green.
        /// </summary>
        private static Color Heat(float t)
        {
            t = Mathf.Clamp01(t);
            return t < 0.5f ? Color.Lerp(OvRed, OvYellow, t * 2f) : Color.Lerp(OvYellow, OvGreen, (t - 0.5f) * 2f);
        }

        private Color TintFor(string kindId, FacilityViewFlags flags, bool day, SpriteDatabase db)
        {
            var c = Color.white;
            // Dedicated state art, when the kind has it, wins over the tint approximation; see SpriteDatabase.HasStateArt.
            if ((flags & FacilityViewFlags.Infested) != 0) { if (!db.HasStateArt(kindId, day, "infested")) c = InfestedTint; }
            else if ((flags & FacilityViewFlags.Dirty) != 0) { if (!db.HasStateArt(kindId, day, "dirty")) c = DirtyTint; }
            if ((flags & FacilityViewFlags.OnFire) != 0)
            {
                // The fire blend pulses between 0.12 and 0.30 toward FireTint at about 8 radians
                // per second, layered over any dirt or infestation tint.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 8f);
                c = Color.Lerp(c, FireTint, 0.12f + 0.18f * pulse);
            }
            // Dark dimming is applied last and scales RGB by 0.6 while keeping alpha, so it
            // darkens the fire and dirt tints as well.
            if ((flags & FacilityViewFlags.Dark) != 0) c = new Color(c.r * DarkDim, c.g * DarkDim, c.b * DarkDim, c.a);
            return c;
        }

        /// <summary>
        /// Returns null without taking a renderer when the sprite is null, so callers null-check
        /// the result before changing it. A negative orderOverride falls back to orderDefault.
        /// </summary>
        private SpriteRenderer Place(Sprite sprite, float x, float y, int orderOverride = -1, Color? color = null, int orderDefault = OrderFacility)
        {
            if (sprite == null) return null;
            var r = _pool.Acquire();
            r.sprite = sprite;
            r.color = color ?? Color.white;
            r.sortingOrder = orderOverride >= 0 ? orderOverride : orderDefault;
            r.transform.position = new Vector3(x, y, 0f);
            r.transform.localScale = Vector3.one;
            return r;
        }

        /// <summary>Reuses sprite renderers across frames; renderers not acquired in a frame are deactivated.</summary>
        private sealed class SpritePool
        {
            private readonly Transform _parent;
            private int _used;
            private readonly List<SpriteRenderer> _items = new List<SpriteRenderer>(512);

            public SpritePool(Transform parent)
            {
                _parent = parent;
            }

            public void BeginFrame()
            {
                _used = 0;
            }

            public SpriteRenderer Acquire()
            {
                SpriteRenderer r;
                if (_used < _items.Count)
                {
                    r = _items[_used];
                    // SetActive is called only when the state changes, so renderers reused on
                    // every rebuild are not toggled again.
                    if (!r.gameObject.activeSelf) r.gameObject.SetActive(true);
                }
                else
                {
                    var go = new GameObject("spr");
                    go.transform.SetParent(_parent, false);
                    r = go.AddComponent<SpriteRenderer>();
                    _items.Add(r);
                }
                _used++;
                // Rotation and flipX are reset here because only banners and the helicopter set
                // them; every other property is set by the caller on each use.
                r.transform.rotation = Quaternion.identity;
                r.flipX = false;
                return r;
            }

            public void EndFrame()
            {
                // Everything from _used onward was not claimed in this rebuild, so it is hidden
                // rather than left showing last rebuild's sprite.
                for (int i = _used; i < _items.Count; i++)
                {
                    if (_items[i].gameObject.activeSelf) _items[i].gameObject.SetActive(false);
                }
            }
        }
    }
}
