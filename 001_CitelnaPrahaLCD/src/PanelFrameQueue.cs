/*
 * Pooled 1000×660 frames of 4-byte pixels (2,640,000 bytes, 4000-byte rows) pass through a
 * one-slot channel that keeps only the newest frame. Consumers pair WaitToReadAsync with TryRead,
 * and they must dispose each frame they take so its buffer goes back to the shared pool.
 */
using System.Buffers;
using System.Threading.Channels;

namespace CitelnaPrahaLCD;

internal sealed class PanelFrame : IDisposable
{
    private byte[]? buffer;
    public long Sequence { get; }
    public bool IsBlack { get; }
    public int Width => 1000;
    public int Height => 660;
    public int Stride => 4000;
    public bool IsTopDown => true;
    public ReadOnlyMemory<byte> Pixels => (buffer ?? throw new ObjectDisposedException(nameof(PanelFrame))).AsMemory(0, 2640000);
    internal byte[] Buffer => buffer ?? throw new ObjectDisposedException(nameof(PanelFrame));
    public Span<byte> WritablePixels => (buffer ?? throw new ObjectDisposedException(nameof(PanelFrame))).AsSpan(0, 2640000);
    private PanelFrame(byte[] buffer, long sequence, bool isBlack)
    {
        this.buffer = buffer;
        Sequence = sequence;
        IsBlack = isBlack;
    }
    public static PanelFrame Rent(long sequence, bool clear = false, bool isBlack = false)
    {
        // The pool may return a larger, already used array, so without clear the bytes are stale.
        // Every view is cut to 2,640,000 bytes.
        var buffer = ArrayPool<byte>.Shared.Rent(2640000);
        if (clear)
            buffer.AsSpan(0, 2640000).Clear();
        // Sets byte 3 of each 4-byte pixel to 255 and leaves the other bytes as rented unless
        // clear was also set.
        if (isBlack)
            for (int i = 3; i < 2640000; i += 4)
                buffer[i] = byte.MaxValue;
        return new PanelFrame(buffer, sequence, isBlack);
    }
    public void Dispose()
    {
        // Only the first caller receives the array, so repeated or concurrent calls return it to
        // the pool once.
        var allocated = Interlocked.Exchange(ref buffer, null);
        if (allocated is not null)
            ArrayPool<byte>.Shared.Return(allocated);
    }
}

internal sealed class PanelFrameQueue : IAsyncDisposable
{
    private readonly Channel<PanelFrame> channel = Channel.CreateBounded<PanelFrame>(new BoundedChannelOptions(1)
    {
        SingleReader = false,
        SingleWriter = false,
        AllowSynchronousContinuations = false,
        FullMode = BoundedChannelFullMode.Wait
    });
    private int completed;
    public void PublishLatest(PanelFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (Volatile.Read(ref completed) != 0)
        {
            frame.Dispose();
            return;
        }
        // A full slot has its old frame read out and disposed before the retry. If another writer
        // refilled the slot in between, the new frame is disposed instead.
        if (!channel.Writer.TryWrite(frame))
        {
            if (channel.Reader.TryRead(out var old)) old.Dispose();
            if (!channel.Writer.TryWrite(frame)) frame.Dispose();
        }
    }
    public ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken) => channel.Reader.WaitToReadAsync(cancellationToken);
    public bool TryRead(out PanelFrame frame) => channel.Reader.TryRead(out frame!);
    public ValueTask DisposeAsync()
    {
        // The flag stops later publishes from queueing, and the drain disposes any frame still
        // waiting.
        if (Interlocked.Exchange(ref completed, 1) == 0)
            channel.Writer.TryComplete();
        while (channel.Reader.TryRead(out var frame)) frame.Dispose();
        return ValueTask.CompletedTask;
    }
}
