/*
 * Contract for the money module: funds with affordability checks, debits and credits tagged by
 * transaction kind and source facility, star level and unlock queries, quarterly reports, active
 * random events, and the trade board.
 */
namespace TowerTime.SimCore.Core
{
    public interface IEconomySystem : ISimModule
    {
        long Funds { get; }
        bool CanAfford(long amount);
        /// <summary>
        /// Returns false when the debit is refused, so callers must check the result and not assume
        /// the funds moved.
        /// </summary>
        bool TryDebit(long amount, TxKind kind, FacilityId src);
        void Credit(long amount, TxKind kind, FacilityId src);
        int StarLevel { get; }
        bool TowerRank { get; }
        bool IsUnlocked(FacilityKindId kind);
        QuarterReport CurrentQuarter { get; }
        QuarterReport LastQuarter { get; }

        // Random events
        void RegisterEvent(IRandomEvent ev);
        int ActiveEventCount { get; }
        ActiveEventInfo GetActiveEvent(int index);
        // Export & import board
        bool TradeBoardAvailable { get; }
        int TradeOfferCount { get; }
        TradeOfferInfo GetTradeOffer(int index);
        int TradeContractCount { get; }
        TradeContractInfo GetTradeContract(int index);
    }
}
