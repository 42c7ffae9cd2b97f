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

    public OmsiComplMapObj ComplMapObj => At<OmsiComplMapObj>(Memory, Read<int>(Layout.ComplMapObjPointer))!;

    public float GetVariable(string varName) => Memory.ReadMemory<float>(VarAddress(varName));

    public string GetStringVariable(string varName) => Memory.ReadString(Memory.ReadMemory<int>(StringVarAddress(varName)));

    public void SetVariable(string varName, float value)
    {
        // Unlike the library, which writes into the game's process, this stub writes the simulated
        // memory, where a reload of a changed state file replaces the value, and traces the write.
        Memory.Poke(VarAddress(varName), value);
        Trace.Write($"SetVariable {Describe()} {varName} = {Trace.Format(value)}");
    }

    public void SetStringVariable(string varName, string value)
    {
        // Each call allocates a new string in the simulated memory and points the variable's slot
        // at it.
        Memory.Poke(StringVarAddress(varName), Memory.AllocString(value));
        Trace.Write($"SetStringVariable {Describe()} {varName} = {value}");
    }

    internal string Describe() => $"{GetType().Name} 0x{Address:X} (idCode {IDCode})";

    /// <summary>The names stand in the object's ComplMapObj; the values in the object's own arrays.</summary>
    private int VarAddress(string varName) => Read<int>(Layout.PublicVarsPointer) + VarIndex(ComplMapObj.VarStrings, varName) * 4;

    private int StringVarAddress(string varName) => Read<int>(Layout.StringVarsPointer) + VarIndex(ComplMapObj.SVarStrings, varName) * 4;

    private static int VarIndex(MemArrayStringDict names, string varName)
    {
        int index = names[varName];
        return index >= 0 ? index : throw new KeyNotFoundException($"Variable '{varName}' not found in object.");
    }
}

public partial class OmsiPhysObj : OmsiObject
{
}

public partial class OmsiComplMapObj : OmsiPhysObj
{
    public MemArrayStringDict VarStrings => At<MemArrayStringDict>(Memory, Read<int>(Layout.ComplMapObjVarNames))!;

    public MemArrayStringDict SVarStrings => At<MemArrayStringDict>(Memory, Read<int>(Layout.ComplMapObjStringVarNames))!;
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
