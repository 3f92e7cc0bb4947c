/*
 * Holds shared state for an update or repair: Progress keeps byte and item counters that worker
 * threads change through Interlocked while the window reads them, and Plan lists what has to be
 * fetched and its byte sizes. Reset seeds the byte counters, Set names the stage and item range,
 * and Step, Moved and Worked advance them as work goes on.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Fenvafen.Launcher
{
    // Progress counters, updated from worker threads and read by the window.
    internal sealed class Progress
    {
        private long done, total, net;
        private int index, count;

        public long Done { get { return Interlocked.Read(ref done); } }
        public long Total { get { return Interlocked.Read(ref total); } }
        public long Net { get { return Interlocked.Read(ref net); } }
        public int Index { get { return index; } }
        public int Count { get { return count; } }

        public volatile Stage Stage;
        public volatile string Name = "";
        public volatile bool Cancel;

        public void Reset(long newTotal, long alreadyDone)
        {
            Interlocked.Exchange(ref total, newTotal);
            // Net is not reset, so it keeps adding up across calls.
            Interlocked.Exchange(ref done, alreadyDone);
        }
        public void Set(Stage stage, int newIndex, int newCount, string name)
        {
            Stage = stage;
            Name = name ?? "";
            Interlocked.Exchange(ref index, newIndex);
            Interlocked.Exchange(ref count, newCount);
        }
        public void Step() { Interlocked.Increment(ref index); }
        public void Moved(long bytes)
        {
            Interlocked.Add(ref done, bytes);
            // A negative count lowers done but never net: from zero, Moved(10000) then
            // Moved(-4096) leaves done at 5904 and net at 10000.
            if (bytes > 0) Interlocked.Add(ref net, bytes);
        }
        public void Worked(long bytes) { Interlocked.Add(ref done, bytes); }
    }

    // What an update or repair has to fetch.
    internal sealed class Plan
    {
        public bool Fresh;
        public Release.LauncherEntry Launcher;
        public readonly List<Release.FileEntry> Files = new List<Release.FileEntry>();
        public readonly List<Release.ModEntry> Mods = new List<Release.ModEntry>();
        public readonly List<Release.PackItem> Chunks = new List<Release.PackItem>();
        public readonly List<Release.PackItem> Entries = new List<Release.PackItem>();
        public readonly List<string> Stale = new List<string>();
        public long Bytes, OnDisk;
        /// <summary>
        /// Clamped at zero: Bytes 100 with OnDisk 120 gives 0, not -20.
        /// </summary>
        public long Download { get { return Math.Max(0, Bytes - OnDisk); } }
        /// <summary>
        /// Stale, Fresh and Launcher are not counted, so NothingToFetch can be true while Stale
        /// still holds names.
        /// </summary>
        public int Items { get { return Files.Count + Mods.Count + Chunks.Count + Entries.Count; } }
        public bool NothingToFetch { get { return Items == 0; } }
    }
}
