/*
 * Internal byte-backed influence settings: falloff shape (step or linear), lane (radial,
 * relational or self), and resolver choice.
 */
namespace TowerTime.SimCore.Facilities
{
    internal enum InfluenceFalloff : byte
    {
        Step = 0,
        Linear = 1
    }

    internal enum InfluenceLane : byte
    {
        Radial = 0,
        Relational = 1,
        Self = 2
    }

    internal enum InfluenceResolver : byte
    {
        None = 0,
        LobbyTransit = 1,
        ViewHeight = 2
    }
}
