/*
 * Collects per-name timing statistics in a static dictionary keyed by section name. StartSample
 * takes a Stopwatch timestamp. EndSample adds the elapsed ticks to that name's count, total and
 * maximum, and to one of five duration buckets. Dump writes every section to the log as CSV,
 * sorted by total time. SampleScope wraps the same pair for using blocks.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Verse;

namespace StorageNetwork
{
    // Простенький per-section тайминг: код оборачивается в Profiler.StartSample() +
    // try/finally Profiler.EndSample(...). Управление:
    //   Profiler.Enabled = true / Dump() / Reset() — дамп идёт в лог игры.

    public static class Profiler
    {
        // По умолчанию выключен: тогда StartSample возвращает 0 и замер ничего не стоит.
        public static bool Enabled = false;

        /// <summary>
        /// Entry is a struct, so EndSample reads a copy, updates it and stores it back; without the
        /// store the update would be lost.
        /// </summary>
        private struct Entry
        {
            public long count;
            public long totalTicks;
            public long maxTicks;
            // Бакеты: < 10 µs, < 100 µs, < 1 ms, < 10 ms, >= 10 ms.
            public long b0_lt10us, b1_lt100us, b2_lt1ms, b3_lt10ms, b4_ge10ms;
        }

        // Use an array of pre-computed tick thresholds: comparing in ticks avoids
        // an extra float division per measurement.
        // Stopwatch.Frequency on Windows = 10 000 000, thus 10 µs = 100 tick.
        private const int BucketCount = 5;
        /// <summary>
        /// Four cut-offs are enough because the fifth bucket has no upper bound.
        /// </summary>
        private static readonly long[] _bucketThresholdsTicks = new long[BucketCount - 1]; // 10µs, 100µs, 1ms, 10ms.

        static Profiler()
        {
            // Example at a Frequency of 10 000 000: ticksPerUs is 10, and the thresholds become
            // 100, 1000, 10000 and 100000 ticks.
            var ticksPerUs = Stopwatch.Frequency / 1_000_000.0;
            _bucketThresholdsTicks[0] = (long)(10    * ticksPerUs);
            _bucketThresholdsTicks[1] = (long)(100   * ticksPerUs);
            _bucketThresholdsTicks[2] = (long)(1000  * ticksPerUs);
            _bucketThresholdsTicks[3] = (long)(10000 * ticksPerUs);
        }

        /// <summary>
        /// Takes a start timestamp if the profiler is enabled, otherwise 0.
        /// </summary>
        public static long StartSample()
        {
            return Enabled ? Stopwatch.GetTimestamp() : 0L;
        }

        /// <summary>
        /// Records sample with given name, assuming <paramref name="t0"/> came from StartSample.
        /// If t0 is 0 (disabled), nothing happens — allows pairing without extra branching in caller.
        /// </summary>
        public static void EndSample(string name, long t0)
        {
            // The test is on t0 rather than Enabled. A sample begun while enabled is still
            // recorded if Enabled is turned off before it ends.
            if (t0 == 0) return;
            var dt = Stopwatch.GetTimestamp() - t0;
            // A missing name leaves e as all zeros, so the first sample starts a fresh entry.
            _entries.TryGetValue(name, out var e);
            e.count++;
            e.totalTicks += dt;
            if (dt > e.maxTicks) e.maxTicks = dt;
            // Each sample lands in exactly one bucket. For example, 5000 ticks at 10 MHz (500 µs)
            // falls in the under-1 ms bucket.
            if (dt < _bucketThresholdsTicks[0]) e.b0_lt10us++;
            else if (dt < _bucketThresholdsTicks[1]) e.b1_lt100us++;
            else if (dt < _bucketThresholdsTicks[2]) e.b2_lt1ms++;
            else if (dt < _bucketThresholdsTicks[3]) e.b3_lt10ms++;
            else e.b4_ge10ms++;
            _entries[name] = e;
        }

        /// <summary>
        /// Syntax sugar for using in patch blocks:
        /// using var _t = Profiler.Sample("ThingsOfDef");
        /// </summary>
        public readonly struct SampleScope : System.IDisposable
        {
            private readonly string _name;
            private readonly long _t0;
            public SampleScope(string name)
            {
                _name = name;
                _t0 = StartSample();
            }
            /// <summary>
            /// Records on leaving the using block. A default SampleScope has t0 of 0, so disposing
            /// it records nothing.
            /// </summary>
            public void Dispose() => EndSample(_name, _t0);
        }

        public static Profiler.SampleScope Sample(string name)
        {
            return new SampleScope(name);
        }

        public static void Dump()
        {
            if (_entries.Count == 0)
            {
                Log.Message("[SN Profile START]\n(empty)\n[SN Profile END]");
                return;
            }

            // Sort by current total descending — most expensive head of the log.
            var slot = new List<KeyValuePair<string, Entry>>(_entries);
            // The entries are copied into a list first because a Dictionary cannot be sorted.
            // Sorting is by total ticks, descending.
            slot.Sort((a, b) => b.Value.totalTicks.CompareTo(a.Value.totalTicks));

            var invariantCulture = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("[SN Profile START]");
            sb.AppendLine("section,count,total_ms,avg_us,max_us,lt10us,lt100us,lt1ms,lt10ms,ge10ms");
            double ticksPerMs = Stopwatch.Frequency / 1000.0;
            double ticksPerUs = Stopwatch.Frequency / 1_000_000.0;
            foreach (var kv in slot)
            {
                var e = kv.Value;
                var totalMs = e.totalTicks / ticksPerMs;
                // The zero-count guard avoids dividing by zero. Every stored entry has at least
                // one sample.
                var avgUs = e.count > 0 ? (e.totalTicks / (double)e.count) / ticksPerUs : 0;
                var maxUs = e.maxTicks / ticksPerUs;
                // Invariant culture keeps the decimal separator a dot, so the comma-separated
                // columns stay unambiguous.
                sb.AppendFormat(invariantCulture,
                    "{0},{1},{2:F2},{3:F2},{4:F2},{5},{6},{7},{8},{9}\n",
                    kv.Key, e.count, totalMs, avgUs, maxUs,
                    e.b0_lt10us, e.b1_lt100us, e.b2_lt1ms, e.b3_lt10ms, e.b4_ge10ms);
            }
            sb.AppendLine("[SN Profile END]");
            Log.Message(sb.ToString());
        }

        /// <summary>
        /// Clears every section but leaves Enabled as it is.
        /// </summary>
        public static void Reset() => _entries.Clear();

        /// <summary>
        /// Keys use the default string comparer, so names that differ only in case count as
        /// separate sections.
        /// </summary>
        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(32);
    }
}
