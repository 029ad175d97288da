/*
 * Holds an immutable snapshot of one facility. The constructor copies each of its thirteen
 * arguments into the readonly field of the same name, so a FacilityState cannot change after it is
 * built.
 */
namespace TowerTime.SimCore.Core;

/// <summary>A facility's live state. RentTier is meaningful for residential; the
/// occupant/customer pairs carry both detailed and aggregate view.</summary>
public readonly struct FacilityState
{
    public readonly FacilityId Id;
    public readonly FacilityKindId Kind;
    public readonly int Floor;
    public readonly int Cell;
    public readonly int WidthCells;
    public readonly int HeightFloors;
    public readonly FacilityViewFlags Flags;
    public readonly Rating Rating;
    public readonly RentTier RentTier;
    public readonly long CondoPrice;
    public readonly int OccupantCap;
    public readonly int OccupantsNow;
    public readonly int CustomersToday;

    /// <summary>
    /// Parameters follow the field order. Several neighbours share a type (floor and cell, width
    /// and height, the three occupant and customer counts), so swapped positional arguments would
    /// compile without complaint.
    /// </summary>
    public FacilityState(FacilityId id, FacilityKindId kind, int floor, int cell, int widthCells, int heightFloors,
        FacilityViewFlags flags, Rating rating, RentTier rentTier, long condoPrice, int occupantCap,
        int occupantsNow, int customersToday)
    {
        Id = id;
        Kind = kind;
        Floor = floor;
        Cell = cell;
        WidthCells = widthCells;
        HeightFloors = heightFloors;
        Flags = flags;
        Rating = rating;
        RentTier = rentTier;
        CondoPrice = condoPrice;
        OccupantCap = occupantCap;
        OccupantsNow = occupantsNow;
        CustomersToday = customersToday;
    }
}
