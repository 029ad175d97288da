using System;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// Q16.16 fixed point. Sim truth never uses Unity float on the fingerprint path;
    /// only Unity adapters convert to float at the view boundary.
    /// </summary>
    public readonly struct Fix32 : IEquatable<Fix32>, IComparable<Fix32>
    {
        /// <summary>
        /// The raw value is the real value times 65536; for example, 1.5 is stored as 98304.
        /// </summary>
        public readonly int Raw;
        public const int FracBits = 16;
        public const int RawOne = 1 << FracBits;

        private Fix32(int raw) { Raw = raw; }

        public static readonly Fix32 Zero = default;
        public static readonly Fix32 One = FromRaw(RawOne);
        public static readonly Fix32 Half = FromRaw(RawOne / 2);
        public static readonly Fix32 MaxValue = FromRaw(int.MaxValue);
        public static readonly Fix32 MinValue = FromRaw(int.MinValue);

        public static Fix32 FromRaw(int raw) => new Fix32(raw);
        /// <summary>
        /// Overflows silently outside about ±32767.
        /// </summary>
        public static Fix32 FromInt(int value) => new Fix32(value << FracBits);

        /// <summary>num/den with truncation toward zero. den must be non-zero.</summary>
        public static Fix32 FromRatio(int num, int den) => new Fix32((int)(((long)num << FracBits) / den));

        /// <summary>Thousandths, e.g. FromMilli(35) == 35/1000.</summary>
        public static Fix32 FromMilli(int milli) => new Fix32((int)(((long)milli << FracBits) / 1000));

        /// <summary>
        /// The arithmetic shift rounds toward negative infinity, so -0.5 floors to -1.
        /// </summary>
        public int FloorToInt() => Raw >> FracBits;
        /// <summary>
        /// Can overflow for values near MaxValue.
        /// </summary>
        public int CeilToInt() => (Raw + RawOne - 1) >> FracBits;
        /// <summary>
        /// Halves round upward: 2.5 becomes 3 and -2.5 becomes -2.
        /// </summary>
        public int RoundToInt() => (Raw + (RawOne / 2)) >> FracBits;
        public Fix32 Frac() => FromRaw(Raw & (RawOne - 1));

        /// <summary>
        /// Addition, subtraction and integer scaling wrap on overflow without any check.
        /// </summary>
        public static Fix32 operator +(Fix32 a, Fix32 b) => new Fix32(a.Raw + b.Raw);
        public static Fix32 operator -(Fix32 a, Fix32 b) => new Fix32(a.Raw - b.Raw);
        public static Fix32 operator -(Fix32 a) => new Fix32(-a.Raw);

        /// <summary>Truncates toward -infinity after the 64-bit product; exact for in-range operands.</summary>
        public static Fix32 operator *(Fix32 a, Fix32 b)
            => new Fix32((int)(((long)a.Raw * b.Raw) >> FracBits));

        public static Fix32 operator /(Fix32 a, Fix32 b)
            => new Fix32((int)(((long)a.Raw << FracBits) / b.Raw));

        public static Fix32 operator *(Fix32 a, int b) => new Fix32(a.Raw * b);

        /// <summary>Scalar division by a non-zero int.</summary>
        public static Fix32 operator /(Fix32 a, int b) => new Fix32(a.Raw / b);

        public static bool operator <(Fix32 a, Fix32 b) => a.Raw < b.Raw;
        public static bool operator >(Fix32 a, Fix32 b) => a.Raw > b.Raw;
        public static bool operator <=(Fix32 a, Fix32 b) => a.Raw <= b.Raw;
        public static bool operator >=(Fix32 a, Fix32 b) => a.Raw >= b.Raw;
        public static bool operator ==(Fix32 a, Fix32 b) => a.Raw == b.Raw;
        public static bool operator !=(Fix32 a, Fix32 b) => a.Raw != b.Raw;

        public static Fix32 Min(Fix32 a, Fix32 b) => a.Raw <= b.Raw ? a : b;
        public static Fix32 Max(Fix32 a, Fix32 b) => a.Raw >= b.Raw ? a : b;
        /// <summary>
        /// Abs(MinValue) stays MinValue, because negating int.MinValue overflows.
        /// </summary>
        public static Fix32 Abs(Fix32 a) => a.Raw < 0 ? new Fix32(-a.Raw) : a;

        public static Fix32 Clamp(Fix32 v, Fix32 min, Fix32 max)
            => v.Raw < min.Raw ? min : (v.Raw > max.Raw ? max : v);

        /// <summary>Moves current toward target by at most step (step >= 0).</summary>
        public static Fix32 MoveToward(Fix32 current, Fix32 target, Fix32 step)
        {
            // The difference is taken in int, so it can wrap when the two values are more than
            // about 32767 apart.
            int delta = target.Raw - current.Raw;
            // A negative step would move current away from target.
            if (delta > step.Raw) return new Fix32(current.Raw + step.Raw);
            if (delta < -step.Raw) return new Fix32(current.Raw - step.Raw);
            return target;
        }

        public bool Equals(Fix32 other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is Fix32 f && f.Raw == Raw;
        public override int GetHashCode() => Raw;
        public int CompareTo(Fix32 other) => Raw.CompareTo(other.Raw);

        /// <summary>Display/debug only — never feed this back into sim truth.</summary>
        public float ToFloat() => Raw / (float)RawOne;

        public override string ToString()
        {
            // Converts to thousandths, with the shift rounding toward negative infinity. The sign
            // is written on its own, so -0.5 prints "-0.500".
            long milli = ((long)Raw * 1000) >> FracBits;
            return $"{(milli < 0 ? "-" : "")}{Math.Abs(milli / 1000)}.{Math.Abs(milli % 1000):000}";
        }
    }
}
