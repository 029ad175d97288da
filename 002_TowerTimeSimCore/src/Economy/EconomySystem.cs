/*
 * Keeps the tower's money balance and files every credit and debit into a per-kind income and
 * expense tally for the running quarter. It pays daily customer income and quarterly rent, upkeep
 * and trade settlements from facility state, and ratchets a one-to-five star level. It also drives
 * a sorted list of random events, one of which is a fire that spreads between facilities. Each
 * tick runs in a fixed order: settlements on day or quarter boundaries, then the star check, then
 * arming at day start, then ticking active events. FireEvent reaches back into the ledger through
 * world.Economy.TryDebit. Both classes post to the shared world event log, which Contribute drains
 * into snapshot alerts through a cursor.
 */
using System;
using System.Collections.Generic;
using TowerTime.SimCore.Core;
using TowerTime.SimCore.Facilities;

namespace TowerTime.SimCore.Economy
{
    // -------------------------------------------------------------------
    // EconomySystem — the money book: the funds ledger, the quarterly
    // report, star rating, random events and the Trade Office contract
    // desk. Quarter end settles the trade desk before the report rolls
    // over.
    // -------------------------------------------------------------------
    public sealed class EconomySystem : IEconomySystem, ISimModule
    {
        /// <summary>
        /// Sizes the per-kind income-event array and bounds the report copy loop; both index by
        /// (byte)kind, so every TxKind value must be below 18.
        /// </summary>
        private const int TxKindCount = 18;
        /// <summary>
        /// Credits below this never post an IncomePosted event; 10000 qualifies, 9999 does not.
        /// </summary>
        private const long IncomeEventThreshold = 10000L;
        /// <summary>
        /// Caps how many alerts one snapshot receives; older surplus records are dropped, not
        /// deferred.
        /// </summary>
        private const int MaxAlertsPerSnapshot = 32;

        /// <summary>
        /// Set in Initialize. TryApplyCommand, WriteSave and ReadSave use _trade and _events
        /// without null checks, so Initialize must run first.
        /// </summary>
        private SimWorld _world;
        /// <summary>
        /// Null when world.Facilities is not a FacilitySystem; daily settlement and facility fees
        /// are then skipped, but shaft upkeep is still charged.
        /// </summary>
        private FacilitySystem _facilities;
        /// <summary>
        /// May go below zero, but only through ForceDebitInternal; TryDebit never overdraws.
        /// </summary>
        private long _funds;
        /// <summary>
        /// Only rises during RecomputeStars; ReadSave may restore any saved value.
        /// </summary>
        private int _star = 1;
        /// <summary>
        /// Latched: once true, the win notice is never posted again.
        /// </summary>
        private bool _towerRank;
        private bool _vipSatisfied;
        private TradeDesk _trade;
        /// <summary>
        /// Sequence number in the world event log of the first record not yet copied into a
        /// snapshot.
        /// </summary>
        private long _alertCursor;
        /// <summary>
        /// Both reports are fixed instances that are reset and refilled in place, so callers
        /// holding CurrentQuarter or LastQuarter keep seeing live data after a rollover.
        /// </summary>
        private readonly QuarterReport _current = new QuarterReport();
        private readonly QuarterReport _last = new QuarterReport();
        /// <summary>
        /// Day index of the last IncomePosted event for each TxKind; -1 means none yet.
        /// </summary>
        private readonly int[] _lastIncomeEventDay = new int[TxKindCount];
        /// <summary>
        /// Kept sorted by ordinal Id through RegisterEvent; arming, ticking, decision indexing and
        /// save keys all follow this order.
        /// </summary>
        private readonly List<IRandomEvent> _events = new List<IRandomEvent>();
        /// <summary>
        /// Reused buffer for Contribute, cleared each call.
        /// </summary>
        private readonly List<SimEventRecord> _alertScratch = new List<SimEventRecord>();

        /// <summary>
        /// Kind ids resolved once in Initialize and compared against facility kinds in settlement
        /// and the star check.
        /// </summary>
        private FacilityKindId _kSecurity;
        private FacilityKindId _kMedical;
        private FacilityKindId _kRecycling;
        private FacilityKindId _kSuite;
        private FacilityKindId _kCathedral;
        private FacilityKindId _kTheater;
        private FacilityKindId _kPartyHall;
        private FacilityKindId _kFastFood;
        private FacilityKindId _kShop;
        private FacilityKindId _kHousekeeping;
        private FacilityKindId _kHotelSingle;
        private FacilityKindId _kHotelTwin;

        public string Name => "economy";

        // -------- [Lifecycle] ----------------------------------------
        public void Initialize(SimWorld world)
        {
            _world = world;
            // The as-cast yields null for any other IFacilitySystem rather than throwing.
            _facilities = world.Facilities as FacilitySystem;

            // Starting funds: a non-negative override from the config wins;
            // otherwise the balance's starting grant applies.
            _funds = world.Config.StartingFundsOverride >= 0
                ? world.Config.StartingFundsOverride
                : world.Balance.StartingFunds;

            // Resets every piece of state, so Initialize can also restart a world that has already
            // run.
            _star = 1;
            _towerRank = false;
            _vipSatisfied = false;
            _current.Reset();
            _last.Reset();
            // -1 matches no day index, so the first large credit of each kind posts its event.
            for (int i = 0; i < _lastIncomeEventDay.Length; ++i) _lastIncomeEventDay[i] = -1;
            _alertCursor = 0;
            _events.Clear();

            // Facility kind ids looked up once.
            FacilityCatalog cat = world.Catalog;
            cat.TryFind("security", out _kSecurity);
            cat.TryFind("medical", out _kMedical);
            cat.TryFind("recycling", out _kRecycling);
            cat.TryFind("hotel_suite", out _kSuite);
            cat.TryFind("cathedral", out _kCathedral);
            cat.TryFind("theater", out _kTheater);
            cat.TryFind("partyhall", out _kPartyHall);
            cat.TryFind("fastfood", out _kFastFood);
            cat.TryFind("shop", out _kShop);
            cat.TryFind("housekeeping", out _kHousekeeping);
            cat.TryFind("hotel_single", out _kHotelSingle);
            cat.TryFind("hotel_twin", out _kHotelTwin);

            // The five concrete events. RegisterEvent keeps them in ordinal
            // id order, so arming is deterministic regardless of the order
            // they are registered in.
            RegisterEvent(new BombThreatEvent());
            RegisterEvent(new FireEvent());
            RegisterEvent(new HiddenTreasureEvent());
            RegisterEvent(new VipVisitEvent());
            RegisterEvent(new SantaFlybyEvent());

            // Built last, after the facility kinds and events are in place; the desk receives this
            // economy for its own postings.
            _trade = new TradeDesk(world, this, _facilities);
        }

        // -------- [Accessors] -------------------------------------
        public long Funds => _funds;

        public bool CanAfford(long amount)
        {
            // Carries no sign check: a negative amount reads as affordable whenever funds are at
            // least that amount.
            return amount <= _funds;
        }

        // Ledger path: classifies the transaction for the quarterly report.
        // A negative amount or one larger than the funds is refused.
        public bool TryDebit(long amount, TxKind kind, FacilityId src)
        {
            // A refused debit changes neither the funds nor the report.
            if (amount < 0)
            {
                return false;
            }
            if (amount > _funds)
            {
                return false;
            }
            // An exact match is allowed: funds 1000 minus 1000 leaves 0.
            _funds -= amount;
            _current.PostExpense(kind, amount);
            return true;
        }

        // Ledger path: classifies the transaction for the quarterly report.
        // The first credit of at least IncomeEventThreshold per kind each
        // day also posts an IncomePosted event.
        public void Credit(long amount, TxKind kind, FacilityId src)
        {
            // A negative credit is dropped silently; zero still reaches the report as a zero
            // posting.
            if (amount < 0)
            {
                return;
            }
            _funds += amount;
            _current.PostIncome(kind, amount);
            // Example: two 12000 FoodSales credits on one day post a single event for the first;
            // the next day's first one posts again.
            if (amount >= IncomeEventThreshold)
            {
                int dayIndex = _world.Time.DayIndex;
                if (_lastIncomeEventDay[(byte)kind] != dayIndex)
                {
                    _lastIncomeEventDay[(byte)kind] = dayIndex;
                    // The amount is clamped to fit the int event slot, so any credit above
                    // int.MaxValue shows as int.MaxValue.
                    _world.Events.Post(_world.Tick, SimEventKind.IncomePosted,
                        (byte)kind, ClampToInt(amount), 0);
                }
            }
        }

        // Unconditional debit; the funds may go negative.
        internal void ForceDebitInternal(long amount, TxKind kind)
        {
            // Zero or negative amounts are ignored, so a debit can never raise the funds.
            if (amount <= 0)
            {
                return;
            }
            // Example: funds 300 and fees 800 leave funds at -500.
            _funds -= amount;
            _current.PostExpense(kind, amount);
        }

        /// <summary>
        /// Only the upper bound is clamped; callers pass non-negative amounts.
        /// </summary>
        private static int ClampToInt(long v) => v > int.MaxValue ? int.MaxValue : (int)v;

        // -------------------------------------------------------------------
        // [Quarter report]
        // -------------------------------------------------------------------
        public QuarterReport CurrentQuarter => _current;

        public QuarterReport LastQuarter => _last;

        private void CopyReport(QuarterReport from, QuarterReport to)
        {
            // Clears the target first, then reposts only non-zero per-kind totals, so the copy
            // ends up with the same income and expense per kind as the source.
            to.Reset();
            for (int k = 0; k < TxKindCount; ++k)
            {
                TxKind kind = (TxKind)(byte)k;
                long income  = from.IncomeBy(kind);
                long expense = from.ExpenseBy(kind);
                if (income != 0)  to.PostIncome(kind, income);
                if (expense != 0) to.PostExpense(kind, expense);
            }
        }

        // -------- [Tick] --------------------------------------------
        public void Tick(in TickContext ctx)
        {
            // Tick 0 skips settlement because no earlier day exists. Daily income is settled
            // before the quarter closes on the same tick, so yesterday's takings fall into the
            // closing quarter.
            if (ctx.DayStart && ctx.Tick > 0)
            {
                SettleDaily();       // yesterday's customer income
            }
            if (ctx.QuarterStart && ctx.Tick > 0)
            {
                SettleQuarterly();   // maintenance, rent, trade settle, report rollover
            }
            else if (ctx.QuarterStart)
            {
                _trade.RebuildBoard();
            }

            // Runs after settlement so the rating sees the current tick's state.
            RecomputeStars();
            if (ctx.DayStart)
            {
                // Also runs at tick 0. An event armed here is ticked in the loop below within this
                // same tick.
                ArmEvents();         // events arm at the start of each day
            }
            for (int i = 0; i < _events.Count; ++i)
            {
                IRandomEvent e = _events[i];
                if (e.IsActive)
                {       // an active event ticks until it ends
                    e.Tick(_world, ctx);
                }
            }
        }

        // -------------------------------------------------------------------
        // [Daily settlement — each undamaged facility earns yesterday's
        // customers × its per-customer income. Party halls earn per party ×
        // capacity; food earns its rent tier rate when it has four
        // tiers; theaters scale by the film ticket percent.]
        // -------------------------------------------------------------------
        private void SettleDaily()
        {
            // Without a FacilitySystem there are no instances to walk, so no daily income is paid.
            if (_facilities == null)
            {
                return;
            }
            int n = _facilities.InstanceCountInternal;
            for (int i = 0; i < n; ++i)
            {
                FacilityInstance f = _facilities.InstanceAtInternal(i);
                if (f.IsDamaged)
                {
                    continue;       // a damaged facility earns nothing
                }

                FacilityId origin = new FacilityId(f.Id);
                // Party halls are matched by kind before any category test and always skip the
                // per-customer path. Example: 2 parties × capacity 50 × 100 per customer credits
                // 10000.
                if (f.Kind == _kPartyHall)
                {
                    if (f.PartiesYesterday > 0)
                    {
                        Credit((long)f.PartiesYesterday * f.Def.Capacity
                            * f.Def.IncomePerCustomer, TxKind.PartyIncome,
                            origin);
                    }
                    continue;
                }

                int cat = f.CatIndex;
                if (cat == Cat.Food && f.YesterdayCustomers > 0)
                {
                    // The rent tier table is used only when it has exactly four entries, indexed
                    // by RentTier; otherwise the plain per-customer rate applies.
                    long factor = f.Def.RentTiers.Length == 4 ? f.Def.RentTiers[(byte)f.RentTier] : f.Def.IncomePerCustomer;
                    // A zero or negative rate books nothing rather than a zero credit.
                    if (factor > 0)
                    {
                        Credit(factor * f.YesterdayCustomers,
                            TxKind.FoodSales, origin);
                    }
                }
                else if (f.Def.IncomePerCustomer > 0 && f.YesterdayCustomers > 0)
                {
                    long gross = f.Def.IncomePerCustomer;
                    if (f.Kind == _kTheater)
                    {
                        // Multiplies before dividing to keep precision; integer division still
                        // truncates: 300 × 80 / 100 = 240, while 99 × 50 / 100 = 49.
                        gross = gross * _facilities.FilmTicketPercent(f) / 100;
                    }
                    // Entertainment books as theater sales; every other non-party category books as
                    // food sales.
                    TxKind kind = cat == Cat.Entertainment ? TxKind.TheaterSales
                        : TxKind.FoodSales;
                    Credit(gross * f.YesterdayCustomers, kind, origin);
                }
            }
        }

        // -------------------------------------------------------------------
        // [Quarterly settlement — maintenance fees and leased office/shop
        // rent, shaft car upkeep, then the trade desk settles, the finished
        // tally becomes the last quarter and a fresh one starts.]
        // -------------------------------------------------------------------
        private void SettleQuarterly()
        {
            if (_facilities != null)
            {
                // Fees are collected into one total while rent is credited per facility as the
                // loop goes.
                long fees = 0;
                int n = _facilities.InstanceCountInternal;
                for (int i = 0; i < n; ++i)
                {
                    FacilityInstance f = _facilities.InstanceAtInternal(i);
                    if (f.IsDamaged)
                    {
                        continue;   // damaged facilities waive their fees
                    }
                    fees += f.Def.MaintPerQuarter;
                    // Rent is paid only for leased facilities with a four-entry tier table, and
                    // only offices and shops receive it.
                    if (f.Leased && f.Def.RentTiers.Length == 4)
                    {
                        int cat = f.CatIndex;
                        if (cat == Cat.Office)
                        {
                            Credit(f.Def.RentTiers[(byte)f.RentTier],
                                TxKind.OfficeRent, new FacilityId(f.Id));
                        }
                        else if (cat == Cat.Shop)
                        {
                            Credit(f.Def.RentTiers[(byte)f.RentTier],
                                TxKind.ShopRent, new FacilityId(f.Id));
                        }
                    }
                }
                // Cleaner wages join the facility fees, and the sum goes out as one Maintenance
                // expense.
                fees += _facilities.CleanerWageQuarterCostInternal();
                // A forced debit, so upkeep is charged even when it drives the funds negative.
                ForceDebitInternal(fees, TxKind.Maintenance);
            }
            // Shaft cars carry a fixed maintenance price each.
            IReadOnlyList<ShaftInfo> shafts = _world.Transit.Shafts;
            long totalCars = 0;
            for (int i = 0; i < shafts.Count; ++i)
            {
                totalCars += shafts[i].CarCount;
            }
            // Example: shafts with 2, 4 and 1 cars at 1000 per car charge 7000. This step runs
            // even without a FacilitySystem.
            ForceDebitInternal(totalCars * _world.Balance.ShaftMaintPerCarQuarter, TxKind.Maintenance);

            // The trade desk settles before the copy, so its postings belong to the quarter now
            // closing.
            _trade.SettleQuarter();

            // The finished tally becomes the last quarter, the running one starts empty, and then
            // fresh offers are posted.
            CopyReport(_current, _last);
            _current.Reset();
            _trade.RebuildBoard();
        }

        // -------------------------------------------------------------------
        // [Star rating]
        // -------------------------------------------------------------------
        public int StarLevel => _star;

        public bool TowerRank => _towerRank;

        public bool VipSatisfied => _vipSatisfied;

        internal void SetVipSatisfiedInternal(bool satisfied)
        {
            _vipSatisfied = satisfied;
        }

        public bool IsUnlocked(FacilityKindId kind)
        {
            // A none id or one past the catalog's end counts as locked rather than throwing.
            if (kind.IsNone || kind.Index >= _world.Catalog.Count)
            {
                return false;
            }
            // Example: a kind that needs 3 stars unlocks at star 3 and stays unlocked, since the
            // rating does not fall during play.
            return _world.Catalog.Get(kind).StarRequired <= _star;
        }

        private void RecomputeStars()
        {
            Balance bal = _world.Balance;
            IFacilitySystem fac = _world.Facilities;
            // Visitors count toward the rating alongside the star population.
            int pop = _world.People.StarPopulation
                + _world.People.Counts.Visitors;
            bool hasFoodOrShop = fac.CountOf(_kFastFood) + fac.CountOf(_kShop) >= 1;
            bool hasHotel = fac.CountOf(_kHotelSingle) + fac.CountOf(_kHotelTwin)
                           + fac.CountOf(_kSuite) >= 1;

            int next = 1;
            // Each level is tested only if the one below it passed. Example: enough population for
            // star 4 but no security office leaves the rating at 2.
            if (pop >= bal.PopForStar2 && hasFoodOrShop)
            {
                next = 2;
            }
            if (next == 2 && pop >= bal.PopForStar3
                && fac.CountOf(_kSecurity) >= 1 && fac.CountOf(_kHousekeeping) >= 1)
            {
                next = 3;
            }
            if (next == 3 && pop >= bal.PopForStar4
                && fac.CountOf(_kMedical) >= 1
                && fac.CountOf(_kRecycling) >= RecyclingDemand(pop, bal)
                && hasHotel)
            {
                next = 4;
            }
            if (next == 4 && pop >= bal.PopForStar5
                && fac.CountOf(_kSuite) >= 1 && _vipSatisfied)
            {
                next = 5;
            }

            // Monotone (no backsliding) + new-level notice.
            if (next > _star)
            {
                int old = _star;
                _star = next;
                _world.Events.Post(_world.Tick, SimEventKind.StarChanged, _star, old, 0);
            }

            // The win condition: five stars plus a cathedral.
            if (!_towerRank && _star == 5 && fac.CountOf(_kCathedral) >= 1)
            {
                _towerRank = true;
                _world.Events.Post(_world.Tick, SimEventKind.TowerRankAchieved, 0, 0, 0);
            }
        }

        private static int RecyclingDemand(int pop, Balance b)
        {
            // Zero below the first threshold, then one more plant per RecyclingPerPop people.
            // Example: first at 1000, one per 500, population 2200 gives 1 + 1200 / 500 = 3.
            return pop >= b.RecyclingFirstAtPop
                ? 1 + (pop - b.RecyclingFirstAtPop) / b.RecyclingPerPop : 0;
        }

        // Recycling capacity over demand — <0 shortage, 0 balanced, >0 surplus.
        internal int RecyclingSurplusInternal()
        {
            // Uses the same population as RecomputeStars, so the sign agrees with the star 4
            // recycling test; 2 plants against a demand of 3 returns -1.
            int pop = _world.People.StarPopulation + _world.People.Counts.Visitors;
            return _world.Facilities.CountOf(_kRecycling) - RecyclingDemand(pop, _world.Balance);
        }

        // -------- [Trade board + contracts] -------------------------
        public bool TradeBoardAvailable => _trade != null && _trade.BoardAvailable;
        public int TradeOfferCount => _trade != null ? _trade.OfferCount : 0;
        public TradeOfferInfo GetTradeOffer(int index)
        {
            return _trade != null ? _trade.GetOffer(index) : default(TradeOfferInfo);
        }
        public int TradeContractCount => _trade != null ? _trade.ContractCount : 0;
        public TradeContractInfo GetTradeContract(int index)
        {
            return _trade != null ? _trade.GetContract(index) : default(TradeContractInfo);
        }
        /// <summary>
        /// Without a desk: hire ramp 100 percent, tube entry 10 percent, no excursions and no hotel
        /// bonus.
        /// </summary>
        internal int TradeOfficeHireRampPercent
            => _trade != null ? _trade.OfficeHireRampPercent : 100;
        internal int TradeTubeEntryPercent
            => _trade != null ? _trade.TubeEntryPercent : 10;
        internal int TradeExcursionPercent
            => _trade != null ? _trade.ExcursionPercent : 0;
        internal int TradeHotelBookingBonus
            => _trade != null ? _trade.HotelBookingBonus : 0;

        // -------- [Random events] -----------------------------------
        public void RegisterEvent(IRandomEvent ev)
        {
            // Inserts before the first entry with an ordinally greater Id. Equal Ids therefore go
            // after existing ones, keeping their registration order.
            int at = _events.Count;
            for (int i = 0; i < _events.Count; ++i)
            {
                if (string.CompareOrdinal(ev.Id, _events[i].Id) < 0)
                {
                    at = i;
                    break;
                }
            }
            _events.Insert(at, ev);
        }

        public int ActiveEventCount
        {
            get
            {
                // Walks the whole list on every call; the count changes whenever events arm or
                // end.
                int count = 0;
                for (int i = 0; i < _events.Count; ++i)
                {
                    if (_events[i].IsActive)
                    {
                        ++count;
                    }
                }
                return count;
            }
        }

        public ActiveEventInfo GetActiveEvent(int index)
        {
            // The index counts active events only, in list order, matching the cmd.A indexing of
            // EventDecision commands. An out-of-range index returns the default info.
            int active = 0;
            for (int i = 0; i < _events.Count; ++i)
            {
                if (_events[i].IsActive)
                {
                    if (active == index)
                    {
                        return _events[i].Info;
                    }
                    ++active;
                }
            }
            return default(ActiveEventInfo);
        }

        private void ArmEvents()
        {
            // Every inactive event draws from this one named stream in list order, so the sorted
            // order fixes which draws each event consumes.
            Pcg32 rng = _world.Rng("economy-events");
            for (int i = 0; i < _events.Count; ++i)
            {
                IRandomEvent e = _events[i];
                // An event already in progress is never armed a second time.
                if (!e.IsActive)
                {
                    e.TryArm(_world, rng);
                }
            }
        }

        // -------- [Commands] ----------------------------------------
        public void TryApplyCommand(in SimCommand cmd, ref CommandResult result)
        {
            // The sign and cancel results come straight from the desk; cmd.A is passed through
            // unchanged.
            if (cmd.Kind == CommandKind.SignTradeContract)
            {
                result = _trade.Sign(cmd.A);
                return;
            }
            if (cmd.Kind == CommandKind.CancelTradeContract)
            {
                result = _trade.Cancel(cmd.A);
                return;
            }
            // Any other command kind leaves the result untouched, so another module can handle it.
            if (cmd.Kind != CommandKind.EventDecision)
            {
                return;
            }
            // cmd.A indexes the active events, cmd.B is the decision.
            int active = 0;
            for (int i = 0; i < _events.Count; ++i)
            {
                if (_events[i].IsActive)
                {
                    if (active == cmd.A)
                    {
                        _events[i].OnDecision(_world, cmd.B);
                        // Success means the event received the decision, whatever the event then
                        // does with it.
                        result = CommandResult.Success(0L, 0);
                        return;
                    }
                    ++active;
                }
            }
            // No active event at that index: the command fails with NotFound.
            result = CommandResult.Failure(BuildFail.NotFound);
        }

        // -------- [Save] --------------------------------------------
        public void WriteSave(SaveWriter w)
        {
            w.Long("funds", _funds);
            w.Int("star", _star);
            w.Bool("towerRank", _towerRank);
            w.Bool("vipSatisfied", _vipSatisfied);
            // The per-kind day stamps are saved so the one-event-per-day limit survives a reload.
            w.IntArray("incomeEventDay", _lastIncomeEventDay);
            w.Long("alertCursor", _alertCursor);
            _current.WriteSave(w.Object("current"));
            _last.WriteSave(w.Object("last"));
            // Each event is saved under its own Id inside an events object.
            SaveWriter events = w.Object("events");
            for (int i = 0; i < _events.Count; ++i)
            {
                _events[i].WriteSave(events.Object(_events[i].Id));
            }
            _trade.WriteSave(w.Object("trade"));
        }

        public void ReadSave(SaveReader r, SimWorld world)
        {
            // Missing keys fall back to the fresh-game defaults.
            _funds = r.Long("funds", 0L);
            _star = r.Int("star", 1);
            _towerRank = r.Bool("towerRank", false);
            _vipSatisfied = r.Bool("vipSatisfied", false);
            int[] days = r.IntArray("incomeEventDay");
            for (int i = 0; i < _lastIncomeEventDay.Length; ++i)
            {
                // A saved array shorter than the kind count is padded with -1.
                _lastIncomeEventDay[i] = i < days.Length ? days[i] : -1;
            }
            // The alert cursor never points past the event log.
            long cursor = r.Long("alertCursor", 0L);
            long nextSeq = world.Events.NextSeq;
            // Example: a saved cursor of 120 against a log whose next sequence is 80 becomes 80.
            _alertCursor = cursor < nextSeq ? cursor : nextSeq;

            SaveReader current = r.Object("current");
            if (current != null)
            {
                _current.ReadSave(current);
            }
            SaveReader last = r.Object("last");
            if (last != null)
            {
                _last.ReadSave(last);
            }
            SaveReader events = r.Object("events");
            if (events != null)
            {
                // Only registered events are restored; one with no saved object keeps the state it
                // already has.
                for (int i = 0; i < _events.Count; ++i)
                {
                    SaveReader e = events.Object(_events[i].Id);
                    if (e != null)
                    {
                        _events[i].ReadSave(e);
                    }
                }
            }
            _trade.ReadSave(r.Object("trade"));
        }

        // -------- [Snapshot] ----------------------------------------
        // Copies the events posted since the last snapshot into the alerts,
        // keeping at most the newest MaxAlertsPerSnapshot.
        public void Contribute(RenderSnapshot snap, in SnapshotRequest req)
        {
            _alertScratch.Clear();
            // Copies every record since the cursor, with no limit; trimming happens below.
            _world.Events.CopySince(_alertCursor, _alertScratch, int.MaxValue);
            // Moving the cursor to the log's next sequence means each record reaches one snapshot
            // only, trimmed ones included.
            _alertCursor = _world.Events.NextSeq;
            int count = _alertScratch.Count;
            // Example: 50 new records give a start of 18, so the 32 newest are added.
            int start = count > MaxAlertsPerSnapshot ? count - MaxAlertsPerSnapshot : 0;
            for (int i = start; i < count; ++i)
            {
                SimEventRecord rec = _alertScratch[i];
                snap.Alerts.Add(new AlertSnap
                {
                    Tick = rec.Tick,
                    Kind = rec.Kind,
                    A = rec.A,
                    B = rec.B,
                    Text = rec.Text,
                });
            }
        }
    }

    // -------------------------------------------------------------------
    // FireEvent — the fire state machine: arms only in a tower with a
    // security office, ignites one facility, spreads on a fixed cadence to
    // the nearest untouched neighbour, and each burning facility is either
    // extinguished once its response time elapses or burns out and is
    // damaged at twice that time.
    // -------------------------------------------------------------------
    public sealed class FireEvent : IRandomEvent
    {
        /// <summary>
        /// Key used in the Id property, the economy's sort order, save objects and event info.
        /// </summary>
        public const string EventId = "fire";
        /// <summary>
        /// Fallback when the balance has no events section or no fireDailyChancePercent key.
        /// </summary>
        private const int DefaultDailyChancePercent = 2;
        /// <summary>
        /// Fallback spread period, also used whenever the configured period is zero or negative.
        /// </summary>
        private const int DefaultSpreadTicks = 40;
        /// <summary>
        /// Flat charge for the helicopter water drop when the balance does not set
        /// fireHelicopterCost.
        /// </summary>
        private const long DefaultHelicopterCost = 500000L;
        /// <summary>
        /// Spread reach: a candidate must be within 2 floors and 12 cells of a burning facility.
        /// </summary>
        private const int SpreadFloorWindow = 2;
        private const int SpreadCellWindow = 12;
        // Response time: a fixed base plus a per-floor travel share from
        // the nearest security office.
        private const int ResponseBaseTicks = 60;
        /// <summary>
        /// Multiplies the stair travel time. Example: a 4-floor gap at 3 stair ticks per floor
        /// takes 4 × 3 × 2 + 60 = 84 ticks.
        /// </summary>
        private const int ResponseFactorPerFloor = 2;

        private bool _active;
        private int _startTick;
        /// <summary>
        /// Absolute tick of the next spread step; each step moves it one period ahead.
        /// </summary>
        private int _nextSpreadTick;
        /// <summary>
        /// Floor and cell of the first ignition, kept fixed for the rest of the fire.
        /// </summary>
        private int _infoFloor;
        private int _infoCell;
        /// <summary>
        /// These three lists run in parallel by index: id, ignition tick and suppression time.
        /// RemoveAt keeps them aligned.
        /// </summary>
        private readonly List<int> _burningIds = new List<int>();
        private readonly List<int> _igniteTicks = new List<int>();
        private readonly List<int> _suppressTicks = new List<int>();
        /// <summary>
        /// Every facility ignited during this fire, extinguished ones included, so none burns
        /// twice; cleared only by End.
        /// </summary>
        private readonly List<int> _touchedIds = new List<int>();

        // -------------------------------------------------------------------
        // [IRandomEvent]
        // -------------------------------------------------------------------
        public string Id => EventId;
        public bool IsActive => _active;

        public ActiveEventInfo Info
        {
            get
            {
                // An inactive or empty fire reports default info.
                if (!_active || _burningIds.Count == 0)
                {
                    return default(ActiveEventInfo);
                }
                // The count and the first id follow the live burning list, while floor and cell
                // stay at the first ignition.
                return new ActiveEventInfo(EventId, _startTick, _burningIds.Count,
                    new FacilityId(_burningIds[0]), _infoFloor, _infoCell);
            }
        }

        public bool TryArm(SimWorld world, Pcg32 rng)
        {
            // Checked in order: facility system, security kind, an office present, any instance,
            // then the dice. An early return draws nothing from the shared stream, so later
            // events' draws shift.
            FacilitySystem fac = world.Facilities as FacilitySystem;
            if (fac == null)
            {
                return false;
            }
            if (!world.Catalog.TryFind("security", out FacilityKindId securityKind))
            {
                return false;
            }
            if (world.Facilities.CountOf(securityKind) < 1)
            {
                return false;   // no security office: never arm
            }

            int total = fac.InstanceCountInternal;
            if (total == 0)
            {
                return false;
            }

            // Daily onset chance, in percent.
            int chance = world.Balance.Section("events") != null
                ? world.Balance.Section("events").GetInt("fireDailyChancePercent",
                    DefaultDailyChancePercent)
                : DefaultDailyChancePercent;
            // Succeeds with chance out of 100 on this day's draw.
            if (chance <= 0 || !rng.Chance(chance, 100))
            {
                return false;
            }

            // Ignition: one uniformly chosen facility.
            int idx = rng.NextInt(total);
            FacilityInstance inst = fac.InstanceAtInternal(idx);

            _active = true;
            _startTick = world.Tick;
            // The first spread step comes one period after ignition.
            _nextSpreadTick = world.Tick + SpreadTicks(world);
            // Clears leftovers from a previous fire before the first ignition is recorded.
            _burningIds.Clear();
            _igniteTicks.Clear();
            _suppressTicks.Clear();
            _touchedIds.Clear();

            Ignite(world, fac, inst);

            // The start alert carries the ignited facility's id.
            world.Events.Post(world.Tick, SimEventKind.EventStarted, inst.Id,
                0, 0, "Fire! A blaze has broken out in the tower.");
            return true;
        }

        private static int SpreadTicks(SimWorld world)
        {
            JsonObject s = world.Balance.Section("events");
            int v = s != null ? s.GetInt("fireSpreadTicks", DefaultSpreadTicks)
                : DefaultSpreadTicks;
            // Re-read on each step, so a changed period applies from the next spread.
            return v > 0 ? v : DefaultSpreadTicks;
        }

        private void Ignite(SimWorld world, FacilitySystem fac, FacilityInstance inst)
        {
            // The suppression time is fixed at ignition, from the security offices present at that
            // moment.
            inst.SetFlag(FacilityViewFlags.OnFire, true);
            _burningIds.Add(inst.Id);
            _igniteTicks.Add(world.Tick);
            _suppressTicks.Add(SuppressTicksFor(world, fac, inst));
            _touchedIds.Add(inst.Id);
            // Only the first entry of a fire sets the info place.
            if (_burningIds.Count == 1)
            {
                _infoFloor = inst.Floor;          // panel shows the first fire's place
                _infoCell = inst.Cell;
            }
        }

        private bool Touched(int id)
        {
            // Linear scan; the touched list holds at most the facilities lit in one fire.
            for (int i = 0; i < _touchedIds.Count; ++i)
            {
                if (_touchedIds[i] == id)
                {
                    return true;
                }
            }
            return false;
        }

        // Ticks until the fire can be put out: the floor gap to the nearest
        // security office times the stair ticks per floor and the response
        // factor, plus the base response time.
        private static int SuppressTicksFor(SimWorld world, FacilitySystem fac,
            FacilityInstance inst)
        {
            // Only exact security kind matches count as offices.
            world.Catalog.TryFind("security", out FacilityKindId securityKind);
            int gap = int.MaxValue;
            for (int i = 0, n = fac.InstanceCountInternal; i < n; ++i)
            {
                FacilityInstance office = fac.InstanceAtInternal(i);
                if (office.Kind != securityKind)
                {
                    continue;
                }
                int g = FloorGap(office.Floor, office.TopFloor, inst.Floor, inst.TopFloor);
                if (g < gap)
                {
                    gap = g;
                }
            }
            // No office leaves only the base time: 60 ticks to suppress, 120 to burn out.
            if (gap == int.MaxValue)
            {
                gap = 0;
            }
            return gap * world.Balance.EmergencyStairTicksPerFloor * ResponseFactorPerFloor
                + ResponseBaseTicks;
        }

        private static int FloorGap(int a0, int a1, int b0, int b1)
        {
            // Floor ranges are inclusive. Example: an office on floors 10–10 and a unit on 14–15
            // are 4 floors apart; overlapping ranges give 0.
            if (b0 > a1)
            {
                return b0 - a1;
            }
            if (a0 > b1)
            {
                return a0 - b1;
            }
            return 0;
        }

        public void Tick(SimWorld world, in TickContext ctx)
        {
            if (!_active)
            {
                return;
            }
            FacilitySystem fac = world.Facilities as FacilitySystem;
            if (fac == null)
            {
                // Without a FacilitySystem the fire cannot be tracked, so it ends at once.
                End(world);
                return;
            }

            // 1) Spread cadence: each period the fire reaches the nearest
            // untouched facility.
            if (ctx.Tick == _nextSpreadTick)
            {
                Spread(world, fac);
                _nextSpreadTick = ctx.Tick + SpreadTicks(world);
            }

            // 2) A facility burning for twice its suppression time burns out
            // and is damaged; once its suppression time has elapsed it is
            // extinguished, but only while a security office exists.
            world.Catalog.TryFind("security", out FacilityKindId securityKind);
            // Read each tick, so building an office mid-fire lets fires that are past their time
            // be put out.
            bool securityPresent = world.Facilities.CountOf(securityKind) >= 1;

            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _burningIds.Count - 1; i >= 0; --i)
            {
                FacilityInstance inst = fac.FindInternal(
                    new FacilityId(_burningIds[i]));
                // A facility that no longer exists drops out of the fire with no alert.
                if (inst == null)
                {
                    RemoveAt(i);
                    continue;
                }
                int elapsed = ctx.Tick - _igniteTicks[i];
                // Burn-out is tested first. Example: a suppression time of 60 with no office
                // damages the unit at 120 ticks.
                if (elapsed >= 2 * _suppressTicks[i])
                {
                    // Burned out: the facility is damaged and stays in the
                    // tower for repair or tear-down.
                    fac.DamageInternal(new FacilityId(inst.Id));
                    // B = 1 marks a burn-out; a spread posts the same kind with B = 0.
                    world.Events.Post(ctx.Tick, SimEventKind.FireSpread,
                        inst.Id, 1, 0,
                        "A unit has burned out — repair it or tear it down.");
                    RemoveAt(i);
                }
                else if (elapsed >= _suppressTicks[i] && securityPresent)
                {
                    // Extinguished: the facility stands undamaged.
                    inst.SetFlag(FacilityViewFlags.OnFire,
                        false);
                    RemoveAt(i);
                }
            }

            // The fire ends once nothing is burning, whether units were put out, burned out or
            // removed.
            if (_burningIds.Count == 0)
            {
                End(world);
            }
        }

        private void RemoveAt(int i)
        {
            // All three parallel lists drop the same index together.
            _burningIds.RemoveAt(i);
            _igniteTicks.RemoveAt(i);
            _suppressTicks.RemoveAt(i);
        }

        private void End(SimWorld world)
        {
            // Touched ids are cleared too, so a later fire may reach any facility again.
            _active = false;
            _burningIds.Clear();
            _igniteTicks.Clear();
            _suppressTicks.Clear();
            _touchedIds.Clear();
            world.Events.Post(world.Tick, SimEventKind.EventEnded, 0, 0, 0, "The fire is out.");
        }

        // Spreads to the one untouched facility nearest a burning one,
        // within SpreadFloorWindow floors and SpreadCellWindow cells; floor
        // distance weighs more than cell distance, ties go to instance order.
        private void Spread(SimWorld world, FacilitySystem fac)
        {
            FacilityInstance bestInst = null;
            // bestGap starts at the largest int and the test is strictly smaller, so a candidate
            // out of reach of every burning unit can never win.
            int bestGap = int.MaxValue;
            for (int i = 0, n = fac.InstanceCountInternal; i < n; ++i)
            {
                FacilityInstance c = fac.InstanceAtInternal(i);
                if (Touched(c.Id))
                {
                    continue;   // a facility burns once per fire
                }
                int g = int.MaxValue;
                for (int j = 0; j < _burningIds.Count; ++j)
                {
                    // Burning ids that no longer resolve are skipped as sources.
                    FacilityInstance b = fac.FindInternal(
                        new FacilityId(_burningIds[j]));
                    if (b == null)
                    {
                        continue;
                    }
                    int floorDist = FloorGap(
                        b.Floor, b.TopFloor, c.Floor, c.TopFloor);
                    int cellDist = CellGap(b, c);
                    if (floorDist > SpreadFloorWindow
                        || cellDist > SpreadCellWindow)
                    {
                        continue;   // out of reach
                    }
                    // Floors weigh 8 per step. Example: 1 floor and 3 cells scores 11, so a
                    // same-floor unit 10 cells away (score 10) wins; the worst in-reach score is
                    // 28.
                    int score = floorDist * 8 + cellDist;
                    if (score < g)
                    {
                        g = score;
                    }
                }
                // A strict comparison keeps the earlier instance on a tie.
                if (g < bestGap)
                {
                    bestInst = c;
                    bestGap = g;
                }
            }
            if (bestInst == null)
            {
                return;   // nothing new within reach
            }
            Ignite(world, fac, bestInst);
            world.Events.Post(world.Tick, SimEventKind.FireSpread, bestInst.Id, 0, 0);
        }

        private static int CellGap(FacilityInstance a, FacilityInstance b)
        {
            // CellEndEx is an exclusive end. Example: cells 4–7 (end 8) and a unit starting at
            // cell 10 are 3 apart; one starting at 8 is 1 apart.
            if (b.Cell >= a.CellEndEx)
            {
                return b.Cell - (a.CellEndEx - 1);
            }
            if (a.Cell >= b.CellEndEx)
            {
                return a.Cell - (b.CellEndEx - 1);
            }
            return 0;
        }

        // -------------------------------------------------------------------
        // [Resolution]
        // -------------------------------------------------------------------
        // Decision 1: helicopter water drop — puts out every fire for a flat
        // charge, if the funds cover it.
        public void OnDecision(SimWorld world, int decision)
        {
            // Only decision 1 does anything; other values and inactive fires are ignored.
            if (!_active || decision != 1)
            {
                return;
            }
            JsonObject section = world.Balance.Section("events");
            long cost = section != null
                ? section.GetLong("fireHelicopterCost", DefaultHelicopterCost)
                : DefaultHelicopterCost;
            // When the funds fall short, the debit is refused and the fire burns on with no
            // message.
            if (!world.Economy.TryDebit(cost, TxKind.EventCost, FacilityId.None))
            {
                return;
            }

            FacilitySystem fac = world.Facilities as FacilitySystem;
            if (fac != null)
            {
                for (int i = 0; i < _burningIds.Count; ++i)
                {
                    // Flags are cleared on every burning unit, and none of them is damaged.
                    fac.FindInternal(new FacilityId(_burningIds[i]))?.SetFlag(
                        FacilityViewFlags.OnFire, false);
                }
            }
            world.Events.Post(world.Tick, SimEventKind.Message, 0, 0, 0,
                "A helicopter water drop snuffs out the blaze.");
            // End posts EventEnded after the water-drop message.
            End(world);
        }

        // -------------------------------------------------------------------
        // [Save]
        // -------------------------------------------------------------------
        public void WriteSave(SaveWriter w)
        {
            w.Bool("active", _active);
            w.Int("start", _startTick);
            w.Int("nextSpread", _nextSpreadTick);
            w.Int("infoFloor", _infoFloor);
            w.Int("infoCell", _infoCell);
            // The three parallel lists are saved as separate arrays and rebuilt in step on load.
            w.IntArray("ids", _burningIds);
            w.IntArray("ignite", _igniteTicks);
            w.IntArray("suppress", _suppressTicks);
            w.IntArray("touched", _touchedIds);
        }

        public void ReadSave(SaveReader r)
        {
            _active = r.Bool("active", false);
            _startTick = r.Int("start", 0);
            _nextSpreadTick = r.Int("nextSpread", 0);
            _infoFloor = r.Int("infoFloor", 0);
            _infoCell = r.Int("infoCell", 0);
            _burningIds.Clear();
            _igniteTicks.Clear();
            _suppressTicks.Clear();
            _touchedIds.Clear();
            int[] ids = r.IntArray("ids");
            int[] ignite = r.IntArray("ignite");
            int[] suppress = r.IntArray("suppress");
            // Reading stops at the shortest of the three arrays, so the lists come back aligned.
            for (int i = 0; i < ids.Length && i < ignite.Length
                && i < suppress.Length; ++i)
            {
                _burningIds.Add(ids[i]);
                _igniteTicks.Add(ignite[i]);
                _suppressTicks.Add(suppress[i]);
            }
            int[] touched = r.IntArray("touched");
            // Touched ids are restored on their own, since they can outnumber the burning ones.
            for (int i = 0; i < touched.Length; ++i) _touchedIds.Add(touched[i]);
        }
    }
}
