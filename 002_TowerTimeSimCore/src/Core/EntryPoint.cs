/*
 * Where a person enters the tower; the values are implicit and start at zero.
 */
namespace TowerTime.SimCore.Core
{
    public enum EntryPoint : byte
    {
        GroundLobby,
        TubeStation,
        Parking,
        AlreadyInside
    }
}
