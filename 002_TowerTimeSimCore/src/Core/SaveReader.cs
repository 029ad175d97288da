using System;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// Fluent writer over a <see cref="JsonObject"/>. Values are int/long/bool/string and Fix32 (as its
    /// raw int — never a float) per the save-format rules.
    /// </summary>
    public sealed class SaveWriter
    {
        public JsonObject Root { get; }
        public SaveWriter() : this(new JsonObject()) { }
        public SaveWriter(JsonObject root) { Root = root; }

        public SaveWriter Int(string key, int v) { Root.Add(key, v); return this; }
        public SaveWriter Long(string key, long v) { Root.Add(key, v); return this; }
        /// <summary>
        /// Stored as its bit pattern in a signed long; SaveReader.ULong casts back, so the round
        /// trip is exact.
        /// </summary>
        public SaveWriter ULong(string key, ulong v) { Root.Add(key, (long)v); return this; }
        public SaveWriter Bool(string key, bool v) { Root.Add(key, v); return this; }
        public SaveWriter Str(string key, string v) { Root.Add(key, v); return this; }
        /// <summary>
        /// Only the raw integer is stored, so the value round-trips bit-exact without float
        /// rounding.
        /// </summary>
        public SaveWriter Fix(string key, Fix32 v) { Root.Add(key, v.Raw); return this; }

        /// <summary>Nested object under <paramref name="key"/>; write its members via the returned writer.</summary>
        public SaveWriter Object(string key) { var o = new JsonObject(); Root.Add(key, o); return new SaveWriter(o); }

        /// <summary>Nested array under <paramref name="key"/>; append entries via the returned array writer.</summary>
        public SaveArrayWriter Array(string key) { var arr = new JsonArray(); Root.Add(key, arr); return new SaveArrayWriter(arr); }

        /// <summary>Plain int[] written as an array (e.g. demand deficits).</summary>
        public SaveWriter IntArray(string key, System.Collections.Generic.IReadOnlyList<int> values)
        {
            var arr = new JsonArray();
            for (int i = 0; i < values.Count; i++) arr.Add(values[i]);
            Root.Add(key, arr);
            return this;
        }

        /// <summary>Array of long values.</summary>
        public SaveWriter LongArray(string key, System.Collections.Generic.IReadOnlyList<long> values)
        {
            var arr = new JsonArray();
            for (int i = 0; i < values.Count; i++) arr.Add(values[i]);
            Root.Add(key, arr);
            return this;
        }
    }

    /// <summary>Append-only wrapper over a <see cref="JsonArray"/> for entries of homogeneous shape.</summary>
    public sealed class SaveArrayWriter
    {
        public JsonArray Root { get; }
        public SaveArrayWriter(JsonArray root) { Root = root; }
        public SaveWriter AddObject() { var o = new JsonObject(); Root.Add(o); return new SaveWriter(o); }
        public SaveArrayWriter AddInt(int v) { Root.Add(v); return this; }
        public SaveArrayWriter AddLong(long v) { Root.Add(v); return this; }
        public SaveArrayWriter AddStr(string v) { Root.Add(v); return this; }
    }

    /// <summary>Fluent reader over a <see cref="JsonObject"/> with explicit defaults for missing keys.</summary>
    public sealed class SaveReader
    {
        public JsonObject Root { get; }
        public SaveReader(JsonObject root) { Root = root; }

        public int Int(string key, int fallback = 0) => Root.GetInt(key, fallback);
        public long Long(string key, long fallback = 0) => Root.GetLong(key, fallback);
        /// <summary>
        /// Checks Has first because the fallback is a ulong and GetLong cannot take it; present
        /// values are cast back from the signed bits.
        /// </summary>
        public ulong ULong(string key, ulong fallback = 0) => Root.Has(key) ? (ulong)Root.GetLong(key) : fallback;
        public bool Bool(string key, bool fallback = false) => Root.GetBool(key, fallback);
        /// <summary>
        /// Missing keys return the empty string, so format checks fail rather than throw.
        /// </summary>
        public string Str(string key, string fallback = "") => Root.GetString(key, fallback);
        /// <summary>
        /// No fallback parameter: a missing key always gives Fix32 raw 0.
        /// </summary>
        public Fix32 Fix(string key) => Fix32.FromRaw(Root.GetInt(key, 0));

        /// <summary>
        /// Returns null when the key is missing; callers must null-check before reading.
        /// </summary>
        public SaveReader? Object(string key) { var o = Root.GetObject(key); return o != null ? new SaveReader(o) : null; }
        public JsonArray? Array(string key) => Root.GetArray(key);

        /// <summary>Entries as ints (values), degrade to []. Order as stored.</summary>
        public int[] IntArray(string key)
        {
            var arr = Root.GetArray(key);
            if (arr == null) return System.Array.Empty<int>();
            var result = new int[arr.Count];
            for (int i = 0; i < arr.Count; i++) result[i] = arr[i].AsInt();
            return result;
        }

        /// <summary>Array of longs, degrade to [].</summary>
        public long[] LongArray(string key)
        {
            var arr = Root.GetArray(key);
            if (arr == null) return System.Array.Empty<long>();
            var result = new long[arr.Count];
            for (int i = 0; i < arr.Count; i++) result[i] = arr[i].AsLong();
            return result;
        }
    }
}
