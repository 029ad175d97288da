/*
 * Byte-backed rent level, ordered from very low to high.
 */
namespace TowerTime.SimCore.Core
{
    public enum RentTier : byte
    {
        VeryLow = 0,
        Low = 1,
        Average = 2,
        High = 3
    }
}
