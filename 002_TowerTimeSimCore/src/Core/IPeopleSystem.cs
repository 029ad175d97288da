/*
 * Contract for the people module, which also receives elevator rider callbacks. It covers spawning
 * and despawning, population and stress totals, crowd and person lookups, the focus region,
 * eviction, occupant listing and staff dispatch.
 */
using System.Collections.Generic;

namespace TowerTime.SimCore.Core
{
    public interface IPeopleSystem : ISimModule, IRiderHost
    {
        PersonId Spawn(in PersonSpec spec);
        void Despawn(PersonId p, DespawnReason why);

        int StarPopulation { get; }
        int InTowerPopulation { get; }
        int DetailedCount { get; }
        PopulationCounts Counts { get; }
        int AvgStress { get; }

        FacilityCrowd GetCrowd(FacilityId f);
        void ResetDayStats(FacilityId f);
        bool TryGetPerson(PersonId p, out PersonInfo info);

        void SetFocus(in FocusRegion region);
        void EvictFacility(FacilityId f, DespawnReason why);
        /// <summary>
        /// Writes into a list the caller supplies, so one list can be reused across calls.
        /// </summary>
        void GetOccupants(FacilityId f, List<PersonId> into);

        /// <summary>
        /// Dispatch one staff walk from <paramref name="fromFacility"/> to
        /// <paramref name="target"/>.
        /// </summary>
        bool TryDispatchStaff(FacilityId fromFacility, FacilityId target,
                              VisitPurpose purpose, int serviceTicks);
    }
}
