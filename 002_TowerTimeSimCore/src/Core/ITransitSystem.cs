/*
 * Contract for the transit module: journey planning, per-stop stats, single and bulk pickup
 * requests with their cancellations, and shaft listing and lookup. The rider host and lobby oracle
 * are supplied through setters.
 */
using System.Collections.Generic;

namespace TowerTime.SimCore.Core
{
    public interface ITransitSystem : ISimModule
    {
        int TransitVersion { get; }

        bool TryPlanJourney(in JourneyRequest req, ref Journey journey);
        TransitStats GetStats(ShaftId shaft, int floor, VDir dir);

        /// <summary>
        /// A single pickup names one PersonId; the bulk calls below carry a cohort and a count.
        /// </summary>
        bool RequestPickup(PersonId p, ShaftId shaft, int floor, VDir dir, int destFloor);
        void CancelPickup(PersonId p, ShaftId shaft, int floor, VDir dir);
        void EnqueueBulk(ShaftId shaft, int floor, VDir dir, int destFloor, int count, CohortId cohort);
        void CancelBulk(CohortId cohort, ShaftId shaft, int floor, VDir dir, int count);

        void SetRiderHost(IRiderHost host);
        void SetLobbyOracle(ILobbyOracle oracle);

        IReadOnlyList<ShaftInfo> Shafts { get; }
        int CountShafts { get; }
        bool TryGetShaft(ShaftId id, out ShaftInfo info);
        bool HasVerticalPieceAt(int floor, int cell);
    }
}
