/*
 * Reads the published snapshot for a given process from its named read-only memory mapping, and
 * polls that process's optional change event. TryReadFresh opens the mapping lazily through
 * TryOpen, at most once per two seconds, and retries the sequence-lock copy a few times. On any
 * failure it closes the handles and sets the next open attempt two seconds later.
 */
namespace OmsiBoardingBalancer;

using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class OmsiStateEventReader : IDisposable
{
    private const long ReopenIntervalMs = 2_000;
    private readonly byte[] snapshotBytes = new byte[OmsiStateEventContract.SnapshotSize];
    private MemoryMappedFile? mapping;
    private MemoryMappedViewAccessor? view;
    private EventWaitHandle? changedEvent;
    private int openProcessId;
    private long nextOpenAttemptMs;

    internal bool TryReadFresh(int expectedProcessId, long nowMs, out OmsiStateEventSnapshot snapshot)
    {
        snapshot = default;
        if (expectedProcessId <= 0) return false;
        // A request for a different process drops the current handles, so the mapping for the new
        // id gets opened.
        if (openProcessId != 0 && openProcessId != expectedProcessId) CloseHandles();
        if (view is null && !TryOpen(expectedProcessId, nowMs)) return false;

        try
        {
            // Up to four tries to catch an even, unchanged sequence. A header process id mismatch
            // or a snapshot that fails validation stops the loop at once, since retrying would not
            // help.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                int firstSequence = view!.ReadInt32(0);
                if (firstSequence == 0 || (firstSequence & 1) != 0) continue;
                uint headerProcessId = view.ReadUInt32(4);
                if (headerProcessId != expectedProcessId) break;

                // The snapshot is copied into a reused buffer and decoded from there only after
                // the second sequence read confirms that no write overlapped.
                view.ReadArray(OmsiStateEventContract.SnapshotOffset, snapshotBytes, 0, snapshotBytes.Length);
                Thread.MemoryBarrier();

                int secondSequence = view.ReadInt32(0);
                if (firstSequence != secondSequence || (secondSequence & 1) != 0) continue;

                snapshot = MemoryMarshal.Read<OmsiStateEventSnapshot>(snapshotBytes);
                ulong now = unchecked((ulong)Environment.TickCount64);
                if (!OmsiStateEventContract.IsValidSnapshot(snapshot, expectedProcessId, now)) break;
                return true;
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
        }

        CloseHandles();
        nextOpenAttemptMs = nowMs + ReopenIntervalMs;
        snapshot = default;
        return false;
    }

    internal bool ConsumeSignal()
    {
        try
        {
            // WaitOne(0) tests the event without blocking; with no event opened this returns
            // false.
            return changedEvent?.WaitOne(0) == true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private bool TryOpen(int processId, long nowMs)
    {
        if (nowMs < nextOpenAttemptMs) return false;
        // The next attempt time is set before trying, so a failed open waits the full interval.
        nextOpenAttemptMs = nowMs + ReopenIntervalMs;

        try
        {
            mapping = MemoryMappedFile.OpenExisting(OmsiStateEventContract.MappingName(processId), MemoryMappedFileRights.Read);
            view = mapping.CreateViewAccessor(0, OmsiStateEventContract.SharedSize, MemoryMappedFileAccess.Read);
            try
            {
                // The change event is optional: if it cannot be opened, the mapping is still used
                // and ConsumeSignal just returns false.
                changedEvent = EventWaitHandle.OpenExisting(OmsiStateEventContract.EventName(processId));
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                changedEvent = null;
            }
            openProcessId = processId;
            return true;
        }
        catch (Exception error) when (error is FileNotFoundException or IOException or
            UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            CloseHandles();
            return false;
        }
    }

    private void CloseHandles()
    {
        // Errors during disposal are ignored, and openProcessId is cleared so the next read
        // reopens from scratch.
        try { changedEvent?.Dispose(); } catch { }
        try { view?.Dispose(); } catch { }
        try { mapping?.Dispose(); } catch { }
        changedEvent = null;
        view = null;
        mapping = null;
        openProcessId = 0;
    }

    public void Dispose()
    {
        CloseHandles();
        GC.SuppressFinalize(this);
    }
}
