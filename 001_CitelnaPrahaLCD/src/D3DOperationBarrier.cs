/*
 * Holds at most one unfinished task and the generation it was registered with, so callers can
 * check whether work is running and postpone cleanup until it ends. Remember fills the slot,
 * DrainCompleted empties it once finished, and DeferUntilCompletion chains cleanup onto it. Every
 * finished task reaches Observe.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CitelnaPrahaLCD
{
    internal sealed class D3DOperationBarrier
    {
        private readonly object sync = new object();
        private Task operation;
        /// <summary>
        /// The value -1 means no operation is recorded, and DrainCompleted resets to it.
        /// </summary>
        private int operationGeneration = -1;

        public bool Blocks
        {
            get
            {
                lock (sync)
                    return operation != null && !operation.IsCompleted;
            }
        }

        public int OperationGeneration
        {
            get { lock (sync) return operationGeneration; }
        }

        public void Remember(Task pending, int generation)
        {
            ArgumentNullException.ThrowIfNull(pending);
            // A task that is already finished is only observed and never stored, so the slot and
            // generation keep their previous values.
            if (pending.IsCompleted)
            {
                Observe(pending);
                return;
            }
            lock (sync)
            {
                // Registering the same task again is allowed, and a stored task that has finished
                // may be replaced.
                if (operation != null && !operation.IsCompleted && !ReferenceEquals(operation, pending))
                    throw new InvalidOperationException("A D3D operation is already pending across this native lifetime.");
                operation = pending;
                operationGeneration = generation;
            }
            // This continuation only observes a fault and leaves the slot filled until
            // DrainCompleted clears it.
            pending.ContinueWith(completed => Observe(completed), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public void DrainCompleted()
        {
            Task completed = null;
            lock (sync)
            {
                if (operation == null || !operation.IsCompleted) return;
                completed = operation;
                operation = null;
                operationGeneration = -1;
            }
            Observe(completed);
        }

        public bool DeferUntilCompletion(Action cleanup)
        {
            ArgumentNullException.ThrowIfNull(cleanup);
            Task pending;
            lock (sync)
            {
                pending = operation;
                // False means no cleanup was scheduled, so the caller must run it now.
                if (pending == null || pending.IsCompleted) return false;
            }
            pending.ContinueWith((completed, state) =>
            {
                Observe(completed);
                // Cleanup exceptions are swallowed so they never fault the continuation.
                try { ((Action)state)(); }
                catch { }
            }, cleanup, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return true;
        }

        private static void Observe(Task completed)
        {
            // Reading the task exception marks the ignored fault observed.
            if (completed.IsFaulted) _ = completed.Exception;
        }
    }
}
