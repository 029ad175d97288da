/*
 * Value record of one alert: its tick, event kind, two integer arguments and text.
 */
namespace TowerTime.SimCore.Core
{
    public struct AlertSnap
    {
        public int Tick;
        public SimEventKind Kind;
        public int A;
        public int B;
        public string Text;
    }
}
