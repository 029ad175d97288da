using TowerTime.SimCore.Core;
using TowerTime.SimCore.Facilities;

namespace TowerTime.SimCore.Economy
{
    // Presidential/VIP Visit — a gating event, the highest-level
    // demand that forces tower quality.
    //
    // Eligibility gates (ALL must hold in TryArm; else returns false):
    //   1. hotel_suite count >= 1
    //   2. StarPopulation >= 80% of popForStar5 (proxy for "high star")
    //   3. economy VIP not yet satisfied.
    //
    // Flow: books a suite at tick-of-day BookTickOfDay, then judges the stay at
    // the next day boundary; a pass marks the economy's VIP as satisfied.
    //
    // byte-equivalent-save:
    //   Fields: _active (bool), _startTick (int), _phase (int), _suiteId (int),
    //   _infoFloor (int), _infoCell (int). Read defensively with defaults.
    public sealed class VipVisitEvent : IRandomEvent
    {
        public const string EventId = "vip-visit";
        private const int BookTickOfDay = 900;
        private const int TopicHotel = 2;

        private bool _active;
        private int _startTick;
        private int _phase;       // 0 = awaiting booking / 1 = booked → awaiting result
        private int _suiteId;
        private int _infoFloor;   // cached for zero-alloc Info; updated on suite book
        private int _infoCell;

        public string Id { get { return EventId; } }
        public bool IsActive { get { return _active; } }

        public ActiveEventInfo Info
        {
            get
            {
                if (!_active) { return new ActiveEventInfo(); }
                return new ActiveEventInfo(EventId, _startTick, _phase, new TowerTime.SimCore.Core.FacilityId(_suiteId), _infoFloor, _infoCell);
            }
        }

        public bool TryArm(SimWorld world, Pcg32 rng)
        {
            // The gates and booking need the concrete systems; if either cast fails the event
            // never arms.
            FacilitySystem fs = world.Facilities as FacilitySystem;
            EconomySystem eco = world.Economy as EconomySystem;
            if (fs == null || eco == null) { return false; }

            // Gate 3: already satisfied this quarter.
            if (eco.VipSatisfied) { return false; }

            // Gate 1: need a hotel suite.
            FacilityKindId suiteKind;
            if (!world.Catalog.TryFind("hotel_suite", out suiteKind)) { return false; }
            // Suite presence is checked only at arm time; the booking at BookTickOfDay can still
            // fail if the suite is gone.
            if (world.Facilities.CountOf(suiteKind) < 1) { return false; }

            // Gate 2: star-level proxy.
            if (world.People.StarPopulation < world.Balance.PopForStar5 * 8 / 10) { return false; }

            _active = true;
            _startTick = world.Tick;
            _phase = 0;
            _suiteId = 0;
            _infoFloor = 0;
            _infoCell = 0;

            world.Events.Post(world.Tick, SimEventKind.EventStarted, 0, TopicHotel, 0,
                "Word arrives: a VIP intends to stay in one of the tower's suites tonight.");
            return true;
        }

        public void Tick(SimWorld world, in TickContext ctx)
        {
            if (!_active) { return; }
            FacilitySystem fs = world.Facilities as FacilitySystem;
            if (fs == null) { _active = false; return; }

            // Phase 0: waiting to book at tick-of-day BookTickOfDay.
            if (_phase == 0 && ctx.Time.TickOfDay == BookTickOfDay)
            {
                FacilityId id;
                if (fs.TryBookVipSuiteInternal(out id))
                {
                    _suiteId = id.Value;
                    _phase = 1;
                    // Cache floor/cell for zero-alloc Info.
                    FacilityInstance fi = fs.FindInternal(id);
                    if (fi != null) { _infoFloor = fi.Floor; _infoCell = fi.Cell; }
                    world.Events.Post(ctx.Tick, SimEventKind.Message, _suiteId, 0, 0, "The VIP checks in.");
                }
                else
                {
                    // Suite demolished or gone between arm and book-time.
                    _active = false;
                    // A failed booking ends the event without posting an outcome and without
                    // touching VIP state.
                    world.Events.Post(ctx.Tick, SimEventKind.EventEnded, 0, TopicHotel, 0, null);
                }
                return;
            }

            // Phase 1: waiting for the suite to be evaluable at a day boundary.
            if (_phase == 1 && ctx.DayStart && ctx.Tick > _startTick)
            {
                FacilityInstance fi = fs.FindInternal(new FacilityId(_suiteId));
                bool passed = false;
                if (fi != null && !fi.IsDirty && !fi.IsInfested)
                {
                    // The stay passes unless the suite was evaluated today with average stress
                    // above EvalAMaxAvgStress; dirt, infestation or a missing suite fail it
                    // outright.
                    passed = fi.LastEvalDay != ctx.Time.DayIndex
                        || !(fi.LastEvalAvg > world.Balance.EvalAMaxAvgStress);
                }

                // Clear the event-highlight flag regardless of outcome.
                if (fi != null) { fi.SetFlag(FacilityViewFlags.EventHighlight, false); }

                if (passed)
                {
                    EconomySystem eco = world.Economy as EconomySystem;
                    if (eco != null) { eco.SetVipSatisfiedInternal(true); }
                }

                world.Events.Post(ctx.Tick, SimEventKind.VipVerdict, passed ? 1 : 0,
                    _suiteId, 0, passed
                        ? "The VIP departs delighted — word of the tower spreads."
                        : "The VIP departs unimpressed. Perhaps another visit will go better.");
                _active = false;
                // The outcome is posted before the end event, and _active is cleared first so a
                // re-arm can follow later.
                world.Events.Post(ctx.Tick, SimEventKind.EventEnded, passed ? 1 : 0, TopicHotel, 0, null);
            }
        }

        public void OnDecision(SimWorld world, int decision) { }

        // ---- Save: saveEpoch 0.9 -------------------------------

        public void WriteSave(SaveWriter w)
        {
            w.Bool("active", _active);
            w.Int("start", _startTick);
            w.Int("phase", _phase);
            w.Int("suite", _suiteId);
            w.Int("infoFloor", _infoFloor);
            w.Int("infoCell", _infoCell);
        }

        public void ReadSave(SaveReader r)
        {
            _active = r.Bool("active", false);
            _startTick = r.Int("start", 0);
            // A loaded phase 1 without a day boundary in the same tick waits for the next one; a
            // phase 0 waits for the next tick-of-day 900.
            _phase = r.Int("phase", 0);
            _suiteId = r.Int("suite", 0);
            _infoFloor = r.Int("infoFloor", 0);
            _infoCell = r.Int("infoCell", 0);
        }
    }
}
