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
    /// adapter never reads sim structs, facility definitions, or person lists, and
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

    /// <summary>An open problem an adapter can label.</summary>
    public enum AlertKind : byte
    {
        RepeatedUnservedStop = 0,
        WorstCohort = 1,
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
