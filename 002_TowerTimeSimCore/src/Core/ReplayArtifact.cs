using System;
using TowerTime.SimCore.Core;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// A whole-game, file-backable replay: initial conditions + the command log + the final state hash.
    /// Replaying re-runs the sim from the initial conditions and the per-tick command log and checks the
    /// final <see cref="SimWorld.ComputeStateHash"/>.
    /// </summary>
    public sealed class ReplayArtifact
    {
        public const string Format = "towertime-replay";
        public const int ReplayVersion = 1;

        /// <summary>
        /// Defaults to the running build's version on construction; FromJson overwrites it with the
        /// stored value, and replay never compares it.
        /// </summary>
        public string SimVersion = SimWorld.SimVersion;
        /// <summary>
        /// Only Verify checks this; Replay re-runs even when the data hash differs.
        /// </summary>
        public ulong DataHash;                 // facilities.json + balance.json hash — refuses cross-version drift
        public ulong Seed;
        public int LandWidthCells = 512;
        public int DetailedCap;
        /// <summary>
        /// Negative means no override, matching SimConfig.Default; FromJson falls back to -1 when
        /// the key is missing.
        /// </summary>
        public long StartingFundsOverride = -1;
        public int ConstructionTicksOverride = -1;
        public int FinalTick;
        public ulong FinalStateHash;
        /// <summary>
        /// Population, Star, Funds and TowerRank are display copies; verification compares only
        /// FinalStateHash.
        /// </summary>
        public int Population;                 // meta (not hashed)
        public int Star;
        public long Funds;
        public bool TowerRank;
        public readonly ReplayLog Log = new ReplayLog();

        /// <summary>Build an artifact from a SimWorld that has been RUN with <c>RecordReplay</c> on the whole way.</summary>
        public static ReplayArtifact Capture(SimWorld world)
        {
            // Capture must run before any further Step, or FinalTick and FinalStateHash would
            // describe a later state than the log.
            var a = new ReplayArtifact
            {
                SimVersion = SimWorld.SimVersion,
                DataHash = world.DataHash(), Seed = world.Config.Seed, LandWidthCells = world.Config.LandWidthCells,
                DetailedCap = world.Config.DetailedCap, StartingFundsOverride = world.Config.StartingFundsOverride,
                ConstructionTicksOverride = world.Config.ConstructionTicksOverride, FinalTick = world.Tick,
                FinalStateHash = world.ComputeStateHash(), Population = world.People.StarPopulation, Star = world.Economy.StarLevel,
                Funds = world.Economy.Funds, TowerRank = world.Economy.TowerRank,
            };
            // Entries are copied in applied order, which RunLog relies on: it only moves forward
            // through the list.
            foreach (var e in world.Replay.Entries) a.Log.Record(e.Tick, e.Command);
            return a;
        }

        public string ToJson()
        {
            var root = new SaveWriter();
            root.Str("format", Format); root.Int("replayVersion", ReplayVersion); root.Str("simVersion", SimVersion);
            // Written through SaveWriter.ULong, which stores the bits as a signed long; values
            // above long.MaxValue come out negative in the JSON and round-trip back through the
            // ulong cast.
            root.ULong("dataHash", DataHash); root.ULong("seed", Seed);
            var c = root.Object("config");
            c.Int("landWidthCells", LandWidthCells); c.Int("detailedCap", DetailedCap); c.Long("startingFundsOverride", StartingFundsOverride); c.Int("constructionTicksOverride", ConstructionTicksOverride);
            root.Int("finalTick", FinalTick); root.ULong("finalStateHash", FinalStateHash);
            var m = root.Object("meta");
            m.Int("population", Population); m.Int("star", Star); m.Long("funds", Funds); m.Bool("towerRank", TowerRank);
            Log.WriteSave(root.Object("log"));
            return root.Root.ToJsonString();
        }

        /// <summary>Reads an artifact; throws if the document is not a replay artifact.</summary>
        public static ReplayArtifact FromJson(string json)
        {
            var rd = new SaveReader(Json.Parse(json).AsObject());
            // A missing "format" reads as the empty string and is rejected the same way as a wrong
            // one.
            if (rd.Str("format") != Format) throw new FormatException("not a TowerTime replay artifact");
            var a = new ReplayArtifact
            {
                SimVersion = rd.Str("simVersion"), DataHash = rd.ULong("dataHash"), Seed = rd.ULong("seed"),
                FinalTick = rd.Int("finalTick"), FinalStateHash = rd.ULong("finalStateHash"),
            };
            var c = rd.Object("config");
            // A missing config block leaves the field initialisers in place: width 512, no
            // overrides, DetailedCap 0 (unlimited).
            if (c != null) { a.LandWidthCells = c.Int("landWidthCells", 512); a.DetailedCap = c.Int("detailedCap"); a.StartingFundsOverride = c.Long("startingFundsOverride", -1); a.ConstructionTicksOverride = c.Int("constructionTicksOverride", -1); }
            var m = rd.Object("meta");
            if (m != null) { a.Population = m.Int("population"); a.Star = m.Int("star"); a.Funds = m.Long("funds"); a.TowerRank = m.Bool("towerRank"); }
            var lg = rd.Object("log");
            // A missing log yields an empty command list, so replay just steps to FinalTick with
            // no commands.
            if (lg != null) a.Log.ReadSave(lg);
            return a;
        }
    }

    /// <summary>Outcome of replaying an artifact and comparing the final hash.</summary>
    public readonly struct ReplayResult
    {
        public readonly bool Ok;
        public readonly ReplayMismatch Mismatch;
        public readonly ulong ExpectedHash, ActualHash;
        public readonly int FinalTick;
        public ReplayResult(bool ok, ReplayMismatch mismatch, ulong expected, ulong actual, int finalTick) { Ok = ok; Mismatch = mismatch; ExpectedHash = expected; ActualHash = actual; FinalTick = finalTick; }
    }

    /// <summary>Re-runs an artifact deterministically (initial conditions + command log → same final hash).</summary>
    public static class ReplayRunner
    {
        /// <summary>Re-run the world from the artifact and return it (in-memory only, no file IO).</summary>
        public static SimWorld Replay(ReplayArtifact a, string? catalogJson = null, string? balanceJson = null)
        {
            var world = NewWorld(a, catalogJson, balanceJson);
            RunLog(world, a);
            return world;
        }

        /// <summary>Re-run and compare the final state hash. <c>Ok</c> means bit-match.</summary>
        public static ReplayResult Verify(ReplayArtifact a, string? catalogJson = null, string? balanceJson = null)
        {
            var world = NewWorld(a, catalogJson, balanceJson);
            // Checked before running so a catalog/balance mismatch is reported as DataHash rather
            // than as a confusing final-hash mismatch; ActualHash and FinalTick are 0 here.
            if (world.DataHash() != a.DataHash) return new ReplayResult(false, ReplayMismatch.DataHash, a.FinalStateHash, 0, 0);
            RunLog(world, a);
            var actual = world.ComputeStateHash();
            var ok = actual == a.FinalStateHash;
            // FinalTick is the world's tick, which equals the artifact's FinalTick unless the
            // artifact's FinalTick is at or below the start tick.
            return new ReplayResult(ok, ok ? ReplayMismatch.None : ReplayMismatch.StateHash, a.FinalStateHash, actual, world.Tick);
        }

        private static SimWorld NewWorld(ReplayArtifact a, string? catalogJson, string? balanceJson)
        {
            var cfg = new SimConfig { Seed = a.Seed, LandWidthCells = a.LandWidthCells, DetailedCap = a.DetailedCap, StartingFundsOverride = a.StartingFundsOverride, ConstructionTicksOverride = a.ConstructionTicksOverride, CatalogJson = catalogJson, BalanceJson = balanceJson };
            var world = SimWorldFactory.CreateDefault(cfg);
            // Without this the replay world would append every re-injected command to its own log.
            world.RecordReplay = false; // don't re-record
            return world;
        }

        // Re-inject every command at its recorded tick, then step until FinalTick.
        private static void RunLog(SimWorld world, ReplayArtifact a)
        {
            var entries = a.Log.Entries;
            int i = 0;
            // If FinalTick is 0 or below, no step runs and no command is injected.
            while (world.Tick < a.FinalTick)
            {
                while (i < entries.Count && entries[i].Tick == world.Tick) world.Enqueue(entries[i++].Command);
                // Commands enqueued before Step are stamped with the current Tick by Step, so the
                // re-recorded tick matches the logged one.
                world.Step();
            }
        }
    }
}
