/*
 * Plain data holders for the elevator system. Car tracks one cab's position, door and mode, plus
 * riders held two ways: single riders, and batches that each carry a count. FloorQueue is a list
 * read from a moving Head index rather than by removing items. Shaft owns its cars and queues, and
 * holds per-floor arrays indexed by floor minus FloorMin.
 */
using System.Collections.Generic;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Transit
{
    internal sealed class Car
    {
        public Fix32 Pos;
        public VDir Dir;
        public DoorState Door;
        public int DoorTicks;
        public int DwellRemaining;
        public int WaitingFloor;
        public CarMode Mode;
        public int GoalFloor;
        public VDir GoalDir;
        public int Load;
        public readonly List<int> RiderIds = new List<int>();
        public readonly List<int> RiderDests = new List<int>();
        public readonly List<int> RiderBoardTicks = new List<int>();
        public readonly List<int> BatchCohorts = new List<int>();
        public readonly List<int> BatchDests = new List<int>();
        public readonly List<int> BatchCounts = new List<int>();
        public readonly List<int> BatchBoardTicks = new List<int>();
        /// <summary>
        /// The whole floor is taken from the fixed-point Pos through RoundToInt.
        /// </summary>
        public int FloorNow => Pos.RoundToInt();

        /// <summary>
        /// Load is a stored field, so this must run after the rider or batch lists change. It
        /// counts each rider once and adds every batch's count; two riders plus batches of 3 and 4
        /// give 9.
        /// </summary>
        public void RecomputeLoad()
        {
            int total = RiderIds.Count;
            for (int b = 0; b < BatchCounts.Count; b++) total += BatchCounts[b];
            Load = total;
        }
    }

    internal sealed class FloorQueue
    {
        public int Floor;
        public VDir Dir;
        public readonly List<QEntry> Entries = new List<QEntry>();
        public int Head;
        /// <summary>
        /// For example, 10 entries with Head at 4 leave 6 pending.
        /// </summary>
        public int Pending => Entries.Count - Head;
        public int Total;
        public int CacheTick = -1;
        public int CacheTotal;
        public int CacheWait;

        public void Compact()
        {
            // The consumed prefix is dropped only when more than 16 entries are used and they make
            // up at least half the list. This keeps the cost of RemoveRange rare; 20 used of 40
            // compacts, but 20 of 41 does not. Pending is unchanged by compaction.
            if (Head > 16 && Head * 2 >= Entries.Count)
            {
                Entries.RemoveRange(0, Head);
                Head = 0;
            }
        }
    }

    internal sealed class Shaft
    {
        public int Id;
        public ElevatorKind Kind;
        public int Cell;
        public int FloorMin;
        public int FloorMax;
        public int ColumnPieceId;
        public int ResponseThreshold;
        public int DepartureDelay;
        public readonly byte[] Modes = new byte[12];
        /// <summary>
        /// These arrays start empty, so they must be sized to SpanFloors before IsServed or
        /// RecomputeServedBounds index them.
        /// </summary>
        public byte[] FloorState = System.Array.Empty<byte>();
        public bool[] Disabled = System.Array.Empty<bool>();
        public readonly List<Car> Cars = new List<Car>();
        public readonly List<FloorQueue> Queues = new List<FloorQueue>();
        public int PendingTotal;
        public readonly List<int> ExpressStops = new List<int>();
        public readonly List<int> EmaKeys = new List<int>();
        public readonly List<int> EmaValues = new List<int>();
        public int BottomServed = int.MaxValue;
        public int TopServed = int.MinValue;
        public int Capacity;
        public Fix32 Speed;
        public int WidthCells;
        /// <summary>
        /// The span is inclusive; floors 3 to 7 give 5.
        /// </summary>
        public int SpanFloors => FloorMax - FloorMin + 1;

        public bool InSpan(int floor) => floor >= FloorMin && floor <= FloorMax;
        /// <summary>
        /// InSpan is checked first, so a floor outside the span returns false instead of indexing
        /// past the arrays.
        /// </summary>
        public bool IsServed(int floor) =>
            InSpan(floor) && FloorState[floor - FloorMin] == FloorClaim.Claimed && !Disabled[floor - FloorMin];

        public void RecomputeServedBounds()
        {
            // If no floor is claimed and enabled, BottomServed stays above TopServed.
            BottomServed = int.MaxValue;
            TopServed = int.MinValue;
            for (int f = FloorMin; f <= FloorMax; f++)
            {
                if (FloorState[f - FloorMin] == FloorClaim.Claimed && !Disabled[f - FloorMin])
                {
                    if (f < BottomServed) BottomServed = f;
                    if (f > TopServed) TopServed = f;
                }
            }
        }
    }
}
