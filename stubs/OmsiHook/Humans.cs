// Stand-in for OmsiHook: OMSI 2 cannot run here. The humans of the scene (waiting passengers and
// riders) and the stop poses they walk to, laid out in the simulated memory from the state file:
// "stops": [{"position": [x, y, z], "hdg"}] and
// "humans": [{"idCode", "hbIndex", "fileName", "position", "tile", "aiMode", "aiModeEx", "subMode",
// "station", "stationCode", "target": [x, y, z], "stop" (index into "stops"), "bus" (index into the
// road-vehicle list, -1 for none), "entry", "busPart", "seat", "maxSpeed", "desiredSpeed",
// "enterBusAt", "targetStation"}].
// The AI modes are byte enums whose values the public library names otherwise; the numbers below are
// this stand-in's choice. The packed AI state at +1732 holds the mode in its low and the extended
// mode in its high byte. PassengerStaging is the mode in which a human walks to a target it was given
// (the "normal" mode of OmsiHumanAIModeNormal), so both names share one value. An extended mode of 0
// is a human waiting at its stop.
using System.Text.Json;

namespace OmsiHook;

public enum OmsiHumanAIMode : byte
{
    amAwaitCommands = 0,
    Neutral = 1,
    EnterVehicle = 2,
    Passenger = 3,
}

public enum OmsiHumanAIModeEX : byte
{
    amebAwaitCommands = 0,
    PassengerStaging = 1,
    OmsiHumanAIModeNormal = PassengerStaging,
    OmsiHumanAIModeFixExit2 = 2,
    PassengerBoarding = 3,
    PassengerSeated = 4,
    PassengerExiting = 5,
    WaitForDepart = 6,
    InVehicle = 7,
}

public enum OmsiHumanAISubMode : byte
{
}

public partial class OmsiHook
{
    public OmsiHumanBeingInst[] GetAllHumanBeings() => Globals.Humans;
}

public partial class OmsiGlobals
{
    public OmsiHumanBeingInst[] Humans => MapMemory.Pointers<OmsiHumanBeingInst>(Memory, Read<int>(Layout.GlobalsHumans));
}

public partial class OmsiHumanBeingInst : OmsiMovingMapObjInst
{
    public OmsiHumanBeing Human => At<OmsiHumanBeing>(Memory, Read<int>(Layout.ComplMapObjPointer))!;

    public string Target_Station => Memory.ReadString(Read<int>(Layout.HumanTargetStation));
}

public partial class OmsiHumanBeing : OmsiComplMapObj
{
}

public partial class OmsiComplMapObj
{
    public string FileName => Memory.ReadString(Read<int>(Layout.ComplMapObjFileName));
}

internal sealed partial class SimulatedState
{
    // One game process: every load publishes into the same block.
    private static readonly StateEventPublisher stateEvents = new();

    private void LayBoarding(JsonElement root, IReadOnlyList<JsonElement> vehicles, IReadOnlyList<int> addresses)
    {
        for (int i = 0; i < vehicles.Count; i++) LayVehicleBoarding(addresses[i], vehicles[i]);
        int[] stops = root.Prop("stops").Items().Select(stop => LayMatrix(stop)).ToArray();
        var humans = root.Prop("humans").Items().ToList();
        int[] humanAddresses = humans.Select((human, slot) => LayHuman(Layout.Humans + slot * Layout.ObjectSpacing, human, stops, addresses)).ToArray();
        int humanArray = DelphiArray(humanAddresses);
        memory.Poke(Layout.Globals + Layout.GlobalsHumans, humanArray);

        JsonElement map = root.Prop("map");
        int mapAddress = memory.ReadMemory<int>(Layout.Globals + Layout.GlobalsMap);
        memory.Poke(mapAddress + Layout.MapFriendlyName, memory.AllocString(StateText(map, "friendlyName")));
        memory.Poke(mapAddress + Layout.MapEnglishShortName, memory.AllocString(StateText(map, "englishShortName")));
        memory.Poke(mapAddress + Layout.MapGermanShortName, memory.AllocString(StateText(map, "germanShortName")));
        stateEvents.Publish(humanArray, humanAddresses.Length, root.Int("playerVehicle", -1), root.Prop("stateEvents").ValueKind != JsonValueKind.False);
    }

    private int LayHuman(int address, JsonElement human, int[] stops, IReadOnlyList<int> vehicles)
    {
        memory.Poke(address + Layout.VehicleIdCode, (uint)human.Int("idCode"));
        memory.Poke(address + Layout.HumanHbIndex, human.Int("hbIndex"));
        memory.Poke(address + Layout.MapObjPosition, Vector(human.Prop("position")));
        memory.Poke(address + Layout.MapObjAbsPosition, Matrix(human.Prop("position"), 0));
        int[] tile = human.Prop("tile").Items().Select(v => v.GetInt32()).Concat(new int[2]).Take(2).ToArray();
        memory.Poke(address + Layout.VehicleTile, new OmsiPoint { x = tile[0], y = tile[1] });
        int complMapObj = address + Layout.ObjectSpacing - 0x100;
        memory.Poke(address + Layout.ComplMapObjPointer, complMapObj);
        memory.Poke(complMapObj + Layout.ComplMapObjFileName, memory.AllocString(StateText(human, "fileName")));

        int bus = human.Int("bus", -1);
        bool bound = bus >= 0 && bus < vehicles.Count;
        memory.Poke(address + Layout.HumanBinding, bound ? bus : -1);
        memory.Poke(address + Layout.HumanMyBus, bound ? vehicles[bus] : 0);
        memory.Poke(address + Layout.HumanMyBusCode, bound ? memory.ReadMemory<uint>(vehicles[bus] + Layout.VehicleIdCode) : 0u);
        memory.Poke(address + Layout.HumanStation, human.Int("station", -1));
        memory.Poke(address + Layout.HumanStationIdCode, (uint)human.Int("stationCode"));
        memory.Poke(address + Layout.HumanAiMode, (byte)human.Int("aiMode"));
        memory.Poke(address + Layout.HumanAiModeEx, (byte)human.Int("aiModeEx"));
        memory.Poke(address + Layout.HumanSubMode, (byte)human.Int("subMode"));
        memory.Poke(address + Layout.HumanTarget, Vector(human.Prop("target")));
        int stop = human.Int("stop", -1);
        memory.Poke(address + Layout.HumanTargetMatrix, stop >= 0 && stop < stops.Length ? stops[stop] : 0);
        memory.Poke(address + Layout.HumanTargetXMinActive, human.Bool("targetXMinActive"));
        memory.Poke(address + Layout.HumanWaitBeforeEnd, human.Bool("waitBeforeEnd"));
        memory.Poke(address + Layout.HumanState, (float)human.Num("state"));
        memory.Poke(address + Layout.HumanEntryExit, human.Int("entry", -1));
        memory.Poke(address + Layout.HumanBusPart, human.Int("busPart"));
        memory.Poke(address + Layout.HumanSeatNrBus, human.Int("seat", -1));
        memory.Poke(address + Layout.HumanMaxSpeed, (float)human.Num("maxSpeed", 1.4));
        memory.Poke(address + Layout.HumanDesiredSpeed, (float)human.Num("desiredSpeed", 1.2));
        memory.Poke(address + Layout.HumanEnterBusAt, (float)human.Num("enterBusAt"));
        memory.Poke(address + Layout.HumanTargetStation, memory.AllocString(StateText(human, "targetStation")));
        return address;
    }

    private int LayMatrix(JsonElement pose)
    {
        int address = AllocArray(64);
        memory.Poke(address, Matrix(pose.Prop("position"), (float)pose.Num("hdg")));
        return address;
    }

    private static D3DVector Vector(JsonElement xyz)
    {
        float[] v = xyz.Items().Select(item => (float)item.GetDouble()).Concat(new float[3]).Take(3).ToArray();
        return new D3DVector(v[0], v[1], v[2]);
    }

    /// <summary>A world matrix: rows right, up, forward (heading in degrees about y), position.</summary>
    private static D3DMatrix Matrix(JsonElement position, float heading)
    {
        D3DVector p = Vector(position);
        float h = heading * (float)Math.PI / 180f, sin = (float)Math.Sin(h), cos = (float)Math.Cos(h);
        return new D3DMatrix
        {
            _00 = cos, _02 = -sin, _11 = 1, _20 = sin, _22 = cos,
            _30 = p.x, _31 = p.y, _32 = p.z, _33 = 1,
        };
    }
}
