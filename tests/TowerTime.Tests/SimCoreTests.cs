/*
 * Exercises the simulation core without the client. Worlds come from SimWorldFactory on the
 * shipped data, and towers are built through TowerBuilder and SimCommand. The tests check build
 * rules and costs, demolition, snapshots, riders on elevators, save and load, and replay.
 * NewWorld, Base and Try set up a world, a starter tower and one build attempt. CohortRiding runs
 * a world until a loaded car has left the ground floor.
 */
using System.Linq;
using TowerTime.SimCore.Core;
using Xunit;

namespace TowerTime.Tests
{
    /// <summary>SimCore's jobs through SimWorldFactory, as the client joins it.</summary>
    public class SimCoreTests
    {
        internal static SimWorld NewWorld(ulong seed = 7, long funds = -1)
        {
            var cfg = SimConfig.Default(seed);
            // The default -1 keeps the shipped starting funds, as the first test's check against
            // Balance.StartingFunds shows.
            cfg.StartingFundsOverride = funds;
            return SimWorldFactory.CreateDefault(in cfg);
        }

        /// <summary>A lobby on 0..39 and floors 1..3 over it.</summary>
        internal static TowerBuilder Base(SimWorld w)
        {
            var b = new TowerBuilder(w);
            b.Build("lobby", 0, 0, 40);
            // ExtendFloor takes a start cell and a width, so each of floors 1 to 3 gets cells 0 to
            // 39 above the lobby.
            for (int f = 1; f <= 3; f++) b.MustApply(SimCommand.ExtendFloor(f, 0, 40));
            return b;
        }

        static CommandResult Try(SimWorld w, string kind, int floor, int cell, int width = -1)
            => new TowerBuilder(w).Apply(SimCommand.Build(w.Catalog.Find(kind), floor, cell, width));

        [Fact]
        public void WorldFromShippedDataRunsADay()
        {
            var w = NewWorld();
            Assert.Equal(22, w.Catalog.Count);
            w.Run(SimTime.TicksPerDay);
            Assert.Equal(SimTime.TicksPerDay, w.Tick);
            Assert.Equal(w.Balance.StartingFunds, w.Economy.Funds);

            var loaded = SimWorldFactory.LoadDefault(w.SaveToJson());
            Assert.Equal(w.ComputeStateHash(), loaded.ComputeStateHash());

            // A Food entry given no close tick is open all day.
            var food = FacilityCatalog.LoadFromJson(EmbeddedData.ReadText("facilities.json").Replace(", \"closeTickOfDay\": 1200", ""));
            // With the close tick stripped from the data text, the fastfood kind reports being
            // open all day.
            Assert.True(food.Get(food.Find("fastfood")).IsOpen24h);
        }

        [Fact]
        public void BuildsATowerThroughCommandsAndBuilder()
        {
            var w = NewWorld();
            long before = w.Economy.Funds;
            var b = Base(w);
            var office = b.Build("office", 1, 0);
            var shop = b.Build("shop", 1, 10);
            b.Stairs(0, 30);
            b.Escalator(0, 20);
            var shaft = b.BuildShaft(ElevatorKind.Standard, 12, 0, 3, cars: 2);
            // A queued command runs on the next Step and leaves exactly one entry in LastResults.
            b.World.Enqueue(SimCommand.Build(w.Catalog.Find("office"), 2, 20));
            w.Step();
            Assert.True(w.LastResults.Single().Result.Ok);

            Assert.True(w.Facilities.TryGet(office, out var st));
            Assert.Equal(w.Catalog.Find("office"), st.Kind);
            // The office built at cell 0 still covers cell 3, and the shop at cell 10 covers cell
            // 11.
            Assert.Equal(office, w.Facilities.FacilityAt(1, 3));
            Assert.Equal(shop, w.Facilities.FacilityAt(1, 11));
            Assert.Equal(2, w.Facilities.CountOf(w.Catalog.Find("office")));
            Assert.True(w.Transit.TryGetShaft(shaft, out var si));
            Assert.Equal(2, si.CarCount);
            long slabs = 3 * 40 * w.Balance.SlabCostPerCell;
            long spent = slabs + w.Catalog.Get(w.Catalog.Find("lobby")).BuildCost + 2 * w.Catalog.Get(w.Catalog.Find("office")).BuildCost;
            // Only slabs above ground, the lobby and two offices are counted. The shop, stairs,
            // escalator and shaft cost more on top, so the drop must exceed this sum.
            Assert.True(before - w.Economy.Funds > spent);
        }

        [Fact]
        public void EachRejectedBuildHasItsOwnFailAndCostsNothing()
        {
            // Starting with 200,000 leaves too little, after the base and one office, for the shop
            // tried last.
            var w = NewWorld(funds: 200_000);
            Base(w);
            new TowerBuilder(w).Build("office", 1, 0);
            long funds = w.Economy.Funds;
            Assert.Equal(BuildFail.NoSupport, Try(w, "office", 5, 0).Fail);
            // Cell 4 falls inside the office already on cells 0 to 7.
            Assert.Equal(BuildFail.OverlapFacility, Try(w, "office", 1, 4).Fail);
            Assert.Equal(BuildFail.NotUnlocked, Try(w, "hotel_single", 2, 0).Fail);
            Assert.Equal(BuildFail.MustBeAboveGround, Try(w, "office", 0, 8).Fail);
            Assert.Equal(BuildFail.MustBeGroundFloor, Try(w, "lobby", 2, 0, 8).Fail);
            // An office starting two cells from the land's edge would run past it.
            Assert.Equal(BuildFail.OutOfBounds, Try(w, "office", 1, w.Grid.LandWidthCells - 2).Fail);
            Assert.Equal(BuildFail.InsufficientFunds, Try(w, "shop", 2, 0).Fail);
            Assert.Equal(funds, w.Economy.Funds);
            // The lobby and the one office are the only facilities, so every refusal left the
            // count at 2.
            Assert.Equal(2, w.Facilities.TotalFacilities);
        }

        [Fact]
        public void PlacementRulesAndSlabCosts()
        {
            var w = NewWorld();
            Assert.Equal(BuildFail.NeedsLobbyFirst, Try(w, "shop", 0, 0).Fail);
            Assert.Equal(BuildFail.BadArgument, Try(w, "lobby", 0, 0, 2).Fail);
            var b = Base(w);
            // A lobby at cell 100 does not touch the base lobby on cells 0 to 39.
            Assert.Equal(BuildFail.MustConnectToLobby, Try(w, "lobby", 0, 100, 8).Fail);
            long funds = w.Economy.Funds;
            b.MustApply(SimCommand.ExtendFloor(1, 30, 20));
            // Extending floor 1 from cell 30 for 20 cells covers cells 30 to 49. Cells 30 to 39
            // already exist, so only 10 new cells are charged.
            Assert.Equal(funds - 10 * w.Balance.SlabCostPerCell, w.Economy.Funds);

            // Every kind unlocked, to reach the rules behind the star gate.
            var cfg = SimConfig.Default(7);
            // Every star requirement in the shipped data text is rewritten to 1, so the world u
            // allows every kind.
            cfg.CatalogJson = System.Text.RegularExpressions.Regex.Replace(
                EmbeddedData.ReadText("facilities.json"), "\"star\": \\d", "\"star\": 1");
            var u = SimWorldFactory.CreateDefault(in cfg);
            Base(u);
            Assert.Equal(BuildFail.MustBeUnderground, Try(u, "tube_station", 1, 0).Fail);
            Assert.Equal(BuildFail.NeedsParkingRamp, Try(u, "parking_space", -1, 0).Fail);
            // A ramp on floor -2 is refused while floor -1 has none; once one stands on -1, it
            // also lays the slab there.
            Assert.Equal(BuildFail.NeedsParkingRamp, Try(u, "parking_ramp", -2, 0).Fail);
            Assert.True(Try(u, "parking_ramp", -1, 0).Ok);
            Assert.True(u.Grid.HasSlab(-1, 0));
            Assert.True(Try(u, "parking_space", -1, 8).Ok);
            Assert.True(Try(u, "tube_station", -1, 12).Ok);
            // A second tube station is refused by its limit, even on a basement floor.
            Assert.Equal(BuildFail.LimitReached, Try(u, "tube_station", -2, 0).Fail);
            Assert.Equal(BuildFail.MustBeSkyLobbyFloor, Try(u, "skylobby", 1, 0, 8).Fail);
        }

        [Fact]
        public void DemolishAndTenantSettings()
        {
            var w = NewWorld();
            var b = Base(w);
            var office = b.Build("office", 1, 0);
            var condo = b.Build("condo", 2, 0);
            var lobby = w.Facilities.FacilityAt(0, 0);

            var r = b.Apply(SimCommand.Demolish(lobby));
            Assert.False(r.Ok);
            Assert.True(w.Facilities.TryGet(lobby, out _));

            b.MustApply(SimCommand.SetRentTier(office, RentTier.High));
            w.Facilities.TryGet(office, out var st);
            Assert.Equal(RentTier.High, st.RentTier);
            b.MustApply(SimCommand.SetCondoPrice(condo, 123_000));
            w.Facilities.TryGet(condo, out st);
            Assert.Equal(123_000, st.CondoPrice);

            b.MustApply(SimCommand.Demolish(office));
            Assert.False(w.Facilities.TryGet(office, out _));
            Assert.True(w.Facilities.FacilityAt(1, 0).IsNone);
            Assert.Equal(BuildFail.NotFound, b.Apply(SimCommand.Demolish(office)).Fail);
        }

        [Fact]
        public void SnapshotShowsFloorsFacilitiesShaftsAndCars()
        {
            var w = NewWorld();
            var b = Base(w);
            var office = b.Build("office", 1, 0);
            b.BuildShaft(ElevatorKind.Standard, 12, 0, 3, cars: 2);
            var snap = w.CaptureSnapshot(SnapshotRequest.Full());
            Assert.Equal(new[] { 0, 1, 2, 3 }, snap.Floors.Select(f => f.Floor));
            Assert.All(snap.Floors, f => { Assert.Equal(0, f.SlabStart); Assert.Equal(40, f.SlabEndEx); });
            var run = snap.Facilities.Single(f => f.FacilityId == office.Value);
            Assert.Equal((1, 0, 8), (run.Floor, run.Cell, run.Width));
            Assert.True((run.Flags & FacilityViewFlags.UnderConstruction) != 0);
            Assert.Single(snap.Shafts);
            Assert.Equal(2, snap.Cars.Count);
        }

        /// <summary>
        /// A cohort of riders for the shop on floor 3, over a car of 17 from the shaft at cell 30;
        /// returns once the first load has left floor 0.
        /// </summary>
        static (SimWorld, ShaftId, FacilityId) CohortRiding(int count)
        {
            var w = NewWorld();
            var b = Base(w);
            var shop = b.Build("shop", 3, 0);
            var shaft = b.BuildShaft(ElevatorKind.Standard, 30, 0, 3);
            // The cohort starts on floor 0 bound for floor 3. The loop that follows stops at tick
            // 600 at the latest, or as soon as a car carrying riders is past half a floor up.
            b.MustApply(SimCommand.DebugSpawnCohort(Archetype.Shopper, count, 0, 3));
            while (w.Tick < 600 && !w.CaptureSnapshot(SnapshotRequest.Full()).Cars.Any(c => c.Load > 0 && c.FloorPos.ToFloat() > 0.5f)) w.Step();
            return (w, shaft, shop);
        }

        static bool CohortOn(SimWorld w, int floor)
            => w.CaptureSnapshot(SnapshotRequest.Full()).FloorAggregates.Any(a => a.Floor == floor && a.Population > 0);

        [Fact]
        public void CohortRidesThenWalksAndLandsItsRidersWhenTheRestIsDropped()
        {
            // After the car unloads, the walk from cell 30 to the shop at cell 0 still takes time.
            var (w, _, shop) = CohortRiding(4);
            int unloaded = -1;
            while (w.Tick < 600 && (!w.Facilities.TryGet(shop, out var st) || st.CustomersToday == 0))
            {
                w.Step();
                // Records the first tick at which every car is empty, the moment the load left the
                // car.
                if (unloaded < 0 && w.CaptureSnapshot(SnapshotRequest.Full()).Cars.All(c => c.Load == 0)) unloaded = w.Tick;
            }
            // The shop counts a customer more than two ticks after that, the time spent walking
            // from cell 30 to cell 0.
            Assert.True(w.Tick - unloaded > 2, "arrived " + (w.Tick - unloaded) + " ticks after the car unloaded");

            // The three left on floor 0 lose their stop; the 17 riding still reach floor 3.
            var (v, shaft, _) = CohortRiding(20);
            // Removing floor 0 from the shaft strands those still waiting there, yet the riders
            // already aboard must reach floor 3 within 300 steps.
            new TowerBuilder(v).MustApply(SimCommand.ShrinkShaft(shaft, 0));
            bool reached = false;
            for (int t = 0; t < 300 && !reached; t++) { v.Step(); reached = CohortOn(v, 3); }
            Assert.True(reached);
        }

        [Fact]
        public void ShrinkingAShaftDropsWhoWaitsForTheRemovedFloor()
        {
            var (w, shaft, _) = CohortRiding(20);
            // Cutting the shaft back must keep everyone off floor 3 and every car at or below
            // floor 2 for 600 steps.
            new TowerBuilder(w).MustApply(SimCommand.ShrinkShaft(shaft, 3));
            for (int t = 0; t < 600; t++)
            {
                w.Step();
                Assert.False(CohortOn(w, 3));
                Assert.All(w.CaptureSnapshot(SnapshotRequest.Full()).Cars, c => Assert.True(c.FloorPos.ToFloat() <= 2f));
            }
        }

        [Fact]
        public void SaveLoadKeepsHashAndGoesOnTheSame()
        {
            var w = NewWorld();
            var b = Base(w);
            b.Build("office", 1, 0);
            b.BuildShaft(ElevatorKind.Standard, 12, 0, 3);
            w.Run(500);
            string json = w.SaveToJson();
            var a = SimWorldFactory.LoadDefault(json);
            // Loads the same JSON with systems built by hand, which must hash the same as the
            // factory path.
            var c = SimWorld.LoadFromJson(json, new SimCore.Transit.TransitSystem(), new SimCore.People.PeopleSystem(),
                new SimCore.Facilities.FacilitySystem(), new SimCore.Economy.EconomySystem());
            Assert.Equal(json, a.SaveToJson());
            Assert.Equal(w.ComputeStateHash(), c.ComputeStateHash());
            w.Run(2000); a.Run(2000);
            Assert.Equal(w.ComputeStateHash(), a.ComputeStateHash());
        }

        [Fact]
        public void ReplayArtifactRoundTripsAndVerifies()
        {
            var w = NewWorld(seed: 11);
            var b = Base(w);
            b.Build("office", 1, 0);
            w.Run(300);
            // The artifact goes through ToJson and FromJson before checking, so verification runs
            // on the parsed copy.
            var art = ReplayArtifact.FromJson(ReplayArtifact.Capture(w).ToJson());
            Assert.Equal(w.ComputeStateHash(), art.FinalStateHash);
            Assert.True(ReplayRunner.Verify(art).Ok);

            var bad = ReplayArtifact.FromJson(ReplayArtifact.Capture(w).ToJson());
            // A build slipped into the log at tick 100 makes the replay end in a different state,
            // reported as a StateHash mismatch.
            bad.Log.Record(100, SimCommand.Build(w.Catalog.Find("office"), 2, 0));
            var res = ReplayRunner.Verify(bad);
            Assert.False(res.Ok);
            Assert.Equal(ReplayMismatch.StateHash, res.Mismatch);
        }
    }
}
