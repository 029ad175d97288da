/*
 * Internal byte-backed person intents: work arrival, lunch, departures, hotel check-in and
 * check-out, home trips, leisure, shopping, dining and shifts.
 */
namespace TowerTime.SimCore.People
{
    internal enum IntentKind : byte
    {
        None = 0,
        ArriveWork = 1,
        Lunch = 2,
        Depart = 3,
        CheckIn = 4,
        CheckOut = 5,
        DepartHome = 6,
        ReturnHome = 7,
        Leisure = 8,
        Shop = 9,
        Dine = 10,
        Shift = 11
    }
}
