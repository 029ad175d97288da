/*
 * Common lifecycle of every simulation module: it is named, initialized with the world, ticked,
 * handed commands, saved and loaded, and asked to add render data.
 */
namespace TowerTime.SimCore.Core
{
    public interface ISimModule
    {
        string Name { get; }
        void Initialize(SimWorld world);
        void Tick(in TickContext ctx);
        void TryApplyCommand(in SimCommand cmd, ref CommandResult result);
        void WriteSave(SaveWriter w);
        void ReadSave(SaveReader r, SimWorld world);
        void Contribute(RenderSnapshot snap, in SnapshotRequest req);
    }
}
