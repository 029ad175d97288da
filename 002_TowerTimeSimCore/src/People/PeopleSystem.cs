/*
 * Simulates the tower's people in two tiers, both held as parallel arrays indexed by slot.
 * Detailed people walk, wait for and ride elevators one by one; cohorts stand for many people,
 * move together and ride as one bulk elevator request. Each Tick first moves people between tiers
 * by the focus region and samples or prunes stats at period starts. It then fires the person
 * intent wheel, updates every in-tower detailed person, fires the cohort wheel and advances every
 * active cohort. Both wheels drain in ascending slot order and both active lists stay sorted, so a
 * run with the same seed replays the same way. Transit callbacks feed back into this state,
 * occupancy, stress sums and archetype counts move with every spawn, visit, promotion, demotion
 * and despawn, and WriteSave/ReadSave store live slots and rebuild the lists and wheel links.
 */
using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.People
{
    /// Person simulation: a bounded set of detailed people plus compressed cohorts,
    /// both stored as struct-of-arrays. Detailed people tick from a sorted active
    /// list and fire scheduled intents from a fixed wheel; cohorts move as one unit,
    /// ride elevators in bulk and keep an aggregate (synthetic) stress sum.
    /// Off-focus spawns and off-focus settled people fold into cohorts; on-focus
    /// cohorts are promoted back to detailed people while capacity allows.
    public sealed class PeopleSystem : IPeopleSystem, ISimModule, IRiderHost
    {
        public string Name { get { return "people"; } }

        // ===== Cohort state & storage =====
        // Cohort flag bits (stored in _cFlags).
        private const byte CRetried = 1;      // a reroute for the current trip was spent
        private const byte CEvict = 2;        // a referenced facility was removed: exit at the next stable point
        private const byte CAbort = 4;        // abandon-lite taken: exit (persistent cohorts revert to rest)
        private const byte CPark = 8;         // parks at the destination instead of a timed dwell
        private const byte CReplanCancel = 16; // bulk leg rejected/abandoned: cancel leftover tokens and replan
        private const byte CPersistent = 32;   // cycles between origin and destination on its schedule

        // Cohort phase byte.
        private const int PhaseOutbound = 0;
        /// <summary>
        /// Outbound heads to the destination, Exit heads to the floor-0 lobby centre and ends in
        /// despawn, and Return heads back to the origin. PlanCohortPhase and ArriveCohort both
        /// branch on this value.
        /// </summary>
        private const int PhaseExit = 1;
        private const int PhaseReturn = 2;

        // cWheelEvent byte.
        private const byte CycleNone = 0;
        /// <summary>
        /// Stored per cohort by CohortWheelInsert. ProcessCohortWheel treats CycleGoIn as an
        /// inbound leg and any other stored value as outbound.
        /// </summary>
        private const byte CycleGoIn = 1;
        private const byte CycleGoOut = 2;

        /// <summary>
        /// Allocated length of every cohort array. _cHighWater counts the slots ever handed out,
        /// and all cohort loops stop at it, so slots between the two are never visited.
        /// </summary>
        private int _cCap;
        private int _cHighWater;
        /// <summary>
        /// Kept equal to the sum of _cStress over all slots by AddCohortStress, FreeCohort and
        /// ReadSave. AvgStress adds it to the detailed in-tower sum.
        /// </summary>
        private long _cStressSum;   // SYNTHETIC stress sum across cohorts

        /// <summary>
        /// Drops every cohort by swapping in empty arrays instead of clearing them, so the next
        /// AllocCohort regrows storage from 16. It does not touch _archCohort or _cohortMembers;
        /// ResetAllState clears those before calling this.
        /// </summary>
        private void ResetCohortState()
        {
            _cCap = 0;
            _cHighWater = 0;
            _cArch = Array.Empty<byte>(); _cCls = Array.Empty<byte>(); _cTmpl = Array.Empty<byte>();
            _cState = Array.Empty<byte>(); _cPhase = Array.Empty<byte>(); _cPurpose = Array.Empty<byte>();
            _cFlags = Array.Empty<byte>();
            _cHome = Array.Empty<int>(); _cAnchor = Array.Empty<int>();
            _cOriginFloor = Array.Empty<int>(); _cOriginCell = Array.Empty<int>();
            _cDestFac = Array.Empty<int>(); _cDestFloor = Array.Empty<int>(); _cDestCell = Array.Empty<int>();
            _cCount = Array.Empty<int>(); _cTimer = Array.Empty<int>(); _cLegIdx = Array.Empty<int>();
            _cToBoard = Array.Empty<int>(); _cInFlight = Array.Empty<int>(); _cArrived = Array.Empty<int>();
            _cWaitTicks = Array.Empty<int>(); _cPosFloor = Array.Empty<int>(); _cPosCell = Array.Empty<int>();
            _cCreated = Array.Empty<int>(); _cRestSince = Array.Empty<int>();
            _cWheelDue = Array.Empty<int>(); _cWheelNext = Array.Empty<int>(); _cWheelEvent = Array.Empty<byte>();
            _cStress = Array.Empty<long>(); _cJourney = Array.Empty<Journey>();
            _cFree.Clear();
            _cActive.Clear();
            // -1 marks an empty bucket, and both wheel walks stop on a negative link.
            for (int i = 0; i < _cWheelHead.Length; i++) _cWheelHead[i] = -1;
            _cStressSum = 0;
        }

        /// <summary>
        /// Grows all cohort arrays together by doubling from 16 until needed fits, e.g. needed 40
        /// on empty storage goes 16, 32, 64. Array.Resize keeps existing entries, so live cohorts
        /// survive the growth. Any new per-cohort array must be resized here and reset in
        /// ResetCohortState, or indexing it past its old length will throw.
        /// </summary>
        private void EnsureCohortCapacity(int needed)
        {
            if (needed <= _cCap) return;
            int cap = _cCap == 0 ? 16 : _cCap;
            while (cap < needed) cap *= 2;
            Array.Resize(ref _cArch, cap); Array.Resize(ref _cCls, cap); Array.Resize(ref _cTmpl, cap);
            Array.Resize(ref _cState, cap); Array.Resize(ref _cPhase, cap); Array.Resize(ref _cPurpose, cap);
            Array.Resize(ref _cFlags, cap);
            Array.Resize(ref _cHome, cap); Array.Resize(ref _cAnchor, cap);
            Array.Resize(ref _cOriginFloor, cap); Array.Resize(ref _cOriginCell, cap);
            Array.Resize(ref _cDestFac, cap); Array.Resize(ref _cDestFloor, cap); Array.Resize(ref _cDestCell, cap);
            Array.Resize(ref _cCount, cap); Array.Resize(ref _cTimer, cap); Array.Resize(ref _cLegIdx, cap);
            Array.Resize(ref _cToBoard, cap); Array.Resize(ref _cInFlight, cap); Array.Resize(ref _cArrived, cap);
            Array.Resize(ref _cWaitTicks, cap); Array.Resize(ref _cPosFloor, cap); Array.Resize(ref _cPosCell, cap);
            Array.Resize(ref _cCreated, cap); Array.Resize(ref _cRestSince, cap);
            Array.Resize(ref _cWheelDue, cap); Array.Resize(ref _cWheelNext, cap); Array.Resize(ref _cWheelEvent, cap);
            Array.Resize(ref _cStress, cap); Array.Resize(ref _cJourney, cap);
            _cCap = cap;
        }

        /// <summary>
        /// Reuses the most recently freed slot first, otherwise takes the next slot past the
        /// high-water mark. A reused slot still holds stale values, so NewCohort, its only caller,
        /// writes every field.
        /// </summary>
        private int AllocCohort()
        {
            int c;
            if (_cFree.Count > 0)
            {
                c = _cFree[_cFree.Count - 1];
                _cFree.RemoveAt(_cFree.Count - 1);
            }
            else
            {
                c = _cHighWater++;
                EnsureCohortCapacity(c + 1);
            }
            return c;
        }

        /// <summary>
        /// A zero state byte counts as not alive. The bulk callbacks use this to ignore ids of
        /// freed or never-used slots before touching any counter.
        /// </summary>
        private bool CohortAlive(int c) { return c >= 0 && c < _cHighWater && _cState[c] != 0; }

        private bool CHas(int c, byte bit) { return (_cFlags[c] & bit) != 0; }

        /// Members currently INSIDE the tower across all cohorts (aggregate).
        private int CohortInTowerMembers()
        {
            // Only cohorts resting at their origin are left out, so Outside, Parked, dwelling and
            // travelling cohorts all count as being inside the tower.
            int sum = 0;
            for (int c = 0; c < _cHighWater; c++)
            {
                if (_cState[c] == 0 || (CohortState)_cState[c] == CohortState.RestingIn) continue;
                sum += _cCount[c];
            }
            return sum;
        }

        /// Add (signed) to a cohort's synthetic stress sum, clamping at 0.
        private void AddCohortStress(int c, long delta)
        {
            // The new value is clamped first and only the actual change is added to _cStressSum,
            // so the aggregate stays exact even when clamping swallows part of a negative delta.
            // Example: stress 30 with delta -50 gives 0, and the sum drops by 30, not 50. There is
            // no upper clamp on the sum itself; CohortAvgStress clamps the per-head value instead.
            long ns = _cStress[c] + delta;
            if (ns < 0) ns = 0;
            _cStressSum += ns - _cStress[c];
            _cStress[c] = ns;
        }

        /// States that belong in the per-tick active iteration order.
        private static bool IsActiveCohortState(CohortState state)
        {
            // Free, RestingIn and Outside cohorts wait on the cycle wheel, or on nothing, so they
            // stay out of _cActive. Every other state is visited by each TickCohorts pass.
            return state != CohortState.Free && state != CohortState.RestingIn && state != CohortState.Outside;
        }

        private void CohortActivate(int c)
        {
            // Binary search keeps _cActive sorted ascending and free of duplicates: a miss returns
            // the complement of the insertion point, e.g. -3 means insert at index 2, and a hit
            // leaves the list as it is.
            int pos = _cActive.BinarySearch(c);
            if (pos < 0) _cActive.Insert(~pos, c);
        }

        private void CohortDeactivate(int c)
        {
            // Removing a cohort that is not in the list does nothing, so callers deactivate
            // without checking first.
            int pos = _cActive.BinarySearch(c);
            if (pos >= 0) _cActive.RemoveAt(pos);
        }

        /// Token-mean synthetic stress, 0..MaxStress (integer, for display/bands).
        private int CohortAvgStress(int c)
        {
            // Integer division truncates, e.g. a sum of 250 over 3 members gives 83. An empty
            // cohort reports 0 instead of dividing by zero, and the result is clamped into
            // 0..MaxStress.
            int n = _cCount[c];
            if (n <= 0) return 0;
            long s = _cStress[c] / n;
            if (s > _bal.MaxStress) s = _bal.MaxStress;
            if (s < 0) s = 0;
            return (int)s;
        }

        /// Create a cohort in the given state with an initial stress sum.
        private int NewCohort(Archetype arch, PersonClass cls, int tmpl,
                              int home, int anchor, int originFloor, int originCell,
                              int destFac, int destFloor, int destCell,
                              VisitPurpose purpose, int count, long stressSum,
                              byte flags, CohortState state)
        {
            // Sets every per-cohort field because AllocCohort can hand back a recycled slot.
            // Stress starts at 0 and passes through AddCohortStress so _cStressSum picks up the
            // initial sum. The member count is added to the archetype and total counters here, so
            // callers must not add it again, and only states that need ticking join _cActive.
            int c = AllocCohort();
            _cArch[c] = (byte)arch; _cCls[c] = (byte)cls; _cTmpl[c] = (byte)tmpl;
            _cState[c] = (byte)state; _cPhase[c] = PhaseOutbound; _cPurpose[c] = (byte)purpose;
            _cFlags[c] = flags;
            _cHome[c] = home; _cAnchor[c] = anchor;
            _cOriginFloor[c] = originFloor; _cOriginCell[c] = originCell;
            _cDestFac[c] = destFac; _cDestFloor[c] = destFloor; _cDestCell[c] = destCell;
            _cCount[c] = count; _cTimer[c] = 0; _cLegIdx[c] = 0;
            _cToBoard[c] = 0; _cInFlight[c] = 0; _cArrived[c] = 0;
            _cPosFloor[c] = originFloor; _cPosCell[c] = originCell;
            _cCreated[c] = _world.Tick; _cRestSince[c] = _world.Tick;
            // -1 for due and next means the cohort is not on the cycle wheel; CohortWheelRemove
            // returns at once for it.
            _cWheelDue[c] = -1; _cWheelNext[c] = -1; _cWheelEvent[c] = CycleNone;
            _cStress[c] = 0; AddCohortStress(c, stressSum);
            _cJourney[c].Clear();
            _archCohort[(int)arch] += count;
            _cohortMembers += count;
            if (IsActiveCohortState(state)) CohortActivate(c);
            return c;
        }

        /// <summary>
        /// Unlinks the slot from _cActive and the wheel before marking it free, so no later drain
        /// or pass fires for it, and takes its stress out of _cStressSum. Occupancy and the
        /// archetype and member counts are not touched here; DespawnCohortMembers, ArriveCohort and
        /// PromoteDemoteTick settle those before calling.
        /// </summary>
        private void FreeCohort(int c)
        {
            CohortDeactivate(c);
            CohortWheelRemove(c);
            _cWheelEvent[c] = CycleNone;
            _cState[c] = (byte)CohortState.Free;
            _cFlags[c] = 0;
            _cCount[c] = 0;
            _cStressSum -= _cStress[c];
            _cStress[c] = 0;
            _cJourney[c].Clear();
            _cFree.Add(c);
        }

        /// Remove a cohort's members, releasing their occupancy when they sit at
        /// the destination, and keep the aggregate archetype counts in step.
        private void DespawnCohortMembers(int c)
        {
            int n = _cCount[c];
            if (n > 0)
            {
                CohortState prior = (CohortState)_cState[c];
                // Only these states have their members counted in the destination's occupancy,
                // added on arrival or by RevertPersistentToRest, so only they give it back.
                if (prior == CohortState.AtDest || prior == CohortState.Parked || prior == CohortState.Outside) FacOccupantsAdd(_cDestFac[c], -n);
                _archCohort[_cArch[c]] -= n;
                _cohortMembers -= n;
            }
            FreeCohort(c);
        }

        /// A spawn goes to a cohort when detailed capacity is full, or when a focus
        /// region is set and the entry point (lobby centre for lobby entries) lies outside it.
        private bool ShouldRouteSpawnToCohort(in PersonSpec spec)
        {
            // Full detailed capacity forces a cohort even when no focus region is set; with no
            // region and spare capacity every eligible spawn stays detailed.
            if (_aliveDetailed >= _detailedCap) return true;
            if (_focusIsAll) return false;
            ResolveEntryPoint(in spec, out int oFloor, out int oCell, out bool randomLobby);
            // A lobby entry is tested at the lobby's midpoint, e.g. range 10..20 gives cell 15, so
            // this routing decision uses no random draw.
            if (randomLobby && _world.Facilities.TryGetLobbyRange(0, out int lo, out int hi) && hi > lo)
                oCell = lo + (hi - lo) / 2;
            return !_focus.Contains(oFloor, oCell);
        }

        /// Aggregate spawn into a cohort. Matching: a still-pending cohort created
        /// this tick (same archetype/class/template/home/anchor/destination/origin)
        /// absorbs the spawn instead of creating a new cohort.
        private void SpawnIntoCohort(in PersonSpec spec)
        {
            // Uses the same lobby midpoint that ShouldRouteSpawnToCohort tested, so spawns
            // entering through the lobby share one origin cell and can merge.
            ResolveEntryPoint(in spec, out int originFloor, out int originCell, out bool randomLobby);
            if (randomLobby && _world.Facilities.TryGetLobbyRange(0, out int lo2, out int hi2) && hi2 > lo2)
                originCell = lo2 + (hi2 - lo2) / 2;
            // The destination is the anchor when one is set, else the home. A spec with neither,
            // or whose facility no longer resolves, is dropped here with no counter touched.
            int anchorFac = spec.Anchor.IsNone ? spec.Home.Value : spec.Anchor.Value;
            // Aggregate spawns skip a missing destination.
            if (anchorFac == 0 || !TryFacilityTarget(anchorFac, out int destFloor, out int destCell)) return;

            VisitPurpose purpose = DefaultPurpose(spec.Archetype);
            byte flags = IsVisitorArchetype(spec.Archetype) ? (byte)0 : CPark; // non-visitors park at the destination
            // 255 marks no schedule template; an out-of-range index falls back to it, and
            // TryArmCohortWindow then arms nothing for such a cohort.
            int tmpl = spec.ScheduleTemplate >= 0 && spec.ScheduleTemplate < _schedules.TemplateCount ? spec.ScheduleTemplate : 255;

            // Merge into an existing same-tick pending cohort (deterministic: slot walk).
            for (int c = 0; c < _cHighWater; c++)
            {
                // Only cohorts still Pending in the outbound phase and created on this same tick
                // can absorb the spawn, so a cohort stops growing once TickCohorts has planned it.
                // The walk starts at slot 0, so the lowest matching slot wins.
                if (_cState[c] != (byte)CohortState.Pending || _cCreated[c] != _world.Tick || _cPhase[c] != PhaseOutbound) continue;
                if (_cArch[c] != (byte)spec.Archetype || _cCls[c] != (byte)spec.Class || _cTmpl[c] != tmpl
                    || _cHome[c] != spec.Home.Value || _cAnchor[c] != spec.Anchor.Value
                    || _cDestFac[c] != anchorFac || _cOriginFloor[c] != originFloor || _cOriginCell[c] != originCell) continue;
                // A merge adds no stress, since a new spawn starts at 0, and bumps the same
                // counters NewCohort would bump for one member.
                _cCount[c]++;
                _archCohort[(int)spec.Archetype]++;
                _cohortMembers++;
                return;
            }

            // No match: a new Pending cohort of one member, which the next TickCohorts pass plans.
            NewCohort(spec.Archetype, spec.Class, tmpl, spec.Home.Value, spec.Anchor.Value,
                      originFloor, originCell, anchorFac, destFloor, destCell,
                      purpose, 1, 0, flags, CohortState.Pending);
        }

        private static bool IsVisitorArchetype(Archetype arch)
        {
            // Visitor archetypes get a timed AtDest dwell after arriving; every other archetype
            // parks at its destination through CPark. The same test decides whether a promoted
            // exiting member despawns or stays outside.
            return arch == Archetype.Shopper || arch == Archetype.Diner || arch == Archetype.Theatergoer
                || arch == Archetype.PartyGuest || arch == Archetype.Visitor;
        }

        /// Debug aggregate spawn as a cohort (DebugSpawnCohort). Office workers and
        /// residents become persistent scheduled cohorts; others travel at once.
        private int SpawnDebugCohort(Archetype arch, int count, int originFloor, int destFloor)
        {
            // Both ends use the lobby centre of their floor, or cell 0 when the floor has no lobby
            // range; the destination facility is whatever FacilityAt finds at that cell.
            int originCell = LobbyCenterOrZero(originFloor);
            int destCell = LobbyCenterOrZero(destFloor);
            int destFac = _world.Facilities.FacilityAt(destFloor, destCell).Value;
            if (arch == Archetype.OfficeWorker || arch == Archetype.Resident)
            {
                // Template index 0 for office workers and 2 for residents. The cohort starts
                // Outside with CPersistent and is armed for its next inbound window, travelling
                // from the origin when it fires.
                int tmpl = arch == Archetype.OfficeWorker ? 0 : 2;
                int c = NewCohort(arch, PersonClass.Tenant, tmpl, 0, 0, originFloor, originCell,
                                  destFac, destFloor, destCell, DefaultPurpose(arch), count,
                                  0, CPersistent, CohortState.Outside);
                TryArmCohortWindow(c, true, _world.Tick);
                // Returns slot + 1 so that 0 can mean failure; both branches return at least 1, so
                // TryApplyCommand's failure branch is reached only through argument checks.
                return c + 1;
            }
            return NewCohort(arch, PersonClass.Tenant, 255, 0, 0, originFloor, originCell,
                             destFac, destFloor, destCell, VisitPurpose.Shopping, count, 0, 0, CohortState.Pending) + 1;
        }

        private int LobbyCenterOrZero(int floor)
        {
            // Midpoint of the lobby range, e.g. 4..12 gives 8; a missing or empty range gives cell
            // 0.
            return _world.Facilities.TryGetLobbyRange(floor, out int a, out int b) && b > a ? a + (b - a) / 2 : 0;
        }

        /// Cohort cycle wheel: same bucket layout as the person intent wheel.
        private void CohortWheelInsert(int c, int dueTick, byte cycleEvent)
        {
            // Buckets by due tick modulo a day, so one bucket mixes entries for the same time of
            // day on different days and the drain checks the exact tick. New entries go to the
            // head, so bucket order is not slot order. A cohort already linked would be linked a
            // second time, so callers insert only unlinked cohorts.
            _cWheelDue[c] = dueTick;
            _cWheelEvent[c] = cycleEvent;
            int bucket = dueTick % SimTime.TicksPerDay;
            _cWheelNext[c] = _cWheelHead[bucket];
            _cWheelHead[bucket] = c;
        }

        private void CohortWheelRemove(int c)
        {
            // Walks the bucket's singly linked list to find the predecessor, so the cost grows
            // with the bucket's length. A due of -1 means not linked and returns at once.
            int due = _cWheelDue[c];
            if (due < 0) return;
            int bucket = due % SimTime.TicksPerDay;
            int cur = _cWheelHead[bucket];
            int prev = -1;
            while (cur >= 0)
            {
                if (cur == c)
                {
                    if (prev < 0) _cWheelHead[bucket] = _cWheelNext[cur];
                    else _cWheelNext[prev] = _cWheelNext[cur];
                    break;
                }
                prev = cur;
                cur = _cWheelNext[cur];
            }
            _cWheelDue[c] = -1;
            _cWheelNext[c] = -1;
        }

        /// Drain due cohort events in ascending slot order.
        private void ProcessCohortWheel(int tick)
        {
            // Unlinks every entry due exactly this tick and leaves entries for later days linked;
            // prev moves only past kept entries, so each unlink patches the right predecessor.
            int bucket = tick % SimTime.TicksPerDay;
            int b = _cWheelHead[bucket];
            int prev = -1;
            int count = 0;
            while (b >= 0)
            {
                int nx = _cWheelNext[b];
                if (_cWheelDue[b] == tick)
                {
                    if (prev < 0) _cWheelHead[bucket] = nx;
                    else _cWheelNext[prev] = nx;
                    _cWheelDue[b] = -1; _cWheelNext[b] = -1;
                    // The scratch array doubles when full, e.g. 16 to 32, and is kept between
                    // ticks.
                    if (count == _cDueScratch.Length) System.Array.Resize(ref _cDueScratch, count * 2);
                    _cDueScratch[count++] = b;
                }
                else prev = b;
                b = nx;
            }
            if (count == 0) return;
            // Sorting by slot gives the same firing order whatever order the entries were inserted
            // in.
            System.Array.Sort(_cDueScratch, 0, count);
            for (int i = 0; i < count; i++)
            {
                int c = _cDueScratch[i];
                // Slots that are no longer alive are skipped. The event byte is read after
                // unlinking, so the direction stored at insert time decides the leg.
                if (!CohortAlive(c)) continue;
                FireCohortCycle(c, _cWheelEvent[c] == CycleGoIn, tick);
            }
        }

        /// Start a cohort's leg (inbound = origin->dest, !inbound = dest->origin),
        /// or arrive immediately when already there.
        private void FireCohortCycle(int c, bool inbound, int tick)
        {
            // Rest recovery is applied before anything else, so a failed plan's stress spike lands
            // on the already recovered value.
            MaterializeCohortRest(c, tick);
            int toFloor = inbound ? _cDestFloor[c] : _cOriginFloor[c];
            int toCell = inbound ? _cDestCell[c] : _cOriginCell[c];
            // A cohort already standing on the target skips planning and arrives directly below.
            bool already = _cPosFloor[c] == toFloor && _cPosCell[c] == toCell;
            if (!already)
            {
                var req = new JourneyRequest(_cPosFloor[c], _cPosCell[c], toFloor, toCell, (PersonClass)_cCls[c]);
                // On a failed plan the cohort stays where it is, takes the abandon spike per
                // member and is re-armed for the next window in the same direction; it is not
                // activated.
                if (!_world.Transit.TryPlanJourney(in req, ref _cJourney[c]))
                {
                    AddCohortStress(c, (long)_bal.AbandonStressSpike * _cCount[c]);
                    _cRestSince[c] = tick;
                    TryArmCohortWindow(c, inbound, tick);
                    return;
                }
            }
            // Leaving the destination for the origin: a visit-end stress sample weighted by head
            // count is recorded and the members stop counting as occupants, as EndCohortDwell does
            // for one-way cohorts.
            if (!inbound && _cDestFac[c] != 0)
            {
                FacStressSample(_cDestFac[c], (long)CohortAvgStress(c) * _cCount[c], _cCount[c]);
                FacOccupantsAdd(_cDestFac[c], -_cCount[c]);
            }
            // Phase, cleared retry flag, activation and leg index are set before ArriveCohort or
            // StartCohortLeg, which read the phase and may deactivate the cohort again.
            _cPhase[c] = (byte)(inbound ? PhaseOutbound : PhaseReturn);
            _cFlags[c] &= unchecked((byte)~CRetried);
            CohortActivate(c);
            _cLegIdx[c] = 0;
            if (already) { ArriveCohort(c, tick); return; }
            StartCohortLeg(c, tick);
        }

        /// Lazily recover stress for the ticks spent at rest (called before travel).
        private void MaterializeCohortRest(int c, int tick)
        {
            // Recovery is computed lazily: elapsed ticks times RecoveryPerTick times members, e.g.
            // 100 ticks at 1 per tick for 5 members removes 500, clamped at 0 by AddCohortStress.
            // The rest start is reset even when nothing is recovered, so no span is counted twice.
            int dt = tick - _cRestSince[c];
            if (dt > 0 && _cStress[c] > 0) AddCohortStress(c, -(long)dt * _bal.RecoveryPerTick * _cCount[c]);
            _cRestSince[c] = tick;
        }

        /// Arm the cohort's next matching schedule window after fromTick
        /// (searching up to five days ahead).
        private bool TryArmCohortWindow(int c, bool inbound, int fromTick)
        {
            // Tries the current day and four more; within a day the earliest jittered start
            // strictly after fromTick wins. A day is a weekend when its index mod 3 is 2. Jitter
            // is a draw below the window length keyed by seed, cohort id, day and window index, so
            // a reload reproduces the same times. With no template or no match in five days
            // nothing is armed and false is returned.
            int tmpl = _cTmpl[c];
            if (tmpl == 255) return false; // direct debug cohorts stay on call
            var arch = (Archetype)_cArch[c];
            ulong key = (uint)(c + 1);
            int firstDay = fromTick / SimTime.TicksPerDay;
            for (int dayOffset = 0; dayOffset <= 4; dayOffset++)
            {
                int day = firstDay + dayOffset;
                int dayBase = day * SimTime.TicksPerDay;
                var kind = day % 3 == 2 ? DayKind.Weekend : DayKind.Weekday;
                var windows = _schedules.Windows(tmpl, kind);
                int bestDue = int.MaxValue;
                for (int i = 0; i < windows.Length; i++)
                {
                    var w = windows[i];
                    if (!CycleWindowMatches(arch, w.Intent, inbound)) continue;
                    int jitter = w.Length <= 1 ? 0 : DetMix.Below(_seed, key, DetMix.Key(day, i, 12599419u), w.Length);
                    int t = dayBase + w.Start + jitter;
                    // Strictly after fromTick, so re-arming on the tick a window fired cannot pick
                    // that same time again. On equal times the lowest window index wins, since a
                    // later one needs a strictly smaller time.
                    if (t > fromTick && t < bestDue) bestDue = t;
                }
                if (bestDue != int.MaxValue)
                {
                    CohortWheelInsert(c, bestDue, inbound ? CycleGoIn : CycleGoOut);
                    return true;
                }
            }
            return false;
        }

        /// Archetype/direction split for cohort cycle intents.
        private static bool CycleWindowMatches(Archetype arch, IntentKind intent, bool inbound)
        {
            // Residents go in on return-home or check-in intents and out on departures or leisure;
            // every other archetype goes in on work or shift intents and out on departures.
            if (arch == Archetype.Resident)
            {
                if (!inbound) return intent == IntentKind.DepartHome || intent == IntentKind.Leisure || intent == IntentKind.Depart;
                return intent == IntentKind.ReturnHome || intent == IntentKind.CheckIn;
            }
            if (!inbound) return intent == IntentKind.Depart || intent == IntentKind.DepartHome;
            return intent == IntentKind.ArriveWork || intent == IntentKind.Shift;
        }

        /// Put a persistent cohort back at rest: at the origin (RestingIn) when it
        /// was outbound, at the destination (Outside) otherwise, and re-arm its window.
        private void RevertPersistentToRest(int c, int tick)
        {
            // Outbound means the cohort never reached the destination, so it goes back to the
            // origin and is armed to go in again; otherwise it is placed at the destination and
            // armed to go out.
            bool outbound = _cPhase[c] == PhaseOutbound;
            if (outbound)
            {
                _cPosFloor[c] = _cOriginFloor[c]; _cPosCell[c] = _cOriginCell[c];
                _cState[c] = (byte)CohortState.RestingIn;
            }
            else
            {
                _cPosFloor[c] = _cDestFloor[c]; _cPosCell[c] = _cDestCell[c];
                // Occupancy is added back because FireCohortCycle released it when the return leg
                // began.
                if (_cDestFac[c] != 0) FacOccupantsAdd(_cDestFac[c], _cCount[c]);
                _cState[c] = (byte)CohortState.Outside;
            }
            _cRestSince[c] = tick;
            CohortDeactivate(c);
            TryArmCohortWindow(c, outbound, tick);
        }

        /// Per-tick cohort iteration: advancement, queue/ride accounting, abandon-lite.
        private void TickCohorts(int tick)
        {
            // Copies _cActive into scratch first, because handlers activate and deactivate cohorts
            // and would shift the list under a direct loop; the snapshot keeps ascending slot
            // order.
            int n = _cActive.Count;
            if (_cIterScratch.Length < n) System.Array.Resize(ref _cIterScratch, Math.Max(n, _cIterScratch.Length * 2));
            for (int i = 0; i < n; i++) _cIterScratch[i] = _cActive[i];
            for (int ai = 0; ai < n; ai++)
            {
                int c = _cIterScratch[ai];
                CohortState state = (CohortState)_cState[c];
                // The snapshot can hold cohorts that left the active states earlier in this pass,
                // e.g. freed or put at rest by their own handling; those are skipped.
                if (!IsActiveCohortState(state)) continue;

                // Rejected/abandoned bulk leg: drop leftover queue tokens and replan
                // from the current position.
                if (CHas(c, CReplanCancel))
                {
                    // Cleared before cancelling, so one rejection or abandon triggers exactly one
                    // cancel and replan.
                    _cFlags[c] &= unchecked((byte)~CReplanCancel);
                    CancelRemainingBulk(c);
                    // Members already riding keep the cohort on the car until they land.
                    if (_cInFlight[c] <= 0)
                    {
                        // With nobody on a car the cohort replans from the position the callback
                        // stored. Otherwise it stays RidingBulk, and OnBulkArrived finishes the
                        // leg once the riders land.
                        _cState[c] = (byte)CohortState.Pending;
                        state = CohortState.Pending;
                    }
                }

                // Abort or eviction: head for the exit once not queued or riding.
                if (CHas(c, CAbort) || CHas(c, CEvict))
                {
                    // Queued or riding cohorts wait until the bulk leg resolves because members
                    // are still in the transit queue or on a car; a cohort already exiting is left
                    // alone.
                    if (_cPhase[c] != PhaseExit && state != CohortState.QueuedBulk && state != CohortState.RidingBulk)
                    {
                        // An aborted persistent cohort that was not evicted keeps its schedule and
                        // goes back to rest instead of leaving the tower.
                        if (CHas(c, CAbort) && CHas(c, CPersistent) && !CHas(c, CEvict))
                        {
                            _cFlags[c] &= unchecked((byte)~CAbort);
                            RevertPersistentToRest(c, tick);
                            continue;
                        }
                        // Release occupancy, drop persistence and plan the exit trip.
                        if (state == CohortState.AtDest || state == CohortState.Parked) FacOccupantsAdd(_cDestFac[c], -_cCount[c]);
                        // Clearing CPersistent makes the exit final: ArriveCohort's exit branch
                        // frees the cohort instead of re-arming it.
                        _cFlags[c] &= unchecked((byte)~(CEvict | CAbort | CPersistent));
                        _cPhase[c] = PhaseExit;
                        _cState[c] = (byte)CohortState.Pending;
                        state = CohortState.Pending;
                    }
                }

                // Traveling and AtDest count a timer down and act when it reaches 0, so a timer
                // set to 0 acts on the next pass. Parked only recovers stress and waits for
                // promotion, eviction or abort.
                switch (state)
                {
                    case CohortState.Pending:
                        PlanCohortPhase(c, tick);
                        break;
                    case CohortState.Traveling:
                        if (_cTimer[c] > 0) _cTimer[c]--;
                        if (_cTimer[c] <= 0) CohortLegComplete(c, tick);
                        break;
                    case CohortState.AtDest:
                        if (_cTimer[c] > 0) _cTimer[c]--;
                        if (_cTimer[c] <= 0) EndCohortDwell(c, tick);
                        break;
                    case CohortState.Parked:
                        RecoverCohort(c);
                        break;
                    case CohortState.QueuedBulk:
                        // The wait counter grows while nobody has boarded; passing
                        // AbandonWaitTicks starts the reroute-once-then-abort path in
                        // AbandonQueuedCohort.
                        if (++_cWaitTicks[c] > _bal.AbandonWaitTicks) AbandonQueuedCohort(c);
                        break;
                    case CohortState.RidingBulk:
                        // While riding, the counter grows only when some members are still
                        // unboarded; OnBulkBoarded and OnBulkArrived reset it to 0.
                        if (_cToBoard[c] > 0 && ++_cWaitTicks[c] > _bal.AbandonWaitTicks) AbandonStuckRemainder(c);
                        break;
                }
            }
        }

        /// Stress recovery for a parked cohort (RecoveryPerTick per member).
        private void RecoverCohort(int c)
        {
            // Recovers RecoveryPerTick per member each tick, e.g. 4 members at 2 per tick lose 8
            // in total, and AddCohortStress clamps the sum at 0.
            if (_cStress[c] <= 0) return;
            AddCohortStress(c, -(long)_cCount[c] * _bal.RecoveryPerTick);
        }

        /// Plan the current phase (route Pending cohorts): outbound = position ->
        /// destination, exit = position -> lobby, return = position -> origin.
        private void PlanCohortPhase(int c, int tick)
        {
            // Exit targets the lobby centre on floor 0, or cell 0 when floor 0 has no lobby range.
            int toFloor, toCell;
            if (_cPhase[c] == PhaseOutbound) { toFloor = _cDestFloor[c]; toCell = _cDestCell[c]; }
            else if (_cPhase[c] == PhaseReturn) { toFloor = _cOriginFloor[c]; toCell = _cOriginCell[c]; }
            else { toFloor = 0; toCell = LobbyCenterOrZero(0); }

            // Already on the target: arrive without planning a journey.
            if (_cPosFloor[c] == toFloor && _cPosCell[c] == toCell) { ArriveCohort(c, tick); return; }
            var req = new JourneyRequest(_cPosFloor[c], _cPosCell[c], toFloor, toCell, (PersonClass)_cCls[c]);
            if (!_world.Transit.TryPlanJourney(in req, ref _cJourney[c]))
            {
                // Failure shaping: persistent -> stress + back to rest; outbound ->
                // stress + exit; exit/return -> despawn.
                if (CHas(c, CPersistent))
                {
                    // Persistent cohorts are never despawned by a failed plan.
                    AddCohortStress(c, (long)_bal.AbandonStressSpike * _cCount[c]);
                    RevertPersistentToRest(c, tick);
                    return;
                }
                // A failed outbound plan turns straight into an exit plan with a stress spike. The
                // recursive call runs at most once more, since its failure in the Exit phase
                // despawns the cohort.
                if (_cPhase[c] == PhaseOutbound)
                {
                    AddCohortStress(c, (long)_bal.AbandonStressSpike * _cCount[c]);
                    _cPhase[c] = PhaseExit;
                    PlanCohortPhase(c, tick);
                    return;
                }
                // Exit and return plans that fail remove the cohort's members outright.
                DespawnCohortMembers(c);
                return;
            }
            // A freshly planned journey starts at its first leg.
            _cLegIdx[c] = 0;
            StartCohortLeg(c, tick);
        }

        /// Execute the cohort's current leg: zero-time legs are coalesced, elevator
        /// legs are submitted in bulk, other legs run on one timer for the cohort.
        private void StartCohortLeg(int c, int tick)
        {
            // Loops so several zero-time legs in a row, and elevator legs that stay on one floor,
            // pass in one call. The loop stops at the first leg needing time or an elevator, or
            // arrives once the legs run out.
            ref Journey journey = ref _cJourney[c];
            while (true)
            {
                if (_cLegIdx[c] >= journey.LegCount) { ArriveCohort(c, tick); return; }
                JourneyLeg leg = journey.Legs[_cLegIdx[c]];
                if (leg.Kind == LegKind.Elevator)
                {
                    if (leg.FromFloor == leg.ToFloor) { AdvanceCohortLeg(c, in leg); continue; }
                    VDir dir = leg.ToFloor > leg.FromFloor ? VDir.Up : VDir.Down;
                    // The whole cohort joins the queue as one bulk request tagged slot + 1; the
                    // transit side reports boarding, arrival and drops through the OnBulk
                    // callbacks.
                    _world.Transit.EnqueueBulk(leg.Shaft, leg.FromFloor, dir, leg.ToFloor, _cCount[c], new CohortId(c + 1));
                    _cState[c] = (byte)CohortState.QueuedBulk;
                    // Every member starts as waiting to board, and the other counters are reset,
                    // so the callbacks and abandon checks measure only this leg.
                    _cToBoard[c] = _cCount[c];
                    _cInFlight[c] = 0; _cArrived[c] = 0; _cWaitTicks[c] = 0;
                    return;
                }
                if (leg.EstTicks <= 0) { AdvanceCohortLeg(c, in leg); continue; }
                break;
            }
            // Non-elevator leg: one timer for the whole cohort.
            _cState[c] = (byte)CohortState.Traveling;
            // The timer holds the leg's estimated ticks; TickCohorts counts it down and
            // CohortLegComplete then moves the cohort to the leg's end.
            _cTimer[c] = journey.Legs[_cLegIdx[c]].EstTicks;
        }

        private void AdvanceCohortLeg(int c, in JourneyLeg leg)
        {
            // Cohorts jump to the leg's end point, so their recorded position changes only at leg
            // boundaries.
            _cPosFloor[c] = leg.ToFloor; _cPosCell[c] = leg.ToCell;
            _cLegIdx[c]++;
        }

        private void CohortLegComplete(int c, int tick)
        {
            // Reached when a Traveling timer hits 0, including the 0 that OnBulkArrived sets after
            // a finished elevator leg, so that leg is passed here. An index already past the last
            // leg skips straight to StartCohortLeg, which arrives.
            ref Journey journey = ref _cJourney[c];
            int idx = _cLegIdx[c];
            if (idx < journey.LegCount)
            {
                var leg = journey.Legs[idx];
                AdvanceCohortLeg(c, in leg);
            }
            StartCohortLeg(c, tick);
        }

        /// All members at the current phase's target: outbound -> bulk visit, then
        /// Outside (persistent, awaiting the next window), Parked or a timed AtDest
        /// dwell; return -> RestingIn at the origin; exit -> despawn.
        private void ArriveCohort(int c, int tick)
        {
            // Outbound: position is pinned to the destination, one bulk visit is reported with the
            // average stress, and all members start counting as occupants.
            if (_cPhase[c] == PhaseOutbound)
            {
                _cPosFloor[c] = _cDestFloor[c]; _cPosCell[c] = _cDestCell[c];
                int fac = _cDestFac[c];
                if (fac != 0) _world.Facilities.OnBulkVisit(new FacilityId(fac), new CohortId(c + 1), _cCount[c], (VisitPurpose)_cPurpose[c], CohortAvgStress(c));
                FacOccupantsAdd(fac, _cCount[c]);
                // Persistent cohorts rest as Outside at the destination and are armed for their
                // next outbound window; they leave _cActive until it fires.
                if (CHas(c, CPersistent)) { _cState[c] = (byte)CohortState.Outside; _cRestSince[c] = tick; CohortDeactivate(c); TryArmCohortWindow(c, false, tick); return; }
                if (CHas(c, CPark)) { _cState[c] = (byte)CohortState.Parked; return; }
                _cState[c] = (byte)CohortState.AtDest;
                // Dwell length is a draw in the 60..120 range keyed by seed, cohort id and
                // creation tick, so a replayed cohort dwells the same time.
                _cTimer[c] = DetMix.Range(_seed, (uint)(c + 1), (uint)_cCreated[c], 60, 120);
                return;
            }
            if (_cPhase[c] == PhaseReturn)
            {
                _cPosFloor[c] = _cOriginFloor[c]; _cPosCell[c] = _cOriginCell[c];
                // Back at the origin: rest starts now, which MaterializeCohortRest later uses to
                // work out recovery.
                _cState[c] = (byte)CohortState.RestingIn; _cRestSince[c] = tick; CohortDeactivate(c);
                TryArmCohortWindow(c, true, tick);
                return;
            }
            // Exit phase: members leave the tower and the slot is freed. No occupancy changes here
            // because every path into Exit already released it.
            int count = _cCount[c];
            _archCohort[_cArch[c]] -= count;
            _cohortMembers -= count;
            FreeCohort(c);
        }

        /// AtDest dwell end: synthetic visit-end stress sample, occupancy released,
        /// exit trip planned.
        private void EndCohortDwell(int c, int tick)
        {
            // The sample weight is average times members, e.g. average 12 over 5 members records
            // sum 60 with 5 samples, so facility averages weigh cohorts by head count.
            int avg = CohortAvgStress(c);
            FacStressSample(_cDestFac[c], (long)avg * _cCount[c], _cCount[c]);
            FacOccupantsAdd(_cDestFac[c], -_cCount[c]);
            _cPhase[c] = PhaseExit;
            _cState[c] = (byte)CohortState.Pending;
            PlanCohortPhase(c, tick);
        }

        /// Cancel the queue tokens of members not yet boarded on the current bulk
        /// elevator leg.
        private void CancelRemainingBulk(int c)
        {
            // To-board is zeroed before any check, so later abandon logic sees nobody waiting even
            // when nothing is cancelled because the current leg is not an elevator.
            int toBoard = _cToBoard[c];
            _cToBoard[c] = 0;
            if (toBoard <= 0) return;
            ref Journey journey = ref _cJourney[c];
            int legIdx = _cLegIdx[c];
            if (legIdx >= journey.LegCount) return;
            JourneyLeg leg = journey.Legs[legIdx];
            if (leg.Kind != LegKind.Elevator) return;
            VDir dir = leg.ToFloor > leg.FromFloor ? VDir.Up : VDir.Down;
            // Cancels only the unboarded tokens; members already in flight stay on their car.
            _world.Transit.CancelBulk(new CohortId(c + 1), leg.Shaft, leg.FromFloor, dir, toBoard);
        }

        /// Evict cohorts whose destination, home or anchor is the removed facility.
        private void EvictCohortsFor(int facilityId)
        {
            // Scans every slot; free cohorts and cohorts already exiting are left alone.
            for (int c = 0; c < _cHighWater; c++)
            {
                if ((CohortState)_cState[c] == CohortState.Free || _cPhase[c] == PhaseExit) continue;
                if (_cDestFac[c] != facilityId && _cHome[c] != facilityId && _cAnchor[c] != facilityId) continue;
                CohortState state = (CohortState)_cState[c];
                // Outside cohorts sit at the destination and are removed at once, which also
                // releases their occupancy.
                if (state == CohortState.Outside) { DespawnCohortMembers(c); continue; }
                if (state == CohortState.RestingIn)
                {
                    // The cohort leaves its rest straight into an exit plan. It drops the armed
                    // window and persistence so it does not cycle again. Its occupancy was
                    // released when it left the destination.
                    CohortWheelRemove(c);
                    _cFlags[c] &= unchecked((byte)~CPersistent);
                    _cPhase[c] = PhaseExit; _cState[c] = (byte)CohortState.Pending;
                    CohortActivate(c);
                    continue;
                }
                // Moving cohorts only get CEvict; TickCohorts turns it into an exit once any bulk
                // leg has resolved.
                _cFlags[c] |= CEvict;
            }
        }

        // ===== Bulk event callbacks (ElevatorController -> cohort index = id.Value-1) =====

        public void OnBulkBoarded(CohortId cid, ShaftId s, int boardFloor, int count, int avgWaitTicks)
        {
            // Callback ids are slot + 1, and callbacks for freed cohorts or for a leg the cohort
            // has left are ignored. Wait stress is average wait times WaitStressPerTick times
            // boarded count, e.g. 10 ticks at 2 for 4 members adds 80.
            int c = cid.Value - 1;
            if (!CohortAlive(c) || !CohortBulkLegMatches(c, s)) return;
            AddCohortStress(c, (long)avgWaitTicks * _bal.WaitStressPerTick * count);
            // Clamped at 0 in case more members board than were counted as waiting.
            _cToBoard[c] -= count;
            if (_cToBoard[c] < 0) _cToBoard[c] = 0;
            _cInFlight[c] += count;
            // One boarding group switches the cohort to RidingBulk; others may still wait, which
            // is what AbandonStuckRemainder watches.
            _cState[c] = (byte)CohortState.RidingBulk;
            _cWaitTicks[c] = 0;
        }

        public void OnBulkArrived(CohortId cid, ShaftId s, int floor, int count, int rideTicks)
        {
            int c = cid.Value - 1;
            if (!CohortAlive(c) || !CohortBulkLegMatches(c, s)) return;
            // Ride stress is rideTicks divided by RideStressTickDivisor (at least 1) per arriving
            // member with integer division, e.g. 25 ticks with divisor 10 adds 2 each.
            AddCohortStress(c, (long)(rideTicks / Math.Max(1, _bal.RideStressTickDivisor)) * count);
            _cInFlight[c] -= count;
            if (_cInFlight[c] < 0) _cInFlight[c] = 0;
            _cArrived[c] += count;
            _cWaitTicks[c] = 0;
            // The leg finishes only when everyone has arrived, or, on an abort, when the members
            // in flight have landed. The state turns to Traveling with timer 0, so TickCohorts
            // advances past this leg and starts the next one on its next pass.
            if ((_cArrived[c] >= _cCount[c] || CHas(c, CAbort)) && _cToBoard[c] <= 0 && _cInFlight[c] <= 0)
            {
                ref Journey journey = ref _cJourney[c];
                int legIdx = _cLegIdx[c];
                if (legIdx < journey.LegCount)
                {
                    _cPosFloor[c] = floor;
                    _cPosCell[c] = journey.Legs[legIdx].ToCell;
                }
                // Arrivals are reset so the next elevator leg counts from zero; position was set
                // to the landing floor and the leg's end cell above.
                _cArrived[c] = 0;
                _cState[c] = (byte)CohortState.Traveling;
                _cTimer[c] = 0;
            }
        }

        public void OnBulkDropped(CohortId cid, ShaftId s, int floor, int count, PickupFailReason why)
        {
            int c = cid.Value - 1;
            if (!CohortAlive(c) || !CohortBulkLegMatches(c, s)) return;
            // Dropped members stop waiting, so their count leaves to-board, clamped at 0.
            _cToBoard[c] -= count;
            if (_cToBoard[c] < 0) _cToBoard[c] = 0;
            // First rejection with no boarded remainder: reroute from the boarding floor.
            if (!CHas(c, CRetried) && _cInFlight[c] == 0 && _cArrived[c] == 0)
            {
                // Position moves back to the leg's boarding point, and TickCohorts then cancels
                // the remaining tokens and, with nobody in flight, replans from there.
                _cFlags[c] |= (byte)(CRetried | CReplanCancel);
                _cPosFloor[c] = floor;
                ref Journey journey = ref _cJourney[c];
                int legIdx = _cLegIdx[c];
                if (legIdx < journey.LegCount) _cPosCell[c] = journey.Legs[legIdx].FromCell;
                return;
            }
            // A second rejection, or one after members already boarded, adds the abandon spike per
            // dropped member and sets CAbort; persistent cohorts then revert to rest, others exit.
            AddCohortStress(c, (long)_bal.AbandonStressSpike * count);
            _cFlags[c] |= (byte)(CAbort | CReplanCancel);
            _cPosFloor[c] = floor;
        }

        private void AbandonQueuedCohort(int c)
        {
            // Remaining is the unboarded count, or the whole cohort when that counter is already
            // 0. The accumulated wait stress is charged first; the first timeout then only
            // reroutes, while a repeat also adds the abandon spike and aborts.
            int remaining = _cToBoard[c] > 0 ? _cToBoard[c] : _cCount[c];
            AddCohortStress(c, (long)_cWaitTicks[c] * _bal.WaitStressPerTick * remaining);
            if (!CHas(c, CRetried))
            {
                _cFlags[c] |= (byte)(CRetried | CReplanCancel);
                SetCohortPosToQueueFloor(c);
                return;
            }
            AddCohortStress(c, (long)_bal.AbandonStressSpike * remaining);
            _cFlags[c] |= (byte)(CAbort | CReplanCancel);
            SetCohortPosToQueueFloor(c);
        }

        private void AbandonStuckRemainder(int c)
        {
            // Used when some members ride and the rest wait too long: only the waiting remainder
            // takes the spike, CReplanCancel cancels their tokens, and the riders land through
            // OnBulkArrived.
            int remaining = _cToBoard[c];
            AddCohortStress(c, (long)_bal.AbandonStressSpike * remaining);
            _cFlags[c] |= (byte)(CAbort | CReplanCancel);
            SetCohortPosToQueueFloor(c);
        }

        private void SetCohortPosToQueueFloor(int c)
        {
            // Moves the cohort to the current leg's boarding floor and cell, the point a replan
            // starts from; an out-of-range leg index leaves the position unchanged.
            ref Journey journey = ref _cJourney[c];
            int legIdx = _cLegIdx[c];
            if (legIdx >= 0 && legIdx < journey.LegCount)
            {
                _cPosFloor[c] = journey.Legs[legIdx].FromFloor;
                _cPosCell[c] = journey.Legs[legIdx].FromCell;
            }
        }

        /// A bulk callback is live only while the cohort still rides/queues THIS leg.
        private bool CohortBulkLegMatches(int c, ShaftId s)
        {
            // Guards every bulk callback: the cohort must be queued or riding and its current leg
            // must be an elevator leg on the reporting shaft, so callbacks about an earlier leg or
            // a cancelled request change no counters.
            CohortState state = (CohortState)_cState[c];
            if (state != CohortState.QueuedBulk && state != CohortState.RidingBulk) return false;
            ref Journey journey = ref _cJourney[c];
            int legIdx = _cLegIdx[c];
            return legIdx >= 0 && legIdx < journey.LegCount
                && journey.Legs[legIdx].Kind == LegKind.Elevator && journey.Legs[legIdx].Shaft == s;
        }

        /// With a focus region set: demote settled off-focus people to parked
        /// cohorts and promote on-focus cohort members back (capacity permitting).
        private void PromoteDemoteTick()
        {
            // With no focus region there is no off-focus area, so neither pass runs.
            if (_focusIsAll) return;
            // Demotion pass over an ascending-slot snapshot (ActiveRemove reorders
            // the list under iteration); only default-class people in stable states.
            int n = _active.Count;
            if (_iterScratch.Length < n) System.Array.Resize(ref _iterScratch, Math.Max(n, _iterScratch.Length * 2));
            for (int i = 0; i < n; i++) _iterScratch[i] = _active[i];
            for (int ai = 0; ai < n; ai++)
            {
                int slot = _iterScratch[ai];
                // Only in-tower default-class people qualify, the same rule Spawn applies before
                // routing a spawn into a cohort.
                if (!IsAlive(slot) || !Has(slot, FInTower) || (PersonClass)_cls[slot] != default(PersonClass)) continue;
                if (Has(slot, FPreferDetailed) || _favorite[slot]) continue; // detailed-identity people
                // Demotion needs a settled person, because DemoteToParkedCohort keeps only
                // archetype, class, template, home, anchor, facility and stress: no journey,
                // pending retry or exit-after-ride, stress below AngryThreshold, no pending
                // intent, a working, sleeping or at-facility activity with a visit open, and a
                // position outside the focus region.
                if (Has(slot, FJourney) || Has(slot, FPickupFailed) || Has(slot, FExitAfterRide)) continue;
                if (_stress[slot] >= _bal.AngryThreshold || _pendingIntent[slot] != (byte)IntentKind.None) continue;
                var act = (ActivityKind)_activity[slot];
                if (act != ActivityKind.Working && act != ActivityKind.Sleeping && act != ActivityKind.AtFacility) continue;
                if (!Has(slot, FVisitOpen)) continue;
                if (_focus.Contains(_floor[slot], CellInt(slot))) continue;
                DemoteToParkedCohort(slot);
            }
            // Promotion pass: on-focus cohorts become detailed (capacity permitting,
            // capped work per Tick).
            int budget = 8;
            for (int c = 0; c < _cHighWater && budget > 0; c++)
            {
                // Only Pending, Traveling and Parked cohorts that are not persistent and sit
                // inside the region are promoted.
                if (!CohortAlive(c) || CHas(c, CPersistent)) continue;
                CohortState state = (CohortState)_cState[c];
                if (state == CohortState.QueuedBulk || state == CohortState.RidingBulk || state == CohortState.AtDest || state == CohortState.RestingIn || state == CohortState.Outside) continue;
                if (!_focus.Contains(_cPosFloor[c], _cPosCell[c])) continue;
                while (budget > 0 && _cCount[c] > 0 && _aliveDetailed < _detailedCap)
                {
                    PromoteOneFromCohort(c);
                    budget--;
                }
                // An emptied cohort is freed directly; its counters already lost each member in
                // PromoteOneFromCohort.
                if (_cCount[c] == 0) FreeCohort(c);
                if (_aliveDetailed >= _detailedCap) break;
            }
        }

        /// Park a person in place as a cohort member: join an existing parked
        /// cohort (same archetype/class/template/home/anchor/facility) or a fresh
        /// Parked cohort; occupancy counted either way.
        private void DemoteToParkedCohort(int slot)
        {
            // The person's visit is closed first so the facility records its end with the person's
            // stress; the person is then counted again as a cohort member at the same facility,
            // leaving occupancy unchanged overall.
            int fac = _curFac[slot];
            int stress = _stress[slot];
            _world.Facilities.OnVisitEnd(new FacilityId(fac), new PersonId(slot + 1), stress);
            FacOccupantsAdd(fac, -1);
            ClearFlag(slot, FVisitOpen);
            int arch = _arch[slot], cls = _cls[slot], tmpl = _tmpl[slot];
            int home = _home[slot], anchor = _anchor[slot];
            // The first Parked cohort with identical identity fields and facility absorbs the
            // person; only Parked counts, so moving cohorts are never joined.
            int target = -1;
            for (int c = 0; c < _cHighWater; c++)
            {
                if ((CohortState)_cState[c] != CohortState.Parked || _cArch[c] != arch || _cCls[c] != cls || _cTmpl[c] != tmpl
                    || _cHome[c] != home || _cAnchor[c] != anchor || _cDestFac[c] != fac) continue;
                target = c;
                break;
            }
            // A fresh Parked cohort takes the person's current spot as both origin and
            // destination, starts empty and is filled below like a found one.
            if (target < 0)
                target = NewCohort((Archetype)arch, (PersonClass)cls, tmpl, home, anchor, _floor[slot], CellInt(slot),
                                   fac, _floor[slot], CellInt(slot), DefaultPurpose((Archetype)arch), 0, 0, CPark, CohortState.Parked);
            _cCount[target]++;
            AddCohortStress(target, stress);
            _archCohort[arch]++;
            _cohortMembers++;
            FacOccupantsAdd(fac, 1);
            // The slot is then released by hand: off the wheel and the active list, its stress out
            // of the in-tower sum, its archetype count down, and flags set to 0 so IsAlive reports
            // it dead.
            WheelRemove(slot); ActiveRemove(slot);
            _dStressIn -= stress;
            _archDetailed[arch]--; _aliveDetailed--;
            _flags[slot] = 0;
            _journey[slot].Clear();
            _freeSlots.Add(slot);
        }

        /// Promote one member from a cohort back to a detailed person with the
        /// cohort's per-head stress.
        private void PromoteOneFromCohort(int c)
        {
            // The new person takes the cohort's truncated average, and that amount leaves the
            // cohort sum, e.g. sum 100 over 3 gives 33 and leaves 67 for 2 members, so the
            // per-head average holds up to rounding.
            int perHead = CohortAvgStress(c);
            AddCohortStress(c, -perHead);
            _cCount[c]--;
            int arch = _cArch[c];
            _archCohort[arch]--;
            _cohortMembers--;
            // AllocSlot may grow every person array; the caller has already checked the detailed
            // cap.
            int p = AllocSlot();
            _arch[p] = _cArch[c]; _cls[p] = _cCls[c]; _tmpl[p] = _cTmpl[c];
            _home[p] = _cHome[c]; _anchor[p] = _cAnchor[c];
            _flags[p] = (byte)(FAlive | FInTower); // no FPreferDetailed: the focus rule re-demotes off-focus promotions
            _floor[p] = _cPosFloor[c];
            // Position comes from the cohort's last recorded spot, which only changes at leg
            // boundaries.
            _cellRaw[p] = Fix32.FromInt(_cPosCell[c]).Raw;
            _stress[p] = perHead;
            _dStressIn += perHead;
            _activity[p] = (byte)ActivityKind.Idle;
            _curFac[p] = 0; _goal[p] = (byte)JourneyGoal.None; _goalFac[p] = 0;
            _goalPurpose[p] = (byte)VisitPurpose.Work; _goalReason[p] = (byte)DespawnReason.None;
            _pendingIntent[p] = (byte)IntentKind.None; _pendingWin[p] = 255; _lastWin[p] = 255;
            // The cohort keeps no per-member entrance, so promoted people use the floor-0 lobby
            // centre as theirs.
            _entryFloor[p] = 0; _entryCell[p] = LobbyCenterOrZero(0);
            _outSince[p] = 0; _timer[p] = 0; _waitTicks[p] = 0; _rideTicks[p] = 0;
            _walkRem[p] = 0; _rideRem[p] = 0; _stairRem[p] = 0;
            _legIdx[p] = 0; _legTicks[p] = LegNotStarted;
            _wheelDue[p] = -1; _wheelNext[p] = -1; _wheelIntent[p] = 0; _wheelWin[p] = 0;
            _svcTicks[p] = 0;
            _nameId[p] = NextNameId();
            _favorite[p] = false;
            _destFloor[p] = 0; _destCell[p] = 0;
            _journey[p].Clear();
            ActiveAdd(p); _aliveDetailed++;
            _archDetailed[arch]++;
            int tick = _world.Tick;
            // A parked member resumes a visit at the cohort's destination: the cohort's occupancy
            // gives up one so StartVisit can add it back for the person.
            if ((CohortState)_cState[c] == CohortState.Parked)
            {
                FacOccupantsAdd(_cDestFac[c], -1);
                StartVisit(p, _cDestFac[c], DefaultPurpose((Archetype)arch));
                _activity[p] = (byte)DefaultStayActivity((Archetype)arch);
                // Templated people are armed for their next window after this tick, without
                // allowNow.
                if (_tmpl[p] != 255) TryScheduleNext(p, tick, false);
            }
            else if (_cPhase[c] == PhaseOutbound)
            {
                // Outbound members finish the trip themselves: parking archetypes take a goal by
                // archetype, the rest visit and then exit.
                JourneyGoal goal = CHas(c, CPark) ? GoalForParkArchetype((Archetype)arch) : JourneyGoal.VisitThenExit;
                PlanToFacility(p, _cDestFac[c], goal, (VisitPurpose)_cPurpose[c], tick);
                // PlanToFacility can despawn the person when the target is gone, hence the alive
                // check before scheduling.
                if (IsAlive(p) && _tmpl[p] != 255) TryScheduleNext(p, tick, false);
            }
            else
            {
                // Members of exit or return cohorts head out: visitor archetypes despawn at the
                // lobby, others leave and stay outside.
                bool visitor = IsVisitorArchetype((Archetype)arch);
                PlanExit(p, visitor ? JourneyGoal.ExitDespawn : JourneyGoal.ExitStay, DespawnReason.LeftTower);
            }
        }

        private static ActivityKind DefaultStayActivity(Archetype arch)
        {
            // Activity given to a promoted parked member; all three results are activities the
            // demotion pass accepts.
            switch (arch)
            {
                case Archetype.OfficeWorker:
                case Archetype.Housekeeper:
                case Archetype.SecurityGuard:
                case Archetype.MedicalStaff:
                    return ActivityKind.Working;
                case Archetype.HotelGuest:
                case Archetype.Resident:
                    return ActivityKind.Sleeping;
                default:
                    return ActivityKind.AtFacility;
            }
        }

        private static JourneyGoal GoalForParkArchetype(Archetype arch)
        {
            // Residents and hotel guests go home to sleep; every other parking archetype goes to
            // work at its anchor.
            switch (arch)
            {
                case Archetype.Resident:
                case Archetype.HotelGuest:
                    return JourneyGoal.GoHomeSleep;
                default:
                    return JourneyGoal.WorkAtAnchor;
            }
        }

        // ===== Cohort state =====

        // Struct-of-arrays cohort storage, resized in lockstep.
        private byte[] _cArch = Array.Empty<byte>();
        private byte[] _cCls = Array.Empty<byte>();
        private byte[] _cTmpl = Array.Empty<byte>();
        private byte[] _cState = Array.Empty<byte>();
        private byte[] _cPhase = Array.Empty<byte>();
        private byte[] _cPurpose = Array.Empty<byte>();
        private byte[] _cFlags = Array.Empty<byte>();
        private int[] _cHome = Array.Empty<int>();
        private int[] _cAnchor = Array.Empty<int>();
        private int[] _cOriginFloor = Array.Empty<int>();
        private int[] _cOriginCell = Array.Empty<int>();
        private int[] _cDestFac = Array.Empty<int>();
        private int[] _cDestFloor = Array.Empty<int>();
        private int[] _cDestCell = Array.Empty<int>();
        /// <summary>
        /// Member count; the same members are also counted in _archCohort and _cohortMembers, which
        /// must change with it.
        /// </summary>
        private int[] _cCount = Array.Empty<int>();
        private int[] _cTimer = Array.Empty<int>();
        private int[] _cLegIdx = Array.Empty<int>();
        /// <summary>
        /// To-board, in-flight and arrived split the members on the current elevator leg into
        /// waiting, riding and landed; StartCohortLeg resets all three when a bulk leg begins.
        /// </summary>
        private int[] _cToBoard = Array.Empty<int>();
        private int[] _cInFlight = Array.Empty<int>();
        private int[] _cArrived = Array.Empty<int>();
        private int[] _cWaitTicks = Array.Empty<int>();
        private int[] _cPosFloor = Array.Empty<int>();
        private int[] _cPosCell = Array.Empty<int>();
        /// <summary>
        /// Tick the cohort was created; same-tick merging and the AtDest dwell draw both read it.
        /// </summary>
        private int[] _cCreated = Array.Empty<int>();
        /// <summary>
        /// Tick rest began; MaterializeCohortRest recovers stress from here.
        /// </summary>
        private int[] _cRestSince = Array.Empty<int>();
        /// <summary>
        /// -1 when the cohort is not on the cycle wheel.
        /// </summary>
        private int[] _cWheelDue = Array.Empty<int>();
        private int[] _cWheelNext = Array.Empty<int>();
        private byte[] _cWheelEvent = Array.Empty<byte>();
        private long[] _cStress = Array.Empty<long>();            // SYNTHETIC stress sum, members
        private Journey[] _cJourney = Array.Empty<Journey>();

        private readonly List<int> _cFree = new List<int>();      // recyclable cohort slots
        private readonly List<int> _cActive = new List<int>();    // sorted cohort ids, per-tick order
        /// <summary>
        /// Heads of the per-time-of-day cycle lists, indexed by due tick modulo a day, -1 when
        /// empty.
        /// </summary>
        private readonly int[] _cWheelHead = new int[SimTime.TicksPerDay];
        private int[] _cIterScratch = new int[16];
        private int[] _cDueScratch = new int[16];

        // ===== Person state =====

        // Person flag bits (stored in _flags).
        private const byte FAlive = 1;
        private const byte FInTower = 2;
        private const byte FPreferDetailed = 4;
        /// <summary>
        /// Set between StartVisit and EndVisit; while set the person counts in _curFac's occupancy.
        /// </summary>
        private const byte FVisitOpen = 8;
        /// <summary>
        /// A planned journey is in progress; the journey array and leg counters are read only while
        /// this is set.
        /// </summary>
        private const byte FJourney = 16;
        /// <summary>
        /// One reroute after a pickup failure was already spent.
        /// </summary>
        private const byte FRetried = 32;
        /// <summary>
        /// Set by OnPickupFailed and handled on the person's next update.
        /// </summary>
        private const byte FPickupFailed = 64;
        /// <summary>
        /// Evicted mid-ride; UpdatePerson plans the exit once the ride is over.
        /// </summary>
        private const byte FExitAfterRide = 128;

        /// <summary>
        /// Added when a lunch intent finds no open food facility.
        /// </summary>
        private const int AbandonLiteStress = 20;
        /// <summary>
        /// _legTicks value meaning the current leg has not begun, so JourneyStep calls StartLeg
        /// rather than ProgressLeg.
        /// </summary>
        private const int LegNotStarted = -1;

        private SimWorld _world;
        private Balance _bal;
        /// <summary>
        /// The concrete facility system, or null when world.Facilities is another implementation;
        /// it is only used for the worker-gone notice in DespawnSlot.
        /// </summary>
        private Facilities.FacilitySystem _facilitiesInternal;
        private ulong _seed;
        /// <summary>
        /// Upper bound on detailed people; spawns and promotions beyond it go to cohorts.
        /// </summary>
        private int _detailedCap;
        private int _cap;
        /// <summary>
        /// Live detailed people, inside or outside the tower; compared against _detailedCap.
        /// </summary>
        private int _aliveDetailed;
        private int _cohortMembers;
        /// <summary>
        /// Sum of _stress over detailed people currently inside, kept by AddStress, EnterTower,
        /// LeaveTower, promotions, demotions and despawns.
        /// </summary>
        private long _dStressIn;
        private int _highWater;

        private ScheduleBook _schedules = ScheduleBook.Empty;
        private FocusRegion _focus = FocusRegion.All;
        /// <summary>
        /// True when the focus region covers FocusRegion.All on every side; it turns off
        /// focus-based cohort routing and the promote/demote pass.
        /// </summary>
        private bool _focusIsAll = true;
        private int _nextNameId = 1;

        private byte[] _arch = Array.Empty<byte>();
        private byte[] _cls = Array.Empty<byte>();
        private byte[] _tmpl = Array.Empty<byte>();
        private byte[] _flags = Array.Empty<byte>();
        private byte[] _activity = Array.Empty<byte>();
        private byte[] _pendingIntent = Array.Empty<byte>();
        private byte[] _pendingWin = Array.Empty<byte>();
        private byte[] _lastWin = Array.Empty<byte>();
        private byte[] _goal = Array.Empty<byte>();
        private byte[] _goalPurpose = Array.Empty<byte>();
        private byte[] _goalReason = Array.Empty<byte>();
        private byte[] _wheelIntent = Array.Empty<byte>();
        private byte[] _wheelWin = Array.Empty<byte>();
        private byte[] _walkRem = Array.Empty<byte>();
        private byte[] _rideRem = Array.Empty<byte>();
        private byte[] _stairRem = Array.Empty<byte>();
        private int[] _home = Array.Empty<int>();
        private int[] _anchor = Array.Empty<int>();
        private int[] _floor = Array.Empty<int>();
        /// <summary>
        /// Horizontal position as raw Fix32, so walkers can sit between cells; CellInt rounds it.
        /// </summary>
        private int[] _cellRaw = Array.Empty<int>();
        private int[] _stress = Array.Empty<int>();
        private int[] _curFac = Array.Empty<int>();
        private int[] _goalFac = Array.Empty<int>();
        private int[] _entryFloor = Array.Empty<int>();
        private int[] _entryCell = Array.Empty<int>();
        /// <summary>
        /// Tick the person left the tower; EffectiveStress recovers from here.
        /// </summary>
        private int[] _outSince = Array.Empty<int>();
        private int[] _timer = Array.Empty<int>();
        private int[] _waitTicks = Array.Empty<int>();
        private int[] _rideTicks = Array.Empty<int>();
        private int[] _legIdx = Array.Empty<int>();
        private int[] _legTicks = Array.Empty<int>();
        private int[] _wheelDue = Array.Empty<int>();
        private int[] _wheelNext = Array.Empty<int>();
        private int[] _svcTicks = Array.Empty<int>();
        private int[] _nameId = Array.Empty<int>();
        private bool[] _favorite = Array.Empty<bool>();
        private Journey[] _journey = Array.Empty<Journey>();

        private readonly List<int> _freeSlots = new List<int>();
        private readonly List<int> _active = new List<int>();
        /// <summary>
        /// Per-archetype counts, 11 entries indexed by the Archetype value; Spawn and the debug
        /// command reject values outside this range.
        /// </summary>
        private readonly int[] _archDetailed = new int[11];
        private readonly int[] _archCohort = new int[11];
        /// <summary>
        /// Sorted slots of people who left the tower with stress above 0; AvgStress adds their
        /// recovered stress and PurgeOutStressed drops recovered ones.
        /// </summary>
        private readonly List<int> _outStressed = new List<int>();
        private readonly int[] _wheelHead = new int[SimTime.TicksPerDay];
        /// <summary>
        /// Per-facility accumulators held in parallel lists; _facIndex maps a facility id to its
        /// index and entries are created on first use.
        /// </summary>
        private readonly Dictionary<int, int> _facIndex = new Dictionary<int, int>();
        private readonly List<int> _facIds = new List<int>();
        private readonly List<int> _facOcc = new List<int>();
        private readonly List<long> _facSum = new List<long>();
        private readonly List<int> _facSamples = new List<int>();
        private int[] _dueScratch = new int[64];
        private int[] _iterScratch = new int[64];
        private readonly List<int> _sortScratch = new List<int>();
        private readonly Dictionary<int, int> _aggIndex = new Dictionary<int, int>();
        private readonly List<FloorAgg> _aggScratch = new List<FloorAgg>();
        private readonly List<int> _aggFloors = new List<int>();
        /// <summary>
        /// Cells moved per walking tick, recomputed each Tick from WalkTicksPerCell, e.g. 4 ticks
        /// per cell gives a quarter cell.
        /// </summary>
        private Fix32 _walkStep = Fix32.One;
        private int[] _destFloor = Array.Empty<int>();
        private int[] _destCell = Array.Empty<int>();

        public PeopleSystem()
        {
            // Wheel heads start at -1, meaning empty, so the person wheel works before Initialize
            // runs.
            for (int i = 0; i < _wheelHead.Length; i++) _wheelHead[i] = -1;
        }

        /// Binds the world, balance and schedule book, then resets all state.
        public void Initialize(SimWorld world)
        {
            _world = world;
            _bal = world.Balance;
            _facilitiesInternal = world.Facilities as Facilities.FacilitySystem;
            _seed = world.Config.Seed;
            // A configured cap of 0 or less falls back to the balance default.
            _detailedCap = world.Config.DetailedCap > 0 ? world.Config.DetailedCap : _bal.DetailedCapDefault;
            _schedules = ScheduleBook.Load(_bal);
            // Runs after binding, so no people, cohorts or accumulators from an earlier world
            // survive.
            ResetAllState();
        }

        private void ResetAllState()
        {
            // Replaces every person array with an empty one and clears all counters, lists and
            // accumulators, so EnsurePersonCapacity regrows from 64 on the next allocation; the
            // focus region returns to All and cohort state is reset last.
            _cap = 0;
            _arch = Array.Empty<byte>(); _cls = Array.Empty<byte>(); _tmpl = Array.Empty<byte>();
            _flags = Array.Empty<byte>(); _activity = Array.Empty<byte>(); _pendingIntent = Array.Empty<byte>();
            _pendingWin = Array.Empty<byte>(); _lastWin = Array.Empty<byte>(); _goal = Array.Empty<byte>();
            _goalPurpose = Array.Empty<byte>(); _goalReason = Array.Empty<byte>();
            _wheelIntent = Array.Empty<byte>(); _wheelWin = Array.Empty<byte>();
            _walkRem = Array.Empty<byte>(); _rideRem = Array.Empty<byte>(); _stairRem = Array.Empty<byte>();
            _home = Array.Empty<int>(); _anchor = Array.Empty<int>(); _floor = Array.Empty<int>();
            _cellRaw = Array.Empty<int>(); _stress = Array.Empty<int>(); _curFac = Array.Empty<int>();
            _goalFac = Array.Empty<int>(); _entryFloor = Array.Empty<int>(); _entryCell = Array.Empty<int>();
            _outSince = Array.Empty<int>(); _timer = Array.Empty<int>(); _waitTicks = Array.Empty<int>();
            _rideTicks = Array.Empty<int>(); _legIdx = Array.Empty<int>(); _legTicks = Array.Empty<int>();
            _wheelDue = Array.Empty<int>(); _wheelNext = Array.Empty<int>(); _svcTicks = Array.Empty<int>();
            _nameId = Array.Empty<int>(); _favorite = Array.Empty<bool>(); _destFloor = Array.Empty<int>();
            _destCell = Array.Empty<int>();
            _journey = Array.Empty<Journey>();
            _nextNameId = 1;
            _highWater = 0;
            _freeSlots.Clear();
            _active.Clear();
            _aliveDetailed = 0;
            System.Array.Clear(_archDetailed, 0, _archDetailed.Length);
            System.Array.Clear(_archCohort, 0, _archCohort.Length);
            _cohortMembers = 0;
            _dStressIn = 0;
            _outStressed.Clear();
            for (int i = 0; i < _wheelHead.Length; i++) _wheelHead[i] = -1;
            _facIndex.Clear();
            _facIds.Clear();
            _facOcc.Clear();
            _facSum.Clear();
            _facSamples.Clear();
            _focus = FocusRegion.All;
            _focusIsAll = true;
            ResetCohortState();
        }

        /// <summary>
        /// Same doubling scheme as cohorts but starting at 64, e.g. needed 100 gives 128. Any new
        /// per-person array must be added here and in ResetAllState.
        /// </summary>
        private void EnsurePersonCapacity(int needed)
        {
            if (needed <= _cap) return;
            int cap = _cap == 0 ? 64 : _cap;
            while (cap < needed) cap *= 2;
            Array.Resize(ref _arch, cap); Array.Resize(ref _cls, cap); Array.Resize(ref _tmpl, cap);
            Array.Resize(ref _flags, cap); Array.Resize(ref _activity, cap); Array.Resize(ref _pendingIntent, cap);
            Array.Resize(ref _pendingWin, cap); Array.Resize(ref _lastWin, cap);
            Array.Resize(ref _goal, cap); Array.Resize(ref _goalPurpose, cap); Array.Resize(ref _goalReason, cap);
            Array.Resize(ref _wheelIntent, cap); Array.Resize(ref _wheelWin, cap);
            Array.Resize(ref _walkRem, cap); Array.Resize(ref _rideRem, cap); Array.Resize(ref _stairRem, cap);
            Array.Resize(ref _home, cap); Array.Resize(ref _anchor, cap); Array.Resize(ref _floor, cap);
            Array.Resize(ref _cellRaw, cap); Array.Resize(ref _stress, cap); Array.Resize(ref _curFac, cap);
            Array.Resize(ref _goalFac, cap); Array.Resize(ref _entryFloor, cap); Array.Resize(ref _entryCell, cap);
            Array.Resize(ref _outSince, cap); Array.Resize(ref _timer, cap); Array.Resize(ref _waitTicks, cap);
            Array.Resize(ref _rideTicks, cap); Array.Resize(ref _legIdx, cap); Array.Resize(ref _legTicks, cap);
            Array.Resize(ref _wheelDue, cap); Array.Resize(ref _wheelNext, cap); Array.Resize(ref _svcTicks, cap);
            Array.Resize(ref _nameId, cap); Array.Resize(ref _favorite, cap); Array.Resize(ref _destFloor, cap);
            Array.Resize(ref _destCell, cap);
            Array.Resize(ref _journey, cap);
            _cap = cap;
        }

        private bool Has(int slot, byte bit) { return (_flags[slot] & bit) != 0; }
        private void SetFlag(int slot, byte bit) { _flags[slot] |= bit; }
        private void ClearFlag(int slot, byte bit) { _flags[slot] &= (byte)~bit; }
        /// <summary>
        /// Checks against capacity rather than _highWater, and slots never written have zero flags,
        /// so ids from outside callers beyond the used range report not alive.
        /// </summary>
        private bool IsAlive(int slot) { return slot >= 0 && slot < _cap && (_flags[slot] & FAlive) != 0; }
        /// <summary>
        /// Rounds the fixed-point position to a whole cell, so a walker between cells counts as on
        /// the nearest one.
        /// </summary>
        private int CellInt(int slot) { return Fix32.FromRaw(_cellRaw[slot]).RoundToInt(); }

        // ===== Sorted active list =====

        private void ActiveAdd(int slot)
        {
            // Keeps _active sorted ascending and unique, like _cActive; sorted order is what makes
            // updates and rendering run by slot.
            int pos = _active.BinarySearch(slot);
            if (pos < 0) _active.Insert(~pos, slot);
        }

        private void ActiveRemove(int slot)
        {
            int pos = _active.BinarySearch(slot);
            if (pos >= 0) _active.RemoveAt(pos);
        }

        private void OutStressedAdd(int slot)
        {
            int pos = _outStressed.BinarySearch(slot);
            if (pos < 0) _outStressed.Insert(~pos, slot);
        }

        private void OutStressedRemove(int slot)
        {
            int pos = _outStressed.BinarySearch(slot);
            if (pos >= 0) _outStressed.RemoveAt(pos);
        }

        /// Periodic prune (at period start): drop outside people whose recovered
        /// effective stress reached 0.
        private void PurgeOutStressed()
        {
            // Compacts in place keeping order: survivors are copied forward and the tail is
            // removed once. Slots that died or went back into the tower are dropped too.
            int kept = 0;
            for (int i = 0; i < _outStressed.Count; i++)
            {
                int slot = _outStressed[i];
                if (!IsAlive(slot) || Has(slot, FInTower)) continue; // removed by Despawn/maintenance
                if (EffectiveStress(slot) <= 0) continue;            // recovered: drop
                _outStressed[kept++] = slot;
            }
            if (kept < _outStressed.Count) _outStressed.RemoveRange(kept, _outStressed.Count - kept);
        }

        // ===== Intent wheel =====

        private void WheelInsert(int slot, int dueTick, IntentKind intent, int windowIdx)
        {
            // Same bucket scheme as the cohort wheel. Only TryScheduleNext inserts, and it is
            // called for fresh slots or right after FireIntent unlinked the entry, so a person
            // holds at most one entry.
            _wheelDue[slot] = dueTick;
            _wheelIntent[slot] = (byte)intent;
            _wheelWin[slot] = (byte)windowIdx;
            int bucket = dueTick % SimTime.TicksPerDay;
            _wheelNext[slot] = _wheelHead[bucket];
            _wheelHead[bucket] = slot;
        }

        private void WheelRemove(int slot)
        {
            // -1 means unlinked, so a second removal does nothing.
            int due = _wheelDue[slot];
            if (due < 0) return;
            int bucket = due % SimTime.TicksPerDay;
            int cur = _wheelHead[bucket];
            int prev = -1;
            while (cur >= 0)
            {
                if (cur == slot)
                {
                    if (prev < 0) _wheelHead[bucket] = _wheelNext[cur];
                    else _wheelNext[prev] = _wheelNext[cur];
                    break;
                }
                prev = cur;
                cur = _wheelNext[cur];
            }
            _wheelDue[slot] = -1;
            _wheelNext[slot] = -1;
        }

        // ===== Occupancy / crowding =====

        private int FacAccIndex(int facilityId)
        {
            // Creates a zeroed entry on first use, so GetCrowd and ResetDayStats only find
            // facilities something has touched.
            if (_facIndex.TryGetValue(facilityId, out int idx)) return idx;
            idx = _facIds.Count;
            _facIndex.Add(facilityId, idx);
            _facIds.Add(facilityId);
            _facOcc.Add(0);
            _facSum.Add(0);
            _facSamples.Add(0);
            return idx;
        }

        private void FacOccupantsAdd(int facilityId, int delta)
        {
            // Facility 0 means none and is ignored; the count is clamped at 0 so an extra release
            // cannot drive it negative.
            if (facilityId == 0) return;
            int idx = FacAccIndex(facilityId);
            _facOcc[idx] += delta;
            if (_facOcc[idx] < 0) _facOcc[idx] = 0;
        }

        private void FacStressSample(int facilityId, long sum, int samples)
        {
            if (facilityId == 0 || samples <= 0) return;
            int idx = FacAccIndex(facilityId);
            _facSum[idx] += sum;
            _facSamples[idx] += samples;
        }

        // ===== Lifecycle =====

        public PersonId Spawn(in PersonSpec spec)
        {
            // Archetype values outside the counter arrays return PersonId.None without spawning
            // anything.
            int ai = (int)spec.Archetype;
            if (ai < 0 || ai >= _archDetailed.Length) return PersonId.None;

            // Cohort routing BEFORE any allocation: a cohort spawn consumes no
            // detailed slot. Only default-class people without PreferDetailed may
            // fold into a cohort.
            if (!(spec.PreferDetailed || spec.Class != default(PersonClass)) && ShouldRouteSpawnToCohort(in spec))
            {
                SpawnIntoCohort(in spec);
                return PersonId.None;
            }

            // Detailed path: a slot from the free list or a fresh one, with every field written
            // because slots are reused.
            int s = AllocSlot();
            _arch[s] = (byte)spec.Archetype;
            _cls[s] = (byte)spec.Class;
            _tmpl[s] = (byte)(spec.ScheduleTemplate >= 0 && spec.ScheduleTemplate < _schedules.TemplateCount
                ? spec.ScheduleTemplate : 255);
            _home[s] = spec.Home.Value;
            _anchor[s] = spec.Anchor.Value;
            _flags[s] = FAlive;
            if (spec.PreferDetailed) SetFlag(s, FPreferDetailed);

            ResolveEntryPoint(in spec, out int oFloor, out int oCell, out bool randomLobby);
            if (randomLobby && _world.Facilities.TryGetLobbyRange(0, out int lo, out int hi) && hi > lo)
                oCell = _world.Rng("people").Range(lo, hi);
            _entryFloor[s] = oFloor;
            _entryCell[s] = oCell;

            _floor[s] = oFloor;
            _cellRaw[s] = Fix32.FromInt(oCell).Raw;
            _stress[s] = 0;
            _activity[s] = (byte)ActivityKind.Idle;
            _curFac[s] = 0;
            _goal[s] = (byte)JourneyGoal.None;
            _goalFac[s] = 0;
            _goalPurpose[s] = (byte)VisitPurpose.Work;
            _goalReason[s] = (byte)DespawnReason.None;
            _pendingIntent[s] = (byte)IntentKind.None;
            _pendingWin[s] = 255;
            _lastWin[s] = 255;
            _outSince[s] = 0;
            _timer[s] = 0; _waitTicks[s] = 0; _rideTicks[s] = 0;
            _walkRem[s] = 0; _rideRem[s] = 0; _stairRem[s] = 0;
            _legIdx[s] = 0; _legTicks[s] = LegNotStarted;
            _wheelDue[s] = -1; _wheelNext[s] = -1; _wheelIntent[s] = 0; _wheelWin[s] = 0;
            _svcTicks[s] = 0;
            _nameId[s] = NextNameId();
            _favorite[s] = false;
            _destFloor[s] = 0; _destCell[s] = 0;
            _journey[s].Clear();
            // The person counts as inside from the start, so it joins _active and the in-tower
            // stress sum, which gains 0 here.
            SetFlag(s, FInTower);
            ActiveAdd(s);
            _aliveDetailed++;
            _archDetailed[ai]++;

            // Without a template (or without an upcoming window) fall back to the
            // archetype's on-the-spot intent.
            if (_tmpl[s] == 255 || !TryScheduleNext(s, _world.Tick, true))
            {
                // Visitors and staff get an on-the-spot intent, consumed at their first stable
                // update; archetypes without one simply idle.
                var defIntent = DefaultSpawnIntent((Archetype)_arch[s]);
                if (defIntent != IntentKind.None) { _pendingIntent[s] = (byte)defIntent; _pendingWin[s] = 255; }
            }
            // Ids are slot + 1, so id 0 never names a person.
            return new PersonId(s + 1);
        }

        /// Reuse freed slots (most recently freed first) before appending.
        private int AllocSlot()
        {
            // A reused slot keeps its stale values; callers overwrite every field.
            int s;
            if (_freeSlots.Count > 0)
            {
                s = _freeSlots[_freeSlots.Count - 1];
                _freeSlots.RemoveAt(_freeSlots.Count - 1);
            }
            else
            {
                s = NextFreshSlot();
                EnsurePersonCapacity(s + 1);
            }
            return s;
        }

        private int NextFreshSlot()
        {
            return _highWater++;
        }

        private int NextNameId() { int id = _nextNameId; _nextNameId++; return id; }

        /// Entry-location source. TubeStation and Parking start at the anchor's tile;
        /// AlreadyInside starts at the anchor's (else home's) tile. Anything else,
        /// or a missing target, starts at a lobby cell on floor 0.
        private void ResolveEntryPoint(in PersonSpec spec, out int floor, out int cell, out bool drawLobbyCell)
        {
            // When drawLobbyCell is set, callers replace cell 0 with a lobby cell if floor 0 has a
            // non-empty lobby range, and keep cell 0 otherwise.
            drawLobbyCell = false;
            EntryPoint ep = spec.Entry;
            if (ep == EntryPoint.TubeStation || ep == EntryPoint.Parking)
            {
                if (TryFacilityTarget(spec.Anchor.Value, out floor, out cell)) return;
            }
            else if (ep == EntryPoint.AlreadyInside)
            {
                int target = !spec.Anchor.IsNone ? spec.Anchor.Value : spec.Home.Value;
                if (TryFacilityTarget(target, out floor, out cell)) return;
            }
            floor = 0; cell = 0;
            drawLobbyCell = true;
        }

        /// <summary>
        /// Targets the facility's floor and middle cell, e.g. Cell 10 with WidthCells 5 gives 12.
        /// Id 0 or an unknown facility returns false with floor and cell 0.
        /// </summary>
        private bool TryFacilityTarget(int facilityId, out int floor, out int cell)
        {
            floor = 0; cell = 0;
            if (facilityId == 0) return false;
            if (!_world.Facilities.TryGet(new FacilityId(facilityId), out FacilityState f)) return false;
            floor = f.Floor;
            cell = f.Cell + f.WidthCells / 2;
            return true;
        }

        /// Archetypes that start with an on-the-spot intent.
        private static IntentKind DefaultSpawnIntent(Archetype arch)
        {
            // Theatergoers, party guests and plain visitors reuse Shop; ExecuteIntent then sends
            // theatergoers to the venue's top floor and picks the purpose by archetype.
            switch (arch)
            {
                case Archetype.Shopper: return IntentKind.Shop;
                case Archetype.Diner: return IntentKind.Dine;
                case Archetype.Theatergoer: return IntentKind.Shop;
                case Archetype.PartyGuest: return IntentKind.Shop;
                case Archetype.Visitor: return IntentKind.Shop;
                case Archetype.SecurityGuard: return IntentKind.Shift;
                case Archetype.MedicalStaff: return IntentKind.Shift;
                case Archetype.Housekeeper: return IntentKind.Shift;
            }
            return IntentKind.None;
        }

        public void Despawn(PersonId p, DespawnReason why)
        {
            // Ids of dead or out-of-range slots are ignored, so a second despawn of the same id
            // does nothing.
            int slot = p.Value - 1;
            if (!IsAlive(slot)) return;
            DespawnSlot(slot, why);
        }

        private void DespawnSlot(int slot, DespawnReason why)
        {
            // A departing office worker is reported to its workplace.
            if (_arch[slot] == (byte)Archetype.OfficeWorker && _home[slot] != 0)
                _facilitiesInternal?.OnWorkerGoneInternal(new FacilityId(_home[slot]));
            // Order matters: the pickup is withdrawn while the journey and leg index are intact,
            // the visit closes before the slot is cleared, and the stress leaves whichever pool
            // currently holds it, the in-tower sum or the outside list.
            if (Has(slot, FJourney)) CancelActiveTransitLeg(slot);
            if (Has(slot, FVisitOpen)) { FacOccupantsAdd(_curFac[slot], -1); ClearFlag(slot, FVisitOpen); }
            WheelRemove(slot);
            if (Has(slot, FInTower)) { ActiveRemove(slot); _dStressIn -= _stress[slot]; }
            else OutStressedRemove(slot);
            _archDetailed[_arch[slot]]--; _aliveDetailed--;
            _flags[slot] = 0;
            _journey[slot].Clear();
            _freeSlots.Add(slot);
        }

        /// Withdraw a person still waiting at a landing from the elevator queue of
        /// the current leg, so no car is reserved for a freed slot.
        private void CancelActiveTransitLeg(int slot)
        {
            // Only a person still waiting has a pickup to withdraw; riders are left alone.
            if (_activity[slot] != (byte)ActivityKind.WaitingElevator) return;
            ref Journey journey = ref _journey[slot];
            int legIdx = _legIdx[slot];
            if (legIdx < 0 || legIdx >= journey.LegCount) return;
            JourneyLeg leg = journey.Legs[legIdx];
            if (leg.Kind != LegKind.Elevator) return;
            VDir dir = leg.ToFloor > leg.FromFloor ? VDir.Up : VDir.Down;
            _world.Transit.CancelPickup(new PersonId(slot + 1), leg.Shaft, leg.FromFloor, dir);
        }

        public void EvictFacility(FacilityId f, DespawnReason why)
        {
            // Only people whose home or anchor is the facility are affected; a matching home is
            // cleared at once, so later fallbacks use the anchor or nothing.
            if (f.IsNone) return;
            int fid = f.Value;
            for (int slot = 0; slot < _highWater; slot++)
            {
                if (!IsAlive(slot)) continue;
                if (_home[slot] != fid && _anchor[slot] != fid) continue;
                if (_home[slot] == fid) _home[slot] = 0;
                if (!Has(slot, FInTower))
                {
                    // People outside the tower have no trip to finish and are removed straight
                    // away.
                    DespawnSlot(slot, why);
                    continue;
                }
                WheelRemove(slot);
                _pendingIntent[slot] = (byte)IntentKind.None;
                if (Has(slot, FVisitOpen))
                {
                    // Visits at other facilities report their end; a visit at the evicted facility
                    // reports nothing, though its occupancy is still released.
                    if (_curFac[slot] != fid) _world.Facilities.OnVisitEnd(new FacilityId(_curFac[slot]), new PersonId(slot + 1), _stress[slot]);
                    FacOccupantsAdd(_curFac[slot], -1);
                    ClearFlag(slot, FVisitOpen);
                    _curFac[slot] = 0;
                }
                if ((ActivityKind)_activity[slot] == ActivityKind.RidingElevator)
                {
                    // Ride in progress: exit once off the car.
                    SetFlag(slot, FExitAfterRide);
                    _goalReason[slot] = (byte)why;
                    continue;
                }
                // A waiting person withdraws the pickup before the exit plan replaces the journey.
                if (Has(slot, FJourney)) CancelActiveTransitLeg(slot);
                PlanExit(slot, JourneyGoal.ExitDespawn, why);
            }
            // Cohorts referencing the facility.
            EvictCohortsFor(fid);
        }

        public int StarPopulation
        {
            get
            {
                // Sums detailed and cohort members of archetype indices 0, 1, 2, 7, 8 and 9, the
                // groups Counts labels workers, guests, residents and staff, so visitor archetypes
                // are left out.
                return _archDetailed[0] + _archCohort[0]
                     + _archDetailed[1] + _archCohort[1]
                     + _archDetailed[2] + _archCohort[2]
                     + _archDetailed[7] + _archCohort[7]
                     + _archDetailed[8] + _archCohort[8]
                     + _archDetailed[9] + _archCohort[9];
            }
        }
        public int DetailedCount { get { return _aliveDetailed; } }
        /// <summary>
        /// _active holds exactly the detailed people inside, so its count is added to cohort
        /// members not resting at their origin.
        /// </summary>
        public int InTowerPopulation { get { return _active.Count + CohortInTowerMembers(); } }

        public PopulationCounts Counts
        {
            get
            {
                int workers = _archDetailed[0] + _archCohort[0];
                int guests = _archDetailed[1] + _archCohort[1];
                int residents = _archDetailed[2] + _archCohort[2];
                int staff = _archDetailed[7] + _archCohort[7]
                          + _archDetailed[8] + _archCohort[8]
                          + _archDetailed[9] + _archCohort[9];
                int total = _aliveDetailed + _cohortMembers;
                // Visitors are the remainder: every archetype that is not a worker, guest, resident
                // or staff.
                int visitors = total - workers - guests - residents - staff;
                return new PopulationCounts(total, _aliveDetailed, _cohortMembers,
                    workers, guests, residents, staff, visitors);
            }
        }

        public int AvgStress
        {
            get
            {
                // Mean over all people, detailed and cohort, inside or outside: in-tower sum plus
                // cohort sums plus the recovered stress of outside people, integer-divided by the
                // head count, e.g. 900 over 40 gives 22. Outside people who have fully recovered
                // add 0 but still count in the divisor.
                int n = _aliveDetailed + _cohortMembers;
                if (n <= 0) return 0;
                long sum = _dStressIn + _cStressSum;
                for (int i = 0; i < _outStressed.Count; i++)
                {
                    int slot = _outStressed[i];
                    if (!IsAlive(slot) || Has(slot, FInTower)) continue;
                    sum += EffectiveStress(slot);
                }
                return (int)(sum / n);
            }
        }

        /// <summary>
        /// Outside the tower stress falls by RecoveryPerTick per tick since leaving without being
        /// written back, e.g. 50 stress after 30 ticks at 1 per tick gives 20, never below 0.
        /// EnterTower stores this value when the person comes back.
        /// </summary>
        private int EffectiveStress(int slot)
        {
            int baseStress = _stress[slot];
            if (!Has(slot, FInTower) && baseStress > 0)
            {
                long rec = (long)(_world.Tick - _outSince[slot]) * _bal.RecoveryPerTick;
                baseStress = rec >= baseStress ? 0 : baseStress - (int)rec;
            }
            return baseStress;
        }

        // ===== Research-only aggregates =====

        public FacilityCrowd GetCrowd(FacilityId f)
        {
            // A facility never touched by occupancy or samples returns the default crowd.
            if (f.IsNone || !_facIndex.TryGetValue(f.Value, out int idx)) return default;
            return new FacilityCrowd(_facOcc[idx], _facSum[idx], _facSamples[idx]);
        }

        public void ResetDayStats(FacilityId f)
        {
            // Clears the stress sum and sample count but keeps occupancy.
            if (f.IsNone || !_facIndex.TryGetValue(f.Value, out int idx)) return;
            _facSum[idx] = 0;
            _facSamples[idx] = 0;
        }

        public void GetOccupants(FacilityId f, List<PersonId> into)
        {
            // Lists in-tower detailed people whose home is the facility, in slot order; cohort
            // members are not listed.
            into.Clear();
            if (f.IsNone) return;
            for (int slot = 0; slot < _highWater; slot++)
            {
                if (!IsAlive(slot) || !Has(slot, FInTower) || _home[slot] != f.Value) continue;
                into.Add(new PersonId(slot + 1));
            }
        }

        public bool TryGetPerson(PersonId p, out PersonInfo info)
        {
            // Stress is reported as the effective value, so outside people show their recovered
            // stress.
            int slot = p.Value - 1;
            if (!IsAlive(slot)) { info = default; return false; }
            info = new PersonInfo(p,
                (Archetype)_arch[slot], (PersonClass)_cls[slot],
                new FacilityId(_home[slot]), new FacilityId(_anchor[slot]),
                _floor[slot], Fix32.FromRaw(_cellRaw[slot]),
                EffectiveStress(slot), (ActivityKind)_activity[slot], _nameId[slot], _favorite[slot]);
            return true;
        }

        // ===== Staff dispatch =====

        /// Starts a cleaning or repair trip: dispatch an idle staff member of the
        /// announcing facility to the target, service on arrival, then return to
        /// its own facility. Busy staff are refused.
        public bool TryDispatchStaff(FacilityId fromFacility, FacilityId target, VisitPurpose purpose, int serviceTicks)
        {
            // Takes the lowest-slot idle staff member homed at the announcing facility. The trip
            // is planned before goal or visit change, so a failed plan leaves both as they were.
            if (fromFacility.IsNone || target.IsNone) return false;
            if (!TryFacilityTarget(target.Value, out int floor, out int cell)) return false;
            int best = -1;
            for (int slot = 0; slot < _highWater; slot++)
            {
                if (!IsAlive(slot) || !Has(slot, FInTower)) continue;
                var arch = (Archetype)_arch[slot];
                if (arch != Archetype.Housekeeper && arch != Archetype.SecurityGuard && arch != Archetype.MedicalStaff) continue;
                if (_home[slot] != fromFacility.Value || !IsIdleStaff(slot)) continue;
                best = slot;
                break;
            }
            if (best < 0) return false;
            bool same = _floor[best] == floor && CellInt(best) == cell;
            if (!same)
            {
                // Security staff use the fixed stair route, which cannot fail.
                if (_cls[best] == (byte)PersonClass.Security) BuildSecurityJourney(best, floor, cell);
                else
                {
                    var req = new JourneyRequest(_floor[best], CellInt(best), floor, cell, (PersonClass)_cls[best]);
                    if (!_world.Transit.TryPlanJourney(in req, ref _journey[best])) { _journey[best].Clear(); return false; }
                }
            }
            // A visit in progress ends before the goal changes, releasing that facility's
            // occupancy.
            if (Has(best, FVisitOpen)) EndVisit(best);
            // Service time is at least 1 tick.
            _svcTicks[best] = serviceTicks > 0 ? serviceTicks : 1;
            _goal[best] = (byte)JourneyGoal.ServiceVisit;
            _goalFac[best] = target.Value;
            _goalPurpose[best] = (byte)purpose;
            _goalReason[best] = (byte)DespawnReason.None;
            _destFloor[best] = floor; _destCell[best] = cell;
            // Staff already on the target cell start servicing at once.
            if (same) { ClearJourney(best); ArriveAtGoal(best); return true; }
            SetFlag(best, FJourney); ClearFlag(best, FRetried);
            _legIdx[best] = 0; _legTicks[best] = LegNotStarted;
            _activity[best] = (byte)ActivityKind.Idle;
            return true;
        }

        private bool IsIdleStaff(int slot)
        {
            if (Has(slot, FJourney) || Has(slot, FPickupFailed) || Has(slot, FExitAfterRide)) return false;
            if (_goal[slot] != (byte)JourneyGoal.None) return false;
            var act = (ActivityKind)_activity[slot];
            return act == ActivityKind.Idle || act == ActivityKind.Working
                || act == ActivityKind.AtFacility || act == ActivityKind.Sleeping;
        }

        // ===== ISimModule =====

        public void SetFocus(in FocusRegion region)
        {
            // A region covering FocusRegion.All on every side, including a wider one, counts as no
            // focus at all.
            _focus = region;
            _focusIsAll = region.FloorMin <= FocusRegion.All.FloorMin && region.FloorMax >= FocusRegion.All.FloorMax
                && region.CellMin <= FocusRegion.All.CellMin && region.CellMax >= FocusRegion.All.CellMax;
        }

        public void TryApplyCommand(in SimCommand cmd, ref CommandResult result)
        {
            // Unknown command kinds leave result as it was passed in.
            switch (cmd.Kind)
            {
                case CommandKind.SetFocusRegion:
                    SetFocus(new FocusRegion(cmd.A, cmd.B, cmd.C, cmd.D));
                    result = CommandResult.Success(0L, 0);
                    break;
                case CommandKind.DebugSpawnCohort:
                    {
                        // Rejects non-positive counts and archetype values outside the counter
                        // arrays.
                        if (cmd.B <= 0 || cmd.A < 0 || cmd.A >= _archDetailed.Length)
                        { result = CommandResult.Failure(BuildFail.BadArgument); break; }
                        int id = SpawnDebugCohort((Archetype)cmd.A, cmd.B, cmd.C, cmd.D);
                        result = id > 0 ? CommandResult.Success(0L, id) : CommandResult.Failure(BuildFail.BadArgument);
                        break;
                    }
                case CommandKind.SetPersonFavorite:
                    {
                        int slot = cmd.A - 1;
                        // The command reports success whether or not the id names a live person.
                        if (IsAlive(slot)) _favorite[slot] = cmd.B != 0;
                        result = CommandResult.Success(0L, 0);
                        break;
                    }
            }
        }

        // ===== Save =====

        private const int SaveSchemaVersion = 3; // v3: cohort arrays (v2 = detailed-only, still loadable)

        public void WriteSave(SaveWriter w)
        {
            // Only live persons and non-free cohorts are written, each with its slot number, so
            // ReadSave can restore the same sparse slot layout along with the high-water marks and
            // free lists. Wheel links are not saved, only due ticks; buckets are rebuilt on load.
            w.Int("schema", SaveSchemaVersion);
            w.Int("focusFloorMin", _focus.FloorMin); w.Int("focusFloorMax", _focus.FloorMax);
            w.Int("focusCellMin", _focus.CellMin); w.Int("focusCellMax", _focus.CellMax);
            w.Int("highWater", _highWater);
            w.Int("nextNameId", _nextNameId);
            w.IntArray("freeSlots", _freeSlots);
            SaveArrayWriter arr = w.Array("persons");
            for (int slot = 0; slot < _highWater; slot++)
            {
                if (!IsAlive(slot)) continue;
                SaveWriter o = arr.AddObject();
                o.Int("slot", slot);
                o.Int("arch", _arch[slot]); o.Int("cls", _cls[slot]); o.Int("tmpl", _tmpl[slot]);
                o.Int("flags", _flags[slot]); o.Int("act", _activity[slot]);
                o.Int("pend", _pendingIntent[slot]); o.Int("pendWin", _pendingWin[slot]); o.Int("lastWin", _lastWin[slot]);
                o.Int("goal", _goal[slot]); o.Int("gPurpose", _goalPurpose[slot]); o.Int("gReason", _goalReason[slot]);
                o.Int("walkRem", _walkRem[slot]); o.Int("rideRem", _rideRem[slot]); o.Int("stairRem", _stairRem[slot]);
                o.Int("home", _home[slot]); o.Int("anchor", _anchor[slot]);
                o.Int("floor", _floor[slot]); o.Int("cell", _cellRaw[slot]);
                o.Int("stress", _stress[slot]); o.Int("curFac", _curFac[slot]); o.Int("gFac", _goalFac[slot]);
                o.Int("entryFloor", _entryFloor[slot]); o.Int("entryCell", _entryCell[slot]);
                o.Int("outSince", _outSince[slot]);
                o.Int("timer", _timer[slot]); o.Int("wait", _waitTicks[slot]); o.Int("ride", _rideTicks[slot]);
                o.Int("svc", _svcTicks[slot]); o.Int("nameId", _nameId[slot]); o.Int("fav", _favorite[slot] ? 1 : 0);
                o.Int("destFloor", _destFloor[slot]); o.Int("destCell", _destCell[slot]);
                o.Int("wheelDue", _wheelDue[slot]); o.Int("wheelIntent", _wheelIntent[slot]); o.Int("wheelWin", _wheelWin[slot]);
                // Journey + leg progress only when the flag implies them.
                if (Has(slot, FJourney))
                {
                    o.Int("legIdx", _legIdx[slot]); o.Int("legTicks", _legTicks[slot]);
                    WriteJourney(o, in _journey[slot]);
                }
            }

            // ---- Cohorts (v3) ----
            w.Int("cohortHighWater", _cHighWater);
            w.IntArray("cohortFree", _cFree);
            SaveArrayWriter cArr = w.Array("cohorts");
            for (int c = 0; c < _cHighWater; c++)
            {
                if ((CohortState)_cState[c] == CohortState.Free) continue;
                SaveWriter o = cArr.AddObject();
                o.Int("slot", c);
                o.Int("arch", _cArch[c]); o.Int("cls", _cCls[c]); o.Int("tmpl", _cTmpl[c]);
                o.Int("state", _cState[c]); o.Int("phase", _cPhase[c]); o.Int("purpose", _cPurpose[c]);
                o.Int("flags", _cFlags[c]);
                o.Int("home", _cHome[c]); o.Int("anchor", _cAnchor[c]);
                o.Int("oFloor", _cOriginFloor[c]); o.Int("oCell", _cOriginCell[c]);
                o.Int("dFac", _cDestFac[c]); o.Int("dFloor", _cDestFloor[c]); o.Int("dCell", _cDestCell[c]);
                o.Int("count", _cCount[c]); o.Int("timer", _cTimer[c]);
                o.Int("toBoard", _cToBoard[c]); o.Int("inFlight", _cInFlight[c]); o.Int("arrived", _cArrived[c]);
                o.Int("waitTicks", _cWaitTicks[c]);
                o.Int("posFloor", _cPosFloor[c]); o.Int("posCell", _cPosCell[c]);
                o.Int("created", _cCreated[c]); o.Int("rest", _cRestSince[c]);
                o.Int("wDue", _cWheelDue[c]); o.Int("wEv", _cWheelEvent[c]);
                o.Long("stress", _cStress[c]); // SYNTHETIC stress sum
                // Journey progress only in states that carry one.
                CohortState state = (CohortState)_cState[c];
                if (state == CohortState.Traveling || state == CohortState.QueuedBulk || state == CohortState.RidingBulk)
                {
                    o.Int("legIdx", _cLegIdx[c]);
                    WriteJourney(o, in _cJourney[c]);
                }
            }

            // Facility accumulators are written sorted by id, so save contents do not depend on
            // dictionary order.
            _sortScratch.Clear();
            for (int i = 0; i < _facIds.Count; i++) _sortScratch.Add(_facIds[i]);
            _sortScratch.Sort();
            SaveArrayWriter fa = w.Array("facAcc");
            for (int i = 0; i < _sortScratch.Count; i++)
            {
                int fid = _sortScratch[i];
                int idx = _facIndex[fid];
                SaveWriter o = fa.AddObject();
                o.Int("f", fid);
                o.Int("occ", _facOcc[idx]); o.Long("sum", _facSum[idx]); o.Int("n", _facSamples[idx]);
            }
        }

        private static void WriteJourney(SaveWriter w, in Journey j)
        {
            // Each leg is flattened into 8 ints: kind, shaft, piece, from floor, to floor, from
            // cell, to cell and estimated ticks; ReadJourney reads the same order.
            w.Int("jVer", j.TransitVersion);
            w.Int("jTotal", j.TotalEstTicks);
            var legs = new int[j.LegCount * 8];
            for (int i = 0; i < j.LegCount; i++)
            {
                JourneyLeg leg = j.Legs[i];
                int o = i * 8;
                legs[o] = (int)leg.Kind; legs[o + 1] = leg.Shaft.Value; legs[o + 2] = leg.Piece.Value;
                legs[o + 3] = leg.FromFloor; legs[o + 4] = leg.ToFloor;
                legs[o + 5] = leg.FromCell; legs[o + 6] = leg.ToCell; legs[o + 7] = leg.EstTicks;
            }
            w.IntArray("jLegs", legs);
        }

        private static void ReadJourney(SaveReader r, ref Journey j)
        {
            // Missing keys give version 0 and total 0; a trailing partial leg record is dropped by
            // the integer division.
            j.Clear();
            j.TransitVersion = r.Int("jVer", 0);
            j.TotalEstTicks = r.Int("jTotal", 0);
            var data = r.IntArray("jLegs");
            int count = data.Length / 8;
            j.EnsureCapacity(count);
            for (int i = 0; i < count; i++)
            {
                int o = i * 8;
                j.Legs[i] = new JourneyLeg((LegKind)data[o], new ShaftId(data[o + 1]), new TransitPieceId(data[o + 2]),
                    data[o + 3], data[o + 4], data[o + 5], data[o + 6], data[o + 7]);
            }
            j.LegCount = count;
        }

        public void ReadSave(SaveReader r, SimWorld world)
        {
            _world = world;
            _bal = world.Balance;
            _seed = world.Config.Seed;
            _detailedCap = world.Config.DetailedCap > 0 ? world.Config.DetailedCap : _bal.DetailedCapDefault;
            _schedules = ScheduleBook.Load(_bal);
            ResetAllState();
            var focus = new FocusRegion(
                r.Int("focusFloorMin", FocusRegion.All.FloorMin), r.Int("focusFloorMax", FocusRegion.All.FloorMax),
                r.Int("focusCellMin", FocusRegion.All.CellMin), r.Int("focusCellMax", FocusRegion.All.CellMax));
            // SetFocus recomputes _focusIsAll from the saved bounds; missing keys give
            // FocusRegion.All.
            SetFocus(in focus);
            _highWater = r.Int("highWater", 0);
            _nextNameId = r.Int("nextNameId", 1);
            EnsurePersonCapacity(_highWater);
            int[] freeSlots = r.IntArray("freeSlots");
            for (int i = 0; i < freeSlots.Length; i++) _freeSlots.Add(freeSlots[i]);
            JsonArray persons = r.Array("persons");
            if (persons != null)
            {
                for (int k = 0; k < persons.Count; k++)
                {
                    SaveReader o = new SaveReader(persons[k].AsObject());
                    int slot = o.Int("slot", 0);
                    // Records whose slot lies outside the saved high-water mark are skipped.
                    if (slot < 0 || slot >= _highWater) continue;
                    _arch[slot] = (byte)o.Int("arch", 0); _cls[slot] = (byte)o.Int("cls", 0); _tmpl[slot] = (byte)o.Int("tmpl", 0);
                    _flags[slot] = (byte)o.Int("flags", 0); _activity[slot] = (byte)o.Int("act", 0);
                    _pendingIntent[slot] = (byte)o.Int("pend", 0); _pendingWin[slot] = (byte)o.Int("pendWin", 0); _lastWin[slot] = (byte)o.Int("lastWin", 0);
                    _goal[slot] = (byte)o.Int("goal", 0); _goalPurpose[slot] = (byte)o.Int("gPurpose", 0); _goalReason[slot] = (byte)o.Int("gReason", 0);
                    _walkRem[slot] = (byte)o.Int("walkRem", 0); _rideRem[slot] = (byte)o.Int("rideRem", 0); _stairRem[slot] = (byte)o.Int("stairRem", 0);
                    _home[slot] = o.Int("home", 0); _anchor[slot] = o.Int("anchor", 0);
                    _floor[slot] = o.Int("floor", 0); _cellRaw[slot] = o.Int("cell", 0);
                    _stress[slot] = o.Int("stress", 0); _curFac[slot] = o.Int("curFac", 0); _goalFac[slot] = o.Int("gFac", 0);
                    _entryFloor[slot] = o.Int("entryFloor", 0); _entryCell[slot] = o.Int("entryCell", 0);
                    _outSince[slot] = o.Int("outSince", 0);
                    _timer[slot] = o.Int("timer", 0); _waitTicks[slot] = o.Int("wait", 0); _rideTicks[slot] = o.Int("ride", 0);
                    _svcTicks[slot] = o.Int("svc", 0); _nameId[slot] = o.Int("nameId", 0); _favorite[slot] = o.Int("fav", 0) != 0;
                    _destFloor[slot] = o.Int("destFloor", 0); _destCell[slot] = o.Int("destCell", 0);
                    _wheelDue[slot] = o.Int("wheelDue", -1);
                    _wheelIntent[slot] = (byte)o.Int("wheelIntent", 0); _wheelWin[slot] = (byte)o.Int("wheelWin", 0);
                    _wheelNext[slot] = -1;
                    _legIdx[slot] = o.Int("legIdx", 0); _legTicks[slot] = o.Int("legTicks", -1);
                    if (Has(slot, FJourney)) ReadJourney(o, ref _journey[slot]);
                    else _journey[slot].Clear();
                    _aliveDetailed++;
                    _archDetailed[_arch[slot]]++;
                    // Persons were written in ascending slot order, so appending keeps _active and
                    // _outStressed sorted for their binary searches.
                    if (Has(slot, FInTower)) { _active.Add(slot); _dStressIn += _stress[slot]; }
                    else if (_stress[slot] > 0) _outStressed.Add(slot);
                }
            }
            // Re-link wheel buckets.
            for (int slot = 0; slot < _highWater; slot++)
            {
                // Buckets are rebuilt in ascending slot order, so each bucket ends with its
                // highest slot at the head; the drain sorts anyway.
                if (!IsAlive(slot)) continue;
                int due = _wheelDue[slot];
                if (due >= 0) { int b = due % SimTime.TicksPerDay; _wheelNext[slot] = _wheelHead[b]; _wheelHead[b] = slot; }
            }

            // ---- Cohorts (v3; v2 saves simply have none) ----
            _cHighWater = r.Int("cohortHighWater", 0);
            // A save without cohort keys loads with high water 0 and no cohorts.
            EnsureCohortCapacity(_cHighWater);
            int[] cFree = r.IntArray("cohortFree");
            for (int i = 0; i < cFree.Length; i++) _cFree.Add(cFree[i]);
            JsonArray cohorts = r.Array("cohorts");
            if (cohorts != null)
            {
                for (int k = 0; k < cohorts.Count; k++)
                {
                    SaveReader o = new SaveReader(cohorts[k].AsObject());
                    int c = o.Int("slot", 0);
                    if (c < 0 || c >= _cHighWater) continue;
                    _cArch[c] = (byte)o.Int("arch", 0); _cCls[c] = (byte)o.Int("cls", 0); _cTmpl[c] = (byte)o.Int("tmpl", 0);
                    _cState[c] = (byte)o.Int("state", 0); _cPhase[c] = (byte)o.Int("phase", 0); _cPurpose[c] = (byte)o.Int("purpose", 0);
                    _cFlags[c] = (byte)o.Int("flags", 0);
                    _cHome[c] = o.Int("home", 0); _cAnchor[c] = o.Int("anchor", 0);
                    _cOriginFloor[c] = o.Int("oFloor", 0); _cOriginCell[c] = o.Int("oCell", 0);
                    _cDestFac[c] = o.Int("dFac", 0); _cDestFloor[c] = o.Int("dFloor", 0); _cDestCell[c] = o.Int("dCell", 0);
                    _cCount[c] = o.Int("count", 0); _cTimer[c] = o.Int("timer", 0);
                    _cToBoard[c] = o.Int("toBoard", 0); _cInFlight[c] = o.Int("inFlight", 0); _cArrived[c] = o.Int("arrived", 0);
                    _cWaitTicks[c] = o.Int("waitTicks", 0);
                    _cPosFloor[c] = o.Int("posFloor", 0); _cPosCell[c] = o.Int("posCell", 0);
                    _cCreated[c] = o.Int("created", 0); _cRestSince[c] = o.Int("rest", 0);
                    _cWheelDue[c] = o.Int("wDue", -1); _cWheelEvent[c] = (byte)o.Int("wEv", CycleNone); _cWheelNext[c] = -1;
                    // The aggregate stress sum is rebuilt from the per-cohort values.
                    _cStress[c] = o.Long("stress", 0); _cStressSum += _cStress[c];
                    _cLegIdx[c] = o.Int("legIdx", 0);
                    CohortState state = (CohortState)_cState[c];
                    if (state == CohortState.Traveling || state == CohortState.QueuedBulk || state == CohortState.RidingBulk)
                        ReadJourney(o, ref _cJourney[c]);
                    else _cJourney[c].Clear();
                    _archCohort[_cArch[c]] += _cCount[c]; _cohortMembers += _cCount[c];
                    // Cohorts are also read in ascending slot order, keeping _cActive sorted.
                    if (IsActiveCohortState(state)) _cActive.Add(c);
                }
            }
            // Re-link cohort wheel buckets.
            for (int c = 0; c < _cHighWater; c++)
            {
                if ((CohortState)_cState[c] == CohortState.Free) continue;
                int due = _cWheelDue[c];
                if (due >= 0) { int b = due % SimTime.TicksPerDay; _cWheelNext[c] = _cWheelHead[b]; _cWheelHead[b] = c; }
            }

            JsonArray facAcc = r.Array("facAcc");
            if (facAcc != null)
            {
                for (int k = 0; k < facAcc.Count; k++)
                {
                    SaveReader o = new SaveReader(facAcc[k].AsObject());
                    int fid = o.Int("f", 0);
                    // FacAccIndex creates entries in save order, which is sorted by id.
                    int idx = FacAccIndex(fid);
                    _facOcc[idx] = o.Int("occ", 0); _facSum[idx] = o.Long("sum", 0); _facSamples[idx] = o.Int("n", 0);
                }
            }
        }

        // ===== Rendering =====

        public void Contribute(RenderSnapshot snap, in SnapshotRequest req)
        {
            // People come from the sorted active list up to req.MaxPeople, counting only those
            // inside the requested area, so any cut drops the highest slots.
            if (req.IncludePeople)
            {
                int count = 0;
                for (int i = 0; i < _active.Count && count < req.MaxPeople; i++)
                {
                    int slot = _active[i];
                    int cell = CellInt(slot);
                    if (!req.Contains(_floor[slot], cell)) continue;
                    snap.People.Add(new PersonSnap
                    {
                        PersonId = slot + 1, Floor = _floor[slot], Cell = Fix32.FromRaw(_cellRaw[slot]),
                        Activity = (ActivityKind)_activity[slot],
                        StressBand = (byte)_bal.StressBand(_stress[slot]), Archetype = (Archetype)_arch[slot], Favorite = _favorite[slot],
                    });
                    count++;
                }
            }
            if (req.IncludeAggregates)
            {
                // Scratch collections are reused per call; floors are sorted afterwards so output
                // order does not depend on visiting order.
                _aggIndex.Clear();
                _aggScratch.Clear();
                _aggFloors.Clear();
                // Detailed crowd (active set only).
                for (int i = 0; i < _active.Count; i++)
                {
                    int slot = _active[i];
                    int floor = _floor[slot];
                    if (!req.ContainsFloor(floor)) continue;
                    int band = _bal.StressBand(_stress[slot]);
                    BumpAgg(floor, 1, band);
                }
                // Cohort crowd at each cohort's current floor (resting cohorts are away).
                for (int c = 0; c < _cHighWater; c++)
                {
                    CohortState state = (CohortState)_cState[c];
                    // Cohorts resting at their origin are not drawn; every other live cohort
                    // appears at its recorded floor with all members in one stress band.
                    if (state == CohortState.Free || _cCount[c] <= 0 || state == CohortState.RestingIn) continue;
                    int floor = _cPosFloor[c];
                    if (!req.ContainsFloor(floor)) continue;
                    int band = _bal.StressBand(CohortAvgStress(c));
                    BumpAgg(floor, _cCount[c], band);
                }
                // Deterministic aggregate ordering.
                _aggFloors.Sort();
                for (int i = 0; i < _aggFloors.Count; i++) snap.FloorAggregates.Add(_aggScratch[_aggIndex[_aggFloors[i]]]);
            }
        }

        private void BumpAgg(int floor, int count, int band)
        {
            if (!_aggIndex.TryGetValue(floor, out int aggIdx))
            {
                aggIdx = _aggScratch.Count;
                _aggIndex.Add(floor, aggIdx);
                _aggFloors.Add(floor);
                _aggScratch.Add(new FloorAgg { Floor = floor });
            }
            FloorAgg a = _aggScratch[aggIdx];
            a.Population += count;
            // Band 2 counts as angry, 1 as annoyed, and any other value as normal.
            if (band == 2) a.Angry += count; else if (band == 1) a.Annoyed += count; else a.Normal += count;
            _aggScratch[aggIdx] = a;
        }

        // ===== Tick =====

        public void Tick(in TickContext ctx)
        {
            int tick = ctx.Tick;
            // Walk speed is recomputed each tick so balance changes apply at once; a non-positive
            // WalkTicksPerCell counts as 1.
            _walkStep = Fix32.FromRatio(1, _bal.WalkTicksPerCell > 0 ? _bal.WalkTicksPerCell : 1);

            // Order matters: tier moves run first so promoted people are updated this tick, period
            // sampling sees positions before this tick's moves, and the cohort wheel fires before
            // TickCohorts so a cohort sent off this tick is already active for its pass.
            PromoteDemoteTick();
            if (ctx.PeriodStart)
            {
                SamplePeriodStats();
                PurgeOutStressed();
            }

            ProcessWheel(tick);
            UpdateActivePeople(tick);
            ProcessCohortWheel(tick);
            TickCohorts(tick);
        }

        /// Fire this tick's intent bucket in ascending slot order (deterministic).
        private void ProcessWheel(int tick)
        {
            // Same unlink-and-sort scheme as ProcessCohortWheel; entries for later days in the
            // same bucket stay linked.
            int bucket = tick % SimTime.TicksPerDay;
            int b = _wheelHead[bucket];
            int prev = -1;
            int dueCount = 0;
            while (b >= 0)
            {
                int nx = _wheelNext[b];
                if (_wheelDue[b] == tick)
                {
                    if (prev < 0) _wheelHead[bucket] = nx;
                    else _wheelNext[prev] = nx;
                    _wheelDue[b] = -1; _wheelNext[b] = -1;
                    // The scratch array starts at 64 entries and doubles when full.
                    if (dueCount == _dueScratch.Length) System.Array.Resize(ref _dueScratch, dueCount * 2);
                    _dueScratch[dueCount++] = b;
                }
                else prev = b;
                b = nx;
            }
            if (dueCount == 0) return;
            System.Array.Sort(_dueScratch, 0, dueCount);
            for (int i = 0; i < dueCount; i++) FireIntent(_dueScratch[i], tick);
        }

        private void FireIntent(int slot, int tick)
        {
            // The intent becomes pending and the next window is armed at once, so a busy person
            // keeps the schedule going. People outside act immediately, because UpdatePerson only
            // runs for people inside.
            if (!IsAlive(slot)) return;
            IntentKind intent = (IntentKind)_wheelIntent[slot];
            _pendingIntent[slot] = (byte)intent;
            _pendingWin[slot] = _wheelWin[slot];
            TryScheduleNext(slot, tick, false);
            if (!Has(slot, FInTower)) ConsumePending(slot, tick);
        }

        /// Arm the next occurrence of the person's template. Days are tried in
        /// ascending order (up to three ahead) so the first window at/after
        /// fromTick wins; within a day, ties go to the lowest window index.
        /// allowNow (spawn) lets a window that is already open fire at fromTick;
        /// otherwise a window exactly at fromTick is skipped so it never re-fires.
        private bool TryScheduleNext(int slot, int fromTick, bool allowNow)
        {
            int tmpl = _tmpl[slot];
            if (tmpl == 255) return false;
            // The key is the slot id, so jitter differs per person but repeats on replay.
            ulong key = (uint)(slot + 1);
            int firstDay = fromTick / SimTime.TicksPerDay;
            for (int dayOffset = 0; dayOffset <= 3; dayOffset++)
            {
                int day = firstDay + dayOffset;
                int dayBase = day * SimTime.TicksPerDay;
                var kind = day % 3 == 2 ? DayKind.Weekend : DayKind.Weekday;
                var windows = _schedules.Windows(tmpl, kind);
                int bestDue = int.MaxValue;
                int bestWin = -1;
                for (int i = 0; i < windows.Length; i++)
                {
                    var w = windows[i];
                    int jitter = w.Length <= 1 ? 0 : DetMix.Below(_seed, key, DetMix.Key(day, i, 1045991u), w.Length);
                    int t = dayBase + w.Start + jitter;
                    if (t < fromTick || (!allowNow && t == fromTick))
                    {
                        // With allowNow, a window already open whose jittered start has passed
                        // fires at fromTick, e.g. window 100..160 with jitter 10 at fromTick 120
                        // gives 120 instead of being skipped.
                        if (allowNow && fromTick >= dayBase + w.Start && fromTick < dayBase + w.End) t = fromTick;
                        else continue;
                    }
                    // Strict < plus ascending window index = earliest time, lowest index on ties.
                    if (t < bestDue || (t == bestDue && i < bestWin)) { bestDue = t; bestWin = i; }
                }
                // The first day with any usable window wins, so a later day never displaces
                // today's windows.
                if (bestWin >= 0)
                {
                    WheelInsert(slot, bestDue, windows[bestWin].Intent, bestWin);
                    return true;
                }
            }
            return false;
        }

        private bool IsStableForIntent(int slot)
        {
            if (Has(slot, FJourney)) return false;
            if (_goal[slot] != (byte)JourneyGoal.None) return false;
            var act = (ActivityKind)_activity[slot];
            return act == ActivityKind.Idle || act == ActivityKind.AtFacility
                || act == ActivityKind.Working || act == ActivityKind.Sleeping;
        }

        private void ConsumePending(int slot, int tick)
        {
            // Pending fields are cleared before executing, so an intent that replans or despawns
            // cannot run twice; _lastWin keeps the window index for the dwell draws in
            // ArriveAtGoal.
            IntentKind intent = (IntentKind)_pendingIntent[slot];
            if (intent == IntentKind.None) return;
            _pendingIntent[slot] = (byte)IntentKind.None;
            _lastWin[slot] = _pendingWin[slot];
            _pendingWin[slot] = 255;
            ExecuteIntent(slot, intent, tick);
        }

        /// Carry out an intent; target facilities are re-validated at plan time.
        private void ExecuteIntent(int slot, IntentKind intent, int tick)
        {
            switch (intent)
            {
                case IntentKind.ArriveWork:
                case IntentKind.Shift:
                {
                    // Work goes to the anchor, else the home; people outside first enter at their
                    // stored entrance.
                    int wf = _anchor[slot] != 0 ? _anchor[slot] : _home[slot];
                    if (wf == 0) break;
                    if (!Has(slot, FInTower)) EnterTower(slot, tick);
                    if (Has(slot, FVisitOpen) && _curFac[slot] == wf)
                    { _activity[slot] = (byte)ActivityKind.Working; break; } // already at work
                    if (Has(slot, FVisitOpen)) EndVisit(slot);
                    PlanToFacility(slot, wf, JourneyGoal.WorkAtAnchor, VisitPurpose.Work, tick);
                    break;
                }

                case IntentKind.Lunch:
                {
                    if (!Has(slot, FInTower)) break;
                    var food = _world.Facilities.FindNearestOpen(FacilityCategoryMask.Food, _floor[slot], CellInt(slot), (PersonClass)_cls[slot]);
                    // No open food: stress rises by AbandonLiteStress and the person stays where
                    // they are.
                    if (food.IsNone) { AddStress(slot, AbandonLiteStress); break; }
                    if (Has(slot, FVisitOpen)) EndVisit(slot);
                    PlanToFacility(slot, food.Value, JourneyGoal.EatThenReturn, VisitPurpose.Meal, tick);
                    break;
                }

                case IntentKind.Depart:
                case IntentKind.DepartHome:
                {
                    if (!Has(slot, FInTower)) break;
                    if (Has(slot, FVisitOpen)) EndVisit(slot);
                    // Leaving for the day keeps the person alive outside the tower through
                    // ExitStay.
                    PlanExit(slot, JourneyGoal.ExitStay, DespawnReason.LeftTower);
                    break;
                }

                case IntentKind.CheckIn:
                case IntentKind.ReturnHome:
                {
                    // Home is the home facility, else the anchor.
                    int hf = _home[slot] != 0 ? _home[slot] : _anchor[slot];
                    if (hf == 0) break;
                    if (!Has(slot, FInTower)) EnterTower(slot, tick);
                    VisitPurpose purpose = intent == IntentKind.CheckIn ? VisitPurpose.HotelStay : VisitPurpose.Living;
                    if (Has(slot, FVisitOpen) && _curFac[slot] == hf)
                    { _activity[slot] = (byte)ActivityKind.Sleeping; break; } // already home
                    if (Has(slot, FVisitOpen)) EndVisit(slot);
                    PlanToFacility(slot, hf, JourneyGoal.GoHomeSleep, purpose, tick);
                    break;
                }

                case IntentKind.CheckOut:
                {
                    // A check-out while outside removes the person at once; inside, they walk out
                    // first and despawn at the lobby.
                    if (!Has(slot, FInTower))
                    { DespawnSlot(slot, DespawnReason.CheckedOut); break; }
                    if (Has(slot, FVisitOpen)) EndVisit(slot);
                    PlanExit(slot, JourneyGoal.ExitDespawn, DespawnReason.CheckedOut);
                    break;
                }

                case IntentKind.Leisure:
                {
                    if (!Has(slot, FInTower)) EnterTower(slot, tick);
                    var dest = _world.Facilities.FindNearestOpen(
                        FacilityCategoryMask.Food | FacilityCategoryMask.Shop | FacilityCategoryMask.Entertainment,
                        _floor[slot], CellInt(slot), (PersonClass)_cls[slot]);
                    // With nothing open the person stays inside, even if they entered just now.
                    if (dest.IsNone) break;
                    if (Has(slot, FVisitOpen)) EndVisit(slot);
                    PlanToFacility(slot, dest.Value, JourneyGoal.LeisureThenHome, VisitPurpose.Shopping, tick);
                    break;
                }

                case IntentKind.Shop:
                case IntentKind.Dine:
                {
                    if (!Has(slot, FInTower)) EnterTower(slot, tick);
                    int target = _anchor[slot];
                    if (target == 0)
                    {
                        FacilityCategoryMask cat = intent == IntentKind.Dine ? FacilityCategoryMask.Food
                            : FacilityCategoryMask.Shop | FacilityCategoryMask.Entertainment;
                        target = _world.Facilities.FindNearestOpen(cat, _floor[slot], CellInt(slot), (PersonClass)_cls[slot]).Value;
                    }
                    if (target == 0) { DespawnSlot(slot, DespawnReason.LeftTower); break; } // nowhere to go
                    if ((Archetype)_arch[slot] == Archetype.Theatergoer
                        && _world.Facilities.TryGet(new FacilityId(target), out FacilityState venue))
                    {
                        // Theatergoers head to the venue's top floor at its middle cell, e.g.
                        // Floor 5 with HeightFloors 3 targets floor 7.
                        int vTop = venue.Floor + (venue.HeightFloors > 1 ? venue.HeightFloors - 1 : 0);
                        PlanTo(slot, vTop, venue.Cell + venue.WidthCells / 2, JourneyGoal.TheaterShow, target, VisitPurpose.Movie,
                               DespawnReason.LeftTower, false);
                        break;
                    }
                    VisitPurpose purpose = intent == IntentKind.Dine ? VisitPurpose.Dinner : VisitPurposeFor((Archetype)_arch[slot]);
                    PlanToFacility(slot, target, JourneyGoal.VisitThenExit, purpose, tick);
                    break;
                }
            }
        }

        private static VisitPurpose VisitPurposeFor(Archetype arch)
        {
            switch (arch)
            {
                case Archetype.Theatergoer: return VisitPurpose.Movie;
                case Archetype.PartyGuest: return VisitPurpose.Party;
                case Archetype.Diner: return VisitPurpose.Dinner;
                default: return VisitPurpose.Shopping; // shoppers and plain visitors window-shop
            }
        }

        // ===== Facility visits =====

        private void EnterTower(int slot, int tick)
        {
            // The recovered stress is written back before rejoining the in-tower sum, so outside
            // recovery is applied once; the person reappears at their stored entrance.
            _stress[slot] = EffectiveStress(slot);
            OutStressedRemove(slot);
            SetFlag(slot, FInTower);
            _dStressIn += _stress[slot];
            ActiveAdd(slot);
            _floor[slot] = _entryFloor[slot];
            _cellRaw[slot] = Fix32.FromInt(_entryCell[slot]).Raw;
            _activity[slot] = (byte)ActivityKind.Idle;
        }

        private void LeaveTower(int slot, int tick)
        {
            // Only people still carrying stress join _outStressed; their recovery is then computed
            // lazily from _outSince.
            if (Has(slot, FVisitOpen)) EndVisit(slot);
            ClearFlag(slot, FInTower);
            _dStressIn -= _stress[slot];
            if (_stress[slot] > 0) OutStressedAdd(slot);
            ActiveRemove(slot);
            _activity[slot] = (byte)ActivityKind.Idle;
            _outSince[slot] = tick;
            _floor[slot] = _entryFloor[slot];
            _cellRaw[slot] = Fix32.FromInt(_entryCell[slot]).Raw;
            ClearJourney(slot);
        }

        private void StartVisit(int slot, int fac, VisitPurpose purpose)
        {
            // Facility 0 starts nothing, so FVisitOpen is never set without a facility.
            if (fac == 0) return;
            _world.Facilities.OnVisitStart(new FacilityId(fac), new PersonId(slot + 1), purpose);
            _curFac[slot] = fac;
            SetFlag(slot, FVisitOpen);
            FacOccupantsAdd(fac, 1);
        }

        private void EndVisit(int slot)
        {
            if (!Has(slot, FVisitOpen)) return;
            int fac = _curFac[slot];
            _world.Facilities.OnVisitEnd(new FacilityId(fac), new PersonId(slot + 1), _stress[slot]);
            FacOccupantsAdd(fac, -1);
            ClearFlag(slot, FVisitOpen);
            _curFac[slot] = 0;
        }

        private void PlanToFacility(int slot, int fac, JourneyGoal goal, VisitPurpose purpose, int tick)
        {
            // A vanished target despawns a visit-then-exit person and otherwise just leaves them
            // idle.
            if (!TryFacilityTarget(fac, out int floor, out int cell))
            {
                if (goal == JourneyGoal.VisitThenExit) { DespawnSlot(slot, DespawnReason.LeftTower); return; }
                IdleStop(slot);
                return;
            }
            PlanTo(slot, floor, cell, goal, fac, purpose, DespawnReason.LeftTower, false);
        }

        /// Exit journeys end at the stored entrance cell clamped into the lobby's footprint.
        private void PlanExit(int slot, JourneyGoal goal, DespawnReason reason)
        {
            // Clamped into the lobby's cells, e.g. stored cell 3 with lobby 5..15 becomes 5 and
            // cell 20 becomes 14.
            int cell = _entryCell[slot];
            if (_world.Facilities.TryGetLobbyRange(0, out int lo, out int hi) && hi > lo)
            {
                if (cell < lo) cell = lo; else if (cell >= hi) cell = hi - 1;
            }
            PlanTo(slot, 0, cell, goal, 0, VisitPurpose.TransitPass, reason, false);
        }

        private void PlanTo(int slot, int destFloor, int destCell, JourneyGoal goal, int goalFac,
            VisitPurpose purpose, DespawnReason reason, bool keepRetried)
        {
            // Goal and destination are stored first, so arrival, replans after a transit change
            // and pickup retries can all rebuild the same trip.
            _goal[slot] = (byte)goal;
            _goalFac[slot] = goalFac;
            _goalPurpose[slot] = (byte)purpose;
            _goalReason[slot] = (byte)reason;
            _destFloor[slot] = destFloor;
            _destCell[slot] = destCell;

            // Already at the destination: arrive now without a journey.
            if (_floor[slot] == destFloor && CellInt(slot) == destCell)
            { ClearJourney(slot); ArriveAtGoal(slot); return; }

            if (_cls[slot] == (byte)PersonClass.Security)
            {
                BuildSecurityJourney(slot, destFloor, destCell);
                SetFlag(slot, FJourney);
                // keepRetried carries a spent retry across a replan, so a second pickup failure
                // abandons.
                if (!keepRetried) ClearFlag(slot, FRetried);
                _legIdx[slot] = 0; _legTicks[slot] = LegNotStarted;
                _activity[slot] = (byte)ActivityKind.Idle;
                return;
            }

            var req = new JourneyRequest(_floor[slot], CellInt(slot), destFloor, destCell, (PersonClass)_cls[slot]);
            if (!_world.Transit.TryPlanJourney(in req, ref _journey[slot]))
            {
                OnPlanFailed(slot, goal, reason);
                return;
            }
            SetFlag(slot, FJourney);
            if (!keepRetried) ClearFlag(slot, FRetried);
            _legIdx[slot] = 0; _legTicks[slot] = LegNotStarted;
            _activity[slot] = (byte)ActivityKind.Idle;
        }

        /// Fixed security route: walk to cell 0 on the current floor, take the
        /// emergency stairs across all intervening floors, walk to the destination.
        private void BuildSecurityJourney(int slot, int destFloor, int destCell)
        {
            // Up to 3 legs, e.g. floor 2 cell 6 to floor 5 cell 4 with 2 walk ticks per cell and
            // 10 stair ticks per floor gives walk 12, stairs 30, walk 8, total 50. The stair leg
            // is at least 1 tick, and the current transit version is stamped so JourneyStep does
            // not replan it.
            ref Journey j = ref _journey[slot];
            j.Clear();
            j.EnsureCapacity(3);
            int n = 0;
            int floor = _floor[slot];
            int cell = CellInt(slot);
            int ticksPerCell = _bal.WalkTicksPerCell;
            if (floor == destFloor)
            {
                j.Legs[n++] = JourneyLeg.Walk(floor, cell, destCell, System.Math.Abs(destCell - cell) * ticksPerCell);
            }
            else
            {
                if (cell != 0)
                    j.Legs[n++] = JourneyLeg.Walk(floor, cell, 0, cell * ticksPerCell);
                int flights = System.Math.Abs(destFloor - floor);
                int eta = flights * _bal.EmergencyStairTicksPerFloor;
                j.Legs[n++] = new JourneyLeg(LegKind.EmergencyExit, ShaftId.None, TransitPieceId.None,
                    floor, destFloor, 0, 0, eta < 1 ? 1 : eta);
                if (destCell != 0)
                    j.Legs[n++] = JourneyLeg.Walk(destFloor, 0, destCell, destCell * ticksPerCell);
            }
            j.LegCount = n;
            int total = 0;
            for (int i = 0; i < n; i++) total += j.Legs[i].EstTicks;
            j.TotalEstTicks = total;
            j.TransitVersion = _world.Transit.TransitVersion;
        }

        private void OnPlanFailed(int slot, JourneyGoal goal, DespawnReason reason)
        {
            // Exiting people whose plan fails despawn in place, returning people stop idle, and
            // every other goal abandons.
            ClearJourney(slot);
            switch (goal)
            {
                case JourneyGoal.ExitDespawn:
                    DespawnSlot(slot, reason);
                    break;
                case JourneyGoal.ReturnIdle:
                    IdleStop(slot);
                    break;
                default:
                    Abandon(slot);
                    break;
            }
        }

        private void ClearJourney(int slot)
        {
            ClearFlag(slot, FJourney);
            _legIdx[slot] = 0;
            _legTicks[slot] = LegNotStarted;
        }

        private void IdleStop(int slot)
        {
            _goal[slot] = (byte)JourneyGoal.None;
            _activity[slot] = (byte)ActivityKind.Idle;
        }

        private void AddStress(int slot, int amount)
        {
            // Clamped into 0..MaxStress; only the actual change reaches the in-tower sum, and only
            // while the person is inside.
            int s = _stress[slot] + amount;
            if (s > _bal.MaxStress) s = _bal.MaxStress;
            if (s < 0) s = 0;
            if (Has(slot, FInTower)) _dStressIn += s - _stress[slot];
            _stress[slot] = s;
        }

        private void Abandon(int slot)
        {
            // Adds the spike, then at or above either the leave or the angry threshold the person
            // exits and despawns; otherwise they go to home, else anchor, or idle when neither is
            // set.
            ClearJourney(slot);
            AddStress(slot, _bal.AbandonStressSpike);
            if (_stress[slot] >= _bal.LeaveTowerStress || _stress[slot] >= _bal.AngryThreshold)
            {
                PlanExit(slot, JourneyGoal.ExitDespawn, DespawnReason.AbandonedAngry);
                return;
            }
            int hf = _home[slot] != 0 ? _home[slot] : _anchor[slot];
            if (hf == 0) { IdleStop(slot); return; }
            if (Has(slot, FVisitOpen) && _curFac[slot] == hf)
            { _goal[slot] = (byte)JourneyGoal.None; _activity[slot] = (byte)ActivityKind.AtFacility; return; }
            PlanToFacility(slot, hf, JourneyGoal.ReturnIdle, DefaultPurpose((Archetype)_arch[slot]), _world.Tick);
        }

        private static VisitPurpose DefaultPurpose(Archetype arch)
        {
            switch (arch)
            {
                case Archetype.OfficeWorker: return VisitPurpose.Work;
                case Archetype.HotelGuest: return VisitPurpose.HotelStay;
                case Archetype.Resident: return VisitPurpose.Living;
                case Archetype.Housekeeper:
                case Archetype.SecurityGuard:
                case Archetype.MedicalStaff: return VisitPurpose.Work;
                default: return VisitPurpose.Shopping;
            }
        }

        // ===== Elevator pickup lifecycle =====

        private void HandlePickupFailure(int slot)
        {
            // The first failure replans the same trip with keepRetried, so FRetried stays set; a
            // second failure abandons.
            if (!Has(slot, FRetried))
            {
                SetFlag(slot, FRetried);
                JourneyGoal goal = (JourneyGoal)_goal[slot];
                PlanTo(slot, _destFloor[slot], _destCell[slot], goal, _goalFac[slot],
                    (VisitPurpose)_goalPurpose[slot], (DespawnReason)_goalReason[slot], true);
                return;
            }
            Abandon(slot);
        }

        // ===== Per-tick person updates =====

        private void UpdateActivePeople(int tick)
        {
            // Iterates a snapshot because updates add and remove slots from _active; people who
            // left or died earlier in the pass are skipped.
            int n = _active.Count;
            if (_iterScratch.Length < n) System.Array.Resize(ref _iterScratch, System.Math.Max(n, _iterScratch.Length * 2));
            for (int i = 0; i < n; i++) _iterScratch[i] = _active[i];
            for (int ai = 0; ai < n; ai++)
            {
                int slot = _iterScratch[ai];
                if (!IsAlive(slot) || !Has(slot, FInTower)) continue;
                UpdatePerson(slot, tick);
            }
        }

        private void UpdatePerson(int slot, int tick)
        {
            var activity = (ActivityKind)_activity[slot];

            // Evicted while riding: exit once off the car.
            if (Has(slot, FExitAfterRide) && activity != ActivityKind.RidingElevator)
            {
                ClearFlag(slot, FExitAfterRide);
                ClearJourney(slot);
                PlanExit(slot, JourneyGoal.ExitDespawn, (DespawnReason)_goalReason[slot]);
                if (!IsAlive(slot) || !Has(slot, FInTower)) return;
                activity = (ActivityKind)_activity[slot];
            }

            // Deferred pickup-rejection handling (retry once, then abandon).
            if (Has(slot, FPickupFailed))
            {
                ClearFlag(slot, FPickupFailed);
                HandlePickupFailure(slot);
                if (!IsAlive(slot) || !Has(slot, FInTower)) return; // abandoned to EXIT and despawned
                activity = (ActivityKind)_activity[slot];
            }

            switch (activity)
            {
                case ActivityKind.WaitingElevator:
                    // Each waiting tick adds WaitStressPerTick; past AbandonWaitTicks the pickup
                    // is withdrawn and the person abandons.
                    AddStress(slot, _bal.WaitStressPerTick);
                    _waitTicks[slot]++;
                    if (_waitTicks[slot] > _bal.AbandonWaitTicks)
                    { CancelActiveTransitLeg(slot); Abandon(slot); return; }
                    break;
                case ActivityKind.RidingElevator:
                {
                    _rideTicks[slot]++;
                    // Ride, walk and stair stress add 1 point every divisor ticks with a byte
                    // counter, e.g. divisor 5 adds 1 on every fifth tick.
                    if (++_rideRem[slot] >= _bal.RideStressTickDivisor) { _rideRem[slot] = 0; AddStress(slot, 1); }
                    break;
                }
                case ActivityKind.Walking:
                    if (++_walkRem[slot] >= _bal.WalkStressTickDivisor) { _walkRem[slot] = 0; AddStress(slot, 1); }
                    break;
                case ActivityKind.OnStairs:
                    if (++_stairRem[slot] >= _bal.StairStressTickDivisor) { _stairRem[slot] = 0; AddStress(slot, 1); }
                    break;
                case ActivityKind.AtFacility:
                case ActivityKind.Sleeping:
                case ActivityKind.Working:
                    // Stress recovers only while settled at a facility, sleeping or working.
                    if (_stress[slot] > 0) AddStress(slot, -_bal.RecoveryPerTick);
                    break;
            }

            // Deferred intent (no overlapping journeys), then journey progress.
            if (_pendingIntent[slot] != (byte)IntentKind.None && IsStableForIntent(slot))
            {
                ConsumePending(slot, tick);
                if (!IsAlive(slot) || !Has(slot, FInTower)) return;
            }
            if (Has(slot, FJourney)) { JourneyStep(slot, tick); return; }

            var act = (ActivityKind)_activity[slot];
            // Timed dwells end at the absolute tick stored in _timer; Working ends this way only
            // on a service visit, so ordinary work lasts until an intent moves the person.
            if ((act == ActivityKind.Eating || act == ActivityKind.Shopping
                 || (act == ActivityKind.Working && _goal[slot] == (byte)JourneyGoal.ServiceVisit)) && tick >= _timer[slot])
                EndDwell(slot, tick);
        }

        /// Timed dwell complete: the visit ends and the goal decides where to go next.
        private void EndDwell(int slot, int tick)
        {
            // The goal is read and cleared before the visit ends and the next plan starts.
            var goal = (JourneyGoal)_goal[slot];
            int goalFac = _goalFac[slot];
            _goal[slot] = (byte)JourneyGoal.None;
            EndVisit(slot);
            switch (goal)
            {
                case JourneyGoal.EatThenReturn:
                {
                    int wf = _anchor[slot] != 0 ? _anchor[slot] : _home[slot];
                    if (wf == 0) { IdleStop(slot); break; }
                    PlanToFacility(slot, wf, JourneyGoal.WorkAtAnchor, VisitPurpose.Work, tick);
                    break;
                }
                case JourneyGoal.VisitThenExit:
                    PlanExit(slot, JourneyGoal.ExitDespawn, DespawnReason.LeftTower);
                    break;
                case JourneyGoal.LeisureThenHome:
                {
                    int hf = _home[slot] != 0 ? _home[slot] : _anchor[slot];
                    if (hf == 0) { IdleStop(slot); break; }
                    PlanToFacility(slot, hf, JourneyGoal.GoHomeSleep, DefaultPurpose((Archetype)_arch[slot]), tick);
                    break;
                }
                case JourneyGoal.ServiceVisit:
                {
                    int wf = _home[slot] != 0 ? _home[slot] : _anchor[slot];
                    if (wf == 0) { IdleStop(slot); break; }
                    PlanToFacility(slot, wf, JourneyGoal.WorkAtAnchor, VisitPurpose.Work, tick);
                    break;
                }
                case JourneyGoal.TheaterShow:
                    EndShow(slot, goalFac, tick);
                    break;
                default:
                    IdleStop(slot);
                    break;
            }
        }

        /// Show finished: most visitors (60%) go on to open food/retail, then
        /// everyone leaves through the lobby.
        private void EndShow(int slot, int venueFac, int tick)
        {
            // The person is moved to the venue's base floor first, since the show was watched from
            // its top floor.
            if (venueFac != 0 && _world.Facilities.TryGet(new FacilityId(venueFac), out FacilityState venue))
                _floor[slot] = venue.Floor;
            ulong key = (uint)(slot + 1);
            // A draw below 100 keyed by seed and slot; values under 60 go on to food or a shop if
            // one is open.
            if (DetMix.Below(_seed, key, 11501093ul, 100) < 60)
            {
                var next = _world.Facilities.FindNearestOpen(FacilityCategoryMask.Food | FacilityCategoryMask.Shop, _floor[slot], CellInt(slot), (PersonClass)_cls[slot]);
                if (!next.IsNone)
                {
                    PlanToFacility(slot, next.Value, JourneyGoal.VisitThenExit, PostShowPurpose(next.Value), tick);
                    return;
                }
            }
            PlanExit(slot, JourneyGoal.ExitDespawn, DespawnReason.LeftTower);
        }

        private VisitPurpose PostShowPurpose(int facId)
        {
            if (_world.Facilities.TryGet(new FacilityId(facId), out FacilityState f))
            {
                // Food facilities give Meal, anything else gives Shopping; the kind index is
                // range-checked against the catalog first.
                int ci = f.Kind.Index;
                if (ci >= 0 && ci < _world.Catalog.Count
                    && (_world.Catalog.Get(f.Kind).Category & FacilityCategoryMask.Food) != 0)
                    return VisitPurpose.Meal;
            }
            return VisitPurpose.Shopping;
        }

        // ===== Journey execution =====

        private void JourneyStep(int slot, int tick)
        {
            // Runs legs until one needs time, so zero-length legs pass in the same tick; safety
            // caps the loop at legs plus 2.
            ref Journey journey = ref _journey[slot];
            int safety = journey.LegCount + 2;
            while (safety-- > 0)
            {
                if (_legIdx[slot] >= journey.LegCount)
                {
                    ClearJourney(slot);
                    ArriveAtGoal(slot);
                    return;
                }
                JourneyLeg leg = journey.Legs[_legIdx[slot]];
                if (_legTicks[slot] == LegNotStarted)
                {
                    // The version is checked only when a leg starts, so a leg already under way
                    // finishes on its old plan.
                    if (journey.TransitVersion != _world.Transit.TransitVersion)
                    {
                        // Transit changed since planning: re-plan the whole journey.
                        PlanTo(slot, _destFloor[slot], _destCell[slot], (JourneyGoal)_goal[slot], _goalFac[slot],
                               (VisitPurpose)_goalPurpose[slot], (DespawnReason)_goalReason[slot], Has(slot, FRetried));
                        return;
                    }
                    if (!StartLeg(slot, in leg)) return;
                }
                else
                {
                    if (!ProgressLeg(slot, in leg)) return;
                }
            }
        }

        /// A leg at t=0. Returns true if the leg completes this tick (zero-length).
        private bool StartLeg(int slot, in JourneyLeg leg)
        {
            // Returning true means the leg is already done and the next one can start this tick.
            switch (leg.Kind)
            {
                case LegKind.Walk:
                    // A walk is done only when the raw position is exactly on the target cell, not
                    // merely rounded to it.
                    if (CellInt(slot) == leg.ToCell && _cellRaw[slot] == Fix32.FromInt(leg.ToCell).Raw)
                        return CompleteLeg(slot, in leg);
                    _activity[slot] = (byte)ActivityKind.Walking;
                    _legTicks[slot] = 0;
                    return false;

                case LegKind.Stairs:
                case LegKind.Escalator:
                    if (leg.ToFloor - leg.FromFloor == 0) return CompleteLeg(slot, in leg);
                    _activity[slot] = leg.Kind == LegKind.Stairs ? (byte)ActivityKind.OnStairs : (byte)ActivityKind.OnEscalator;
                    _legTicks[slot] = 0;
                    return false;

                case LegKind.Elevator:
                {
                    if (leg.FromFloor == leg.ToFloor) return CompleteLeg(slot, in leg);
                    VDir dir = leg.ToFloor > leg.FromFloor ? VDir.Up : VDir.Down;
                    // A refused pickup goes straight to retry-or-abandon.
                    if (!_world.Transit.RequestPickup(new PersonId(slot + 1), leg.Shaft, leg.FromFloor, dir, leg.ToFloor))
                    { HandlePickupFailure(slot); return false; }
                    _activity[slot] = (byte)ActivityKind.WaitingElevator;
                    _waitTicks[slot] = 0;
                    _legTicks[slot] = 0;
                    return false;
                }

                case LegKind.EmergencyExit:
                    if (leg.EstTicks <= 0) return CompleteLeg(slot, in leg);
                    _activity[slot] = (byte)ActivityKind.Evacuating;
                    _legTicks[slot] = 0;
                    return false;
            }
            return CompleteLeg(slot, in leg);
        }

        /// Advance a timed leg by one tick; returns true when it completes this tick.
        private bool ProgressLeg(int slot, in JourneyLeg leg)
        {
            switch (leg.Kind)
            {
                case LegKind.Walk:
                {
                    // Moves by _walkStep toward the target without passing it, e.g. a quarter-cell
                    // step crosses 2 cells in 8 ticks.
                    Fix32 cur = Fix32.FromRaw(_cellRaw[slot]);
                    Fix32 target = Fix32.FromInt(leg.ToCell);
                    cur = Fix32.MoveToward(cur, target, _walkStep);
                    _cellRaw[slot] = cur.Raw;
                    _legTicks[slot]++;
                    return cur == target && CompleteLeg(slot, in leg);
                }

                case LegKind.Stairs:
                case LegKind.Escalator:
                {
                    // The floor changes once per full per-floor period, e.g. 3 floors at 4 ticks
                    // each change at ticks 4, 8 and 12 and complete at 12.
                    int per = leg.Kind == LegKind.Stairs ? _bal.StairTicksPerFloor : _bal.EscalatorTicksPerFloor;
                    if (per <= 0) per = 1;
                    int total = System.Math.Abs(leg.ToFloor - leg.FromFloor);
                    int dir = leg.ToFloor > leg.FromFloor ? 1 : -1;
                    int t = ++_legTicks[slot];
                    int floorsDone = t / per;
                    if (floorsDone > total) floorsDone = total;
                    _floor[slot] = leg.FromFloor + dir * floorsDone;
                    return t >= total * per && CompleteLeg(slot, in leg);
                }

                case LegKind.EmergencyExit:
                    return ++_legTicks[slot] >= leg.EstTicks && CompleteLeg(slot, in leg);

                case LegKind.Elevator:
                    return false; // boarding is event-driven (OnBoarded/OnAlighted)
            }
            return CompleteLeg(slot, in leg);
        }

        private bool CompleteLeg(int slot, in JourneyLeg leg)
        {
            // Position snaps to the leg's end and the next leg is marked not started.
            _floor[slot] = leg.ToFloor;
            _cellRaw[slot] = Fix32.FromInt(leg.ToCell).Raw;
            _legIdx[slot]++;
            _legTicks[slot] = LegNotStarted;
            return true;
        }

        private void ArriveAtGoal(int slot)
        {
            var goal = (JourneyGoal)_goal[slot];
            switch (goal)
            {
                case JourneyGoal.WorkAtAnchor:
                    StartVisit(slot, _goalFac[slot], (VisitPurpose)_goalPurpose[slot]);
                    _activity[slot] = (byte)ActivityKind.Working;
                    _goal[slot] = (byte)JourneyGoal.None;
                    break;

                case JourneyGoal.EatThenReturn:
                    StartVisit(slot, _goalFac[slot], (VisitPurpose)_goalPurpose[slot]);
                    _activity[slot] = (byte)ActivityKind.Eating;
                    // The meal ends at an absolute tick 40 to 80 ahead, drawn from seed, slot, day
                    // and the window that caused the trip.
                    _timer[slot] = _world.Tick + DetMix.Range(_seed, (uint)(slot + 1), DetMix.Key(_world.Tick / SimTime.TicksPerDay, _lastWin[slot], 60029u), 40, 80);
                    break;

                case JourneyGoal.GoHomeSleep:
                    StartVisit(slot, _goalFac[slot], (VisitPurpose)_goalPurpose[slot]);
                    _activity[slot] = (byte)ActivityKind.Sleeping;
                    _goal[slot] = (byte)JourneyGoal.None;
                    break;

                case JourneyGoal.VisitThenExit:
                    StartVisit(slot, _goalFac[slot], (VisitPurpose)_goalPurpose[slot]);
                    bool quick = (VisitPurpose)_goalPurpose[slot] == VisitPurpose.Meal || (VisitPurpose)_goalPurpose[slot] == VisitPurpose.Dinner || (VisitPurpose)_goalPurpose[slot] == VisitPurpose.Snack;
                    _activity[slot] = quick ? (byte)ActivityKind.Eating : (byte)ActivityKind.Shopping;
                    // Parties dwell 180 to 220 ticks and other visits 60 to 120.
                    _timer[slot] = _world.Tick + (((VisitPurpose)_goalPurpose[slot] == VisitPurpose.Party)
                        ? DetMix.Range(_seed, (uint)(slot + 1), DetMix.Key(_world.Tick / SimTime.TicksPerDay, _lastWin[slot], 47703u), 180, 220)
                        : DetMix.Range(_seed, (uint)(slot + 1), DetMix.Key(_world.Tick / SimTime.TicksPerDay, _lastWin[slot], 56849u), 60, 120));
                    break;

                case JourneyGoal.ServiceVisit:
                    // Staff trip: service runs on a normal timed visit; then back to own desk.
                    StartVisit(slot, _goalFac[slot], (VisitPurpose)_goalPurpose[slot]);
                    _activity[slot] = (byte)ActivityKind.Working;
                    _timer[slot] = _world.Tick + _svcTicks[slot];
                    break;

                case JourneyGoal.TheaterShow:
                    StartVisit(slot, _goalFac[slot], VisitPurpose.Movie);
                    _activity[slot] = (byte)ActivityKind.Shopping;
                    // Shows last 150 ticks plus a draw below 30.
                    _timer[slot] = _world.Tick + 150
                        + DetMix.Below(_seed, (uint)(slot + 1), DetMix.Key(_world.Tick / SimTime.TicksPerDay, _lastWin[slot], 463783u), 30);
                    break;

                case JourneyGoal.LeisureThenHome:
                    StartVisit(slot, _goalFac[slot], (VisitPurpose)_goalPurpose[slot]);
                    _activity[slot] = (byte)ActivityKind.Shopping;
                    _timer[slot] = _world.Tick + DetMix.Range(_seed, (uint)(slot + 1), DetMix.Key(_world.Tick / SimTime.TicksPerDay, _lastWin[slot], 56849u), 60, 120);
                    break;

                case JourneyGoal.ExitStay:
                    LeaveTower(slot, _world.Tick);
                    _goal[slot] = (byte)JourneyGoal.None;
                    break;

                case JourneyGoal.ExitDespawn:
                    DespawnSlot(slot, (DespawnReason)_goalReason[slot]);
                    break;

                case JourneyGoal.ReturnIdle:
                    StartVisit(slot, _goalFac[slot], (VisitPurpose)_goalPurpose[slot]);
                    _activity[slot] = (byte)ActivityKind.AtFacility;
                    _goal[slot] = (byte)JourneyGoal.None;
                    break;

                default:
                    IdleStop(slot);
                    break;
            }
        }

        // ===== Period stat sampling (research only) =====

        /// Called at each period start: samples the stress of detailed people
        /// currently inside a facility into that facility's accumulator.
        private void SamplePeriodStats()
        {
            // One sample per visiting detailed person; cohorts are sampled only when they leave a
            // destination.
            for (int i = 0; i < _active.Count; i++)
            {
                int slot = _active[i];
                if (!Has(slot, FVisitOpen)) continue;
                FacStressSample(_curFac[slot], _stress[slot], 1);
            }
        }

        // ===== Elevator callbacks =====

        public void OnBoarded(PersonId p, ShaftId s, int carIndex, int boardFloor, int waitTicks)
        {
            // Stale callbacks are ignored: the person must be alive, waiting and on an elevator
            // leg of this shaft.
            int slot = p.Value - 1;
            if (!IsAlive(slot)) return;
            if ((ActivityKind)_activity[slot] != ActivityKind.WaitingElevator) return;
            if (!CurrentLegMatchesShaft(slot, s)) return;
            _activity[slot] = (byte)ActivityKind.RidingElevator;
            _rideTicks[slot] = 0;
            _rideRem[slot] = 0;
        }

        public void OnAlighted(PersonId p, ShaftId s, int floor, int rideTicks)
        {
            int slot = p.Value - 1;
            if (!IsAlive(slot)) return;
            if ((ActivityKind)_activity[slot] != ActivityKind.RidingElevator) return;
            if (!CurrentLegMatchesShaft(slot, s)) return;
            // The leg index advances here, so JourneyStep starts the next leg on the person's next
            // update.
            _floor[slot] = floor;
            ref Journey j = ref _journey[slot];
            int legIdx = _legIdx[slot];
            if (legIdx < j.LegCount) _cellRaw[slot] = Fix32.FromInt(j.Legs[legIdx].ToCell).Raw; // pin at the elevator cell
            _legIdx[slot] = legIdx + 1;
            _legTicks[slot] = LegNotStarted;
            _activity[slot] = (byte)ActivityKind.Idle;
        }

        public void OnPickupFailed(PersonId p, ShaftId s, int floor, PickupFailReason why)
        {
            int slot = p.Value - 1;
            if (!IsAlive(slot)) return;
            if ((ActivityKind)_activity[slot] != ActivityKind.WaitingElevator) return;
            if (!CurrentLegMatchesShaft(slot, s)) return;
            // Handling is deferred: the flag is processed on the person's next update.
            _activity[slot] = (byte)ActivityKind.Idle;
            _legTicks[slot] = LegNotStarted;
            SetFlag(slot, FPickupFailed);
        }

        private bool CurrentLegMatchesShaft(int slot, ShaftId s)
        {
            if (!Has(slot, FJourney)) return false;
            ref Journey j = ref _journey[slot];
            int legIdx = _legIdx[slot];
            return legIdx >= 0 && legIdx < j.LegCount
                && j.Legs[legIdx].Kind == LegKind.Elevator && j.Legs[legIdx].Shaft == s;
        }

        // ===== IPeopleSystem / ISimModule explicit interface members =====

        PersonId IPeopleSystem.Spawn(in PersonSpec spec) { return Spawn(in spec); }
        /// <summary>
        /// Explicit interface members forward to the public methods.
        /// </summary>
        void IPeopleSystem.SetFocus(in FocusRegion region) { SetFocus(in region); }
        void ISimModule.Tick(in TickContext ctx) { Tick(in ctx); }
        void ISimModule.TryApplyCommand(in SimCommand cmd, ref CommandResult result) { TryApplyCommand(in cmd, ref result); }
        void ISimModule.Contribute(RenderSnapshot snap, in SnapshotRequest req) { Contribute(snap, in req); }
    }
}
