/*
 * No-op versions of the transit, people, facility and economy modules. They let a SimWorld be
 * built and ticked with nothing behind those interfaces. Every query answers with false, zero, a
 * default struct, an empty list or a None id, and every command or callback is ignored.
 * NullEconomy is the only one that keeps state: a funds balance that debits and credits change and
 * that survives save and load under the "funds" key. NullFacilities also answers lobby questions
 * by treating floor 0 as the one transfer floor.
 */
using System.Collections.Generic;

namespace TowerTime.SimCore.Core
{
    // ---------------------------------------------------------------
    // Null* modules — no-op implementations so SimWorld is constructible
    // and runnable without the real ones (modules default to a zero-cost
    // no-op).
    // ---------------------------------------------------------------

    public sealed class NullTransit : ITransitSystem
    {
        /// <summary>
        /// One static empty list is shared by every NullTransit instance, so Shafts costs no
        /// allocation per call.
        /// </summary>
        private static readonly List<ShaftInfo> EmptyShafts = new List<ShaftInfo>();

        public string Name { get { return "null-transit"; } }
        public int TransitVersion { get { return 0; } }
        public void Initialize(SimWorld world) { }
        public void Tick(in TickContext ctx) { }
        public void TryApplyCommand(in SimCommand cmd, ref CommandResult result) { }
        public void WriteSave(SaveWriter w) { }
        public void ReadSave(SaveReader r, SimWorld world) { }
        public void Contribute(RenderSnapshot snap, in SnapshotRequest req) { }
        /// <summary>
        /// Returning false leaves the journey argument untouched, so callers see every plan fail
        /// and get no partial route.
        /// </summary>
        public bool TryPlanJourney(in JourneyRequest req, ref Journey journey) { return false; }
        public TransitStats GetStats(ShaftId shaft, int floor, VDir dir) { return default(TransitStats); }
        /// <summary>
        /// A refused pickup means no rider is ever queued, so the IRiderHost callbacks are never
        /// triggered from here.
        /// </summary>
        public bool RequestPickup(PersonId p, ShaftId shaft, int floor, VDir dir, int destFloor) { return false; }
        public void CancelPickup(PersonId p, ShaftId shaft, int floor, VDir dir) { }
        public void EnqueueBulk(ShaftId shaft, int floor, VDir dir, int destFloor, int count, CohortId cohort) { }
        public void CancelBulk(CohortId cohort, ShaftId shaft, int floor, VDir dir, int count) { }
        public void SetRiderHost(IRiderHost host) { }
        public void SetLobbyOracle(ILobbyOracle oracle) { }
        public IReadOnlyList<ShaftInfo> Shafts { get { return EmptyShafts; } }
        public int CountShafts { get { return 0; } }
        /// <summary>
        /// The out parameter must be assigned before returning false, so it gets a default
        /// ShaftInfo.
        /// </summary>
        public bool TryGetShaft(ShaftId id, out ShaftInfo info) { info = default(ShaftInfo); return false; }
        public bool HasVerticalPieceAt(int floor, int cell) { return false; }
    }

    /// <summary>
    /// NullPeople also implements IRiderHost, so the same instance can be passed to SetRiderHost as
    /// the callback target for transit; its On* callbacks ignore every event.
    /// </summary>
    public sealed class NullPeople : IPeopleSystem, IRiderHost
    {
        public string Name { get { return "null-people"; } }
        public void Initialize(SimWorld world) { }
        public void Tick(in TickContext ctx) { }
        public void TryApplyCommand(in SimCommand cmd, ref CommandResult result) { }
        public void WriteSave(SaveWriter w) { }
        public void ReadSave(SaveReader r, SimWorld world) { }
        public void Contribute(RenderSnapshot snap, in SnapshotRequest req) { }

        /// <summary>
        /// Spawn hands back PersonId.None and stores nothing, which keeps TryGetPerson returning
        /// false for every id.
        /// </summary>
        public PersonId Spawn(in PersonSpec spec) { return PersonId.None; }
        public void Despawn(PersonId p, DespawnReason why) { }
        public int StarPopulation { get { return 0; } }
        public int InTowerPopulation { get { return 0; } }
        public int DetailedCount { get { return 0; } }
        public PopulationCounts Counts { get { return default(PopulationCounts); } }
        public int AvgStress { get { return 0; } }
        public FacilityCrowd GetCrowd(FacilityId f) { return default(FacilityCrowd); }
        public void ResetDayStats(FacilityId f) { }
        public bool TryGetPerson(PersonId p, out PersonInfo info) { info = default(PersonInfo); return false; }
        public void SetFocus(in FocusRegion region) { }
        public void EvictFacility(FacilityId f, DespawnReason why) { }
        /// <summary>
        /// The caller's list is cleared instead of left alone, so it never keeps entries from an
        /// earlier query; a null list throws here.
        /// </summary>
        public void GetOccupants(FacilityId f, List<PersonId> into) { into.Clear(); }
        public bool TryDispatchStaff(FacilityId fromFacility, FacilityId target, VisitPurpose purpose, int serviceTicks) { return false; }
        public void OnBoarded(PersonId p, ShaftId s, int carIndex, int boardFloor, int waitTicks) { }
        public void OnAlighted(PersonId p, ShaftId s, int floor, int rideTicks) { }
        public void OnPickupFailed(PersonId p, ShaftId s, int floor, PickupFailReason why) { }
        public void OnBulkBoarded(CohortId c, ShaftId s, int boardFloor, int count, int avgWaitTicks) { }
        public void OnBulkArrived(CohortId c, ShaftId s, int floor, int count, int rideTicks) { }
        public void OnBulkDropped(CohortId c, ShaftId s, int floor, int count, PickupFailReason why) { }
    }

    /// <summary>
    /// NullFacilities also implements ILobbyOracle, so it can be passed to SetLobbyOracle as well
    /// as serving as the facility module.
    /// </summary>
    public sealed class NullFacilities : IFacilitySystem, ILobbyOracle
    {
        private static readonly List<FacilityId> EmptyIds = new List<FacilityId>();

        public string Name { get { return "null-facilities"; } }
        public void Initialize(SimWorld world) { }
        public void Tick(in TickContext ctx) { }
        public void TryApplyCommand(in SimCommand cmd, ref CommandResult result) { }
        public void WriteSave(SaveWriter w) { }
        public void ReadSave(SaveReader r, SimWorld world) { }
        public void Contribute(RenderSnapshot snap, in SnapshotRequest req) { }

        /// <summary>
        /// TryBuild reports the same NotAllowed failure that CanBuild gives, so a check-then-build
        /// sequence stays consistent. Demolish reports NotFound because no facility ever exists.
        /// </summary>
        public BuildResult TryBuild(FacilityKindId kind, int floor, int cell, int width) { return BuildResult.Failure(BuildFail.NotAllowed); }
        public BuildFail CanBuild(FacilityKindId kind, int floor, int cell, int width) { return BuildFail.NotAllowed; }
        public BuildResult TryDemolish(FacilityId f) { return BuildResult.Failure(BuildFail.NotFound); }
        public bool TryGet(FacilityId f, out FacilityState state) { state = default(FacilityState); return false; }
        public FacilityId FacilityAt(int floor, int cell) { return FacilityId.None; }
        public int CountOf(FacilityKindId kind) { return 0; }
        public int TotalFacilities { get { return 0; } }
        public FacilityId FindNearestOpen(FacilityCategoryMask mask, int floor, int cell, PersonClass cls) { return FacilityId.None; }
        public void SetRentTier(FacilityId f, RentTier tier) { }
        public void OnVisitStart(FacilityId f, PersonId p, VisitPurpose purpose) { }
        public void OnVisitEnd(FacilityId f, PersonId p, int stressAtEnd) { }
        public void OnBulkVisit(FacilityId f, CohortId c, int count, VisitPurpose purpose, int avgStress) { }
        public IReadOnlyList<FacilityId> DirtyHotelRooms { get { return EmptyIds; } }
        public void GetByKind(FacilityKindId kind, List<FacilityId> into) { into.Clear(); }
        public int GetAppeal(FacilityId f) { return 0; }
        public string DescribeRating(FacilityId f) { return ""; }

        /// <summary>
        /// Only floor 0 counts as a transfer floor, yet TryGetLobbyRange denies a lobby on every
        /// floor. Its bounds come back as 0 and 0, an empty range since the end is exclusive.
        /// </summary>
        public bool IsTransferFloor(int floor) { return floor == 0; }
        public bool TryGetLobbyRange(int floor, out int cellStart, out int cellEndEx)
        {
            cellStart = 0; cellEndEx = 0; return false;
        }
        public bool IsCommercialZone(int floor, int cell, int width) { return false; }
    }

    public sealed class NullEconomy : IEconomySystem
    {
        public string Name { get { return "null-economy"; } }
        public void Initialize(SimWorld world) { }
        public void Tick(in TickContext ctx) { }
        public void TryApplyCommand(in SimCommand cmd, ref CommandResult result) { }
        /// <summary>
        /// WriteSave and ReadSave must use the same "funds" key. ReadSave passes the current
        /// balance to r.Long as its second argument.
        /// </summary>
        public void WriteSave(SaveWriter w) { w.Long("funds", _funds); }
        public void ReadSave(SaveReader r, SimWorld world) { _funds = r.Long("funds", _funds); }
        public void Contribute(RenderSnapshot snap, in SnapshotRequest req) { }

        /// <summary>
        /// The balance starts very large, so debits succeed in practice without any income.
        /// </summary>
        private long _funds = 2305843009213693951L;
        /// <summary>
        /// A single report object serves as both CurrentQuarter and LastQuarter, so both properties
        /// return the same instance.
        /// </summary>
        private readonly QuarterReport _report = new QuarterReport();

        public long Funds { get { return _funds; } }
        /// <summary>
        /// The test is inclusive: with funds 100, CanAfford(100) is true, and a following
        /// TryDebit(100) leaves 0.
        /// </summary>
        public bool CanAfford(long amount) { return amount <= _funds; }
        /// <summary>
        /// TryDebit uses the same test as CanAfford, so a debit right after a true CanAfford
        /// succeeds. On failure the balance is left unchanged. The kind and src arguments are not
        /// recorded by either method.
        /// </summary>
        public bool TryDebit(long amount, TxKind kind, FacilityId src)
        {
            if (amount > _funds) return false;
            _funds -= amount;
            return true;
        }
        public void Credit(long amount, TxKind kind, FacilityId src) { _funds += amount; }

        /// <summary>
        /// The star level is fixed at 1 and IsUnlocked always returns true, so no facility kind is
        /// ever locked.
        /// </summary>
        public int StarLevel { get { return 1; } }
        public bool TowerRank { get { return false; } }
        public bool IsUnlocked(FacilityKindId kind) { return true; }
        public QuarterReport CurrentQuarter { get { return _report; } }
        public QuarterReport LastQuarter { get { return _report; } }
        public void RegisterEvent(IRandomEvent ev) { }
        public int ActiveEventCount { get { return 0; } }
        public ActiveEventInfo GetActiveEvent(int index) { return default(ActiveEventInfo); }
        public bool TradeBoardAvailable { get { return false; } }
        public int TradeOfferCount { get { return 0; } }
        public TradeOfferInfo GetTradeOffer(int index) { return default(TradeOfferInfo); }
        public int TradeContractCount { get { return 0; } }
        public TradeContractInfo GetTradeContract(int index) { return default(TradeContractInfo); }
    }
}
