/*
 * Runs seeded SimWorld instances through the tower's daily simulation and checks what can be
 * observed: occupancy and view flags, ratings, quarter income and expense ledgers, posted events,
 * active economy events, star level and save/load hashes. Each test makes a world with NewWorld,
 * lays out facilities through TowerBuilder, then moves time forward with Run, Step or RunUntil and
 * reads the results through the small helpers. The helpers only read world state. Two event tests
 * clone the world mid-event with SaveToJson and LoadDefault, so both answers to one decision are
 * tried from the same moment.
 */
using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;
using Xunit;

namespace TowerTime.Tests
{
    /// <summary>
    /// The tower's daily life (issue 3) on seeded worlds with the shipped data. Where a kind needs
    /// stars, a debug cohort of office workers gives the star population. The event tests use seeds
    /// on which the event arms within a few days.
    /// </summary>
    public class SimLifeTests
    {
        /// <summary>
        /// One simulated day in ticks; the tests give their time budgets in days through this
        /// constant.
        /// </summary>
        const int Day = SimTime.TicksPerDay;

        /// <summary>
        /// The seed goes into the default config, so a test's results depend on the seed it picks;
        /// starting funds are raised to 25,000,000 on top of the defaults.
        /// </summary>
        static SimWorld NewWorld(ulong seed)
        {
            var cfg = SimConfig.Default(seed);
            cfg.StartingFundsOverride = 25_000_000;
            // `in` passes the config by read-only reference.
            return SimWorldFactory.CreateDefault(in cfg);
        }

        /// <summary>Steps until the condition holds; false when maxTicks pass first.</summary>
        static bool RunUntil(SimWorld w, int maxTicks, Func<bool> done)
        {
            // The condition is checked before each step, so a condition that already holds costs
            // no steps. The world takes at most maxTicks steps, for example 300 steps when the
            // budget is 300 ticks and the condition never holds.
            for (int i = 0; i < maxTicks && !done(); i++) w.Step();
            // The condition is checked once more, so the result is true when the last allowed step
            // was the one that made it hold.
            return done();
        }

        static FacilityState State(SimWorld w, FacilityId id)
        {
            // A facility that has gone away fails the test here instead of returning default
            // state.
            Assert.True(w.Facilities.TryGet(id, out var s));
            return s;
        }

        /// <summary>
        /// Unlike State, a facility that is missing reads as false instead of failing. The result
        /// is true when any bit of the given mask is set.
        /// </summary>
        static bool Flag(SimWorld w, FacilityId id, FacilityViewFlags f)
            => w.Facilities.TryGet(id, out var s) && (s.Flags & f) != 0;

        static bool Posted(SimWorld w, SimEventKind kind, int a)
        {
            // The whole event log is copied from index 0 on every call, so an event posted at any
            // earlier tick is still found.
            var all = new List<SimEventRecord>();
            w.Events.CopySince(0, all);
            // A is compared with the given number: a facility id value for most kinds, or a
            // verdict value for VIP events.
            return all.Exists(e => e.Kind == kind && e.A == a);
        }

        static int ActiveEvent(SimWorld w, string id)
        {
            // Returns the event's index in the active list, or -1 when it is not active; tests
            // pass this index to EventDecision.
            for (int i = 0; i < w.Economy.ActiveEventCount; i++)
                if (w.Economy.GetActiveEvent(i).Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Both quarters are added, so a payment still counts when a quarter boundary fell inside
        /// the run.
        /// </summary>
        static long Income(SimWorld w, TxKind k) => w.Economy.CurrentQuarter.IncomeBy(k) + w.Economy.LastQuarter.IncomeBy(k);

        /// <summary>
        /// A lobby on 0..47, floors 1 and 2 over it, a two-car elevator at cell 44, a fast food on
        /// floor 1, and a debug cohort of <paramref name="pop"/> office workers; with the star
        /// population for it, a security office (star 2) and a housekeeping office (star 3).
        /// </summary>
        static TowerBuilder Base(SimWorld w, int pop, bool security = false, bool housekeeping = false)
        {
            var b = new TowerBuilder(w);
            b.Build("lobby", 0, 0, 48);
            // Floors 1 and 2 span cells 0..47, the same width as the lobby.
            for (int f = 1; f <= 2; f++) b.MustApply(SimCommand.ExtendFloor(f, 0, 48));
            // The shaft stands at cell 44 and serves floors 0 to 2 with two cars.
            b.BuildShaft(ElevatorKind.Standard, 44, 0, 2, cars: 2);
            b.Build("fastfood", 1, 0);
            // No cohort is spawned when pop is 0, so nothing adds to the star population.
            if (pop > 0) b.MustApply(SimCommand.DebugSpawnCohort(Archetype.OfficeWorker, pop, 0, 0));
            if (security) b.Build("security", 1, 12);
            if (housekeeping) b.Build("housekeeping", 1, 20);
            return b;
        }

        /// <summary>Sixty offices on floors 1..10 around a six-car elevator, a fast food beside the lobby.</summary>
        static List<FacilityId> OfficeTower(TowerBuilder b)
        {
            b.Build("lobby", 0, 0, 64);
            // The lobby floor is extended 16 cells beyond cell 64 so the fast food at cell 64 fits
            // on it.
            b.MustApply(SimCommand.ExtendFloor(0, 64, 16));
            // Floors go up to 11, but offices only fill 1..10; floor 11 stays empty, so a hotel
            // room can be tried there.
            for (int f = 1; f <= 11; f++) b.MustApply(SimCommand.ExtendFloor(f, 0, 64));
            var offices = new List<FacilityId>();
            for (int f = 1; f <= 10; f++)
                foreach (int cell in new[] { 0, 8, 16, 24, 40, 48 }) offices.Add(b.Build("office", f, cell));
            b.Build("fastfood", 0, 64);
            b.BuildShaft(ElevatorKind.Standard, 34, 0, 11, cars: 6);
            return offices;
        }

        [Fact]
        public void OfficeTowerFillsPaysRentAndGainsAStar()
        {
            var w = NewWorld(3);
            var b = new TowerBuilder(w);
            var offices = OfficeTower(b);
            var single = w.Catalog.Find("hotel_single");
            // At the starting star level the single hotel room is locked, even on free floor 11.
            Assert.Equal(BuildFail.NotUnlocked, w.Facilities.CanBuild(single, 11, 0, -1));

            // Day 1 before lunch: the hires of two mornings are at their desks, up to the top floor.
            w.Run(Day + 400);
            int workers = w.People.Counts.Workers;
            Assert.True(workers > 150);
            int top = 0;
            // With 60 offices, i runs from 54 to 59, the six offices on floor 10.
            for (int i = offices.Count - 6; i < offices.Count; i++) top += State(w, offices[i]).OccupantsNow;
            Assert.True(top > 0);

            // Quarter end: every leased office pays its Average rent.
            w.Run(SimTime.TicksPerQuarter + 1 - w.Tick);
            int leased = offices.FindAll(o => Flag(w, o, FacilityViewFlags.Leased)).Count;
            Assert.True(leased > 50);
            // Each leased office adds exactly 10,000 of office rent; for example, 55 leased
            // offices must give 550,000.
            Assert.Equal(leased * 10000L, w.Economy.LastQuarter.IncomeBy(TxKind.OfficeRent));

            Assert.True(RunUntil(w, 3 * Day, () => w.Economy.StarLevel == 2));
            Assert.True(w.People.StarPopulation >= w.Balance.PopForStar2);
            Assert.True(w.People.Counts.Workers > workers);
            // After reaching star 2, the same spot that refused the single hotel room now accepts
            // it.
            Assert.Equal(BuildFail.None, w.Facilities.CanBuild(single, 11, 0, -1));
        }

        [Fact]
        public void HotelRoomIsBookedCheckedOutAndCleaned()
        {
            var w = NewWorld(5);
            var b = Base(w, 300);
            // The housekeeping office sits on the room's floor at cell 8.
            b.Build("housekeeping", 2, 8);
            var room = b.Build("hotel_single", 2, 0);

            Assert.True(RunUntil(w, 3 * Day, () => Flag(w, room, FacilityViewFlags.Occupied)));
            // Once the guest checks out, the room is marked dirty and no longer occupied, and one
            // night's 1,000 of hotel income has been booked.
            Assert.True(RunUntil(w, Day, () => Flag(w, room, FacilityViewFlags.Dirty)));
            Assert.False(Flag(w, room, FacilityViewFlags.Occupied));
            Assert.Equal(1000, Income(w, TxKind.HotelIncome));
            // Housekeeping clears the dirty flag within 300 ticks.
            Assert.True(RunUntil(w, 300, () => !Flag(w, room, FacilityViewFlags.Dirty)));
        }

        [Fact]
        public void HotelRoomWithoutHousekeepingBecomesInfestedUntilRepaired()
        {
            var w = NewWorld(5);
            var room = Base(w, 300).Build("hotel_single", 2, 0);

            Assert.True(RunUntil(w, 4 * Day, () => Flag(w, room, FacilityViewFlags.Dirty)));
            int dirtyAt = w.Tick;
            Assert.True(RunUntil(w, 2 * Day, () => Flag(w, room, FacilityViewFlags.Infested)));
            // Without housekeeping, infestation follows exactly InfestThresholdTicks after the
            // room turned dirty.
            Assert.Equal(dirtyAt + w.Balance.InfestThresholdTicks, w.Tick);
            Assert.True(Posted(w, SimEventKind.Infestation, room.Value));
            // The rating is read once the next day has begun, at tick 1.
            RunUntil(w, Day, () => w.Time.TickOfDay == 1);
            Assert.Equal(Rating.C, State(w, room).Rating);

            var r = new TowerBuilder(w).MustApply(SimCommand.Repair(room));
            // Repair books exactly its reported cost as a Repair expense in the current quarter,
            // and it clears both the infested and the dirty flags.
            Assert.Equal(r.Cost, w.Economy.CurrentQuarter.ExpenseBy(TxKind.Repair));
            Assert.Equal(FacilityViewFlags.None, State(w, room).Flags & (FacilityViewFlags.Infested | FacilityViewFlags.Dirty));
        }

        [Fact]
        public void ShopsAndFoodAreRatedAndAShopRatedCIsVacated()
        {
            var w = NewWorld(11);
            var b = new TowerBuilder(w);
            b.Build("lobby", 0, 0, 40);
            // Floor 0 grows to cell 63, giving room for the fast food at 40 and the shop at 52.
            b.MustApply(SimCommand.ExtendFloor(0, 40, 24));
            b.MustApply(SimCommand.ExtendFloor(1, 0, 40));
            var food = b.Build("fastfood", 0, 40);
            var shop = b.Build("shop", 0, 52);
            var cut = b.Build("shop", 1, 0);   // no stairs or elevator reaches floor 1

            // A shop that cannot be reached is rated, and the rating leads to a MoveOut event.
            Assert.True(RunUntil(w, 5 * Day, () => Posted(w, SimEventKind.MoveOut, cut.Value)));
            var s = State(w, cut);
            // After moving out, the shop is neither leased nor open, and its rating is reset to
            // None.
            Assert.Equal(FacilityViewFlags.None, s.Flags & (FacilityViewFlags.Leased | FacilityViewFlags.Open));
            Assert.Equal(Rating.None, s.Rating);
            Assert.True(Posted(w, SimEventKind.FacilityRated, cut.Value));
            // Both shops on the lobby floor can be reached; each is rated A and keeps its lease.
            foreach (var id in new[] { food, shop })
            {
                Assert.Equal(Rating.A, State(w, id).Rating);
                Assert.True(Flag(w, id, FacilityViewFlags.Leased));
            }
            Assert.True(Income(w, TxKind.FoodSales) > 0);

            // The vacated shop takes a new tenant after its relet wait.
            Assert.True(RunUntil(w, 3 * Day, () => Flag(w, cut, FacilityViewFlags.Leased)));
        }

        [Fact]
        public void CondoIsSoldAtItsPrice()
        {
            var w = NewWorld(7);
            var b = new TowerBuilder(w);
            b.Build("lobby", 0, 0, 40);
            b.MustApply(SimCommand.ExtendFloor(1, 0, 40));
            b.Stairs(0, 30);
            var condo = b.Build("condo", 1, 0);
            // The price is set before any buyer comes, and the sale later books exactly this
            // amount as CondoSale income.
            b.MustApply(SimCommand.SetCondoPrice(condo, 100_000));

            Assert.True(RunUntil(w, 6 * Day, () => Flag(w, condo, FacilityViewFlags.Leased)));
            Assert.Equal(100_000, Income(w, TxKind.CondoSale));
            // One sale brings three residents into the tower.
            Assert.Equal(3, w.People.Counts.Residents);
            Assert.True(Posted(w, SimEventKind.MoveIn, condo.Value));
            // The owners come home for the night.
            Assert.True(RunUntil(w, Day, () => State(w, condo).OccupantsNow == 3));
        }

        [Fact]
        public void TradeDeskContractAppliesItsPerkChargesAndPenalises()
        {
            var w = NewWorld(13);
            // A cohort of 1,000 people, with security and housekeeping offices, is enough for star
            // 3, the level the trade board needs here.
            var b = Base(w, 1000, security: true, housekeeping: true);
            Assert.Equal(3, w.Economy.StarLevel);
            b.Build("tube_station", -1, 0);
            // The lobby floor is extended 12 cells so the shop at cell 48 fits.
            b.MustApply(SimCommand.ExtendFloor(0, 48, 12));
            var shop = b.Build("shop", 0, 48);
            b.Build("hotel_single", 2, 0);

            w.Run(SimTime.TicksPerQuarter + 1 - w.Tick);
            Assert.True(w.Economy.TradeBoardAvailable);
            int slot = -1;
            for (int i = 0; i < w.Economy.TradeOfferCount; i++)
                if (w.Economy.GetTradeOffer(i).TemplateId == "excursion_visitors") slot = i;
            Assert.True(slot >= 0);
            // The price is read before signing so the later charges can be checked against it.
            long price = w.Economy.GetTradeOffer(slot).PricePerQuarter;
            b.MustApply(SimCommand.SignTradeContract(slot));
            Assert.Equal(1, w.Economy.TradeContractCount);

            // The excursion perk brings a quarter more visitors: 25 shoppers become 31.
            Assert.True(RunUntil(w, Day, () => w.Time.TickOfDay == Day - 1));
            Assert.Equal(31, State(w, shop).CustomersToday);

            // The world runs past the second quarter boundary, so the signed contract's first
            // quarterly charge lands in LastQuarter.
            w.Run(2 * SimTime.TicksPerQuarter + 1 - w.Tick);
            Assert.Equal(price, w.Economy.LastQuarter.ExpenseBy(TxKind.TradeImport));
            // Cancelling costs one more quarter's price as a penalty, booked in the current
            // quarter.
            var r = b.MustApply(SimCommand.CancelTradeContract(0));
            Assert.Equal(price, r.Cost);
            Assert.Equal(price, w.Economy.CurrentQuarter.ExpenseBy(TxKind.TradeImport));
            Assert.Equal(0, w.Economy.TradeContractCount);
        }

        [Fact]
        public void BombThreatIsPaidOffOrBlowsUpWhatItHits()
        {
            var w = NewWorld(BombSeed);
            Base(w, 300, security: true);
            Assert.True(RunUntil(w, 8 * Day, () => ActiveEvent(w, "bomb-threat") >= 0));
            // For this event, Phase holds the money asked for.
            long demand = w.Economy.GetActiveEvent(ActiveEvent(w, "bomb-threat")).Phase;
            // The world is cloned while the threat is still open, so the refusal can be tried from
            // the same state.
            var refused = SimWorldFactory.LoadDefault(w.SaveToJson());

            // Decision 1 pays: the event ends at once and the demand is booked as EventCost.
            new TowerBuilder(w).MustApply(SimCommand.EventDecision(ActiveEvent(w, "bomb-threat"), 1));
            Assert.Equal(-1, ActiveEvent(w, "bomb-threat"));
            Assert.Equal(demand, w.Economy.CurrentQuarter.ExpenseBy(TxKind.EventCost));

            int before = refused.Facilities.TotalFacilities;
            // Decision 0 refuses: within a day the event ends, at least one facility is destroyed
            // and nothing is paid.
            new TowerBuilder(refused).MustApply(SimCommand.EventDecision(ActiveEvent(refused, "bomb-threat"), 0));
            Assert.True(RunUntil(refused, Day, () => ActiveEvent(refused, "bomb-threat") < 0));
            Assert.True(refused.Facilities.TotalFacilities < before);
            Assert.Equal(0, refused.Economy.CurrentQuarter.ExpenseBy(TxKind.EventCost));
        }

        [Fact]
        public void FireIsPutOutByHelicopterOrBurnsOutAndIsRepaired()
        {
            var w = NewWorld(FireSeed);
            Base(w, 300, security: true);
            // The security office that Base placed at floor 1, cell 12.
            var security = w.Facilities.FacilityAt(1, 12);
            Assert.True(RunUntil(w, 8 * Day, () => ActiveEvent(w, "fire") >= 0));
            var burning = w.Economy.GetActiveEvent(ActiveEvent(w, "fire")).Target;
            Assert.True(Flag(w, burning, FacilityViewFlags.OnFire));
            // The world is cloned while the unit is still on fire.
            var left = SimWorldFactory.LoadDefault(w.SaveToJson());

            // Decision 1 sends the helicopter: the fire is out at once, for a fixed 500,000
            // EventCost.
            new TowerBuilder(w).MustApply(SimCommand.EventDecision(ActiveEvent(w, "fire"), 1));
            Assert.Equal(-1, ActiveEvent(w, "fire"));
            Assert.False(Flag(w, burning, FacilityViewFlags.OnFire));
            Assert.Equal(500_000, w.Economy.CurrentQuarter.ExpenseBy(TxKind.EventCost));

            // With no security office left the fire is not put out: the unit burns out.
            var lb = new TowerBuilder(left);
            // The burning unit must not be the security office, since that office is demolished
            // next.
            Assert.NotEqual(security, burning);
            lb.MustApply(SimCommand.Demolish(security));
            Assert.True(RunUntil(left, Day, () => ActiveEvent(left, "fire") < 0));
            Assert.True(Flag(left, burning, FacilityViewFlags.Damaged));
            // Repairing a burnt-out unit costs money and clears its Damaged flag.
            var r = lb.MustApply(SimCommand.Repair(burning));
            Assert.True(r.Cost > 0);
            Assert.False(Flag(left, burning, FacilityViewFlags.Damaged));
        }

        [Fact]
        public void HiddenTreasureIsFoundUnderABasement()
        {
            var w = NewWorld(TreasureSeed);
            new TowerBuilder(w).Build("lobby", 0, 0, 40);
            // A basement floor under the lobby is enough for the treasure event to pay out.
            new TowerBuilder(w).MustApply(SimCommand.ExtendFloor(-1, 0, 40));
            Assert.True(RunUntil(w, 8 * Day, () => w.Economy.CurrentQuarter.IncomeBy(TxKind.EventIncome) > 0));
            Assert.Equal(500_000, w.Economy.CurrentQuarter.IncomeBy(TxKind.EventIncome));
        }

        [Fact]
        public void SantaFliesByOnTheYearsLastDay()
        {
            var w = NewWorld(1);
            new TowerBuilder(w).Build("lobby", 0, 0, 40);
            // One tick short of eleven days, no event income has been booked yet; the single next
            // step books exactly 25,000.
            w.Run(11 * Day - 1);
            Assert.Equal(0, w.Economy.CurrentQuarter.IncomeBy(TxKind.EventIncome));
            w.Step();
            Assert.Equal(25_000, w.Economy.CurrentQuarter.IncomeBy(TxKind.EventIncome));
        }

        [Fact]
        public void VipBooksTheSuiteAndGivesAVerdict()
        {
            var w = NewWorld(17);
            // The 8,000-person cohort and both service offices are there for the suite and the VIP
            // visit.
            var b = Base(w, 8000, security: true, housekeeping: true);
            RunUntil(w, Day, () => w.Time.TickOfDay == 1000);   // past today's check-in
            // The suite is built only after the day's check-in has passed.
            var suite = b.Build("hotel_suite", 2, 0);

            // The VIP visit is shown by the highlight flag while the suite has nobody in it.
            Assert.True(RunUntil(w, 2 * Day, () => Flag(w, suite, FacilityViewFlags.EventHighlight)));
            Assert.Equal(0, State(w, suite).OccupantsNow);
            // When the verdict is posted, the highlight is cleared and the vip-visit event is no
            // longer active.
            Assert.True(RunUntil(w, Day, () => Posted(w, SimEventKind.VipVerdict, 1)));
            Assert.False(Flag(w, suite, FacilityViewFlags.EventHighlight));
            Assert.Equal(-1, ActiveEvent(w, "vip-visit"));
        }

        [Fact]
        public void BusyTowerSavedAndLoadedGoesOnTheSame()
        {
            var w = NewWorld(3);
            OfficeTower(new TowerBuilder(w));
            w.Run(Day + 500);
            // The world is saved and reloaded mid-run, and the copy must hash the same at once and
            // after one more day on each.
            var loaded = SimWorldFactory.LoadDefault(w.SaveToJson());
            Assert.Equal(w.ComputeStateHash(), loaded.ComputeStateHash());
            w.Run(Day);
            loaded.Run(Day);
            Assert.Equal(w.ComputeStateHash(), loaded.ComputeStateHash());
        }

        /// <summary>
        /// BombSeed and TreasureSeed share a value but always seed separate worlds.
        /// </summary>
        const ulong BombSeed = 39, FireSeed = 49, TreasureSeed = 39;
    }
}
