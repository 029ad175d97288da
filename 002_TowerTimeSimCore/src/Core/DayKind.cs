/*
 * Two-valued, byte-backed day type that separates weekdays from weekends.
 */
namespace TowerTime.SimCore.Core
{
    public enum DayKind : byte
    {
        Weekday = 0,
        Weekend = 1
    }
}
