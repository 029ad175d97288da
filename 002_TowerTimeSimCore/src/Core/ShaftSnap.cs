/*
 * Render records for elevator shafts and their cars. A shaft carries its kind, cell span, floor
 * range and a start-and-count slice of car records; a car carries its position, direction, door
 * phase, load, capacity and idle state.
 */
namespace TowerTime.SimCore.Core
{
    public struct ShaftSnap
    {
        public int ShaftId;
        public ElevatorKind Kind;
        public int Cell;
        public int WidthCells;
        public int FloorMin;
        public int FloorMax;
        public int CarStart;
        public int CarCount;
    }

    public struct CarSnap
    {
        public int ShaftId;
        public Fix32 FloorPos;
        public VDir Dir;
        public byte DoorPhase;
        public int Load;
        public int Capacity;
        public int WaitingFloor;
        public bool Idle;
        public ulong RiderPreview;
        public byte RiderPreviewCount;
    }
}
