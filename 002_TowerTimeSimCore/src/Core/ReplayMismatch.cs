/*
 * Result of a replay comparison: no mismatch, a data hash mismatch or a state hash mismatch.
 */
namespace TowerTime.SimCore.Core
{
    public enum ReplayMismatch
    {
        None = 0,
        DataHash = 1,
        StateHash = 2
    }
}
