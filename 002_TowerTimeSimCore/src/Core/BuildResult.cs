namespace TowerTime.SimCore.Core;

/// <summary>Result of a build/extend/demolish/shaft command.</summary>
public readonly struct BuildResult
{
    public readonly bool Ok;
    public readonly BuildFail Fail;
    /// <summary>
    /// Only one of Facility and Shaft is set on success, and both are None on failure.
    /// </summary>
    public readonly FacilityId Facility;      // the new facility for Ok build/extend; None for demolish
    public readonly ShaftId Shaft;            // the new shaft for Ok BuildShaft
    public readonly long Cost;

    private BuildResult(bool ok, BuildFail fail, FacilityId facility, ShaftId shaft, long cost)
    {
        Ok = ok;
        Fail = fail;
        Facility = facility;
        Shaft = shaft;
        Cost = cost;
    }

    public static BuildResult Success(FacilityId id, long cost) => new BuildResult(true, BuildFail.None, id, ShaftId.None, cost);
    public static BuildResult SuccessShaft(ShaftId id, long cost) => new BuildResult(true, BuildFail.None, FacilityId.None, id, cost);
    /// <summary>
    /// Failure always reports zero cost, so a refused command charges nothing.
    /// </summary>
    public static BuildResult Failure(BuildFail fail) => new BuildResult(false, fail, FacilityId.None, ShaftId.None, 0);
}
