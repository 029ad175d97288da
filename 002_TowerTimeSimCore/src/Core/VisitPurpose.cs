/*
 * Byte-backed reason for a facility visit, passed to the visit callbacks and to staff dispatch in
 * the people and facility modules.
 */
namespace TowerTime.SimCore.Core
{
    public enum VisitPurpose : byte
    {
        Work = 0,
        Meal = 1,
        Snack = 2,
        Dinner = 3,
        Shopping = 4,
        Movie = 5,
        Party = 6,
        HotelStay = 7,
        Living = 8,
        Service = 9,
        Worship = 10,
        TransitPass = 11
    }
}
