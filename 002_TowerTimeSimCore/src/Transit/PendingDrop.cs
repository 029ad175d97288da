/*
 * Internal transit records: a pending drop notice for part of a cohort, with its shaft, floor,
 * count and reason, and one elevator queue entry that holds either a single person or a bulk
 * cohort.
 */
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Transit
{
    internal struct PendingDrop
    {
        public int Cohort;
        public int Shaft;
        public int Floor;
        public int Count;
        public PickupFailReason Why;
    }

    internal struct QEntry
    {
        public bool IsBulk;
        public int Id;   // PersonId or CohortId
        public int DestFloor;
        public int Count;
        public int EnqTick;
    }
}
