/*
 * Runs the tower's vertical transport: elevator shafts with their cars and per-floor call queues,
 * two-floor stair and escalator pieces, and route planning over both. Commands validate, debit the
 * economy, claim or release grid columns, then bump a transit version that dirties the shaft-info
 * list and the planner cache. Each Tick flushes deferred bulk drops, re-snaps shafts to grid
 * changes, then per shaft runs doors, builds and assigns calls into shared scratch lists, and
 * moves cars, which read those same lists. Riders and cohorts enter through the pickup and bulk
 * methods and leave through IRiderHost callbacks, and WriteSave and ReadSave round-trip all of
 * this state.
 */
using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Transit
{
    /// <summary>
    /// Transit module: stairs/escalator pieces, shafts with discrete cars, the call
    /// dispatcher, per-floor call queues, bulk cohorts and route planning. Tick order
    /// per shaft: doors, call collection and dispatch, motion.
    /// </summary>
    public sealed class TransitSystem : ITransitSystem, ISimModule
    {
        /// <summary>
        /// Set by Initialize or ReadSave; until then the World property throws, so every command
        /// and tick path that goes through World needs one of those calls first.
        /// </summary>
        private SimWorld _world;
        /// <summary>
        /// Every host callback is made with a null-conditional call, so with no host set,
        /// boardings, arrivals and drops still change transit state but nobody is told.
        /// </summary>
        private IRiderHost _host;
        /// <summary>
        /// Consulted for commercial zones and transfer floors; while it is null, escalators cannot
        /// be built, express shafts stop only at floor 0, and the planner finds no transfer floors.
        /// </summary>
        private ILobbyOracle _oracle;
        /// <summary>
        /// Replaced by the world's Balance in Initialize and ReadSave; the default instance only
        /// serves until one of them runs.
        /// </summary>
        private Balance _bal = new Balance();

        /// <summary>
        /// New shafts take increasing ids and are appended, and removal keeps order, so the list
        /// stays sorted; FindShaft's binary search depends on that.
        /// </summary>
        private readonly List<Shaft> _shafts = new List<Shaft>();        // id ascending
        /// <summary>
        /// Pieces are appended with increasing ids and removed by index, keeping the order
        /// FindPieceIndex's binary search needs.
        /// </summary>
        private readonly List<TransitPiece> _pieces = new List<TransitPiece>(); // id ascending
        /// <summary>
        /// Ids are never handed back when a shaft or piece is removed; the piece counter also feeds
        /// each shaft's column id, so columns and pieces share one id space.
        /// </summary>
        private int _nextShaftId = 1;
        private int _nextPieceId = 1;
        /// <summary>
        /// Incremented by BumpVersion on every structural change and stamped onto each planned
        /// Journey, so a journey carrying an older value was planned against an older network.
        /// </summary>
        private int _transitVersion;

        /// <summary>
        /// Grid version at the last reconcile; ReconcileGridChanges does nothing while the grid
        /// still reports this value.
        /// </summary>
        private int _gridVersionSeen;

        /// <summary>
        /// Bulk requests rejected by EnqueueBulk are staged here and reported to the host at the
        /// start of the next tick, in the order they were staged.
        /// </summary>
        private readonly List<PendingDrop> _pendingDrops = new List<PendingDrop>();
        /// <summary>
        /// Cached projection for the Shafts property, rebuilt only when the dirty flag is set.
        /// </summary>
        private readonly List<ShaftInfo> _shaftInfos = new List<ShaftInfo>();
        private bool _shaftInfosDirty = true;

        // Scratch reused across ticks - no per-step allocation.
        private readonly List<int> _callFloor = new List<int>();
        /// <summary>
        /// Parallel per-call lists built by BuildCalls for one shaft at a time: direction as an
        /// int, the head entry's enqueue tick, and the claim, which is -1 when unclaimed, a car
        /// index, or ClaimDeferred.
        /// </summary>
        private readonly List<int> _callDir = new List<int>();
        private readonly List<int> _callHead = new List<int>();
        private readonly List<int> _callClaim = new List<int>();
        /// <summary>
        /// Indices of unclaimed calls, sorted oldest-first for the dispatcher's final pass.
        /// </summary>
        private readonly List<int> _callOrder = new List<int>();
        /// <summary>
        /// Per-car scratch for one shaft: the raw sweep end of each moving car and whether the car
        /// was dispatched during the current pass.
        /// </summary>
        private readonly List<int> _carSweepEnd = new List<int>();
        private readonly List<bool> _carDispatched = new List<bool>();
        /// <summary>
        /// Holds the freshly computed express stop set while it is compared with the cached one.
        /// </summary>
        private readonly List<int> _stopScratch = new List<int>();
        /// <summary>
        /// Tick number used for enqueue, board and wait arithmetic; set at the top of Tick and
        /// restored by ReadSave.
        /// </summary>
        private int _tickNow;

        // Planner cache (route planning runs every request).
        private int _planTransitVersion = -1, _planGridVersion = -1;
        /// <summary>
        /// Stairs and escalators each sorted by (lower floor, cell, id), plus the sorted distinct
        /// transfer floors; rebuilt by RefreshPlannerCache only when the transit or grid version
        /// moved.
        /// </summary>
        private readonly List<TransitPiece> _stairsSorted = new List<TransitPiece>();
        private readonly List<TransitPiece> _escSorted = new List<TransitPiece>();
        private readonly List<int> _transferFloors = new List<int>();

        /// <summary>
        /// A bulk request merges into the queue tail only if that tail was enqueued at most this
        /// many ticks before the current tick; e.g. a tail enqueued at tick 100 accepts merges up
        /// to tick 132.
        /// </summary>
        internal const int BulkMergeWindowTicks = 32;
        private const int SaveSchemaVersion = 1;
        /// <summary>
        /// Marks a call left for a moving car: it is not negative, so later passes treat it as
        /// taken, and no car has this index, so TryNextStop and FindClaimedCallAt never match it.
        /// </summary>
        private const int ClaimDeferred = int.MaxValue;

        public string Name { get { return "transit"; } }
        public int TransitVersion { get { return _transitVersion; } }

        public void SetRiderHost(IRiderHost host) { _host = host; }
        public void SetLobbyOracle(ILobbyOracle oracle) { _oracle = oracle; }

        /// <summary>
        /// Resets all shafts, pieces, staged drops and counters for a fresh world; hooks set
        /// through SetRiderHost and SetLobbyOracle are kept.
        /// </summary>
        public void Initialize(SimWorld world)
        {
            _world = world;
            _bal = world.Balance;
            _shafts.Clear();
            _pieces.Clear();
            _pendingDrops.Clear();
            _nextShaftId = 1;
            _nextPieceId = 1;
            _transitVersion = 0;
            // Taking the grid's current version means the first tick does not re-snap shafts
            // unless the grid changes afterwards.
            _gridVersionSeen = world.Grid.Version;
            _tickNow = world.Tick;
            _shaftInfosDirty = true;
            InvalidatePlannerCache();
        }

        private SimWorld World
        {
            // Guards every path that needs the world; the private fields are read directly only
            // where a null world is tolerated.
            get { return _world ?? throw new InvalidOperationException("TransitSystem not initialized"); }
        }

        // ===== Queries ==========================================================

        public int CountShafts { get { return _shafts.Count; } }

        /// <summary>
        /// Returns the same list instance each time; after a BumpVersion the next read rebuilds it
        /// in place, so callers holding the list see its contents change.
        /// </summary>
        public IReadOnlyList<ShaftInfo> Shafts
        {
            get
            {
                if (_shaftInfosDirty)
                {
                    _shaftInfos.Clear();
                    for (int i = 0; i < _shafts.Count; i++)
                    {
                        Shaft s = _shafts[i];
                        _shaftInfos.Add(new ShaftInfo(new ShaftId(s.Id), s.Kind, s.Cell,
                            s.FloorMin, s.FloorMax, s.Cars.Count));
                    }
                    _shaftInfosDirty = false;
                }
                return _shaftInfos;
            }
        }

        /// <summary>
        /// Builds a fresh ShaftInfo from the live shaft rather than reading the cached list, so it
        /// is current even while the cache is dirty.
        /// </summary>
        public bool TryGetShaft(ShaftId id, out ShaftInfo info)
        {
            Shaft s = FindShaft(id.Value);
            if (s == null) { info = default(ShaftInfo); return false; }
            info = new ShaftInfo(new ShaftId(s.Id), s.Kind, s.Cell, s.FloorMin, s.FloorMax,
                s.Cars.Count);
            return true;
        }

        /// <summary>
        /// Matches stair and escalator pieces only, and only on their lower floor; the cell test is
        /// half-open, e.g. a piece at cell 4 with width 3 covers cells 4, 5 and 6.
        /// </summary>
        public bool HasVerticalPieceAt(int floor, int cell)
        {
            for (int i = 0; i < _pieces.Count; i++)
            {
                TransitPiece p = _pieces[i];
                if (p.LowerFloor == floor && cell >= p.Cell && cell < p.Cell + p.Width)
                    return true;
            }
            return false;
        }

        // ===== Commands =========================================================

        public void TryApplyCommand(in SimCommand cmd, ref CommandResult result)
        {
            // Kinds not listed fall through without touching result, so other modules can answer
            // them; Build also leaves result untouched when the facility is not a transit piece.
            switch (cmd.Kind)
            {
                case CommandKind.BuildShaft:
                    result = CmdBuildShaft(cmd.A, cmd.B, cmd.C, cmd.D); break;
                case CommandKind.RemoveShaft:
                    result = CmdRemoveShaft(cmd.A); break;
                case CommandKind.ExtendShaft:
                    result = CmdExtendShaft(cmd.A, cmd.B, cmd.C); break;
                case CommandKind.ShrinkShaft:
                    result = CmdShrinkShaft(cmd.A, cmd.B); break;
                case CommandKind.AddCar:
                    result = CmdAddCar(cmd.A, cmd.B); break;
                case CommandKind.RemoveCar:
                    result = CmdRemoveCar(cmd.A, cmd.B); break;
                case CommandKind.SetCarWaitingFloor:
                    result = CmdSetCarWaitingFloor(cmd.A, cmd.B, cmd.C); break;
                case CommandKind.SetFloorServed:
                    result = CmdSetFloorServed(cmd.A, cmd.B, cmd.C != 0); break;
                case CommandKind.SetShaftSchedule:
                    result = CmdSetShaftSchedule(cmd.A, cmd.B, cmd.C, cmd.D); break;
                case CommandKind.SetShaftParams:
                    result = CmdSetShaftParams(cmd.A, cmd.B, cmd.C); break;
                case CommandKind.Build:
                    TryBuildPiece(cmd.A, cmd.B, cmd.C, ref result); break;
                case CommandKind.DemolishTransit:
                    TryDemolishPiece(cmd.A, ref result); break;
                default:
                    break; // not ours
            }
        }

        /// <summary>
        /// Checks run in a fixed order and each failure returns before money or grid change: kind
        /// range, floor order, bounds, shaft limit, standard span limit, express basement rule,
        /// then end-to-end stacking.
        /// </summary>
        private CommandResult CmdBuildShaft(int kindRaw, int cell, int floorMin, int floorMax)
        {
            SimWorld w = World;
            // Only raw values 0 to 2 are accepted before the cast to ElevatorKind.
            if (kindRaw < 0 || kindRaw > 2) return CommandResult.Failure(BuildFail.BadArgument);
            ElevatorKind kind = (ElevatorKind)kindRaw;
            if (floorMin > floorMax) return CommandResult.Failure(BuildFail.BadArgument);
            int widthCells = _bal.ShaftWidthCells(kind);
            if (!w.Grid.InBounds(cell, widthCells))
                return CommandResult.Failure(BuildFail.OutOfBounds);
            if (_shafts.Count >= _bal.MaxShafts)
                return CommandResult.Failure(BuildFail.LimitReached);
            // Span counts both end floors, e.g. floors -2 to 5 give 8.
            int span = floorMax - floorMin + 1;
            if (kind == ElevatorKind.Standard && span > _bal.StandardMaxSpanFloors)
                return CommandResult.Failure(BuildFail.LimitReached);
            if (kind == ElevatorKind.Express && floorMin < 0)
                return CommandResult.Failure(BuildFail.ExpressNoBasement);

            // A new shaft stacked end-to-end on an overlapping shaft that is already at
            // its maximum span is refused.
            for (int sh = 0; sh < _shafts.Count; sh++)
            {
                Shaft other = _shafts[sh];
                // Half-open cell intervals overlap, e.g. a new shaft at cell 10 with width 2
                // against one at cell 11 with width 2: 10 < 13 and 11 < 12, so they overlap.
                bool overlaps = cell < other.Cell + other.WidthCells && other.Cell < cell + widthCells;
                // Refused only when the new range starts right above or ends right below the other
                // shaft and that shaft is a standard one already at its full span.
                if (overlaps && (other.FloorMax == floorMin - 1 || other.FloorMin == floorMax + 1)
                    && IsAtMaxSpan(other))
                    return CommandResult.Failure(BuildFail.NotAllowed);
            }

            // Place the column on every free floor; reject if nothing places.
            byte[] state = new byte[span];
            bool anyPlaced = false;
            for (int f = floorMin; f <= floorMax; f++)
            {
                // A floor without a slab is recorded as Unclaimed so ReconcileGridChanges can
                // claim it once a slab appears; a slab floor whose cells are taken becomes
                // Blocked.
                if (!w.Grid.TryGetSlabExtent(f, out _, out _)) { state[f - floorMin] = FloorClaim.Unclaimed; continue; }
                if (w.Grid.TransitRangeFree(f, cell, widthCells))
                {
                    state[f - floorMin] = FloorClaim.Claimed;
                    anyPlaced = true;
                }
                else state[f - floorMin] = FloorClaim.Blocked;
            }
            // At least one floor must be claimable, otherwise nothing is charged.
            if (!anyPlaced) return CommandResult.Failure(BuildFail.NoSupport);

            // Base shaft price, a per-floor price over the whole span (including floors that were
            // not claimed), and one car; e.g. an 8-floor span costs base + 8 * per-floor + one
            // car.
            long cost = _bal.ShaftCost(kind) + _bal.ShaftPerFloorCost * span + _bal.CarCost(kind);
            // Debit comes after every validation and before any grid write, so a failed purchase
            // leaves the grid untouched.
            if (!w.Economy.TryDebit(cost, TxKind.Construction, FacilityId.None))
                return CommandResult.Failure(BuildFail.InsufficientFunds);

            // The column takes its own id from the piece counter, and the grid is tagged with that
            // id on every claimed floor; Disabled starts all false, so every claimed floor is
            // served at first.
            Shaft s = new Shaft
            {
                Id = _nextShaftId++,
                Kind = kind,
                Cell = cell,
                FloorMin = floorMin,
                FloorMax = floorMax,
                ColumnPieceId = _nextPieceId++,
                ResponseThreshold = _bal.DefaultResponseThresholdFloors,
                DepartureDelay = _bal.DefaultDepartureDelayTicks,
                FloorState = state,
                Disabled = new bool[span],
                Capacity = _bal.CarCapacity(kind),
                Speed = Fix32.FromMilli(_bal.SpeedMilliFloors(kind)),
                WidthCells = widthCells,
            };
            // Only floors marked Claimed in the state array are written to the grid, matching what
            // removal and shrinking clear later.
            TransitPieceId colPid = new TransitPieceId(s.ColumnPieceId);
            for (int f = floorMin; f <= floorMax; f++)
            {
                if (state[f - floorMin] == FloorClaim.Claimed)
                    w.Grid.SetTransit(f, cell, widthCells, colPid);
            }
            // Bounds must be recomputed before the first car is placed, because the car's waiting
            // floor and position come from BottomServed.
            s.RecomputeServedBounds();
            // One car at BottomServed, the lowest served floor.
            Car initCar = new Car
            {
                WaitingFloor = s.BottomServed,
                Pos = Fix32.FromInt(s.BottomServed),
            };
            // The first car is part of the price charged above and starts parked at its waiting
            // floor.
            s.Cars.Add(initCar);
            _shafts.Add(s);
            // Express stops are cached before the version bump so any replanning triggered by the
            // bump sees them.
            RefreshExpressStopCache(s);
            BumpVersion();
            // The new shaft id is returned as the result value.
            return CommandResult.Success(cost, s.Id);
        }

        /// <summary>
        /// Removal runs in order: queued waiters fail, riders are put out, claimed grid cells are
        /// released, and the shaft leaves the list; nothing is refunded.
        /// </summary>
        private CommandResult CmdRemoveShaft(int shaftId)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);

            // Fail all queued waiters.
            SimWorld w = World;
            ShaftId sid = new ShaftId(s.Id);
            // Entries before Head have already boarded, so only the live part of each queue is
            // reported as failed.
            for (int qi = 0; qi < s.Queues.Count; qi++)
            {
                FloorQueue q = s.Queues[qi];
                for (int e = q.Head; e < q.Entries.Count; e++)
                {
                    QEntry en = q.Entries[e];
                    if (en.IsBulk)
                        _host?.OnBulkDropped(new CohortId(en.Id), sid, q.Floor, en.Count,
                            PickupFailReason.ShaftRemoved);
                    else
                        _host?.OnPickupFailed(new PersonId(en.Id), sid, q.Floor,
                            PickupFailReason.ShaftRemoved);
                }
                q.Entries.Clear();
                q.Head = 0;
                q.Total = 0;
            }
            // All queues were just emptied, so the shaft's pending count is reset to match them.
            s.PendingTotal = 0;

            // Riders inside alight at the nearest stop.
            for (int ci = 0; ci < s.Cars.Count; ci++)
                ForceAlightAll(s, s.Cars[ci]);

            // Clear pieces.
            TransitPieceId colPid = new TransitPieceId(s.ColumnPieceId);
            // Only Claimed floors carry this column's id in the grid; Blocked and Unclaimed floors
            // are left alone.
            for (int f = s.FloorMin; f <= s.FloorMax; f++)
            {
                if (s.FloorState[f - s.FloorMin] == FloorClaim.Claimed)
                    w.Grid.ClearTransit(f, s.Cell, s.WidthCells, colPid);
            }
            _shafts.Remove(s);
            BumpVersion();
            return CommandResult.Success(0, s.Id);
        }

        /// <summary>
        /// Grows the span at either end; e.g. floors 2..6 extended up 2 and down 1 become 1..8 with
        /// span 8, and old index i moves to i + 1.
        /// </summary>
        private CommandResult CmdExtendShaft(int shaftId, int floorsUp, int floorsDown)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);
            // At least one direction must be positive and neither may be negative.
            if (floorsUp < 0 || floorsDown < 0 || (floorsUp == 0 && floorsDown == 0))
                return CommandResult.Failure(BuildFail.BadArgument);
            SimWorld w = World;
            int newMin = s.FloorMin - floorsDown;
            int newMax = s.FloorMax + floorsUp;
            if (s.Kind == ElevatorKind.Express && newMin < 0)
                return CommandResult.Failure(BuildFail.ExpressNoBasement);
            int newSpan = newMax - newMin + 1;
            if (s.Kind == ElevatorKind.Standard && newSpan > _bal.StandardMaxSpanFloors)
                return CommandResult.Failure(BuildFail.LimitReached);
            // Only the added floors are charged, with no base price and no car; the charge covers
            // floors that end up Blocked or Unclaimed too.
            long cost = _bal.ShaftPerFloorCost * (floorsUp + floorsDown);
            if (!w.Economy.TryDebit(cost, TxKind.Construction, FacilityId.None))
                return CommandResult.Failure(BuildFail.InsufficientFunds);

            byte[] newState = new byte[newSpan];
            bool[] newDis = new bool[newSpan];
            // Offset of the old floors inside the new arrays, e.g. old min 2 and new min 1 give
            // shift 1.
            int shift = s.FloorMin - newMin;
            for (int i = 0; i < s.FloorState.Length; i++)
            {
                newState[shift + i] = s.FloorState[i];
                newDis[shift + i] = s.Disabled[i];
            }
            TransitPieceId colPid = new TransitPieceId(s.ColumnPieceId);
            for (int f = newMin; f <= newMax; f++)
            {
                if (f >= s.FloorMin && f <= s.FloorMax) continue; // existing floor
                int idx = f - newMin;
                if (!w.Grid.TryGetSlabExtent(f, out _, out _)) { newState[idx] = FloorClaim.Unclaimed; continue; }
                if (w.Grid.TransitRangeFree(f, s.Cell, s.WidthCells))
                {
                    // New floors are claimed immediately when free; the rules match CmdBuildShaft,
                    // so an added floor can also end up Blocked or Unclaimed.
                    w.Grid.SetTransit(
                        f,
                        s.Cell,
                        s.WidthCells,
                        colPid);
                    newState[idx] = FloorClaim.Claimed;
                }
                else newState[idx] = FloorClaim.Blocked;
            }
            // Bounds and arrays are swapped together so FloorMin and the array lengths stay
            // consistent before the served bounds are recomputed.
            s.FloorMin = newMin;
            s.FloorMax = newMax;
            s.FloorState = newState;
            s.Disabled = newDis;
            s.RecomputeServedBounds();
            RefreshExpressStopCache(s);
            BumpVersion();
            return CommandResult.Success(cost, s.Id);
        }

        /// <summary>
        /// Only an end floor can be cut; a one-floor shaft is removed outright, returning whatever
        /// the removal result is.
        /// </summary>
        private CommandResult CmdShrinkShaft(int shaftId, int floor)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);
            if (s.FloorMin == s.FloorMax) return CmdRemoveShaft(shaftId);
            bool bottom = floor == s.FloorMin;
            bool top = floor == s.FloorMax;
            if (!bottom && !top)
                return CommandResult.Failure(BuildFail.NotAllowed); // mid-span: disable instead
            SimWorld w = World;
            int idx = floor - s.FloorMin;
            // The column's grid mark is cleared only when this floor was actually claimed.
            if (s.FloorState[idx] == FloorClaim.Claimed)
                w.Grid.ClearTransit(floor, s.Cell, s.WidthCells, new TransitPieceId(s.ColumnPieceId));

            // Drop queue entries at that floor, and those bound for it.
            DropQueuedAtFloor(s, floor);
            // Entries bound for the cut floor are dropped because the shaft can no longer deliver
            // them there.
            DropQueuedDestinedTo(s, floor);

            // Copy skips the first old slot when the bottom is cut and the last when the top is
            // cut, e.g. span 5 cut at the bottom copies old slots 1..4 into 0..3.
            int newSpan = s.SpanFloors - 1;
            byte[] newState = new byte[newSpan];
            bool[] newDis = new bool[newSpan];
            int src = bottom ? 1 : 0;
            for (int i = 0; i < newSpan; i++)
            {
                newState[i] = s.FloorState[src + i];
                newDis[i] = s.Disabled[src + i];
            }
            // Bounds are moved only after the copy, which reads from the old arrays.
            if (bottom) s.FloorMin++; else s.FloorMax--;
            s.FloorState = newState;
            s.Disabled = newDis;
            s.RecomputeServedBounds();

            // Runs after the bounds moved, so NearestStop no longer sees the cut floor and riders
            // heading there are sent to the nearest remaining stop.
            RedirectOccupantDests(s, floor);

            // Cars outside the new span are clamped into it; waiting and goal floors on
            // the removed floor move to the nearest stop.
            int nearest = NearestStop(s, floor);
            for (int ci = 0; ci < s.Cars.Count; ci++)
            {
                Car car = s.Cars[ci];
                // A car level with or partly into the cut floor rounds outside the new span and is
                // snapped to the new end floor.
                int pf = car.Pos.RoundToInt();
                if (pf < s.FloorMin) car.Pos = Fix32.FromInt(s.FloorMin);
                else if (pf > s.FloorMax) car.Pos = Fix32.FromInt(s.FloorMax);
                if (nearest != int.MinValue)
                {
                    if (car.WaitingFloor == floor || !s.IsServed(car.WaitingFloor))
                        car.WaitingFloor = nearest;
                    if (car.GoalFloor == floor || !s.InSpan(car.GoalFloor))
                    {
                        car.GoalFloor = nearest;
                        // Cars sent there on a call, a return or an express run are parked, so
                        // TickMotion sends them to their waiting floor next; busy cars keep
                        // serving their riders.
                        if (car.Mode == CarMode.ToCall || car.Mode == CarMode.ToWaiting
                            || car.Mode == CarMode.ExpressRun)
                            car.Mode = CarMode.Parked;
                    }
                }
            }
            RefreshExpressStopCache(s);
            BumpVersion();
            return CommandResult.Success(0, s.Id);
        }

        // True when a standard shaft already spans `_bal.StandardMaxSpanFloors`.
        private bool IsAtMaxSpan(Shaft s)
        {
            // Express and other non-standard kinds never count as full span, so stacking on them
            // is not refused.
            return s.Kind == ElevatorKind.Standard && s.SpanFloors >= _bal.StandardMaxSpanFloors;
        }

        /// <summary>
        /// The waiting floor only has to be served, not an express stop; the new car starts parked
        /// there, and its index is the result.
        /// </summary>
        private CommandResult CmdAddCar(int shaftId, int waitingFloor)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);
            if (s.Cars.Count >= _bal.MaxCarsPerShaft) return CommandResult.Failure(BuildFail.LimitReached);
            if (!s.IsServed(waitingFloor)) return CommandResult.Failure(BuildFail.NotAllowed);
            long cost = _bal.CarCost(s.Kind);
            if (!World.Economy.TryDebit(cost, TxKind.Construction, FacilityId.None))
                return CommandResult.Failure(BuildFail.InsufficientFunds);
            s.Cars.Add(new Car { WaitingFloor = waitingFloor, Pos = Fix32.FromInt(waitingFloor) });
            BumpVersion();
            return CommandResult.Success(cost, s.Cars.Count - 1);
        }

        /// <summary>
        /// Car indices are positions in the list, so removing one shifts every later car's index
        /// down by one.
        /// </summary>
        private CommandResult CmdRemoveCar(int shaftId, int carIndex)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);
            if (carIndex < 0 || carIndex >= s.Cars.Count)
                return CommandResult.Failure(BuildFail.NotFound);
            // Riders are put out before the car leaves the list, while its contents are still
            // readable.
            ForceAlightAll(s, s.Cars[carIndex]);
            s.Cars.RemoveAt(carIndex);
            BumpVersion();
            return CommandResult.Success(0, intResult: 0);
        }

        /// <summary>
        /// Reports every rider and cohort in the car as arrived at the stop nearest the car, with
        /// ride time measured from each board tick, then empties every list and zeroes the load.
        /// </summary>
        private void ForceAlightAll(Shaft s, Car car)
        {
            ShaftId sid = new ShaftId(s.Id);
            int now = World.Tick;
            int floor = NearestStopToPos(s, car.Pos);
            for (int i = 0; i < car.RiderIds.Count; i++)
                _host?.OnAlighted(new PersonId(car.RiderIds[i]), sid, floor,
                    now - car.RiderBoardTicks[i]);
            for (int i = 0; i < car.BatchCohorts.Count; i++)
                _host?.OnBulkArrived(new CohortId(car.BatchCohorts[i]), sid, floor,
                    car.BatchCounts[i], now - car.BatchBoardTicks[i]);
            car.RiderIds.Clear();
            car.RiderDests.Clear();
            car.RiderBoardTicks.Clear();
            car.BatchCohorts.Clear();
            car.BatchDests.Clear();
            car.BatchCounts.Clear();
            car.BatchBoardTicks.Clear();
            car.Load = 0;
        }

        /// <summary>
        /// Rounds the position to pick a stop but falls back to the truncated floor when the shaft
        /// has no stops, e.g. position 3.6 looks for the stop nearest 4 and falls back to 3.
        /// </summary>
        private int NearestStopToPos(Shaft s, Fix32 pos)
        {
            int f = pos.FloorToInt();
            int n = NearestStop(s, pos.RoundToInt());
            return n == int.MinValue ? f : n;
        }

        /// <summary>
        /// Only the target is changed and the version is not bumped; the car heads there the next
        /// time it is parked or returning.
        /// </summary>
        private CommandResult CmdSetCarWaitingFloor(int shaftId, int carIndex, int floor)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);
            if (carIndex < 0 || carIndex >= s.Cars.Count)
                return CommandResult.Failure(BuildFail.NotFound);
            if (!s.IsServed(floor)) return CommandResult.Failure(BuildFail.NotAllowed);
            s.Cars[carIndex].WaitingFloor = floor;
            return CommandResult.Success(0, intResult: 0);
        }

        /// <summary>
        /// Idempotent either way: enabling a served floor or disabling a disabled one succeeds with
        /// no change and no version bump.
        /// </summary>
        private CommandResult CmdSetFloorServed(int shaftId, int floor, bool served)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);
            if (!s.InSpan(floor)) return CommandResult.Failure(BuildFail.BadArgument);
            int idx = floor - s.FloorMin;
            if (served)
            {
                if (!s.Disabled[idx]) return CommandResult.Success(0, 0); // already served
                s.Disabled[idx] = false;
                s.RecomputeServedBounds();
                RefreshExpressStopCache(s);
                BumpVersion();
                return CommandResult.Success(0, intResult: 0);
            }
            // Disabling: a car waiting on the floor blocks it.
            for (int ci = 0; ci < s.Cars.Count; ci++)
                if (s.Cars[ci].WaitingFloor == floor) return CommandResult.Failure(BuildFail.NotAllowed);
            if (s.Disabled[idx]) return CommandResult.Success(0, 0);
            s.Disabled[idx] = true;
            // Bounds are recomputed before the queues are touched so NearestStop inside
            // RedirectOccupantDests skips the disabled floor.
            s.RecomputeServedBounds();
            // Both direction queues at the floor are failed, entries elsewhere bound for it are
            // failed, and riders already aboard are sent to the nearest stop.
            DropQueuedAtFloor(s, floor);
            DropQueuedDestinedTo(s, floor);
            RedirectOccupantDests(s, floor);
            RefreshExpressStopCache(s);
            BumpVersion();
            return CommandResult.Success(0, intResult: 0);
        }

        /// <summary>
        /// Queued riders and cohorts at a floor are dropped with FloorUnserved. Queue
        /// totals and the shaft pending count move together.
        /// </summary>
        private void DropQueuedAtFloor(Shaft s, int floor)
        {
            ShaftId sid = new ShaftId(s.Id);
            for (int qi = 0; qi < s.Queues.Count; qi++)
            {
                FloorQueue q = s.Queues[qi];
                // Both direction queues at the floor match, since only the floor is compared.
                if (q.Floor != floor || q.Total == 0) continue;
                for (int e = q.Head; e < q.Entries.Count; e++)
                {
                    QEntry en = q.Entries[e];
                    if (en.IsBulk)
                        _host?.OnBulkDropped(new CohortId(en.Id), sid, floor, en.Count,
                            PickupFailReason.FloorUnserved);
                    else
                        _host?.OnPickupFailed(new PersonId(en.Id), sid, floor,
                            PickupFailReason.FloorUnserved);
                }
                // Total counts only live entries, so subtracting it keeps the shaft's pending
                // count equal to the sum of its queues.
                s.PendingTotal -= q.Total;
                q.Entries.Clear();
                q.Head = 0;
                q.Total = 0;
            }
        }

        /// <summary>
        /// Rewrites every rider and batch destination equal to the floor in every car to the
        /// nearest stop, leaving the car's load and order unchanged; with no stops at all nothing
        /// changes.
        /// </summary>
        private void RedirectOccupantDests(Shaft s, int floor)
        {
            int nearest = NearestStop(s, floor);
            if (nearest == int.MinValue) return;
            for (int ci = 0; ci < s.Cars.Count; ci++)
            {
                Car car = s.Cars[ci];
                for (int i = 0; i < car.RiderDests.Count; i++)
                    if (car.RiderDests[i] == floor) car.RiderDests[i] = nearest;
                for (int i = 0; i < car.BatchDests.Count; i++)
                    if (car.BatchDests[i] == floor) car.BatchDests[i] = nearest;
            }
        }

        /// <summary>
        /// Modes holds 2 day kinds times 6 periods; e.g. day 1, period 2 lands in slot 8; mode
        /// values 0 to 2 are cast to ScheduleMode when Tick reads the slot.
        /// </summary>
        private CommandResult CmdSetShaftSchedule(int shaftId, int day, int period, int mode)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);
            if (day < 0 || day > 1 || period < 0 || period > 5 || mode < 0 || mode > 2)
                return CommandResult.Failure(BuildFail.BadArgument);
            s.Modes[day * 6 + period] = (byte)mode;
            return CommandResult.Success(0, intResult: 0);
        }

        /// <summary>
        /// The threshold is in floors and the delay in ticks; both are checked only for being
        /// non-negative, and neither bumps the version.
        /// </summary>
        private CommandResult CmdSetShaftParams(int shaftId, int responseThreshold,
            int departureDelay)
        {
            Shaft s = FindShaft(shaftId);
            if (s == null) return CommandResult.Failure(BuildFail.NotFound);
            if (responseThreshold < 0 || departureDelay < 0)
                return CommandResult.Failure(BuildFail.BadArgument);
            s.ResponseThreshold = responseThreshold;
            s.DepartureDelay = departureDelay;
            return CommandResult.Success(0, intResult: 0);
        }

        // ===== Re-snap on grid version ==========================================

        private void ReconcileGridChanges()
        {
            SimWorld w = World;
            if (w.Grid.Version == _gridVersionSeen) return;
            bool changed = false;
            for (int si = 0; si < _shafts.Count; si++)
            {
                Shaft s = _shafts[si];
                bool colChange = false;
                for (int f = s.FloorMin; f <= s.FloorMax; f++)
                {
                    int idx = f - s.FloorMin;
                    // Example: a slab built on floor 7 inside the span claims the column there
                    // when its cells are free, else marks it Blocked; either way the served bounds
                    // are recomputed.
                    if (s.FloorState[idx] == FloorClaim.Unclaimed && w.Grid.TryGetSlabExtent(f, out _, out _))
                    {
                        if (w.Grid.TransitRangeFree(f, s.Cell, s.WidthCells))
                        {
                            w.Grid.SetTransit(f, s.Cell, s.WidthCells,
                                new TransitPieceId(s.ColumnPieceId));
                            s.FloorState[idx] = FloorClaim.Claimed;
                        }
                        else s.FloorState[idx] = FloorClaim.Blocked;
                        colChange = true;
                    }
                }
                if (colChange)
                {
                    s.RecomputeServedBounds();
                    changed = true;
                }
                // Express stops depend on the oracle as well as on the column, so they are
                // rechecked for every shaft on any grid change, not just when a column changed.
                if (RevalidateExpressStops(s)) changed = true;
            }
            _gridVersionSeen = w.Grid.Version;
            if (changed) BumpVersion();
        }

        /// <summary>
        /// Stores the express stop floors in ascending order; other shaft kinds return early and
        /// keep an empty list.
        /// </summary>
        private void RefreshExpressStopCache(Shaft s)
        {
            if (s.Kind != ElevatorKind.Express) return;
            s.ExpressStops.Clear();
            for (int f = s.FloorMin; f <= s.FloorMax; f++)
                if (StopsAt(s, f)) s.ExpressStops.Add(f);
        }

        /// <summary>
        /// Express stops are revalidated after a grid change. When a floor stops being
        /// a stop, waiters there and entries bound for it are dropped, and occupant
        /// destinations off the stop set are redirected.
        /// </summary>
        private bool RevalidateExpressStops(Shaft s)
        {
            if (s.Kind != ElevatorKind.Express) return false;
            _stopScratch.Clear();
            for (int f = s.FloorMin; f <= s.FloorMax; f++)
                if (StopsAt(s, f)) _stopScratch.Add(f);
            bool same = _stopScratch.Count == s.ExpressStops.Count;
            if (same)
                for (int i = 0; i < _stopScratch.Count; i++)
                    if (_stopScratch[i] != s.ExpressStops[i]) { same = false; break; }
            if (same) return false;
            // Merge walk over two ascending lists: for each old stop, skip past smaller new stops;
            // if the new list has no equal entry, the old stop was removed. E.g. old {0, 15, 30}
            // and new {0, 30} treat 15 as removed.
            int prevI = 0, curI = 0;
            while (prevI < s.ExpressStops.Count)
            {
                int f = s.ExpressStops[prevI];
                while (curI < _stopScratch.Count && _stopScratch[curI] < f) curI++;
                if (curI >= _stopScratch.Count || _stopScratch[curI] != f)
                {
                    DropQueuedAtFloor(s, f);
                    DropQueuedDestinedTo(s, f);
                }
                prevI++;
            }
            s.ExpressStops.Clear();
            s.ExpressStops.AddRange(_stopScratch);
            // Destinations that are not stops any more are moved to the nearest stop in every car,
            // not just the car being scanned.
            for (int ci = 0; ci < s.Cars.Count; ci++)
            {
                Car car = s.Cars[ci];
                for (int i = 0; i < car.RiderDests.Count; i++)
                    if (!StopsAt(s, car.RiderDests[i])) RedirectOccupantDests(s, car.RiderDests[i]);
                for (int i = 0; i < car.BatchDests.Count; i++)
                    if (!StopsAt(s, car.BatchDests[i])) RedirectOccupantDests(s, car.BatchDests[i]);
            }
            return true;
        }

        // Remove queued pickups and bulk cohorts whose destination floor is no longer
        // a stop.
        private void DropQueuedDestinedTo(Shaft s, int destFloor)
        {
            ShaftId sid = new ShaftId(s.Id);
            for (int qi = 0; qi < s.Queues.Count; qi++)
            {
                FloorQueue q = s.Queues[qi];
                if (q.Total == 0) continue;
                for (int e = q.Entries.Count - 1; e >= q.Head; e--)
                {
                    QEntry en = q.Entries[e];
                    if (en.DestFloor != destFloor) continue;
                    if (en.IsBulk)
                        _host?.OnBulkDropped(new CohortId(en.Id), sid, q.Floor, en.Count,
                            PickupFailReason.FloorUnserved);
                    else
                        _host?.OnPickupFailed(new PersonId(en.Id), sid, q.Floor,
                            PickupFailReason.FloorUnserved);
                    // The queue total and the shaft's pending count fall by the whole entry count,
                    // so bulk entries remove all their members at once.
                    q.Total -= en.Count;
                    s.PendingTotal -= en.Count;
                    q.Entries.RemoveAt(e);
                }
            }
        }

        // ===== Placement ========================================================

        private void TryBuildPiece(int kindIndex, int floor, int cell, ref CommandResult result)
        {
            SimWorld w = World;
            if (kindIndex < 0 || kindIndex >= w.Catalog.Count) return;
            FacilityDef def = w.Catalog.Get(new FacilityKindId(kindIndex));
            if (!def.IsTransitPiece) return;
            int width = def.WidthCells;
            bool escalator = def.Has(PlacementRule.CommercialZoneOnly);
            if (!w.Grid.InBounds(cell, width))
            {
                result = CommandResult.Failure(BuildFail.OutOfBounds);
                return;
            }
            if (!w.Economy.IsUnlocked(def.Kind))
            {
                result = CommandResult.Failure(BuildFail.NotUnlocked);
                return;
            }
            // Both floors need slab under every cell, and both must be free of other transit,
            // including shaft columns.
            if (!w.Grid.RangeHasSlab(floor, cell, width) || !w.Grid.RangeHasSlab(floor + 1, cell, width))
            {
                result = CommandResult.Failure(BuildFail.NoSupport);
                return;
            }
            if (!w.Grid.TransitRangeFree(floor, cell, width)
                || !w.Grid.TransitRangeFree(floor + 1, cell, width))
            {
                result = CommandResult.Failure(BuildFail.OverlapTransit);
                return;
            }
            if (escalator)
            {
                // Escalators need commercial zone on both floors, so with no oracle set they
                // always fail.
                if (_oracle == null || !_oracle.IsCommercialZone(floor, cell, width)
                    || !_oracle.IsCommercialZone(floor + 1, cell, width))
                {
                    result = CommandResult.Failure(BuildFail.CommercialZoneOnly);
                    return;
                }
            }
            // Charged only after every check passes; the id comes from the counter shared with
            // shaft columns.
            if (!w.Economy.TryDebit(def.BuildCost, TxKind.Construction, FacilityId.None))
            {
                result = CommandResult.Failure(BuildFail.InsufficientFunds);
                return;
            }
            TransitPiece piece = new TransitPiece
            {
                Id = _nextPieceId++,
                IsEscalator = escalator,
                KindIndex = kindIndex,
                LowerFloor = floor,
                Cell = cell,
                Width = width,
            };
            TransitPieceId pid = new TransitPieceId(piece.Id);
            w.Grid.SetTransit(floor, cell, width, pid);
            w.Grid.SetTransit(floor + 1, cell, width, pid);
            _pieces.Add(piece);
            BumpVersion();
            result = CommandResult.Success(def.BuildCost, piece.Id);
        }

        /// <summary>
        /// Releases both floors' grid cells and removes the piece without a refund; the bumped
        /// version differs from the one stamped on journeys planned earlier.
        /// </summary>
        private void TryDemolishPiece(int id, ref CommandResult result)
        {
            int idx = FindPieceIndex(id);
            if (idx < 0)
            {
                result = CommandResult.Failure(BuildFail.NotFound);
                return;
            }
            TransitPiece p = _pieces[idx];
            TransitPieceId pid = new TransitPieceId(p.Id);
            World.Grid.ClearTransit(p.LowerFloor, p.Cell, p.Width, pid);
            World.Grid.ClearTransit(p.LowerFloor + 1, p.Cell, p.Width, pid);
            _pieces.RemoveAt(idx);
            BumpVersion();
            result = CommandResult.Success(0, p.Id);
        }

        // ===== Snapshot contribution ============================================

        public void Contribute(RenderSnapshot snap, in SnapshotRequest req)
        {
            for (int i = 0; i < _shafts.Count; i++)
            {
                Shaft s = _shafts[i];
                if (s.FloorMax < req.FloorMin || s.FloorMin > req.FloorMax) continue;
                // The shaft occupies cells Cell through Cell + WidthCells - 1, inclusive.
                if (s.Cell + s.WidthCells - 1 < req.CellMin
                    || s.Cell > req.CellMax)
                    continue;
                ShaftSnap ss = new ShaftSnap
                {
                    ShaftId = s.Id,
                    Kind = s.Kind,
                    Cell = s.Cell,
                    WidthCells = s.WidthCells,
                    FloorMin = s.FloorMin,
                    FloorMax = s.FloorMax,
                    CarStart = snap.Cars.Count,
                    CarCount = s.Cars.Count,
                };
                snap.Shafts.Add(ss);
                for (int ci = 0; ci < s.Cars.Count; ci++)
                {
                    Car c = s.Cars[ci];
                    // Packs up to 8 one-byte rider tags, lowest byte first: archetype + 1 for
                    // riders found among People, so 0 means empty; bulk members fill remaining
                    // slots with the byte value 11. E.g. archetypes 0 and 2 plus one bulk member
                    // give 1 | 3 << 8 | 11 << 16, count 3.
                    ulong previewKey = 0;
                    int previewCount = 0;
                    for (int ri = 0; ri < c.RiderIds.Count && previewCount < 8; ri++)
                    {
                        // Riders that People cannot find are skipped and do not use a slot.
                        if (World.People.TryGetPerson(new PersonId(c.RiderIds[ri]), out PersonInfo rider))
                        {
                            previewKey |= ((ulong)((byte)rider.Archetype + 1)) << (previewCount * 8);
                            previewCount++;
                        }
                    }
                    for (int bi = 0; bi < c.BatchCounts.Count && previewCount < 8; bi++)
                        for (int rep = 0; rep < c.BatchCounts[bi] && previewCount < 8; rep++, previewCount++)
                            previewKey |= 11UL << (previewCount * 8);
                    snap.Cars.Add(new CarSnap
                    {
                        ShaftId = s.Id,
                        FloorPos = c.Pos,
                        Dir = c.Dir,
                        DoorPhase = DoorPhase(c),
                        Load = c.Load,
                        Capacity = s.Capacity,
                        WaitingFloor = c.WaitingFloor,
                        Idle = c.Mode == CarMode.Parked && c.Door == DoorState.Closed,
                        RiderPreview = previewKey,
                        RiderPreviewCount = (byte)previewCount,
                    });
                }
                for (int qi = 0; qi < s.Queues.Count; qi++)
                {
                    FloorQueue q = s.Queues[qi];
                    // Only queues with live entries whose floor and the shaft's left cell fall in
                    // the window are reported.
                    if (q.Total <= 0 || !req.Contains(q.Floor, s.Cell)) continue;
                    snap.Queues.Add(new QueueSnap
                    {
                        ShaftId = s.Id,
                        Floor = q.Floor,
                        Dir = q.Dir,
                        Waiting = q.Total,
                        LongestWaitTicks = snap.Tick - q.Entries[q.Head].EnqTick,
                    });
                }
                // Floors in view where the shaft does not stop.
                int a0 = s.FloorMin > req.FloorMin ? s.FloorMin : req.FloorMin;
                int b0 = s.FloorMax < req.FloorMax ? s.FloorMax : req.FloorMax;
                for (int f = a0; f <= b0; f++)
                    if (!StopsAt(s, f))
                        snap.UnservedStops.Add(new UnservedStop { ShaftId = s.Id, Floor = f });
            }
        }

        /// <summary>
        /// Maps the door to a phase 0 to 3: opening ramps up over DoorOpenTicks, closing ramps down
        /// over DoorCloseTicks; e.g. DoorOpenTicks 8 and DoorTicks 5 give 20 / 8 = 2. Max1 keeps a
        /// zero tick setting from dividing by zero.
        /// </summary>
        private byte DoorPhase(Car car)
        {
            switch (car.Door)
            {
                default:
                    return 0;
                case DoorState.Opening:
                    return (byte)Min3(car.DoorTicks * 4 / Max1(_bal.DoorOpenTicks));
                case DoorState.Open:
                    return 3;
                case DoorState.Closing:
                    return (byte)(3 - Min3(car.DoorTicks * 4 / Max1(_bal.DoorCloseTicks)));
            }
        }

        private static int Min3(int v) { return v > 3 ? 3 : v; }
        private static int Max1(int v) { return v < 1 ? 1 : v; }

        // ===== Tick =============================================================

        public void Tick(in TickContext ctx)
        {
            // Set first so every step below, including host callbacks and queue inserts, reads the
            // same tick.
            _tickNow = ctx.Tick;
            // Deferred bulk drops flush first, in staging order.
            FlushPendingDrops();
            // Re-snapping before the shafts tick means a newly claimed floor or changed express
            // stop set is used by this tick's calls.
            ReconcileGridChanges();
            // The day kind's byte value and the period together index the shaft's 12 schedule
            // slots.
            int dayIdx = (byte)ctx.Time.DayKind;
            int period = ctx.Time.Period;
            for (int si = 0; si < _shafts.Count; si++)
            {
                Shaft s = _shafts[si];
                ScheduleMode mode = (ScheduleMode)s.Modes[dayIdx * 6 + period];

                // 1. Doors.
                for (int ci = 0; ci < s.Cars.Count; ci++)
                    TickDoors(s, s.Cars[ci], ci);

                // 2. Call collection and dispatch. In the express modes a call the
                //    sweep can't serve in its direction waits.
                BuildCalls(s, mode);
                AssignCalls(s, mode);

                // 3. Motion.
                for (int ci = 0; ci < s.Cars.Count; ci++)
                    TickMotion(s, s.Cars[ci], ci, mode);

                // Queue heads advance without popping, so the dead prefix is reclaimed
                // here.
                if (s.PendingTotal > 0)
                    for (int qi = 0; qi < s.Queues.Count; qi++)
                        s.Queues[qi].Compact();
            }
        }

        /// <summary>
        /// Opening and Closing count DoorTicks up to their Balance limits; Open runs the transfer,
        /// which decides when to close; Closed does nothing here.
        /// </summary>
        private void TickDoors(Shaft s, Car car, int carIndex)
        {
            switch (car.Door)
            {
                default:
                    return;
                case DoorState.Opening:
                    car.DoorTicks++;
                    if (car.DoorTicks >= _bal.DoorOpenTicks)
                    {
                        car.Door = DoorState.Open;
                        car.DoorTicks = 0;
                        // -1 tells DoTransfer the dwell countdown has not started.
                        car.DwellRemaining = -1;
                    }
                    break;
                case DoorState.Open:
                    DoTransfer(s, car, carIndex);
                    break;
                case DoorState.Closing:
                    car.DoorTicks++;
                    if (car.DoorTicks >= _bal.DoorCloseTicks)
                    {
                        car.Door = DoorState.Closed;
                        car.DoorTicks = 0;
                        // A loaded car goes on to serve riders; an empty one heads back to its
                        // waiting floor.
                        car.Mode = car.Load > 0 ? CarMode.Busy : CarMode.ToWaiting;
                    }
                    break;
            }
        }

        /// <summary>
        /// Door-open transfer per car: alight first, then board in the car's direction up
        /// to capacity. `BoardPersonsPerTick` caps alighting and boarding alike, counting
        /// bulk members like single riders. While someone still has to alight or a
        /// waiter could board, the dwell is held open; otherwise the departure delay
        /// counts down and the doors close.
        /// </summary>
        private void DoTransfer(Shaft s, Car car, int carIndex)
        {
            // Alighting and boarding each have their own counter against the same per-tick cap, so
            // with a cap of 4 up to 4 people can leave and 4 more board in one tick.
            int floor = car.FloorNow;
            ShaftId sid = new ShaftId(s.Id);
            int cap = _bal.BoardPersonsPerTick;
            int moved = 0;
            // Alight: 1:1 riders and bulk tenants up to the per-tick cap.
            for (int i = 0; i < car.RiderIds.Count && moved < cap; )
            {
                if (car.RiderDests[i] == floor)
                {
                    _host?.OnAlighted(new PersonId(car.RiderIds[i]), sid, floor,
                        _tickNow - car.RiderBoardTicks[i]);
                    car.RiderIds.RemoveAt(i);
                    car.RiderDests.RemoveAt(i);
                    car.RiderBoardTicks.RemoveAt(i);
                    car.Load--;
                    moved++;
                }
                else i++;
            }
            for (int i = 0; i < car.BatchCohorts.Count && moved < cap; )
            {
                if (car.BatchDests[i] == floor)
                {
                    int remaining = car.BatchCounts[i];
                    // Takes what the cap still allows, e.g. 10 members left, cap 4, 1 already
                    // moved: 3 leave now and 7 stay for later ticks.
                    int take = remaining < cap - moved ? remaining : cap - moved;
                    _host?.OnBulkArrived(new CohortId(car.BatchCohorts[i]), sid, floor, take,
                        _tickNow - car.BatchBoardTicks[i]);
                    car.BatchCounts[i] = remaining - take;
                    car.Load -= take;
                    moved += take;
                    if (car.BatchCounts[i] == 0)
                    {
                        car.BatchCohorts.RemoveAt(i);
                        car.BatchDests.RemoveAt(i);
                        car.BatchCounts.RemoveAt(i);
                        car.BatchBoardTicks.RemoveAt(i);
                    }
                    else i++;
                }
                else i++;
            }
            // Board from this floor's queue in the car's direction.
            int boarded = 0;
            // Only the queue in the car's current direction boards; a ToCall car set its direction
            // to the call's direction on arrival.
            FloorQueue q = FindQueue(s, floor, car.Dir, create: false);
            if (q != null)
            {
                // Stops at the cap, at capacity, or when the queue runs out.
                while (boarded < cap && car.Load < s.Capacity && q.Head < q.Entries.Count)
                {
                    QEntry e = q.Entries[q.Head];
                    if (e.IsBulk)
                    {
                        int take = e.Count;
                        int room = s.Capacity - car.Load;
                        int budget = cap - boarded;
                        if (take > room) take = room;
                        if (take > budget) take = budget;
                        // A bulk head entry boards as much as room and the cap allow; the rest
                        // stays at the head with its original enqueue tick so it remains the
                        // oldest waiter.
                        AddBulkToCar(car, e.Id, e.DestFloor, take);
                        _host?.OnBulkBoarded(new CohortId(e.Id), sid, floor, take,
                            _tickNow - e.EnqTick);
                        // One wait sample per boarding event: a bulk group counts once whatever
                        // its size.
                        UpdateEma(s, floor, car.Dir, _tickNow - e.EnqTick);
                        int left = e.Count - take;
                        q.Total -= take;
                        s.PendingTotal -= take;
                        boarded += take;
                        if (left == 0) q.Head++;
                        else q.Entries[q.Head] = new QEntry
                        {
                            IsBulk = true, Id = e.Id, DestFloor = e.DestFloor, Count = left,
                            EnqTick = e.EnqTick,
                        };
                    }
                    else
                    {
                        car.RiderIds.Add(e.Id);
                        car.RiderDests.Add(e.DestFloor);
                        car.RiderBoardTicks.Add(_tickNow);
                        car.Load++;
                        int wait = _tickNow - e.EnqTick;
                        _host?.OnBoarded(new PersonId(e.Id), sid, carIndex, floor, wait);
                        UpdateEma(s, floor, car.Dir, wait);
                        q.Head++;
                        q.Total--;
                        s.PendingTotal--;
                        boarded++;
                    }
                }
                // A queue emptied here is compacted at once rather than waiting for the
                // end-of-tick pass.
                if (q.Total == 0) q.Compact();
            }
            // Dwell bookkeeping.
            bool alightLeft = AnyAlightAt(car, floor);
            bool canBoardPending = q != null && q.Total > 0 && car.Load < s.Capacity;
            if (alightLeft || canBoardPending)
            {
                car.DwellRemaining = -1; // transfer reopened dwell
            }
            else
            {
                // Countdown from the departure delay; with delay 3 the idle ticks go 3→2, 2→1,
                // 1→0, and on the fourth the doors start closing.
                if (car.DwellRemaining < 0) car.DwellRemaining = s.DepartureDelay;
                if (car.DwellRemaining == 0)
                {
                    car.Door = DoorState.Closing;
                    car.DoorTicks = 0;
                }
                else car.DwellRemaining--;
            }
        }

        /// <summary>
        /// Merges into a batch only if cohort, destination and board tick all match, so the same
        /// cohort boarding on two ticks keeps two rows with their own board ticks; the load rises
        /// by count either way.
        /// </summary>
        private void AddBulkToCar(Car car, int cohort, int dest, int count)
        {
            for (int i = 0; i < car.BatchCohorts.Count; i++)
            {
                if (car.BatchCohorts[i] == cohort && car.BatchDests[i] == dest
                    && car.BatchBoardTicks[i] == _tickNow)
                {
                    car.BatchCounts[i] += count;
                    car.Load += count;
                    return;
                }
            }
            car.BatchCohorts.Add(cohort);
            car.BatchDests.Add(dest);
            car.BatchCounts.Add(count);
            car.BatchBoardTicks.Add(_tickNow);
            car.Load += count;
        }

        // ===== Dispatcher =======================================================

        // Per-tick call scratch for one shaft (parallel lists, no allocation).
        private void BuildCalls(Shaft s, ScheduleMode mode)
        {
            _callFloor.Clear();
            _callDir.Clear();
            _callHead.Clear();
            _callClaim.Clear();
            if (s.PendingTotal <= 0) return; // avoid scanning every queue
            for (int qi = 0; qi < s.Queues.Count; qi++)
            {
                FloorQueue q = s.Queues[qi];
                if (q.Total <= 0) continue;
                if (!StopsAt(s, q.Floor)) continue;    // no longer a stop
                if (!CallServableInMode(mode, s, q.Floor, q.Dir)) continue;
                _callFloor.Add(q.Floor);
                _callDir.Add((int)q.Dir);
                _callHead.Add(q.Entries[q.Head].EnqTick);
                _callClaim.Add(-1);
            }
        }

        // In the express modes only calls in the returning direction, plus the starting
        // terminal, are served; standard modes serve every call.
        private static bool CallServableInMode(ScheduleMode mode, Shaft s, int floor, VDir dir)
        {
            switch (mode)
            {
                case ScheduleMode.ExpressToTop:
                    return dir == VDir.Down || floor == s.BottomServed;
                case ScheduleMode.ExpressToBottom:
                    return dir == VDir.Up || floor == s.TopServed;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Linear search; at most one call exists per (floor, direction) because each comes from
        /// one queue.
        /// </summary>
        private int FindCall(int floor, VDir dir)
        {
            for (int i = 0; i < _callFloor.Count; i++)
                if (_callFloor[i] == floor && _callDir[i] == (int)dir) return i;
            return -1;
        }

        /// <summary>
        /// Claims calls in priority order: cars already heading to a call, cars standing open at
        /// the call, busy cars passing it, then a sweep that dispatches parked or returning cars or
        /// defers to a moving one.
        /// </summary>
        private void AssignCalls(Shaft s, ScheduleMode mode)
        {
            // Pass A: cars heading to a call keep it; a closed car whose call is gone
            // returns to its waiting floor.
            for (int ci = 0; ci < s.Cars.Count; ci++)
            {
                Car car = s.Cars[ci];
                if (car.Mode != CarMode.ToCall) continue;
                int call = FindCall(car.GoalFloor, car.GoalDir);
                // When two ToCall cars share a goal, the lower-index car keeps it; a car whose
                // call vanished goes home only once its doors are closed.
                if (call >= 0 && _callClaim[call] < 0) _callClaim[call] = ci;
                else if (car.Door == DoorState.Closed) car.Mode = CarMode.ToWaiting;
            }
            if (_callFloor.Count == 0) return;

            // Pass B: a car with its doors not closed and spare capacity takes the call
            // at its floor in its direction.
            for (int ci = 0; ci < s.Cars.Count; ci++)
            {
                Car car = s.Cars[ci];
                if (car.Door == DoorState.Closed || car.Load >= s.Capacity) continue;
                int call = FindCall(car.FloorNow, car.Dir);
                if (call >= 0 && _callClaim[call] < 0) _callClaim[call] = ci;
            }

            // Pass C: a busy car with spare capacity travelling in the call's direction,
            // with the call ahead, picks it up on the way; the nearest such car wins.
            for (int call = 0; call < _callFloor.Count; call++)
            {
                if (_callClaim[call] >= 0) continue;
                // Floor moved into Fix32 raw units so it compares directly with car positions.
                int callRaw = _callFloor[call] << Fix32.FracBits;
                VDir callDir = (VDir)_callDir[call];
                int bestCar = -1;
                int bestDist = int.MaxValue;
                for (int ci = 0; ci < s.Cars.Count; ci++)
                {
                    Car car = s.Cars[ci];
                    if (car.Mode != CarMode.Busy || car.Load >= s.Capacity || car.Dir != callDir
                        || !IsAhead(car, callRaw)) continue;
                    // Under express modes a busy car travelling toward the far terminal does not
                    // stop for pickups.
                    if (mode == ScheduleMode.ExpressToTop && car.Dir == VDir.Up) continue;
                    if (mode == ScheduleMode.ExpressToBottom && car.Dir == VDir.Down) continue;
                    int d = Dist(car.Pos.Raw, callRaw);
                    if (d < bestDist) { bestDist = d; bestCar = ci; }
                }
                if (bestCar >= 0) _callClaim[call] = bestCar;
            }

            // Pass D: ascending sweep of unclaimed calls by (HeadSince, floor, dir).
            _callOrder.Clear();
            for (int i = 0; i < _callFloor.Count; i++)
                if (_callClaim[i] < 0) _callOrder.Add(i);
            if (_callOrder.Count == 0) return;
            for (int i = 1; i < _callOrder.Count; i++)
            {
                int key = _callOrder[i];
                int j = i - 1;
                while (j >= 0 && CallOrderAfter(_callOrder[j], key))
                {
                    _callOrder[j + 1] = _callOrder[j];
                    j--;
                }
                _callOrder[j + 1] = key;
            }

            // Sweep end per moving car, constant across the sweep.
            _carSweepEnd.Clear();
            _carDispatched.Clear();
            for (int ci = 0; ci < s.Cars.Count; ci++)
            {
                Car car = s.Cars[ci];
                _carDispatched.Add(false);
                // Only moving modes get a sweep end; parked and returning cars get 0, which the
                // sweep never reads for them.
                _carSweepEnd.Add(car.Mode == CarMode.ToCall || car.Mode == CarMode.Busy
                    || car.Mode == CarMode.ExpressRun ? SweepEndRaw(car) : 0);
            }
            // The threshold in floors becomes raw units, widened to long to match the ETA
            // comparisons.
            long thrRaw = (long)s.ResponseThreshold << Fix32.FracBits;

            for (int oi = 0; oi < _callOrder.Count; oi++)
            {
                int call = _callOrder[oi];
                int floorRaw = _callFloor[call] << Fix32.FracBits;
                int idleBest = -1;
                int idleBestDist = int.MaxValue;
                int waitBest = -1;
                int waitBestDist = int.MaxValue;
                long bestMovingEta = long.MaxValue;

                for (int ci = 0; ci < s.Cars.Count; ci++)
                {
                    Car car = s.Cars[ci];
                    switch (car.Mode)
                    {
                        case CarMode.Parked:
                            if (car.Door != DoorState.Closed || _carDispatched[ci]) break;
                            int pd = Dist(car.Pos.Raw, floorRaw);
                            if (pd < idleBestDist) { idleBestDist = pd; idleBest = ci; }
                            break;
                        case CarMode.ToWaiting:
                            if (car.Door != DoorState.Closed || _carDispatched[ci]) break;
                            int wd = Dist(car.Pos.Raw, floorRaw);
                            if (wd < waitBestDist) { waitBestDist = wd; waitBest = ci; }
                            break;
                        default:
                            // Every other mode is treated as moving: full cars are skipped, and
                            // moving cars are never marked dispatched, so one moving car can cover
                            // many calls.
                            if (car.Load >= s.Capacity) break;
                            long eta = MovingEta(s, car, _carSweepEnd[ci], floorRaw);
                            if (eta < bestMovingEta) bestMovingEta = eta;
                            break;
                    }
                }

                // The best alternative is the nearer of the closest moving car's ETA and the
                // closest returning car's distance, all in raw floor units.
                long cMin = bestMovingEta;
                if (waitBest >= 0 && (long)waitBestDist < cMin) cMin = waitBestDist;
                bool cHasMin = cMin < long.MaxValue;

                // A parked car is sent when no other car is coming, or when it is closer
                // than the best alternative by at least the response threshold.
                if (idleBest >= 0 && (!cHasMin || cMin - (long)idleBestDist >= thrRaw))
                {
                    Dispatch(s, idleBest, call);
                    continue;
                }
                // A car returning to its waiting floor beats the moving cars when it
                // arrives no later.
                if (waitBest >= 0 && (bestMovingEta == long.MaxValue || waitBestDist <= bestMovingEta))
                {
                    Dispatch(s, waitBest, call);
                    continue;
                }
                if (cHasMin)
                {
                    // The call stays open for a moving car that reaches it first; it can then take
                    // the call in a later tick's pass.
                    _callClaim[call] = ClaimDeferred; // moving car arrives first
                    continue;
                }
                // No other car can serve: dispatch the nearest parked car.
                if (idleBest >= 0) Dispatch(s, idleBest, call);
            }
        }

        /// <summary>
        /// Marks the car dispatched so the rest of this sweep skips it, and records the claim so
        /// motion sees the call.
        /// </summary>
        private void Dispatch(Shaft s, int carIndex, int callIndex)
        {
            Car car = s.Cars[carIndex];
            car.Mode = CarMode.ToCall;
            car.GoalFloor = _callFloor[callIndex];
            car.GoalDir = (VDir)_callDir[callIndex];
            _callClaim[callIndex] = carIndex;
            _carDispatched[carIndex] = true;
        }

        /// <summary>
        /// Oldest head first; ties are broken by floor and then direction, so the order never
        /// depends on queue layout.
        /// </summary>
        private bool CallOrderAfter(int a, int b)
        {
            if (_callHead[a] != _callHead[b]) return _callHead[a] > _callHead[b];
            if (_callFloor[a] != _callFloor[b]) return _callFloor[a] > _callFloor[b];
            return _callDir[a] > _callDir[b];
        }

        /// <summary>
        /// Absolute difference of raw positions.
        /// </summary>
        private static int Dist(int aRaw, int bRaw)
        {
            return aRaw >= bRaw ? aRaw - bRaw : bRaw - aRaw;
        }

        // Is a raw position level with or ahead of the cab in its travel direction?
        private static bool IsAhead(Car car, int floorRaw)
        {
            return car.Dir == VDir.Up ? floorRaw >= car.Pos.Raw : floorRaw <= car.Pos.Raw;
        }

        private static int SweepEndRaw(Car car)
        {
            // Cars heading to a call end their sweep at the goal. Busy cars: farthest
            // in-direction destination.
            if (car.Mode == CarMode.ToCall || car.Mode == CarMode.ExpressRun)
                return car.GoalFloor << Fix32.FracBits;
            // A busy car's sweep ends at its farthest destination in its direction, e.g. going up
            // at 3 with destinations 5, 8 and 2 it ends at 8; with none ahead it ends where it is.
            int end = car.Pos.Raw;
            for (int i = 0; i < car.RiderDests.Count; i++)
            {
                int d = car.RiderDests[i] << Fix32.FracBits;
                if (car.Dir == VDir.Up ? d > end : d < end) end = d;
            }
            for (int i = 0; i < car.BatchDests.Count; i++)
            {
                int d = car.BatchDests[i] << Fix32.FracBits;
                if (car.Dir == VDir.Up ? d > end : d < end) end = d;
            }
            return end;
        }

        /// <summary>
        /// Returns a raw-unit distance, not ticks; a busy car with room reaches a call before its
        /// sweep end directly, and every other car first runs to its sweep end then back, e.g.
        /// ToCall at 2 with goal 8 and call at 4 costs 6 + 4 floors.
        /// </summary>
        private static long MovingEta(Shaft s, Car car, int sweepEndRaw, int callRaw)
        {
            // A busy cab picks the call up en route when it is ahead, before its sweep
            // end, and the cab has spare capacity.
            if (IsAhead(car, callRaw)
                && (car.Dir == VDir.Up ? callRaw <= sweepEndRaw : callRaw >= sweepEndRaw)
                && car.Mode == CarMode.Busy && car.Load < s.Capacity)
                return Dist(car.Pos.Raw, callRaw);
            return (long)Dist(car.Pos.Raw, sweepEndRaw) + Dist(sweepEndRaw, callRaw);
        }

        // ===== Motion ============================================================

        private void TickMotion(Shaft s, Car car, int carIndex, ScheduleMode mode)
        {
            if (car.Door != DoorState.Closed) return; // doors hold the cab

            switch (car.Mode)
            {
                default:
                    return;

                // A parked car at its waiting floor stays put; one parked elsewhere becomes a
                // returning car and starts moving this tick.
                case CarMode.Parked:
                case CarMode.ToWaiting:
                {
                    int goalRaw = car.WaitingFloor << Fix32.FracBits;
                    if (car.Mode == CarMode.Parked)
                    {
                        if (car.Pos.Raw == goalRaw) break;
                        car.Mode = CarMode.ToWaiting; // parked away from its waiting floor
                    }
                    if (car.Pos.Raw != goalRaw) MoveCar(s, car, goalRaw);
                    if (car.Pos.Raw == goalRaw) car.Mode = CarMode.Parked;
                    break;
                }

                // On arrival the car takes the call's direction before opening, so DoTransfer
                // boards from that direction's queue.
                case CarMode.ToCall:
                {
                    int goalRaw = car.GoalFloor << Fix32.FracBits;
                    if (car.Pos.Raw != goalRaw) MoveCar(s, car, goalRaw);
                    if (car.Pos.Raw == goalRaw)
                    {
                        car.Dir = car.GoalDir;
                        StartOpening(car);
                    }
                    break;
                }

                // Ignores destinations and calls on the way; on reaching the terminal it becomes
                // busy again and opens.
                case CarMode.ExpressRun:
                {
                    // Cab running straight to the express terminal.
                    int goalRaw = car.GoalFloor << Fix32.FracBits;
                    if (car.Pos.Raw != goalRaw) MoveCar(s, car, goalRaw);
                    if (car.Pos.Raw == goalRaw)
                    {
                        car.Mode = CarMode.Busy;
                        StartOpening(car);
                    }
                    break;
                }

                case CarMode.Busy:
                {
                    // In the express modes a cab heading to the far terminal runs
                    // straight there.
                    if (mode == ScheduleMode.ExpressToTop && car.Dir == VDir.Up
                        && s.TopServed != int.MinValue
                        && car.Pos.Raw < s.TopServed << Fix32.FracBits)
                    {
                        car.Mode = CarMode.ExpressRun;
                        car.GoalFloor = s.TopServed;
                        // The recursion happens at most once, since the car is now ExpressRun and
                        // takes that branch.
                        TickMotion(s, car, carIndex, mode);
                        break;
                    }
                    if (mode == ScheduleMode.ExpressToBottom && car.Dir == VDir.Down
                        && s.BottomServed != int.MaxValue
                        && car.Pos.Raw > s.BottomServed << Fix32.FracBits)
                    {
                        car.Mode = CarMode.ExpressRun;
                        car.GoalFloor = s.BottomServed;
                        TickMotion(s, car, carIndex, mode);
                        break;
                    }
                    // Looks ahead in the current direction first; if nothing is there it reverses
                    // and looks again, and an empty car with nothing either way goes home.
                    if (!TryNextStop(s, car, carIndex, out int next))
                    {
                        // Nothing ahead: reverse and re-plan.
                        car.Dir = car.Dir == VDir.Up ? VDir.Down : VDir.Up;
                        if (!TryNextStop(s, car, carIndex, out next))
                        {
                            if (car.Load == 0) car.Mode = CarMode.ToWaiting;
                            break;
                        }
                    }
                    if (car.Pos.Raw != next) MoveCar(s, car, next);
                    if (car.Pos.Raw == next)
                    {
                        int floor = next >> Fix32.FracBits;
                        // At a claimed call where nobody alights, the car adopts the call's
                        // direction so the right queue boards.
                        int callIdx = FindClaimedCallAt(carIndex, floor);
                        if (callIdx >= 0 && !AnyAlightAt(car, floor))
                            car.Dir = (VDir)_callDir[callIdx];
                        StartOpening(car);
                    }
                    break;
                }
            }
        }

        // Nearest stop ahead among rider/batch destinations and this cab's claimed
        // calls in its direction.
        private bool TryNextStop(Shaft s, Car car, int carIndex, out int stopRaw)
        {
            int best = int.MaxValue;
            int bestRaw = 0;
            for (int i = 0; i < car.RiderDests.Count; i++)
                ConsiderStop(car, car.RiderDests[i], ref best, ref bestRaw);
            for (int i = 0; i < car.BatchDests.Count; i++)
                ConsiderStop(car, car.BatchDests[i], ref best, ref bestRaw);
            // A full cab stops for no further hall calls.
            if (car.Load < s.Capacity)
                for (int i = 0; i < _callFloor.Count; i++)
                    if (_callClaim[i] == carIndex && _callDir[i] == (int)car.Dir)
                        ConsiderStop(car, _callFloor[i], ref best, ref bestRaw);
            stopRaw = bestRaw;
            return best != int.MaxValue;
        }

        /// <summary>
        /// Keeps the nearest floor that is level with or ahead of the car, as both a distance and a
        /// raw position.
        /// </summary>
        private static void ConsiderStop(Car car, int floor, ref int best, ref int bestRaw)
        {
            int fRaw = floor << Fix32.FracBits;
            if (!IsAhead(car, fRaw)) return;
            int d = Dist(car.Pos.Raw, fRaw);
            if (d < best) { best = d; bestRaw = fRaw; }
        }

        /// <summary>
        /// Matches on floor alone, so either direction's claim at that floor counts.
        /// </summary>
        private int FindClaimedCallAt(int carIndex, int floor)
        {
            for (int i = 0; i < _callFloor.Count; i++)
                if (_callClaim[i] == carIndex && _callFloor[i] == floor) return i;
            return -1;
        }

        private static bool AnyAlightAt(Car car, int floor)
        {
            for (int i = 0; i < car.RiderDests.Count; i++)
                if (car.RiderDests[i] == floor) return true;
            for (int i = 0; i < car.BatchDests.Count; i++)
                if (car.BatchDests[i] == floor) return true;
            return false;
        }

        /// <summary>
        /// Direction is set toward the target, Up when already level.
        /// </summary>
        private static void MoveCar(Shaft s, Car car, int targetRaw)
        {
            car.Dir = targetRaw >= car.Pos.Raw ? VDir.Up : VDir.Down;
            car.Pos = Fix32.MoveToward(car.Pos, Fix32.FromRaw(targetRaw), s.Speed);
        }

        /// <summary>
        /// Resetting DoorTicks and the dwell makes every opening start from zero.
        /// </summary>
        private static void StartOpening(Car car)
        {
            car.Door = DoorState.Opening;
            car.DoorTicks = 0;
            car.DwellRemaining = -1;
        }

        // ===== Queues ===========================================================

        // Queues are kept sorted by (floor, dir).
        private static FloorQueue FindQueue(Shaft s, int floor, VDir dir, bool create)
        {
            int lo = 0, hi = s.Queues.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                FloorQueue q = s.Queues[mid];
                int cmp = q.Floor != floor
                    ? q.Floor.CompareTo(floor)
                    : ((byte)q.Dir).CompareTo((byte)dir);
                if (cmp == 0) return q;
                if (cmp < 0) lo = mid + 1;
                else hi = mid - 1;
            }
            if (!create) return null;
            FloorQueue created = new FloorQueue { Floor = floor, Dir = dir };
            s.Queues.Insert(lo, created);
            return created;
        }

        // Entries stay ordered by (EnqTick, single riders before bulk, id) behind the head.
        private static void InsertEntry(FloorQueue q, in QEntry e)
        {
            // Appends, then shifts the new entry left past later ones but never past Head, e.g.
            // live ticks 5 and 9 with a new tick 7 end as 5, 7, 9.
            List<QEntry> entries = q.Entries;
            int i = entries.Count;
            entries.Add(e);
            while (i > q.Head)
            {
                QEntry prev = entries[i - 1];
                bool after = prev.EnqTick > e.EnqTick
                    || (prev.EnqTick == e.EnqTick
                        && ((prev.IsBulk && !e.IsBulk) || (prev.IsBulk == e.IsBulk && prev.Id > e.Id)));
                if (!after) break;
                entries[i] = prev;
                i--;
            }
            entries[i] = e;
            // Total grows by the entry's Count, so a bulk entry adds all its members.
            q.Total += e.Count;
        }

        // ===== Pickup / bulk API ================================================

        public bool RequestPickup(PersonId p, ShaftId shaft, int floor, VDir dir, int destFloor)
        {
            // Refused without queueing when the shaft is missing or carless, origin equals
            // destination, the direction does not match, either floor is not a stop, or the
            // rider's class may not ride this kind.
            Shaft s = FindShaft(shaft.Value);
            if (s == null || s.Cars.Count == 0) return false;
            if (floor == destFloor) return false;
            // Direction must match the trip, e.g. floor 3 to 7 needs Up.
            if ((destFloor > floor) != (dir == VDir.Up)) return false;
            if (!StopsAt(s, floor) || !StopsAt(s, destFloor)) return false;
            // Riders whose class may not use this shaft kind are refused.
            if (_world != null && _world.People.TryGetPerson(p, out PersonInfo transitRider)
                && !JourneyRules.MayRide(transitRider.Class, s.Kind))
                return false;
            FloorQueue q = FindQueue(s, floor, dir, create: true);
            QEntry e = new QEntry
            {
                IsBulk = false,
                Id = p.Value,
                DestFloor = destFloor,
                Count = 1,
                EnqTick = _world?.Tick ?? _tickNow,
            };
            InsertEntry(q, in e);
            s.PendingTotal++;
            return true;
        }

        /// <summary>
        /// Removes the first live single-rider entry for the person; a rider who has already
        /// boarded or was never queued leaves everything unchanged.
        /// </summary>
        public void CancelPickup(PersonId p, ShaftId shaft, int floor, VDir dir)
        {
            Shaft s = FindShaft(shaft.Value);
            if (s == null) return;
            FloorQueue q = FindQueue(s, floor, dir, create: false);
            if (q == null) return;
            for (int i = q.Head; i < q.Entries.Count; i++)
            {
                QEntry e = q.Entries[i];
                if (!e.IsBulk && e.Id == p.Value)
                {
                    q.Entries.RemoveAt(i);
                    q.Total--;
                    s.PendingTotal--;
                    return;
                }
            }
        }

        // A bulk request for the same cohort and destination merges into the queue's
        // tail entry when that entry is recent enough.
        public void EnqueueBulk(ShaftId shaft, int floor, VDir dir, int destFloor, int count,
            CohortId cohort)
        {
            // A zero or negative count is ignored with no drop report.
            if (count <= 0) return;
            Shaft s = FindShaft(shaft.Value);
            if (s == null)
            {
                // Rejections are staged so the host is told at the start of the next tick rather
                // than while the caller is still inside this method.
                _pendingDrops.Add(new PendingDrop { Cohort = cohort.Value, Shaft = shaft.Value,
                    Floor = floor, Count = count, Why = PickupFailReason.ShaftRemoved });
                return;
            }
            if (floor == destFloor || (destFloor > floor) != (dir == VDir.Up)
                || !StopsAt(s, floor) || !StopsAt(s, destFloor) || s.Cars.Count == 0)
            {
                // Rejected requests are reported as drops at the next tick.
                _pendingDrops.Add(new PendingDrop { Cohort = cohort.Value, Shaft = shaft.Value,
                    Floor = floor, Count = count,
                    Why = s.Cars.Count == 0 ? PickupFailReason.NoCarAvailable
                        : PickupFailReason.FloorUnserved });
                return;
            }
            int now = _world?.Tick ?? _tickNow;
            FloorQueue q = FindQueue(s, floor, dir, create: true);
            // Merges only into the live tail, and only for the same cohort and destination within
            // the merge window; the merged entry keeps its older enqueue tick.
            int last = q.Entries.Count - 1;
            if (last >= q.Head)
            {
                QEntry tail = q.Entries[last];
                if (tail.IsBulk && tail.Id == cohort.Value && tail.DestFloor == destFloor
                    && now - tail.EnqTick <= BulkMergeWindowTicks)
                {
                    tail.Count += count;
                    q.Entries[last] = tail;
                    q.Total += count;
                    s.PendingTotal += count;
                    return;
                }
            }
            QEntry e = new QEntry
            {
                IsBulk = true,
                Id = cohort.Value,
                DestFloor = destFloor,
                Count = count,
                EnqTick = now,
            };
            InsertEntry(q, in e);
            s.PendingTotal += count;
        }

        /// <summary>
        /// Takes members from the tail backwards across every live entry of the cohort, whatever
        /// its destination; e.g. entries of 5 and then 3, cancelling 4: the 3 is removed and the 5
        /// becomes 4.
        /// </summary>
        public void CancelBulk(CohortId cohort, ShaftId shaft, int floor, VDir dir, int count)
        {
            if (count <= 0) return;
            Shaft s = FindShaft(shaft.Value);
            if (s == null) return;
            FloorQueue q = FindQueue(s, floor, dir, create: false);
            if (q == null) return;
            int remaining = count;
            for (int i = q.Entries.Count - 1; i >= q.Head && remaining > 0; i--)
            {
                QEntry e = q.Entries[i];
                if (!e.IsBulk || e.Id != cohort.Value) continue;
                int take = e.Count < remaining ? e.Count : remaining;
                e.Count -= take;
                remaining -= take;
                q.Total -= take;
                s.PendingTotal -= take;
                if (e.Count == 0) q.Entries.RemoveAt(i);
                else q.Entries[i] = e;
            }
        }

        // Deferred bulk drops flush at tick start, in staging order.
        private void FlushPendingDrops()
        {
            // Reported in staging order, then cleared so each drop is reported once.
            for (int i = 0; i < _pendingDrops.Count; i++)
            {
                PendingDrop d = _pendingDrops[i];
                _host?.OnBulkDropped(new CohortId(d.Cohort), new ShaftId(d.Shaft), d.Floor,
                    d.Count, d.Why);
            }
            _pendingDrops.Clear();
        }

        /// <summary>
        /// Missing shafts give default stats; a stop without a queue gets an empty queue created so
        /// its wait estimate can be cached there.
        /// </summary>
        public TransitStats GetStats(ShaftId shaft, int floor, VDir dir)
        {
            Shaft s = FindShaft(shaft.Value);
            if (s == null) return default(TransitStats);
            FloorQueue q = FindQueue(s, floor, dir, create: false);
            if (q == null && StopsAt(s, floor)) q = FindQueue(s, floor, dir, create: true);
            int lastWait = LookupEma(s, floor, dir);
            // A floor that is not a stop has no queue and gets EstimateWait's sentinel.
            if (q == null)
                return new TransitStats(0, EstimateWait(s, floor, dir, 0), lastWait);
            int now = _world?.Tick ?? _tickNow;
            // The estimate is reused within one tick unless the queue length changed since it was
            // cached.
            if (q.CacheTick != now || q.CacheTotal != q.Total)
            {
                q.CacheWait = EstimateWait(s, floor, dir, q.Total);
                q.CacheTick = now;
                q.CacheTotal = q.Total;
            }
            return new TransitStats(q.Total, q.CacheWait, lastWait);
        }

        /// <summary>
        /// Per car: ticks to travel to the floor rounded up, plus door opening, plus a full door
        /// cycle for each destination strictly between the car and the floor, at most 4; the best
        /// car wins, then laps for a long queue are added.
        /// </summary>
        private int EstimateWait(Shaft s, int floor, VDir dir, int queueLen)
        {
            // No cab or no stop: a large sentinel wait.
            if (s.Cars.Count == 0 || !StopsAt(s, floor)) return 1 << 20;
            int doorFull = _bal.DoorOpenTicks + _bal.DoorCloseTicks + 2;
            int bestTicks = int.MaxValue;
            int floorRaw = floor << Fix32.FracBits;
            for (int ci = 0; ci < s.Cars.Count; ci++)
            {
                Car car = s.Cars[ci];
                // A car already open at the floor, facing the right way and with room, means zero
                // wait.
                if (car.Door == DoorState.Open && car.Pos.Raw == floorRaw
                    && car.Dir == dir && car.Load < s.Capacity)
                {
                    bestTicks = 0;
                    break;
                }
                // Ceiling division of distance by speed, e.g. 2.5 floors at 0.5 floor per tick
                // gives 5 ticks.
                int travel = (int)(((long)Dist(car.Pos.Raw, floorRaw) + s.Speed.Raw - 1)
                    / s.Speed.Raw);
                int dwell = 0;
                int lo = car.Pos.Raw < floorRaw ? car.Pos.Raw : floorRaw;
                int hi = car.Pos.Raw < floorRaw ? floorRaw : car.Pos.Raw;
                for (int i = 0; i < car.RiderDests.Count; i++)
                {
                    int d = car.RiderDests[i] << Fix32.FracBits;
                    if (d > lo && d < hi) dwell++;
                }
                for (int i = 0; i < car.BatchDests.Count; i++)
                {
                    int d = car.BatchDests[i] << Fix32.FracBits;
                    if (d > lo && d < hi) dwell++;
                }
                if (dwell > 4) dwell = 4;
                int t = travel + _bal.DoorOpenTicks + dwell * doorFull;
                if (t < bestTicks) bestTicks = t;
            }
            // Each full car-load ahead adds a round trip; e.g. 25 waiting with capacity 10 gives 2
            // laps, and a 20-floor served range at 500 milli-floors per tick gives 40 ticks per
            // lap, plus two door cycles each.
            if (queueLen > 0 && s.Capacity > 0 && s.TopServed > s.BottomServed)
            {
                int laps = queueLen / s.Capacity;
                if (laps > 0)
                {
                    int lapTicks = (((s.TopServed - s.BottomServed) * 1000)
                        + _bal.SpeedMilliFloors(s.Kind) - 1) / _bal.SpeedMilliFloors(s.Kind);
                    bestTicks += laps * (lapTicks + doorFull * 2);
                }
            }
            return bestTicks;
        }

        // EmaKeys[i] encodes floor * 2 + dirIndex. Stable-ordered parallel lists keep
        // save bytes deterministic without a dictionary iteration-order dependency.
        private static int EmaKey(int floor, VDir dir)
        {
            // Example: floor 5 gives 10 plus the direction's integer value.
            return floor * 2 + (int)dir;
        }

        /// <summary>
        /// Integer moving average with weight 1/8; the first sample is stored as-is, e.g. current
        /// 40 and sample 80 give 45, and a gap under 8 truncates to no change.
        /// </summary>
        private static void UpdateEma(Shaft s, int floor, VDir dir, int sample)
        {
            int key = EmaKey(floor, dir);
            int lo = 0, hi = s.EmaKeys.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int mk = s.EmaKeys[mid];
                if (mk == key)
                {
                    int cur = s.EmaValues[mid];
                    s.EmaValues[mid] = cur + ((sample - cur) / 8); // alpha = 1/8
                    return;
                }
                if (mk < key) lo = mid + 1;
                else hi = mid - 1;
            }
            s.EmaKeys.Insert(lo, key);
            s.EmaValues.Insert(lo, sample);
        }

        /// <summary>
        /// A floor and direction that never had a boarding reports 0.
        /// </summary>
        private static int LookupEma(Shaft s, int floor, VDir dir)
        {
            int key = EmaKey(floor, dir);
            int lo = 0, hi = s.EmaKeys.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int mk = s.EmaKeys[mid];
                if (mk == key) return s.EmaValues[mid];
                if (mk < key) lo = mid + 1;
                else hi = mid - 1;
            }
            return 0;
        }

        // ===== Route planning ==================================================

        bool ITransitSystem.TryPlanJourney(in JourneyRequest req, ref Journey journey)
        {
            // Explicit interface member forwards to the public method.
            return TryPlanJourney(in req, ref journey);
        }

        /// <summary>
        /// Security never gets a plan; same-floor trips are a single walk; otherwise every
        /// candidate route is scored into _best and the lowest is emitted, returning false when
        /// none exists.
        /// </summary>
        public bool TryPlanJourney(in JourneyRequest req, ref Journey journey)
        {
            journey.Clear();
            if (req.Class == PersonClass.Security) return false;
            int wpc = _bal.WalkTicksPerCell;

            if (req.FromFloor == req.ToFloor)
            {
                int t = Abs(req.ToCell - req.FromCell) * wpc;
                journey.EnsureCapacity(1);
                journey.Legs[0] = JourneyLeg.Walk(req.FromFloor, req.FromCell, req.ToCell, t);
                journey.LegCount = 1;
                journey.TotalEstTicks = t;
                journey.TransitVersion = _transitVersion;
                return true;
            }

            // Sorted pieces and transfer floors are brought up to date before any chain or
            // transfer candidate reads them.
            RefreshPlannerCache();

            // The best candidate is shared instance state, reset for each request.
            _best = default(Candidate);
            bool canStairs = JourneyRules.MayWalkVertical(req.Class, LegKind.Stairs);
            bool canEsc = JourneyRules.MayWalkVertical(req.Class, LegKind.Escalator);

            // Walk-only corridor chains.
            if (canStairs) ConsiderFullChain(in req, esc: false, wpc);
            if (canEsc) ConsiderFullChain(in req, esc: true, wpc);

            VDir dir = req.ToFloor > req.FromFloor ? VDir.Up : VDir.Down;

            // One shaft rides the whole way.
            for (int si = 0; si < _shafts.Count; si++)
            {
                Shaft s = _shafts[si];
                if (!ShaftUsable(s, req.Class) || !StopsAt(s, req.FromFloor)
                    || !StopsAt(s, req.ToFloor)) continue;
                int walk1 = Abs(req.FromCell - s.Cell) * wpc;
                int walk2 = Abs(s.Cell - req.ToCell) * wpc;
                // GetStats may insert an empty queue as a side effect of estimating the wait.
                int wait = GetStats(new ShaftId(s.Id), req.FromFloor, dir).EstWaitTicks;
                int ride = RideEstimate(s, req.FromFloor, req.ToFloor);
                // Leg count is the ride plus each non-empty walk, matching what EmitJourney will
                // produce.
                Candidate c = new Candidate
                {
                    Kind = 2,
                    Cost = walk1 + RideCost(s, req.Class, wait, ride) + walk2,
                    Legs = 1 + (walk1 > 0 ? 1 : 0) + (walk2 > 0 ? 1 : 0),
                    K1 = s.Id, K2 = int.MaxValue,
                    ShaftA = s.Id, WaitA = wait, RideA = ride,
                };
                Consider(in c);
            }

            // Transfers at transfer floors - ride+ride, chain+ride, ride+chain.
            for (int ti = 0; ti < _transferFloors.Count; ti++)
            {
                int t = _transferFloors[ti];
                if (t == req.FromFloor || t == req.ToFloor) continue;
                ConsiderTwoRides(in req, t, wpc);
                if (canStairs) ConsiderChainThenRide(in req, t, esc: false, wpc);
                if (canEsc) ConsiderChainThenRide(in req, t, esc: true, wpc);
                if (canStairs) ConsiderRideThenChain(in req, t, esc: false, wpc);
                if (canEsc) ConsiderRideThenChain(in req, t, esc: true, wpc);
            }

            if (!_best.Valid) return false;
            EmitJourney(in req, ref journey, wpc);
            return true;
        }

        private bool ShaftUsable(Shaft s, PersonClass cls)
        {
            return s.Cars.Count > 0 && JourneyRules.MayRide(cls, s.Kind);
        }

        // Planner estimate of a ride: queue wait plus ride, scaled by the class's
        // percentage for the shaft kind.
        private static long RideCost(Shaft s, PersonClass cls, int wait, int ride)
        {
            // Example: wait 20 and ride 30 at 150 percent cost 75.
            return ((long)wait + ride) * JourneyRules.RideCostPercent(cls, s.Kind) / 100;
        }

        private void ConsiderFullChain(in JourneyRequest req, bool esc, int wpc)
        {
            // Hop limits differ per piece type; chains longer than the limit are not considered.
            int maxHops = esc ? JourneyRules.MaxEscalatorHops : JourneyRules.MaxStairFlights;
            if (!TryChain(esc, req.FromFloor, req.FromCell, req.ToFloor, maxHops,
                out int entryPid, out int entryCell, out int exitCell, out int ticks, out int initWalk))
                return;
            int walk2 = Abs(exitCell - req.ToCell) * wpc;
            // The escalator discount applies to the chain's hops, not to the initial walk to the
            // first piece.
            long cost = initWalk + DiscountChain(ticks, esc) + walk2;
            Candidate c = new Candidate
            {
                Kind = 1,
                Cost = cost,
                Legs = 1 + (initWalk > 0 ? 1 : 0) + (walk2 > 0 ? 1 : 0),
                K1 = entryPid, K2 = int.MaxValue,
                EntryPiece = entryPid, EntryCell = entryCell, ExitCell = exitCell,
                ChainTicks = ticks, ChainInitWalk = initWalk, ChainIsEsc = esc,
            };
            Consider(in c);
        }

        /// <summary>
        /// Tries every ordered pair of distinct shafts through the transfer floor, with a walk
        /// between their cells there; work grows with the square of the shaft count.
        /// </summary>
        private void ConsiderTwoRides(in JourneyRequest req, int t, int wpc)
        {
            VDir dir1 = t > req.FromFloor ? VDir.Up : VDir.Down;
            VDir dir2 = req.ToFloor > t ? VDir.Up : VDir.Down;
            for (int a = 0; a < _shafts.Count; a++)
            {
                Shaft sA = _shafts[a];
                if (!ShaftUsable(sA, req.Class) || !StopsAt(sA, req.FromFloor)
                    || !StopsAt(sA, t)) continue;
                int walk1 = Abs(req.FromCell - sA.Cell) * wpc;
                int wait1 = GetStats(new ShaftId(sA.Id), req.FromFloor, dir1).EstWaitTicks;
                int ride1 = RideEstimate(sA, req.FromFloor, t);
                for (int b = 0; b < _shafts.Count; b++)
                {
                    if (b == a) continue;
                    Shaft sB = _shafts[b];
                    if (!ShaftUsable(sB, req.Class) || !StopsAt(sB, t)
                        || !StopsAt(sB, req.ToFloor)) continue;
                    int walk2 = Abs(sA.Cell - sB.Cell) * wpc;
                    int wait2 = GetStats(new ShaftId(sB.Id), t, dir2).EstWaitTicks;
                    int ride2 = RideEstimate(sB, t, req.ToFloor);
                    int walk3 = Abs(sB.Cell - req.ToCell) * wpc;
                    Candidate c = new Candidate
                    {
                        Kind = 3,
                        Cost = walk1 + RideCost(sA, req.Class, wait1, ride1) + walk2
                            + RideCost(sB, req.Class, wait2, ride2) + walk3,
                        Legs = 2 + (walk1 > 0 ? 1 : 0) + (walk2 > 0 ? 1 : 0) + (walk3 > 0 ? 1 : 0),
                        K1 = sA.Id, K2 = sB.Id,
                        ShaftA = sA.Id, ShaftB = sB.Id, Transfer = t,
                        WaitA = wait1, RideA = ride1, WaitB = wait2, RideB = ride2,
                    };
                    Consider(in c);
                }
            }
        }

        /// <summary>
        /// Climbs by chain to the transfer floor, walks to a shaft, and rides the rest; a failed
        /// chain skips every shaft.
        /// </summary>
        private void ConsiderChainThenRide(in JourneyRequest req, int t, bool esc, int wpc)
        {
            if (t == req.FromFloor) return;
            int maxHops = esc ? JourneyRules.MaxEscalatorHops : JourneyRules.MaxStairFlights;
            if (!TryChain(esc, req.FromFloor, req.FromCell, t, maxHops,
                out int entryPid, out int entryCell, out int exitCell, out int ticks, out int initWalk))
                return;
            VDir dir2 = req.ToFloor > t ? VDir.Up : VDir.Down;
            for (int i = 0; i < _shafts.Count; i++)
            {
                Shaft s = _shafts[i];
                if (!ShaftUsable(s, req.Class) || !StopsAt(s, t)
                    || !StopsAt(s, req.ToFloor)) continue;
                int walk2 = Abs(exitCell - s.Cell) * wpc;
                int wait = GetStats(new ShaftId(s.Id), t, dir2).EstWaitTicks;
                int ride = RideEstimate(s, t, req.ToFloor);
                int walk3 = Abs(s.Cell - req.ToCell) * wpc;
                Candidate c = new Candidate
                {
                    Kind = 4,
                    Cost = initWalk + DiscountChain(ticks, esc) + walk2
                        + RideCost(s, req.Class, wait, ride) + walk3,
                    Legs = 2 + (initWalk > 0 ? 1 : 0) + (walk2 > 0 ? 1 : 0) + (walk3 > 0 ? 1 : 0),
                    K1 = s.Id, K2 = entryPid,
                    ShaftA = s.Id, Transfer = t, WaitA = wait, RideA = ride,
                    EntryPiece = entryPid, EntryCell = entryCell, ExitCell = exitCell,
                    ChainTicks = ticks, ChainInitWalk = initWalk, ChainIsEsc = esc,
                };
                Consider(in c);
            }
        }

        /// <summary>
        /// Rides to the transfer floor, then chains onward starting from the shaft's cell; the
        /// chain is recomputed for each shaft because its start cell differs.
        /// </summary>
        private void ConsiderRideThenChain(in JourneyRequest req, int t, bool esc, int wpc)
        {
            if (t == req.ToFloor) return;
            int maxHops = esc ? JourneyRules.MaxEscalatorHops : JourneyRules.MaxStairFlights;
            VDir dir1 = t > req.FromFloor ? VDir.Up : VDir.Down;
            for (int a = 0; a < _shafts.Count; a++)
            {
                Shaft s = _shafts[a];
                if (!ShaftUsable(s, req.Class) || !StopsAt(s, req.FromFloor)
                    || !StopsAt(s, t)) continue;
                // Chain must complete from t to the destination.
                if (!TryChain(esc, t, s.Cell, req.ToFloor, maxHops,
                    out int entryPid, out int entryCell, out int exitCell, out int ticks, out int initWalk))
                    continue;
                int walk1 = Abs(req.FromCell - s.Cell) * wpc;
                int wait = GetStats(new ShaftId(s.Id), req.FromFloor, dir1).EstWaitTicks;
                int ride = RideEstimate(s, req.FromFloor, t);
                int walk3 = Abs(exitCell - req.ToCell) * wpc;
                Candidate c = new Candidate
                {
                    Kind = 5,
                    Cost = walk1 + RideCost(s, req.Class, wait, ride) + initWalk
                        + DiscountChain(ticks, esc) + walk3,
                    Legs = 2 + (walk1 > 0 ? 1 : 0) + (initWalk > 0 ? 1 : 0) + (walk3 > 0 ? 1 : 0),
                    K1 = s.Id, K2 = entryPid,
                    ShaftA = s.Id, Transfer = t, WaitA = wait, RideA = ride,
                    EntryPiece = entryPid, EntryCell = entryCell, ExitCell = exitCell,
                    ChainTicks = ticks, ChainInitWalk = initWalk, ChainIsEsc = esc,
                };
                Consider(in c);
            }
        }

        /// <summary>
        /// Greedy: each hop uses the piece nearest the current cell on the needed lower floor;
        /// going down from floor f that is f - 1. The walk to the first piece is reported apart;
        /// later walks go into the inner ticks.
        /// </summary>
        private bool TryChain(bool esc, int fromFloor, int fromCell, int toFloor, int maxHops,
            out int entryPieceId, out int entryCell, out int exitCell,
            out int innerTicks, out int initialWalkTicks)
        {
            entryPieceId = 0;
            entryCell = fromCell;
            exitCell = fromCell;
            innerTicks = 0;
            initialWalkTicks = 0;
            int hops = Abs(toFloor - fromFloor);
            if (hops == 0 || hops > maxHops) return false;
            List<TransitPiece> sorted = esc ? _escSorted : _stairsSorted;
            int perFloor = esc ? _bal.EscalatorTicksPerFloor : _bal.StairTicksPerFloor;
            int wpc = _bal.WalkTicksPerCell;
            bool up = toFloor > fromFloor;
            int cell = fromCell;
            int floor = fromFloor;
            for (int hop = 0; hop < hops; hop++)
            {
                // Example: up from floor 2 at cell 10 with stairs at cells 4 and 14 on floor 2
                // picks 14, walks 4 cells, then searches floor 3 near cell 14.
                int lowerFloor = up ? floor : floor - 1;
                TransitPiece best = NearestPieceOnFloor(sorted, lowerFloor, cell);
                if (best == null) return false;
                int dx = Abs(cell - best.Cell) * wpc;
                if (hop == 0)
                {
                    entryPieceId = best.Id;
                    entryCell = best.Cell;
                    initialWalkTicks = dx;
                }
                else innerTicks += dx;
                innerTicks += perFloor;
                cell = best.Cell;
                floor = up ? floor + 1 : floor - 1;
            }
            exitCell = cell;
            return true;
        }

        /// <summary>
        /// Lower-bound search finds the first piece on the floor, then a scan of that run keeps the
        /// nearest; on equal distance the lower cell wins, as it comes first.
        /// </summary>
        private static TransitPiece NearestPieceOnFloor(List<TransitPiece> sorted, int lowerFloor,
            int nearCell)
        {
            // Binary search to the first piece on the floor, then scan the run.
            int lo = 0, hi = sorted.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sorted[mid].LowerFloor < lowerFloor) lo = mid + 1;
                else hi = mid;
            }
            TransitPiece best = null;
            int bestD = int.MaxValue;
            for (int i = lo; i < sorted.Count && sorted[i].LowerFloor == lowerFloor; i++)
            {
                int d = Abs(sorted[i].Cell - nearCell);
                if (d < bestD) { bestD = d; best = sorted[i]; }
            }
            return best;
        }

        // Escalator chains count at three quarters of their ticks.
        private static long DiscountChain(int innerTicks, bool esc)
        {
            // Example: 40 ticks count as 30.
            return esc ? innerTicks * 3L / 4L : innerTicks;
        }

        // Travel time plus one door cycle, with extra door cycles for longer rides.
        private int RideEstimate(Shaft s, int from, int to)
        {
            // Travel is rounded up and extra door cycles grow with distance, e.g. 6 floors at 500
            // milli-floors per tick: 12 travel ticks, one door open and close, plus 2 extra
            // cycles.
            int d = Abs(to - from);
            int milliFloors = _bal.SpeedMilliFloors(s.Kind);
            int travelTicks = (d * 1000 + milliFloors - 1) / milliFloors;
            int excess = d >= 10 ? 3 : d >= 5 ? 2 : d >= 2 ? 1 : 0;
            return travelTicks + _bal.DoorOpenTicks + _bal.DoorCloseTicks
                + excess * (_bal.DoorOpenTicks + _bal.DoorCloseTicks + 2);
        }

        private static int Abs(int v) { return v < 0 ? -v : v; }

        private void EmitJourney(in JourneyRequest req, ref Journey journey, int wpc)
        {
            // At most five legs are written, the longest case; walks of zero length are skipped,
            // so the count matches the candidate's Legs.
            journey.EnsureCapacity(5);
            int n = 0;
            int total = 0;
            JourneyLeg[] legs = journey.Legs;
            switch (_best.Kind)
            {
                // Leg totals use raw wait, ride and chain ticks, so TotalEstTicks differs from the
                // candidate's cost, which scaled rides and discounted escalators.
                case 1: // walk->chain->walk
                    AddWalk(legs, ref n, ref total, req.FromFloor, req.FromCell, _best.EntryCell, wpc);
                    AddChain(legs, ref n, ref total, req.FromFloor, req.ToFloor, in _best);
                    AddWalk(legs, ref n, ref total, req.ToFloor, _best.ExitCell, req.ToCell, wpc);
                    break;
                case 2: // walk->ride->walk
                {
                    Shaft s = FindShaft(_best.ShaftA);
                    AddWalk(legs, ref n, ref total, req.FromFloor, req.FromCell, s.Cell, wpc);
                    AddRide(legs, ref n, ref total, s, req.FromFloor, req.ToFloor,
                        _best.WaitA + _best.RideA);
                    AddWalk(legs, ref n, ref total, req.ToFloor, s.Cell, req.ToCell, wpc);
                    break;
                }
                case 3: // walk->ride->walk->ride->walk
                {
                    Shaft sA = FindShaft(_best.ShaftA), sB = FindShaft(_best.ShaftB);
                    AddWalk(legs, ref n, ref total, req.FromFloor, req.FromCell, sA.Cell, wpc);
                    AddRide(legs, ref n, ref total, sA, req.FromFloor, _best.Transfer,
                        _best.WaitA + _best.RideA);
                    AddWalk(legs, ref n, ref total, _best.Transfer, sA.Cell, sB.Cell, wpc);
                    AddRide(legs, ref n, ref total, sB, _best.Transfer, req.ToFloor,
                        _best.WaitB + _best.RideB);
                    AddWalk(legs, ref n, ref total, req.ToFloor, sB.Cell, req.ToCell, wpc);
                    break;
                }
                case 4: // walk->chain->ride->walk
                {
                    Shaft s = FindShaft(_best.ShaftA);
                    AddWalk(legs, ref n, ref total, req.FromFloor, req.FromCell, _best.EntryCell, wpc);
                    AddChain(legs, ref n, ref total, req.FromFloor, _best.Transfer, in _best);
                    AddWalk(legs, ref n, ref total, _best.Transfer, _best.ExitCell, s.Cell, wpc);
                    AddRide(legs, ref n, ref total, s, _best.Transfer, req.ToFloor,
                        _best.WaitA + _best.RideA);
                    AddWalk(legs, ref n, ref total, req.ToFloor, s.Cell, req.ToCell, wpc);
                    break;
                }
                case 5: // walk->ride->walk->chain->walk
                {
                    Shaft s = FindShaft(_best.ShaftA);
                    AddWalk(legs, ref n, ref total, req.FromFloor, req.FromCell, s.Cell, wpc);
                    AddRide(legs, ref n, ref total, s, req.FromFloor, _best.Transfer,
                        _best.WaitA + _best.RideA);
                    AddWalk(legs, ref n, ref total, _best.Transfer, s.Cell, _best.EntryCell, wpc);
                    AddChain(legs, ref n, ref total, _best.Transfer, req.ToFloor, in _best);
                    AddWalk(legs, ref n, ref total, req.ToFloor, _best.ExitCell, req.ToCell, wpc);
                    break;
                }
            }
            journey.LegCount = n;
            journey.TotalEstTicks = total;
            journey.TransitVersion = _transitVersion;
        }

        /// <summary>
        /// A zero-length walk adds no leg and no time.
        /// </summary>
        private static void AddWalk(JourneyLeg[] legs, ref int n, ref int total,
            int floor, int fromCell, int toCell, int wpc)
        {
            if (fromCell == toCell) return;
            int t = Abs(toCell - fromCell) * wpc;
            legs[n++] = JourneyLeg.Walk(floor, fromCell, toCell, t);
            total += t;
        }

        private static void AddRide(JourneyLeg[] legs, ref int n, ref int total,
            Shaft s, int fromFloor, int toFloor, int estTicks)
        {
            legs[n++] = JourneyLeg.Elevator(new ShaftId(s.Id), fromFloor, toFloor, s.Cell, estTicks);
            total += estTicks;
        }

        /// <summary>
        /// The chain becomes one leg from entry to exit cell; its time excludes the walk to the
        /// first piece, which has its own walk leg.
        /// </summary>
        private static void AddChain(JourneyLeg[] legs, ref int n, ref int total,
            int fromFloor, int toFloor, in Candidate c)
        {
            TransitPieceId pid = new TransitPieceId(c.EntryPiece);
            legs[n++] = c.ChainIsEsc
                ? JourneyLeg.EscalatorRun(pid, fromFloor, toFloor, c.EntryCell, c.ExitCell, c.ChainTicks)
                : JourneyLeg.StairRun(pid, fromFloor, toFloor, c.EntryCell, c.ExitCell, c.ChainTicks);
            total += c.ChainTicks;
        }

        // ===== Internals ========================================================

        private Shaft FindShaft(int id)
        {
            // Binary search that depends on the ascending id order of the shaft list.
            int lo = 0, hi = _shafts.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int mid_id = _shafts[mid].Id;
                if (mid_id == id) return _shafts[mid];
                if (mid_id < id) lo = mid + 1;
                else hi = mid - 1;
            }
            return null;
        }

        private int FindPieceIndex(int id)
        {
            int lo = 0, hi = _pieces.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int mid_id = _pieces[mid].Id;
                if (mid_id == id) return mid;
                if (mid_id < id) lo = mid + 1;
                else hi = mid - 1;
            }
            return -1;
        }

        /// <summary>
        /// Every structural change goes through here, marking shaft info dirty and forcing the
        /// planner to rebuild.
        /// </summary>
        private void BumpVersion()
        {
            _transitVersion++;
            _shaftInfosDirty = true;
            InvalidatePlannerCache();
        }

        // A served floor is a stop for standard shafts. Express shafts stop at floor 0
        // and at positive multiples of the sky-lobby interval that the oracle reports
        // as transfer floors.
        private bool StopsAt(Shaft s, int floor)
        {
            if (!s.IsServed(floor)) return false;
            if (s.Kind != ElevatorKind.Express) return true;
            if (floor == 0) return true;
            // Example with interval 15: floors 15, 30 and so on qualify if the oracle agrees;
            // basement floors never do.
            if (floor <= 0 || floor % _bal.SkyLobbyInterval != 0) return false;
            return _oracle != null && _oracle.IsTransferFloor(floor);
        }

        // Nearest stop to a floor (lower floor on ties); int.MinValue when none.
        private int NearestStop(Shaft s, int target)
        {
            int best = int.MinValue;
            int bestDist = int.MaxValue;
            for (int f = s.FloorMin; f <= s.FloorMax; f++)
            {
                if (!StopsAt(s, f)) continue;
                int d = f > target ? f - target : target - f;
                // Tie test keeps the lower floor, e.g. target 5 with stops 4 and 6 returns 4.
                if (d < bestDist || (d == bestDist && f < best))
                {
                    bestDist = d;
                    best = f;
                }
            }
            return best;
        }

        // ===== Planner cache / candidate state ===================================

        private Candidate _best;

        // Recompute only on version/grid change.
        private void InvalidatePlannerCache()
        {
            // The transit version starts at 0 and only grows, so -1 makes the next refresh
            // rebuild.
            _planTransitVersion = -1;
            _planGridVersion = -1;
        }

        /// <summary>
        /// Rebuilds only when the transit or grid version moved: pieces sorted by (floor, cell, id)
        /// per type, and every floor that some shaft stops at and the oracle calls a transfer
        /// floor, each once.
        /// </summary>
        private void RefreshPlannerCache()
        {
            SimWorld w = World;
            if (_planTransitVersion == _transitVersion && _planGridVersion == w.Grid.Version)
                return;
            _stairsSorted.Clear();
            _escSorted.Clear();
            for (int i = 0; i < _pieces.Count; i++)
            {
                TransitPiece p = _pieces[i];
                List<TransitPiece> tgt = p.IsEscalator ? _escSorted : _stairsSorted;
                int idx = tgt.Count;
                tgt.Add(p);
                // Insertion sort into (floor, cell, id), only at rebuild.
                while (idx > 0 && PieceAfter(tgt[idx - 1], p))
                {
                    tgt[idx] = tgt[idx - 1];
                    idx--;
                }
                tgt[idx] = p;
            }
            _transferFloors.Clear();
            if (_oracle != null)
                for (int si = 0; si < _shafts.Count; si++)
                {
                    Shaft s = _shafts[si];
                    for (int f = s.FloorMin; f <= s.FloorMax; f++)
                        if (StopsAt(s, f) && _oracle.IsTransferFloor(f))
                        {
                            // Sorted-set membership.
                            int lo = 0, hi = _transferFloors.Count - 1;
                            bool dup = false;
                            while (lo <= hi)
                            {
                                int mid = (lo + hi) >> 1;
                                if (_transferFloors[mid] == f) { dup = true; break; }
                                if (_transferFloors[mid] < f) lo = mid + 1; else hi = mid - 1;
                            }
                            if (!dup) _transferFloors.Insert(lo, f);
                        }
                }
            _planTransitVersion = _transitVersion;
            _planGridVersion = w.Grid.Version;
        }

        /// <summary>
        /// Order used for the sorted piece lists: lower floor, then cell, then id.
        /// </summary>
        private static bool PieceAfter(TransitPiece a, TransitPiece b)
        {
            if (a.LowerFloor != b.LowerFloor) return a.LowerFloor > b.LowerFloor;
            if (a.Cell != b.Cell) return a.Cell > b.Cell;
            return a.Id > b.Id;
        }

        // Candidate comparison: (Cost, Legs, K1, K2) lowest; integers only.
        private void Consider(in Candidate c)
        {
            // Lexicographic on cost, legs, then the two keys, so equal-cost routes are chosen the
            // same way every time; e.g. two routes costing 100 prefer the one with fewer legs.
            if (!_best.Valid
                || c.Cost < _best.Cost
                || (c.Cost == _best.Cost && (c.Legs < _best.Legs
                    || (c.Legs == _best.Legs && (c.K1 < _best.K1
                        || (c.K1 == _best.K1 && c.K2 < _best.K2))))))
            {
                _best = c;
                _best.Valid = true;
            }
        }

        // ===== ISimModule =======================================================

        void ISimModule.Tick(in TickContext ctx) { Tick(in ctx); }
        /// <summary>
        /// Forwarded so the module interface and direct callers share one command path.
        /// </summary>
        void ISimModule.TryApplyCommand(in SimCommand cmd, ref CommandResult result)
        {
            TryApplyCommand(in cmd, ref result);
        }
        void ISimModule.Contribute(RenderSnapshot snap, in SnapshotRequest req)
        {
            Contribute(snap, in req);
        }

        // ===== Persistence ======================================================

        public void WriteSave(SaveWriter w)
        {
            // Writes counters, every shaft with its cars, live queue entries and moving averages,
            // then pieces and staged drops; capacity, speed and width are left out and derived
            // again on load.
            w.Int("ver", SaveSchemaVersion);
            w.Int("tv", _transitVersion);
            w.Int("nextShaft", _nextShaftId);
            w.Int("nextPiece", _nextPieceId);
            w.Int("gridSeen", _gridVersionSeen);
            w.Int("tick", _tickNow);
            SaveArrayWriter sh = w.Array("shafts");
            for (int i = 0; i < _shafts.Count; i++)
            {
                Shaft s = _shafts[i];
                SaveWriter o = sh.AddObject();
                o.Int("id", s.Id);
                o.Int("kind", (int)s.Kind);
                o.Int("cell", s.Cell);
                o.Int("fmin", s.FloorMin);
                o.Int("fmax", s.FloorMax);
                o.Int("col", s.ColumnPieceId);
                o.Int("resp", s.ResponseThreshold);
                o.Int("delay", s.DepartureDelay);
                // All 12 schedule slots are written.
                int[] modes = new int[12];
                for (int j = 0; j < 12; j++) modes[j] = s.Modes[j];
                o.IntArray("modes", modes);
                int[] fstate = new int[s.SpanFloors];
                for (int j = 0; j < fstate.Length; j++) fstate[j] = s.FloorState[j];
                o.IntArray("fstate", fstate);
                int[] dis = new int[s.SpanFloors];
                for (int j = 0; j < dis.Length; j++) dis[j] = s.Disabled[j] ? 1 : 0;
                o.IntArray("dis", dis);
                // Cars
                SaveArrayWriter cars = o.Array("cars");
                for (int ci = 0; ci < s.Cars.Count; ci++)
                {
                    Car c = s.Cars[ci];
                    SaveWriter co = cars.AddObject();
                    co.Int("pos", c.Pos.Raw);
                    co.Int("dir", (int)c.Dir);
                    co.Int("door", (int)c.Door);
                    co.Int("dt", c.DoorTicks);
                    co.Int("dwell", c.DwellRemaining);
                    co.Int("wf", c.WaitingFloor);
                    co.Int("mode", (int)c.Mode);
                    co.Int("gf", c.GoalFloor);
                    co.Int("gd", (int)c.GoalDir);
                    co.IntArray("rid", c.RiderIds);
                    co.IntArray("rdest", c.RiderDests);
                    co.IntArray("rtick", c.RiderBoardTicks);
                    co.IntArray("bc", c.BatchCohorts);
                    co.IntArray("bd", c.BatchDests);
                    co.IntArray("bn", c.BatchCounts);
                    co.IntArray("bt", c.BatchBoardTicks);
                }
                // Queues (nonempty only; entries from the head on)
                SaveArrayWriter qs = o.Array("queues");
                for (int qi = 0; qi < s.Queues.Count; qi++)
                {
                    FloorQueue q = s.Queues[qi];
                    if (q.Total <= 0) continue;
                    SaveWriter qo = qs.AddObject();
                    qo.Int("floor", q.Floor);
                    qo.Int("dir", (int)q.Dir);
                    // Each live entry becomes five ints: bulk flag, id, destination, count and
                    // enqueue tick.
                    int n = q.Entries.Count - q.Head;
                    int[] arr = new int[n * 5];
                    int k = 0;
                    for (int e = q.Head; e < q.Entries.Count; e++)
                    {
                        QEntry en = q.Entries[e];
                        arr[k++] = en.IsBulk ? 1 : 0;
                        arr[k++] = en.Id;
                        arr[k++] = en.DestFloor;
                        arr[k++] = en.Count;
                        arr[k++] = en.EnqTick;
                    }
                    qo.IntArray("e", arr);
                }
                o.IntArray("emaK", s.EmaKeys);
                o.IntArray("emaV", s.EmaValues);
            }
            SaveArrayWriter ps = w.Array("pieces");
            for (int i = 0; i < _pieces.Count; i++)
            {
                TransitPiece p = _pieces[i];
                SaveWriter o = ps.AddObject();
                o.Int("id", p.Id);
                o.Int("esc", p.IsEscalator ? 1 : 0);
                o.Int("kind", p.KindIndex);
                o.Int("floor", p.LowerFloor);
                o.Int("cell", p.Cell);
                o.Int("width", p.Width);
            }
            // Staged drops are flattened as five ints each so they survive into the next session's
            // first tick.
            int[] dropArr = new int[_pendingDrops.Count * 5];
            for (int i = 0; i < _pendingDrops.Count; i++)
            {
                PendingDrop d = _pendingDrops[i];
                dropArr[i * 5] = d.Cohort;
                dropArr[i * 5 + 1] = d.Shaft;
                dropArr[i * 5 + 2] = d.Floor;
                dropArr[i * 5 + 3] = d.Count;
                dropArr[i * 5 + 4] = (int)d.Why;
            }
            w.IntArray("drops", dropArr);
        }

        public void ReadSave(SaveReader r, SimWorld world)
        {
            // Restores the whole module from a save; capacity, speed and width are derived from
            // the current Balance, car loads are recounted from their contents, and queue totals
            // are summed from their entries.
            _world = world;
            _bal = world.Balance;
            _shafts.Clear();
            _pieces.Clear();
            _pendingDrops.Clear();
            _transitVersion = r.Int("tv", 0);
            _nextShaftId = r.Int("nextShaft", 1);
            _nextPieceId = r.Int("nextPiece", 1);
            _gridVersionSeen = r.Int("gridSeen", 0);
            _tickNow = r.Int("tick", 0);
            JsonArray sa = r.Array("shafts");
            if (sa != null)
            {
                for (int i = 0; i < sa.Count; i++)
                {
                    SaveReader o = new SaveReader(sa[i].AsObject());
                    Shaft s = new Shaft
                    {
                        Id = o.Int("id", 0),
                        Kind = (ElevatorKind)o.Int("kind", 0),
                        Cell = o.Int("cell", 0),
                        FloorMin = o.Int("fmin", 0),
                        FloorMax = o.Int("fmax", 0),
                        ColumnPieceId = o.Int("col", 0),
                        ResponseThreshold = o.Int("resp", 0),
                        DepartureDelay = o.Int("delay", 0),
                    };
                    s.Capacity = _bal.CarCapacity(s.Kind);
                    s.Speed = Fix32.FromMilli(_bal.SpeedMilliFloors(s.Kind));
                    s.WidthCells = _bal.ShaftWidthCells(s.Kind);
                    int[] modes = o.IntArray("modes");
                    // Loops are bounded by both lengths, so short or long arrays load without
                    // indexing errors.
                    for (int j = 0; j < 12 && j < modes.Length; j++) s.Modes[j] = (byte)modes[j];
                    int[] fstate = o.IntArray("fstate");
                    s.FloorState = new byte[s.SpanFloors];
                    for (int j = 0; j < s.FloorState.Length && j < fstate.Length; j++)
                        s.FloorState[j] = (byte)fstate[j];
                    int[] dis = o.IntArray("dis");
                    s.Disabled = new bool[s.SpanFloors];
                    for (int j = 0; j < s.Disabled.Length && j < dis.Length; j++)
                        s.Disabled[j] = dis[j] != 0;
                    s.RecomputeServedBounds();

                    // Cars
                    JsonArray ca = o.Array("cars");
                    if (ca != null)
                    {
                        for (int ci = 0; ci < ca.Count; ci++)
                        {
                            SaveReader co = new SaveReader(ca[ci].AsObject());
                            Car c = new Car
                            {
                                Pos = Fix32.FromRaw(co.Int("pos", 0)),
                                Dir = (VDir)co.Int("dir", 0),
                                Door = (DoorState)co.Int("door", 0),
                                DoorTicks = co.Int("dt", 0),
                                DwellRemaining = co.Int("dwell", 0),
                                WaitingFloor = co.Int("wf", 0),
                                Mode = (CarMode)co.Int("mode", 0),
                                GoalFloor = co.Int("gf", 0),
                                GoalDir = (VDir)co.Int("gd", 0),
                            };
                            ReadInts(co, "rid", c.RiderIds);
                            ReadInts(co, "rdest", c.RiderDests);
                            ReadInts(co, "rtick", c.RiderBoardTicks);
                            ReadInts(co, "bc", c.BatchCohorts);
                            ReadInts(co, "bd", c.BatchDests);
                            ReadInts(co, "bn", c.BatchCounts);
                            ReadInts(co, "bt", c.BatchBoardTicks);
                            c.RecomputeLoad();
                            s.Cars.Add(c);
                        }
                    }
                    // Queues
                    JsonArray qa = o.Array("queues");
                    if (qa != null)
                    {
                        for (int qi = 0; qi < qa.Count; qi++)
                        {
                            SaveReader qo = new SaveReader(qa[qi].AsObject());
                            FloorQueue q = new FloorQueue
                            {
                                Floor = qo.Int("floor", 0),
                                Dir = (VDir)qo.Int("dir", 0),
                            };
                            int[] arr = qo.IntArray("e");
                            // Reads whole five-int records only; a trailing partial record is
                            // ignored.
                            for (int p = 0; p + 4 < arr.Length; p += 5)
                            {
                                QEntry e = new QEntry
                                {
                                    IsBulk = arr[p] != 0,
                                    Id = arr[p + 1],
                                    DestFloor = arr[p + 2],
                                    Count = arr[p + 3],
                                    EnqTick = arr[p + 4],
                                };
                                q.Entries.Add(e);
                                // Pending totals are rebuilt from the entries rather than trusted
                                // from the file.
                                q.Total += e.Count;
                            }
                            s.PendingTotal += q.Total;
                            s.Queues.Add(q);
                        }
                    }
                    ReadInts(o, "emaK", s.EmaKeys);
                    ReadInts(o, "emaV", s.EmaValues);
                    _shafts.Add(s);
                    // StopsAt reads the oracle, so the express cache reflects whatever oracle is
                    // set when loading.
                    RefreshExpressStopCache(s);
                }
            }
            JsonArray pa = r.Array("pieces");
            if (pa != null)
            {
                for (int i = 0; i < pa.Count; i++)
                {
                    SaveReader o = new SaveReader(pa[i].AsObject());
                    _pieces.Add(new TransitPiece
                    {
                        Id = o.Int("id", 0),
                        IsEscalator = o.Int("esc", 0) != 0,
                        KindIndex = o.Int("kind", 0),
                        LowerFloor = o.Int("floor", 0),
                        Cell = o.Int("cell", 0),
                        Width = o.Int("width", 0),
                    });
                }
            }
            int[] drops = r.IntArray("drops");
            // Same five-int layout WriteSave produced, in staging order.
            for (int i = 0; i + 4 < drops.Length; i += 5)
                _pendingDrops.Add(new PendingDrop { Cohort = drops[i], Shaft = drops[i + 1],
                    Floor = drops[i + 2], Count = drops[i + 3],
                    Why = (PickupFailReason)drops[i + 4] });
            // Forces the shaft-info list and planner cache to rebuild from the loaded state.
            _shaftInfosDirty = true;
            InvalidatePlannerCache();
        }

        private static void ReadInts(SaveReader r, string key, List<int> into)
        {
            // Clears the target first so loading into an existing list replaces its contents.
            into.Clear();
            int[] arr = r.IntArray(key);
            for (int i = 0; i < arr.Length; i++) into.Add(arr[i]);
        }

        /// <summary>
        /// Scored route option: Kind 1 to 5 selects the EmitJourney layout, K1 and K2 break cost
        /// and leg ties, and the other fields carry what EmitJourney needs to rebuild the legs.
        /// </summary>
        private struct Candidate
        {
            public bool Valid;
            public long Cost;
            public int Legs;
            public int K1;
            public int K2;
            public int Kind;
            public int ShaftA;
            public int ShaftB;
            public int Transfer;
            public int WaitA;
            public int RideA;
            public int WaitB;
            public int RideB;
            public int EntryPiece;
            public int EntryCell;
            public int ExitCell;
            public int ChainTicks;
            public int ChainInitWalk;
            public bool ChainIsEsc;
        }
    }
}
