/*
 * Uploads one texture's full mip chain per call: the base level goes straight through
 * UpdateTexture, while the lower levels are built from it into a staging buffer allocated once in
 * the remote process and submitted level by level through OmsiUpdateTextureAsync. CreateAsync
 * resolves the memory methods by reflection and allocates the buffer, UploadAsync fills it and
 * queues every level before awaiting any, and Dispose frees it. pendingUploads and
 * pendingTextureAddress are shared between calls, so each UploadAsync task has to finish before
 * the next call starts.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using OmsiHook;

namespace RalmeTo.Mapy
{
    /// <summary>
    /// Owns a reusable remote staging allocation for the lower mip levels of a
    /// texture and queues all of their uploads before awaiting any of them.
    /// </summary>
    internal sealed class StockMapMipBatchUploader : IDisposable
    {
        private readonly object omsiMemory;
        private readonly OmsiRemoteMethods remoteMethods;
        private readonly BgraMipChain chain;
        private readonly Action<int, byte[]> writeMemory;
        private readonly MethodInfo freeRemoteMemory;
        private readonly Task[] pendingUploads;
        /// <summary>
        /// Bound once in the constructor and passed to every UploadAsync call.
        /// </summary>
        private readonly Func<int, Task> queueLevel;
        private readonly Action<int, Task> validateLevel;
        private int remoteBufferAddress;
        /// <summary>
        /// Set by UploadAsync before queueing and read by QueueLevel for each lower level.
        /// </summary>
        private uint pendingTextureAddress;
        private int disposed;

        public int TextureLevelCount => chain.LevelCount;

        private StockMapMipBatchUploader(
            object omsiMemory,
            OmsiRemoteMethods remoteMethods,
            BgraMipChain chain,
            Action<int, byte[]> writeMemory,
            MethodInfo freeRemoteMemory,
            int remoteBufferAddress)
        {
            this.omsiMemory = omsiMemory;
            this.remoteMethods = remoteMethods;
            this.chain = chain;
            this.writeMemory = writeMemory;
            this.freeRemoteMemory = freeRemoteMemory;
            this.remoteBufferAddress = remoteBufferAddress;
            // One slot per level: slot 0 for the base upload, slot n for chain.Levels[n - 1].
            pendingUploads = new Task[chain.LevelCount];
            queueLevel = QueueLevel;
            validateLevel = ValidateLevel;
        }

        public static async Task<StockMapMipBatchUploader> CreateAsync(
            object omsiMemory,
            OmsiRemoteMethods remoteMethods,
            int width,
            int height,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(omsiMemory);
            ArgumentNullException.ThrowIfNull(remoteMethods);

            var chain = new BgraMipChain(width, height);
            // Needs at least one lower level; a 1 x 1 texture has only its base and is rejected.
            if (chain.LevelCount <= 1 || chain.Pixels.Length == 0)
            {
                throw new ArgumentException("A lower-mip uploader requires a texture larger than 1 x 1.", nameof(width));
            }

            Type memoryType = omsiMemory.GetType();
            Action<int, byte[]> writeMemory = ResolveWriteMemory(omsiMemory);
            MethodInfo allocRemoteMemory = memoryType.GetMethod(
                "AllocRemoteMemory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, [typeof(int), typeof(bool)], null) ?? throw new MissingMethodException(memoryType.FullName, "AllocRemoteMemory(int, bool)");
            MethodInfo freeRemoteMemory = memoryType.GetMethod(
                "FreeRemoteMemory", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, [typeof(int), typeof(bool)], null) ?? throw new MissingMethodException(memoryType.FullName, "FreeRemoteMemory(int, bool)");

            // Sized to the whole lower chain so one write covers every level; the reflected call
            // must return Task<int>, and address 0 is treated as out of memory.
            var allocation = allocRemoteMemory.Invoke(omsiMemory, [chain.Pixels.Length, true]) as Task<int>
                ?? throw new InvalidOperationException("Unexpected remote-memory allocation response.");
            int remoteBufferAddress = await allocation.ConfigureAwait(false);
            if (remoteBufferAddress == 0)
            {
                throw new OutOfMemoryException("OMSI returned a null mip staging buffer.");
            }

            // Cancellation is checked once, after allocation, and the buffer is freed before
            // throwing so no allocation is left without an owner.
            if (cancellationToken.IsCancellationRequested)
            {
                TryFree(omsiMemory, freeRemoteMemory, remoteBufferAddress);
                cancellationToken.ThrowIfCancellationRequested();
            }

            return new StockMapMipBatchUploader(
                omsiMemory, remoteMethods, chain, writeMemory, freeRemoteMemory, remoteBufferAddress);
        }

        /// <summary>
        /// Requires exactly one generic WriteMemory&lt;T&gt;(int, T[]) and closes it over byte;
        /// none fails, and so does more than one, since SingleOrDefault throws then.
        /// </summary>
        internal static Action<int, byte[]> ResolveWriteMemory(object omsiMemory)
        {
            ArgumentNullException.ThrowIfNull(omsiMemory);
            Type memoryType = omsiMemory.GetType();
            MethodInfo writeMemory = memoryType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SingleOrDefault(method =>
                    method.Name == "WriteMemory"
                    && method.IsGenericMethodDefinition
                    && method.GetParameters() is { Length: 2 } parameters
                    && parameters[0].ParameterType == typeof(int)
                    && parameters[1].ParameterType.IsArray
                    && parameters[1].ParameterType.GetElementType()?.IsGenericParameter == true)
                ?? throw new MissingMethodException(memoryType.FullName, "WriteMemory<T>(int, T[])");
            return (Action<int, byte[]>)writeMemory
                .MakeGenericMethod(typeof(byte))
                .CreateDelegate(typeof(Action<int, byte[]>), omsiMemory);
        }

        /// <summary>
        /// Build the lower levels from the base span, write the whole chain in one call, record the
        /// texture address, start the base upload in slot 0, then queue the rest. Building comes
        /// first because the write sends chain.Pixels as it stands.
        /// </summary>
        public Task UploadAsync(D3DTexture texture, Memory<byte> baseLevel)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            ArgumentNullException.ThrowIfNull(texture);
            if (!texture.IsValid || texture.TextureAddress == 0) throw new ArgumentException("The D3D texture is invalid.", nameof(texture));

            chain.Build(baseLevel.Span);
            writeMemory(remoteBufferAddress, chain.Pixels);
            pendingTextureAddress = texture.TextureAddress;
            pendingUploads[0] = texture.UpdateTexture(baseLevel, level: 0);
            return QueueAllBeforeAwaitAsync(pendingUploads, firstQueuedSlot: 1, queueLevel, validateLevel);
        }

        /// <summary>
        /// Points at the level's offset inside the staging buffer and passes size and level index
        /// as uint; the checked casts throw on negative values.
        /// </summary>
        private Task QueueLevel(int slot)
        {
            BgraMipChain.MipLevel level = chain.Levels[slot - 1];
            int levelAddress = AddRemoteOffset(remoteBufferAddress, level.Offset);
            return remoteMethods.OmsiUpdateTextureAsync(
                pendingTextureAddress,
                unchecked((uint)levelAddress),
                checked((uint)level.Width),
                checked((uint)level.Height),
                default,
                checked((uint)level.Index));
        }

        /// <summary>
        /// Wraps instead of throwing: int.MaxValue + 1 gives int.MinValue, which QueueLevel casts
        /// to 2147483648.
        /// </summary>
        internal static int AddRemoteOffset(int address, int offset) => unchecked(address + offset);

        /// <summary>
        /// Slot 0 holds the base UpdateTexture task, which carries no HRESULT, so it is skipped.
        /// The other slots are read after WhenAll, so GetResult doesn't wait, and the error message
        /// names the slot number.
        /// </summary>
        private static void ValidateLevel(int index, Task pending)
        {
            if (index == 0) return;
            OmsiRemoteMethods.HRESULT result = ((Task<OmsiRemoteMethods.HRESULT>)pending).GetAwaiter().GetResult();
            if (OmsiRemoteMethods.HRESULTFailed(result))
            {
                throw new InvalidOperationException($"Couldn't update D3D mip level {index}: {result}");
            }
        }

        /// <summary>
        /// Slots below firstQueuedSlot must already hold the caller's tasks; the rest are filled by
        /// queue in order and awaited together only after all are submitted. With 4 slots and
        /// firstQueuedSlot 1, slot 0 is the caller's and slots 1 to 3 come from queue. The buffer
        /// is cleared on every exit.
        /// </summary>
        internal static async Task QueueAllBeforeAwaitAsync(
            Task[] pending,
            int firstQueuedSlot,
            Func<int, Task> queue,
            Action<int, Task>? validate = null)
        {
            ArgumentNullException.ThrowIfNull(pending);
            ArgumentNullException.ThrowIfNull(queue);
            if (pending.Length == 0) throw new ArgumentException("The pending-task buffer cannot be empty.", nameof(pending));
            if (firstQueuedSlot < 0 || firstQueuedSlot >= pending.Length) throw new ArgumentOutOfRangeException(nameof(firstQueuedSlot));
            for (int slot = 0; slot < firstQueuedSlot; slot++)
            {
                if (pending[slot] is null) throw new ArgumentException("A pre-queued task slot is empty.", nameof(pending));
            }

            int queued = firstQueuedSlot;
            try
            {
                // queued counts the filled slots: if queue throws at slot 2, slots 0 and 1 are
                // awaited before the exception is rethrown.
                for (; queued < pending.Length; queued++) pending[queued] = queue(queued);
            }
            catch
            {
                // A submission fault after any earlier round-trip requires a
                // full barrier. Wait for every already queued operation, clear
                // all task references and let the original exception escape.
                try
                {
                    if (queued != 0) await Task.WhenAll(pending.AsMemory(0, queued).ToArray()).ConfigureAwait(false);
                }
                finally { Array.Clear(pending, 0, pending.Length); }
                throw;
            }

            try
            {
                // If any task faults, WhenAll throws and validation is skipped.
                await Task.WhenAll(pending).ConfigureAwait(false);
                if (validate != null)
                {
                    for (int slot = 0; slot < pending.Length; slot++) validate(slot, pending[slot]);
                }
            }
            finally { Array.Clear(pending, 0, pending.Length); }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            // Exchanging the address to 0 keeps any later path from freeing the same buffer.
            int address = Interlocked.Exchange(ref remoteBufferAddress, 0);
            if (address != 0) TryFree(omsiMemory, freeRemoteMemory, address);
        }

        /// <summary>
        /// Waits on the returned task if there is one and swallows every exception, so the dispose
        /// and cancellation paths never throw from freeing.
        /// </summary>
        private static void TryFree(object memory, MethodInfo free, int address)
        {
            try
            {
                if (free.Invoke(memory, [address, true]) is Task task) task.GetAwaiter().GetResult();
            }
            catch
            {
            }
        }
    }
}
