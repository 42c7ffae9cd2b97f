// Stand-in for OmsiHook: OMSI 2 cannot run here. In OMSI a plugin publishes a snapshot of the game's
// state (generations of the player, humans and other parts, the human array) in a named shared
// memory block for the game's process id, and signals a named event when it changes. Here the
// simulated game publishes it in this same process (Mono shares named blocks only within one
// process). Layout: int sequence at 0 (odd while writing), uint process id at 4, the snapshot at 8:
// uint magic "OES1", ushort ABI 1, ushort size 176, uint process id, uint session nonce, uint flags
// (1 supported build, 2 publisher ready, 4 reload suspected, 8 native fault, 16 human scene valid),
// uint publish counter, ulong publish tick (ms of the monotonic clock), uint generations of player,
// schedule, motion band, doors, passengers, tile, humans and faults, uint human array address,
// uint human count. It is published again every second; "stateEvents": false in the state turns
// it off (as without the plugin).
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace OmsiHook;

public partial class OmsiHook
{
    public Process OmsiProcess => Process.GetCurrentProcess();
}

internal sealed class StateEventPublisher
{
    private const int SnapshotOffset = 8;
    private readonly object sync = new();
    private readonly uint nonce = (uint)new Random().Next(1, int.MaxValue);
    private readonly uint[] generations = new uint[8];
    private MemoryMappedFile? mapping;
    private MemoryMappedViewAccessor? view;
    private EventWaitHandle? changed;
    private Timer? timer;
    private int sequence;
    private uint counter;
    private int humanArray;
    private int humanCount;
    private int player = int.MinValue;

    public void Publish(int humanArray, int humanCount, int player, bool enabled)
    {
        lock (sync)
        {
            if (!enabled)
            {
                Close();
                return;
            }

            if (player != this.player) generations[0]++;
            generations[6]++;
            this.humanArray = humanArray;
            this.humanCount = humanCount;
            this.player = player;
            try
            {
                if (view is null) Open();
                Write();
                changed?.Set();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or PlatformNotSupportedException)
            {
                Close();
            }
        }
    }

    private void Open()
    {
        int pid = Process.GetCurrentProcess().Id;
        mapping = MemoryMappedFile.CreateNew(@"Local\RalmeTo.OmsiStateEvents.v1." + pid, 184);
        view = mapping.CreateViewAccessor(0, 184);
        try
        {
            changed = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\RalmeTo.OmsiStateEventsChanged.v1." + pid);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            changed = null;
        }

        timer = new Timer(_ => Republish(), null, 1000, 1000);
    }

    private void Republish()
    {
        lock (sync)
        {
            if (view is not null) Write();
        }
    }

    private void Write()
    {
        int pid = Process.GetCurrentProcess().Id;
        view!.Write(0, ++sequence | 1);
        view.Write(4, (uint)pid);
        int at = SnapshotOffset;
        view.Write(at, 0x3153_454Fu);
        view.Write(at + 4, (ushort)1);
        view.Write(at + 6, (ushort)176);
        view.Write(at + 8, (uint)pid);
        view.Write(at + 12, nonce);
        view.Write(at + 16, 1u | 2u | 16u);
        view.Write(at + 20, ++counter);
        view.Write(at + 24, (ulong)(Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency));
        for (int i = 0; i < generations.Length; i++) view.Write(at + 32 + i * 4, generations[i]);
        view.Write(at + 64, (uint)humanArray);
        view.Write(at + 68, (uint)humanCount);
        sequence = (sequence | 1) + 1;
        view.Write(0, sequence);
    }

    private void Close()
    {
        timer?.Dispose();
        view?.Dispose();
        mapping?.Dispose();
        changed?.Dispose();
        timer = null;
        view = null;
        mapping = null;
        changed = null;
    }
}
