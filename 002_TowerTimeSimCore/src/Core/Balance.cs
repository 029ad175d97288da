/*
 * Holds the gameplay tuning numbers and builds them from JSON text. Every field starts at a
 * compiled default; LoadFromJson parses the document, keeps the whole root for Section lookups,
 * then visits eight named sections and overwrites only the keys each section supplies, so a
 * partial file still yields a full set of values. The per-kind accessors map an ElevatorKind to
 * the matching field, and StressBand turns a stress value into a band using the two stress
 * thresholds.
 */
namespace TowerTime.SimCore.Core;

/// <summary>
/// Gameplay balance numbers loaded from balance.json. Accessors keep the same names as
/// the former constants, so code reads Balance.SlabCostPerCell unchanged and tweaking is a data edit.
/// Undetermined rates keep interim values.
/// </summary>
public sealed class Balance
{
    /// <summary>The whole document - lets later stages read their own sections.</summary>
    public JsonObject Section(string name) => _root.GetObject(name);

    /// <summary>
    /// These initializers are the fallbacks: LoadFromJson passes each field's current value as the
    /// default argument of its read, so a key or section absent from the JSON leaves the value
    /// shown here.
    /// </summary>
    public long StartingFunds = 2_000_000;
    public long SlabCostPerCell = 500;
    public int SkyLobbyInterval = 15;
    public int CathedralMinFloor = 100;
    public int ConstructionTicks = 75;

    public int MaxShafts = 24;
    public int MaxCarsPerShaft = 8;
    public int StandardCarCapacity = 17;
    public int ExpressCarCapacity = 36;
    public int ServiceCarCapacity = 17;
    public int StandardMaxSpanFloors = 30;
    /// <summary>
    /// The three speeds are integers in milli-floors, as the names say, so with these defaults
    /// Express (800) is the fastest and Service (400) the slowest.
    /// </summary>
    public int StandardSpeedMilliFloors = 500;
    public int ExpressSpeedMilliFloors = 800;
    public int ServiceSpeedMilliFloors = 400;
    public int DoorOpenTicks = 4;
    public int DoorCloseTicks = 4;
    public int BoardPersonsPerTick = 2;
    public int DefaultResponseThresholdFloors = 5;
    /// <summary>
    /// Has no initializer, so it is 0 unless the elevators section supplies
    /// defaultDepartureDelayTicks.
    /// </summary>
    public int DefaultDepartureDelayTicks;

    public long StandardShaftCost = 100_000;
    public long StandardCarCost = 60_000;
    public long ExpressShaftCost = 400_000;
    public long ExpressCarCost = 100_000;
    public long ServiceShaftCost = 80_000;
    public long ServiceCarCost = 40_000;
    public long ShaftPerFloorCost = 5_000;
    public long ShaftMaintPerCarQuarter = 5_000;
    public int StandardShaftWidthCells = 2;
    public int ExpressShaftWidthCells = 3;
    public int ServiceShaftWidthCells = 2;
    public int StandardElevatorStar = 1;
    public int ServiceElevatorStar = 2;
    public int ExpressElevatorStar = 3;

    public int WalkTicksPerCell = 1;
    public int StairTicksPerFloor = 12;
    public int EscalatorTicksPerFloor = 8;
    public int EmergencyStairTicksPerFloor = 6;

    /// <summary>
    /// AnnoyedThreshold and AngryThreshold are the cut points StressBand compares against;
    /// MaxStress is only a loaded value here and is not used to clamp anything in this class.
    /// </summary>
    public int MaxStress = 300;
    public int AnnoyedThreshold = 80;
    public int AngryThreshold = 120;
    public int WaitStressPerTick = 1;
    public int RideStressTickDivisor = 4;
    public int WalkStressTickDivisor = 8;
    public int StairStressTickDivisor = 4;
    public int RecoveryPerTick = 2;
    public int AbandonWaitTicks = 120;
    public int AbandonStressSpike = 60;
    public int LeaveTowerStress = 300;
    // Evaluation
    public int EvalAMaxAvgStress = 99;
    /// <summary>
    /// The JSON keys for the two evaluation stress limits drop the Eval prefix: they are read as
    /// aMaxAvgStress and bMaxAvgStress.
    /// </summary>
    public int EvalBMaxAvgStress = 149;
    public int FoodAMinCustomers = 26;
    public int FoodBMinCustomers = 18;
    public int ShopAMinCustomers = 21;
    public int ShopBMinCustomers = 15;
    public int ShopVacateCStreak = 2;
    public int CleanRoomTicks = 60;
    public int InfestThresholdTicks = 2400;
    // Economy targets
    public int HotelBookProbA = 90;
    public int HotelBookProbB = 70;
    public int HotelBookProbC = 40;
    public int CondoBuyCheapPercent = 60;
    public int CondoBuyFairPercent = 40;
    public int CondoBuyHighPercent = 20;
    public int CondoBuyLuxuryPercent = 5;
    public int PopForStar2 = 300;
    public int PopForStar3 = 1_000;
    public int PopForStar4 = 5_000;
    public int PopForStar5 = 10_000;
    /// <summary>
    /// The recycling and medical population figures and UnmetInfraStressPenalty are read from the
    /// stars section, not from a section of their own.
    /// </summary>
    public int RecyclingFirstAtPop = 1_500;
    public int RecyclingPerPop = 2_500;
    public int MedicalFirstAtPop = 3_000;
    public int MedicalPerPop = 6_000;
    public int UnmetInfraStressPenalty = 20;
    /// <summary>
    /// Read from the core section even though it is declared among the economy fields.
    /// </summary>
    public int DetailedCapDefault = 4096;
    /// <summary>
    /// Read from the events section, the only key taken from it.
    /// </summary>
    public int RepairCostPercent = 50;

    /// <summary>
    /// Starts as an empty object rather than null, so Section can be called on an instance that
    /// never went through LoadFromJson.
    /// </summary>
    private JsonObject _root = new JsonObject();

    /// <summary>
    /// Reads the embedded balance.json text and hands it to LoadFromJson, so the shipped data and a
    /// test string are parsed by the same path.
    /// </summary>
    public static Balance LoadDefault() => LoadFromJson(EmbeddedData.ReadText("balance.json"));

    public static Balance LoadFromJson(string json)
    {
        // A fresh instance carries all compiled defaults, which the reads below use as their
        // fallbacks.
        var b = new Balance();
        var root = Json.Parse(json).AsObject();
        // The whole parsed root is kept so Section can return any section, including ones this
        // method never maps to fields.
        b._root = root;
        // Each section is optional; when GetObject yields null, every field belonging to that
        // section keeps its default.
        JsonObject? core = root.GetObject("core");
        if (core is not null)
        {
            // The second argument is the field's current value, so the assignment leaves it
            // unchanged when the key is missing; long fields use GetLong and int fields use GetInt
            // to match their types.
            b.StartingFunds = core.GetLong("startingFunds", b.StartingFunds);
            b.SlabCostPerCell = core.GetLong("slabCostPerCell", b.SlabCostPerCell);
            b.SkyLobbyInterval = core.GetInt("skyLobbyInterval", b.SkyLobbyInterval);
            b.CathedralMinFloor = core.GetInt("cathedralMinFloor", b.CathedralMinFloor);
            b.ConstructionTicks = core.GetInt("constructionTicks", b.ConstructionTicks);
            b.DetailedCapDefault = core.GetInt("detailedCapDefault", b.DetailedCapDefault);
        }
        JsonObject? elevators = root.GetObject("elevators");
        if (elevators is not null)
        {
            b.MaxShafts = elevators.GetInt("maxShafts", b.MaxShafts);
            b.MaxCarsPerShaft = elevators.GetInt("maxCarsPerShaft", b.MaxCarsPerShaft);
            b.StandardCarCapacity = elevators.GetInt("standardCarCapacity", b.StandardCarCapacity);
            b.ExpressCarCapacity = elevators.GetInt("expressCarCapacity", b.ExpressCarCapacity);
            b.ServiceCarCapacity = elevators.GetInt("serviceCarCapacity", b.ServiceCarCapacity);
            b.StandardMaxSpanFloors = elevators.GetInt("standardMaxSpanFloors", b.StandardMaxSpanFloors);
            b.StandardSpeedMilliFloors = elevators.GetInt("standardSpeedMilliFloors", b.StandardSpeedMilliFloors);
            b.ExpressSpeedMilliFloors = elevators.GetInt("expressSpeedMilliFloors", b.ExpressSpeedMilliFloors);
            b.ServiceSpeedMilliFloors = elevators.GetInt("serviceSpeedMilliFloors", b.ServiceSpeedMilliFloors);
            b.DoorOpenTicks = elevators.GetInt("doorOpenTicks", b.DoorOpenTicks);
            b.DoorCloseTicks = elevators.GetInt("doorCloseTicks", b.DoorCloseTicks);
            b.BoardPersonsPerTick = elevators.GetInt("boardPersonsPerTick", b.BoardPersonsPerTick);
            b.DefaultResponseThresholdFloors = elevators.GetInt("defaultResponseThresholdFloors", b.DefaultResponseThresholdFloors);
            // The fallback here is 0, because the field has no initializer.
            b.DefaultDepartureDelayTicks = elevators.GetInt("defaultDepartureDelayTicks", b.DefaultDepartureDelayTicks);
            // Costs are read as longs, matching the long fields and StartingFunds.
            b.StandardShaftCost = elevators.GetLong("standardShaftCost", b.StandardShaftCost);
            b.StandardCarCost = elevators.GetLong("standardCarCost", b.StandardCarCost);
            b.ExpressShaftCost = elevators.GetLong("expressShaftCost", b.ExpressShaftCost);
            b.ExpressCarCost = elevators.GetLong("expressCarCost", b.ExpressCarCost);
            b.ServiceShaftCost = elevators.GetLong("serviceShaftCost", b.ServiceShaftCost);
            b.ServiceCarCost = elevators.GetLong("serviceCarCost", b.ServiceCarCost);
            b.ShaftPerFloorCost = elevators.GetLong("shaftPerFloorCost", b.ShaftPerFloorCost);
            b.ShaftMaintPerCarQuarter = elevators.GetLong("shaftMaintPerCarQuarter", b.ShaftMaintPerCarQuarter);
            b.StandardShaftWidthCells = elevators.GetInt("standardShaftWidthCells", b.StandardShaftWidthCells);
            b.ExpressShaftWidthCells = elevators.GetInt("expressShaftWidthCells", b.ExpressShaftWidthCells);
            b.ServiceShaftWidthCells = elevators.GetInt("serviceShaftWidthCells", b.ServiceShaftWidthCells);
            b.StandardElevatorStar = elevators.GetInt("standardElevatorStar", b.StandardElevatorStar);
            b.ServiceElevatorStar = elevators.GetInt("serviceElevatorStar", b.ServiceElevatorStar);
            b.ExpressElevatorStar = elevators.GetInt("expressElevatorStar", b.ExpressElevatorStar);
        }
        JsonObject? walking = root.GetObject("walking");
        if (walking is not null)
        {
            b.WalkTicksPerCell = walking.GetInt("walkTicksPerCell", b.WalkTicksPerCell);
            b.StairTicksPerFloor = walking.GetInt("stairTicksPerFloor", b.StairTicksPerFloor);
            b.EscalatorTicksPerFloor = walking.GetInt("escalatorTicksPerFloor", b.EscalatorTicksPerFloor);
            b.EmergencyStairTicksPerFloor = walking.GetInt("emergencyStairTicksPerFloor", b.EmergencyStairTicksPerFloor);
        }
        JsonObject? stress = root.GetObject("stress");
        if (stress is not null)
        {
            b.MaxStress = stress.GetInt("maxStress", b.MaxStress);
            b.AnnoyedThreshold = stress.GetInt("annoyedThreshold", b.AnnoyedThreshold);
            b.AngryThreshold = stress.GetInt("angryThreshold", b.AngryThreshold);
            b.WaitStressPerTick = stress.GetInt("waitStressPerTick", b.WaitStressPerTick);
            b.RideStressTickDivisor = stress.GetInt("rideStressTickDivisor", b.RideStressTickDivisor);
            b.WalkStressTickDivisor = stress.GetInt("walkStressTickDivisor", b.WalkStressTickDivisor);
            b.StairStressTickDivisor = stress.GetInt("stairStressTickDivisor", b.StairStressTickDivisor);
            b.RecoveryPerTick = stress.GetInt("recoveryPerTick", b.RecoveryPerTick);
            b.AbandonWaitTicks = stress.GetInt("abandonWaitTicks", b.AbandonWaitTicks);
            b.AbandonStressSpike = stress.GetInt("abandonStressSpike", b.AbandonStressSpike);
            b.LeaveTowerStress = stress.GetInt("leaveTowerStress", b.LeaveTowerStress);
        }
        JsonObject? evaluation = root.GetObject("evaluation");
        if (evaluation is not null)
        {
            // Key names differ from field names here: aMaxAvgStress fills EvalAMaxAvgStress and
            // bMaxAvgStress fills EvalBMaxAvgStress.
            b.EvalAMaxAvgStress = evaluation.GetInt("aMaxAvgStress", b.EvalAMaxAvgStress);
            b.EvalBMaxAvgStress = evaluation.GetInt("bMaxAvgStress", b.EvalBMaxAvgStress);
            b.CleanRoomTicks = evaluation.GetInt("cleanRoomTicks", b.CleanRoomTicks);
            b.InfestThresholdTicks = evaluation.GetInt("infestThresholdTicks", b.InfestThresholdTicks);
            b.FoodAMinCustomers = evaluation.GetInt("foodAMinCustomers", b.FoodAMinCustomers);
            b.FoodBMinCustomers = evaluation.GetInt("foodBMinCustomers", b.FoodBMinCustomers);
            b.ShopAMinCustomers = evaluation.GetInt("shopAMinCustomers", b.ShopAMinCustomers);
            b.ShopBMinCustomers = evaluation.GetInt("shopBMinCustomers", b.ShopBMinCustomers);
            b.ShopVacateCStreak = evaluation.GetInt("shopVacateCStreak", b.ShopVacateCStreak);
        }
        JsonObject? market = root.GetObject("market");
        if (market is not null)
        {
            b.HotelBookProbA = market.GetInt("hotelBookProbA", b.HotelBookProbA);
            b.HotelBookProbB = market.GetInt("hotelBookProbB", b.HotelBookProbB);
            b.HotelBookProbC = market.GetInt("hotelBookProbC", b.HotelBookProbC);
            b.CondoBuyCheapPercent = market.GetInt("condoBuyCheapPercent", b.CondoBuyCheapPercent);
            b.CondoBuyFairPercent = market.GetInt("condoBuyFairPercent", b.CondoBuyFairPercent);
            b.CondoBuyHighPercent = market.GetInt("condoBuyHighPercent", b.CondoBuyHighPercent);
            b.CondoBuyLuxuryPercent = market.GetInt("condoBuyLuxuryPercent", b.CondoBuyLuxuryPercent);
        }
        JsonObject? stars = root.GetObject("stars");
        if (stars is not null)
        {
            b.PopForStar2 = stars.GetInt("popForStar2", b.PopForStar2);
            b.PopForStar3 = stars.GetInt("popForStar3", b.PopForStar3);
            b.PopForStar4 = stars.GetInt("popForStar4", b.PopForStar4);
            b.PopForStar5 = stars.GetInt("popForStar5", b.PopForStar5);
            b.RecyclingFirstAtPop = stars.GetInt("recyclingFirstAtPop", b.RecyclingFirstAtPop);
            b.RecyclingPerPop = stars.GetInt("recyclingPerPop", b.RecyclingPerPop);
            b.MedicalFirstAtPop = stars.GetInt("medicalFirstAtPop", b.MedicalFirstAtPop);
            b.MedicalPerPop = stars.GetInt("medicalPerPop", b.MedicalPerPop);
            b.UnmetInfraStressPenalty = stars.GetInt("unmetInfraStressPenalty", b.UnmetInfraStressPenalty);
        }
        JsonObject? events = root.GetObject("events");
        if (events is not null)
            b.RepairCostPercent = events.GetInt("repairCostPercent", b.RepairCostPercent);
        return b;
    }

    /// <summary>
    /// Express and Service have their own values; every other ElevatorKind falls to the discard arm
    /// and gets the Standard value. With the defaults, CarCapacity(Express) is 36, and Service and
    /// Standard are both 17.
    /// </summary>
    public int CarCapacity(ElevatorKind kind) => kind switch
    {
        ElevatorKind.Express => ExpressCarCapacity,
        ElevatorKind.Service => ServiceCarCapacity,
        _ => StandardCarCapacity,
    };

    /// <summary>
    /// With the defaults this returns 800 for Express, 400 for Service and 500 for every other
    /// kind.
    /// </summary>
    public int SpeedMilliFloors(ElevatorKind kind) => kind switch
    {
        ElevatorKind.Express => ExpressSpeedMilliFloors,
        ElevatorKind.Service => ServiceSpeedMilliFloors,
        _ => StandardSpeedMilliFloors,
    };

    /// <summary>
    /// With the defaults an Express shaft takes 3 cells and every other kind takes 2.
    /// </summary>
    public int ShaftWidthCells(ElevatorKind kind) => kind switch
    {
        ElevatorKind.Express => ExpressShaftWidthCells,
        ElevatorKind.Service => ServiceShaftWidthCells,
        _ => StandardShaftWidthCells,
    };

    /// <summary>
    /// Returns only the per-kind base cost; ShaftPerFloorCost is a separate field and is not added
    /// in here.
    /// </summary>
    public long ShaftCost(ElevatorKind kind) => kind switch
    {
        ElevatorKind.Express => ExpressShaftCost,
        ElevatorKind.Service => ServiceShaftCost,
        _ => StandardShaftCost,
    };

    public long CarCost(ElevatorKind kind) => kind switch
    {
        ElevatorKind.Express => ExpressCarCost,
        ElevatorKind.Service => ServiceCarCost,
        _ => StandardCarCost,
    };

    /// <summary>
    /// With the defaults the star values are 1 for Standard (and any unlisted kind), 2 for Service
    /// and 3 for Express.
    /// </summary>
    public int ElevatorStar(ElevatorKind kind) => kind switch
    {
        ElevatorKind.Express => ExpressElevatorStar,
        ElevatorKind.Service => ServiceElevatorStar,
        _ => StandardElevatorStar,
    };

    /// <summary>
    /// Returns 0, 1 or 2. With the defaults of 80 and 120: stress 79 gives 0, 80 and 119 give 1,
    /// and 120 or more gives 2. If data sets AnnoyedThreshold at or above AngryThreshold, band 1 is
    /// never returned.
    /// </summary>
    public int StressBand(int stress)
    {
        if (stress < AngryThreshold)
        {
            // Only reached below AngryThreshold, so band 1 covers the range from AnnoyedThreshold
            // up to just below AngryThreshold.
            return stress >= AnnoyedThreshold ? 1 : 0;
        }
        return 2;
    }
}
