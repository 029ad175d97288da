/*
 * Holds, for each schedule template, the tick windows in which people of that template pursue an
 * intent, with separate sets for weekdays and weekends. Load reads the optional
 * "scheduleTemplates" section of the balance data and looks up each template by its name. Missing
 * sections, templates or arrays fall back to one shared empty array, so lookups never return null.
 * Each window entry is checked and clamped into a single day before it is kept.
 */
using System;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.People
{
    internal readonly struct IntentWindow
    {
        public readonly int Start;
        public readonly int End;
        public readonly IntentKind Intent;
        public IntentWindow(int start, int end, IntentKind intent)
        { Start = start; End = end; Intent = intent; }
        /// <summary>
        /// After parsing, this is always at least 1, because TryParseWindow forces End above Start.
        /// </summary>
        public int Length { get => End - Start; }
    }

    internal sealed class ScheduleBook
    {
        /// <summary>
        /// A template's position in this array is its index in Windows and in both window sets.
        /// </summary>
        internal static readonly string[] TemplateNames = {
            "officeWorker", "hotelGuest", "resident", "shopper", "diner", "housekeeper",
            "securityGuard", "medicalStaff", "theatergoer", "partyGuest", "visitor"
        };

        private static readonly IntentWindow[] None = Array.Empty<IntentWindow>();

        private readonly IntentWindow[][] _weekday;
        private readonly IntentWindow[][] _weekend;

        /// <summary>
        /// A book with no windows for any template, the same result Load gives when the section is
        /// missing.
        /// </summary>
        internal static readonly ScheduleBook Empty = new ScheduleBook(EmptySet(), EmptySet());

        private static IntentWindow[][] EmptySet()
        {
            var a = new IntentWindow[TemplateNames.Length][];
            for (int i = 0; i < a.Length; i++) a[i] = None;
            return a;
        }

        private ScheduleBook(IntentWindow[][] weekday, IntentWindow[][] weekend)
        { _weekday = weekday; _weekend = weekend; }

        internal int TemplateCount { get => TemplateNames.Length; }

        internal IntentWindow[] Windows(int template, DayKind day)
        {
            // An out-of-range template yields the empty array instead of throwing.
            if (template < 0 || template >= TemplateNames.Length) return None;
            // Every DayKind other than Weekend uses the weekday set.
            return day == DayKind.Weekend ? _weekend[template] : _weekday[template];
        }

        internal static ScheduleBook Load(Balance balance)
        {
            var wk = EmptySet(); var we = EmptySet();
            var sec = balance.Section("scheduleTemplates");
            if (sec == null) return new ScheduleBook(wk, we);
            for (int i = 0; i < TemplateNames.Length; i++)
            {
                var obj = sec.GetObject(TemplateNames[i]);
                if (obj == null) continue;
                wk[i] = ParseWindows(obj.GetArray("weekday"));
                we[i] = ParseWindows(obj.GetArray("weekend"));
            }
            return new ScheduleBook(wk, we);
        }

        private static IntentWindow[] ParseWindows(JsonArray arr)
        {
            if (arr == null || arr.Count == 0) return None;
            int n = 0;
            // The first pass only counts valid entries, so the result array can be allocated at
            // its exact size. The second pass parses each entry again to fill it.
            for (int i = 0; i < arr.Count; i++) if (TryParseWindow(arr[i], out _)) n++;
            if (n == 0) return None;
            var list = new IntentWindow[n];
            int k = 0;
            for (int i = 0; i < arr.Count; i++) if (TryParseWindow(arr[i], out var w)) list[k++] = w;
            return list;
        }

        private static bool TryParseWindow(JsonValue v, out IntentWindow window)
        {
            window = default;
            if (!(v is JsonObject o)) return false;
            var intent = ParseIntent(o.GetString("intent", ""));
            // An unknown or missing intent string maps to None, and the entry is skipped.
            if (intent == IntentKind.None) return false;
            int start = o.GetInt("start", 0), end = o.GetInt("end", start + 1);
            // A start outside the day rejects the whole entry, but a bad end is repaired instead.
            if (start < 0 || start >= SimTime.TicksPerDay) return false;
            // For example, start 100 with end 50 becomes end 101; an end past TicksPerDay is cut
            // down to TicksPerDay.
            if (end <= start) end = start + 1;
            if (end > SimTime.TicksPerDay) end = SimTime.TicksPerDay;
            window = new IntentWindow(start, end, intent);
            return true;
        }

        private static IntentKind ParseIntent(string s)
        {
            switch (s)
            {
                case "arriveWork": return IntentKind.ArriveWork;
                case "lunch": return IntentKind.Lunch;
                case "depart": return IntentKind.Depart;
                case "checkIn": return IntentKind.CheckIn;
                case "checkOut": return IntentKind.CheckOut;
                case "departHome": return IntentKind.DepartHome;
                case "returnHome": return IntentKind.ReturnHome;
                case "leisure": return IntentKind.Leisure;
                case "shop": return IntentKind.Shop;
                case "dine": return IntentKind.Dine;
                case "shift": return IntentKind.Shift;
                default: return IntentKind.None;
            }
        }
    }
}
