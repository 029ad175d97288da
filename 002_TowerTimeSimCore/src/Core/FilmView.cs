namespace TowerTime.SimCore.Core;

/// <summary>021-programming - the theater selection panel's "Film" tab (DD-016): what's on, the audience
/// mix, and whether the deal is fresh. Read-only, tiny struct (on demand, Decision).</summary>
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
