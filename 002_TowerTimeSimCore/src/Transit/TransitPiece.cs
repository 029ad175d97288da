/*
 * Plain data record of one transit piece's kind, lower floor, cell and width.
 */
namespace TowerTime.SimCore.Transit
{
    internal sealed class TransitPiece
    {
        public int Id;
        public bool IsEscalator;
        public int KindIndex;
        public int LowerFloor;
        public int Cell;
        public int Width;
    }
}
