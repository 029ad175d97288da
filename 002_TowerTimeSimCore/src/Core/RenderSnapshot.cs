using System;
using System.Collections.Generic;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// Culling request from the view; every range is closed, so a single floor is FloorMin ==
    /// FloorMax.
    /// </summary>
    public readonly struct SnapshotRequest
    {
        public readonly int FloorMin, FloorMax;        // inclusive visible floor range
        public readonly int CellMin, CellMax;          // cells intersected with the cull poly
        /// <summary>
        /// Budget for detailed people; whole-tower aggregates are requested separately through
        /// IncludeAggregates.
        /// </summary>
        public readonly int MaxPeople;                  // detailed-person budget
        public readonly bool IncludePeople;
        public readonly bool IncludeAggregates;

        public SnapshotRequest(int floorMin, int floorMax, int cellMin, int cellMax,
                               int maxPeople, bool includePeople, bool includeAggregates)
        {
            FloorMin = floorMin; FloorMax = floorMax; CellMin = cellMin; CellMax = cellMax;
            MaxPeople = maxPeople; IncludePeople = includePeople; IncludeAggregates = includeAggregates;
        }

        /// <summary>Whole tower everywhere — for headless/tests.</summary>
        public static SnapshotRequest Full(int maxPeople = 2048) => new SnapshotRequest(
            int.MinValue / 2, int.MaxValue / 2, int.MinValue / 2, int.MaxValue / 2,
            maxPeople, true, true);

        /// <summary>
        /// Checks floors only, for floor-level data that has no cell coordinate.
        /// </summary>
        public bool ContainsFloor(int floor) => floor >= FloorMin && floor <= FloorMax;
        public bool Contains(int floor, int cell) => floor >= FloorMin && floor <= FloorMax
                                                     && cell >= CellMin && cell <= CellMax;
    }

    /// <summary>
    /// A display-ready image of what to draw — primitives only, so the Unity
    /// adapter never reads sim structs, facility definitions, or person lists (C1-1), and
    /// never follows a stale id after the sim advances.
    /// </summary>
    public sealed class RenderSnapshot
    {
        // ---------- World clock & city state (always complete, never culled) ----------
        public int Tick;
        /// <summary>
        /// Header fields describe the whole tower and ignore the request's floor and cell ranges.
        /// </summary>
        public SimTime Time;
        public long Funds;
        public int StarLevel;
        public bool TowerRank;
        public int Population;
        public int AvgStress;
        public int DetailedCount;
        public int GridVersion;
        public int TransitVersion;
        public WeatherKind Weather;

        // ---------- Culled structure ----------
        public readonly List<FloorSnap> Floors = new List<FloorSnap>();
        public readonly List<FacilityRun> Facilities = new List<FacilityRun>();
        public readonly List<ShaftSnap> Shafts = new List<ShaftSnap>();
        public readonly List<CarSnap> Cars = new List<CarSnap>();
        public readonly List<QueueSnap> Queues = new List<QueueSnap>();
        public readonly List<UnservedStop> UnservedStops = new List<UnservedStop>();
        public readonly List<PersonSnap> People = new List<PersonSnap>();
        public readonly List<FloorAgg> FloorAggregates = new List<FloorAgg>();
        public readonly List<AlertSnap> Alerts = new List<AlertSnap>();

        /// <summary>
        /// Resets every field and list so one snapshot instance can be refilled each frame; the
        /// lists keep their capacity, so refilling does not reallocate.
        /// </summary>
        public void Clear()
        {
            // Time is the one header field not reset here and keeps its previous value until the
            // next fill.
            Tick = 0; Funds = 0; StarLevel = 0; TowerRank = false;
            Population = 0; AvgStress = 0; DetailedCount = 0; GridVersion = 0; TransitVersion = 0;
            Weather = WeatherKind.Clear;
            Floors.Clear(); Facilities.Clear(); Shafts.Clear(); Cars.Clear(); Queues.Clear();
            UnservedStops.Clear(); People.Clear(); FloorAggregates.Clear(); Alerts.Clear();
        }
    }

    // ---------- Immutable value records (primitives and indices only) ----------

    public readonly struct FloorSnap
    {
        public readonly int Floor;
        public readonly int CellCount;

        public FloorSnap(int floor, int cellCount) { Floor = floor; CellCount = cellCount; }
    }

    public readonly struct FacilityRun
    {
        public readonly int Floor;
        /// <summary>
        /// First cell of a contiguous run of one facility on this floor; the run covers RunStart to
        /// RunStart + Width - 1.
        /// </summary>
        public readonly int RunStart;
        public readonly int Width;
        /// <summary>
        /// Index into the facility catalog's definition list, not a string id.
        /// </summary>
        public readonly int KindIndex;
        public readonly int FacilityId;
        /// <summary>
        /// Lets the view choose a stable art variant so a facility does not flicker between looks.
        /// </summary>
        public readonly int VariantSeed;

        public FacilityRun(int floor, int runStart, int width, int kindIndex, int facilityId, int variantSeed)
        { Floor = floor; RunStart = runStart; Width = width; KindIndex = kindIndex; FacilityId = facilityId; VariantSeed = variantSeed; }
    }

    public readonly struct ShaftSnap
    {
        public readonly int Id;
        public readonly int CellIndex;
        /// <summary>
        /// Bit mask of served floors, one bit per floor in an int, so it holds at most 32 flags.
        /// </summary>
        public readonly int ServedMask;
        public readonly int ElevatorCount;

        public ShaftSnap(int id, int cellIndex, int servedMask, int elevatorCount)
        { Id = id; CellIndex = cellIndex; ServedMask = servedMask; ElevatorCount = elevatorCount; }
    }

    /// <summary>Position is a smooth float (interpolated by the sim); logical floor is floor/2.</summary>
    public readonly struct CarSnap
    {
        public readonly int Id;
        public readonly int ShaftId;
        /// <summary>
        /// Measured in half-floors, so 6.0 is logical floor 3 and 7.0 lies halfway between floors 3
        /// and 4.
        /// </summary>
        public readonly float Position;
        public readonly int Direction;
        public readonly int LoadCount;          // on-board people
        public readonly int IdleTicksVisible;   // deadhead indicator

        public CarSnap(int id, int shaftId, float position, int direction, int loadCount, int idleTicksVisible)
        { Id = id; ShaftId = shaftId; Position = position; Direction = direction; LoadCount = loadCount; IdleTicksVisible = idleTicksVisible; }
    }

    public readonly struct QueueSnap
    {
        public readonly int Floor;
        public readonly int Direction;
        public readonly int Waiting;

        public QueueSnap(int floor, int direction, int waiting)
        { Floor = floor; Direction = direction; Waiting = waiting; }
    }

    public readonly struct UnservedStop
    {
        public readonly int Floor;
        public readonly int Direction;

        public UnservedStop(int floor, int direction) { Floor = floor; Direction = direction; }
    }

    /// <summary>Immutable detailed-person projection — NeedSnap etc. only, never PendingWaypoint (C0-3).</summary>
    public readonly struct PersonSnap
    {
        public readonly int PersonId;
        public readonly int CohortId;
        public readonly int Class;
        public readonly int Action;
        public readonly int FromFloor;
        public readonly int FromCell;
        public readonly int ToFloor;
        public readonly int ToCell;
        public readonly int Progress;
        /// <summary>
        /// Only the need summaries are copied into the snapshot; the person's pending waypoint
        /// never reaches the view.
        /// </summary>
        public readonly int LastNeedSnapLo;
        public readonly int LastNeedSnapHi;
        public readonly int LastNeedSnapSt;
        public readonly int Stress;

        public PersonSnap(int personId, int cohortId, int cls, int action,
                          int fromFloor, int fromCell, int toFloor, int toCell, int progress,
                          int lastNeedSnapLo, int lastNeedSnapHi, int lastNeedSnapSt, int stress)
        {
            PersonId = personId; CohortId = cohortId; Class = cls; Action = action;
            FromFloor = fromFloor; FromCell = fromCell; ToFloor = toFloor; ToCell = toCell;
            Progress = progress;
            LastNeedSnapLo = lastNeedSnapLo; LastNeedSnapHi = lastNeedSnapHi; LastNeedSnapSt = lastNeedSnapSt;
            Stress = stress;
        }
    }

    public readonly struct FloorAgg
    {
        public readonly int Floor;
        public readonly int Count;
        public readonly int AvgStress;
        /// <summary>
        /// Summed rather than averaged; divide by Count when Count &gt; 0 to get a per-person
        /// value.
        /// </summary>
        public readonly long SatisfactionSum;

        public FloorAgg(int floor, int count, int avgStress, long satisfactionSum)
        { Floor = floor; Count = count; AvgStress = avgStress; SatisfactionSum = satisfactionSum; }
    }

    /// <summary>An open problem an adapter can label.</summary>
    public enum AlertKind : byte
    {
        RepeatedUnservedStop = 0,
        WorstCohort = 1,
    }

    public readonly struct AlertSnap
    {
        public readonly int Floor;
        public readonly int Direction;        // for stops
        public readonly int Count;            // stop wait count / cohort size
        public readonly int AvgStress;
        public readonly int WaitingOnFloor;   // cohorts only
        public readonly AlertKind Kind;

        public AlertSnap(int floor, int direction, int count, int avgStress, int waitingOnFloor, AlertKind kind)
        { Floor = floor; Direction = direction; Count = count; AvgStress = avgStress; WaitingOnFloor = waitingOnFloor; Kind = kind; }
    }

    /// <summary>What a trade offer looks like for display, without exposing the offer storage.</summary>
    public readonly struct TradeOfferInfo
    {
        public readonly string TemplateId;        // goods/services template id, e.g. "steel"
        public readonly bool IsExport;
        public readonly long PricePerQuarter;
        public readonly int TermQuarters;
        public readonly int QtyHint;               // display-only demand/supply hint

        public TradeOfferInfo(string templateId, bool isExport, long pricePerQuarter, int termQuarters, int qtyHint)
        { TemplateId = templateId; IsExport = isExport; PricePerQuarter = pricePerQuarter; TermQuarters = termQuarters; QtyHint = qtyHint; }
    }

    /// <summary>Per-quarter contract settlement (import bill or export revenue) for display/UI.</summary>
    public readonly struct TradeContractInfo
    {
        public readonly string TemplateId;
        public readonly bool IsExport;
        public readonly long PricePerQuarter;
        public readonly int QuartersLeft;
        /// <summary>
        /// A single signed field covers both directions: an import bill is stored negative and
        /// export revenue positive.
        /// </summary>
        public readonly long LastSettled;         // signed: negative = paid, positive = earned
        public readonly int QtyHint;

        public TradeContractInfo(string templateId, bool isExport, long pricePerQuarter, int quartersLeft, long lastSettled, int qtyHint)
        { TemplateId = templateId; IsExport = isExport; PricePerQuarter = pricePerQuarter; QuartersLeft = quartersLeft; LastSettled = lastSettled; QtyHint = qtyHint; }
    }
}
