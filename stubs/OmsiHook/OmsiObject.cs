// Stand-in for OmsiHook: OMSI 2 cannot run here. Every object is a view of the simulated memory at
// its address; typed members read and write there.
namespace OmsiHook;

public partial class OmsiObject
{
    public OmsiObject()
    {
    }

    internal OmsiObject(Memory memory, int address) => InitObject(memory, address);

    internal int Address { get; private set; }

    internal Memory Memory { get; private set; } = null!;

    public bool IsNull => Address == 0;

    internal void InitObject(Memory memory, int address)
    {
        Memory = memory;
        Address = address;
    }

    protected T Read<T>(int offset) where T : unmanaged => Memory.ReadMemory<T>(Address + offset);

    internal static T? At<T>(Memory memory, int address) where T : OmsiObject, new()
    {
        if (address == 0) return null;
        var value = new T();
        value.InitObject(memory, address);
        return value;
    }
}

public partial class OmsiMapObjInst : OmsiObject
{
}

public partial class OmsiPhysObjInst : OmsiMapObjInst
{
}

public partial class OmsiComplMapObjInst : OmsiPhysObjInst
{
    public uint IDCode => Read<uint>(Layout.VehicleIdCode);

    public float GetVariable(string varName) =>
        Memory.ReadMemory<float>(Read<int>(Layout.PublicVarsPointer) + VarIndex(Layout.ComplMapObjVarNames, varName) * 4);

    public string GetStringVariable(string varName) =>
        Memory.ReadString(Memory.ReadMemory<int>(Read<int>(Layout.StringVarsPointer) + VarIndex(Layout.ComplMapObjStringVarNames, varName) * 4));

    /// <summary>The names stand in the object's ComplMapObj, as one array of string pointers.</summary>
    private int VarIndex(int namesOffset, string varName)
    {
        int names = Memory.ReadMemory<int>(Read<int>(Layout.ComplMapObjPointer) + namesOffset);
        int count = names == 0 ? 0 : Memory.ReadMemory<int>(names - 4);
        for (int i = 0; i < count; i++)
        {
            if (Memory.ReadString(Memory.ReadMemory<int>(names + i * 4)) == varName) return i;
        }
        throw new KeyNotFoundException($"Variable '{varName}' not found in object.");
    }
}

public partial class OmsiMovingMapObjInst : OmsiComplMapObjInst
{
}

public partial class OmsiVehicleInst : OmsiMovingMapObjInst
{
}

public partial class OmsiRoadVehicleInst : OmsiVehicleInst
{
}
