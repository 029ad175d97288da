/*
 * Value types for drawing facilities: a letter rating, a combinable set of visual states, one
 * record per placed facility run, and per-floor records that hold slab bounds and a
 * start-and-count range of facility runs.
 */
using System;

namespace TowerTime.SimCore.Core
{
    public enum Rating : byte
    {
        None = 0,
        A = 1,
        B = 2,
        C = 3
    }

    /// <summary>
    /// The flags combine; for example Open | Dirty is 1 | 4 = 5.
    /// </summary>
    [Flags]
    public enum FacilityViewFlags
    {
        None = 0,
        Open = 1 << 0,
        Occupied = 1 << 1,
        Dirty = 1 << 2,
        Infested = 1 << 3,
        OnFire = 1 << 4,
        Dark = 1 << 5,
        Damaged = 1 << 6,
        EventHighlight = 1 << 7,
        UnderConstruction = 1 << 8,
        Leased = 1 << 9,
        Working = 1 << 10
    }

    public struct FacilityRun
    {
        public int FacilityId;
        public int Floor;
        public int Cell;
        public int Width;
        public int KindIndex;
        public FacilityViewFlags Flags;
        public Rating Rating;
        public byte Level;
        public byte BuildPhase;
        public byte VariantIndex;
    }

    public struct FloorSnap
    {
        public int Floor;
        public int SlabStart;
        /// <summary>
        /// The end bound is exclusive, like the slab end in TowerGrid.
        /// </summary>
        public int SlabEndEx;
        public int FacilityStart;
        public int FacilityCount;
    }
}
