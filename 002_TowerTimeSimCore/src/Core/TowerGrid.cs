/*
 * Stores the tower's geometry as a sparse map of floors. Each floor has one contiguous slab span
 * and two per-cell owner arrays, one for facilities and one for transit pieces, where zero means
 * empty. Floors are created on the first write through GetOrCreateFloor, which also keeps a sorted
 * floor list and the lowest and highest built floor. Version increases on each mutation, including
 * floor creation. Saving writes each built floor with run-length encoded owner rows. Loading
 * clears everything, rebuilds the floors through the same creation path, and restores Version
 * last.
 */
using System;
using System.Collections.Generic;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// Authoritative tower geometry: per-floor slab cover and per-cell occupancy.
    /// Floors are created on demand; unknown floors read as no slab and no content.
    /// </summary>
    public sealed class TowerGrid
    {
        /// <summary>
        /// One floor's state. The owner arrays span the full land width even when the slab covers
        /// only part of it, so a cell index is used directly as an array index.
        /// </summary>
        private sealed class Floor
        {
            public int SlabStart;   // inclusive cell index; int.MaxValue until slabbed
            public int SlabEndEx;   // exclusive
            public readonly int[] FacilityOwner;
            public readonly int[] TransitOwner;

            public Floor(int landWidth)
            {
                // The inverted sentinels make HasSlabRange false and make HasSlab reject every
                // cell until AddSlab sets a real span.
                SlabStart = int.MaxValue;
                SlabEndEx = int.MinValue;
                FacilityOwner = new int[landWidth];
                TransitOwner = new int[landWidth];
            }

            /// <summary>
            /// A slab is a single contiguous span, so gaps inside it cannot be represented.
            /// </summary>
            public bool HasSlabRange => SlabStart < SlabEndEx;
        }

        /// <summary>
        /// Fixed length of every floor's cell arrays; valid cells are [0, LandWidthCells).
        /// </summary>
        public int LandWidthCells { get; }
        /// <summary>
        /// Raised by every slab, facility or transit write and by floor creation; a clear on an
        /// existing floor raises it even when no cell matched.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Sparse floor store keyed by any int floor id, including negative ids.
        /// </summary>
        private readonly Dictionary<int, Floor> _floors = new Dictionary<int, Floor>();
        /// <summary>
        /// Kept sorted by binary-search insertion in GetOrCreateFloor; entries are removed only
        /// when ReadSave clears the grid.
        /// </summary>
        private readonly List<int> _builtFloorsSorted = new List<int>(); // ascending floor ids

        /// <summary>Lowest / highest floor id with slab or content (sentinels when empty).</summary>
        public int MinFloorBuilt { get; private set; } = int.MaxValue;
        /// <summary>
        /// Both values are updated only when a floor is created and are reset in ReadSave. Since
        /// floors are never removed, they equal the first and last entries of BuiltFloors.
        /// </summary>
        public int MaxFloorBuilt { get; private set; } = int.MinValue;

        public TowerGrid(int landWidthCells)
        {
            // Zero or negative width is refused, because every floor allocates arrays of this
            // length and InBounds would accept no cell.
            if (landWidthCells <= 0)
                throw new ArgumentOutOfRangeException(nameof(landWidthCells));
            LandWidthCells = landWidthCells;
        }

        public bool InBounds(int cell) => cell >= 0 && cell < LandWidthCells;
        /// <summary>
        /// Requires width &gt; 0, so an empty range counts as out of bounds. Example: with a land
        /// width of 10, cell 8 and width 3 end at 11, which is past 10, so the range is refused.
        /// </summary>
        public bool InBounds(int cell, int width) => cell >= 0 && width > 0 && cell + width <= LandWidthCells;

        /// <summary>True once the floor has been created by a slab or content.</summary>
        public bool FloorExists(int floor)
        {
            // A floor can exist without a slab, for example when only a facility was set on it;
            // use TryGetSlabExtent to test for a slab.
            return _floors.ContainsKey(floor);
        }

        /// <summary>Slab extent [start, endEx) of one floor; false when it has no slab.</summary>
        public bool TryGetSlabExtent(int floor, out int start, out int endEx)
        {
            // A floor created only by content has no slab range, so it reports false, the same as
            // a missing floor.
            if (_floors.TryGetValue(floor, out var f) && f.HasSlabRange)
            {
                start = f.SlabStart;
                endEx = f.SlabEndEx;
                return true;
            }
            start = 0;
            endEx = 0;
            return false;
        }

        public bool HasSlab(int floor, int cell)
        {
            // Missing floors and floors without a slab both fail; for a floor with no slab, the
            // sentinel bounds reject every cell.
            return _floors.TryGetValue(floor, out var f)
                   && cell >= f.SlabStart && cell < f.SlabEndEx;
        }

        /// <summary>True when every cell of [cell, cell+width) is floored on that floor.</summary>
        public bool RangeHasSlab(int floor, int cell, int width)
        {
            // The whole strip must lie inside the single slab span. Example: for slab [2, 10),
            // cell 4 with width 6 ends at 10 and passes, while width 7 fails.
            return _floors.TryGetValue(floor, out var f)
                   && cell >= f.SlabStart && cell + width <= f.SlabEndEx;
        }

        /// <summary>Cells an extension would add; 0 when the strip is already floored.</summary>
        public int CountNewSlabCells(int floor, int cell, int width)
        {
            // With no slab yet, every cell of the strip is new.
            if (!_floors.TryGetValue(floor, out var f) || !f.HasSlabRange)
                return width;
            // New cells are the length of the union span minus the current span length. Example:
            // slab [4, 10) and a strip at 12 with width 3 give the union [4, 15) of length 11;
            // minus 6 this is 5, which also counts the gap cells 10 and 11, because the slab stays
            // one span.
            int unionStart = Math.Min(f.SlabStart, cell);
            int end = Math.Max(f.SlabEndEx, cell + width);
            return (end - unionStart) - (f.SlabEndEx - f.SlabStart);
        }

        /// <summary>New cells only; re-flooring an existing strip is a no-op.</summary>
        public int AddSlab(int floor, int cell, int width)
        {
            // An out-of-bounds strip throws rather than being clipped.
            if (!InBounds(cell, width)) throw new ArgumentOutOfRangeException(nameof(cell));
            // The floor is created before counting, so for a new floor CountNewSlabCells sees no
            // slab and returns the full width.
            var f = GetOrCreateFloor(floor);
            int added = CountNewSlabCells(floor, cell, width);
            // Zero means the strip already lies inside the span; returning early leaves Version
            // unchanged.
            if (added == 0) return 0;
            // Widening with Min and Max fills any gap between the old span and the strip, which
            // matches the count above.
            if (f.HasSlabRange)
            {
                f.SlabStart = Math.Min(f.SlabStart, cell);
                f.SlabEndEx = Math.Max(f.SlabEndEx, cell + width);
            }
            else
            {
                // The first slab on this floor takes the strip as it is and replaces the
                // sentinels.
                f.SlabStart = cell;
                f.SlabEndEx = cell + width;
            }
            Version++;
            return added;
        }

        public FacilityId FacilityAt(int floor, int cell)
        {
            // An unknown floor or an out-of-range cell reads as FacilityId.None instead of
            // throwing; a slab is not required.
            if (!_floors.TryGetValue(floor, out var f) || !InBounds(cell)) return FacilityId.None;
            return new FacilityId(f.FacilityOwner[cell]);
        }

        public bool FacilityRangeFree(int floor, int cell, int width)
        {
            // Bounds are checked first, so a floor that does not exist counts as free only for
            // in-bounds strips; the slab is not checked here.
            if (!InBounds(cell, width)) return false;
            if (!_floors.TryGetValue(floor, out var f)) return true;
            for (int c = cell; c < cell + width; c++)
                if (f.FacilityOwner[c] != 0) return false;
            return true;
        }

        /// <summary>
        /// There is no bounds check here, so an out-of-range cell fails on array access. Every cell
        /// is checked before any is written, so an overlap throws with no owners changed, although
        /// the floor may already have been created.
        /// </summary>
        public void SetFacility(int floor, int cell, int width, FacilityId id)
        {
            var f = GetOrCreateFloor(floor);
            for (int c = cell; c < cell + width; c++)
                if (f.FacilityOwner[c] != 0)
                    throw new InvalidOperationException($"facility overlap at ({floor},{c})");
            for (int c = cell; c < cell + width; c++)
                f.FacilityOwner[c] = id.Value;
            Version++;
        }

        public void ClearFacility(int floor, int cell, int width, FacilityId expected)
        {
            // A clear on an unknown floor does nothing and leaves Version unchanged.
            if (!_floors.TryGetValue(floor, out var f)) return;
            // Only cells still owned by expected are zeroed, so a mismatched range cannot erase
            // another owner's cells.
            for (int c = cell; c < cell + width; c++)
                if (f.FacilityOwner[c] == expected.Value)
                    f.FacilityOwner[c] = 0;
            Version++;
        }

        /// <summary>
        /// These mirror the facility methods on a separate transit layer, so a facility and a
        /// transit piece can own the same cell.
        /// </summary>
        public TransitPieceId TransitAt(int floor, int cell)
        {
            if (!_floors.TryGetValue(floor, out var f) || !InBounds(cell)) return TransitPieceId.None;
            return new TransitPieceId(f.TransitOwner[cell]);
        }

        public bool TransitRangeFree(int floor, int cell, int width)
        {
            if (!InBounds(cell, width)) return false;
            if (!_floors.TryGetValue(floor, out var f)) return true;
            for (int c = cell; c < cell + width; c++)
                if (f.TransitOwner[c] != 0) return false;
            return true;
        }

        /// <summary>
        /// Uses the same all-or-nothing overlap check as SetFacility, but only on the transit
        /// layer.
        /// </summary>
        public void SetTransit(int floor, int cell, int width, TransitPieceId id)
        {
            var f = GetOrCreateFloor(floor);
            for (int c = cell; c < cell + width; c++)
                if (f.TransitOwner[c] != 0)
                    throw new InvalidOperationException($"transit overlap at ({floor},{c})");
            for (int c = cell; c < cell + width; c++)
                f.TransitOwner[c] = id.Value;
            Version++;
        }

        public void ClearTransit(int floor, int cell, int width, TransitPieceId expected)
        {
            // Uses the same owner-matching clear as ClearFacility, with the same no-op on an
            // unknown floor.
            if (!_floors.TryGetValue(floor, out var f)) return;
            for (int c = cell; c < cell + width; c++)
                if (f.TransitOwner[c] == expected.Value)
                    f.TransitOwner[c] = 0;
            Version++;
        }

        /// <summary>
        /// The only path that creates floors. It allocates both owner arrays at land width and
        /// keeps the sorted list and the min and max in step.
        /// </summary>
        private Floor GetOrCreateFloor(int floor)
        {
            if (_floors.TryGetValue(floor, out var f))
                return f;
            f = new Floor(LandWidthCells);
            _floors.Add(floor, f);
            // For a missing value, BinarySearch returns the bitwise complement of the insertion
            // point, and ~pos turns it back. Example: for the list [-1, 0, 3], inserting 2 gives
            // pos = ~2 = -3, and ~pos = 2 places it before 3.
            int pos = _builtFloorsSorted.BinarySearch(floor);
            _builtFloorsSorted.Insert(~pos, floor);
            if (floor < MinFloorBuilt) MinFloorBuilt = floor;
            if (floor > MaxFloorBuilt) MaxFloorBuilt = floor;
            Version++;
            return f;
        }

        /// <summary>Ascending floor ids that have any slab or content.</summary>
        public IReadOnlyList<int> BuiltFloors => _builtFloorsSorted;

        /// <summary>True when at least one floor has been created.</summary>
        public bool AnyFloorBuilt => _builtFloorsSorted.Count > 0;

        // ---------------- Save (RLE rows) ----------------

        public void WriteSave(SaveWriter w)
        {
            // per-floor sparse rows only (no dense floor range).
            w.Int("landWidth", LandWidthCells);
            // Version is saved so that a load restores this counter rather than keeping the bumps
            // made while rebuilding.
            w.Int("version", Version);

            // Floors are written in ascending order from the sorted list, one object per created
            // floor.
            var floors = w.Array("floors");
            foreach (int floorId in _builtFloorsSorted)
            {
                var f = _floors[floorId];
                var fw = floors.AddObject();
                fw.Int("floor", floorId);
                // Sentinel bounds are saved unchanged for floors without a slab, so a load
                // reproduces the no-slab state.
                fw.Int("slabStart", f.SlabStart);
                fw.Int("slabEndEx", f.SlabEndEx);
                // Each row is stored as flat value and count pairs; see RunLengthEncode.
                fw.IntArray("fac", RunLengthEncode(f.FacilityOwner));
                fw.IntArray("tr", RunLengthEncode(f.TransitOwner));
            }
        }

        /// <summary>
        /// Rows are decoded into arrays of this grid's own width, and are truncated or zero-filled
        /// to fit.
        /// </summary>
        public void ReadSave(SaveReader r)
        {
            // A full reset comes first, so loading replaces the grid instead of merging into it,
            // and the min and max restart from their sentinels.
            _floors.Clear();
            _builtFloorsSorted.Clear();
            MinFloorBuilt = int.MaxValue;
            MaxFloorBuilt = int.MinValue;

            // A missing floors array leaves the grid empty.
            var floors = r.Array("floors");
            if (floors != null)
            {
                for (int i = 0; i < floors.Count; i++)
                {
                    var fr = new SaveReader(floors[i].AsObject());
                    int floorId = fr.Int("floor", 0);
                    // Going through GetOrCreateFloor rebuilds the sorted list and the min and max.
                    // A repeated floor id reuses the same floor, and its later entry overwrites
                    // the earlier one.
                    var f = GetOrCreateFloor(floorId);
                    // Missing keys default to 0 and 0, an empty span that reads as no slab.
                    f.SlabStart = fr.Int("slabStart", 0);
                    f.SlabEndEx = fr.Int("slabEndEx", 0);
                    // Decoding writes every cell of the row and zero-fills the cells past the last
                    // run.
                    RunLengthDecode(fr.IntArray("fac"), f.FacilityOwner);
                    RunLengthDecode(fr.IntArray("tr"), f.TransitOwner);
                }
            }

            // Set last, because each GetOrCreateFloor call above raised Version; a missing key
            // gives 0.
            Version = r.Int("version", 0);
        }

        /// <summary>
        /// Encodes a row as flat (value, runLength) pairs. Example: [0,0,5,5,5,0] becomes
        /// [0,2,5,3,0,1], and an empty row yields an empty array.
        /// </summary>
        private static int[] RunLengthEncode(int[] cells)
        {
            var list = new List<int>();
            int i = 0;
            while (i < cells.Length)
            {
                int v = cells[i];
                int j = i + 1;
                while (j < cells.Length && cells[j] == v) j++;
                list.Add(v);
                list.Add(j - i);
                i = j;
            }
            return list.ToArray();
        }

        /// <summary>
        /// Expands (value, count) pairs into a fixed-size row. Counts past the row end are dropped,
        /// a trailing unpaired value is ignored, and any cells left over are set to 0. Example: the
        /// runs [7,2] decoded into a 4-cell row give [7,7,0,0].
        /// </summary>
        private static void RunLengthDecode(int[] runs, int[] into)
        {
            int w = 0;
            for (int r = 0; r + 1 < runs.Length; r += 2)
            {
                int v = runs[r];
                int n = runs[r + 1];
                for (int k = 0; k < n && w < into.Length; k++)
                    into[w++] = v;
            }
            while (w < into.Length) into[w++] = 0;
        }
    }
}
