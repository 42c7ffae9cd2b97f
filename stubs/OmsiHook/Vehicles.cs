// Stand-in for OmsiHook: OMSI 2 cannot run here. What the boarding balancer reads and writes on a
// vehicle: its world matrix, its passenger entries (the request per entry), the flags that open its
// passenger cabin to the coupled vehicle before and after it, its next stop and longitudinal speed,
// and its script variables by index. From the state file's vehicle entries: "fileName", "position", "hdg",
// "speed" (km/h), "entries": [request per entry], "cabinNext", "cabinPrev", "onLoadedTile" and
// "calculated" (both true unless false), "inRoadList" (false: an AI vehicle only in the AI list), "schedule": {"AI_Scheduled_NextBusstopDist",
// "AI_Scheduled_NextBusstopIndex", "AI_Scheduled_NextBusstopIDCode", "AI_Scheduled_AtStation"}.
using System.Text.Json;

namespace OmsiHook;

public partial class OmsiHook
{
    public OmsiRoadVehicleInst[] GetAllRoadVehicles() => Globals.RoadVehicles.FList.WrappedArray;
}

public partial class OmsiMapObjInst
{
    public D3DMatrix AbsPosition => Read<D3DMatrix>(Layout.MapObjAbsPosition);
}

public partial class OmsiComplMapObjInst
{
    public MemArrayPtr<float> PublicVars => At<MemArrayPtr<float>>(Memory, Read<int>(Layout.PublicVarsPointer))!;
}

public partial class OmsiVehicleInst
{
    public MemArray<float> EntriesReq => At<MemArray<float>>(Memory, Read<int>(Layout.VehicleEntriesReq))!;

    public bool Pass_Cabin_useAlsoNextVeh
    {
        get => Read<bool>(Layout.VehiclePassCabinNext);
        set => SetFlag(Layout.VehiclePassCabinNext, nameof(Pass_Cabin_useAlsoNextVeh), value);
    }

    public bool Pass_Cabin_useAlsoPrevVeh
    {
        get => Read<bool>(Layout.VehiclePassCabinPrev);
        set => SetFlag(Layout.VehiclePassCabinPrev, nameof(Pass_Cabin_useAlsoPrevVeh), value);
    }

    public float AI_Scheduled_NextBusstopDist => Read<float>(Layout.VehicleScheduledNextBusstopDist);

    public int AI_Scheduled_NextBusstopIndex => Read<int>(Layout.VehicleScheduledNextBusstopIndex);

    public uint AI_Scheduled_NextBusstopIDCode => Read<uint>(Layout.VehicleScheduledNextBusstopIdCode);

    public float AI_Scheduled_AtStation => Read<float>(Layout.VehicleScheduledAtStation);

    private void SetFlag(int offset, string name, bool value)
    {
        Memory.Poke(Address + offset, value);
        Trace.Write($"Set {Describe()} {name} = {value}");
    }
}

/// <summary>A Delphi array of values (its length as int just before the first item).</summary>
public partial class MemArray<T> : MemArrayBase<T> where T : unmanaged
{
    public override unsafe T[] WrappedArray => Enumerable.Range(0, Count).Select(i => Memory.ReadMemory<T>(Address + i * sizeof(T))).ToArray();

    public unsafe T this[int index]
    {
        get => Memory.ReadMemory<T>(At(index));
        set
        {
            Memory.Poke(At(index), value);
            Trace.Write($"Set array 0x{Address:X}[{index}] = {Trace.Format(value)}");
        }
    }

    private unsafe int At(int index) =>
        index >= 0 && index < Count ? Address + index * sizeof(T) : throw new IndexOutOfRangeException();
}

public partial class MemArrayPtr<T> : MemArray<T> where T : unmanaged
{
}

internal sealed partial class SimulatedState
{
    private void LayVehicleBoarding(int address, JsonElement vehicle)
    {
        memory.Poke(address + Layout.MapObjAbsPosition, Matrix(vehicle.Prop("position"), (float)vehicle.Num("hdg")));
        memory.Poke(memory.ReadMemory<int>(address + Layout.ComplMapObjPointer) + Layout.ComplMapObjFileName, memory.AllocString(StateText(vehicle, "fileName")));
        memory.Poke(address + Layout.VehicleOnLoadedTile, vehicle.Prop("onLoadedTile").ValueKind != JsonValueKind.False);
        memory.Poke(address + Layout.VehicleWasCalculated, vehicle.Prop("calculated").ValueKind != JsonValueKind.False);
        memory.Poke(address + Layout.VehicleLocalVelocityZ, (float)(vehicle.Num("speed") / 3.6));
        memory.Poke(address + Layout.VehiclePassCabinNext, vehicle.Bool("cabinNext"));
        memory.Poke(address + Layout.VehiclePassCabinPrev, vehicle.Bool("cabinPrev"));
        memory.Poke(address + Layout.VehicleEntriesReq, DelphiArray(vehicle.Prop("entries").Items().Select(v => (float)v.GetDouble())));
        JsonElement schedule = vehicle.Prop("schedule");
        memory.Poke(address + Layout.VehicleScheduledNextBusstopDist, (float)schedule.Num("AI_Scheduled_NextBusstopDist", -1));
        memory.Poke(address + Layout.VehicleScheduledNextBusstopIndex, schedule.Int("AI_Scheduled_NextBusstopIndex", -1));
        memory.Poke(address + Layout.VehicleScheduledNextBusstopIdCode, (uint)schedule.Int("AI_Scheduled_NextBusstopIDCode"));
        memory.Poke(address + Layout.VehicleScheduledAtStation, (float)schedule.Num("AI_Scheduled_AtStation"));
    }
}
