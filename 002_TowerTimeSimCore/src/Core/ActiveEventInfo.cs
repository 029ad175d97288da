namespace TowerTime.SimCore.Core;

/// <summary>One active tower event, for the planner UI (the event card with option
/// buttons) - read-only, allocating by design. Phase 0..3 is the baked Phase index.</summary>
public readonly struct ActiveEventInfo
{
    public readonly string Id;
    public readonly int StartTick;
    /// <summary>
    /// Phase stays in 0..3.
    /// </summary>
    public readonly int Phase;
    public readonly FacilityId Target;
    public readonly int Floor;
    public readonly int Cell;

    /// <summary>
    /// Plain snapshot; Id is a string, so building one may allocate, as the summary allows.
    /// </summary>
    public ActiveEventInfo(string id, int startTick, int phase, FacilityId target, int floor, int cell)
    {
        Id = id;
        StartTick = startTick;
        Phase = phase;
        Target = target;
        Floor = floor;
        Cell = cell;
    }
}
