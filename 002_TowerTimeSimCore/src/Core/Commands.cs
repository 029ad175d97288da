namespace TowerTime.SimCore.Core;

/// <summary>One queued mutation. Small struct; it crosses the
/// renderer->simulation boundary only between ticks.</summary>
public struct SimCommand
{
    /// <summary>
    /// Payload slots A-D and L take a different meaning per Kind; the factory methods below are the
    /// only place the mapping is written down, so readers must decode with the same slot layout.
    /// </summary>
    public CommandKind Kind;
    public int A;
    public int B;
    public int C;
    public int D;
    public long L;
    /// <summary>Build: floor / cell / optional width (-1 = the kind's default).</summary>
    public static SimCommand Build(FacilityKindId kind, int floor, int cell, int width = -1) => new SimCommand
    {
        Kind = CommandKind.Build, A = kind.Index, B = floor, C = cell, D = width,
    };

    public static SimCommand Demolish(FacilityId id) => new SimCommand { Kind = CommandKind.Demolish, A = id.Value };

    public static SimCommand ExtendFloor(int floor, int cellStart, int width) => new SimCommand
    {
        Kind = CommandKind.ExtendFloor, A = floor, B = cellStart, C = width,
    };

    public static SimCommand SetRentTier(FacilityId id, RentTier tier) => new SimCommand
    {
        Kind = CommandKind.SetRentTier, A = id.Value, B = (byte)tier,
    };

    public static SimCommand SetCondoPrice(FacilityId id, long price) => new SimCommand
    {
        Kind = CommandKind.SetCondoPrice, A = id.Value, L = price,
    };

    public static SimCommand SetTheaterProgram(FacilityId id, int programTier) => new SimCommand
    {
        Kind = CommandKind.SetTheaterProgram, A = id.Value, B = programTier,
    };

    public static SimCommand SetCleanerWage(int wageLevel) => new SimCommand
    {
        Kind = CommandKind.SetCleanerWage, A = wageLevel,
    };

    /// <summary>LicenseFilm: license a release for a theater's screen. The rating rule is
    /// authored (not enforced) - kids are what the planner decides.</summary>
    public static SimCommand LicenseFilm(FacilityId theater, int tier) => new SimCommand
    {
        Kind = CommandKind.LicenseFilm, A = theater.Value, B = tier,
    };

    /// <summary>Repair: pay to restore a broken or degraded facility (costs
    /// repairCostPercent of its cost - economy tuning).</summary>
    public static SimCommand Repair(FacilityId id) => new SimCommand
    {
        Kind = CommandKind.Repair, A = id.Value,
    };

    public static SimCommand BuildShaft(ElevatorKind kind, int cell, int floorMin, int floorMax) =>
        new SimCommand { Kind = CommandKind.BuildShaft, A = (byte)kind, B = cell, C = floorMin, D = floorMax };

    public static SimCommand RemoveShaft(ShaftId shaft) => new SimCommand
    {
        Kind = CommandKind.RemoveShaft, A = shaft.Value,
    };

    public static SimCommand AddCar(ShaftId shaft, int waitingFloor) => new SimCommand
    {
        Kind = CommandKind.AddCar, A = shaft.Value, B = waitingFloor,
    };

    public static SimCommand RemoveCar(ShaftId shaft, int carIndex) => new SimCommand
    {
        Kind = CommandKind.RemoveCar, A = shaft.Value, B = carIndex,
    };

    public static SimCommand SetCarWaitingFloor(ShaftId shaft, int carIndex, int floor) => new SimCommand
    {
        Kind = CommandKind.SetCarWaitingFloor, A = shaft.Value, B = carIndex, C = floor,
    };

    public static SimCommand SetFloorServed(ShaftId shaft, int floor, bool served) => new SimCommand
    {
        Kind = CommandKind.SetFloorServed, A = shaft.Value, B = floor, C = served ? 1 : 0,
    };

    public static SimCommand SetShaftSchedule(ShaftId shaft, DayKind day, int period, ScheduleMode mode) =>
        new SimCommand
        {
            Kind = CommandKind.SetShaftSchedule, A = shaft.Value, B = (byte)day, C = period, D = (byte)mode,
        };

    public static SimCommand SetShaftParams(ShaftId shaft, int responseThresholdFloors, int departureDelayTicks) =>
        new SimCommand
        {
            Kind = CommandKind.SetShaftParams, A = shaft.Value,
            B = responseThresholdFloors, C = departureDelayTicks,
        };

    /// <summary>DemolishTransit: remove one transit tile (stair or escalator). The graph rebuilds; people
    /// crossing that piece get destination-near repair routes.</summary>
    public static SimCommand DemolishTransit(TransitPieceId piece) => new SimCommand
    {
        Kind = CommandKind.DemolishTransit, A = piece.Value,
    };

    /// <summary>Grow a shaft by formation: up/down floors added at the modules' hull.
    /// Negative values are refused; use ShrinkShaft to reduce.</summary>
    public static SimCommand ExtendShaft(ShaftId shaft, int floorsUp, int floorsDown) => new SimCommand
    {
        Kind = CommandKind.ExtendShaft, A = shaft.Value, B = floorsUp, C = floorsDown,
    };

    /// <summary>Trim one floor off a shaft's hull (either end), closing its tiles and the affected cars -
    /// the integer-snapped equivalent of dragging the midpoint handle, same
    /// rule set as ExtendShaft (trimmed cars keep moving one last floor to the hull exit, then stay out of
    /// service - GONE; final car off -> shaft removed).</summary>
    public static SimCommand ShrinkShaft(ShaftId shaft, int floor) => new SimCommand
    {
        Kind = CommandKind.ShrinkShaft, A = shaft.Value, B = floor,
    };

    /// <summary>The detailed set is the focus region (PerformanceLimits.cs).
    /// Every cohort whose confinement zone or persisted footing overlaps it promotes at once (still
    /// `entrance` time buckets), subject to the seeded cap; origins whose footing is exempt still drain
    /// through their own detailed lives but no new members join them.</summary>
    public static SimCommand SetFocusRegion(in FocusRegion r) => new SimCommand
    {
        Kind = CommandKind.SetFocusRegion, A = r.FloorMin, B = r.FloorMax, C = r.CellMin, D = r.CellMax,
    };

    /// <summary>DEBUG: spawn a named cohort directly (replay/QA stand-in).</summary>
    public static SimCommand DebugSpawnCohort(Archetype archetype, int count, int originFloor, int destFloor) =>
        new SimCommand
        {
            Kind = CommandKind.DebugSpawnCohort, A = (byte)archetype, B = count,
            C = originFloor, D = destFloor,
        };

    /// <summary>Mark one detailed person as a kept favorite; crossing it
    /// makes a News item (TowerRules.cs RunNews).</summary>
    public static SimCommand SetPersonFavorite(PersonId person, bool favorite) => new SimCommand
    {
        Kind = CommandKind.SetPersonFavorite, A = person.Value, B = favorite ? 1 : 0,
    };

    /// <summary>Answer one unanswered active event with its authored option index (pure
    /// gameplay mutation; replay-authoritative - the control plane only enqueues it).</summary>
    public static SimCommand EventDecision(int eventIndex, int decision) => new SimCommand
    {
        Kind = CommandKind.EventDecision, A = eventIndex, B = decision,
    };

    /// <summary>SignTradeContract: formalise one of the current offers into a
    /// contract (7-day lead time) or refuse. A capacity refusal has no timeline consequence - it's a
    /// refused build-style result; the menu's validity check reports it free.</summary>
    public static SimCommand SignTradeContract(int offerSlot) => new SimCommand
    {
        Kind = CommandKind.SignTradeContract, A = offerSlot,
    };

    /// <summary>CancelTradeContract: withdraw a Draft contract - it moves to the quarter's Breached list at
    /// its arrival day (the breach penalty lands at quarter close), and the concept/facility stock is freed
    /// immediately at that point.</summary>
    public static SimCommand CancelTradeContract(int contractSlot) => new SimCommand
    {
        Kind = CommandKind.CancelTradeContract, A = contractSlot,
    };

    /// <summary>
    /// Every field is written under a one-letter key, including unused slots, so the load side
    /// needs no per-kind logic.
    /// </summary>
    public void WriteSave(SaveWriter w) => w.Int("k", (byte)Kind).Int("a", A).Int("b", B).Int("c", C)
        .Int("d", D).Long("l", L);

    /// <summary>
    /// Missing keys read back as zero, so an older or partial record becomes a zero-payload command
    /// of Kind 0 rather than failing.
    /// </summary>
    public static SimCommand ReadSave(SaveReader r) => new SimCommand
    {
        Kind = (CommandKind)(byte)r.Int("k", 0), A = r.Int("a", 0), B = r.Int("b", 0), C = r.Int("c", 0),
        D = r.Int("d", 0), L = r.Long("l", 0L),
    };
}

/// <summary>What a queued command returned when it was applied. Validity results are recorded at apply time
/// - so "why didn't that work" is answerable from the event log alone.</summary>
public struct CommandResult
{
    /// <summary>
    /// Handled false (the Unhandled default) means no handler took the command; Ok is then also
    /// false with no failure reason.
    /// </summary>
    public bool Handled;
    public bool Ok;
    public BuildFail Fail;
    public long Cost;
    /// <summary>Build: the new facility handle value; BuildShaft: the new shaft handle value; 0 otherwise.</summary>
    public int IntResult;

    public static CommandResult Unhandled => new CommandResult();
    public static CommandResult Success(long cost = 0, int intResult = 0) => new CommandResult
    {
        Handled = true, Ok = true, Cost = cost, IntResult = intResult,
    };

    public static CommandResult Failure(BuildFail fail) => new CommandResult { Handled = true, Ok = false, Fail = fail };

    /// <summary>
    /// When the build produced no facility the shaft handle is used, so a failed build, which has
    /// both handles None, reports ShaftId.None's value.
    /// </summary>
    public static CommandResult FromBuild(in BuildResult b) => new CommandResult
    {
        Handled = true, Ok = b.Ok, Fail = b.Fail, Cost = b.Cost,
        IntResult = b.Facility.IsNone ? b.Shaft.Value : b.Facility.Value,
    };
}
