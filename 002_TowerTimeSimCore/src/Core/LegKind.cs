/*
 * Byte-backed way that one journey leg is travelled.
 */
namespace TowerTime.SimCore.Core
{
    public enum LegKind : byte
    {
        Walk = 0,
        Stairs = 1,
        Escalator = 2,
        Elevator = 3,
        EmergencyExit = 4
    }
}
