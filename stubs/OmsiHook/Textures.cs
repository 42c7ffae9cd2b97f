// Stand-in for OmsiHook: OMSI 2 cannot run here. Direct3D textures live in the game's device and
// are made and filled by OMSI's native plugin; here a created texture gets a non-zero address of
// its own (not in the simulated memory, which programs never read a texture through) and records
// its size; each level written is traced. A vehicle's script textures are its slots
// of texture pointers ("scriptTextures": [pointer, ...] in the state file); "scriptParent" is the
// index of the vehicle whose script drives it (the front of an articulated bus for its rear).
// The device is there after the first load; "d3dContext": false in the state takes it away
// (OnOmsiLostD3DContext) and a later true brings a new one (OnOmsiGotD3DContext).
using System.Collections.Concurrent;
using System.Drawing;
using System.Text.Json;

namespace OmsiHook;

public partial class OmsiHook
{
    public OmsiRemoteMethods RemoteMethods { get; } = new();

    public event EventHandler? OnOmsiGotD3DContext;

    public event EventHandler? OnOmsiLostD3DContext;

    public D3DTexture CreateTextureObject() => new();

    private void RaiseD3DContext(bool available) =>
        (available ? OnOmsiGotD3DContext : OnOmsiLostD3DContext)?.Invoke(this, EventArgs.Empty);
}

public class D3DTexture
{
    private static int nextAddress = Layout.Textures;

    internal static ConcurrentDictionary<uint, D3DTexture> Created { get; } = new();

    public uint TextureAddress { get; private set; }

    public bool IsValid => TextureAddress != 0;

    internal uint Width { get; private set; }

    internal uint Height { get; private set; }

    /// <summary>As asked for; OMSI's plugin may carry flags in the high bits.</summary>
    internal uint Levels { get; private set; }

    public Task CreateD3DTexture(uint width, uint height, OmsiRemoteMethods.D3DFORMAT format = OmsiRemoteMethods.D3DFORMAT.D3DFMT_A8R8G8B8,
        uint levels = 1, bool initialiseForWriting = true)
    {
        TextureAddress = (uint)Interlocked.Add(ref nextAddress, 0x100);
        Width = width;
        Height = height;
        Levels = levels;
        Created[TextureAddress] = this;
        Trace.Write($"CreateD3DTexture 0x{TextureAddress:X} {width}x{height} {format} levels 0x{levels:X}");
        return Task.CompletedTask;
    }

    public unsafe Task UpdateTexture<T>(Memory<T> textureData, Rectangle? updateArea = null, uint level = 0) where T : unmanaged
    {
        if (!IsValid) throw new InvalidOperationException("The texture has not been created.");
        Trace.Write($"UpdateTexture 0x{TextureAddress:X} level {level} ({textureData.Length * sizeof(T)} bytes)");
        return Task.CompletedTask;
    }

    public Task ReleaseTexture()
    {
        Created.TryRemove(TextureAddress, out _);
        Trace.Write($"ReleaseTexture 0x{TextureAddress:X}");
        TextureAddress = 0;
        return Task.CompletedTask;
    }
}

public partial class OmsiRemoteMethods
{
    public enum D3DFORMAT : uint
    {
        D3DFMT_A8R8G8B8 = 21
    }

    public enum HRESULT : uint
    {
        S_OK = 0,
        E_FAIL = 0x8000_4005
    }

    public static bool HRESULTFailed(HRESULT hr) => (int)hr < 0;

    /// <summary>
    /// Copies width × height BGRA pixels from the game's memory into one level of a texture; a
    /// texture that does not exist, or a level of another size, fails.
    /// </summary>
    public Task<HRESULT> OmsiUpdateTextureAsync(uint texturePtr, uint textureDataPtr, uint width, uint height,
        Rectangle? updateRect = null, uint level = 0)
    {
        if (!D3DTexture.Created.TryGetValue(texturePtr, out D3DTexture? texture)
            || width != Math.Max(1, texture.Width >> (int)level) || height != Math.Max(1, texture.Height >> (int)level))
        {
            Trace.Write($"OmsiUpdateTexture 0x{texturePtr:X} level {level} {width}x{height} failed");
            return Task.FromResult(HRESULT.E_FAIL);
        }

        Trace.Write($"OmsiUpdateTexture 0x{texturePtr:X} level {level} {width}x{height} from 0x{textureDataPtr:X}");
        return Task.FromResult(HRESULT.S_OK);
    }
}

public partial class OmsiComplMapObjInst
{
    public uint GetScriptTexture(int index) => Memory.ReadMemory<uint>(ScriptTextureAddress(index));

    public void SetScriptTexture(int index, uint texture)
    {
        Memory.Poke(ScriptTextureAddress(index), texture);
        Trace.Write($"SetScriptTexture {Describe()} [{index}] = 0x{texture:X}");
    }

    private int ScriptTextureAddress(int index)
    {
        int slots = Read<int>(Layout.VehicleScriptTextures);
        int count = slots == 0 ? 0 : Memory.ReadMemory<int>(slots - 4);
        return index >= 0 && index < count ? slots + index * 4 : throw new ArgumentOutOfRangeException(nameof(index));
    }
}

internal sealed partial class SimulatedState
{
    private bool d3dContext;

    internal event Action<bool>? D3DContextChanged;

    private void LayVehicleTextures(int address, JsonElement vehicle)
    {
        int parent = vehicle.Int("scriptParent", -1);
        memory.Poke(address + Layout.VehicleScriptParent, parent >= 0 ? Layout.Objects + parent * Layout.ObjectSpacing : 0);
        memory.Poke(address + Layout.VehicleScriptTextures,
            DelphiArray(vehicle.Prop("scriptTextures").Items().Select(pointer => unchecked((int)(uint)pointer.GetDouble()))));
    }

    private void LoadD3DContext(JsonElement root)
    {
        bool available = root.Prop("d3dContext").ValueKind != JsonValueKind.False;
        if (available == d3dContext) return;
        d3dContext = available;
        D3DContextChanged?.Invoke(available);
    }
}
