// Stand-in for OmsiHook: OMSI 2 cannot run here. The game's globals, read from the simulated
// memory at the addresses the callers hard-code.
namespace OmsiHook;

public partial class OmsiGlobals : OmsiObject
{
    public OmsiGlobals()
    {
    }

    internal OmsiGlobals(Memory memory, int address) : base(memory, address)
    {
    }

    public OmsiRoadVehicleInst? PlayerVehicle
    {
        get
        {
            int index = Memory.ReadMemory<int>(Layout.PlayerVehicleIndex);
            int list = ListOf(Layout.RoadVehicleListOwner);
            if (list == 0 || index < 0 || index >= Memory.ReadMemory<int>(list + Layout.ListCount)) return null;
            return At<OmsiRoadVehicleInst>(Memory, Memory.ReadMemory<int>(Memory.ReadMemory<int>(list + Layout.ListItems) + index * 4));
        }
    }

    public OmsiTime Time => At<OmsiTime>(Memory, Layout.Hour)!;

    /// <summary>The FList of the list whose owner pointer stands at <paramref name="ownerPointer"/>.</summary>
    private int ListOf(int ownerPointer)
    {
        int owner = Memory.ReadMemory<int>(ownerPointer);
        return owner == 0 ? 0 : Memory.ReadMemory<int>(owner + Layout.ListOwnerFList);
    }
}

public partial class OmsiTime : OmsiObject
{
    public byte Hour => Read<byte>(0);

    public byte Minute => Read<byte>(Layout.Minute - Layout.Hour);
}
