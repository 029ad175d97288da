namespace TowerTime.SimCore.Core
{
    /// <summary>View-driven round-robin region, closed range over floors and cells.</summary>
    public readonly struct FocusRegion
    {
        /// <summary>Whole tower everywhere — the default scan is unchanged by it.</summary>
        public static readonly FocusRegion All = new FocusRegion(
            int.MinValue / 2, int.MaxValue / 2, int.MinValue / 2, int.MaxValue / 2);

        /// <summary>
        /// Bounds are inclusive on both ends, so a region with Min greater than Max contains
        /// nothing.
        /// </summary>
        public readonly int FloorMin, FloorMax;
        public readonly int CellMin, CellMax;

        public FocusRegion(int floorMin, int floorMax, int cellMin, int cellMax)
        { FloorMin = floorMin; FloorMax = floorMax; CellMin = cellMin; CellMax = cellMax; }

        public bool Contains(int floor, int cell)
            => floor >= FloorMin && floor <= FloorMax && cell >= CellMin && cell <= CellMax;
    }
}
