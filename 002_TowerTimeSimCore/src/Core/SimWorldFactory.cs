using TowerTime.SimCore.Economy;
using TowerTime.SimCore.Facilities;
using TowerTime.SimCore.People;
using TowerTime.SimCore.Transit;

namespace TowerTime.SimCore.Core
{
    /// <summary>Single place that wires the four concrete modules into a <see cref="SimWorld"/>.</summary>
    public static class SimWorldFactory
    {
        /// <summary>Create the default, fully-wired world with all four modules.</summary>
        public static SimWorld CreateDefault(in SimConfig cfg) =>
            SimWorld.Create(in cfg, new TransitSystem(), new PeopleSystem(), new FacilitySystem(), new EconomySystem());

        /// <summary>Load all four modules from a save. Same construction protocol as <see cref="CreateDefault"/>:
        /// Facilities → People → Transit → Economy → ReadSave.</summary>
        public static SimWorld LoadDefault(string saveJson)
            => SimWorld.LoadFromJson(saveJson, new TransitSystem(), new PeopleSystem(), new FacilitySystem(), new EconomySystem());
    }
}
