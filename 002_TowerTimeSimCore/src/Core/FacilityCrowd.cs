namespace TowerTime.SimCore.Core
{
    /// <summary>Per-facility live crowd / stress register.</summary>
    public readonly struct FacilityCrowd
    {
        public readonly int OccupantsNow;
        public readonly long StressSumToday;
        public readonly int StressSamplesToday;

        public FacilityCrowd(int occupantsNow, long stressSumToday, int stressSamplesToday)
        {
            OccupantsNow = occupantsNow;
            StressSumToday = stressSumToday;
            StressSamplesToday = stressSamplesToday;
        }

        /// <summary>
        /// Integer division truncates toward zero; with no samples today the average reads 0 rather
        /// than dividing by zero, so check HasSamples to tell "calm" from "no data".
        /// </summary>
        public int AvgStressToday => StressSamplesToday > 0
            ? (int)(StressSumToday / StressSamplesToday) : 0;

        public bool HasSamples => StressSamplesToday > 0;
    }
}
