// Stand-in for OmsiHook: OMSI 2 cannot run here. The loaded map: its tiles with their scenery
// objects (and their file objects), path segments, path groups and traffic-light (ampel) groups,
// laid out in the simulated memory from the state file's
// "map": {"name", "tiles": [{"x", "y", "loaded" (true unless false),
//   "objects": [{"idCode", "externalId", "model", "modelInt", "path", "position", "hdg" (degrees),
//     "parentIdCode" (its file object's MyVarParent_IDCode), "vars", "stringVars", and for an object
//     with lights of its own (ComplMapObj +560) "ampeln", "cycle", "time", "running"}],
//   "ampelGroups": [{"cycle" (else the longest phase list), "time", "running" (true unless false),
//     "ampeln": [{"name", "blocking", "phasen": [{"phase" (code: 0-2 red, 3-5 red-yellow, 6-8 green,
//     9-11 yellow), "time" (s)}]}]}],
//   "pathGroups": [{"ampel", "platzTest"}],
//   "pathSegments": [{"ampel": [group, light], "pathGroup", "idCode" (its crossing), "directionNo",
//     "trafficLightNo", "trafficLightBlocking", "blockiert"}]}]}.
// A running group's time runs on with the clock (while it advances); each of its lights then shows
// (actPhase) the code of the phase its list gives at that time.
using System.Text.Json;

namespace OmsiHook;

public partial class OmsiGlobals
{
    public OmsiMap Map => At<OmsiMap>(Memory, Read<int>(Layout.GlobalsMap))!;
}

public partial class OmsiMap : OmsiObject
{
    public string Name => Memory.ReadString(Read<int>(Layout.MapName));

    /// <summary>Every tile of the map; a tile that is not loaded is null.</summary>
    public OmsiMapKachel[] Kacheln => MapMemory.Pointers<OmsiMapKachel>(Memory, Read<int>(Layout.MapKacheln));

    /// <summary>Where each tile of <see cref="Kacheln"/> lies in the tile grid.</summary>
    public OmsiMapKachelInfo[] KachelInfos
    {
        get
        {
            int array = Read<int>(Layout.MapKachelInfos);
            return Enumerable.Range(0, MapMemory.Length(Memory, array))
                .Select(i => new OmsiMapKachelInfo { position = Memory.ReadMemory<OmsiPoint>(array + i * 8) })
                .ToArray();
        }
    }
}

public struct OmsiMapKachelInfo
{
    public OmsiPoint position;
}

public struct OmsiPoint
{
    public int x;
    public int y;
}

public partial class OmsiMapKachel : OmsiObject
{
    public OmsiComplMapObjInst[] complObj => MapMemory.Pointers<OmsiComplMapObjInst>(Memory, Read<int>(Layout.KachelComplObj));

    /// <summary>The tile's objects that carry traffic lights of their own (ComplMapObj +560).</summary>
    public OmsiComplMapObjInst[] TrafficObjInsts =>
        complObj.Where(obj => Memory.ReadMemory<int>(obj.ComplMapObj.Address + Layout.ComplMapObjAmpelGroup) != 0).ToArray();

    public OmsiPathSegment[] PathSegments => MapMemory.Pointers<OmsiPathSegment>(Memory, Read<int>(Layout.KachelPathSegments));

    public OmsiPathSegment[] Pathsegments => PathSegments;

    public OmsiPathGroup[] PathGroups => MapMemory.Pointers<OmsiPathGroup>(Memory, Read<int>(Layout.KachelPathGroups));

    public OmsiPathGroup[] Pathgroups => PathGroups;

    public int AmpelGroupCount => MapMemory.Length(Memory, Read<int>(Layout.KachelAmpelGroups));

    public int AmpelAnzahl => AmpelGroupCount;

    public OmsiAmpelGroup[] AmpelGroups =>
        Enumerable.Range(0, AmpelGroupCount).Select(i => new OmsiAmpelGroup { ampeln = MapMemory.ReadAmpeln(Memory, GetAmpelGroupAddress(i)) }).ToArray();

    public int GetAmpelGroupAddress(int groupIndex) =>
        groupIndex >= 0 && groupIndex < AmpelGroupCount
            ? Read<int>(Layout.KachelAmpelGroups) + groupIndex * Layout.AmpelGroupStride
            : throw new ArgumentOutOfRangeException(nameof(groupIndex));

    public float GetAmpelGroupTime(int groupIndex) => Memory.ReadMemory<float>(GetAmpelGroupAddress(groupIndex) + Layout.AmpelGroupTime);

    public float GetAmpelGroupCycle(int groupIndex) => Memory.ReadMemory<float>(GetAmpelGroupAddress(groupIndex) + Layout.AmpelGroupCycle);

    public bool GetAmpelGroupRunning(int groupIndex) => Memory.ReadMemory<byte>(GetAmpelGroupAddress(groupIndex) + Layout.AmpelGroupRunning) != 0;

    public void SetAmpelGroupTime(int groupIndex, float time)
    {
        int group = GetAmpelGroupAddress(groupIndex);
        Memory.Poke(group + Layout.AmpelGroupTime, time);
        MapMemory.ShowPhases(Memory, group);
        Trace.Write($"SetAmpelGroupTime tile 0x{Address:X} group {groupIndex} = {Trace.Format(time)}");
    }

    public void SetAmpelGroupRunning(int groupIndex, bool running)
    {
        int group = GetAmpelGroupAddress(groupIndex);
        Memory.Poke(group + Layout.AmpelGroupRunning, (byte)(running ? 1 : 0));
        MapMemory.ShowPhases(Memory, group);
        Trace.Write($"SetAmpelGroupRunning tile 0x{Address:X} group {groupIndex} = {running}");
    }

    public int FindAmpelGroupIndexForAmpelAddress(int ampelAddress)
    {
        for (int i = 0; i < AmpelGroupCount; i++)
        {
            int ampeln = Memory.ReadMemory<int>(GetAmpelGroupAddress(i));
            int offset = ampelAddress - ampeln;
            if (ampeln != 0 && offset >= 0 && offset % Layout.AmpelStride == 0 && offset / Layout.AmpelStride < MapMemory.Length(Memory, ampeln)) return i;
        }

        return -1;
    }
}

/// <summary>A traffic-light group: its lights switch together on the group's time.</summary>
public struct OmsiAmpelGroup
{
    public OmsiAmpel[] ampeln;
}

public struct OmsiAmpel
{
    public string name;
    public OmsiAmpelPhase[] phasen;
    public float actPhase;
}

public struct OmsiAmpelPhase
{
    public byte phase;
    public float time;
}

public struct OmsiPathGroupID
{
    public int pathGroup;
}

public partial class OmsiPathGroup : OmsiObject
{
    internal const int AmpelOffset = 0x00;
    internal const int PlatzTestOffset = 0x04;

    public int Ampel
    {
        get => Read<int>(AmpelOffset);
        set => MapMemory.Set(this, AmpelOffset, value, nameof(Ampel));
    }

    public byte PlatzTest
    {
        get => Read<byte>(PlatzTestOffset);
        set => MapMemory.Set(this, PlatzTestOffset, value, nameof(PlatzTest));
    }
}

/// <summary>A lane piece; one with a traffic light points at an ampel of its tile's groups.</summary>
public partial class OmsiPathSegment : OmsiMapObjInst
{
    internal const int AmpelPointer = 0x20;
    internal const int AmpelBlockingPointer = 0x24;
    internal const int BlockiertOffset = 0x28;
    internal const int CrossingProblemOffset = 0x29;
    internal const int AnforderungOffset = 0x2A;
    internal const int GroupOffset = 0x2C;
    internal const int AmpelGroupOffset = 0x30;
    internal const int IdCodeOffset = 0x34;
    internal const int DirectionOffset = 0x38;
    internal const int TrafficLightOffset = 0x3C;
    internal const int TrafficLightBlockingOffset = 0x40;

    public int AmpelAddress => Read<int>(AmpelPointer);

    public OmsiAmpel Ampel => MapMemory.ReadAmpel(Memory, LightAddress);

    public float AmpelActPhase
    {
        get => Memory.ReadMemory<float>(LightAddress + Layout.AmpelActPhase);
        set => MapMemory.Set(this, LightAddress + Layout.AmpelActPhase - Address, value, nameof(AmpelActPhase));
    }

    public byte AmpelBlockingPhase
    {
        get => Memory.ReadMemory<byte>(LightAddress + Layout.AmpelBlockingPhase);
        set => MapMemory.Set(this, LightAddress + Layout.AmpelBlockingPhase - Address, value, nameof(AmpelBlockingPhase));
    }

    /// <summary>Points at the blocking byte of the segment's ampel (0 without one).</summary>
    public int AmpelBlockingPtr => Read<int>(AmpelBlockingPointer);

    public byte AmpelBlocking
    {
        get => Memory.ReadMemory<byte>(BlockingAddress);
        set => MapMemory.Set(this, BlockingAddress - Address, value, nameof(AmpelBlocking));
    }

    public byte Blockiert
    {
        get => Read<byte>(BlockiertOffset);
        set => MapMemory.Set(this, BlockiertOffset, value, nameof(Blockiert));
    }

    public bool CrossingProblem
    {
        get => Read<bool>(CrossingProblemOffset);
        set => MapMemory.Set(this, CrossingProblemOffset, value, nameof(CrossingProblem));
    }

    public bool Anforderung
    {
        get => Read<bool>(AnforderungOffset);
        set => MapMemory.Set(this, AnforderungOffset, value, nameof(Anforderung));
    }

    public OmsiPathGroupID Group => new() { pathGroup = Read<int>(GroupOffset) };

    public OmsiPathGroupID PathGroup => Group;

    /// <summary>Index of the tile's ampel group that holds the segment's ampel, -1 without one.</summary>
    public int AmpelGroup => Read<int>(AmpelGroupOffset);

    /// <summary>IDCode of the crossing the segment belongs to.</summary>
    public uint IDCode => Read<uint>(IdCodeOffset);

    public int Direction_No => Read<int>(DirectionOffset);

    public int TrafficLight_No => Read<int>(TrafficLightOffset);

    public int Trafficlightblocking => Read<int>(TrafficLightBlockingOffset);

    private int LightAddress => AmpelAddress is var address and not 0 ? address : throw new InvalidOperationException("The segment has no traffic light.");

    private int BlockingAddress => AmpelBlockingPtr is var address and not 0 ? address : throw new InvalidOperationException("The segment has no traffic light.");
}

public partial class OmsiMapObjInst
{
    public D3DVector Position => Read<D3DVector>(Layout.MapObjPosition);
}

public partial class OmsiComplMapObjInst
{
    public D3DVector position => Position;

    /// <summary>Heading in radians.</summary>
    public float rotation => Read<float>(Layout.MapObjRotation);

    public D3DMatrix rotationM => Read<D3DMatrix>(Layout.MapObjRotationMatrix);

    public OmsiMapObjState _state => new() { matrix = Read<D3DMatrix>(Layout.MapObjStateMatrix) };

    public uint externalid => Read<uint>(Layout.MapObjExternalId);

    public OmsiObject MyFileObject => At<OmsiObject>(Memory, Read<int>(Layout.MapObjFileObject))!;
}

/// <summary>An object's placement: rotation and position in one matrix.</summary>
public struct OmsiMapObjState
{
    public D3DMatrix matrix;
}

public partial class OmsiComplMapObj
{
    public string Model => Memory.ReadString(Read<int>(Layout.ComplMapObjModel));

    public string Model_Int => Memory.ReadString(Read<int>(Layout.ComplMapObjModelInt));

    public string MyPath => Memory.ReadString(Read<int>(Layout.ComplMapObjPath));
}

public partial class OmsiFileObject : OmsiObject
{
    public uint MyVarParent_IDCode => Read<uint>(Layout.FileObjectVarParentIdCode);
}

/// <summary>Reads and writes shared by the map's views, and OMSI's own stepping of the lights.</summary>
internal static class MapMemory
{
    /// <summary>A Delphi array's length stands as int just before its first item.</summary>
    public static int Length(Memory memory, int array) => array == 0 ? 0 : memory.ReadMemory<int>(array - 4);

    public static T[] Pointers<T>(Memory memory, int array) where T : OmsiObject, new() =>
        Enumerable.Range(0, Length(memory, array)).Select(i => OmsiObject.At<T>(memory, memory.ReadMemory<int>(array + i * 4))!).ToArray();

    public static OmsiAmpel ReadAmpel(Memory memory, int address)
    {
        int phasen = memory.ReadMemory<int>(address + 4);
        return new OmsiAmpel
        {
            name = memory.ReadString(memory.ReadMemory<int>(address)),
            phasen = Enumerable.Range(0, Length(memory, phasen)).Select(i => new OmsiAmpelPhase
            {
                phase = memory.ReadMemory<byte>(phasen + i * Layout.AmpelPhaseStride),
                time = memory.ReadMemory<float>(phasen + i * Layout.AmpelPhaseStride + 4),
            }).ToArray(),
            actPhase = memory.ReadMemory<float>(address + Layout.AmpelActPhase),
        };
    }

    public static OmsiAmpel[] ReadAmpeln(Memory memory, int group)
    {
        int ampeln = memory.ReadMemory<int>(group);
        return Enumerable.Range(0, Length(memory, ampeln)).Select(i => ReadAmpel(memory, ampeln + i * Layout.AmpelStride)).ToArray();
    }

    /// <summary>A typed write: stored at the object's address plus offset and traced.</summary>
    public static void Set<T>(OmsiObject obj, int offset, T value, string member) where T : unmanaged
    {
        obj.Memory.Poke(obj.Address + offset, value);
        Trace.Write($"{member} {obj.GetType().Name} 0x{obj.Address:X} = {Trace.Format(value)}");
    }

    /// <summary>
    /// What OMSI does for a running group: its time runs on (wrapping at the cycle) and each
    /// light shows the phase its phase list gives at that time (actPhase = the phase's code).
    /// </summary>
    public static void RunGroup(Memory memory, int group, float seconds)
    {
        if (memory.ReadMemory<byte>(group + Layout.AmpelGroupRunning) == 0) return;
        float cycle = memory.ReadMemory<float>(group + Layout.AmpelGroupCycle);
        float time = memory.ReadMemory<float>(group + Layout.AmpelGroupTime) + seconds;
        memory.Poke(group + Layout.AmpelGroupTime, cycle > 0 ? time % cycle : time);
        ShowPhases(memory, group);
    }

    public static void ShowPhases(Memory memory, int group)
    {
        if (memory.ReadMemory<byte>(group + Layout.AmpelGroupRunning) == 0) return;
        float time = memory.ReadMemory<float>(group + Layout.AmpelGroupTime);
        int ampeln = memory.ReadMemory<int>(group);
        for (int i = 0; i < Length(memory, ampeln); i++)
        {
            int ampel = ampeln + i * Layout.AmpelStride;
            OmsiAmpelPhase[] phases = ReadAmpel(memory, ampel).phasen;
            float end = 0;
            for (int p = 0; p < phases.Length; p++)
            {
                end += Math.Max(0, phases[p].time);
                if (time < end || p == phases.Length - 1)
                {
                    memory.Poke(ampel + Layout.AmpelActPhase, (float)phases[p].phase);
                    break;
                }
            }
        }
    }
}

internal sealed partial class SimulatedState
{
    private readonly List<int> ampelGroups = new();
    private TimeSpan ampelsRunTo;
    private int nextMapObject;

    /// <summary>The map, the timetable and where the vehicles stand and how they move.</summary>
    private void LayWorld(JsonElement root, IReadOnlyList<JsonElement> vehicles, IReadOnlyList<int> addresses)
    {
        LayMap(root.Prop("map"));
        LayTimetable(root.Prop("timetable"));
        for (int i = 0; i < vehicles.Count; i++) LayVehicleMotion(addresses[i], vehicles[i]);
    }

    /// <summary>Runs the running ampel groups on with the clock (only while it advances).</summary>
    private void RunAmpelGroups()
    {
        TimeSpan now = sinceLoad.Elapsed;
        if (!clockAdvances || (now - ampelsRunTo).TotalMilliseconds < 50) return;
        float seconds = (float)(now - ampelsRunTo).TotalSeconds;
        ampelsRunTo = now;
        foreach (int group in ampelGroups) MapMemory.RunGroup(memory, group, seconds);
    }

    private void LayMap(JsonElement map)
    {
        ampelGroups.Clear();
        ampelsRunTo = TimeSpan.Zero;
        nextMapObject = Layout.MapObjects;
        int address = AllocMapObject(0x100);
        memory.Poke(Layout.Globals + Layout.GlobalsMap, address);
        memory.Poke(address + Layout.MapName, memory.AllocString(StateText(map, "name")));
        var tiles = map.Prop("tiles").Items().ToList();
        memory.Poke(address + Layout.MapKacheln, DelphiArray(tiles.Select(tile => tile.Prop("loaded").ValueKind == JsonValueKind.False ? 0 : LayTile(tile))));
        memory.Poke(address + Layout.MapKachelInfos, LayStructArray(tiles, 8, (at, tile) =>
        {
            memory.Poke(at, tile.Int("x"));
            memory.Poke(at + 4, tile.Int("y"));
        }));
    }

    private int LayTile(JsonElement tile)
    {
        int address = AllocMapObject(0x100);
        memory.Poke(address + Layout.KachelComplObj, DelphiArray(tile.Prop("objects").Items().Select(LayTileObject)));
        int groups = LayStructArray(tile.Prop("ampelGroups").Items().ToList(), Layout.AmpelGroupStride, LayAmpelGroup);
        memory.Poke(address + Layout.KachelAmpelGroups, groups);
        memory.Poke(address + Layout.KachelPathGroups, DelphiArray(tile.Prop("pathGroups").Items().Select(group =>
        {
            int at = AllocMapObject(0x10);
            memory.Poke(at + OmsiPathGroup.AmpelOffset, group.Int("ampel", -1));
            memory.Poke(at + OmsiPathGroup.PlatzTestOffset, (byte)group.Int("platzTest"));
            return at;
        })));
        memory.Poke(address + Layout.KachelPathSegments, DelphiArray(tile.Prop("pathSegments").Items().Select(segment => LaySegment(segment, groups))));
        return address;
    }

    /// <summary>A scenery object: laid like a vehicle (IDCode, variables), plus placement, model and file object.</summary>
    private int LayTileObject(JsonElement obj)
    {
        int address = AllocMapObject(2 * Layout.ObjectSpacing);
        LayVehicle(address, obj);
        int complMapObj = memory.ReadMemory<int>(address + Layout.ComplMapObjPointer);
        float[] xyz = obj.Prop("position").Items().Select(v => (float)v.GetDouble()).Concat(new float[3]).Take(3).ToArray();
        var position = new D3DVector(xyz[0], xyz[1], xyz[2]);
        float heading = (float)(obj.Num("hdg") * Math.PI / 180);
        var rotationM = new D3DMatrix { _00 = (float)Math.Cos(heading), _02 = -(float)Math.Sin(heading), _11 = 1, _20 = (float)Math.Sin(heading), _22 = (float)Math.Cos(heading), _33 = 1 };
        var state = rotationM;
        (state._30, state._31, state._32) = (position.x, position.y, position.z);
        memory.Poke(address + Layout.MapObjPosition, position);
        memory.Poke(address + Layout.MapObjRotation, heading);
        memory.Poke(address + Layout.MapObjRotationMatrix, rotationM);
        memory.Poke(address + Layout.MapObjStateMatrix, state);
        memory.Poke(address + Layout.MapObjExternalId, (uint)obj.Int("externalId"));
        memory.Poke(complMapObj + Layout.ComplMapObjModel, memory.AllocString(StateText(obj, "model")));
        memory.Poke(complMapObj + Layout.ComplMapObjModelInt, memory.AllocString(StateText(obj, "modelInt")));
        memory.Poke(complMapObj + Layout.ComplMapObjPath, memory.AllocString(StateText(obj, "path")));
        if (obj.Prop("ampeln").ValueKind == JsonValueKind.Array) LayAmpelGroup(complMapObj + Layout.ComplMapObjAmpelGroup, obj);
        int fileObject = AllocMapObject(0x20);
        memory.Poke(fileObject + Layout.FileObjectVarParentIdCode, (uint)obj.Int("parentIdCode"));
        memory.Poke(address + Layout.MapObjFileObject, fileObject);
        return address;
    }

    /// <summary>An ampel group: its lights (28 bytes each), cycle, running flag and time.</summary>
    private void LayAmpelGroup(int address, JsonElement group)
    {
        var ampeln = group.Prop("ampeln").Items().ToList();
        memory.Poke(address, LayStructArray(ampeln, Layout.AmpelStride, (at, ampel) =>
        {
            var phasen = ampel.Prop("phasen").Items().ToList();
            memory.Poke(at, memory.AllocString(StateText(ampel, "name")));
            memory.Poke(at + 4, LayStructArray(phasen, Layout.AmpelPhaseStride, (phaseAt, phase) =>
            {
                memory.Poke(phaseAt, (byte)phase.Int("phase"));
                memory.Poke(phaseAt + 4, (float)phase.Num("time"));
            }));
            memory.Poke(at + Layout.AmpelBlockingPhase, (byte)ampel.Int("blocking"));
        }));
        // Without a cycle the group runs through its longest phase list.
        double phaseSum = ampeln.Select(ampel => ampel.Prop("phasen").Items().Sum(phase => Math.Max(0, phase.Num("time")))).DefaultIfEmpty(0).Max();
        memory.Poke(address + Layout.AmpelGroupCycle, (float)group.Num("cycle", phaseSum));
        memory.Poke(address + Layout.AmpelGroupRunning, (byte)(group.Prop("running").ValueKind == JsonValueKind.False ? 0 : 1));
        memory.Poke(address + Layout.AmpelGroupTime, (float)group.Num("time"));
        MapMemory.ShowPhases(memory, address);
        ampelGroups.Add(address);
    }

    /// <summary>"ampel": [group, light] names the segment's light among its tile's ampel groups.</summary>
    private int LaySegment(JsonElement segment, int groups)
    {
        int address = AllocMapObject(0x80);
        var light = segment.Prop("ampel").Items().Select(v => v.GetInt32()).ToArray();
        int ampel = light.Length == 2 ? memory.ReadMemory<int>(groups + light[0] * Layout.AmpelGroupStride) + light[1] * Layout.AmpelStride : 0;
        memory.Poke(address + OmsiPathSegment.AmpelPointer, ampel);
        memory.Poke(address + OmsiPathSegment.AmpelBlockingPointer, ampel == 0 ? 0 : ampel + Layout.AmpelBlockingPhase);
        memory.Poke(address + OmsiPathSegment.AmpelGroupOffset, light.Length == 2 ? light[0] : -1);
        memory.Poke(address + OmsiPathSegment.BlockiertOffset, (byte)segment.Int("blockiert"));
        memory.Poke(address + OmsiPathSegment.GroupOffset, segment.Int("pathGroup", -1));
        memory.Poke(address + OmsiPathSegment.IdCodeOffset, (uint)segment.Int("idCode"));
        memory.Poke(address + OmsiPathSegment.DirectionOffset, segment.Int("directionNo", -1));
        memory.Poke(address + OmsiPathSegment.TrafficLightOffset, segment.Int("trafficLightNo", -1));
        memory.Poke(address + OmsiPathSegment.TrafficLightBlockingOffset, segment.Int("trafficLightBlocking"));
        return address;
    }

    /// <summary>A Delphi array of inline structs: the length as int just before the first item.</summary>
    private int LayStructArray(IReadOnlyList<JsonElement> items, int stride, Action<int, JsonElement> lay)
    {
        int address = AllocArray(4 + items.Count * stride) + 4;
        memory.Poke(address - 4, items.Count);
        for (int i = 0; i < items.Count; i++) lay(address + i * stride, items[i]);
        return address;
    }

    private int AllocMapObject(int size)
    {
        int address = nextMapObject;
        nextMapObject += (size + 15) & ~15;
        return address;
    }

    private static string StateText(JsonElement element, string name) =>
        element.Prop(name).ValueKind == JsonValueKind.String ? element.Prop(name).GetString() ?? "" : "";
}
