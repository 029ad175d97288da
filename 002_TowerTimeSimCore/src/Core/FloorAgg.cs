/*
 * Per-floor totals: population and counts of normal, annoyed and angry people.
 */
namespace TowerTime.SimCore.Core
{
    public struct FloorAgg
    {
        public int Floor;
        public int Population;
        public int Normal;
        public int Annoyed;
        public int Angry;
    }
}
