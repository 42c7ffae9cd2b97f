// Stand-in for OmsiHook: OMSI 2 cannot run here. Where a vehicle stands and how fast it goes, whether
// the user drives it, and its AI schedule, laid out from the state file's vehicle entries:
// "tile": [x, y], "position": [x, y, z] (metres within the tile), "speed" (km/h), "userTrain",
// "schedule": {"AI_Scheduled_Line", "AI_Scheduled_Delay" (s), "AI_Scheduled_Info_Valid"}.
using System.Text.Json;

namespace OmsiHook;

public partial class OmsiMovingMapObjInst
{
    public OmsiPoint MyKachelPnt => Read<OmsiPoint>(Layout.VehicleTile);

    public bool UserTrain => Read<bool>(Layout.VehicleUserTrain);
}

public partial class OmsiVehicleInst
{
    /// <summary>Index into the timetable's lines.</summary>
    public int AI_Scheduled_Line => Read<int>(Layout.VehicleScheduledLine);

    public int AI_Scheduled_Delay => Read<int>(Layout.VehicleScheduledDelay);

    public bool AI_Scheduled_Info_Valid => Read<bool>(Layout.VehicleScheduledInfoValid);
}

internal sealed partial class SimulatedState
{
    private void LayVehicleMotion(int address, JsonElement vehicle)
    {
        float[] xyz = vehicle.Prop("position").Items().Select(v => (float)v.GetDouble()).Concat(new float[3]).Take(3).ToArray();
        int[] tile = vehicle.Prop("tile").Items().Select(v => v.GetInt32()).Concat(new int[2]).Take(2).ToArray();
        memory.Poke(address + Layout.MapObjPosition, new D3DVector(xyz[0], xyz[1], xyz[2]));
        memory.Poke(address + Layout.VehicleTile, new OmsiPoint { x = tile[0], y = tile[1] });
        memory.Poke(address + Layout.VehicleUserTrain, vehicle.Bool("userTrain"));
        memory.Poke(address + Layout.VehicleTacho, (float)vehicle.Num("speed"));
        memory.Poke(address + Layout.VehicleGroundSpeed, (float)vehicle.Num("speed"));
        JsonElement schedule = vehicle.Prop("schedule");
        memory.Poke(address + Layout.VehicleScheduledLine, schedule.Int("AI_Scheduled_Line"));
        memory.Poke(address + Layout.VehicleScheduledDelay, schedule.Int("AI_Scheduled_Delay"));
        memory.Poke(address + Layout.VehicleScheduledInfoValid, schedule.Bool("AI_Scheduled_Info_Valid"));
    }
}
