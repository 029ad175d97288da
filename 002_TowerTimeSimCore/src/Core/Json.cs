using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TowerTime.SimCore.Core
{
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
        private readonly Dictionary<string, JsonValue> _map = new Dictionary<string, JsonValue>();
        private readonly List<string> _keys = new List<string>();

        public IReadOnlyList<string> Keys => _keys;
        public int Count => _keys.Count;
        /// <summary>
        /// A repeated key overwrites the value but keeps its first position, so later duplicates in
        /// parsed text win.
        /// </summary>
        public void Add(string key, JsonValue value) { if (!_map.ContainsKey(key)) _keys.Add(key); _map[key] = value; }
        public JsonValue Get(string key) => _map.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// Missing keys and values of the wrong type both fall back to the default, so a typo in a
        /// key or type is silent.
        /// </summary>
        public string GetString(string key, string def) => Get(key) is JsonString s ? s.Value : def;
        public long GetLong(string key, long def) => Get(key) is JsonNumber n ? n.Long : def;
        public int GetInt(string key, int def) => Get(key) is JsonNumber n ? checked((int)n.Long) : def;
        public bool GetBool(string key, bool def) => Get(key) is JsonBool b ? b.Value : def;
        public JsonArray GetArray(string key) => Get(key) as JsonArray;

        internal override void Write(StringBuilder sb, int indent)
        {
            if (_keys.Count == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            int next = indent >= 0 ? indent + 1 : -1;
            for (int i = 0; i < _keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                if (indent >= 0) NewlinePad(sb, next);
                Json.WriteString(sb, _keys[i]);
                sb.Append(indent >= 0 ? ": " : ":");
                _map[_keys[i]].Write(sb, next);
            }
            if (indent >= 0) NewlinePad(sb, indent);
            sb.Append('}');
        }
    }

    public sealed class JsonArray : JsonValue
    {
        private readonly List<JsonValue> _items = new List<JsonValue>();

        public int Count => _items.Count;
        public JsonValue this[int i] => _items[i];
        public void Add(JsonValue v) => _items.Add(v);
        public void AddObject(JsonObject o) => _items.Add(o);
        public void AddLong(long v) => _items.Add(new JsonNumber(v));

        internal override void Write(StringBuilder sb, int indent)
        {
            if (_items.Count == 0) { sb.Append("[]"); return; }
            sb.Append('[');
            int next = indent >= 0 ? indent + 1 : -1;
            for (int i = 0; i < _items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                if (indent >= 0) NewlinePad(sb, next);
                _items[i].Write(sb, next);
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
        public JsonNumber(long value) { Long = value; }
        internal override void Write(StringBuilder sb, int indent) => sb.Append(Long.ToString(CultureInfo.InvariantCulture));
    }

    public sealed class JsonBool : JsonValue
    {
        public readonly bool Value;
        public JsonBool(bool value) { Value = value; }
        internal override void Write(StringBuilder sb, int indent) => sb.Append(Value ? "true" : "false");
    }

    public sealed class JsonNull : JsonValue
    {
        public static readonly JsonNull Instance = new JsonNull();
        internal override void Write(StringBuilder sb, int indent) => sb.Append("null");
    }

    public static class Json
    {
        public static JsonValue Parse(string text)
        {
            var p = new Parser(text);
            p.SkipWhitespace();
            var v = p.ParseValue();
            p.SkipWhitespace();
            if (p.Pos != p.Text.Length) throw new FormatException("Trailing JSON content at index " + p.Pos);
            return v;
        }

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            // Other control characters are written unescaped, which strict parsers reject.
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            sb.Append('"');
        }

        private sealed class Parser
        {
            public readonly string Text;
            public int Pos;

            public Parser(string text) { Text = text; Pos = 0; }

            public void SkipWhitespace()
            {
                while (Pos < Text.Length && (Text[Pos] == ' ' || Text[Pos] == '\n' || Text[Pos] == '\r' || Text[Pos] == '\t')) Pos++;
            }

            public JsonValue ParseValue()
            {
                // Any text not recognised as another value falls through to number parsing, which
                // reports the bad character.
                if (Pos >= Text.Length) throw new FormatException("Unexpected end of JSON");
                char c = Text[Pos];
                if (c == '{') return ParseObject();
                if (c == '[') return ParseArray();
                if (c == '"') return new JsonString(ParseStringLiteral());
                if (c == 't' && Match("true")) return new JsonBool(true);
                if (c == 'f' && Match("false")) return new JsonBool(false);
                if (c == 'n' && Match("null")) return JsonNull.Instance;
                return ParseNumber();
            }

            private JsonObject ParseObject()
            {
                var obj = new JsonObject();
                Pos++; // '{'
                SkipWhitespace();
                if (Pos < Text.Length && Text[Pos] == '}') { Pos++; return obj; }
                while (true)
                {
                    SkipWhitespace();
                    string key = ParseStringLiteral();
                    SkipWhitespace();
                    Expect(':');
                    SkipWhitespace();
                    obj.Add(key, ParseValue());
                    SkipWhitespace();
                    if (Pos < Text.Length && Text[Pos] == ',') { Pos++; continue; }
                    Expect('}');
                    return obj;
                }
            }

            private JsonArray ParseArray()
            {
                var arr = new JsonArray();
                Pos++; // '['
                SkipWhitespace();
                if (Pos < Text.Length && Text[Pos] == ']') { Pos++; return arr; }
                while (true)
                {
                    SkipWhitespace();
                    arr.Add(ParseValue());
                    SkipWhitespace();
                    if (Pos < Text.Length && Text[Pos] == ',') { Pos++; continue; }
                    Expect(']');
                    return arr;
                }
            }

            private string ParseStringLiteral()
            {
                Expect('"');
                var sb = new StringBuilder();
                while (true)
                {
                    if (Pos >= Text.Length) throw new FormatException("Unterminated string");
                    char c = Text[Pos++];
                    if (c == '"') return sb.ToString();
                    if (c == '\\')
                    {
                        if (Pos >= Text.Length) throw new FormatException("Bad escape");
                        char e = Text[Pos++];
                        switch (e)
                        {
                            case 'n': sb.Append('\n'); break;
                            case 'r': sb.Append('\r'); break;
                            case 't': sb.Append('\t'); break;
                            case 'u':
                                if (Pos + 4 > Text.Length) throw new FormatException("Bad \\u escape");
                                // A malformed hex escape throws FormatException from Convert.
                                sb.Append((char)Convert.ToInt32(Text.Substring(Pos, 4), 16));
                                Pos += 4;
                                break;
                            // Unknown escapes keep the escaped character, so \b and \f yield 'b'
                            // and 'f', not control characters.
                            default: sb.Append(e); break; // " \ / b f
                        }
                    }
                    else sb.Append(c);
                }
            }

            private JsonValue ParseNumber()
            {
                int start = Pos;
                bool isFloat = false;
                if (Pos < Text.Length && (Text[Pos] == '-' || Text[Pos] == '+')) Pos++;
                while (Pos < Text.Length)
                {
                    char c = Text[Pos];
                    if (c >= '0' && c <= '9') { Pos++; continue; }
                    // Fractions and exponents are rounded to the nearest long, half to even, so
                    // 2.5 gives 2 and 1e2 gives 100. Stray signs are consumed too, and then
                    // double.Parse throws.
                    if (c == '.' || c == 'e' || c == 'E' || c == '-' || c == '+') { isFloat = true; Pos++; continue; }
                    break;
                }
                if (Pos == start) throw new FormatException("Unexpected character '" + Text[start] + "' at " + start);
                string s = Text.Substring(start, Pos - start);
                // Fractional values are rounded so the model only ever holds integers.
                if (isFloat) return new JsonNumber((long)Math.Round(double.Parse(s, CultureInfo.InvariantCulture)));
                return new JsonNumber(long.Parse(s, CultureInfo.InvariantCulture));
            }

            private void Expect(char c)
            {
                if (Pos >= Text.Length || Text[Pos] != c) throw new FormatException("Expected '" + c + "' at index " + Pos);
                Pos++;
            }

            private bool Match(string word)
            {
                // Only the prefix is matched, so "trueX" parses as true and the trailing text
                // causes a later error.
                if (Text.Length - Pos >= word.Length && Text.Substring(Pos, word.Length) == word) { Pos += word.Length; return true; }
                return false;
            }
        }
    }
}
