/*
 * Defines the shared-memory layout and checks for snapshots that another process publishes, and
 * tracks which parts of that state changed between reads. TryDecodeCommitted copies the snapshot
 * under a sequence counter and then passes it to IsValidSnapshot for identity, flag and age
 * checks. OmsiStateEventCursor.Observe takes an accepted snapshot, compares each generation
 * counter with the previous one and reports which ones moved. Reset makes the next Observe count
 * as a new session.
 */
namespace OmsiBoardingBalancer;

using System.Buffers.Binary;
using System.Runtime.InteropServices;

internal static class OmsiStateEventContract
{
    internal const uint Magic = 0x3153_454F;
    internal const ushort AbiVersion = 1;
    /// <summary>
    /// The shared block starts with an 8-byte header, holding a 32-bit sequence counter at offset 0
    /// and the publisher's process id at offset 4. The snapshot follows it, for 184 bytes in all.
    /// </summary>
    internal const int SnapshotOffset = 8;
    internal const int SnapshotSize = 176;
    internal const int SharedSize = checked(SnapshotOffset + SnapshotSize);
    internal const int HumansValidatedPerTick = 64;
    internal const ulong MaximumSnapshotAgeMs = 12_000;
    internal const string MappingNamePrefix = @"Local\RalmeTo.OmsiStateEvents.v1.";
    internal const string EventNamePrefix = @"Local\RalmeTo.OmsiStateEventsChanged.v1.";

    /// <summary>
    /// Names are built per process and formatted with the invariant culture, so reader and
    /// publisher form the same string whatever the locale.
    /// </summary>
    internal static string MappingName(int processId) => MappingNamePrefix + processId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    internal static string EventName(int processId) => EventNamePrefix + processId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Ceiling division of humans by the per-tick batch: 130 humans give (130 + 63) / 64 = 3 ticks,
    /// 64 give 1, and zero or negative counts give 0.
    /// </summary>
    internal static int MaximumHumanDetectionTicks(int humanCount) =>
        humanCount <= 0 ? 0 : checked(humanCount + HumansValidatedPerTick - 1) / HumansValidatedPerTick;

    internal static bool ShouldSignal(OmsiStateEventChange changedMask) => changedMask != OmsiStateEventChange.None;

    internal static bool IsValidSnapshot(in OmsiStateEventSnapshot snapshot, int expectedProcessId, ulong nowTickMs)
    {
        const OmsiStateEventFlags required = OmsiStateEventFlags.SupportedBuild | OmsiStateEventFlags.PublisherReady;
        const OmsiStateEventFlags blocked = OmsiStateEventFlags.ReloadSuspected | OmsiStateEventFlags.NativeFault;
        if (snapshot.Magic != Magic ||
            snapshot.AbiVersion != AbiVersion ||
            snapshot.SnapshotSize != SnapshotSize ||
            expectedProcessId <= 0 ||
            snapshot.ProcessId != expectedProcessId ||
            snapshot.SessionNonce == 0 ||
            (snapshot.Flags & required) != required ||
            (snapshot.Flags & blocked) != 0 ||
            snapshot.PublishCounter == 0 ||
            snapshot.PublishTickMs == 0)
        {
            return false;
        }
        // A publish time more than one second ahead of now is rejected. Otherwise the snapshot
        // must be at most 12 seconds old, so with now at 50000 a tick of 38000 passes and 37999
        // fails.
        if (snapshot.PublishTickMs > nowTickMs + 1000) return false;
        return nowTickMs - snapshot.PublishTickMs <= MaximumSnapshotAgeMs;
    }

    internal static bool TryDecodeCommitted(ReadOnlySpan<byte> sharedBytes, int expectedProcessId, ulong nowTickMs, out OmsiStateEventSnapshot snapshot)
    {
        snapshot = default;
        if (sharedBytes.Length < SharedSize) return false;

        // Sequence-lock read: the counter is read before and after the copy. Zero means nothing is
        // committed yet, and odd means a write is in progress. A change between the two reads
        // means the copy may be torn. Any of these cases returns false.
        int firstSequence = BinaryPrimitives.ReadInt32LittleEndian(sharedBytes[..4]);
        uint headerProcessId = BinaryPrimitives.ReadUInt32LittleEndian(sharedBytes.Slice(4, 4));
        // The barriers keep the snapshot copy between the two counter reads.
        System.Threading.Interlocked.MemoryBarrier();
        OmsiStateEventSnapshot copied = MemoryMarshal.Read<OmsiStateEventSnapshot>(sharedBytes.Slice(SnapshotOffset, SnapshotSize));
        System.Threading.Interlocked.MemoryBarrier();
        int secondSequence = BinaryPrimitives.ReadInt32LittleEndian(sharedBytes.Slice(0, 4));
        if (firstSequence == 0 || (firstSequence & 1) != 0 || firstSequence != secondSequence || headerProcessId != expectedProcessId)
        {
            return false;
        }

        snapshot = copied;
        return IsValidSnapshot(in snapshot, expectedProcessId, nowTickMs);
    }
}

internal sealed class OmsiStateEventCursor
{
    private bool hasSnapshot;
    private uint processId;
    private uint sessionNonce;
    private uint playerGeneration;
    private uint scheduleGeneration;
    private uint motionBandGeneration;
    private uint doorGeneration;
    private uint passengerGeneration;
    private uint tileGeneration;
    private uint humansGeneration;
    private uint faultGeneration;

    internal OmsiStateEventObservation Observe(in OmsiStateEventSnapshot snapshot)
    {
        // A first snapshot, another process or another session nonce marks every part as changed,
        // because the stored generations no longer describe the same publisher.
        bool newSession = !hasSnapshot || processId != snapshot.ProcessId || sessionNonce != snapshot.SessionNonce;
        var observation = new OmsiStateEventObservation(
            newSession,
            newSession || playerGeneration != snapshot.PlayerGeneration,
            newSession || scheduleGeneration != snapshot.ScheduleGeneration,
            newSession || motionBandGeneration != snapshot.MotionBandGeneration,
            newSession || doorGeneration != snapshot.DoorGeneration,
            newSession || passengerGeneration != snapshot.PassengerGeneration,
            newSession || tileGeneration != snapshot.TileGeneration,
            newSession || humansGeneration != snapshot.HumansGeneration,
            newSession || faultGeneration != snapshot.FaultGeneration);

        // The stored values are overwritten only after the result is built, so each Observe
        // reports changes relative to the snapshot passed just before it.
        processId = snapshot.ProcessId;
        sessionNonce = snapshot.SessionNonce;
        playerGeneration = snapshot.PlayerGeneration;
        scheduleGeneration = snapshot.ScheduleGeneration;
        motionBandGeneration = snapshot.MotionBandGeneration;
        doorGeneration = snapshot.DoorGeneration;
        passengerGeneration = snapshot.PassengerGeneration;
        tileGeneration = snapshot.TileGeneration;
        humansGeneration = snapshot.HumansGeneration;
        faultGeneration = snapshot.FaultGeneration;
        hasSnapshot = true;
        return observation;
    }

    internal void Reset()
    {
        hasSnapshot = false;
        processId = 0;
        sessionNonce = 0;
        playerGeneration = 0;
        scheduleGeneration = 0;
        motionBandGeneration = 0;
        doorGeneration = 0;
        passengerGeneration = 0;
        tileGeneration = 0;
        humansGeneration = 0;
        faultGeneration = 0;
    }
}
