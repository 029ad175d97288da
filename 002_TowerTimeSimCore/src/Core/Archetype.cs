/*
 * Byte-backed person types with explicit values from zero to twelve, covering tenants and
 * visitors, in-house staff roles, and two special kinds.
 */
namespace TowerTime.SimCore.Core
{
    public enum Archetype : byte
    {
        OfficeWorker = 0,
        HotelGuest   = 1,
        Resident     = 2,
        Shopper      = 3,
        Diner        = 4,
        Theatergoer  = 5,
        PartyGuest   = 6,
        Housekeeper  = 7,
        SecurityGuard = 8,
        MedicalStaff = 9,
        Visitor      = 10,
        Disruptor    = 11,
        PersonOfInterest = 12
    }
}
