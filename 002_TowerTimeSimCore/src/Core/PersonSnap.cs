/*
 * Render record for one person: floor, cell position, activity, stress band, archetype and
 * favorite mark.
 */
namespace TowerTime.SimCore.Core
{
    public struct PersonSnap
    {
        public int PersonId;
        public int Floor;
        public Fix32 Cell;
        public ActivityKind Activity;
        public byte StressBand;
        public Archetype Archetype;
        public bool Favorite;
    }
}
