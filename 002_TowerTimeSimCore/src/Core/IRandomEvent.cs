/*
 * Contract for one random event: it is armed with the world and a random source, ticked, given
 * player decisions, saved and loaded, and reports its info.
 */
namespace TowerTime.SimCore.Core
{
    /// <summary>A random tower event.</summary>
    public interface IRandomEvent
    {
        string Id { get; }
        bool IsActive { get; }
        bool TryArm(SimWorld world, Pcg32 rng);
        void Tick(SimWorld world, in TickContext ctx);
        void OnDecision(SimWorld world, int decision);
        void WriteSave(SaveWriter w);
        void ReadSave(SaveReader r);
        ActiveEventInfo Info { get; }
    }
}
