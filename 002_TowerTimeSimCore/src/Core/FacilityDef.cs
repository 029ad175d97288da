using System;
using System.Collections.Generic;
using System.Reflection;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// Data-driven catalog row (see facilities.json). Numbers live in JSON only;
    /// gameplay code references Category/Behavior/PlacementRule bits, never a Kind id literal.
    /// </summary>
    public sealed class FacilityDef
    {
        public string Id = "";
        public string DisplayName = "";
        public FacilityCategoryMask Category;
        public PlacementRule Placement;
        /// <summary>
        /// Width 0 is allowed only with VariableWidth; the loader rejects any other entry without a
        /// positive width.
        /// </summary>
        public int WidthCells;                 // 0 for VariableWidth infrastructure
        public int HeightFloors = 1;
        public int MinWidth;
        public int StarRequired = 1;
        public long BuildCost;
        public long MaintPerQuarter;
        public int Capacity;                   // 0 = n/a
        public long IncomePerCustomer;
        /// <summary>Per-tier values read from "rentTiers"; empty when the entry has none.</summary>
        public long[] RentTiers = System.Array.Empty<long>();
        /// <summary>Maximum daily customers a shop/restaurant tenant can draw. 0 = unbounded.</summary>
        public int DailyCustomerCap;
        public long DefaultCondoPrice;
        public int NoiseRadius;
        public int NoiseStress;
        public bool CountsInStarPop;
        public string ArtCategory = "";
        public int VariantCount = 1;
        public int WeekendDemandPercent = 100;
        public int VisitorBasePerDay;
        public FacilityBehavior Behavior;
        public int OpenTickOfDay;               // [0, TicksPerDay)
        /// <summary>
        /// When Close equals Open, a Food or Shop facility is treated as open all day.
        /// </summary>
        public int CloseTickOfDay;              // exclusive; == Open means 24 h by convention
        public MealWindow MealWindow;

        /// <summary>Assigned by the catalog after load; stable catalog index, never serialized.</summary>
        public FacilityKindId Kind { get; internal set; }

        public bool Has(PlacementRule rule) => (Placement & rule) != 0;
        public bool IsTransitPiece => (Category & FacilityCategoryMask.TransitPiece) != 0;
        /// <summary>
        /// The all-day rule applies only to facilities that have a behavior, since others never get
        /// the sentinel.
        /// </summary>
        public bool IsOpen24h => Behavior != FacilityBehavior.None && OpenTickOfDay == CloseTickOfDay;
    }

    /// <summary>
    /// Loaded exactly once by SimCore.Unity / the build and passed into WorldState. Gameplay code
    /// takes the catalog as data, never opens a file.
    /// </summary>
    public sealed class FacilityCatalog
    {
        private readonly FacilityDef[] _defs;
        private readonly Dictionary<string, int> _byId = new Dictionary<string, int>(StringComparer.Ordinal);

        public int Count => _defs.Length;
        public FacilityDef Get(FacilityKindId kind) => _defs[kind.Index];
        public IReadOnlyList<FacilityDef> Defs => _defs;

        /// <summary>Ids resolved once here; consumers compare kind ids, not strings.</summary>
        public FacilityKindId KindLobby { get; }
        public FacilityKindId KindSkyLobby { get; }
        public FacilityKindId KindStairs { get; }
        public FacilityKindId KindEscalator { get; }

        public bool TryFind(string id, out FacilityKindId kind)
        {
            if (_byId.TryGetValue(id, out int index)) { kind = new FacilityKindId(index); return true; }
            kind = FacilityKindId.None;
            return false;
        }

        public FacilityKindId Find(string id)
        {
            if (!TryFind(id, out FacilityKindId kind))
                throw new KeyNotFoundException("facility kind '" + id + "' not in catalog");
            return kind;
        }

        /// <summary>
        /// Ids must be unique, because Dictionary.Add throws on a duplicate. The catalog also
        /// requires the four core kinds and throws KeyNotFoundException if any is absent.
        /// </summary>
        private FacilityCatalog(FacilityDef[] defs)
        {
            _defs = defs;
            for (int i = 0; i < defs.Length; i++)
            {
                // Kind equals the array index, so facility kinds stay stable only while the JSON
                // order does.
                defs[i].Kind = new FacilityKindId(i);
                _byId.Add(defs[i].Id, i);
            }
            KindLobby = Find("lobby");
            KindSkyLobby = Find("skylobby");
            KindStairs = Find("stairs");
            KindEscalator = Find("escalator");
        }

        public static FacilityCatalog LoadFromJson(string json)
        {
            JsonValue root = Json.Parse(json);
            JsonArray arr = root.AsObject().GetArray("facilities")
                ?? throw new FormatException("facilities.json: missing 'facilities' array");
            var defs = new FacilityDef[arr.Count];
            for (int i = 0; i < arr.Count; i++)
            {
                JsonObject o = arr[i].AsObject();
                var def = new FacilityDef
                {
                    Id = o.GetString("id", ""),
                    DisplayName = o.GetString("name", ""),
                    Category = ParseCategory(o.GetString("category", "")),
                    Placement = ParsePlacement(o.GetArray("placement")),
                    WidthCells = o.GetInt("width", 0),
                    HeightFloors = o.GetInt("height", 1),
                    MinWidth = o.GetInt("minWidth", 0),
                    BuildCost = o.GetLong("cost", 0),
                    MaintPerQuarter = o.GetLong("maintPerQuarter", 0),
                    StarRequired = o.GetInt("star", 1),
                    Capacity = o.GetInt("capacity", 0),
                    IncomePerCustomer = o.GetLong("incomePerCustomer", 0),
                    DailyCustomerCap = o.GetInt("dailyCustomerCap", 0),
                    DefaultCondoPrice = o.GetLong("defaultCondoPrice", 0),
                    NoiseRadius = o.GetInt("noiseRadius", 0),
                    NoiseStress = o.GetInt("noiseStress", 0),
                    CountsInStarPop = o.GetBool("countsInStarPop", false),
                    ArtCategory = o.GetString("artCategory", "generic"),
                    VariantCount = o.GetInt("variantCount", 1),
                    WeekendDemandPercent = o.GetInt("weekendDemandPercent", 100),
                    VisitorBasePerDay = o.GetInt("visitorBasePerDay", 0),
                };
                def.Behavior = ParseBehavior(o.GetString("behavior", ""), def.Category);
                def.MealWindow = ParseMealWindow(o.GetString("mealWindow", ""));
                def.OpenTickOfDay = o.GetInt("openTickOfDay", 0);
                int close = o.GetInt("closeTickOfDay", -1);
                // With no close tick given, a Food or Shop facility closes at its open tick, which
                // marks it open all day, and any other facility gets 0.
                def.CloseTickOfDay = close >= 0 ? close
                    : (def.Behavior != FacilityBehavior.None ? def.OpenTickOfDay : 0); // 24h sentinel for behaviors
                // Clamped to at least 1 so that picking a variant with a modulo never divides by
                // zero.
                if (def.VariantCount < 1) def.VariantCount = 1;
                JsonArray tiers = o.GetArray("rentTiers");
                // When "rentTiers" is absent, the default empty array is kept rather than null.
                if (tiers != null) { def.RentTiers = new long[tiers.Count]; for (int ti = 0; ti < tiers.Count; ti++) def.RentTiers[ti] = tiers[ti].AsLong(); }
                // Validation runs after all fields are parsed, so a bad field value throws first
                // and reports its own error.
                if (def.Id.Length == 0)
                    throw new FormatException("facilities.json: entry " + i + " missing id");
                if (def.WidthCells <= 0 && !def.Has(PlacementRule.VariableWidth))
                    throw new FormatException("facilities.json: '" + def.Id + "' needs width");
                defs[i] = def;
            }
            return new FacilityCatalog(defs);
        }

        public static FacilityCatalog LoadDefault() => LoadFromJson(EmbeddedData.ReadText("facilities.json"));

        /// <summary>
        /// An explicit behavior wins. When it is blank, the category decides: Food is checked
        /// before Shop. An unknown behavior string fails the whole load.
        /// </summary>
        private static FacilityBehavior ParseBehavior(string s, FacilityCategoryMask category)
            => s switch { "food" => FacilityBehavior.Food, "shop" => FacilityBehavior.Shop,
                          "" => (category & FacilityCategoryMask.Food) != 0 ? FacilityBehavior.Food
                              : (category & FacilityCategoryMask.Shop) != 0 ? FacilityBehavior.Shop
                              : FacilityBehavior.None,
                          _ => throw new FormatException("unknown facility behavior '" + s + "'") };

        private static MealWindow ParseMealWindow(string s)
            => s switch { "lunch" => MealWindow.Lunch, "dinner" => MealWindow.Dinner,
                          "allday" or "" => MealWindow.AllDay,
                          _ => throw new FormatException("unknown meal window '" + s + "'") };

        /// <summary>
        /// A category name maps to exactly one flag even though the type is a flag set; an empty or
        /// unknown name throws.
        /// </summary>
        private static FacilityCategoryMask ParseCategory(string s) => s switch
        {
            "lobby" => FacilityCategoryMask.Lobby,
            "office" => FacilityCategoryMask.Office,
            "food" => FacilityCategoryMask.Food,
            "shop" => FacilityCategoryMask.Shop,
            "hotel" => FacilityCategoryMask.Hotel,
            "residential" => FacilityCategoryMask.Residential,
            "entertainment" => FacilityCategoryMask.Entertainment,
            "infrastructure" => FacilityCategoryMask.Infrastructure,
            "transit" => FacilityCategoryMask.TransitPiece,
            "worship" => FacilityCategoryMask.Worship,
            _ => throw new FormatException("unknown facility category '" + s + "'"),
        };

        /// <summary>
        /// Rules are OR'ed together, so listing one twice is harmless; a missing array means no
        /// rules.
        /// </summary>
        private static PlacementRule ParsePlacement(JsonArray rules)
        {
            PlacementRule p = PlacementRule.None;
            if (rules == null) return p;
            for (int i = 0; i < rules.Count; i++)
                p |= rules[i].AsString() switch
                {
                    "groundFloorOnly" => PlacementRule.GroundFloorOnly,
                    "aboveGroundOnly" => PlacementRule.AboveGroundOnly,
                    "undergroundOnly" => PlacementRule.UndergroundOnly,
                    "skyLobbyFloorsOnly" => PlacementRule.SkyLobbyFloorsOnly,
                    "topOfTower" => PlacementRule.TopOfTower,
                    "onePerTower" => PlacementRule.OnePerTower,
                    "nonDemolishable" => PlacementRule.NonDemolishable,
                    "variableWidth" => PlacementRule.VariableWidth,
                    "adjacentSameKind" => PlacementRule.AdjacentSameKind,
                    "rampColumn" => PlacementRule.RampColumn,
                    "nothingBelow" => PlacementRule.NothingBelow,
                    "commercialZoneOnly" => PlacementRule.CommercialZoneOnly,
                    "requiresServiceElevator" => PlacementRule.RequiresServiceElevator,
                    "requiresParkingSpace" => PlacementRule.RequiresParkingSpace,
                    _ => throw new FormatException("unknown placement rule '" + rules[i].AsString() + "'"),
                };
            return p;
        }
    }

    /// <summary>Embedded pure-data seams (facilities.json) — gameplay files never hardcode numbers.</summary>
    public static class EmbeddedData
    {
        public static string ReadText(string fileName)
        {
            System.Reflection.Assembly assembly = typeof(EmbeddedData).GetTypeInfo().Assembly;
            // Do NOT probe with assembly.GetManifestResourceStream(exactName) — under ILRuntime it
            // throws for a missing/unmatched name instead of returning null. Enumerate the names and
            // match the file name as a suffix instead.
            string found = null;
            // Returns the first resource name that ends with the file name, so two embedded files
            // sharing that suffix would resolve to whichever is listed first.
            foreach (string n in assembly.GetManifestResourceNames())
                if (n.EndsWith(fileName, System.StringComparison.Ordinal)) { found = n; break; }
            if (found == null)
                throw new System.InvalidOperationException(
                    "Embedded resource '" + fileName + "' not found — when consuming SimCore as Unity source, pass data file contents explicitly (SimConfig.CatalogJson/BalanceJson).");
            using (System.IO.Stream stream = assembly.GetManifestResourceStream(found))
            using (var reader = new System.IO.StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
