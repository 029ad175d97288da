/*
 * Internal byte-backed elevator car modes, plus four door states: closed, opening, open and
 * closing.
 */
namespace TowerTime.SimCore.Transit
{
    internal enum CarMode : byte
    {
        Parked = 0,
        ToCall = 1,
        Busy = 2,
        ToWaiting = 3,
        ExpressRun = 4
    }

    internal enum DoorState : byte
    {
        Closed = 0,
        Opening = 1,
        Open = 2,
        Closing = 3
    }
}
