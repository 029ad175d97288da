/*
 * Render records for elevator queues by shaft, floor and direction, and for shaft-floor pairs
 * marked as unserved.
 */
namespace TowerTime.SimCore.Core
{
    public struct QueueSnap
    {
        public int ShaftId;
        public int Floor;
        public VDir Dir;
        public int Waiting;
        public int LongestWaitTicks;
    }

    public struct UnservedStop
    {
        public int ShaftId;
        public int Floor;
    }
}
