/*
 * Floor queries: whether a floor is a transfer floor, a floor's lobby cell range [start, endEx),
 * and commercial-zone tests.
 */
namespace TowerTime.SimCore.Core
{
    public interface ILobbyOracle
    {
        bool IsTransferFloor(int floor);
        bool TryGetLobbyRange(int floor, out int cellStart, out int cellEndEx);
        bool IsCommercialZone(int floor, int cell, int width);
    }
}
