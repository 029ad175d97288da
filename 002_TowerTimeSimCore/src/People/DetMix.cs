namespace TowerTime.SimCore.People
{
    // Order-free keyed randomness. Each roll is a counter rather than a
    // stream, so replaying a day drains nothing.
    internal static class DetMix
    {
        private const ulong Gamma = unchecked((ulong)-7046029254386353131); // 0x9E3779B97F4A7C15

        private static ulong Step(ulong z)
        {
            z ^= z >> 30; z *= 0xBF58476D1CE4E5B9UL;
            z ^= z >> 27; z *= 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return z;
        }

        /// <summary>
        /// Each argument is folded in with its own offset and a further Step, so swapping a and b
        /// gives a different result.
        /// </summary>
        internal static ulong Mix(ulong seed, ulong a, ulong b) =>
            Step(Step(Step(seed + Gamma) + Gamma * (a + 7146057691288625177UL)) + Gamma * (b + Gamma));

        /// <summary>
        /// spanExclusive must be positive; zero divides by zero.
        /// </summary>
        internal static int Below(ulong seed, ulong a, ulong b, int spanExclusive) =>
            (int)(Mix(seed, a, b) % (ulong)spanExclusive);

        internal static int Range(ulong seed, ulong a, ulong b, int min, int maxInclusive) =>
            min + Below(seed, a, b, maxInclusive - min + 1);

        // (day << 32) ^ (window << 8) ^ salt.
        internal static ulong Key(int dayIndex, int windowIndex, uint salt) =>
            ((ulong)(uint)dayIndex << 32) ^ ((ulong)(uint)windowIndex << 8) ^ salt;
    }
}
