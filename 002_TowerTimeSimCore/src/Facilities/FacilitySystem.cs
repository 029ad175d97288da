using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;
using TowerTime.SimCore.Economy;

namespace TowerTime.SimCore.Facilities
{
    /// <summary>
    /// Facilities module: placement and demolition of rooms, slab extension, per-facility
    /// settings (rent tier, condo price, theater program and film, cleaner wage, repair),
    /// the lobby oracle for transit, visit bookkeeping, the daily life (the population it
    /// hires, books, sells to and draws in, ratings, hotel rooms) and the render rows. Instances are
    /// kept in id order, which is also the slot order the economy and events iterate.
    /// </summary>
    public sealed class FacilitySystem : IFacilitySystem
    {
        private SimWorld _world;
        private Balance _bal = new Balance();
        private InfluenceConfig _influence;

        private readonly List<FacilityInstance> _list = new List<FacilityInstance>(); // id ascending
        private readonly Dictionary<int, FacilityInstance> _byId = new Dictionary<int, FacilityInstance>();
        private readonly List<FacilityInstance> _lobbies = new List<FacilityInstance>(); // id ascending
        private readonly List<FacilityId> _dirtyScratch = new List<FacilityId>();
        private readonly List<PersonId> _occupantScratch = new List<PersonId>();
        private int[] _countByKind = Array.Empty<int>();
        private int _nextId = 1;
        private int _cleanerWage = DefaultCleanerWage;

        private FacilityKindId _kTheater;
        private FacilityKindId _kHousekeeping;
        private FacilityKindId _kSecurity;
        private FacilityKindId _kMedical;
        private FacilityKindId _kPartyHall;
        private FacilityKindId _kSuite;
        private FacilityKindId _kParkingSpace;
        private FacilityKindId _kTube;

        private const int SaveSchemaVersion = 1;
        // Appeal is 0..100; a facility that feels no influence sits at the midpoint.
        private const int AppealBase = 50;
        // Meal windows by tick of day: lunch 09:00-17:00, dinner 17:00-01:00.
        private const int LunchStartTick = 300;
        private const int DinnerStartTick = 900;
        private const int DinnerEndTick = 1500;
        // Theater programs and film releases come in three tiers. A fresh film sells at
        // 100 percent plus 20 per tier and loses 10 points a day down to the no-film rate.
        private const int TheaterTierCount = 3;
        private const long FilmLicenseCostPerTier = 100000L;
        private const int FilmFreshPercent = 100;
        private const int FilmTierPercentStep = 20;
        private const int FilmDecayPercentPerDay = 10;
        private const int NoFilmTicketPercent = 50;
        // Cleaner wage levels 0..2, charged per housekeeping office each quarter.
        private const int MaxCleanerWage = 2;
        private const int DefaultCleanerWage = 1;
        private const long CleanerWagePerLevelQuarter = 10000L;
        // Daily life by tick of day: offices hire on weekday mornings, as their workers arrive; condo
        // buyers (weekdays) and hotel guests come as the return-home and check-in windows open, the guests
        // one tick after the VIP desk books its suite (VipVisitEvent, 900); visitors come in waves.
        private const int HireTickOfDay = 150;
        private const int CondoSaleTickOfDay = 900;
        private const int HotelBookTickOfDay = 901;
        private const int VisitorWaveTicks = 30;
        // An office at full appeal fills in about this many weekdays.
        private const int OfficeFillDays = 3;
        // Days a vacated office, shop, food place or condo stands empty before the next tenant.
        private const int ReletDelayDays = 2;

        public string Name { get { return "facilities"; } }

        public void Initialize(SimWorld world)
        {
            _world = world;
            _bal = world.Balance;
            _influence = InfluenceConfig.Build(world.Balance.Section("influence"), world.Catalog);
            FacilityCatalog cat = world.Catalog;
            cat.TryFind("theater", out _kTheater);
            cat.TryFind("housekeeping", out _kHousekeeping);
            cat.TryFind("security", out _kSecurity);
            cat.TryFind("medical", out _kMedical);
            cat.TryFind("partyhall", out _kPartyHall);
            cat.TryFind("hotel_suite", out _kSuite);
            cat.TryFind("parking_space", out _kParkingSpace);
            cat.TryFind("tube_station", out _kTube);
            _list.Clear();
            _byId.Clear();
            _lobbies.Clear();
            _countByKind = new int[cat.Count];
            _nextId = 1;
            _cleanerWage = DefaultCleanerWage;
        }

        private SimWorld World
        {
            get { return _world ?? throw new InvalidOperationException("FacilitySystem not initialized"); }
        }

        // ===== Queries ==========================================================

        public int TotalFacilities { get { return _list.Count; } }

        public bool TryGet(FacilityId f, out FacilityState state)
        {
            FacilityInstance inst = FindInternal(f);
            if (inst == null) { state = default(FacilityState); return false; }
            state = new FacilityState(f, inst.Kind, inst.Floor, inst.Cell, inst.Width, inst.Height, inst.Flags, inst.Rating,
                inst.RentTier, inst.CondoPrice, inst.Def.Capacity, inst.OccupantsNow, inst.CustomersToday);
            return true;
        }

        public FacilityId FacilityAt(int floor, int cell) { return World.Grid.FacilityAt(floor, cell); }

        public int CountOf(FacilityKindId kind)
        {
            return kind.IsNone || kind.Index >= _countByKind.Length ? 0 : _countByKind[kind.Index];
        }

        public void GetByKind(FacilityKindId kind, List<FacilityId> into)
        {
            into.Clear();
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].Kind == kind) into.Add(new FacilityId(_list[i].Id));
        }

        /// <summary>
        /// Open, finished, undamaged and (food and shops) leased facilities in the mask; rooms of
        /// the Infrastructure category are staff-only. Nearest by footprint distance, lower id on ties.
        /// </summary>
        public FacilityId FindNearestOpen(FacilityCategoryMask mask, int floor, int cell, PersonClass cls)
        {
            int tod = World.Time.TickOfDay;
            FacilityInstance best = null;
            int bestDist = int.MaxValue;
            for (int i = 0; i < _list.Count; i++)
            {
                FacilityInstance f = _list[i];
                if ((f.Def.Category & mask) == 0 || !Serving(f) || !OpenAt(f.Def, tod)) continue;
                if (cls == PersonClass.Tenant && f.CatIndex == Cat.Infrastructure) continue;
                int d = f.DistanceTo(floor, cell);
                if (d < bestDist) { best = f; bestDist = d; }
            }
            return best == null ? FacilityId.None : new FacilityId(best.Id);
        }

        public IReadOnlyList<FacilityId> DirtyHotelRooms
        {
            get
            {
                _dirtyScratch.Clear();
                for (int i = 0; i < _list.Count; i++)
                    if (_list[i].CatIndex == Cat.Hotel && _list[i].IsDirty) _dirtyScratch.Add(new FacilityId(_list[i].Id));
                return _dirtyScratch;
            }
        }

        /// <summary>
        /// Appeal 0..100: the base plus what each axis the kind is sensitive to folds into
        /// appeal (InfluenceConfig). The result is also kept on the instance.
        /// </summary>
        public int GetAppeal(FacilityId f)
        {
            FacilityInstance at = FindInternal(f);
            if (at == null) return 0;
            SensSpec[] sens = _influence.SensByKind[at.Kind.Index];
            int appeal = AppealBase;
            for (int i = 0; i < sens.Length; i++)
            {
                FoldRow fold = _influence.Fold[sens[i].Axis];
                int felt = AxisValue(at, sens[i].Axis) * sens[i].W / sens[i].Den;
                appeal += felt * fold.ToAppealNum / fold.ToAppealDen;
            }
            at.Appeal = appeal < 0 ? 0 : appeal > 100 ? 100 : appeal;
            return at.Appeal;
        }

        private int AxisValue(FacilityInstance at, int axis)
        {
            AxisDef a = _influence.Axes[axis];
            if (a.Lane == InfluenceLane.Relational)
            {
                if (a.Resolver == InfluenceResolver.ViewHeight)
                    return at.TopFloor <= 0 ? 0 : Math.Min(_influence.ViewCap, at.TopFloor * _influence.ViewPerFloorNum / _influence.ViewPerFloorDen);
                return a.Resolver == InfluenceResolver.LobbyTransit ? AccessValue(at) : 0;
            }
            if (a.Lane == InfluenceLane.Self) return Emission(at, at, axis);
            int sum = 0;
            for (int i = 0; i < _list.Count; i++)
                if (_list[i] != at) sum += Emission(_list[i], at, axis);
            return sum;
        }

        // What emitter e puts on one axis at the footprint of `at`, by the gap between them.
        private int Emission(FacilityInstance e, FacilityInstance at, int axis)
        {
            EmitSpec[] specs = _influence.EmitByKind[e.Kind.Index];
            if (specs.Length == 0) return 0;
            int f = at.Floor > e.TopFloor ? at.Floor : at.TopFloor < e.Floor ? at.TopFloor : Math.Max(at.Floor, e.Floor);
            int c = at.Cell >= e.CellEndEx ? at.Cell : at.CellEndEx <= e.Cell ? at.CellEndEx - 1 : Math.Max(at.Cell, e.Cell);
            int d = e.DistanceTo(f, c);
            int sum = 0;
            for (int i = 0; i < specs.Length; i++)
            {
                EmitSpec s = specs[i];
                if (s.Axis != axis || d > s.Radius) continue;
                if (s.When == EmitWhen.Infested && !e.IsInfested) continue;
                if (s.When == EmitWhen.Damaged && !e.IsDamaged) continue;
                sum += _influence.Axes[axis].Falloff == InfluenceFalloff.Linear
                    ? s.Strength * (s.Radius + 1 - d) / (s.Radius + 1) : s.Strength;
            }
            return sum;
        }

        // 100 within the good walking effort of a shaft serving the floor (or the ground
        // lobby), falling to 0 over the access span; 0 with no access at all.
        private int AccessValue(FacilityInstance at)
        {
            int mid = at.Cell + at.Width / 2;
            int best = int.MaxValue;
            if (at.Floor == 0 && TryGetLobbyRange(0, out int lo, out int hi))
                best = mid < lo ? lo - mid : mid >= hi ? mid - hi + 1 : 0;
            IReadOnlyList<ShaftInfo> shafts = World.Transit.Shafts;
            for (int i = 0; i < shafts.Count; i++)
                if (shafts[i].FloorMin <= at.Floor && shafts[i].FloorMax >= at.Floor)
                    best = Math.Min(best, Math.Abs(shafts[i].Cell - mid));
            if (best == int.MaxValue) return 0;
            int effort = best * _bal.WalkTicksPerCell;
            if (effort <= _influence.AccessGoodEffort) return 100;
            return Math.Max(0, 100 - (effort - _influence.AccessGoodEffort) * 100 / _influence.AccessSpanTicks);
        }

        public string DescribeRating(FacilityId f)
        {
            FacilityInstance inst = FindInternal(f);
            if (inst == null) return "";
            if (inst.IsUnderConstruction) return "Under construction";
            string text;
            switch (inst.Rating)
            {
                case Rating.A: text = "A — the tenants are happy"; break;
                case Rating.B: text = "B — there are some complaints"; break;
                case Rating.C: text = "C — the tenants are unhappy and may leave"; break;
                default: return "Not rated yet";
            }
            return inst.LastEvalAvg >= 0 ? text + " (average stress " + inst.LastEvalAvg + ")" : text;
        }

        // ===== Lobby oracle =====================================================

        public bool IsTransferFloor(int floor)
        {
            if (floor == 0) return true;
            for (int i = 0; i < _lobbies.Count; i++)
                if (_lobbies[i].Floor <= floor && _lobbies[i].TopFloor >= floor) return true;
            return false;
        }

        public bool TryGetLobbyRange(int floor, out int cellStart, out int cellEndEx)
        {
            cellStart = int.MaxValue;
            cellEndEx = int.MinValue;
            for (int i = 0; i < _lobbies.Count; i++)
            {
                FacilityInstance l = _lobbies[i];
                if (l.Floor > floor || l.TopFloor < floor) continue;
                cellStart = Math.Min(cellStart, l.Cell);
                cellEndEx = Math.Max(cellEndEx, l.CellEndEx);
            }
            if (cellStart < cellEndEx) return true;
            cellStart = 0;
            cellEndEx = 0;
            return false;
        }

        /// <summary>
        /// A commercial zone is a lobby covering the whole range, or any floor that holds a
        /// food or shop facility.
        /// </summary>
        public bool IsCommercialZone(int floor, int cell, int width)
        {
            if (TryGetLobbyRange(floor, out int lo, out int hi) && cell >= lo && cell + width <= hi) return true;
            for (int i = 0; i < _list.Count; i++)
            {
                FacilityInstance f = _list[i];
                if (f.Floor <= floor && f.TopFloor >= floor
                    && (f.Def.Category & (FacilityCategoryMask.Food | FacilityCategoryMask.Shop)) != 0)
                    return true;
            }
            return false;
        }

        // ===== Commands =========================================================

        public void TryApplyCommand(in SimCommand cmd, ref CommandResult result)
        {
            switch (cmd.Kind)
            {
                case CommandKind.Build:
                    // Stairs and escalators are TransitSystem's; leave them unhandled.
                    if (cmd.A >= 0 && cmd.A < World.Catalog.Count
                        && World.Catalog.Get(new FacilityKindId(cmd.A)).IsTransitPiece) break;
                    result = CommandResult.FromBuild(TryBuild(new FacilityKindId(cmd.A), cmd.B, cmd.C, cmd.D)); break;
                case CommandKind.Demolish:
                    result = CommandResult.FromBuild(TryDemolish(new FacilityId(cmd.A))); break;
                case CommandKind.ExtendFloor:
                    result = CmdExtendFloor(cmd.A, cmd.B, cmd.C); break;
                case CommandKind.SetRentTier:
                    result = CmdSetRentTier(cmd.A, cmd.B); break;
                case CommandKind.SetCondoPrice:
                    result = CmdSetCondoPrice(cmd.A, cmd.L); break;
                case CommandKind.SetTheaterProgram:
                    result = CmdSetTheaterProgram(cmd.A, cmd.B); break;
                case CommandKind.SetCleanerWage:
                    if (cmd.A < 0 || cmd.A > MaxCleanerWage) { result = CommandResult.Failure(BuildFail.BadArgument); break; }
                    _cleanerWage = cmd.A;
                    result = CommandResult.Success(0, 0); break;
                case CommandKind.LicenseFilm:
                    result = CmdLicenseFilm(cmd.A, cmd.B); break;
                case CommandKind.Repair:
                    result = CmdRepair(cmd.A); break;
                default:
                    break; // not ours
            }
        }

        public BuildFail CanBuild(FacilityKindId kind, int floor, int cell, int width)
        {
            return CheckBuild(kind, floor, cell, ref width, out _);
        }

        public BuildResult TryBuild(FacilityKindId kind, int floor, int cell, int width)
        {
            BuildFail fail = CheckBuild(kind, floor, cell, ref width, out long slabCost);
            if (fail != BuildFail.None) return BuildResult.Failure(fail);
            SimWorld w = World;
            FacilityDef def = w.Catalog.Get(kind);
            FacilityId id = new FacilityId(_nextId++);
            int height = Math.Max(1, def.HeightFloors);
            // CheckBuild confirmed the total is affordable, so neither debit is refused.
            w.Economy.TryDebit(def.BuildCost, TxKind.Construction, id);
            if (slabCost > 0) w.Economy.TryDebit(slabCost, TxKind.SlabConstruction, id);
            for (int f = floor; f < floor + height; f++)
            {
                if (LaysOwnSlab(def, floor)) w.Grid.AddSlab(f, cell, width);
                w.Grid.SetFacility(f, cell, width, id);
            }
            int ticks = w.Config.ConstructionTicksOverride >= 0 ? w.Config.ConstructionTicksOverride : _bal.ConstructionTicks;
            FacilityInstance inst = new FacilityInstance
            {
                Id = id.Value, Kind = kind, Def = def, CatIndex = Cat.IndexOf(def.Category),
                Floor = floor, Cell = cell, Width = width, Height = height,
                Flags = FacilityViewFlags.UnderConstruction, CondoPrice = def.DefaultCondoPrice,
                BuiltTick = w.Tick, ConstructionDoneTick = w.Tick + ticks,
                // The look is a stable hash of the id, so neighbours differ without a random draw.
                VariantIndex = (byte)((((uint)id.Value * 0x9E3779B1u) >> 16) % (uint)def.VariantCount),
            };
            Add(inst);
            return BuildResult.Success(id, def.BuildCost + slabCost);
        }

        // A variable-width lobby and anything dug below ground lay their own slab.
        private static bool LaysOwnSlab(FacilityDef def, int floor)
        {
            return floor < 0 || (def.Has(PlacementRule.VariableWidth) && Cat.IndexOf(def.Category) == Cat.Lobby);
        }

        /// <summary>
        /// Every build check in order: kind and width, unlock, bounds, placement rules, slab
        /// support on each spanned floor, facility overlap, funds. Width -1 is resolved to the kind's.
        /// </summary>
        private BuildFail CheckBuild(FacilityKindId kind, int floor, int cell, ref int width, out long slabCost)
        {
            slabCost = 0;
            SimWorld w = World;
            if (kind.IsNone || kind.Index >= w.Catalog.Count) return BuildFail.BadArgument;
            FacilityDef def = w.Catalog.Get(kind);
            if (def.IsTransitPiece) return BuildFail.NotAllowed;
            bool variable = def.Has(PlacementRule.VariableWidth);
            if (width <= 0) width = variable ? Math.Max(def.WidthCells, def.MinWidth) : def.WidthCells;
            else if (!variable && width != def.WidthCells) return BuildFail.BadArgument;
            if (width <= 0 || width < def.MinWidth) return BuildFail.BadArgument;
            if (!w.Economy.IsUnlocked(kind)) return BuildFail.NotUnlocked;
            if (!w.Grid.InBounds(cell, width)) return BuildFail.OutOfBounds;
            int height = Math.Max(1, def.HeightFloors);
            BuildFail rule = CheckRules(def, floor, cell, width, height);
            if (rule != BuildFail.None) return rule;
            for (int f = floor; f < floor + height; f++)
            {
                if (LaysOwnSlab(def, floor)) slabCost += w.Grid.CountNewSlabCells(f, cell, width) * _bal.SlabCostPerCell;
                else if (!w.Grid.RangeHasSlab(f, cell, width)) return BuildFail.NoSupport;
            }
            // Facilities and transit are separate grid layers; only facilities can overlap here.
            for (int f = floor; f < floor + height; f++)
                if (!w.Grid.FacilityRangeFree(f, cell, width)) return BuildFail.OverlapFacility;
            if (!w.Economy.CanAfford(def.BuildCost + slabCost)) return BuildFail.InsufficientFunds;
            return BuildFail.None;
        }

        private BuildFail CheckRules(FacilityDef def, int floor, int cell, int width, int height)
        {
            SimWorld w = World;
            if (def.Has(PlacementRule.GroundFloorOnly) && floor != 0) return BuildFail.MustBeGroundFloor;
            if (def.Has(PlacementRule.AboveGroundOnly) && floor < 1) return BuildFail.MustBeAboveGround;
            if (def.Has(PlacementRule.UndergroundOnly) && floor + height - 1 >= 0) return BuildFail.MustBeUnderground;
            if (def.Has(PlacementRule.SkyLobbyFloorsOnly) && (floor <= 0 || floor % _bal.SkyLobbyInterval != 0))
                return BuildFail.MustBeSkyLobbyFloor;
            if (def.Has(PlacementRule.TopOfTower) && floor < _bal.CathedralMinFloor) return BuildFail.MustBeNearTop;
            if (def.Has(PlacementRule.OnePerTower) && CountOf(def.Kind) > 0) return BuildFail.LimitReached;
            if (def.Has(PlacementRule.NothingBelow) && !w.Grid.FacilityRangeFree(floor - 1, cell, width))
                return BuildFail.NeedsOpenBelow;
            if (def.Has(PlacementRule.AdjacentSameKind) && CountOf(def.Kind) > 0 && !TouchesKind(def.Kind, floor, cell, width, height))
                return BuildFail.MustTouchSameKind;
            // A ramp continues the column from the floor above; the first ramp sits at -1.
            if (def.Has(PlacementRule.RampColumn) && floor != -1 && !KindAt(def.Kind, floor + 1, cell))
                return BuildFail.NeedsParkingRamp;
            if (def.Has(PlacementRule.RequiresParkingSpace) && !RampReaches(floor)) return BuildFail.NeedsParkingRamp;
            if (def.Has(PlacementRule.RequiresServiceElevator) && !ServiceShaftServes(floor)) return BuildFail.PlacementRule;
            if (def.Has(PlacementRule.CommercialZoneOnly) && !IsCommercialZone(floor, cell, width))
                return BuildFail.CommercialZoneOnly;
            if (Cat.IndexOf(def.Category) != Cat.Lobby)
                return TryGetLobbyRange(0, out _, out _) ? BuildFail.None : BuildFail.NeedsLobbyFirst;
            // A second lobby segment on a floor must join the one already there.
            if (TryGetLobbyRange(floor, out int lo, out int hi) && (cell + width < lo || cell > hi))
                return BuildFail.MustConnectToLobby;
            return BuildFail.None;
        }

        private bool KindAt(FacilityKindId kind, int floor, int cell)
        {
            FacilityInstance f = FindInternal(World.Grid.FacilityAt(floor, cell));
            return f != null && f.Kind == kind;
        }

        private bool TouchesKind(FacilityKindId kind, int floor, int cell, int width, int height)
        {
            for (int f = floor; f < floor + height; f++)
                if (KindAt(kind, f, cell - 1) || KindAt(kind, f, cell + width)) return true;
            for (int c = cell; c < cell + width; c++)
                if (KindAt(kind, floor - 1, c) || KindAt(kind, floor + height, c)) return true;
            return false;
        }

        private bool RampReaches(int floor)
        {
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].Def.Has(PlacementRule.RampColumn) && _list[i].Floor <= floor && _list[i].TopFloor >= floor) return true;
            return false;
        }

        private bool ServiceShaftServes(int floor)
        {
            IReadOnlyList<ShaftInfo> shafts = World.Transit.Shafts;
            for (int i = 0; i < shafts.Count; i++)
                if (shafts[i].Kind == ElevatorKind.Service && shafts[i].FloorMin <= floor && shafts[i].FloorMax >= floor) return true;
            return false;
        }

        public BuildResult TryDemolish(FacilityId f)
        {
            FacilityInstance inst = FindInternal(f);
            if (inst == null) return BuildResult.Failure(BuildFail.NotFound);
            if (inst.Def.Has(PlacementRule.NonDemolishable)) return BuildResult.Failure(BuildFail.NotAllowed);
            Remove(inst, DespawnReason.Demolished);
            return BuildResult.Success(FacilityId.None, 0);
        }

        private CommandResult CmdExtendFloor(int floor, int cellStart, int width)
        {
            SimWorld w = World;
            if (!w.Grid.InBounds(cellStart, width)) return CommandResult.Failure(BuildFail.OutOfBounds);
            long cost = w.Grid.CountNewSlabCells(floor, cellStart, width) * _bal.SlabCostPerCell;
            if (!w.Economy.TryDebit(cost, TxKind.SlabConstruction, FacilityId.None))
                return CommandResult.Failure(BuildFail.InsufficientFunds);
            w.Grid.AddSlab(floor, cellStart, width);
            return CommandResult.Success(cost, 0);
        }

        public void SetRentTier(FacilityId f, RentTier tier) { CmdSetRentTier(f.Value, (int)tier); }

        private CommandResult CmdSetRentTier(int id, int tier)
        {
            FacilityInstance inst = FindInternal(new FacilityId(id));
            if (inst == null) return CommandResult.Failure(BuildFail.NotFound);
            if (tier < 0 || tier > (int)RentTier.High) return CommandResult.Failure(BuildFail.BadArgument);
            // Only kinds with the four-tier rent table have a tier to set.
            if (inst.Def.RentTiers.Length != 4) return CommandResult.Failure(BuildFail.NotAllowed);
            inst.RentTier = (RentTier)tier;
            return CommandResult.Success(0, 0);
        }

        private CommandResult CmdSetCondoPrice(int id, long price)
        {
            FacilityInstance inst = FindInternal(new FacilityId(id));
            if (inst == null) return CommandResult.Failure(BuildFail.NotFound);
            if (inst.CatIndex != Cat.Residential) return CommandResult.Failure(BuildFail.NotAllowed);
            if (price < 0) return CommandResult.Failure(BuildFail.BadArgument);
            inst.CondoPrice = price;
            return CommandResult.Success(0, 0);
        }

        private CommandResult CmdSetTheaterProgram(int id, int tier)
        {
            FacilityInstance inst = FindInternal(new FacilityId(id));
            if (inst == null) return CommandResult.Failure(BuildFail.NotFound);
            if (inst.Kind != _kTheater) return CommandResult.Failure(BuildFail.NotAllowed);
            if (tier < 0 || tier >= TheaterTierCount) return CommandResult.Failure(BuildFail.BadArgument);
            inst.ProgramTier = tier;
            return CommandResult.Success(0, 0);
        }

        private CommandResult CmdLicenseFilm(int id, int tier)
        {
            FacilityInstance inst = FindInternal(new FacilityId(id));
            if (inst == null) return CommandResult.Failure(BuildFail.NotFound);
            if (inst.Kind != _kTheater) return CommandResult.Failure(BuildFail.NotAllowed);
            if (tier < 0 || tier >= TheaterTierCount) return CommandResult.Failure(BuildFail.BadArgument);
            long cost = FilmLicenseCostPerTier * (tier + 1);
            if (!World.Economy.TryDebit(cost, TxKind.FilmLicense, new FacilityId(id)))
                return CommandResult.Failure(BuildFail.InsufficientFunds);
            inst.FilmIndex = tier;
            inst.FilmLicensedDay = World.Time.DayIndex;
            return CommandResult.Success(cost, 0);
        }

        /// <summary>
        /// Repair mends a damaged or infested facility for RepairCostPercent of its build cost;
        /// an infested room is left clean.
        /// </summary>
        private CommandResult CmdRepair(int id)
        {
            FacilityInstance inst = FindInternal(new FacilityId(id));
            if (inst == null) return CommandResult.Failure(BuildFail.NotFound);
            if (!inst.IsDamaged && !inst.IsInfested) return CommandResult.Failure(BuildFail.NotAllowed);
            long cost = inst.Def.BuildCost * _bal.RepairCostPercent / 100;
            if (!World.Economy.TryDebit(cost, TxKind.Repair, new FacilityId(id)))
                return CommandResult.Failure(BuildFail.InsufficientFunds);
            if (inst.IsInfested) { inst.SetFlag(FacilityViewFlags.Dirty, false); inst.DirtySinceTick = -1; }
            inst.SetFlag(FacilityViewFlags.Damaged | FacilityViewFlags.Infested, false);
            return CommandResult.Success(cost, 0);
        }

        // ===== Instance bookkeeping =============================================

        private void Add(FacilityInstance inst)
        {
            _list.Add(inst);
            _byId.Add(inst.Id, inst);
            _countByKind[inst.Kind.Index]++;
            if (inst.CatIndex == Cat.Lobby) _lobbies.Add(inst);
        }

        private void Remove(FacilityInstance inst, DespawnReason why)
        {
            SimWorld w = World;
            FacilityId id = new FacilityId(inst.Id);
            w.People.EvictFacility(id, why);
            for (int f = inst.Floor; f <= inst.TopFloor; f++) w.Grid.ClearFacility(f, inst.Cell, inst.Width, id);
            _list.Remove(inst);
            _byId.Remove(inst.Id);
            _countByKind[inst.Kind.Index]--;
            _lobbies.Remove(inst);
            w.Events.Post(w.Tick, SimEventKind.FacilityDemolished, inst.Id, inst.Kind.Index);
        }

        private static bool Operating(FacilityInstance f) { return !f.IsUnderConstruction && !f.IsDamaged; }

        // Food and shops serve only while a tenant holds the lease.
        private static bool Serving(FacilityInstance f)
        {
            return Operating(f) && (f.Leased || (f.CatIndex != Cat.Food && f.CatIndex != Cat.Shop));
        }

        /// <summary>
        /// Open hours are [open, close), wrapping past midnight when close is earlier; equal
        /// ticks mean no hours. Food with a meal window serves only inside it.
        /// </summary>
        private static bool OpenAt(FacilityDef d, int tod)
        {
            int open = d.OpenTickOfDay, close = d.CloseTickOfDay;
            bool hours = open == close || (open < close ? tod >= open && tod < close : tod >= open || tod < close);
            switch (d.MealWindow)
            {
                case MealWindow.Lunch: return hours && tod >= LunchStartTick && tod < DinnerStartTick;
                case MealWindow.Dinner: return hours && tod >= DinnerStartTick && tod < DinnerEndTick;
                default: return hours;
            }
        }

        internal int InstanceCountInternal { get { return _list.Count; } }
        internal FacilityInstance InstanceAtInternal(int i) { return _list[i]; }

        internal FacilityInstance FindInternal(FacilityId id)
        {
            return _byId.TryGetValue(id.Value, out FacilityInstance f) ? f : null;
        }

        /// <summary>Burned out or struck: the facility stays, damaged, no longer burning or open.</summary>
        internal void DamageInternal(FacilityId id)
        {
            FacilityInstance f = FindInternal(id);
            if (f == null) return;
            f.SetFlag(FacilityViewFlags.Damaged, true);
            f.SetFlag(FacilityViewFlags.OnFire | FacilityViewFlags.Open, false);
        }

        /// <summary>Destroyed by an event: removed whatever its demolition rule.</summary>
        internal void ForceDestroyInternal(FacilityId id)
        {
            FacilityInstance f = FindInternal(id);
            if (f != null) Remove(f, DespawnReason.EventCasualty);
        }

        internal int FilmTicketPercent(FacilityInstance f)
        {
            if (f.FilmIndex < 0) return NoFilmTicketPercent;
            int age = World.Time.DayIndex - f.FilmLicensedDay;
            int pct = FilmFreshPercent + f.FilmIndex * FilmTierPercentStep - age * FilmDecayPercentPerDay;
            return pct < NoFilmTicketPercent ? NoFilmTicketPercent : pct;
        }

        internal long CleanerWageQuarterCostInternal()
        {
            long n = 0;
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].Kind == _kHousekeeping && Operating(_list[i])) n++;
            return n * _cleanerWage * CleanerWagePerLevelQuarter;
        }

        internal bool TubeOperationalInternal()
        {
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].Kind == _kTube && Operating(_list[i])) return true;
            return false;
        }

        internal int FreeParkingSpacesInternal()
        {
            int n = 0;
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].Kind == _kParkingSpace && Operating(_list[i]) && !_list[i].IsOccupied) n++;
            return n;
        }

        internal bool AnyOfficeWithVacancyInternal()
        {
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].CatIndex == Cat.Office && Operating(_list[i]) && _list[i].WorkersHired < _list[i].Def.Capacity) return true;
            return false;
        }

        internal bool AnyOpenCommercialVenueInternal()
        {
            const FacilityCategoryMask venues = FacilityCategoryMask.Food | FacilityCategoryMask.Shop | FacilityCategoryMask.Entertainment;
            for (int i = 0; i < _list.Count; i++)
                if ((_list[i].Def.Category & venues) != 0 && Operating(_list[i])) return true;
            return false;
        }

        internal bool AnyHotelRoomInternal()
        {
            for (int i = 0; i < _list.Count; i++)
                if (_list[i].CatIndex == Cat.Hotel && Operating(_list[i])) return true;
            return false;
        }

        /// <summary>
        /// Books the first free, clean suite for the VIP; the booking is the EventHighlight
        /// flag, which the event clears at its verdict.
        /// </summary>
        internal bool TryBookVipSuiteInternal(out FacilityId id)
        {
            for (int i = 0; i < _list.Count; i++)
            {
                FacilityInstance f = _list[i];
                if (f.Kind != _kSuite || !Operating(f) || f.IsDirty || f.IsInfested || f.IsOccupied
                    || f.GuestsBooked > 0 || (f.Flags & FacilityViewFlags.EventHighlight) != 0) continue;
                f.SetFlag(FacilityViewFlags.EventHighlight, true);
                id = new FacilityId(f.Id);
                return true;
            }
            id = FacilityId.None;
            return false;
        }

        /// <summary>An office worker whose home this is has left for good.</summary>
        internal void OnWorkerGoneInternal(FacilityId home)
        {
            FacilityInstance f = FindInternal(home);
            if (f != null && f.WorkersHired > 0) f.WorkersHired--;
        }

        // ===== Visits ===========================================================

        public void OnVisitStart(FacilityId f, PersonId p, VisitPurpose purpose)
        {
            FacilityInstance inst = FindInternal(f);
            if (inst == null) return;
            inst.OccupantsNow++;
            if (purpose == VisitPurpose.Service) inst.ServiceInside++;
            CountVisit(inst, 1, purpose, inst.OccupantsNow == 1);
        }

        /// <summary>
        /// A room is cleaned only while no guests hold it, so a visit ending while a housekeeper
        /// is inside is the cleaning done; the last guest leaving a booked room checks it out.
        /// </summary>
        public void OnVisitEnd(FacilityId f, PersonId p, int stressAtEnd)
        {
            FacilityInstance inst = FindInternal(f);
            if (inst == null) return;
            if (inst.OccupantsNow > 0) inst.OccupantsNow--;
            if (inst.ServiceInside > 0)
            {
                if (--inst.ServiceInside > 0) return;
                inst.SetFlag(FacilityViewFlags.Dirty, false);
                inst.DirtySinceTick = -1;
                inst.CleanerEnRoute = false;
            }
            else if (inst.GuestsBooked > 0 && inst.OccupantsNow == 0) CheckOut(inst);
        }

        /// <summary>
        /// A cohort arrives as a whole and leaves without a callback, so it counts as customers
        /// (and a party cohort as one party) but not as occupants.
        /// </summary>
        public void OnBulkVisit(FacilityId f, CohortId c, int count, VisitPurpose purpose, int avgStress)
        {
            FacilityInstance inst = FindInternal(f);
            if (inst != null) CountVisit(inst, count, purpose, true);
        }

        // Paying visits count as customers; a party starts when its first guest arrives.
        private static void CountVisit(FacilityInstance inst, int count, VisitPurpose purpose, bool partyStarts)
        {
            switch (purpose)
            {
                case VisitPurpose.Party:
                    if (partyStarts) inst.PartiesToday++;
                    inst.CustomersToday += count;
                    break;
                case VisitPurpose.Meal:
                case VisitPurpose.Snack:
                case VisitPurpose.Dinner:
                case VisitPurpose.Shopping:
                case VisitPurpose.Movie:
                case VisitPurpose.Worship:
                    inst.CustomersToday += count;
                    break;
            }
        }

        // ===== Tick =============================================================

        public void Tick(in TickContext ctx)
        {
            int tod = ctx.Time.TickOfDay;
            int day = ctx.Time.DayIndex;
            bool weekend = ctx.Time.DayKind == DayKind.Weekend;
            Pcg32 rng = World.Rng("facilities");
            bool dirtyWaiting = false;
            for (int i = 0; i < _list.Count; i++)
            {
                FacilityInstance f = _list[i];
                if (f.IsUnderConstruction && ctx.Tick >= f.ConstructionDoneTick) FinishConstruction(f, day);
                if (ctx.DayStart)
                {
                    // Yesterday's takings, which Economy settles later in this same tick.
                    f.YesterdayCustomers = f.CustomersToday;
                    f.CustomersToday = 0;
                    f.PartiesYesterday = f.PartiesToday;
                    f.PartiesToday = 0;
                    f.HiredToday = 0;
                    f.VisitorsSpawnedToday = 0;
                    // Cleaners finish before the day ends; a dispatch still open was dropped.
                    if (f.ServiceInside == 0) f.CleanerEnRoute = false;
                    Evaluate(f, day);
                    if (f.ReletAtDay >= 0 && day >= f.ReletAtDay)
                    {
                        f.ReletAtDay = -1;
                        if (f.CatIndex == Cat.Food || f.CatIndex == Cat.Shop) MoveIn(f, day);
                    }
                    GetAppeal(new FacilityId(f.Id));
                }
                if (f.CatIndex == Cat.Office && tod == HireTickOfDay && !weekend) HireWorkers(f, day, rng);
                else if (f.CatIndex == Cat.Residential && tod == CondoSaleTickOfDay && !weekend) SellCondo(f, day, rng);
                else if (f.CatIndex == Cat.Hotel && tod == HotelBookTickOfDay) BookRoom(f, rng);
                if (tod % VisitorWaveTicks == 0 && OpenAt(f.Def, tod)) SpawnVisitors(f, tod, weekend);
                if (f.IsDirty && !f.IsInfested)
                {
                    if (ctx.Tick - f.DirtySinceTick >= _bal.InfestThresholdTicks)
                    {
                        f.SetFlag(FacilityViewFlags.Infested, true);
                        World.Events.Post(ctx.Tick, SimEventKind.Infestation, f.Id, f.Kind.Index);
                    }
                    else dirtyWaiting |= !f.CleanerEnRoute;
                }
                f.SetFlag(FacilityViewFlags.Open, Serving(f) && OpenAt(f.Def, tod));
            }
            if (dirtyWaiting) DispatchCleaners();
        }

        private void FinishConstruction(FacilityInstance f, int day)
        {
            f.SetFlag(FacilityViewFlags.UnderConstruction, false);
            World.Events.Post(World.Tick, SimEventKind.FacilityBuilt, f.Id, f.Kind.Index);
            if (f.CatIndex == Cat.Food || f.CatIndex == Cat.Shop) MoveIn(f, day);
            else if (f.Kind == _kSecurity) HireStaff(f, Archetype.SecurityGuard, PersonClass.Security, ScheduleTemplates.SecurityGuard);
            else if (f.Kind == _kMedical) HireStaff(f, Archetype.MedicalStaff, PersonClass.Staff, ScheduleTemplates.MedicalStaff);
            else if (f.Kind == _kHousekeeping) HireStaff(f, Archetype.Housekeeper, PersonClass.Staff, ScheduleTemplates.Housekeeper);
        }

        // Security, medical and housekeeping offices open with a full roster.
        private void HireStaff(FacilityInstance f, Archetype arch, PersonClass cls, int template)
        {
            for (; f.WorkersHired < f.Def.Capacity; f.WorkersHired++)
                World.People.Spawn(new PersonSpec(arch, cls, new FacilityId(f.Id), FacilityId.None, EntryPoint.GroundLobby, template, false));
        }

        private EconomySystem Eco { get { return World.Economy as EconomySystem; } }

        /// <summary>
        /// Each weekday an office with vacancies hires about a third of its capacity, scaled by
        /// its appeal (the office market band) and the trade desk's intake ramp; the fraction
        /// is rounded by a draw. A vacated office hires again from its relet day.
        /// </summary>
        private void HireWorkers(FacilityInstance f, int day, Pcg32 rng)
        {
            int vacancies = f.Def.Capacity - f.WorkersHired;
            if (vacancies <= 0 || !Operating(f) || f.ReletAtDay >= 0) return;
            int pct = InfluenceConfig.AppealFactor(GetAppeal(new FacilityId(f.Id)), _influence.OfficeFloorPct,
                _influence.OfficeLoAppeal, _influence.OfficeHiAppeal) * (Eco?.TradeOfficeHireRampPercent ?? 100) / 100;
            int hires = Math.Min(vacancies, (f.Def.Capacity * pct + rng.NextInt(OfficeFillDays * 100)) / (OfficeFillDays * 100));
            for (int n = 0; n < hires; n++)
                World.People.Spawn(new PersonSpec(Archetype.OfficeWorker, PersonClass.Tenant, new FacilityId(f.Id),
                    FacilityId.None, EntryPoint.GroundLobby, ScheduleTemplates.OfficeWorker, false));
            f.WorkersHired += hires;
            f.HiredToday += hires;
            if (hires > 0 && !f.Leased) MoveIn(f, day);
        }

        /// <summary>
        /// A condo for sale finds a buyer with the CondoBuy percent of its price band (up to 3/4,
        /// up to, up to 3/2 of the default price, or above), scaled by its appeal (the condo
        /// market band). The price is paid at once and the owners move in for the evening.
        /// </summary>
        private void SellCondo(FacilityInstance f, int day, Pcg32 rng)
        {
            if (f.Leased || f.ReletAtDay >= 0 || !Operating(f)) return;
            long ratio = f.CondoPrice * 100 / Math.Max(1L, f.Def.DefaultCondoPrice);
            int pct = ratio <= 75 ? _bal.CondoBuyCheapPercent : ratio <= 100 ? _bal.CondoBuyFairPercent
                : ratio <= 150 ? _bal.CondoBuyHighPercent : _bal.CondoBuyLuxuryPercent;
            FacilityId id = new FacilityId(f.Id);
            pct = pct * InfluenceConfig.AppealFactor(GetAppeal(id), _influence.CondoFloorPct,
                _influence.CondoLoAppeal, _influence.CondoHiAppeal) / 100;
            if (!rng.Chance(pct, 100)) return;
            World.Economy.Credit(f.CondoPrice, TxKind.CondoSale, id);
            for (int n = 0; n < f.Def.Capacity; n++)
                World.People.Spawn(new PersonSpec(Archetype.Resident, PersonClass.Tenant, id, FacilityId.None,
                    EntryPoint.GroundLobby, ScheduleTemplates.Resident, false));
            f.SetFlag(FacilityViewFlags.Occupied, true);
            MoveIn(f, day);
        }

        /// <summary>
        /// A clean, free room is booked for the night with the chance of its rating (an unrated
        /// room goes by its appeal) plus the trade desk's hotel bonus. The guests stay detailed,
        /// since the room checks out on their leaving. A booking whose guests all left the tower
        /// without checking out is closed here, a day on.
        /// </summary>
        private void BookRoom(FacilityInstance f, Pcg32 rng)
        {
            FacilityId id = new FacilityId(f.Id);
            if (f.GuestsBooked > 0)
            {
                World.People.GetOccupants(id, _occupantScratch);
                if (_occupantScratch.Count > 0) return;
                CheckOut(f);
            }
            if (!Operating(f) || f.IsDirty || f.IsInfested || (f.Flags & FacilityViewFlags.EventHighlight) != 0) return;
            int pct;
            switch (f.Rating)
            {
                case Rating.A: pct = _bal.HotelBookProbA; break;
                case Rating.B: pct = _bal.HotelBookProbB; break;
                case Rating.C: pct = _bal.HotelBookProbC; break;
                default: pct = _influence.HotelNoneBasePct + GetAppeal(id) * _influence.HotelNoneAppealPct / 100; break;
            }
            if (!rng.Chance(pct + (Eco?.TradeHotelBookingBonus ?? 0), 100)) return;
            f.GuestsBooked = Math.Max(1, f.Def.Capacity);
            f.RoomNightsPending++;
            f.SetFlag(FacilityViewFlags.Occupied, true);
            for (int n = 0; n < f.GuestsBooked; n++)
                World.People.Spawn(new PersonSpec(Archetype.HotelGuest, PersonClass.Tenant, id, FacilityId.None,
                    EntryPoint.GroundLobby, ScheduleTemplates.HotelGuest, true));
        }

        // The guests are gone: the night is paid and the room is dirty until it is cleaned.
        private void CheckOut(FacilityInstance f)
        {
            long rate = f.Def.RentTiers.Length == 4 ? f.Def.RentTiers[(byte)f.RentTier] : f.Def.IncomePerCustomer;
            if (rate * f.RoomNightsPending > 0)
                World.Economy.Credit(rate * f.RoomNightsPending, TxKind.HotelIncome, new FacilityId(f.Id));
            f.RoomNightsPending = 0;
            f.GuestsBooked = 0;
            f.SetFlag(FacilityViewFlags.Occupied, false);
            f.SetFlag(FacilityViewFlags.Dirty, true);
            f.DirtySinceTick = World.Tick;
            f.CleanerEnRoute = false;
        }

        /// <summary>
        /// Dirty rooms are cleaned in the order they fell dirty (lower id on ties), each by an
        /// idle housekeeper of the first housekeeping office that has one. An infested room
        /// needs a Repair instead.
        /// </summary>
        private void DispatchCleaners()
        {
            while (true)
            {
                FacilityInstance room = null;
                for (int i = 0; i < _list.Count; i++)
                {
                    FacilityInstance f = _list[i];
                    if (f.IsDirty && !f.IsInfested && !f.CleanerEnRoute && Operating(f)
                        && (room == null || f.DirtySinceTick < room.DirtySinceTick)) room = f;
                }
                if (room == null) return;
                bool sent = false;
                for (int i = 0; i < _list.Count && !sent; i++)
                    sent = _list[i].Kind == _kHousekeeping && Operating(_list[i]) && World.People.TryDispatchStaff(
                        new FacilityId(_list[i].Id), new FacilityId(room.Id), VisitPurpose.Service, _bal.CleanRoomTicks);
                if (!sent) return;
                room.CleanerEnRoute = true;
            }
        }

        /// <summary>
        /// Visitors come to a serving venue in waves through its open hours: VisitorBasePerDay,
        /// scaled by WeekendDemandPercent on the weekend and by the trade desk's excursion bonus,
        /// and held to DailyCustomerCap when the kind has one.
        /// </summary>
        private void SpawnVisitors(FacilityInstance f, int tod, bool weekend)
        {
            if (f.Def.VisitorBasePerDay <= 0 || !Serving(f)) return;
            int waves = 0, done = 0;
            for (int t = 0; t < SimTime.TicksPerDay; t += VisitorWaveTicks)
                if (OpenAt(f.Def, t)) { waves++; if (t <= tod) done++; }
            int daily = f.Def.VisitorBasePerDay * (weekend ? f.Def.WeekendDemandPercent : 100) / 100
                * (100 + (Eco?.TradeExcursionPercent ?? 0)) / 100;
            if (f.Def.DailyCustomerCap > 0) daily = Math.Min(daily, f.Def.DailyCustomerCap);
            Archetype arch = f.CatIndex == Cat.Food ? Archetype.Diner : f.CatIndex == Cat.Shop ? Archetype.Shopper
                : f.Kind == _kTheater ? Archetype.Theatergoer : f.Kind == _kPartyHall ? Archetype.PartyGuest : Archetype.Visitor;
            for (int due = daily * done / waves; f.VisitorsSpawnedToday < due; f.VisitorsSpawnedToday++)
                World.People.Spawn(new PersonSpec(arch, PersonClass.Tenant, FacilityId.None, new FacilityId(f.Id),
                    EntryPoint.GroundLobby, -1, false));
        }

        /// <summary>
        /// Yesterday's evaluation, for the rooms people stay in or visit: the average stress
        /// sampled there against the A and B limits and, for food and shops, yesterday's
        /// customers against their minimums; the worse stands, and an infested room is C. A
        /// tenant (office, food, shop, condo owner) is judged from its first full day and moves
        /// out after ShopVacateCStreak C days running.
        /// </summary>
        private void Evaluate(FacilityInstance f, int day)
        {
            FacilityId id = new FacilityId(f.Id);
            FacilityCrowd crowd = World.People.GetCrowd(id);
            World.People.ResetDayStats(id);
            bool tenant = f.CatIndex == Cat.Office || f.CatIndex == Cat.Food || f.CatIndex == Cat.Shop || f.CatIndex == Cat.Residential;
            if (f.CatIndex < Cat.Office || f.CatIndex > Cat.Entertainment || !Operating(f)
                || (tenant && (!f.Leased || f.ReletDay >= day - 1))) return;
            Rating r = Rating.None;
            if (crowd.HasSamples)
            {
                f.LastEvalAvg = crowd.AvgStressToday;
                f.LastEvalDay = day;
                r = f.LastEvalAvg <= _bal.EvalAMaxAvgStress ? Rating.A : f.LastEvalAvg <= _bal.EvalBMaxAvgStress ? Rating.B : Rating.C;
            }
            if (f.CatIndex == Cat.Food || f.CatIndex == Cat.Shop)
            {
                bool food = f.CatIndex == Cat.Food;
                Rating byCustomers = f.YesterdayCustomers >= (food ? _bal.FoodAMinCustomers : _bal.ShopAMinCustomers) ? Rating.A
                    : f.YesterdayCustomers >= (food ? _bal.FoodBMinCustomers : _bal.ShopBMinCustomers) ? Rating.B : Rating.C;
                if (byCustomers > r) r = byCustomers;
            }
            if (f.IsInfested) r = Rating.C;
            if (r == Rating.None) return;
            if (r != f.Rating) World.Events.Post(World.Tick, SimEventKind.FacilityRated, f.Id, (int)r);
            f.Rating = r;
            f.CRatingStreak = r == Rating.C ? f.CRatingStreak + 1 : 0;
            if (tenant && f.CRatingStreak >= _bal.ShopVacateCStreak) MoveOut(f, day);
        }

        private void MoveIn(FacilityInstance f, int day)
        {
            f.Leased = true;
            f.SetFlag(FacilityViewFlags.Leased, true);
            f.ReletDay = day;
            World.Events.Post(World.Tick, SimEventKind.MoveIn, f.Id, f.Kind.Index);
        }

        // The tenant leaves with its people; a condo's price is refunded to its owners.
        private void MoveOut(FacilityInstance f, int day)
        {
            FacilityId id = new FacilityId(f.Id);
            World.People.EvictFacility(id, DespawnReason.MovedOut);
            if (f.CatIndex == Cat.Residential) Eco?.ForceDebitInternal(f.CondoPrice, TxKind.CondoRefund);
            f.Leased = false;
            f.WorkersHired = 0;
            f.OccupantsNow = 0;
            f.Rating = Rating.None;
            f.CRatingStreak = 0;
            f.ReletAtDay = day + ReletDelayDays;
            f.SetFlag(FacilityViewFlags.Leased | FacilityViewFlags.Occupied, false);
            World.Events.Post(World.Tick, SimEventKind.MoveOut, f.Id, f.Kind.Index);
        }

        // ===== Snapshot contribution ============================================

        public void Contribute(RenderSnapshot snap, in SnapshotRequest req)
        {
            TowerGrid g = World.Grid;
            int c0 = Math.Max(0, req.CellMin);
            int c1 = Math.Min(g.LandWidthCells - 1, req.CellMax);
            IReadOnlyList<int> floors = g.BuiltFloors;
            for (int i = 0; i < floors.Count; i++)
            {
                int floor = floors[i];
                if (!req.ContainsFloor(floor)) continue;
                g.TryGetSlabExtent(floor, out int slabStart, out int slabEndEx);
                int start = snap.Facilities.Count;
                // Cells ascending: one run per facility on this floor, skipping its width.
                for (int c = c0; c <= c1; c++)
                {
                    FacilityInstance f = FindInternal(g.FacilityAt(floor, c));
                    if (f == null) continue;
                    snap.Facilities.Add(new FacilityRun
                    {
                        FacilityId = f.Id,
                        Floor = floor,
                        Cell = f.Cell,
                        Width = f.Width,
                        KindIndex = f.Kind.Index,
                        Flags = f.Flags,
                        Rating = f.Rating,
                        Level = LevelOf(f),
                        BuildPhase = PhaseOf(f, snap.Tick),
                        VariantIndex = f.VariantIndex,
                    });
                    c = f.CellEndEx - 1;
                }
                snap.Floors.Add(new FloorSnap
                {
                    Floor = floor,
                    SlabStart = slabStart,
                    SlabEndEx = slabEndEx,
                    FacilityStart = start,
                    FacilityCount = snap.Facilities.Count - start,
                });
            }
        }

        // 0 empty, 1 under half full, 2 half full or more, 3 full.
        private static byte LevelOf(FacilityInstance f)
        {
            if (f.OccupantsNow <= 0) return 0;
            int cap = f.Def.Capacity;
            return (byte)(cap <= 0 ? 1 : 1 + Math.Min(2, f.OccupantsNow * 2 / cap));
        }

        // Construction progress in thirds, 0..2.
        private static byte PhaseOf(FacilityInstance f, int now)
        {
            if (!f.IsUnderConstruction) return 0;
            int span = f.ConstructionDoneTick - f.BuiltTick;
            if (span <= 0) return 2;
            int p = (now - f.BuiltTick) * 3 / span;
            return (byte)(p < 0 ? 0 : p > 2 ? 2 : p);
        }

        // ===== Persistence ======================================================

        public void WriteSave(SaveWriter w)
        {
            w.Int("ver", SaveSchemaVersion);
            w.Int("nextId", _nextId);
            w.Int("wage", _cleanerWage);
            SaveArrayWriter arr = w.Array("instances");
            for (int i = 0; i < _list.Count; i++) _list[i].WriteSave(arr.AddObject());
        }

        public void ReadSave(SaveReader r, SimWorld world)
        {
            Initialize(world);
            _nextId = r.Int("nextId", 1);
            _cleanerWage = r.Int("wage", DefaultCleanerWage);
            JsonArray arr = r.Array("instances");
            if (arr == null) return;
            for (int i = 0; i < arr.Count; i++)
                Add(FacilityInstance.ReadSave(new SaveReader(arr[i].AsObject()), world.Catalog));
        }
    }
}
