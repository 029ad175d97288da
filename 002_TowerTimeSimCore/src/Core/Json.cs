using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TowerTime.SimCore.Core
{
    // ---------------------------------------------------------------
    // JsonValue — the parsed view of a document. The same hierarchy
    // is used for save state AND content definitions.
    // Insertion order is preserved for objects (arrays anyway) so
    // re-serialization and hashing are deterministic; IL2CPP dict
    // enumeration order must never leak into outputs.
    // ---------------------------------------------------------------

    /// <summary>
    /// Minimal dependency-free JSON value model + recursive-descent parser + serializer.
    /// SimCore must compile without Unity, and numeric save data stays integral
    /// (no float round-trip risk on fingerprints).
    /// </summary>
    public abstract class JsonValue
    {
        internal abstract void Write(StringBuilder sb, int indent);

        public JsonObject AsObject() => (JsonObject)this;
        public JsonArray AsArray() => (JsonArray)this;
        public long AsLong() => ((JsonNumber)this).Long;
        /// <summary>
        /// Throws OverflowException when the number does not fit in an int, rather than wrapping.
        /// </summary>
        public int AsInt() => checked((int)((JsonNumber)this).Long);
        public bool AsBool() => ((JsonBool)this).Value;
        public string AsString() => ((JsonString)this).Value;

        public string ToJsonString(bool indent = false)
        {
            var sb = new StringBuilder(256);
            // An indent of -1 means compact output with no newlines.
            Write(sb, indent ? 0 : -1);
            return sb.ToString();
        }

        protected static void NewlinePad(StringBuilder sb, int indent)
        {
            sb.Append('\n');
            for (int i = 0; i < indent; i++) sb.Append("  ");
        }
    }

    public sealed class JsonObject : JsonValue
    {
        /// <summary>
        /// Entries in insertion order. Write and Items walk this list, so output order follows Add
        /// order and never dictionary order.
        /// </summary>
        private readonly List<KeyValuePair<string, JsonValue>> _items =
            new List<KeyValuePair<string, JsonValue>>();
        /// <summary>
        /// Maps each key to its position in _items. Comparison is ordinal, so keys that differ only
        /// in case are distinct.
        /// </summary>
        private readonly Dictionary<string, int> _index =
            new Dictionary<string, int>(StringComparer.Ordinal);

        public int Count { get { return _items.Count; } }
        public IReadOnlyList<KeyValuePair<string, JsonValue>> Items { get { return _items; } }

        /// <summary>
        /// A repeated key throws instead of overwriting, so the index and the list never disagree.
        /// The parser adds through here, so a document with a duplicate key fails to parse.
        /// </summary>
        public JsonObject Add(string key, JsonValue value)
        {
            if (_index.ContainsKey(key)) throw new InvalidOperationException("duplicate key '" + key + "'");
            _index.Add(key, _items.Count);
            _items.Add(new KeyValuePair<string, JsonValue>(key, value));
            return this;
        }
        public JsonObject Add(string key, long value) { return Add(key, new JsonNumber(value)); }
        public JsonObject Add(string key, int value) { return Add(key, new JsonNumber(value)); }
        public JsonObject Add(string key, bool value) { return Add(key, new JsonBool(value)); }
        public JsonObject Add(string key, string value) { return Add(key, new JsonString(value)); }

        /// <summary>
        /// On a miss, value is JsonNull.Instance rather than null, so callers can use it without a
        /// null check.
        /// </summary>
        public bool TryGet(string key, out JsonValue value)
        {
            int idx;
            if (_index.TryGetValue(key, out idx)) { value = _items[idx].Value; return true; }
            value = JsonNull.Instance;
            return false;
        }
        /// <summary>
        /// Unlike TryGet and the typed getters, a missing key throws KeyNotFoundException here.
        /// </summary>
        public JsonValue this[string key]
        {
            get
            {
                int idx;
                if (!_index.TryGetValue(key, out idx)) throw new KeyNotFoundException("json key '" + key + "' missing");
                return _items[idx].Value;
            }
        }
        public bool Has(string key) { return _index.ContainsKey(key); }

        // Typed accessors with defaults — content authors omit fields.
        public long GetLong(string key, long fallback = 0)
        {
            JsonValue v; JsonNumber n;
            // A present key holding a non-number yields the fallback, not an error. A fractional
            // number is truncated toward zero, e.g. 2.9 gives 2.
            if (TryGet(key, out v) && (n = v as JsonNumber) != null) return n.Long;
            return fallback;
        }
        /// <summary>
        /// Throws OverflowException when the value is outside int range, e.g. 3000000000. The
        /// fallback goes through the same check.
        /// </summary>
        public int GetInt(string key, int fallback = 0) { return checked((int)GetLong(key, fallback)); }
        public bool GetBool(string key, bool fallback = false)
        {
            JsonValue v; JsonBool b;
            if (TryGet(key, out v) && (b = v as JsonBool) != null) return b.Value;
            return fallback;
        }
        public string GetString(string key, string fallback = "")
        {
            JsonValue v; JsonString s;
            if (TryGet(key, out v) && (s = v as JsonString) != null) return s.Value;
            return fallback;
        }
        /// <summary>
        /// Returns null both when the key is absent and when it holds another type.
        /// </summary>
        public JsonObject GetObject(string key) { JsonValue v; return TryGet(key, out v) ? v as JsonObject : null; }
        public JsonArray GetArray(string key) { JsonValue v; return TryGet(key, out v) ? v as JsonArray : null; }

        /// <summary>
        /// An indent of -1 writes compact output. An indent of 0 or more puts each entry on its own
        /// line, one level deeper than the braces.
        /// </summary>
        internal override void Write(StringBuilder sb, int indent)
        {
            // An empty object stays "{}" even in indented mode, with no inner newline.
            if (_items.Count == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                if (indent >= 0) NewlinePad(sb, indent + 1);
                Json.WriteString(sb, _items[i].Key);
                sb.Append(':');
                if (indent >= 0) sb.Append(' ');
                // -1 propagates unchanged, so compact mode applies to the whole subtree.
                _items[i].Value.Write(sb, indent >= 0 ? indent + 1 : -1);
            }
            if (indent >= 0) NewlinePad(sb, indent);
            sb.Append('}');
        }
    }

    public sealed class JsonArray : JsonValue
    {
        private readonly List<JsonValue> _items = new List<JsonValue>();

        public int Count { get { return _items.Count; } }
        public IReadOnlyList<JsonValue> Items { get { return _items; } }
        public JsonValue this[int i] { get { return _items[i]; } }

        public JsonArray Add(JsonValue v) { _items.Add(v); return this; }
        public JsonArray Add(long v) { _items.Add(new JsonNumber(v)); return this; }
        public JsonArray Add(int v) { _items.Add(new JsonNumber(v)); return this; }
        public JsonArray Add(string v) { _items.Add(new JsonString(v)); return this; }

        /// <summary>
        /// Same layout rules as JsonObject.Write: -1 is compact, and an empty array prints as "[]".
        /// </summary>
        internal override void Write(StringBuilder sb, int indent)
        {
            if (_items.Count == 0) { sb.Append("[]"); return; }
            sb.Append('[');
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                if (indent >= 0) NewlinePad(sb, indent + 1);
                _items[i].Write(sb, indent >= 0 ? indent + 1 : -1);
            }
            if (indent >= 0) NewlinePad(sb, indent);
            sb.Append(']');
        }
    }

    public sealed class JsonString : JsonValue
    {
        public readonly string Value;
        public JsonString(string value) { Value = value; }
        internal override void Write(StringBuilder sb, int indent) => Json.WriteString(sb, Value);
    }

    public sealed class JsonNumber : JsonValue
    {
        public readonly long Long;
        public readonly double Double;
        public readonly bool IsInteger;

        public JsonNumber(long value) { Long = value; Double = value; IsInteger = true; }
        /// <summary>
        /// All fractional or exponent text lands here, so IsInteger is false even for whole values
        /// like 3.0. Long holds the value truncated toward zero.
        /// </summary>
        public JsonNumber(double value) { Double = value; Long = (long)value; IsInteger = false; }
        internal override void Write(StringBuilder sb, int indent) => sb.Append(Long.ToString(CultureInfo.InvariantCulture));
    }

    public sealed class JsonBool : JsonValue
    {
        public readonly bool Value;
        public JsonBool(bool value) { Value = value; }
        internal override void Write(StringBuilder sb, int indent) { sb.Append(Value ? "true" : "false"); }
    }

    public sealed class JsonNull : JsonValue
    {
        public static readonly JsonNull Instance = new JsonNull();
        private JsonNull() { }
        internal override void Write(StringBuilder sb, int indent) { sb.Append("null"); }
    }

    // ---------------------------------------------------------------
    // Recursive-descent JSON parser. Strict enough for our own data,
    // forgiving for hand-authored content (validated downstream by
    // ContentLoader). Throws FormatException with position on error.
    // ---------------------------------------------------------------

    public static class Json
    {
        /// <summary>
        /// Throws FormatException for empty or whitespace-only text, and for anything but
        /// whitespace after the first value.
        /// </summary>
        public static JsonValue Parse(string text)
        {
            int pos = 0;
            JsonValue v = ParseValue(text, ref pos);
            SkipWs(text, ref pos);
            if (pos != text.Length) throw new FormatException("trailing characters at " + pos);
            return v;
        }

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            // Other control characters are written as \u escapes.
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            }
            sb.Append('"');
        }

        private static JsonValue ParseValue(string s, ref int p)
        {
            SkipWs(s, ref p);
            if (p >= s.Length) throw new FormatException("unexpected end");
            char c = s[p];
            switch (c)
            {
                case '{': return ParseObject(s, ref p);
                case '[': return ParseArray(s, ref p);
                case '"': return new JsonString(ParseString(s, ref p));
                case 't': Expect(s, ref p, "true"); return new JsonBool(true);
                case 'f': Expect(s, ref p, "false"); return new JsonBool(false);
                case 'n': Expect(s, ref p, "null"); return JsonNull.Instance;
                // Any other leading character goes to ParseNumber, whose parse call raises
                // FormatException for non-numeric text.
                default: return ParseNumber(s, ref p);
            }
        }

        private static JsonObject ParseObject(string s, ref int p)
        {
            JsonObject obj = new JsonObject();
            p++; // '{'
            SkipWs(s, ref p);
            // Only '}' or a string may follow '{'. A comma just before '}' fails because
            // ParseString then sees '}'.
            if (p < s.Length && s[p] == '}') { p++; return obj; }
            while (true)
            {
                SkipWs(s, ref p);
                string key = ParseString(s, ref p);
                SkipWs(s, ref p);
                if (p >= s.Length || s[p] != ':') throw new FormatException("expected ':' at " + p);
                p++;
                JsonValue val = ParseValue(s, ref p);
                obj.Add(key, val);
                SkipWs(s, ref p);
                if (p >= s.Length) throw new FormatException("unterminated object");
                if (s[p] == ',') { p++; continue; }
                if (s[p] == '}') { p++; return obj; }
                throw new FormatException("expected ',' or '}' at " + p);
            }
        }

        private static JsonArray ParseArray(string s, ref int p)
        {
            JsonArray arr = new JsonArray();
            p++; // '['
            SkipWs(s, ref p);
            // A comma just before ']' also fails: ParseValue hands ']' to ParseNumber, which
            // cannot parse the empty text.
            if (p < s.Length && s[p] == ']') { p++; return arr; }
            while (true)
            {
                arr.Add(ParseValue(s, ref p));
                SkipWs(s, ref p);
                if (p >= s.Length) throw new FormatException("unterminated array");
                if (s[p] == ',') { p++; continue; }
                if (s[p] == ']') { p++; return arr; }
                throw new FormatException("expected ',' or ']' at " + p);
            }
        }

        private static string ParseString(string s, ref int p)
        {
            if (p >= s.Length || s[p] != '"') throw new FormatException("expected string at " + p);
            p++;
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                if (p >= s.Length) throw new FormatException("unterminated string");
                char c = s[p++];
                if (c == '"') return sb.ToString();
                if (c == '\\')
                {
                    if (p >= s.Length) throw new FormatException("unterminated string");
                    char e = s[p++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Reads exactly four hex digits as one UTF-16 unit. A surrogate pair
                            // arrives as two escapes and is rebuilt unit by unit.
                            if (p + 4 > s.Length) throw new FormatException("unterminated string");
                            sb.Append((char)Convert.ToInt32(s.Substring(p, 4), 16));
                            p += 4;
                            break;
                        default: throw new FormatException("bad escape '\\" + e + "'");
                    }
                }
                else sb.Append(c);
            }
        }

        private static JsonValue ParseNumber(string s, ref int p)
        {
            int start = p;
            // A leading '+' is accepted as well as '-'.
            if (p < s.Length && (s[p] == '-' || s[p] == '+')) p++;
            bool isInt = true;
            while (p < s.Length)
            {
                char c = s[p];
                if (c >= '0' && c <= '9') { p++; continue; }
                // Signs are consumed anywhere so that exponents like 1e-5 scan as one token. Only
                // '.', 'e' and 'E' clear isInt.
                if (c == '.' || c == 'e' || c == 'E' || c == '-' || c == '+')
                {
                    if (c == '.' || c == 'e' || c == 'E') isInt = false;
                    p++;
                    continue;
                }
                break;
            }
            string text = s.Substring(start, p - start);
            long lv;
            // Integer text too large for long falls back to double. For example,
            // 9223372036854775808 becomes a non-integer JsonNumber.
            if (isInt && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out lv))
                return new JsonNumber(lv);
            double d = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return new JsonNumber(d);
        }

        private static void Expect(string s, ref int p, string word)
        {
            // The match is exact and case-sensitive, so "True" fails.
            if (p + word.Length > s.Length || string.CompareOrdinal(s, p, word, 0, word.Length) != 0)
                throw new FormatException("expected '" + word + "' at " + p);
            p += word.Length;
        }

        /// <summary>
        /// Only space, tab, LF and CR are skipped. Any other whitespace character is a parse error.
        /// </summary>
        private static void SkipWs(string s, ref int p)
        {
            while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\n' || s[p] == '\r')) p++;
        }
    }
}
