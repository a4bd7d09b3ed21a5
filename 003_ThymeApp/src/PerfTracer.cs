namespace ThymeApp
{
    using System;
    using System.Diagnostics;
    using System.Windows.Threading;

    // ─── PerfTracer ────────────────────────────────────────────────
    //
    // Lightweight wall-clock instrumentation:
    //
    //   var span = PerfTracer.Begin("Settings.Save"); ...code... span.End();
    //
    // Every ended span is recorded into an in-memory ring buffer of the
    // last 100 entries, which GetSnapshot can dump for display.
    //
    // When the THYME_PERF environment variable is "1", spans exceeding
    // SlowThresholdMs are additionally written to the log with a
    // "[PERF SLOW]" prefix so they stay out of the noise.
    public static class PerfTracer
    {
        /// <summary>
        /// Spans exceeding this wall-clock threshold get escalated
        /// to a separate log line with a "[PERF SLOW]" prefix so they're
        /// easy to grep for.
        /// </summary>
        public const double SlowThresholdMs = 50.0;

        /// <summary>True when THYME_PERF env var is set to 1. Gates
        /// the Log.ToFile call for slow spans. The tracer always records
        /// into the ring buffer regardless — verbose mode only
        /// controls the file-log side.</summary>
        public static readonly bool Verbose =
            string.Equals(Environment.GetEnvironmentVariable("THYME_PERF"), "1", StringComparison.Ordinal);

        // Ring buffer of recent spans. Index = head % size, wraps
        // silently.
        private const int RingSize = 100;
        private static readonly PerfEntry[] _ring = new PerfEntry[RingSize];
        private static int _ringHead = 0;
        private static readonly object _ringLock = new object();

        /// <summary>
        /// Begin a perf span. Call <see cref="PerfSpan.End"/> on the
        /// returned value to record its duration. The span is a value
        /// type so no heap allocation happens on the hot path.
        /// </summary>
        public static PerfSpan Begin(string name)
        {
            return new PerfSpan(name);
        }

        // ── Internals ──

        internal static void Record(string name, double ms)
        {
            lock (_ringLock)
            {
                // The write goes to head modulo 100 before the increment, so the 101st span
                // overwrites slot 0, the oldest entry.
                _ring[_ringHead % RingSize] = new PerfEntry(name, ms, DateTime.UtcNow);
                _ringHead++;
            }

            // The slow-span log runs outside the lock, so file I/O never blocks other threads that
            // are recording spans.
            if (Verbose && ms >= SlowThresholdMs)
            {
                Log.ToFile($"[PERF SLOW] {name}: {ms:F1}ms");
            }
        }

        /// <summary>Dump the last N spans for Help/debug display.</summary>
        public static string GetSnapshot(int count = RingSize)
        {
            var sb = new System.Text.StringBuilder();
            lock (_ringLock)
            {
                // Before the buffer has wrapped, only the first _ringHead slots are filled; after
                // wrapping, all 100 are.
                int size = Math.Min(_ringHead, RingSize);
                int take = Math.Min(count, size);
                // Adding 2*RingSize keeps the left operand non-negative, because take is never
                // more than _ringHead. Example: head 130, take 10 gives (130-10+200)%100 = 20, so
                // slots 20..29 are read, oldest first.
                int start = (_ringHead - take + (RingSize * 2)) % RingSize;
                for (int i = 0; i < take; i++)
                {
                    var e = _ring[(start + i) % RingSize];
                    // Skips slots that have never been written, since their default entry has a
                    // null name.
                    if (e.Name == null) continue;
                    sb.AppendLine($"{e.Timestamp:HH:mm:ss.fff} [{e.Name}] {e.Ms:F1}ms");
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Span for wall-clock measurement. Construct via
    /// <see cref="PerfTracer.Begin"/> and call <see cref="End"/> to
    /// record it. Safe to abandon mid-scope — the only side effect is
    /// the lost measurement.
    /// </summary>
    public struct PerfSpan
    {
        private readonly string _name;
        private readonly long _startTicks;

        internal PerfSpan(string name)
        {
            _name = name;
            // Uses raw Stopwatch ticks, which are converted to milliseconds in End with
            // Stopwatch.Frequency.
            _startTicks = Stopwatch.GetTimestamp();
        }

        /// <summary>Record this span's duration, measured from the
        /// span's start. Each call records a new entry.</summary>
        public void End()
        {
            // A default(PerfSpan) has a null name and records nothing.
            if (_name == null) return; // default-constructed span
            // Example: 500,000 ticks at a frequency of 10,000,000 gives 500000*1000/10000000 =
            // 50.0 ms, which sits exactly at the slow threshold.
            double ms = (Stopwatch.GetTimestamp() - _startTicks) * 1000.0 / Stopwatch.Frequency;
            PerfTracer.Record(_name, ms);
        }
    }

    internal readonly struct PerfEntry
    {
        public readonly string Name;
        public readonly double Ms;
        public readonly DateTime Timestamp;
        public PerfEntry(string name, double ms, DateTime timestamp)
        {
            Name = name; Ms = ms; Timestamp = timestamp;
        }
    }
}
