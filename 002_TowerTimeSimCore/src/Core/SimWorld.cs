using System.Collections.Generic;
using TowerTime.SimCore.Core;
using TowerTime.SimCore.Facilities;

namespace TowerTime.SimCore.Core
{
    public struct SimConfig
    {
        public ulong Seed;
        public int LandWidthCells;
        /// <summary>Detailed-passenger hard cap before auto-demotion. 0 = unlimited (tests/replay).</summary>
        public int DetailedCap;
        /// <summary>Debug override of starting funds; negative = use balance.json.</summary>
        public long StartingFundsOverride;
        /// <summary>Debug override of construction time; negative = use each kind's authored constructionTicks.</summary>
        public int ConstructionTicksOverride;
        /// <summary>Optional catalog/balance JSON overrides (tests, balance sweeps); null = embedded defaults.</summary>
        public string? CatalogJson;
        public string? BalanceJson;
        /// <summary>Defaults that reproduce the legacy headless numbers (cap off, balance.json starting funds).</summary>
        public static SimConfig Default(ulong seed) => new SimConfig { Seed = seed, LandWidthCells = 512, DetailedCap = 0, StartingFundsOverride = -1, ConstructionTicksOverride = -1 };
    }

    /// <summary>Per-tick context handed to every module at a fixed point in the order.</summary>
    public readonly struct TickContext
    {
        public readonly SimWorld World;
        public readonly int Tick;
        public readonly SimTime Time;
        public readonly bool PeriodStart, DayStart, QuarterStart, YearStart;
        public TickContext(SimWorld world, int tick)
        {
            World = world; Tick = tick; Time = new SimTime(tick);
            // Flags are computed once per tick so every module sees the same boundaries.
            PeriodStart = Time.IsPeriodStart; DayStart = Time.IsDayStart; QuarterStart = Time.IsQuarterStart; YearStart = Time.IsYearStart;
        }
    }

    /// <summary>
    /// The explicit coordinator of all sim modules. Holds the facts (Grid, Catalog, Balance)
    /// and owns the deterministic tick loop + command queue. No statics, no MonoBehaviours.
    /// </summary>
    public sealed class SimWorld
    {
        public const string SaveFormat = "towertime-save";
        public const int SaveVersion = 1;
        public const string SimVersion = "0.12.0";

        public SimConfig Config { get; private set; }
        public int Tick { get; private set; }
        public SimTime Time => new SimTime(Tick);

        // Facts
        public TowerGrid Grid { get; }
        public FacilityCatalog Catalog { get; }
        public Balance Balance { get; }

        // Modules (concrete types; assigned at construction)
        public ITransitSystem Transit { get; }
        public IPeopleSystem People { get; }
        public IFacilitySystem Facilities { get; }
        public IEconomySystem Economy { get; }

        // Coordinator-owned.
        public EventLog Events { get; } = new EventLog(512);

        // Command pipeline
        private readonly List<SimCommand> _pendingCommands = new List<SimCommand>();
        private readonly List<SimCommand> _applyingCommands = new List<SimCommand>();
        /// <summary>
        /// Cleared at the start of every Step, so it only holds results of the most recent Step.
        /// </summary>
        private readonly List<(SimCommand Cmd, CommandResult Result)> _lastResults = new List<(SimCommand, CommandResult)>();
        public IReadOnlyList<(SimCommand Cmd, CommandResult Result)> LastResults => _lastResults;

        // Command log: every applied command with its tick — the truth format for replay.
        private readonly ReplayLog _replay = new ReplayLog();
        /// <summary>Turn off (e.g. for measurement throwaway or replay worlds) to skip the log.</summary>
        public bool RecordReplay { get; set; } = true;
        public ReplayLog Replay { get => _replay; }

        // ARCHITECTURE: every stochastic consumer derives its own stream from
        // seed ⊕ purpose-hash. Stream registry (String.GetHashCode is FORBIDDEN):
        //   "config-spload"        PeopleSystem   static-load rolls at FinalizeConfiguration
        //   "config-production"    PeopleSystem   production-rider rolls at FinalizeConfiguration
        //   "mix-<tick>"           PeopleSystem   quarterly mix redraw (Pcg32.Derive(Tick))
        //   "weather-<tick>"       PeopleSystem   Day weather (Pcg32.Derive(Tick))
        //   "commute-<dayStart>"   PeopleSystem   per-resident CommuteOffset at Day start
        //   "arrival-<dayStart>"   PeopleSystem   per-resident ArrivalOffset at Day start
        private readonly SortedDictionary<string, Pcg32> _rngStreams = new SortedDictionary<string, Pcg32>(System.StringComparer.Ordinal);

        private SimWorld(in SimConfig cfg, ITransitSystem t, IPeopleSystem p, IFacilitySystem f, IEconomySystem e)
        {
            Config = cfg;
            Catalog = cfg.CatalogJson != null ? FacilityCatalog.LoadFromJson(cfg.CatalogJson) : FacilityCatalog.LoadDefault();
            Balance = cfg.BalanceJson != null ? Balance.LoadFromJson(cfg.BalanceJson) : Balance.LoadDefault();
            Grid = new TowerGrid(cfg.LandWidthCells);
            Transit = t; People = p; Facilities = f; Economy = e;
            // This array sets the order for Initialize, Tick, command dispatch and snapshot
            // contribution; reordering it changes results and state hashes.
            _modulesInTickOrder = new ISimModule[] { f, p, t, e };
        }

        /// <summary>
        /// Wire the modules together (assign cross-module references) and run each module's Initialize.
        /// </summary>
        public static SimWorld Create(in SimConfig cfg, ITransitSystem t, IPeopleSystem p, IFacilitySystem f, IEconomySystem e)
        {
            var w = new SimWorld(cfg, t, p, f, e);
            // Cross-module references are set before Initialize so modules can use them during
            // initialisation.
            t.SetRiderHost(p);
            t.SetLobbyOracle(f);
            // Fixed construction order: Facilities → People → Transit → Economy.
            foreach (var m in w._modulesInTickOrder) m.Initialize(w);
            return w;
        }

        /// <summary>
        /// Named RNG stream for a purpose; same (seed, name) ⇒ same sequence. Debug/replay must query streams
        /// by name, never iteration order. Stream names: "config-spload" or
        /// "config-production" (FinalizeConfiguration), "mix-<tick>", "weather-<tick>", "commute-<dayStart>",
        /// "arrival-<dayStart>" (PeopleSystem.Tick at DayStart — one per-resident draw each).
        /// </summary>
        public Pcg32 Rng(string stream)
        {
            // Created lazily on first use; a stream first asked for at a different tick still
            // starts from the same (seed, name) state. SortedDictionary with Ordinal keeps save
            // order fixed across runs.
            if (!_rngStreams.TryGetValue(stream, out var g)) { g = new Pcg32(Config.Seed, Pcg32.HashName(stream)); _rngStreams.Add(stream, g); }
            return g;
        }

        /// <summary>Queue a command; applied at the start of the next Step (before modules tick).</summary>
        public void Enqueue(in SimCommand cmd) => _pendingCommands.Add(cmd);

        /// <summary>Apply queued commands (snapshot-then-clear, so commands enqueued from inside a command
        /// handler land on the next Step), then run all modules in order, then ++Tick.</summary>
        public void Step()
        {
            _lastResults.Clear();
            if (_pendingCommands.Count > 0)
            {
                // Snapshot-then-clear: commands enqueued by a handler go into the now-empty
                // pending list and wait for the next Step instead of altering this loop.
                _applyingCommands.AddRange(_pendingCommands);
                _pendingCommands.Clear();
                for (int i = 0; i < _applyingCommands.Count; i++)
                {
                    var cmd = _applyingCommands[i];
                    // Recorded before dispatch, so unhandled and failed commands are also logged
                    // and replayed.
                    if (RecordReplay) _replay.Record(Tick, cmd); // command log: every applied command, stamped
                    var result = CommandResult.Unhandled;
                    // The first module to set Handled wins; later modules in tick order never see
                    // the command.
                    for (int m = 0; m < _modulesInTickOrder.Length && !result.Handled; m++) _modulesInTickOrder[m].TryApplyCommand(cmd, ref result);
                    _lastResults.Add((cmd, result));
                }
                _applyingCommands.Clear();
            }
            // Built after commands apply, so modules tick on the same Tick value the commands were
            // stamped with.
            var ctx = new TickContext(this, Tick);
            // Applied in fixed order: Facilities → People → Transit → Economy.
            for (int i = 0; i < _modulesInTickOrder.Length; i++) _modulesInTickOrder[i].Tick(ctx);
            // Incremented last: the commands and the module ticks in this Step all share the
            // pre-increment tick.
            Tick++;
        }

        public void Run(int ticks) { for (int i = 0; i < ticks; i++) Step(); }

        // Modules in fixed coordinator application order (Tick Orchestration). Set once by the constructor.
        private readonly ISimModule[] _modulesInTickOrder;

        // Deterministic render snapshot pipeline — reused, no per-tick allocations.
        private readonly RenderSnapshot _snapshot = new RenderSnapshot();

        /// <summary>Assemble the current render snapshot from the shared coordinator-owned buffer.</summary>
        public RenderSnapshot CaptureSnapshot(in SnapshotRequest req)
        {
            // The same instance is returned every call; callers must copy whatever they keep
            // before the next capture.
            _snapshot.Clear();
            _snapshot.Tick = Tick;
            _snapshot.Time = Time;
            _snapshot.Funds = Economy.Funds;
            _snapshot.StarLevel = Economy.StarLevel;
            _snapshot.TowerRank = Economy.TowerRank;
            _snapshot.Population = People.InTowerPopulation;
            _snapshot.AvgStress = People.AvgStress;
            _snapshot.DetailedCount = People.DetailedCount;
            _snapshot.GridVersion = Grid.Version;
            _snapshot.TransitVersion = Transit.TransitVersion;
            // Single-pass snapshot contribution: each module reads its own sorted state.
            for (int i = 0; i < _modulesInTickOrder.Length; i++) _modulesInTickOrder[i].Contribute(_snapshot, req);
            return _snapshot;
        }

        /// <summary>Data-file revision gate for replay artifacts. Combines the catalog and
        /// balance texts into one hash. Artifacts MUST NOT replay against a different catalog/balance.</summary>
        public ulong DataHash()
        {
            var catalog = Config.CatalogJson ?? EmbeddedData.ReadText("facilities.json");
            var balance = Config.BalanceJson ?? EmbeddedData.ReadText("balance.json");
            // Separator keeps the pair unambiguous: same content in a different file split must not collide.
            return Fnv.Hash64(catalog + "\x1" + balance);
        }

        /// <summary>Hash of the full saved state; equal hashes mean equal worlds.</summary>
        public ulong ComputeStateHash() => Fnv.Hash64(SaveToJson());

        // ---- Save/Load (portable save document; also the basis of the state hash). ----

        public string SaveToJson()
        {
            var w = new SaveWriter();
            w.Str("format", SaveFormat);
            w.Int("saveVersion", SaveVersion);
            w.ULong("seed", Config.Seed);
            w.Int("tick", Tick);

            var cfg = w.Object("config");
            cfg.Int("landWidthCells", Config.LandWidthCells);
            cfg.Int("detailedCap", Config.DetailedCap);
            cfg.Long("startingFundsOverride", Config.StartingFundsOverride);
            cfg.Int("constructionTicksOverride", Config.ConstructionTicksOverride);

            // RNG mid-stream state — without it a reload would redraw the mix / drift the sequence.
            var rng = w.Object("rng");
            // Only streams already created are saved; a stream first used after a load starts
            // fresh from (seed, name), as it would in an unbroken run.
            foreach (var k in _rngStreams) { var o = rng.Object(k.Key); o.ULong("state", k.Value.StateForSave); o.ULong("inc", k.Value.IncForSave); }

            Events.WriteSave(w.Object("events"));
            Grid.WriteSave(w.Object("grid"));

            // Module stockpiles — each module owns its fields; order is: facilities → people → transit → economy.
            var mods = w.Object("modules");
            Facilities.WriteSave(mods.Object("facilities"));
            People.WriteSave(mods.Object("people"));
            Transit.WriteSave(mods.Object("transit"));
            Economy.WriteSave(mods.Object("economy"));
            return w.Root.ToJsonString();
        }

        public static SimWorld LoadFromJson(string json, ITransitSystem t, IPeopleSystem p, IFacilitySystem f, IEconomySystem e, string? catalogJson = null, string? balanceJson = null)
        {
            var root = Json.Parse(json).AsObject();
            var r = new SaveReader(root);
            // Checked before anything is built so a non-save document fails without running module
            // Initialize.
            if (r.Str("format") != SaveFormat) throw new System.FormatException("not a TowerTime save");

            // Unlike the replay reader there is no null check here: a save without "config" fails
            // when its fields are read.
            var cfg = r.Object("config");
            var config = new SimConfig
            {
                Seed = r.ULong("seed"),
                LandWidthCells = cfg.Int("landWidthCells", 512),
                DetailedCap = cfg.Int("detailedCap", 0),
                StartingFundsOverride = cfg.Long("startingFundsOverride", -1L),
                ConstructionTicksOverride = cfg.Int("constructionTicksOverride", -1),
                CatalogJson = catalogJson, BalanceJson = balanceJson,
            };
            var w = new SimWorld(config, t, p, f, e);
            t.SetRiderHost(p);
            t.SetLobbyOracle(f);
            // Same construction protocol as Create: Facilities → People → Transit → Economy.
            foreach (var m in w._modulesInTickOrder) m.Initialize(w);

            // Set after Initialize so modules initialise as at a new world, then resume at the
            // saved tick.
            w.Tick = r.Int("tick");

            var rng = root.GetObject("rng");
            // Overwrites any stream Initialize already created, so draws continue mid-sequence
            // after load.
            if (rng != null) foreach (var kv in rng.Items) { var o = kv.Value.AsObject(); w._rngStreams[kv.Key] = Pcg32.FromSavedState((ulong)o.GetLong("state"), (ulong)o.GetLong("inc", 0)); }

            var evs = r.Object("events");
            if (evs != null) w.Events.ReadSave(evs);

            w.Grid.ReadSave(r.Object("grid"));

            var mods = root.GetObject("modules");
            // Read in the same Facilities → People → Transit → Economy order as written and
            // initialised.
            f.ReadSave(new SaveReader(mods.GetObject("facilities")), w);
            p.ReadSave(new SaveReader(mods.GetObject("people")), w);
            t.ReadSave(new SaveReader(mods.GetObject("transit")), w);
            e.ReadSave(new SaveReader(mods.GetObject("economy")), w);
            return w;
        }
    }
}
