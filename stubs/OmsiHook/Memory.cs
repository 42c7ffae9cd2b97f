// Stand-in for OmsiHook: OMSI 2 cannot run here. This is the one simulated, byte-addressed memory
// that typed members and raw readers share (addresses are ints, as in 32-bit OMSI).
using System.Text;

namespace OmsiHook;

public class Memory
{
    private const int PageSize = 4096;
    private readonly Dictionary<int, byte[]> pages = new();
    private readonly object sync = new();

    /// <summary>Held by a state load, so no read sees the memory half laid out.</summary>
    internal object Sync => sync;
    private int nextRemote = Layout.RemoteHeap;
    private int nextString = Layout.StringHeap;

    /// <summary>Called before every read, so the clock moves and a changed state file is loaded.</summary>
    internal Action? BeforeRead { get; set; }

    public unsafe T ReadMemory<T>(int address) where T : unmanaged
    {
        BeforeRead?.Invoke();
        var buffer = new byte[sizeof(T)];
        ReadBytes(address, buffer);
        fixed (byte* p = buffer) return *(T*)p;
    }

    public void WriteMemory<T>(int address, T value) where T : unmanaged
    {
        Poke(address, value);
        Trace.Write($"WriteMemory 0x{address:X} = {Trace.Format(value)}");
    }

    public void WriteMemory<T>(int address, T[] values) where T : unmanaged
    {
        PokeArray(address, values);
        Trace.Write($"WriteMemory 0x{address:X} = {typeof(T).Name}[{values.Length}]");
    }

    public Task<int> AllocRemoteMemory(int size, bool fastAlloc = false)
    {
        lock (sync)
        {
            int address = nextRemote;
            nextRemote += (Math.Max(size, 1) + 15) & ~15;
            return Task.FromResult(address);
        }
    }

    public void FreeRemoteMemory(int address, bool fastFree = false)
    {
    }

    /// <summary>Writes without tracing: the stand-in's own writes (state load, clock).</summary>
    internal unsafe void Poke<T>(int address, T value) where T : unmanaged
    {
        var buffer = new byte[sizeof(T)];
        fixed (byte* p = buffer) *(T*)p = value;
        WriteBytes(address, buffer);
    }

    internal unsafe void PokeArray<T>(int address, T[] values) where T : unmanaged
    {
        for (int i = 0; i < values.Length; i++) Poke(address + i * sizeof(T), values[i]);
    }

    /// <summary>A string is stored Delphi-style: the length as int just before the bytes the pointer names.</summary>
    internal int AllocString(string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        int address;
        lock (sync)
        {
            address = nextString + 4;
            nextString += (bytes.Length + 8 + 15) & ~15;
        }
        Poke(address - 4, bytes.Length);
        WriteBytes(address, bytes);
        return address;
    }

    internal string ReadString(int pointer)
    {
        if (pointer == 0) return "";
        int length = ReadMemory<int>(pointer - 4);
        var bytes = new byte[length];
        ReadBytes(pointer, bytes);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Forgets the strings and objects of an earlier load; remote allocations stay.</summary>
    internal void Clear()
    {
        lock (sync)
        {
            foreach (int page in pages.Keys.ToList())
            {
                if ((long)page * PageSize < Layout.RemoteHeap) pages.Remove(page);
            }
            nextString = Layout.StringHeap;
        }
    }

    private void ReadBytes(int address, byte[] buffer)
    {
        lock (sync)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                int a = address + i;
                buffer[i] = pages.TryGetValue(a / PageSize, out var page) ? page[a % PageSize] : (byte)0;
            }
        }
    }

    private void WriteBytes(int address, byte[] buffer)
    {
        lock (sync)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                int a = address + i;
                if (!pages.TryGetValue(a / PageSize, out var page)) pages[a / PageSize] = page = new byte[PageSize];
                page[a % PageSize] = buffer[i];
            }
        }
    }
}
