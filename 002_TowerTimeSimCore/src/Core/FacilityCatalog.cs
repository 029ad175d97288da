/*
 * Shared vocabulary for facility types: a bit mask of categories, a bit mask of placement rules,
 * and the string keys that name each facility kind. Both masks are [Flags] enums, so values
 * combine with bitwise OR and are tested with bitwise AND.
 */
using System;

namespace TowerTime.SimCore.Core
{
    [Flags]
    public enum FacilityCategoryMask
    {
        None = 0,
        Lobby = 1 << 0,
        Office = 1 << 1,
        Food = 1 << 2,
        Shop = 1 << 3,
        Hotel = 1 << 4,
        Residential = 1 << 5,
        Entertainment = 1 << 6,
        Infrastructure = 1 << 7,
        TransitPiece = 1 << 8,
        Worship = 1 << 9,
        /// <summary>
        /// All is -1, with every bit set, so it contains any category; for example All &amp; Hotel
        /// equals Hotel.
        /// </summary>
        All = -1
    }

    /// <summary>
    /// Each rule is its own bit, so one facility can carry several at once; for example
    /// AboveGroundOnly | AdjacentSameKind is 2 | 256 = 258.
    /// </summary>
    [Flags]
    public enum PlacementRule
    {
        None = 0,
        GroundFloorOnly = 1 << 0,
        AboveGroundOnly = 1 << 1,
        UndergroundOnly = 1 << 2,
        SkyLobbyFloorsOnly = 1 << 3,
        TopOfTower = 1 << 4,
        OnePerTower = 1 << 5,
        NonDemolishable = 1 << 6,
        VariableWidth = 1 << 7,
        AdjacentSameKind = 1 << 8,
        RampColumn = 1 << 9,
        NothingBelow = 1 << 10,
        CommercialZoneOnly = 1 << 11,
        RequiresServiceElevator = 1 << 12,
        RequiresParkingSpace = 1 << 13
    }

    /// <summary>
    /// Constant string keys for each facility kind, including the stairs and escalator pieces.
    /// Because they are const, their values are copied into every compiled caller, so a changed key
    /// only takes effect where callers are rebuilt.
    /// </summary>
    public static class FacilityKinds
    {
        public const string Lobby = "lobby";
        public const string SkyLobby = "skylobby";
        public const string Office = "office";
        public const string FastFood = "fastfood";
        public const string Restaurant = "restaurant";
        public const string Shop = "shop";
        public const string HotelSingle = "hotel_single";
        public const string HotelTwin = "hotel_twin";
        public const string HotelSuite = "hotel_suite";
        public const string Condo = "condo";
        public const string Housekeeping = "housekeeping";
        public const string Security = "security";
        public const string Medical = "medical";
        public const string Recycling = "recycling";
        public const string ParkingSpace = "parking_space";
        public const string ParkingRamp = "parking_ramp";
        public const string Theater = "theater";
        public const string PartyHall = "partyhall";
        public const string TubeStation = "tube_station";
        public const string Cathedral = "cathedral";
        public const string Stairs = "stairs";
        public const string Escalator = "escalator";
    }
}
