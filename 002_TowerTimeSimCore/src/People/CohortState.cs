/*
 * Internal byte-backed cohort states, from Free through pending, traveling and bulk elevator
 * queueing and riding, to arrival, parked, resting and outside.
 */
namespace TowerTime.SimCore.People
{
    internal enum CohortState : byte
    {
        Free = 0,
        Pending = 1,
        Traveling = 2,
        QueuedBulk = 3,
        RidingBulk = 4,
        AtDest = 5,
        Parked = 6,
        RestingIn = 7,
        Outside = 8
    }
}
