using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Economy
{
    // Santa's Flyby — a once-a-year holiday easter egg: as the
    // year ends, Santa buzzes the tower by on his sleigh and drops a small gift
    // into the books. Deterministic (no rng draw). Gated by a persisted "last year"
    // so it fires at most once per tower-year. Reads the day through SimTime.DayIndex.
    //
    // byte-equivalent-save: _lastYearFired persists; older data defaults to -1.
    public sealed class SantaFlybyEvent : IRandomEvent
    {
        public const string EventId = "santa-flyby";
        private const long DefaultGift = 25000L; // $250.
        /// <summary>
        /// Twelve days per tower-year, so DayIndex 11, 23, 35 and so on are the firing days.
        /// </summary>
        private static int DaysPerYear { get { return 12; } }

        // The tower-year (DayIndex / DaysPerYear) most recently honoured — persisted.
        private int _lastYearFired = -1;

        public string Id { get { return EventId; } }
        public bool IsActive { get { return false; } } // instant — never "active"

        public ActiveEventInfo Info { get { return new ActiveEventInfo(); } }

        public bool TryArm(SimWorld world, Pcg32 rng)
        {
            // Fire on the last day of the tower-year (quarter 3, day-in-quarter 2 ==
            // day-in-year 11 == DaysPerYear - 1)…
            SimTime t = world.Time;
            // Only the year's last day qualifies, for example DayIndex 23 gives 23 % 12 == 11 and
            // year 1.
            if (t.DayIndex % DaysPerYear != DaysPerYear - 1) { return false; }
            int year = t.DayIndex / DaysPerYear;
            // …but at most once per tower-year.
            if (_lastYearFired == year) { return false; }
            // Recorded before the balance lookup so the year is spent even when the configured
            // gift is zero or negative.
            _lastYearFired = year;

            JsonObject sec = world.Balance.Section("events");
            long gift = sec != null ? sec.GetLong("santaGift", DefaultGift) : DefaultGift;
            // A non-positive gift credits nothing, yet the events still post and TryArm still
            // returns true.
            if (gift > 0L) { world.Economy.Credit(gift, TxKind.EventIncome, FacilityId.None); }

            int giftInt = gift > int.MaxValue ? int.MaxValue : (int)gift;
            // Mirror HiddenTreasureEvent: an instant — post start then end immediately.
            world.Events.Post(world.Tick, SimEventKind.EventStarted, 0, giftInt, 0,
                "Santa's sleigh glides past the tower in a shower of jingles — a holiday gift lands in the books. Happy holidays!");
            world.Events.Post(world.Tick, SimEventKind.EventEnded, 0, giftInt, 0, null);
            return true;
        }

        public void Tick(SimWorld world, in TickContext ctx) { } // never ticks active

        public void OnDecision(SimWorld world, int decision) { }

        public void WriteSave(SaveWriter w) { w.Int("lastYear", _lastYearFired); }

        /// <summary>
        /// A save without lastYear reads -1, which matches no year, so the next year-end can fire.
        /// </summary>
        public void ReadSave(SaveReader r) { _lastYearFired = r.Int("lastYear", -1); }
    }
}
