using System;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// Integer tick calendar. Period = 300 int-ticks; each Period = 4 game-hours
    /// ⇒ 1 tick = 0.8 game-minute. Day = 6 Periods (24 game-hours), 3 Days per Quarter
    /// (weekend = last Day of the Quarter), 4 Quarters per Year.
    /// </summary>
    public readonly struct SimTime : IEquatable<SimTime>
    {
        /// <summary>300 int-ticks per Period; 6 Periods per Day; 1,800 ticks/Day.</summary>
        public const int TicksPerPeriod = 300;
        public const int PeriodsPerDay = 6;
        /// <summary>
        /// 300 × 6 = 1,800 ticks per 24 game-hours, so one tick is 0.8 game-minute.
        /// </summary>
        public const int TicksPerDay = TicksPerPeriod * PeriodsPerDay;      // 1,800
        public const int DaysPerQuarter = 3;
        public const int QuartersPerYear = 4;
        public const int TicksPerQuarter = TicksPerDay * DaysPerQuarter;    // 5,400
        public const int TicksPerYear = TicksPerQuarter * QuartersPerYear;  // 21,600

        /// <summary>The Day starts at 05:00 game time.</summary>
        public const int DayStartMinutes = 5 * 60;

        /// <summary>
        /// Assumed non-negative; with a negative tick the % and / properties below give negative or
        /// misaligned values.
        /// </summary>
        public readonly int Tick;
        public SimTime(int tick) => Tick = tick;

        /// <summary>Tick within the current Day (0 .. TicksPerDay-1).</summary>
        public int TickOfDay => Tick % TicksPerDay;
        /// <summary>Tick within the current Period (0 .. TicksPerPeriod-1).</summary>
        public int TickOfPeriod => Tick % TicksPerPeriod;
        /// <summary>Period within the Day (0..5).</summary>
        public int Period => TickOfDay / TicksPerPeriod;
        /// <summary>Absolute Day index since tick 0.</summary>
        public int DayIndex => Tick / TicksPerDay;
        /// <summary>Day within the Quarter. The weekend is DaysPerQuarter-1.</summary>
        public int DayOfQuarter => DayIndex % DaysPerQuarter;
        /// <summary>Absolute Quarter index since tick 0.</summary>
        public int QuarterIndex => Tick / TicksPerQuarter;
        /// <summary>Quarter within the Year (0..3).</summary>
        public int QuarterOfYear => QuarterIndex % QuartersPerYear;
        /// <summary>Year index since tick 0.</summary>
        public int YearIndex => Tick / TicksPerYear;
        /// <summary>The weekend is the last Day of the Quarter.</summary>
        public DayKind DayKind => DayOfQuarter == DaysPerQuarter - 1 ? DayKind.Weekend : DayKind.Weekday;

        /// <summary>At the first tick of a Day (Period 0).</summary>
        public bool IsDayStart => TickOfDay == 0;
        /// <summary>At the first tick of a Period.</summary>
        public bool IsPeriodStart => TickOfDay % TicksPerPeriod == 0;
        /// <summary>At the first tick of a Quarter.</summary>
        public bool IsQuarterStart => Tick % TicksPerQuarter == 0;
        /// <summary>At the first tick of a Year.</summary>
        public bool IsYearStart => Tick % TicksPerYear == 0;
        /// <summary>Last Period of the Day (Period 5).</summary>
        public bool IsRestPeriod => Period == PeriodsPerDay - 1;

        /// <summary>Human clock: game-minutes since midnight. 05:00 + Day tick × 4/5 minute.</summary>
        public int ClockMinutes => (DayStartMinutes + TickOfDay * 4 / 5) % 1440;

        /// <summary>"HH:MM" clock string for the toolbar — from the tick, never a float accumulator.</summary>
        public string ClockString
        {
            get { int m = ClockMinutes; return $"{m / 60:00}:{m % 60:00}"; }
        }

        /// <summary>Stamp used by the demo HUD: "Y1 Q2 WD1 05:40". Debug-only identity.</summary>
        public string Stamp => $"Y{YearIndex + 1} Q{QuarterOfYear + 1} {(DayOfQuarter == DaysPerQuarter - 1 ? "WE" : "WD" + (DayOfQuarter + 1))} {ClockString}";

        /// <summary>
        /// Minutes since midnight → tick of the Day (Day starts at 05:00; earlier times wrap to the Day's end).
        /// </summary>
        public static int TickOfDayAtMinutes(int minutesSinceMidnight)
        {
            // Example: 04:00 is 240, minus 300 gives -60, wrapped to 1,380 minutes after Day
            // start, giving tick 1,725.
            int m = minutesSinceMidnight - DayStartMinutes;
            if (m < 0) m += 1440;
            // Truncates: 1 minute after 05:00 gives tick 1, 4 minutes gives tick 5. Inputs of
            // 1,740 or more, or below -1,140, give ticks outside the Day's range.
            return m * 5 / 4; // 1 minute = 1.25 ticks
        }

        public bool Equals(SimTime other) => Tick == other.Tick;
        public override bool Equals(object? obj) => obj is SimTime t && t.Tick == Tick;
        public override int GetHashCode() => Tick;
        public override string ToString() => Stamp;
    }
}
