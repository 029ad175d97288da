/*
 * Byte-backed kinds of simulation events and of money transactions. TxKind is the tag passed with
 * every debit and credit on IEconomySystem.
 */
namespace TowerTime.SimCore.Core
{
    public enum SimEventKind : byte
    {
        Message = 0,
        FacilityBuilt = 1,
        FacilityDemolished = 2,
        FacilityRated = 3,
        MoveIn = 4,
        MoveOut = 5,
        Infestation = 6,
        StarChanged = 7,
        TowerRankAchieved = 8,
        EventStarted = 9,
        EventEnded = 10,
        FireSpread = 11,
        IncomePosted = 12,
        PersonAbandoned = 13,
        BulkAbandoned = 14,
        VipVerdict = 15,
        TradeContractSigned = 16,
        TradeContractSettled = 17,
        TradeContractEnded = 18
    }

    /// <summary>
    /// Earnings and costs share this one list, for example OfficeRent and Construction. Whether
    /// money comes in or goes out is set by calling Credit or TryDebit, not by the kind.
    /// </summary>
    public enum TxKind : byte
    {
        Construction = 0,
        SlabConstruction = 1,
        OfficeRent = 2,
        ShopRent = 3,
        FoodSales = 4,
        TheaterSales = 5,
        PartyIncome = 6,
        HotelIncome = 7,
        CondoSale = 8,
        CondoRefund = 9,
        Maintenance = 10,
        EventCost = 11,
        EventIncome = 12,
        Other = 13,
        FilmLicense = 14,
        Repair = 15,
        TradeExport = 16,
        TradeImport = 17
    }
}
