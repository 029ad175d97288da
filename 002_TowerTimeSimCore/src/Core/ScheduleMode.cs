/*
 * Byte-backed shaft schedule: local, or express toward the top or the bottom.
 */
namespace TowerTime.SimCore.Core
{
    public enum ScheduleMode : byte
    {
        Local = 0,
        ExpressToTop = 1,
        ExpressToBottom = 2
    }
}
