/*
 * Drives the bottom build bar through the player's text commands and checks the world behind it.
 * At turns a floor and cell into screen pixels from the main camera. Use presses Build and a tool,
 * then drags between two such points. KindAt reads back which catalog kind stands at a cell. Each
 * test first starts a New Tower, then reads the running world from the player's Bootstrap.
 */
using TowerTime.Client;
using TowerTime.SimCore.Core;
using UnityEngine;
using Xunit;

namespace TowerTime.Tests
{
    /// <summary>The bottom bar's jobs, run through the player's own start: pick a tool, point at the tower.</summary>
    [Collection("Player")]
    public class BuildPaletteTests
    {
        /// <summary>"X Y" of a cell's middle in the player's screen pixels (top-left origin).</summary>
        static string At(int floor, int cell)
        {
            // Inverts an orthographic view: the camera sees h world units above and below its
            // centre and h times aspect to each side. An offset divided by those half-extents
            // lands in -1..1, and (v + 1) / 2 scales it to 0..1 of the screen.
            var cam = Camera.main;
            Vector3 c = cam.transform.position;
            float h = cam.orthographicSize;
            // A cell is one unit wide, so cell + 0.5 is its middle. A cell whose middle sits on
            // the camera's x gives (0 + 1) / 2, half the screen width.
            float x = ((cell + 0.5f - c.x) / (h * cam.aspect) + 1f) / 2f * Screen.width;
            // Floors are three units tall here, so floor * 3 + 1.5 is a floor's middle; y counts
            // up from the bottom of the screen.
            float y = ((floor * 3f + 1.5f - c.y) / h + 1f) / 2f * Screen.height;
            // Flipped because the mouse command takes pixels from the top-left, and rounded to
            // whole pixels.
            return $"{x:0} {Screen.height - y:0}";
        }

        /// <summary>Picks a tool from the Build panel and drags it over the tower (the same cell twice: a click).</summary>
        static void Use(PlayerDriver p, string tool, int f0, int c0, int f1, int c1) =>
            p.Do("press Build", "press " + tool, "mouse " + At(f0, c0), "down", "mouse " + At(f1, c1), "up", "frames 2");

        static void Use(PlayerDriver p, string tool, int floor, int cell) => Use(p, tool, floor, cell, floor, cell);

        static string KindAt(SimWorld w, int floor, int cell) =>
            w.Facilities.TryGet(w.Facilities.FacilityAt(floor, cell), out var f) ? w.Catalog.Get(f.Kind).Id : null;

        [Fact]
        public void NewTowerIsBuiltFromTheBarAndPaysForEachPiece()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower");
            var w = PlayerDriver.Boot.World;
            var bal = w.Balance;
            long funds = w.Economy.Funds;
            // Checks that funds dropped by exactly cost since the last check, then moves the
            // baseline, so each Spent covers only the builds made since the one before.
            void Spent(long cost) { Assert.Equal(funds - cost, w.Economy.Funds); funds = w.Economy.Funds; }
            long Cost(string kind) => w.Catalog.Get(w.Catalog.Find(kind)).BuildCost;

            // Cells 10 through 49 inclusive are 40 cells, so the lobby drag charges the lobby's
            // own cost plus 40 slab cells.
            Use(p, "Lobby", 0, 10, 0, 49);
            Spent(Cost("lobby") + 40 * bal.SlabCostPerCell);
            Use(p, "Floor", 1, 10, 1, 49);
            // Floor 2 is dragged from 49 back to 10 and still costs 40 cells, so drag direction
            // does not change the span; both floors together make 80 cells.
            Use(p, "Floor", 2, 49, 2, 10);
            Spent(80 * bal.SlabCostPerCell);
            Use(p, "Office", 1, 14);
            Use(p, "Office", 1, 22);
            Spent(2 * Cost("office"));
            Use(p, "Shop", 2, 20);
            Spent(Cost("shop"));
            Use(p, "Stairs", 0, 30);
            Spent(Cost("stairs"));
            // A shaft over floors 0 to 2 spans three floors, hence 3 per-floor charges on top of
            // the base shaft cost and its first car.
            Use(p, "Standard elevator", 0, 40, 2, 40);
            Spent(bal.ShaftCost(ElevatorKind.Standard) + 3 * bal.ShaftPerFloorCost + bal.CarCost(ElevatorKind.Standard));
            Use(p, "Add car", 1, 40);
            Spent(bal.CarCost(ElevatorKind.Standard));

            Assert.Equal("lobby", KindAt(w, 0, 49));
            // The offices were clicked at 14 and 22, yet cells 10 and 25 read as office, so each
            // covers cells on both sides of its click.
            Assert.Equal("office", KindAt(w, 1, 10));
            Assert.Equal("office", KindAt(w, 1, 25));
            Assert.Equal("shop", KindAt(w, 2, 14));
            Assert.False(w.Grid.TransitAt(1, 30).IsNone);
            var shaft = Assert.Single(w.Transit.Shafts);
            Assert.Equal((40, 0, 2, 2), (shaft.Cell, shaft.FloorMin, shaft.FloorMax, shaft.CarCount));
            string screen = p.Do("seconds 5", "screen");
            foreach (var shown in new[] { "fac.lobby.mid", "fac.office x2", "fac.shop x1", "fac.stairs x1", "elevator.standard.cab x2" })
                Assert.Contains(shown, screen);
            Assert.Contains($"${w.Economy.Funds:n0}", screen);
        }

        [Fact]
        public void RefusedBuildsShowTheirMessageAndChangeNothing()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower");
            var w = PlayerDriver.Boot.World;
            Use(p, "Lobby", 0, 10, 0, 49);
            // A single click places an express shaft; the single shaft asserted later shows it
            // stays the only one, and it leaves too little money for a second.
            Use(p, "Express elevator", 0, 12);
            long funds = w.Economy.Funds;
            int facilities = w.Facilities.TotalFacilities;

            Use(p, "Office", 2, 20);
            Assert.Contains("Can't build that — there's no floor beneath it", p.Screen());
            Use(p, "Restaurant", 0, 20);
            Assert.Contains("Can't build that — it isn't unlocked yet", p.Screen());
            Use(p, "Express elevator", 0, 20);
            Assert.Contains("Can't build the elevator — you can't afford it.", p.Screen());
            Assert.Equal(funds, w.Economy.Funds);
            Assert.Equal(facilities, w.Facilities.TotalFacilities);
            Assert.Single(w.Transit.Shafts);
            Assert.DoesNotContain("Can't", p.Do("seconds 5", "screen"));
        }

        [Fact]
        public void DemolishesAndSetsTheSpeedAndTheOverlay()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower");
            var w = PlayerDriver.Boot.World;
            var host = Object.FindObjectOfType<SimHost>();
            // Built through the builder rather than the bar, so only the demolish goes through the
            // player; the office covers cell 12, which is why a click there removes it.
            var office = SimCoreTests.Base(w).Build("office", 1, 10);
            Use(p, "Demolish", 1, 12);
            Assert.False(w.Facilities.TryGet(office, out _));

            // Each speed press moves on to the next setting: after 1× host.Speed reads 2, and
            // pressing through 2× and 4× leaves the button reading Paused.
            p.Do("press Speed 1×");
            Assert.Equal(2, host.Speed);
            p.Do("press Speed 2×", "press Speed 4×");
            Assert.Contains("button: Paused", p.Screen());
            int tick = w.Tick;
            p.Do("frames 30");
            Assert.Equal(tick, w.Tick);

            p.Do("press Rating");
            Assert.Equal(SnapshotRenderer.FacilityOverlay.Rating, SnapshotRenderer.Overlay);
            p.Do("press None");
            Assert.Equal(SnapshotRenderer.FacilityOverlay.None, SnapshotRenderer.Overlay);
        }

        [Fact]
        public void SavedFromTheBarUnderANameAndContinued()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower");
            var w = PlayerDriver.Boot.World;
            SimCoreTests.Base(w);
            p.Do("press Save", "type 0 Skyline", "press Save as New", "press Save");
            Assert.Contains("Saved \"Skyline\"", p.Screen());
            Assert.Single(SaveManager.List());
            long funds = w.Economy.Funds;
            p.Do("quit");

            var q = p.Restart();
            Assert.Contains("CONTINUE | Skyline", q.Screen());
            q.Do("press CONTINUE", "frames 1");
            Assert.Equal(funds, PlayerDriver.Boot.World.Economy.Funds);
            Assert.Equal("lobby", KindAt(PlayerDriver.Boot.World, 0, 5));
            Assert.Equal("Skyline", Object.FindObjectOfType<SaveManager>().ActiveName);
        }

        [Fact]
        public void TipsFollowTheSettingAndAVisitHidesTheBar()
        {
            var p = new PlayerDriver();
            p.Do("press New Tower");
            Assert.Contains("Tip: open Build", p.Screen());
            BuildPalette.TipsEnabled = false;
            Assert.DoesNotContain("Tip:", p.Do("frames 1", "screen"));

            var w = PlayerDriver.Boot.World;
            SimCoreTests.Base(w);
            long funds = w.Economy.Funds;
            p.Do("press Build", "press Office");
            BuildPalette.Hidden = true;   // as VisitController does while a shared tower is shown
            string visiting = p.Do("click " + At(1, 20), "frames 2", "screen");
            Assert.DoesNotContain("button: Build", visiting);
            Assert.DoesNotContain("BuildGhost", visiting);
            Assert.Null(KindAt(w, 1, 20));
            Assert.Equal(funds, w.Economy.Funds);
            // The flag is static, so clearing it lets the bar come back on the next frame, as the
            // last assert shows.
            BuildPalette.Hidden = false;
            Assert.Contains("button: Build", p.Do("frames 1", "screen"));
        }
    }
}
