using System;
using System.Threading;
using System.Threading.Tasks;

namespace ThymeApp
{
    /// <summary>
    /// Parallel loop helper for the file-search pipeline. Every thread running the body
    /// is lowered to BelowNormal priority for the loop and restored to its previous
    /// priority afterward.
    /// </summary>
    internal static class FileSearchBelowNormalParallel
    {
        /// <summary>Parallel.For with every executing thread (pool workers AND the
        /// participating caller) pinned to BelowNormal for the body's duration and
        /// restored to its exact previous priority afterward.</summary>
        public static void For(int fromInclusive, int toExclusive, int degree, Action<int> body)
        {
            if (toExclusive <= fromInclusive)
            {
                return;
            }
            // A degree of 1 or less runs inline on the caller with its priority untouched.
            if (degree <= 1)
            {
                for (int i = fromInclusive; i < toExclusive; i++)
                {
                    body(i);
                }
                return;
            }
            // Thread-local init and finally run once per thread per loop, so priority is changed
            // and restored once per thread, not once per index.
            Parallel.For(fromInclusive, toExclusive, new ParallelOptions { MaxDegreeOfParallelism = degree },
                () =>
                {
                    Thread thread = Thread.CurrentThread;
                    ThreadPriority previous = thread.Priority;
                    try
                    {
                        if (previous != ThreadPriority.BelowNormal)
                        {
                            thread.Priority = ThreadPriority.BelowNormal;
                        }
                    }
                    catch
                    {
                    }
                    return new BelowNormalPin(thread, previous);
                },
                (i, state, pin) =>
                {
                    body(i);
                    return pin;
                },
                pin =>
                {
                    // Restore the thread's priority from before the loop.
                    try
                    {
                        // The original priority is restored even if it was BelowNormal already, so
                        // pool threads are not left lowered.
                        if (pin.Thread.Priority != pin.Previous)
                        {
                            pin.Thread.Priority = pin.Previous;
                        }
                    }
                    catch
                    {
                    }
                });
        }

        private struct BelowNormalPin
        {
            public readonly Thread Thread;
            public readonly ThreadPriority Previous;
            public BelowNormalPin(Thread thread, ThreadPriority previous)
            {
                Thread = thread;
                Previous = previous;
            }
        }
    }

    /// <summary>
    /// One matched record awaiting the global ranking decision. Pairs the matched
    /// snapshot record with its snapshot index.
    /// </summary>
    public struct FileSearchRankCandidate
    {
        public readonly int SnapshotIndex;
        public readonly FileSearchRecord Record;
        public FileSearchRankCandidate(int snapshotIndex, FileSearchRecord record)
        {
            SnapshotIndex = snapshotIndex;
            Record = record;
        }
    }
}
