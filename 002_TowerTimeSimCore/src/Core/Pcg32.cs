namespace TowerTime.SimCore.Core
{
    // ---------------------------------------------------------------
    // PCG-XSH-RR 32 — sim-specific stream. Bit-exact across runtimes
    // and save format versions (the RNG algo is fixed; changing
    // it invalidates replays).
    //
    // Streams: one object per (purpose, entity) — see RngStream. No
    // Unity.Mathematics.Random, no System.Random, no static instances.
    // ---------------------------------------------------------------
    public sealed class Pcg32
    {
        private const ulong Multiplier = 6364136223846793005UL;

        private ulong _state;
        private ulong _inc;

        // Standard pcg32_srandom initialization: bump state, fold seed in.
        public Pcg32(ulong seed, ulong sequence)
        {
            // Shifting and setting the low bit keeps the increment odd. Bit 63 of sequence is
            // dropped, so sequences that differ only there give the same stream.
            _inc = (sequence << 1) | 1UL;
            _state = 0UL;
            // The order is step, add seed, step. Changing it changes every seeded stream.
            NextUInt();
            _state += seed;
            NextUInt();
        }

        // Exact-state restore (save/load) — bypasses re-seeding.
        private Pcg32(ulong state, ulong inc, bool raw)
        {
            _state = state;
            _inc = inc;
        }

        // Rebuild a stream from its 16-byte saved state.
        public static Pcg32 FromSavedState(ulong state, ulong inc)
        {
            // inc must come from IncForSave, not a sequence value, because it is stored already
            // shifted.
            return new Pcg32(state, inc, true);
        }

        public ulong StateForSave { get { return _state; } }
        public ulong IncForSave { get { return _inc; } }

        public uint NextUInt()
        {
            ulong old = _state;
            _state = old * Multiplier + _inc;
            uint xorshifted = (uint)(((old >> 18) ^ old) >> 27);
            int rot = (int)(old >> 59);
            return (xorshifted >> rot) | (xorshifted << ((-rot) & 31));
        }

        // Unbiased bounded int via rejection (no modulo skew).
        public int NextInt(int maxExclusive)
        {
            uint bound = (uint)maxExclusive;
            // threshold is 2^32 mod bound, and rejecting r below it leaves an exact multiple of
            // bound. For bound 3, only r = 0 is rejected. maxExclusive must be positive.
            uint threshold = unchecked((uint)(-bound)) % bound;
            uint r;
            do { r = NextUInt(); } while (r < threshold);
            return (int)(r % bound);
        }

        public int Range(int minInclusive, int maxExclusive) // Range(a,b) == a + NextInt(b-a)
        {
            return minInclusive + NextInt(maxExclusive - minInclusive);
        }

        // Chance as integer percent-style odds: Chance(num, den) true with p = num/den.
        public bool Chance(int num, int den)
        {
            // Always draws, even when num <= 0 or num >= den, so the stream position doesn't
            // depend on the odds.
            return NextInt(den) < num;
        }

        // [0,1) deterministic fix32 — top 16 random bits interpreted as a
        // fraction.
        public Fix32 NextFix01()
        {
            return Fix32.FromRaw((int)(NextUInt() >> 16));
        }

        // Stable string -> stream tag (content ids, purpose seeds).
        public static ulong HashName(string name)
        {
            ulong h = 0xcbf29ce484222325UL;
            for (int i = 0; i < name.Length; i++)
            {
                h ^= name[i];
                h *= 0x100000001b3UL;
            }
            return h;
        }
    }
}
