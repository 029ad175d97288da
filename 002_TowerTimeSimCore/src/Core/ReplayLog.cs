using System.Collections.Generic;

namespace TowerTime.SimCore.Core
{
    /// <summary>
    /// An ordered log of the commands applied during a run, each stamped with the tick it was applied.
    /// Replaying re-injects each at its tick and steps: same initial conditions + same command log → same
    /// <see cref="SimWorld.ComputeStateHash"/>.
    /// </summary>
    public sealed class ReplayLog
    {
        public const string Format = "towertime-replay-log";
        public const int LogVersion = 1;

        /// <summary>One applied command with the tick it was stamped to.</summary>
        public readonly struct Entry
        {
            public readonly int Tick;
            public readonly SimCommand Command;
            /// <summary>
            /// Stores the command by value; later changes to a caller's copy do not reach the log.
            /// </summary>
            public Entry(int tick, in SimCommand cmd) { Tick = tick; Command = cmd; }
        }

        private readonly List<Entry> _entries = new List<Entry>();
        public int Count => _entries.Count;
        public IReadOnlyList<Entry> Entries => _entries;

        /// <summary>
        /// No ordering check; callers must append in non-decreasing tick order for RunLog to
        /// re-inject everything.
        /// </summary>
        public void Record(int tick, in SimCommand cmd) => _entries.Add(new Entry(tick, cmd));
        public void Clear() => _entries.Clear();

        /// <summary>Saves the whole log as an ordered array of <c>{t,kind,...}</c> for portable replays.</summary>
        public void WriteSave(SaveWriter w)
        {
            var arr = w.Array("cmds");
            for (int i = 0; i < _entries.Count; i++)
            {
                var o = arr.AddObject();
                o.Int("t", _entries[i].Tick);
                // The command writes its fields into the same object as "t", so command field
                // names must not use "t".
                _entries[i].Command.WriteSave(o);
            }
        }

        public void ReadSave(SaveReader r)
        {
            // Replaces rather than appends, so reading twice does not duplicate entries.
            _entries.Clear();
            var arr = r.Array("cmds");
            // A missing "cmds" array leaves the log empty.
            if (arr == null) return;
            for (int i = 0; i < arr.Count; i++)
            {
                var o = new SaveReader(arr[i].AsObject());
                // A missing "t" reads as tick 0.
                _entries.Add(new Entry(o.Int("t"), SimCommand.ReadSave(o)));
            }
        }
    }
}
