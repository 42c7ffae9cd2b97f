/*
 * Holds at most one in-flight Task with its generation, so callers can ask TryPass whether a new
 * operation may start, or await the current one with DrainAsync. Faults are read from the task's
 * Exception so they do not go unobserved, but they are never rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeTo.Mapy;

/// <summary>
/// Tracks the remote operation currently using the D3D render target, so that a new
/// operation is not started while a previous one is still in flight.
/// </summary>
internal sealed class D3DOperationFence
{
    private Task? pending;
    private int pendingGeneration = -1;

    /// <summary>
    /// Generation whose remote D3D operation is still in flight; -1 means none.
    /// </summary>
    internal int PendingGeneration => this.pendingGeneration;

    internal void Remember(Task operation, int generation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // A finished operation is observed and not stored, which leaves any earlier pending entry
        // in place.
        if (operation.IsCompleted)
        {
            Observe(operation);
            return;
        }

        Task? previous = this.pending;
        if (previous is not null && !previous.IsCompleted && !ReferenceEquals(previous, operation))
        {
            throw new InvalidOperationException(
                "A remote D3D operation is already in flight.");
        }

        this.pending = operation;
        this.pendingGeneration = generation;
        // This continuation runs only if the task faults, and it marks the exception as observed.
        // It does not clear pending; only TryPass does.
        _ = operation.ContinueWith(
            observed => Observe(observed),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously |
            TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.NotOnRanToCompletion,
            TaskScheduler.Default);
    }

    internal bool TryPass()
    {
        Task? operation = this.pending;
        if (operation is null)
        {
            return true;
        }

        if (!operation.IsCompleted)
        {
            return false;
        }

        Observe(operation);
        this.pending = null;
        this.pendingGeneration = -1;
        return true;
    }

    internal async Task DrainAsync()
    {
        Task? operation = this.pending;
        if (operation is null)
        {
            return;
        }

        // Any failure, cancellation included, is swallowed so that draining always completes;
        // TryPass then clears the finished entry.
        try
        {
            await operation.ConfigureAwait(false);
        }
        catch
        {
            Observe(operation);
        }

        _ = TryPass();
    }

    private static void Observe(Task operation)
    {
        if (operation.IsFaulted)
        {
            _ = operation.Exception;
        }
    }
}
