namespace TowerTime.SimCore.Core
{
    // ---------------------------------------------------------------
    // FNV-1a 64 — used to fold content ids (string) into the numeric
    // FacilityKindId / RoomTypeId / ServiceCueId space, and for the
    // state-hash fold. Stable across runtimes and save versions.
    // ---------------------------------------------------------------
    public static class Fnv
    {
        public static ulong Hash64(string text)
        {
            ulong h = 0xcbf29ce484222325UL;
            for (int i = 0; i < text.Length; i++)
            {
                // Folds whole UTF-16 code units, not UTF-8 bytes, so non-ASCII ids hash
                // differently from byte-wise FNV-1a.
                h ^= text[i];
                h *= 0x100000001b3UL;
            }
            return h;
        }
    }
}
