/*
 * Byte-backed shaft type: standard, express or service elevator.
 */
namespace TowerTime.SimCore.Core
{
    public enum ElevatorKind : byte
    {
        Standard = 0,
        Express = 1,
        Service = 2
    }
}
