/*
 * Internal byte-backed journey goals, each naming both a destination and what follows, such as
 * eating then returning.
 */
namespace TowerTime.SimCore.People
{
    internal enum JourneyGoal : byte
    {
        None = 0,
        WorkAtAnchor = 1,
        EatThenReturn = 2,
        GoHomeSleep = 3,
        VisitThenExit = 4,
        LeisureThenHome = 5,
        ExitStay = 6,
        ExitDespawn = 7,
        ReturnIdle = 8,
        ServiceVisit = 9,
        TheaterShow = 10
    }
}
