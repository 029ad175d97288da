/*
 * Byte-backed reasons a person leaves the simulation; None is the last value, seven, not zero.
 */
namespace TowerTime.SimCore.Core
{
    public enum DespawnReason : byte
    {
        LeftTower = 0,
        CheckedOut = 1,
        MovedOut = 2,
        Demolished = 3,
        AbandonedAngry = 4,
        EventCasualty = 5,
        Debug = 6,
        None = 7
    }
}
