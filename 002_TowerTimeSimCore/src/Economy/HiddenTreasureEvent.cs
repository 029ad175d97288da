using System.Collections.Generic;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Economy
{
    // Hidden Treasure — an instant, RNG-gated basement windfall, a
    // deliberate prize for building toward depth.
    //
    // Eligibility: the basement has at least one slab. The roll draws from the
    // stream handed to TryArm.
    //
    // byte-equivalent-save: no persistent fields beyond the base.
    public sealed class HiddenTreasureEvent : IRandomEvent
    {
        public const string EventId = "hidden-treasure";

        private const int DefaultChancePercent = 1;
        private const long DefaultAmount = 500000L; // $5,000.

        public string Id { get { return EventId; } }
        public bool IsActive { get { return false; } } // instant — never "active"

        public ActiveEventInfo Info { get { return new ActiveEventInfo(); } }

        /// <summary>
        /// Fires at most once per call: returns true only when the cash was credited and both
        /// events posted, false on every gate that fails.
        /// </summary>
        public bool TryArm(SimWorld world, Pcg32 rng)
        {
            if (!AnyBasementSlab(world.Grid)) { return false; } // only basement excavations qualify
            JsonObject sec = world.Balance.Section("events");
            int chance = sec != null ? sec.GetInt("treasureChancePercentPerBasementBuild", DefaultChancePercent) : DefaultChancePercent;
            long amount = sec != null ? sec.GetLong("treasureAmount", DefaultAmount) : DefaultAmount;
            if (chance <= 0) { return false; }
            // Chance(chance, 100) reads chance as a percent, so 1 gives a 1-in-100 roll; values of
            // 100 or more are not clamped here.
            if (!rng.Chance(chance, 100)) { return false; } // no message

            world.Economy.Credit(amount, TxKind.EventIncome, FacilityId.None);
            // The event payload is an int, so amounts above int.MaxValue are clamped for the
            // message while the full long amount is still credited.
            int amt = amount > int.MaxValue ? int.MaxValue : (int)amount;
            world.Events.Post(world.Tick, SimEventKind.EventStarted, 0, amt, 0, "Crews unearth a hidden cache in the basement.");
            // Started and ended are posted in the same tick, so listeners see an instant with no
            // active window.
            world.Events.Post(world.Tick, SimEventKind.EventEnded, 0, amt, 0, null);
            return true;
        }

        private static bool AnyBasementSlab(TowerGrid grid)
        {
            IReadOnlyList<int> floors = grid.BuiltFloors;
            for (int i = 0; i < floors.Count; i++)
            {
                int f = floors[i];
                // Relies on BuiltFloors being in ascending order with basement floors negative;
                // the first floor at 0 or above ends the scan.
                if (f >= 0) { return false; } // ascending — no basement floors remain
                // A built floor counts only when it has a slab extent; the extents themselves are
                // unused.
                if (grid.TryGetSlabExtent(f, out _, out _)) { return true; }
            }
            return false;
        }

        public void Tick(SimWorld world, in TickContext ctx) { } // never ticks active

        public void OnDecision(SimWorld world, int decision) { }

        public void WriteSave(SaveWriter w) { w.Int("v", 1); }

        public void ReadSave(SaveReader r) { }
    }
}
