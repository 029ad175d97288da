/*
 * Contract for the facility module, which also serves as the lobby oracle. It covers building and
 * demolishing with reasons for refusal, lookups by id, cell and kind, nearest-open searches, rent
 * settings, visit notifications from people, and the dirty hotel room list.
 */
using System.Collections.Generic;

namespace TowerTime.SimCore.Core
{
    public interface IFacilitySystem : ISimModule, ILobbyOracle
    {
        BuildResult TryBuild(FacilityKindId kind, int floor, int cell, int width);
        /// <summary>
        /// Only checks and builds nothing; TryBuild performs the build and returns a BuildResult.
        /// </summary>
        BuildFail CanBuild(FacilityKindId kind, int floor, int cell, int width);
        BuildResult TryDemolish(FacilityId f);
        bool TryGet(FacilityId f, out FacilityState state);
        FacilityId FacilityAt(int floor, int cell);
        int CountOf(FacilityKindId kind);
        int TotalFacilities { get; }

        FacilityId FindNearestOpen(FacilityCategoryMask mask, int floor, int cell, PersonClass cls);
        void SetRentTier(FacilityId f, RentTier tier);

        void OnVisitStart(FacilityId f, PersonId p, VisitPurpose purpose);
        void OnVisitEnd(FacilityId f, PersonId p, int stressAtEnd);
        void OnBulkVisit(FacilityId f, CohortId c, int count, VisitPurpose purpose, int avgStress);

        IReadOnlyList<FacilityId> DirtyHotelRooms { get; }
        void GetByKind(FacilityKindId kind, List<FacilityId> into);
        int GetAppeal(FacilityId f);
        string DescribeRating(FacilityId f);
    }
}
