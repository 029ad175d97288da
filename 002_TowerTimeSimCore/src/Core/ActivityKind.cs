/*
 * Byte-backed list of what a person can be shown doing: idle, moving through transit, daily
 * routines, leaving, evacuating and pulling alarms.
 */
namespace TowerTime.SimCore.Core
{
    public enum ActivityKind : byte
    {
        Idle = 0,
        AtFacility = 1,
        Walking = 2,
        WaitingElevator = 3,
        RidingElevator = 4,
        OnStairs = 5,
        OnEscalator = 6,
        Sleeping = 7,
        Working = 8,
        Eating = 9,
        Shopping = 10,
        Leaving = 11,
        Evacuating = 12,
        Service = 13,
        PullingFireAlarm = 14
    }
}
