// Stand-in for OmsiHook: OMSI 2 cannot run here. Where the simulated objects sit in the simulated
// memory. Addresses and offsets that the project's code hard-codes keep those values; the rest are
// this stand-in's own choice.
namespace OmsiHook;

internal static class Layout
{
    // Hard-coded by the callers (Globals is the stand-in's choice).
    public const int RoadVehicleListOwner = 0x0086_1508;
    public const int AiRoadVehicleListOwner = 0x0086_150C;
    public const int PlayerVehicleIndex = 0x0086_1740;
    public const int Globals = 0x0086_0000;
    public const int Hour = 0x0086_176C;
    public const int Minute = 0x0086_176D;
    public const int Second = 0x0086_1770;
    public const int ListOwnerFList = 0x28;
    public const int ListItems = 0x04;
    public const int ListCount = 0x08;
    public const int VehicleIdCode = 0x1E4;
    public const int VehicleMarkedForKilling = 0x25C;
    public const int VehicleScriptParent = 0x8C0;

    // The stand-in's own choice.
    public const int Day = 0x0086_1774;
    public const int Month = 0x0086_1778;
    public const int Year = 0x0086_177C;
    public const int ComplMapObjPointer = 0x0A00;
    public const int PublicVarsPointer = 0x0A04;
    public const int StringVarsPointer = 0x0A08;
    public const int ComplMapObjVarNames = 0x10;
    public const int ComplMapObjStringVarNames = 0x14;
    public const int ComplMapObjFileName = 0x18;
    public const int ComplMapObjFriendlyName = 0x1C;

    // Regions: objects from the state file, lists and strings (both laid out again on every load),
    // and what programs allocate.
    public const int Objects = 0x0100_0000;
    public const int ObjectSpacing = 0x4000;
    public const int Arrays = 0x0400_0000;
    public const int StringHeap = 0x0800_0000;
    public const int RemoteHeap = 0x2000_0000;
}
