/*
 * Plain byte constants for a floor's claim status: unclaimed, claimed or blocked.
 */
namespace TowerTime.SimCore.Transit
{
    internal static class FloorClaim
    {
        public const byte Unclaimed = 0;
        public const byte Claimed = 1;
        public const byte Blocked = 2;
    }
}
