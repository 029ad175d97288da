namespace TowerTime.SimCore.Core;

/// <summary>The theater selection panel's "Film" tab: what's on, the audience
/// mix, and whether the deal is fresh. Read-only, tiny struct (on demand).</summary>
public readonly struct FilmView
{
    public readonly bool HasFilm;
    public readonly string Title;
    public readonly bool IsNewRelease;
    public readonly bool Fresh;
    /// <summary>Today's current-vs-advance audience re-split, 0..100 (the live attendance controls this).</summary>
    public readonly int AudiencePercent;

    public FilmView(bool hasFilm, string title, bool isNewRelease, bool fresh, int audiencePercent)
    {
        HasFilm = hasFilm;
        Title = title;
        IsNewRelease = isNewRelease;
        Fresh = fresh;
        AudiencePercent = audiencePercent;
    }
}
