/*
 * Callbacks from the transit module about riders, in two parallel sets: per-person boarding,
 * alighting and failed pickups, and the same three for cohorts, which carry a count and averaged
 * ticks.
 */
namespace TowerTime.SimCore.Core
{
    public interface IRiderHost
    {
        void OnBoarded(PersonId p, ShaftId s, int carIndex, int boardFloor, int waitTicks);
        void OnAlighted(PersonId p, ShaftId s, int floor, int rideTicks);
        void OnPickupFailed(PersonId p, ShaftId s, int floor, PickupFailReason why);

        void OnBulkBoarded(CohortId c, ShaftId s, int boardFloor, int count, int avgWaitTicks);
        void OnBulkArrived(CohortId c, ShaftId s, int floor, int count, int rideTicks);
        void OnBulkDropped(CohortId c, ShaftId s, int floor, int count, PickupFailReason why);
    }
}
