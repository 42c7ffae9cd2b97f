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
            OmsiRoadVehicleInst[] vehicles = RoadVehicles.FList.WrappedArray;
            return index >= 0 && index < vehicles.Length ? vehicles[index] : null;
        }
    }

    public OmsiMyOmsiList<OmsiRoadVehicleInst> RoadVehicles => ListAt(Layout.RoadVehicleListOwner);

    public OmsiMyOmsiList<OmsiRoadVehicleInst> AiRoadVehicles => ListAt(Layout.AiRoadVehicleListOwner);

    public OmsiTime Time => At<OmsiTime>(Memory, Layout.Hour)!;

    private OmsiMyOmsiList<OmsiRoadVehicleInst> ListAt(int ownerPointer) =>
        At<OmsiMyOmsiList<OmsiRoadVehicleInst>>(Memory, Memory.ReadMemory<int>(ownerPointer))!;
}

public partial class OmsiTime : OmsiObject
{
    public byte Hour => Read<byte>(0);

    public byte Minute => Read<byte>(Layout.Minute - Layout.Hour);
}
