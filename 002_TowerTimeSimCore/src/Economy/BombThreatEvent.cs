/*
 * Runs a bomb-threat random event as a small state machine whose state can be saved. TryArm checks
 * its preconditions and rolls the daily chance. It then records the demand and the epicenter's
 * inclusive floor and cell bounds, marks the event active and announces it. Each later Tick either
 * detonates once the stored deadline tick is reached or rolls the security find chance, and
 * OnDecision can end the event early by paying. Every exit path clears _active before it posts
 * EventEnded, and WriteSave/ReadSave persist the fields those paths read.
 */
using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;
using TowerTime.SimCore.Facilities;

namespace TowerTime.SimCore.Economy
{
    /// <summary>
    /// A threat with an announced detonate time (balance <c>events.bombDetonateTickOfDay</c>).
    /// The extortion demand is <c>bombDemandPercentOfFunds</c> percent of the funds balance at
    /// arm time, raised with an <c>EventStarted</c> + <c>Message</c> announcement pair. Each
    /// security facility adds to a per-tick find chance of 2 / 10000 on the
    /// <c>economy-events</c> stream; a found device is disarmed silently. Otherwise it
    /// detonates: every live instance within 3 floors and 16 cells of the epicenter is
    /// destroyed via <see cref="FacilitySystem.ForceDestroyInternal"/>, in slot order. The pay
    /// decision debits the demand (a shortfall leaves it live) and suppresses the blast; any
    /// other decision lets it detonate.
    /// </summary>
    public sealed class BombThreatEvent : IRandomEvent
    {
        public const string EventId = "bomb-threat";

        private const int DefaultDailyChancePercent = 1;
        private const int DefaultDemandPercent = 10;
        private const int DefaultDetonateTickOfDay = 600; // 13:00
        private const int FindChanceNumeratorPerSecurity = 2;
        private const int FindChanceDenominator = 10000;
        private const int BlastFloorWindow = 3;
        private const int BlastCellWindow = 16;
        /// <summary>
        /// Decision value that OnDecision treats as payment; any other value is ignored and the
        /// deadline stands.
        /// </summary>
        private const int PayDecision = 1;

        private bool _active;
        private int _startTick;
        private int _detonateTick;
        private long _demand;
        /// <summary>
        /// The epicenter is copied as inclusive floor and cell ranges at arm time, so the blast is
        /// measured from this footprint even if the instance it was planted in is gone by
        /// detonation.
        /// </summary>
        private int _epiFloor0;
        private int _epiFloor1;
        private int _epiCell0;
        private int _epiCell1;
        /// <summary>
        /// Reused by Detonate to hold victim ids; it is cleared at the start of each detonation.
        /// </summary>
        private readonly List<int> _victimScratch = new List<int>();

        public string Id => EventId;
        public bool IsActive => _active;

        public ActiveEventInfo Info
        {
            get
            {
                if (!_active)
                {
                    return default;
                }

                return new ActiveEventInfo(EventId, _startTick, ClampToInt(_demand),
                    FacilityId.None, 0, 0);
            }
        }

        public bool TryArm(SimWorld world, Pcg32 rng)
        {
            // Every gate is checked before any random draw, so a failed gate consumes nothing from
            // rng; the draws that follow come in a fixed order, the chance roll and then the
            // epicenter index.
            if (world.Facilities is not FacilitySystem facilitySystem)
            {
                return false;
            }

            if (world.Time.DayKind != DayKind.Weekday)
            {
                return false;
            }

            if (!world.Catalog.TryFind("security", out FacilityKindId securityKind)
                || world.Facilities.CountOf(securityKind) < 1)
            {
                return false;
            }

            int count = facilitySystem.InstanceCountInternal;
            // With no live instances there would be no slot to pick the epicenter from.
            if (count == 0)
            {
                return false;
            }

            JsonObject? eventsSection = world.Balance.Section("events");
            int chancePercent = eventsSection?.GetInt("bombDailyChancePercent",
                DefaultDailyChancePercent) ?? DefaultDailyChancePercent;
            if (chancePercent <= 0 || !rng.Chance(chancePercent, 100))
            {
                return false;
            }

            int demandPercent = eventsSection?.GetInt("bombDemandPercentOfFunds",
                DefaultDemandPercent) ?? DefaultDemandPercent;
            int detonateTickOfDay = eventsSection?.GetInt("bombDetonateTickOfDay",
                DefaultDetonateTickOfDay) ?? DefaultDetonateTickOfDay;
            long funds = world.Economy.Funds;
            // The demand is an integer percent of funds, truncated: funds of 25,000 at 10 percent
            // give 2,500, and zero or negative funds give a demand of 0.
            _demand = funds > 0 ? (funds * demandPercent) / 100L : 0L;

            // The epicenter: one live instance the device is planted in, chosen by slot index.
            FacilityInstance epicenter = facilitySystem.InstanceAtInternal(rng.NextInt(count));
            _epiFloor0 = epicenter.Floor;
            _epiFloor1 = epicenter.TopFloor;
            _epiCell0 = epicenter.Cell;
            // CellEndEx is exclusive, so subtracting 1 makes the cell range inclusive, matching
            // the floor range that RangeGap compares.
            _epiCell1 = epicenter.CellEndEx - 1;

            _active = true;
            _startTick = world.Tick;
            // Start of today plus the configured offset. Example: Tick 5000 at TickOfDay 700 with
            // offset 600 gives 4900, which is already past, so the deadline moves to 5001.
            _detonateTick = world.Tick - world.Time.TickOfDay + detonateTickOfDay;
            if (_detonateTick <= world.Tick)
            {
                _detonateTick = world.Tick + 1;
            }

            world.Events.Post(world.Tick, SimEventKind.EventStarted, ClampToInt(_demand), 1, 0, null);
            world.Events.Post(world.Tick, SimEventKind.Message, ClampToInt(_demand), 0, 0,
                "A bomb threat! An extortionist demands payment by 13:00 — or security must find the device.");
            return true;
        }

        public void Tick(SimWorld world, in TickContext ctx)
        {
            if (!_active)
            {
                return;
            }

            // The deadline is checked before the find roll, so no find chance is drawn on the
            // deadline tick.
            if (ctx.Tick >= _detonateTick)
            {
                Detonate(world);
                return;
            }

            world.Catalog.TryFind("security", out FacilityKindId securityKind);
            // The find chance grows linearly with the security count: 3 facilities give 6 in
            // 10,000 per tick, and with none the roll is skipped and the stream is not advanced.
            int providerCount = world.Facilities.CountOf(securityKind);
            if (providerCount <= 0)
            {
                return;
            }

            Pcg32 rng = world.Rng("economy-events");
            if (rng.Chance(providerCount * FindChanceNumeratorPerSecurity, FindChanceDenominator))
            {
                _active = false;
                world.Events.Post(ctx.Tick, SimEventKind.EventEnded, 0, 1, 0,
                    "Security found and disarmed the device.");
            }
        }

        private void Detonate(SimWorld world)
        {
            _active = false;
            _victimScratch.Clear();
            if (world.Facilities is FacilitySystem facilitySystem)
            {
                int count = facilitySystem.InstanceCountInternal;
                // Victims are collected in a full first pass and destroyed in a second, so every
                // slot is read before any destruction happens.
                for (int s = 0; s < count; s++)
                {
                    FacilityInstance inst = facilitySystem.InstanceAtInternal(s);
                    // An instance is hit when both gaps are within their windows. Example:
                    // epicenter floors 10..10 and cells 40..55; an instance on floor 13 spanning
                    // cells 70..75 has floor gap 3 and cell gap 15, so it is destroyed.
                    int floorGap = RangeGap(_epiFloor0, _epiFloor1, inst.Floor, inst.TopFloor);
                    int cellGap = RangeGap(_epiCell0, _epiCell1, inst.Cell, inst.CellEndEx - 1);
                    if (floorGap <= BlastFloorWindow && cellGap <= BlastCellWindow)
                    {
                        _victimScratch.Add(inst.Id);
                    }
                }

                for (int i = 0; i < _victimScratch.Count; i++)
                {
                    facilitySystem.ForceDestroyInternal(new FacilityId(_victimScratch[i]));
                }
            }

            // The message carries the victim count, which is 0 when the facility system cast
            // fails.
            world.Events.Post(world.Tick, SimEventKind.Message, _victimScratch.Count, 0, 0,
                "The device detonates — floors are reduced to rubble. Rebuild what was lost.");
            world.Events.Post(world.Tick, SimEventKind.EventEnded, 0, 0, 0, null);
        }

        /// <summary>
        /// Distance between two inclusive ranges: 0 when they share any value, otherwise the gap
        /// between the nearer ends. Example: [10,12] and [14,20] give 14 - 12 = 2.
        /// </summary>
        private static int RangeGap(int a0, int a1, int b0, int b1)
        {
            if (b0 > a1)
            {
                return b0 - a1;
            }

            if (a0 > b1)
            {
                return a0 - b1;
            }

            return 0;
        }

        public void OnDecision(SimWorld world, int decision)
        {
            if (!_active || decision != PayDecision)
            {
                return; // any other choice lets it detonate
            }

            // A demand of 0 skips the debit and still ends the event as paid.
            if (_demand > 0 && !world.Economy.TryDebit(_demand, TxKind.EventCost, FacilityId.None))
            {
                return; // Shortfall: the demand stays live until paid or detonated
            }

            _active = false;
            world.Events.Post(world.Tick, SimEventKind.EventEnded, ClampToInt(_demand), 2, 0,
                "The demand is paid. The caller goes quiet.");
        }

        private static int ClampToInt(long v)
        {
            // Only the upper bound is clamped, so the long demand fits the int event fields.
            return v > int.MaxValue ? int.MaxValue : (int)v;
        }

        public void WriteSave(SaveWriter w)
        {
            w.Bool("active", _active);
            w.Int("start", _startTick);
            w.Int("detonate", _detonateTick);
            w.Long("demand", _demand);
            w.Int("f0", _epiFloor0);
            w.Int("f1", _epiFloor1);
            w.Int("c0", _epiCell0);
            w.Int("c1", _epiCell1);
        }

        public void ReadSave(SaveReader r)
        {
            // Missing keys fall back to an inactive event with zeroed bounds, so a save without
            // these keys loads with no active threat.
            _active = r.Bool("active", false);
            _startTick = r.Int("start", 0);
            _detonateTick = r.Int("detonate", 0);
            _demand = r.Long("demand", 0L);
            _epiFloor0 = r.Int("f0", 0);
            _epiFloor1 = r.Int("f1", 0);
            _epiCell0 = r.Int("c0", 0);
            _epiCell1 = r.Int("c1", 0);
        }
    }
}
