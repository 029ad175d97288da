/*
 * Internal byte-backed condition: always, when infested, or when damaged.
 */
namespace TowerTime.SimCore.Facilities
{
    internal enum EmitWhen : byte
    {
        Always = 0,
        Infested = 1,
        Damaged = 2
    }
}
