using System;

namespace TowerTime.SimCore.Core
{
    /// <summary>Stable facility instance id. Zero is the "none" sentinel.</summary>
    public readonly struct FacilityId : IEquatable<FacilityId>, IComparable<FacilityId>
    {
        public readonly int Value;
        public FacilityId(int value) { Value = value; }

        public static readonly FacilityId None = new FacilityId(0);
        public bool IsNone => Value == 0;

        public bool Equals(FacilityId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is FacilityId id && id.Value == Value;
        public override int GetHashCode() => Value;
        public int CompareTo(FacilityId other) => Value.CompareTo(other.Value);
        public static bool operator ==(FacilityId a, FacilityId b) => a.Value == b.Value;
        public static bool operator !=(FacilityId a, FacilityId b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "F:none" : $"F:{Value}";
    }

    /// <summary>Stable detailed-person id (separate from the transient detail-pool slot).</summary>
    public readonly struct PersonId : IEquatable<PersonId>, IComparable<PersonId>
    {
        public readonly int Value;
        public PersonId(int value) { Value = value; }

        public static readonly PersonId None = new PersonId(0);
        public bool IsNone => Value == 0;

        public bool Equals(PersonId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is PersonId id && id.Value == Value;
        public override int GetHashCode() => Value;
        public int CompareTo(PersonId other) => Value.CompareTo(other.Value);
        public static bool operator ==(PersonId a, PersonId b) => a.Value == b.Value;
        public static bool operator !=(PersonId a, PersonId b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "P:none" : $"P:{Value}";
    }

    /// <summary>Stable elevator-shaft instance id (vertical column across a contiguous floor range).</summary>
    public readonly struct ShaftId : IEquatable<ShaftId>, IComparable<ShaftId>
    {
        public readonly int Value;
        public ShaftId(int value) { Value = value; }

        public static readonly ShaftId None = new ShaftId(0);
        public bool IsNone => Value == 0;

        public bool Equals(ShaftId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is ShaftId id && id.Value == Value;
        public override int GetHashCode() => Value;
        public int CompareTo(ShaftId other) => Value.CompareTo(other.Value);
        public static bool operator ==(ShaftId a, ShaftId b) => a.Value == b.Value;
        public static bool operator !=(ShaftId a, ShaftId b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "S:none" : $"S:{Value}";
    }

    /// <summary>Stable transit-piece instance id.</summary>
    public readonly struct TransitPieceId : IEquatable<TransitPieceId>, IComparable<TransitPieceId>
    {
        public readonly int Value;
        public TransitPieceId(int value) { Value = value; }

        public static readonly TransitPieceId None = new TransitPieceId(0);
        public bool IsNone => Value == 0;

        public bool Equals(TransitPieceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is TransitPieceId id && id.Value == Value;
        public override int GetHashCode() => Value;
        public int CompareTo(TransitPieceId other) => Value.CompareTo(other.Value);
        public static bool operator ==(TransitPieceId a, TransitPieceId b) => a.Value == b.Value;
        public static bool operator !=(TransitPieceId a, TransitPieceId b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "T:none" : $"T:{Value}";
    }

    /// <summary>Stable cohort (group-of-people) id.</summary>
    public readonly struct CohortId : IEquatable<CohortId>, IComparable<CohortId>
    {
        public readonly int Value;
        public CohortId(int value) { Value = value; }

        public static readonly CohortId None = new CohortId(0);
        public bool IsNone => Value == 0;

        public bool Equals(CohortId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is CohortId id && id.Value == Value;
        public override int GetHashCode() => Value;
        public int CompareTo(CohortId other) => Value.CompareTo(other.Value);
        public static bool operator ==(CohortId a, CohortId b) => a.Value == b.Value;
        public static bool operator !=(CohortId a, CohortId b) => a.Value != b.Value;
        public override string ToString() => IsNone ? "C:none" : $"C:{Value}";
    }
}
