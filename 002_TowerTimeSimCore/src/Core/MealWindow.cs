/*
 * Byte-backed meal period: all day, lunch or dinner.
 */
namespace TowerTime.SimCore.Core
{
    public enum MealWindow : byte
    {
        AllDay = 0,
        Lunch = 1,
        Dinner = 2
    }
}
