/*
 * Byte-backed marker for food or shop facility behavior, where zero means none.
 */
namespace TowerTime.SimCore.Core
{
    public enum FacilityBehavior : byte
    {
        None = 0,
        Food = 1,
        Shop = 2
    }
}
