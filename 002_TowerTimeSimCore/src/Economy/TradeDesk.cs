using TowerTime.SimCore.Core;
using TowerTime.SimCore.Facilities;

namespace TowerTime.SimCore.Economy
{
    // The tower's import/export dealings — a market card of
    // five templates, the standing contracts the player signs, and the
    // quarterly tick that settles them. It credits/debits the economy through
    // EconomySystem and sees the facilities only through their public queries.
    //
    // Templates are fixed indices (engine-internal):
    //   0 recycling_export  — recycling surplus export
    //   1 parking_export    — free parking spaces export
    //   2 commuter_workers  — office workers importer (flat; ramped intake)
    //   3 excursion_visitors— excursion visitors importer
    //   4 hotel_package     — hotel booking-bonus importer
    internal sealed class TradeDesk
    {
        public const int TemplateCount = 5;
        private const int RecyclingExport = 0;
        private const int ParkingExport = 1;
        private const int CommuterWorkers = 2;
        private const int ExcursionVisitors = 3;
        private const int HotelPackage = 4;

        // Per-contract quantity caps — keeps inventory drains bounded.
        private const int RecyclingQtyCap = 4;
        private const int ParkingQtyCap = 16;

        // The baseline tube-entry percent without a Commuter Workers contract.
        private const int DefaultOfficeTubeEntryPercent = 10;

        private readonly SimWorld _world;
        private readonly EconomySystem _eco;
        private readonly FacilitySystem _facilities;

        // The buyer board.
        private int _boardSlots = 3;
        private readonly int[] _boardTemplate;
        private readonly long[] _boardPrice;
        private readonly int[] _boardQty;
        private int _boardCount;

        // Signed contracts.
        private int _maxActive = 4;
        private int _termQuarters = 4;
        private int _cancelPenaltyQuarters = 1;
        private readonly int[] _cTemplate;
        private readonly long[] _cPrice;
        private readonly int[] _cQty;
        private readonly int[] _cLeft;
        private readonly long[] _cSettled;
        private int _cCount;

        // Drift band / step (percent of the base price).
        private int _driftMin = 75;
        private int _driftMax = 140;
        private int _driftStep = 10;

        // Per-template base prices ($/quarter), read from the trade.* balance
        // block; the defaults below apply whenever the section is absent.
        private readonly long[] _basePrice = new long[] { 60000L, 900L, 40000L, 50000L, 30000L };

        // Per-template extras.
        private int _minFreeSpaces = 8;        // parking_export eligibility
        private int _hireRampPercent = 150;    // commuter_workers office intake ramp
        private int _tubeEntryPercent = 35;    // commuter_workers add-on entry chance
        private int _excursionPercent = 25;    // excursion_visitors entry add-on
        private int _hotelBookingBonus = 15;   // hotel_package booking add-on

        // Per-template drift percentages (base 100), independent random walk per rebuild.
        private readonly int[] _drift = new int[TemplateCount];

        // Scratch permutation for the per-rebuild draw order.
        private readonly int[] _order = new int[TemplateCount];

        /// <summary>
        /// Balance overrides are read once here; the board and contract array sizes are fixed from
        /// the clamped slot and cap values and never grow.
        /// </summary>
        public TradeDesk(SimWorld world, EconomySystem eco, FacilitySystem facilities)
        {
            _world = world;
            _eco = eco;
            _facilities = facilities;

            JsonObject trade = world.Balance.Section("trade");
            if (trade != null)
            {
                _boardSlots = trade.GetInt("boardSlots", _boardSlots);
                _maxActive = trade.GetInt("maxActiveContracts", _maxActive);
                _termQuarters = trade.GetInt("termQuarters", _termQuarters);
                _cancelPenaltyQuarters = trade.GetInt("cancelPenaltyQuarters", _cancelPenaltyQuarters);
                _driftMin = trade.GetInt("driftMinPercent", _driftMin);
                _driftMax = trade.GetInt("driftMaxPercent", _driftMax);
                _driftStep = trade.GetInt("driftStepPercent", _driftStep);

                JsonObject rec = trade.GetObject("recyclingExport");
                if (rec != null) { _basePrice[RecyclingExport] = rec.GetLong("pricePerUnitQuarter", _basePrice[RecyclingExport]); }
                JsonObject park = trade.GetObject("parkingExport");
                if (park != null)
                {
                    _basePrice[ParkingExport] = park.GetLong("pricePerSpaceQuarter", _basePrice[ParkingExport]);
                    _minFreeSpaces = park.GetInt("minFreeSpaces", _minFreeSpaces);
                }
                JsonObject co = trade.GetObject("commuterWorkers");
                if (co != null)
                {
                    _basePrice[CommuterWorkers] = co.GetLong("feePerQuarter", _basePrice[CommuterWorkers]);
                    _hireRampPercent = co.GetInt("hireRampPercent", _hireRampPercent);
                    _tubeEntryPercent = co.GetInt("tubeEntryPercent", _tubeEntryPercent);
                }
                JsonObject ev = trade.GetObject("excursionVisitors");
                if (ev != null)
                {
                    _basePrice[ExcursionVisitors] = ev.GetLong("feePerQuarter", _basePrice[ExcursionVisitors]);
                    _excursionPercent = ev.GetInt("excursionPercent", _excursionPercent);
                }
                JsonObject ho = trade.GetObject("hotelPackage");
                if (ho != null)
                {
                    _basePrice[HotelPackage] = ho.GetLong("feePerQuarter", _basePrice[HotelPackage]);
                    _hotelBookingBonus = ho.GetInt("bookingBonus", _hotelBookingBonus);
                }
            }

            // Clamp defensively against a config that asks for too many slots.
            if (_boardSlots < 0) { _boardSlots = 0; }
            // The board can never hold more than one offer per template, since each template is
            // drawn at most once per rebuild.
            if (_boardSlots > TemplateCount) { _boardSlots = TemplateCount; }
            // A cap of zero gives empty contract arrays, so Sign always fails with LimitReached.
            if (_maxActive < 0) { _maxActive = 0; }

            _boardTemplate = new int[_boardSlots];
            _boardPrice = new long[_boardSlots];
            _boardQty = new int[_boardSlots];
            _cTemplate = new int[_maxActive];
            _cPrice = new long[_maxActive];
            _cQty = new int[_maxActive];
            _cLeft = new int[_maxActive];
            _cSettled = new long[_maxActive];

            // 100 is the neutral drift, meaning board price equals base price.
            for (int i = 0; i < TemplateCount; i++) { _drift[i] = 100; }
        }

        // ---- Board read surface ---------------------------------------------

        /// True while the Tube is operational — the only board/export gate.
        public bool BoardAvailable { get { return _facilities != null && _facilities.TubeOperationalInternal(); } }

        public int OfferCount { get { return _boardCount; } }

        public TradeOfferInfo GetOffer(int index)
        {
            if (index < 0 || index >= _boardCount) { return new TradeOfferInfo(); }
            int t = _boardTemplate[index];
            return new TradeOfferInfo(TemplateIds[t], TemplateIsExport[t], _boardPrice[index], _termQuarters, _boardQty[index]);
        }

        public int ContractCount { get { return _cCount; } }

        public TradeContractInfo GetContract(int index)
        {
            if (index < 0 || index >= _cCount) { return new TradeContractInfo(); }
            int t = _cTemplate[index];
            return new TradeContractInfo(TemplateIds[t], TemplateIsExport[t], _cPrice[index], _cLeft[index], _cSettled[index], _cQty[index]);
        }

        /// Office intake ramp multiplier for the Commuter Workers contract.
        /// Returns 100 when no live Commuter Workers contract is held.
        public int OfficeHireRampPercent
        {
            get
            {
                if (!HasLiveContract(CommuterWorkers)) { return 100; }
                return _hireRampPercent;
            }
        }

        /// Tube-entry percent for the Commuter Workers contract.
        /// Returns the baseline default when no live Commuter Workers contract is held.
        public int TubeEntryPercent
        {
            get
            {
                if (!HasLiveContract(CommuterWorkers)) { return DefaultOfficeTubeEntryPercent; }
                return _tubeEntryPercent;
            }
        }

        /// Added-on excursion percent while the Excursion Visitors contract is held.
        /// Returns 0 without the contract.
        public int ExcursionPercent
        {
            get
            {
                if (!HasLiveContract(ExcursionVisitors)) { return 0; }
                return _excursionPercent;
            }
        }

        /// Hotel booking-likelihood bonus while the Hotel Package contract is held.
        /// Returns 0 when no Hotel Package contract is held.
        public int HotelBookingBonus
        {
            get
            {
                if (!HasLiveContract(HotelPackage)) { return 0; }
                return _hotelBookingBonus;
            }
        }

        private bool HasLiveContract(int template)
        {
            for (int i = 0; i < _cCount; i++)
            {
                // A held contract counts as live only while the Tube runs, so every perk returns
                // its default when the Tube is down.
                if (_cTemplate[i] == template) { return BoardAvailable; }
            }
            return false;
        }

        // ---- Quarterly ticks -------------------------------------------------

        /// Rebuild the offer board. Updates drift first (5 RNG draws,
        /// deterministic order), then draws the qualifying templates in a
        /// random single-pass order until <see cref="_boardSlots"/> slots are
        /// filled or the templates are exhausted.
        public void RebuildBoard()
        {
            // Every rebuild draws exactly nine values (five drift, four shuffle) from the "trade"
            // stream before any eligibility check, so the stream stays aligned whatever the tower
            // state.
            Pcg32 rng = _world.Rng("trade");

            // Drift always draws (5 fixed Pcg32 draws), even when the Tube is off
            // — keeps the band walk reproducible across run-condition changes.
            for (int i = 0; i < TemplateCount; i++)
            {
                // Each template steps by plus or minus driftStep and is then held inside
                // [driftMin, driftMax]; with the defaults, 100 walks through 90, 110 and so on up
                // to 140 or down to 75.
                int delta = rng.NextInt(2) == 0 ? -_driftStep : _driftStep;
                int next = _drift[i] + delta;
                if (next < _driftMin) { next = _driftMin; }
                else if (next > _driftMax) { next = _driftMax; }
                _drift[i] = next;
            }

            // Fisher-Yates the template indices (4 draws from the same
            // "trade" stream).
            for (int i = 0; i < TemplateCount; i++) { _order[i] = i; }
            for (int i = TemplateCount - 1; i >= 1; i--)
            {
                // NextInt(i + 1) picks k in 0..i, giving an unbiased Fisher-Yates shuffle.
                int k = rng.NextInt(i + 1);
                int tmp = _order[i]; _order[i] = _order[k]; _order[k] = tmp;
            }

            _boardCount = 0;
            // Drift and order are already advanced, so a missing Tube only empties the board
            // without changing later draws.
            if (!BoardAvailable) { return; } // board needs the Tube

            for (int mi = 0; mi < TemplateCount && _boardCount < _boardSlots; mi++)
            {
                int t = _order[mi];
                int qty;
                if (!Eligible(t, out qty)) { continue; }
                _boardTemplate[_boardCount] = t;
                // Drift is applied as a percent with integer truncation, for example 60000 * 115 /
                // 100 = 69000.
                _boardPrice[_boardCount] = _basePrice[t] * _drift[t] / 100L;
                _boardQty[_boardCount] = qty;
                _boardCount++;
            }
        }

        private bool Eligible(int t, out int qty)
        {
            qty = 0;
            if (_facilities == null) { return false; }
            switch (t)
            {
                case RecyclingExport:
                {
                    int surplus = _eco.RecyclingSurplusInternal();
                    if (surplus < 1) { return false; }
                    // Quantity is the surplus capped at 4, so a surplus of 9 offers 4 units.
                    qty = surplus < RecyclingQtyCap ? surplus : RecyclingQtyCap;
                    return true;
                }
                case ParkingExport:
                {
                    int free = _facilities.FreeParkingSpacesInternal();
                    if (free < _minFreeSpaces) { return false; }
                    // Parking is offered only with at least minFreeSpaces free, and then quantity
                    // is capped at 16, for example 20 free gives 16.
                    qty = free < ParkingQtyCap ? free : ParkingQtyCap;
                    return true;
                }
                case CommuterWorkers:
                    // Import templates leave qty at 0; their price is a flat quarterly fee, not a
                    // per-unit rate.
                    return _facilities.AnyOfficeWithVacancyInternal();
                case ExcursionVisitors:
                    return _facilities.AnyOpenCommercialVenueInternal();
                case HotelPackage:
                    return _facilities.AnyHotelRoomInternal();
            }
            return false;
        }

        // ---- Mutations (forced command handlers) -----------------------------

        /// Sign a board slot. Refuses without the Tube and past
        /// the active cap. On success the slot is removed and a fresh contract is
        /// recorded with termQuarters remaining.
        public CommandResult Sign(int slot)
        {
            // The slot index refers to the board as it is now; each successful sign shifts later
            // slots down by one.
            if (slot < 0 || slot >= _boardCount) { return CommandResult.Failure(BuildFail.NotFound); }
            if (!BoardAvailable) { return CommandResult.Failure(BuildFail.NotAllowed); }
            // Checked before the board is touched, so a refused sign leaves the offer in place.
            if (_cCount >= _maxActive) { return CommandResult.Failure(BuildFail.LimitReached); }

            int t = _boardTemplate[slot];
            long price = _boardPrice[slot];
            int qty = _boardQty[slot];

            // Remove the slot (shift remaining left, drop the last).
            for (int i = slot; i < _boardCount - 1; i++)
            {
                _boardTemplate[i] = _boardTemplate[i + 1];
                _boardPrice[i] = _boardPrice[i + 1];
                _boardQty[i] = _boardQty[i + 1];
            }
            _boardCount--;

            // Add the contract.
            int contractSlot = _cCount;
            _cTemplate[contractSlot] = t;
            _cPrice[contractSlot] = price;
            _cQty[contractSlot] = qty;
            _cLeft[contractSlot] = _termQuarters;
            _cSettled[contractSlot] = 0L;
            _cCount++;

            _world.Events.Post(_world.Tick, SimEventKind.TradeContractSigned, t, ClampToInt(price), 0, null);
            return CommandResult.Success(0L, contractSlot);
        }

        /// Forfeit a signed contract: charge a termination penalty (forced)
        /// and remove. No Tube requirement — cancelling cannot be blocked by a
        /// degraded Tube.
        public CommandResult Cancel(int slot)
        {
            if (slot < 0 || slot >= _cCount) { return CommandResult.Failure(BuildFail.NotFound); }
            int t = _cTemplate[slot];
            // The penalty is the per-quarter price times cancelPenaltyQuarters; for an export it
            // is the unit price, not the delivered value. A non-positive result charges nothing.
            long penalty = _cPrice[slot] * _cancelPenaltyQuarters;
            if (penalty > 0L)
            {
                // The debit is forced, so it goes through even when cash cannot cover it.
                _eco.ForceDebitInternal(penalty, TxKind.TradeImport);
            }
            RemoveContractAt(slot);
            // A payload of 1 marks a cancellation; term expiry posts 0.
            _world.Events.Post(_world.Tick, SimEventKind.TradeContractEnded, t, 1, 0, null);
            return CommandResult.Success(penalty, 0);
        }

        private void RemoveContractAt(int slot)
        {
            for (int i = slot; i < _cCount - 1; i++)
            {
                _cTemplate[i] = _cTemplate[i + 1];
                _cPrice[i] = _cPrice[i + 1];
                _cQty[i] = _cQty[i + 1];
                _cLeft[i] = _cLeft[i + 1];
                _cSettled[i] = _cSettled[i + 1];
            }
            _cCount--;
        }

        /// Settle every live contract for the quarter: export = credit
        /// price * min(qty, available stock); import = FORCED debit of the
        /// contract price. End-of-term contracts remove themselves and post a
        /// term-end event.
        public void SettleQuarter()
        {
            if (_cCount == 0) { return; }
            // Tube state is read once, so every contract this quarter is settled under the same
            // condition.
            bool tube = BoardAvailable;

            for (int i = 0; i < _cCount; i++)
            {
                int t = _cTemplate[i];
                if (!tube)
                {
                    // A quarter with no Tube settles nothing — the contract
                    // goes unpaid for this quarter but its term still runs.
                    _cSettled[i] = 0L;
                }
                else if (TemplateIsExport[t])
                {
                    // Only the two export templates reach this branch, so anything that is not
                    // recycling is parking. Available stock is re-read at settle time and can fall
                    // below the signed quantity.
                    int avail = (t == RecyclingExport) ? _eco.RecyclingSurplusInternal() : _facilities.FreeParkingSpacesInternal();
                    if (avail < 0) { avail = 0; }
                    // Delivers min(signed qty, stock now), for example 4 units signed with 2 in
                    // stock at 60000 each credits 120000.
                    int dQty = _cQty[i] < avail ? _cQty[i] : avail;
                    long credit = _cPrice[i] * dQty;
                    if (credit > 0L) { _eco.Credit(credit, TxKind.TradeExport, FacilityId.None); }
                    _cSettled[i] = credit;
                    _world.Events.Post(_world.Tick, SimEventKind.TradeContractSettled, t, ClampToInt(credit), 0, null);
                }
                else
                {
                    // Imports charge the full fee whatever the stock, forced like a cancellation
                    // penalty.
                    _eco.ForceDebitInternal(_cPrice[i], TxKind.TradeImport);
                    _cSettled[i] = _cPrice[i];
                    _world.Events.Post(_world.Tick, SimEventKind.TradeContractSettled, t, ClampToInt(_cPrice[i]), 0, null);
                }
                // The term runs down in every quarter, including unpaid quarters without the Tube.
                _cLeft[i]--;
            }

            // Trim expired contracts (iterate downward so removal doesn't shift
            // unprocessed entries).
            for (int i = _cCount - 1; i >= 0; i--)
            {
                // Removal shifts the later entries left, so walking downward keeps every unvisited
                // index valid.
                if (_cLeft[i] > 0) { continue; }
                int t = _cTemplate[i];
                RemoveContractAt(i);
                _world.Events.Post(_world.Tick, SimEventKind.TradeContractEnded, t, 0, 0, null);
            }
        }

        // ---- Save state --------------------------------------------------------

        public void WriteSave(SaveWriter w)
        {
            w.IntArray("drift", _drift);

            SaveArrayWriter b = w.Array("board");
            for (int i = 0; i < _boardCount; i++)
            {
                SaveWriter e = b.AddObject();
                e.Int("t", _boardTemplate[i]);
                e.Long("p", _boardPrice[i]);
                e.Int("q", _boardQty[i]);
            }

            SaveArrayWriter c = w.Array("contracts");
            for (int i = 0; i < _cCount; i++)
            {
                SaveWriter e = c.AddObject();
                e.Int("t", _cTemplate[i]);
                e.Long("p", _cPrice[i]);
                e.Int("q", _cQty[i]);
                e.Int("left", _cLeft[i]);
                e.Long("settled", _cSettled[i]);
            }
        }

        public void ReadSave(SaveReader r)
        {
            // No trade key (a saveVersion-29 save) → empty board, no contracts,
            // unit drift on every template.
            for (int i = 0; i < TemplateCount; i++) { _drift[i] = 100; }
            _boardCount = 0;
            _cCount = 0;
            if (r == null) { return; }

            int[] drift = r.IntArray("drift");
            // Stored drift is clamped to the current band, since the configured band may differ
            // from the one in force when the file was saved.
            for (int i = 0; i < TemplateCount && i < drift.Length; i++)
            {
                int v = drift[i];
                if (v < _driftMin) { v = _driftMin; }
                else if (v > _driftMax) { v = _driftMax; }
                _drift[i] = v;
            }

            JsonArray board = r.Array("board");
            if (board != null)
            {
                // Entries beyond the current slot or contract capacity are dropped, and entries
                // with an out-of-range template are skipped, so the counts stay within the array
                // sizes.
                for (int i = 0; i < board.Count && _boardCount < _boardSlots; i++)
                {
                    SaveReader e = new SaveReader(board[i].AsObject());
                    int t = e.Int("t", -1);
                    if (t < 0 || t >= TemplateCount) { continue; }
                    _boardTemplate[_boardCount] = t;
                    _boardPrice[_boardCount] = e.Long("p", 0L);
                    _boardQty[_boardCount] = e.Int("q", 0);
                    _boardCount++;
                }
            }

            JsonArray contracts = r.Array("contracts");
            if (contracts != null)
            {
                for (int i = 0; i < contracts.Count && _cCount < _maxActive; i++)
                {
                    SaveReader e = new SaveReader(contracts[i].AsObject());
                    int t = e.Int("t", -1);
                    if (t < 0 || t >= TemplateCount) { continue; }
                    _cTemplate[_cCount] = t;
                    _cPrice[_cCount] = e.Long("p", 0L);
                    _cQty[_cCount] = e.Int("q", 0);
                    // A missing term falls back to a full term, not to zero.
                    _cLeft[_cCount] = e.Int("left", _termQuarters);
                    _cSettled[_cCount] = e.Long("settled", 0L);
                    _cCount++;
                }
            }
        }

        private static int ClampToInt(long v) { return v > int.MaxValue ? int.MaxValue : (int)v; }
        private static readonly string[] TemplateIds = { "recycling_export", "parking_export", "commuter_workers", "excursion_visitors", "hotel_package" };
        private static readonly bool[] TemplateIsExport = { true, true, false, false, false };
    }
}
