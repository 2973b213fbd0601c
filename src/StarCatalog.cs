/*
 * Collects star records per source and publishes them under one shared technique. Begin pushes a
 * capture scope onto a per-thread stack, and Add appends normalized records to it. Complete must
 * pop scopes in reverse order; on success it replaces that source's batch, and a new technique
 * drops all earlier batches. The epoch, revision, technique, source list and failure text are
 * shared under s_lock. Reset bumps the epoch, so scopes opened before it are discarded when they
 * complete.
 */
using System;
using System.Collections.Generic;

namespace KSARS.Visuals;

// Collects star records per source in capture scopes: Begin opens a scope,
// Add records into it, and Complete publishes the batch for its technique.
internal static class StarCatalog
{
    private static readonly object s_lock = new();
    /// <summary>
    /// Pairs of source and batch, keyed by reference and kept in first-publish order, which is also
    /// the order Snapshot concatenates them in.
    /// </summary>
    private static List<KeyValuePair<object, Entry[]>> s_sources = new();
    private static object? s_technique;
    /// <summary>
    /// Copied into each scope at Begin; a mismatch at Complete marks the scope stale.
    /// </summary>
    private static int s_epoch;
    /// <summary>
    /// Incremented on every publish and every Reset so readers can detect a change.
    /// </summary>
    private static int s_revision;
    private static string? s_failure;

    /// <summary>
    /// The innermost open scope on this thread. Each scope links back through Previous to the scope
    /// it shadowed.
    /// </summary>
    [ThreadStatic]
    private static CaptureScope? s_current;

    internal readonly record struct Entry(OpticalVector Direction, byte Scale, uint PackedRgb);

    internal static CaptureScope? Current => s_current;

    internal static int Revision
    {
        get { lock (s_lock) { return s_revision; } }
    }

    internal static string? Failure
    {
        get { lock (s_lock) { return s_failure; } }
    }

    internal sealed class CaptureScope
    {
        internal CaptureScope(
            object source,
            object technique,
            int epoch,
            CaptureScope? previous)
        {
            Source = source;
            Technique = technique;
            Epoch = epoch;
            Previous = previous;
        }

        internal object Source { get; }
        internal object Technique { get; }
        internal int Epoch { get; }
        internal CaptureScope? Previous { get; }
        internal bool Failed { get; set; }
        internal bool Completed { get; set; }
        internal List<Entry> Entries { get; } = new();

        /// <summary>
        /// A direction that fails to normalize marks the whole scope failed instead of skipping
        /// that record, so Complete discards the entire batch.
        /// </summary>
        internal void Add(OpticalVector direction, byte scale, uint packedRgb)
        {
            if (!RelativisticOptics.TryNormalize(direction, out direction))
            {
                Failed = true;
                return;
            }

            Entries.Add(new Entry(direction, scale, packedRgb));
        }
    }

    internal static CaptureScope? Begin(object source, object technique)
    {
        if (source is null || technique is null)
        {
            return null;
        }

        int epoch;
        lock (s_lock) { epoch = s_epoch; }
        var scope = new CaptureScope(source, technique, epoch, s_current);
        s_current = scope;
        return scope;
    }

    internal static bool Complete(CaptureScope? scope, bool success)
    {
        if (scope is null || scope.Completed)
        {
            return false;
        }

        // Only this thread's innermost scope may complete. A stale scope is marked completed so it
        // cannot retry. An out-of-order scope stays open, and s_current is left unchanged.
        if (!ReferenceEquals(s_current, scope))
        {
            lock (s_lock)
            {
                if (scope.Epoch != s_epoch)
                {
                    scope.Completed = true;
                    s_failure = "star catalog batch discarded: stale capture scope";
                }
                else
                {
                    s_failure = "star catalog batch rejected: out-of-order capture scope";
                }
            }

            return false;
        }

        // The scope is popped before the success checks, so a failed batch still unwinds the
        // stack.
        s_current = scope.Previous;
        scope.Completed = true;
        if (!success || scope.Failed)
        {
            lock (s_lock)
            {
                s_failure = scope.Failed
                    ? "star catalog batch discarded: invalid record"
                    : "star catalog batch discarded: native loader aborted";
            }

            return false;
        }

        lock (s_lock)
        {
            // Checked again under the lock because Reset may run on another thread between Begin
            // and here.
            if (scope.Epoch != s_epoch)
            {
                s_failure = "star catalog batch discarded: stale capture scope";
                return false;
            }

            // Switching technique drops the batches of every source published for the previous
            // one.
            if (!ReferenceEquals(s_technique, scope.Technique))
            {
                s_technique = scope.Technique;
                s_sources = new List<KeyValuePair<object, Entry[]>>();
            }

            // Copied so the published batch is not affected by later changes to the scope's list.
            Entry[] entries = scope.Entries.ToArray();
            int index = s_sources.FindIndex(
                pair => ReferenceEquals(pair.Key, scope.Source));
            var replacement = new KeyValuePair<object, Entry[]>(
                scope.Source,
                entries);
            if (index >= 0)
            {
                s_sources[index] = replacement;
            }
            else
            {
                s_sources.Add(replacement);
            }
            ++s_revision;
        }

        return true;
    }

    internal static Entry[]? Snapshot(object technique)
    {
        lock (s_lock)
        {
            // Returns null for a null or different technique, but an empty array when the
            // technique matches and nothing has been published.
            if (technique is null
                || !ReferenceEquals(s_technique, technique))
            {
                return null;
            }

            var result = new List<Entry>();
            foreach (var pair in s_sources)
            {
                result.AddRange(pair.Value);
            }

            return result.ToArray();
        }
    }

    internal static void Reset()
    {
        lock (s_lock)
        {
            // s_current is thread-static, so only the calling thread's scope stack is cleared.
            // Scopes still open on other threads fail the epoch check when they complete.
            ++s_epoch;
            ++s_revision;
            s_technique = null;
            s_sources = new List<KeyValuePair<object, Entry[]>>();
            s_failure = null;
        }

        s_current = null;
    }

    internal static string Describe()
    {
        lock (s_lock)
        {
            int records = 0;
            foreach (var pair in s_sources)
            {
                records += pair.Value.Length;
            }

            // Counts records across every published source; "degraded" appears whenever any
            // failure has been recorded since the last Reset.
            string status = s_failure is null ? "raw" : "degraded: " + s_failure;
            return $"{records} raw records across {s_sources.Count} source(s); {status}";
        }
    }
}
