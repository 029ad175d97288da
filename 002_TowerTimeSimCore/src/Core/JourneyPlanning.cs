namespace TowerTime.SimCore.Core;

/// <summary>One leg of a planned journey (persisted whole so replay does not
/// re-plan).</summary>
public readonly struct JourneyLeg
{
    public readonly LegKind Kind;
    /// <summary>
    /// Only one of Shaft and Piece is set, depending on Kind; the other is None.
    /// </summary>
    public readonly ShaftId Shaft;          // LegKind.Elevator
    public readonly TransitPieceId Piece;   // LegKind.Stairs / Escalator: the entry piece of the run
    public readonly int FromFloor;
    public readonly int ToFloor;
    public readonly int FromCell;
    public readonly int ToCell;
    public readonly int EstTicks;

    public JourneyLeg(LegKind kind, ShaftId shaft, TransitPieceId piece, int fromFloor, int toFloor,
        int fromCell, int toCell, int estTicks)
    {
        Kind = kind;
        Shaft = shaft;
        Piece = piece;
        FromFloor = fromFloor;
        ToFloor = toFloor;
        FromCell = fromCell;
        ToCell = toCell;
        EstTicks = estTicks;
    }

    /// <summary>
    /// A walk stays on one floor, so From and To floor are the same.
    /// </summary>
    public static JourneyLeg Walk(int floor, int fromCell, int toCell, int estTicks) =>
        new JourneyLeg(LegKind.Walk, ShaftId.None, TransitPieceId.None, floor, floor, fromCell, toCell, estTicks);

    /// <summary>
    /// An elevator ride does not move sideways, so both cells are the shaft's cell.
    /// </summary>
    public static JourneyLeg Elevator(ShaftId shaft, int fromFloor, int toFloor, int cell, int estTicks) =>
        new JourneyLeg(LegKind.Elevator, shaft, TransitPieceId.None, fromFloor, toFloor, cell, cell, estTicks);

    public static JourneyLeg StairRun(TransitPieceId entry, int fromFloor, int toFloor, int fromCell, int toCell,
        int estTicks) =>
        new JourneyLeg(LegKind.Stairs, ShaftId.None, entry, fromFloor, toFloor, fromCell, toCell, estTicks);

    public static JourneyLeg EscalatorRun(TransitPieceId entry, int fromFloor, int toFloor, int fromCell,
        int toCell, int estTicks) =>
        new JourneyLeg(LegKind.Escalator, ShaftId.None, entry, fromFloor, toFloor, fromCell, toCell, estTicks);
}

/// <summary>A planned journey: ordered legs + totals + the transit version it was planned against
/// Caller-owned; FillJourney reuses Legs without allocating once it has capacity.</summary>
public struct Journey
{
    public JourneyLeg[] Legs;
    public int LegCount;
    public int TotalEstTicks;
    /// <summary>The WorldState.TransitVersion the leg list was planned against; a later transit change
    /// invalidates it and triggers a re-plan on the person's next step.</summary>
    public int TransitVersion;

    /// <summary>
    /// Starts with a shared empty array, so the first EnsureCapacity call allocates.
    /// </summary>
    public static Journey CreateEmpty() => new Journey { Legs = System.Array.Empty<JourneyLeg>() };

    /// <summary>
    /// Grows only; existing legs are not copied over when it reallocates, so call it before
    /// filling. It never allocates fewer than 4 legs, so a request for 1 gives an array of 4.
    /// </summary>
    public void EnsureCapacity(int legs)
    {
        if (Legs == null || Legs.Length < legs) Legs = new JourneyLeg[System.Math.Max(4, legs)];
    }

    /// <summary>
    /// Leaves the Legs array in place for reuse. TransitVersion 0 marks the journey as not planned
    /// yet.
    /// </summary>
    public void Clear()
    {
        LegCount = 0;
        TotalEstTicks = 0;
        TransitVersion = 0;
    }
}

/// <summary>Request for FillJourney: where the person is and where they want to end up.</summary>
public readonly struct JourneyRequest
{
    public readonly int FromFloor;
    public readonly int FromCell;
    public readonly int ToFloor;
    public readonly int ToCell;
    public readonly PersonClass Class;

    public JourneyRequest(int fromFloor, int fromCell, int toFloor, int toCell, PersonClass cls)
    {
        FromFloor = fromFloor;
        FromCell = fromCell;
        ToFloor = toFloor;
        ToCell = toCell;
        Class = cls;
    }
}
