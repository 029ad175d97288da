/*
 * Byte-backed command codes grouped by range: facility edits from 1, transit edits from 20, camera
 * focus at 40, debug tooling next, and random-event and trade-contract actions from 60.
 */
namespace TowerTime.SimCore.Core
{
    public enum CommandKind : byte
    {
        None = 0,
        // Facilities
        Build = 1,
        Demolish = 2,
        ExtendFloor = 3,
        SetRentTier = 4,
        SetCondoPrice = 5,
        SetTheaterProgram = 6,
        SetCleanerWage = 7,
        LicenseFilm = 8,
        Repair = 9,
        // Transit
        BuildShaft = 20,
        RemoveShaft = 21,
        AddCar = 22,
        RemoveCar = 23,
        SetCarWaitingFloor = 24,
        SetFloorServed = 25,
        SetShaftSchedule = 26,
        SetShaftParams = 27,
        DemolishTransit = 28,
        ExtendShaft = 29,
        ShrinkShaft = 30,
        // Camera focus
        SetFocusRegion = 40,
        // Debug / tooling
        DebugSpawnCohort = 41,
        SetPersonFavorite = 42,
        // Random events
        EventDecision = 60,
        SignTradeContract = 61,
        CancelTradeContract = 62
    }
}
