/*
 * Byte-backed reasons why an elevator pickup did not happen.
 */
namespace TowerTime.SimCore.Core
{
    public enum PickupFailReason : byte
    {
        ShaftRemoved = 0,
        FloorUnserved = 1,
        NoCarAvailable = 2,
        Cancelled = 3
    }
}
