namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// Which person classes may use which vertical transit, and at what fare.
    /// </summary>
    public static class JourneyRules
    {
        /// <summary>
        /// Elevator journey depth cap: at most MaxElevatorLegs vertical rides end to end.
        /// Plans that would exceed it must fall back to walk modes (stairs/escalator).
        /// </summary>
        public const int MaxElevatorLegs = 2;

        /// <summary>Caps on walked vertical pieces per journey.</summary>
        public const int MaxStairFlights = 4;
        /// <summary>
        /// Escalators are allowed more hops than stair flights.
        /// </summary>
        public const int MaxEscalatorHops = 7;

        /// <summary>Vertical mode-switch changes live at LOBBIES only.</summary>
        public const bool ModeSwitchOnlyAtLobbies = true;

        /// <summary>May this class ride this car kind at all?</summary>
        public static bool MayRide(PersonClass cls, ElevatorKind kind)
        {
            // Any class not listed here rides nothing.
            switch (cls)
            {
                case PersonClass.Tenant:
                    return kind == ElevatorKind.Standard || kind == ElevatorKind.Express;
                case PersonClass.Staff:
                    return kind == ElevatorKind.Service || kind == ElevatorKind.Standard;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Money cost per ride (100 = at the car's base fare). Staff pay 150 on a Standard car;
        /// every other ride costs the base fare.
        /// </summary>
        public static int RideCostPercent(PersonClass cls, ElevatorKind kind)
        {
            // This is the only surcharge case; a ride that MayRide forbids still reports 100.
            if (cls == PersonClass.Staff && kind == ElevatorKind.Standard) return 150;
            return 100;
        }

        /// <summary>May this class use this vertical walk piece?</summary>
        public static bool MayWalkVertical(PersonClass cls, LegKind kind)
        {
            // Staff may not use escalators, and any class not listed may not walk vertical pieces
            // at all.
            switch (cls)
            {
                case PersonClass.Tenant:
                    return kind == LegKind.Stairs || kind == LegKind.Escalator;
                case PersonClass.Staff:
                    return kind == LegKind.Stairs;
                default:
                    return false;
            }
        }
    }
}
