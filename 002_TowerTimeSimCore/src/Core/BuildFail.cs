/*
 * Byte-backed reasons a build check can refuse, as returned by IFacilitySystem.CanBuild. None
 * means no failure, and the values from MustBeGroundFloor on each name one specific placement
 * condition.
 */
namespace TowerTime.SimCore.Core
{
    public enum BuildFail : byte
    {
        None = 0,
        NotUnlocked = 1,
        InsufficientFunds = 2,
        OutOfBounds = 3,
        OverlapFacility = 4,
        OverlapTransit = 5,
        NoSupport = 6,
        PlacementRule = 7,
        LimitReached = 8,
        NotFound = 9,
        NotAllowed = 10,
        BadArgument = 11,
        MustBeGroundFloor = 12,
        MustBeAboveGround = 13,
        MustBeUnderground = 14,
        MustBeSkyLobbyFloor = 15,
        MustBeNearTop = 16,
        NeedsOpenBelow = 17,
        MustTouchSameKind = 18,
        NeedsLobbyFirst = 19,
        NeedsParkingRamp = 20,
        MustConnectToLobby = 21,
        ExpressNoBasement = 22,
        CommercialZoneOnly = 23
    }
}
