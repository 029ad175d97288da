/*
 * Wraps a SimWorld so each authoring command is enqueued and applied by one Step, costing one tick
 * per command. Build, BuildShaft, Stairs and Escalator go through MustApply, which throws on an
 * unhandled or failed result, and read new ids from IntResult.
 */
using System;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// Headless-first authoring API: enqueue a command and run one tick synchronously (no Unity loop needed).
    /// Throws on invalid placement.
    /// </summary>
    public sealed class TowerBuilder
    {
        private readonly SimWorld _world;
        public TowerBuilder(SimWorld world) => _world = world;
        public SimWorld World => _world;

        public CommandResult Apply(in SimCommand cmd)
        {
            _world.Enqueue(cmd);
            _world.Step();
            // Step clears LastResults before applying, and this command was enqueued last, so the
            // final entry is its result.
            return _world.LastResults.Count > 0 ? _world.LastResults[_world.LastResults.Count - 1].Result : CommandResult.Unhandled;
        }

        public CommandResult MustApply(in SimCommand cmd)
        {
            var r = Apply(cmd);
            if (!r.Handled) throw new InvalidOperationException($"command {cmd.Kind} unhandled");
            if (!r.Ok) throw new InvalidOperationException($"command {cmd.Kind} failed: {r.Fail}");
            return r;
        }

        public FacilityId Build(string kindId, int floor, int cell, int width = -1)
        {
            var kind = _world.Catalog.Find(kindId);
            var cmd = SimCommand.Build(kind, floor, cell, width);
            var r = MustApply(cmd);
            return new FacilityId(r.IntResult);
        }

        public ShaftId BuildShaft(ElevatorKind kind, int cell, int floorMin, int floorMax, int cars = 1, int waitingFloor = int.MinValue)
        {
            var cmd = SimCommand.BuildShaft(kind, cell, floorMin, floorMax);
            var r = MustApply(cmd);
            var sid = new ShaftId(r.IntResult);
            // Starts at 1, so cars=3 issues two AddCar commands, each applied in its own tick.
            for (int i = 1; i < cars; i++)
            {
                // The int.MinValue default sends each added car to floorMin.
                cmd = SimCommand.AddCar(sid, waitingFloor == int.MinValue ? floorMin : waitingFloor);
                MustApply(cmd);
            }
            return sid;
        }

        public void Stairs(int lowerFloor, int cell)
        {
            // Uses the catalog kind id "stairs" with Build's default width of -1.
            Build("stairs", lowerFloor, cell);
        }

        public void Escalator(int lowerFloor, int cell)
        {
            Build("escalator", lowerFloor, cell);
        }
    }
}
