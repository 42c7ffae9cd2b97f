// Stand-in for OmsiHook: OMSI 2 cannot run here. What the launcher's telemetry pass reads from the
// player bus, the clock's date, the scenery objects of a tile, the bus's HOF files, and the game's
// events. From the state file's vehicle entries: "hdg" (degrees), "velocity" and "turnVelocity"
// ([x, y, z]), "headPos" ([x, y, z]), "brightness" (1 unless given), "hofs": [{"name",
// "globalStrings": [...], "busstops": ["ident", ...]}], "myHof" (index into "hofs"), "schedule":
// {"AI_Scheduled_StartDay", "AI_Scheduled_Tour", "AI_Scheduled_TourEntry", "AI_Scheduled_Trip",
// "AI_Scheduled_NextBusstop", "AI_Scheduled_NextBusstopArrTime", "AI_Scheduled_PrevBusstopDist",
// "AI_Scheduled_NextBusstop_TimeToDepart", "Schedule_Active_var"}; and "timetable": {"rvFiles":
// ["name", ...]}. A vehicle's Kachel is the index of the map tile its "tile" names (-1 if none).
// OnMapChange and OnActiveVehicleChanged fire after a load that changes the map name or the player
// vehicle; OnOmsiExited when a read finds the loaded state file gone (the simulated memory is then
// empty until the next AttachToOMSI finds the file again).
using System.Text.Json;

namespace OmsiHook;

public partial class OmsiHook
{
    private string? reportedMap;
    private (int Address, uint IdCode) reportedPlayer;

    public event EventHandler<OmsiRoadVehicleInst>? OnActiveVehicleChanged;

    public event EventHandler<OmsiMap>? OnMapChange;

    public event EventHandler? OnOmsiExited;

    private void RaiseStateEvents()
    {
        OmsiMap map = Globals.Map;
        if (map.Name != reportedMap)
        {
            reportedMap = map.Name;
            OnMapChange?.Invoke(this, map);
        }

        OmsiRoadVehicleInst? player = Globals.PlayerVehicle;
        // A player vehicle counts as new when its address or idCode differs; when it goes away the
        // record resets but no event is raised.
        var identity = player is null ? default : (player.Address, player.IDCode);
        if (identity != reportedPlayer)
        {
            reportedPlayer = identity;
            if (player is not null) OnActiveVehicleChanged?.Invoke(this, player);
        }
    }

    private void RaiseExited()
    {
        reportedMap = null;
        reportedPlayer = default;
        OnOmsiExited?.Invoke(this, EventArgs.Empty);
    }
}

public partial class OmsiTime
{
    public int Day => Read<int>(Layout.Day - Layout.Hour);

    public int Month => Read<int>(Layout.Month - Layout.Hour);

    public int Year => Read<int>(Layout.Year - Layout.Hour);
}

public partial class OmsiMapKachel
{
    public OmsiComplMapObjInst[] Objects => complObj;
}

public partial class OmsiMapObjInst
{
    /// <summary>Index of the object's tile in the map's Kacheln.</summary>
    public int Kachel => Read<int>(Layout.MapObjKachel);
}

public partial class OmsiPhysObjInst
{
    /// <summary>Heading in radians.</summary>
    public float Hdg => Read<float>(Layout.PhysObjHdg);

    public D3DVector Velocity => Read<D3DVector>(Layout.PhysObjVelocity);

    public D3DVector Turn_Velocity => Read<D3DVector>(Layout.PhysObjTurnVelocity);
}

public partial class OmsiMovingMapObjInst
{
    public bool MarkedForKilling => Read<bool>(Layout.VehicleMarkedForKilling);
}

public partial class OmsiVehicleInst
{
    public int AI_Scheduled_StartDay => Read<int>(Layout.VehicleScheduledStartDay);

    public int AI_Scheduled_Tour => Read<int>(Layout.VehicleScheduledTour);

    public int AI_Scheduled_TourEntry => Read<int>(Layout.VehicleScheduledTourEntry);

    public int AI_Scheduled_Trip => Read<int>(Layout.VehicleScheduledTrip);

    /// <summary>Position of the next stop on the trip.</summary>
    public int AI_Scheduled_NextBusstop => Read<int>(Layout.VehicleScheduledNextBusstop);

    public float AI_Scheduled_NextBusstopArrTime => Read<float>(Layout.VehicleScheduledNextBusstopArrTime);

    public float AI_Scheduled_PrevBusstopDist => Read<float>(Layout.VehicleScheduledPrevBusstopDist);

    public float AI_Scheduled_NextBusstop_TimeToDepart => Read<float>(Layout.VehicleScheduledTimeToDepart);

    public float Schedule_Active_var => Read<float>(Layout.VehicleScheduleActive);

    public D3DVector HeadPos => Read<D3DVector>(Layout.VehicleHeadPos);
}

public partial class OmsiRoadVehicleInst
{
    public OmsiRoadVehicle RoadVehicle => At<OmsiRoadVehicle>(Memory, Read<int>(Layout.ComplMapObjPointer))!;

    public float Brightness => Read<float>(Layout.VehicleBrightness);

    /// <summary>Index of the active HOF in RoadVehicle.Hoefe.</summary>
    public int MyHOF => Read<int>(Layout.VehicleMyHof);
}

public partial class OmsiComplMapObj
{
    public string FriendlyName => Memory.ReadString(Read<int>(Layout.ComplMapObjFriendlyName));
}

public partial class OmsiVehicle : OmsiComplMapObj
{
}

public partial class OmsiRoadVehicle : OmsiVehicle
{
    public OmsiHOF[] Hoefe => MapMemory.Pointers<OmsiHOF>(Memory, Read<int>(Layout.RoadVehicleHoefe));
}

public partial class OmsiHOF : OmsiObject
{
    public string Name => Memory.ReadString(Read<int>(Layout.HofName));

    public string[] GlobalStrings => At<MemArrayString>(Memory, Read<int>(Layout.HofGlobalStrings))?.WrappedArray ?? Array.Empty<string>();

    public OmsiHofFISBusstop[] Busstops =>
        (At<MemArrayString>(Memory, Read<int>(Layout.HofBusstops))?.WrappedArray ?? Array.Empty<string>())
            .Select(ident => new OmsiHofFISBusstop { ident = ident })
            .ToArray();
}

public struct OmsiHofFISBusstop
{
    public string ident;
}

public partial class OmsiTimeTableMan
{
    public OmsiRVFile[] RVFiles =>
        (At<MemArrayString>(Memory, Read<int>(Layout.TimeTableRvFiles))?.WrappedArray ?? Array.Empty<string>())
            .Select(name => new OmsiRVFile { filename = name })
            .ToArray();
}

public struct OmsiRVFile
{
    public string filename;
}

internal static partial class Layout
{
    public const int MapObjKachel = 0x980;
    public const int PhysObjHdg = 0x984;
    public const int PhysObjVelocity = 0x988;
    public const int PhysObjTurnVelocity = 0x994;
    public const int VehicleHeadPos = 0x9A0;
    public const int VehicleBrightness = 0x9AC;
    public const int VehicleMyHof = 0x9B0;
    public const int VehicleScheduledStartDay = 0x920;
    public const int VehicleScheduledTour = 0x924;
    public const int VehicleScheduledTourEntry = 0x928;
    public const int VehicleScheduledTrip = 0x92C;
    public const int VehicleScheduledNextBusstop = 0x930;
    public const int VehicleScheduledNextBusstopArrTime = 0x934;
    public const int VehicleScheduledPrevBusstopDist = 0x938;
    public const int VehicleScheduledTimeToDepart = 0x93C;
    public const int VehicleScheduleActive = 0x940;
    public const int RoadVehicleHoefe = 0x40;
    public const int HofName = 0x00;
    public const int HofGlobalStrings = 0x04;
    public const int HofBusstops = 0x08;
    public const int TimeTableRvFiles = 0x08;
}

internal sealed partial class SimulatedState
{
    private string? loadedPath;

    internal event Action? Loaded;

    internal event Action? Exited;

    private void LayTelemetry(JsonElement root, IReadOnlyList<JsonElement> vehicles, IReadOnlyList<int> addresses)
    {
        var tiles = root.Prop("map").Prop("tiles").Items().Select(tile => (tile.Int("x"), tile.Int("y"))).ToList();
        for (int i = 0; i < vehicles.Count; i++) LayVehicleTelemetry(addresses[i], vehicles[i], tiles);
        int manager = memory.ReadMemory<int>(Layout.Globals + Layout.GlobalsTimeTableManager);
        memory.Poke(manager + Layout.TimeTableRvFiles, DelphiArray(root.Prop("timetable").Prop("rvFiles").Items().Select(name => memory.AllocString(name.GetString() ?? ""))));
        loadedPath = StatePath;
        Loaded?.Invoke();
    }

    private void LayVehicleTelemetry(int address, JsonElement vehicle, List<(int, int)> tiles)
    {
        // A missing or short "tile" is padded with zeros, so without it the vehicle gets the index
        // of tile (0, 0) if the map lists one, and -1 only otherwise.
        int[] tile = vehicle.Prop("tile").Items().Select(v => v.GetInt32()).Concat(new int[2]).Take(2).ToArray();
        memory.Poke(address + Layout.MapObjKachel, tiles.IndexOf((tile[0], tile[1])));
        memory.Poke(address + Layout.PhysObjHdg, (float)(vehicle.Num("hdg") * Math.PI / 180));
        memory.Poke(address + Layout.PhysObjVelocity, Vector(vehicle.Prop("velocity")));
        memory.Poke(address + Layout.PhysObjTurnVelocity, Vector(vehicle.Prop("turnVelocity")));
        memory.Poke(address + Layout.VehicleHeadPos, Vector(vehicle.Prop("headPos")));
        memory.Poke(address + Layout.VehicleBrightness, (float)vehicle.Num("brightness", 1));
        memory.Poke(address + Layout.VehicleMyHof, vehicle.Int("myHof"));
        JsonElement schedule = vehicle.Prop("schedule");
        memory.Poke(address + Layout.VehicleScheduledStartDay, schedule.Int("AI_Scheduled_StartDay"));
        memory.Poke(address + Layout.VehicleScheduledTour, schedule.Int("AI_Scheduled_Tour"));
        memory.Poke(address + Layout.VehicleScheduledTourEntry, schedule.Int("AI_Scheduled_TourEntry"));
        memory.Poke(address + Layout.VehicleScheduledTrip, schedule.Int("AI_Scheduled_Trip"));
        // AI_Scheduled_NextBusstop defaults to -1 when the schedule lacks it, while the other
        // schedule values default to 0.
        memory.Poke(address + Layout.VehicleScheduledNextBusstop, schedule.Int("AI_Scheduled_NextBusstop", -1));
        memory.Poke(address + Layout.VehicleScheduledNextBusstopArrTime, (float)schedule.Num("AI_Scheduled_NextBusstopArrTime"));
        memory.Poke(address + Layout.VehicleScheduledPrevBusstopDist, (float)schedule.Num("AI_Scheduled_PrevBusstopDist"));
        memory.Poke(address + Layout.VehicleScheduledTimeToDepart, (float)schedule.Num("AI_Scheduled_NextBusstop_TimeToDepart"));
        memory.Poke(address + Layout.VehicleScheduleActive, (float)schedule.Num("Schedule_Active_var"));

        int complMapObj = memory.ReadMemory<int>(address + Layout.ComplMapObjPointer);
        memory.Poke(complMapObj + Layout.ComplMapObjFriendlyName, memory.AllocString(StateText(vehicle, "friendlyName")));
        memory.Poke(complMapObj + Layout.RoadVehicleHoefe, DelphiArray(vehicle.Prop("hofs").Items().Select(hof =>
        {
            int at = AllocArray(0x10);
            memory.Poke(at + Layout.HofName, memory.AllocString(StateText(hof, "name")));
            memory.Poke(at + Layout.HofGlobalStrings, DelphiArray(hof.Prop("globalStrings").Items().Select(text => memory.AllocString(text.GetString() ?? ""))));
            memory.Poke(at + Layout.HofBusstops, DelphiArray(hof.Prop("busstops").Items().Select(ident => memory.AllocString(ident.GetString() ?? ""))));
            return at;
        })));
    }

    /// <summary>The game has ended when the loaded state file is gone: memory empties until the next attach.</summary>
    private bool GameExited()
    {
        if (loadedPath is null || File.Exists(loadedPath)) return false;
        loadedPath = null;
        loadedWriteTime = default;
        memory.Clear();
        Exited?.Invoke();
        return true;
    }
}
