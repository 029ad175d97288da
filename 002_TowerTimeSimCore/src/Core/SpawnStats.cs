namespace TowerTime.SimCore.Core;

/// <summary>What CreateCohorts needs to make one cohort. Home/Anchor are the
/// FacilityIds that the schedule templates' Home/Work/Shop/... slots resolve to (EntryPoint is specced but
/// templates do not reference it yet - reserved).</summary>
public readonly struct PersonSpec
{
    public readonly Archetype Archetype;
    public readonly PersonClass Class;
    public readonly FacilityId Home;
    public readonly FacilityId Anchor;
    /// <summary>
    /// Carried through, but the schedule templates do not resolve it yet.
    /// </summary>
    public readonly EntryPoint Entry;
    public readonly int ScheduleTemplate;
    public readonly bool PreferDetailed;

    public PersonSpec(Archetype archetype, PersonClass cls, FacilityId home, FacilityId anchor,
        EntryPoint entry, int scheduleTemplate, bool preferDetailed)
    {
        Archetype = archetype;
        Class = cls;
        Home = home;
        Anchor = anchor;
        Entry = entry;
        ScheduleTemplate = scheduleTemplate;
        PreferDetailed = preferDetailed;
    }
}

/// <summary>A live person's state.</summary>
public readonly struct PersonInfo
{
    public readonly PersonId Id;
    public readonly Archetype Archetype;
    public readonly PersonClass Class;
    public readonly FacilityId Home;
    /// <summary>The person's stable workplace/shop/anchor - the
    /// hiring panel's "fired" detection and the person panel's footer read it; None for residents.</summary>
    public readonly FacilityId Anchor;
    public readonly int Floor;
    /// <summary>
    /// Fixed-point position so detailed people can stand between cells; aggregate people have no
    /// position and report zero.
    /// </summary>
    public readonly Fix32 Cell;            // detailed only; Fix32.Zero for aggregates
    public readonly int Stress;
    public readonly ActivityKind Activity;
    /// <summary>The deterministic display-name handle; 0 = generic/aggregate.</summary>
    public readonly int NameId;
    /// <summary>The kept-favorite flag - only favorites make News items.</summary>
    public readonly bool Favorite;

    public PersonInfo(PersonId id, Archetype archetype, PersonClass cls, FacilityId home, FacilityId anchor,
        int floor, Fix32 cell, int stress, ActivityKind activity, int nameId = 0, bool favorite = false)
    {
        Id = id;
        Archetype = archetype;
        Class = cls;
        Home = home;
        Anchor = anchor;
        Floor = floor;
        Cell = cell;
        Stress = stress;
        Activity = activity;
        NameId = nameId;
        Favorite = favorite;
    }
}

/// <summary>Population totals.</summary>
public readonly struct PopulationCounts
{
    /// <summary>
    /// Total is taken to be Detailed plus Aggregate, and each of the class counts to be drawn from
    /// that same total.
    /// </summary>
    public readonly int Total;
    public readonly int Detailed;
    public readonly int Aggregate;
    public readonly int Workers;
    public readonly int Guests;
    public readonly int Residents;
    public readonly int Staff;
    public readonly int Visitors;

    public PopulationCounts(int total, int detailed, int aggregate, int workers, int guests,
        int residents, int staff, int visitors)
    {
        Total = total;
        Detailed = detailed;
        Aggregate = aggregate;
        Workers = workers;
        Guests = guests;
        Residents = residents;
        Staff = staff;
        Visitors = visitors;
    }
}
