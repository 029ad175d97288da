using System;
using System.Collections.Generic;

namespace TowerTime.SimCore.Core
{
    /// <summary>One ring entry. Replaces the repaint-everything diff outbox with a filtered stream.</summary>
    public struct SimEventRecord
    {
        public long Seq;
        public int Tick;
        public SimEventKind Kind;
        public int A;
        public int B;
        public int C;
        public string Text;  // facility id etc., null unless needed

        public SimEventRecord(long seq, int tick, SimEventKind kind, int a, int b, int c, string text)
        { Seq = seq; Tick = tick; Kind = kind; A = a; B = b; C = c; Text = text; }
    }

    public sealed class EventLog
    {
        private readonly SimEventRecord[] _ring;
        private long _nextSeq;
        private int _count;

        /// <summary>
        /// Capacity must be positive, or the modulo in Post divides by zero.
        /// </summary>
        public EventLog(int capacity = 512) { _ring = new SimEventRecord[capacity]; }

        public long NextSeq => _nextSeq;
        public int Count => _count;   // how many are retained (<= capacity)

        public void Post(int tick, SimEventKind kind, int a = 0, int b = 0, int c = 0, String text = null)
        {
            var rec = new SimEventRecord(_nextSeq, tick, kind, a, b, c, text);
            // Slot is Seq modulo capacity, so once full each new record overwrites the oldest one.
            _ring[(int)(_nextSeq % _ring.Length)] = rec;
            _nextSeq++;
            if (_count < _ring.Length) _count++;
        }

        /// <summary>Copies retained records with Seq >= sinceSeq into the given list. Returns copied count.</summary>
        public int CopySince(long sinceSeq, List<SimEventRecord> into, int max = int.MaxValue)
        {
            // Seq of the oldest retained record; anything older has already been overwritten.
            long oldest = _nextSeq - _count;
            // Requests older than the ring's contents are clamped to the oldest record, so a slow
            // reader silently skips events it missed rather than getting an error.
            long from = sinceSeq < oldest ? oldest : sinceSeq;
            int copied = 0;
            // Records come back in Seq order; the caller should resume from the last Seq it
            // received plus one.
            for (long s = from; s < _nextSeq && copied < max; s++, copied++)
                into.Add(_ring[(int)(s % _ring.Length)]);
            return copied;
        }

        public void WriteSave(SaveWriter w)
        {
            w.Long("nextSeq", _nextSeq);
            // The ring is transient; only the sequence counter is saved.
        }

        public void ReadSave(SaveReader r)
        {
            // Sequence numbers keep rising across a load so readers never see a Seq reused, but no
            // old records are retained after the load.
            _nextSeq = r.Long("nextSeq", 0);
            _count = 0;
        }
    }
}
