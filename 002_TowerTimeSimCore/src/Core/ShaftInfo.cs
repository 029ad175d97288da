/*
 * Holds an immutable snapshot of one elevator shaft: its kind, cell, floor range and car count,
 * each set once by the constructor into a readonly field.
 */
namespace TowerTime.SimCore.Core;

/// <summary>An elevator shaft's identity and geometry.</summary>
public readonly struct ShaftInfo
{
    public readonly ShaftId Id;
    public readonly ElevatorKind Kind;
    public readonly int Cell;
    public readonly int FloorMin;
    public readonly int FloorMax;
    public readonly int CarCount;

    public ShaftInfo(ShaftId id, ElevatorKind kind, int cell, int floorMin, int floorMax, int carCount)
    {
        Id = id;
        Kind = kind;
        Cell = cell;
        FloorMin = floorMin;
        FloorMax = floorMax;
        CarCount = carCount;
    }
}
