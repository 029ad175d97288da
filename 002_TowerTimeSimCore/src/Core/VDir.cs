/*
 * Byte-backed vertical direction, plus a two-value weather kind.
 */
namespace TowerTime.SimCore.Core
{
    public enum VDir : byte
    {
        Up = 0,
        Down = 1
    }

    public enum WeatherKind : byte
    {
        Clear = 0,
        Rain = 1
    }
}
