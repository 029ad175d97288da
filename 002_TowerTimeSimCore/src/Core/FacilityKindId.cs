/*
 * Wraps an integer index as a typed facility-kind identifier; equality, hashing and ordering all
 * use that index alone.
 */
using System;

namespace TowerTime.SimCore.Core
{
    public readonly struct FacilityKindId : IEquatable<FacilityKindId>, IComparable<FacilityKindId>
    {
        public static readonly FacilityKindId None = new FacilityKindId(-1);

        public readonly int Index;

        public FacilityKindId(int index) => Index = index;

        /// <summary>
        /// Any negative index counts as none, so new FacilityKindId(-5).IsNone is true even though
        /// it is not equal to None, whose index is -1.
        /// </summary>
        public bool IsNone => Index < 0;

        public bool Equals(FacilityKindId other) => Index == other.Index;
        public override bool Equals(object obj) => obj is FacilityKindId o && o.Index == Index;
        public override int GetHashCode() => Index;
        public int CompareTo(FacilityKindId other) => Index.CompareTo(other.Index);

        public static bool operator ==(FacilityKindId a, FacilityKindId b) => a.Index == b.Index;
        public static bool operator !=(FacilityKindId a, FacilityKindId b) => a.Index != b.Index;
        public override string ToString() => IsNone ? "K:none" : $"K:{Index}";
    }
}
