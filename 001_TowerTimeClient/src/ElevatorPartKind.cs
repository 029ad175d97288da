namespace TowerTime.Client
{
    /// <summary>
    /// The art pieces of an elevator: the shaft wall drawn on every served floor, the header one
    /// floor above the shaft's top, and the cab of each car.
    /// </summary>
    public enum ElevatorPartKind { Wall, Header, Cab }
}
