// Stand-in for OmsiHook: OMSI 2 cannot run here. Loads the JSON state file (OMSIHOOK_STATE) into
// the simulated memory, reloads it when its modification time changes, and runs the clock on.
using System.Diagnostics;
using System.Text.Json;

namespace OmsiHook;

internal sealed partial class SimulatedState
{
    private readonly Memory memory;
    private readonly object sync = new();
    private readonly Stopwatch sinceLoad = new();
    private DateTime loadedWriteTime;
    private DateTime lastCheck;
    private DateTime clockStart;
    private bool clockAdvances;
    private bool busy;
    private int nextArray;

    public SimulatedState(Memory memory) => this.memory = memory;

    private static string? StatePath => Environment.GetEnvironmentVariable("OMSIHOOK_STATE");

    public bool TryLoad()
    {
        string? path = StatePath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
        lock (sync)
        {
            busy = true;
            try
            {
                DateTime writeTime = File.GetLastWriteTimeUtc(path);
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                lock (memory.Sync) Load(document.RootElement);
                loadedWriteTime = writeTime;
                return true;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                return false;
            }
            finally
            {
                busy = false;
            }
        }
    }

    /// <summary>Runs before every memory read: moves the clock and reloads a changed file.</summary>
    public void Refresh()
    {
        lock (sync)
        {
            if (busy || loadedWriteTime == default) return;
            busy = true;
            try
            {
                // Game time moves here only when a read calls Refresh and the state set "advance";
                // it then counts from the state's time by the wall-clock time since the last load,
                // whereas OMSI runs its own clock.
                if (clockAdvances) WriteClock(clockStart + sinceLoad.Elapsed);
                RunAmpelGroups();
            }
            finally
            {
                busy = false;
            }
            DateTime now = DateTime.UtcNow;
            // The state file is checked for a change or removal at most once every 250 ms of
            // reads, so an edit shows up on the first read after that.
            if ((now - lastCheck).TotalMilliseconds < 250) return;
            lastCheck = now;
            if (GameExited()) return;
            string? path = StatePath;
            if (path != null && File.Exists(path) && File.GetLastWriteTimeUtc(path) != loadedWriteTime) TryLoad();
        }
    }

    private void Load(JsonElement root)
    {
        var wheelchairScene = CaptureWheelchairScene();
        // A reload wipes the whole simulated memory and lays it out again from the file, so values
        // a program wrote since are replaced by the file's; a vehicle in the same list position
        // keeps its address.
        memory.Clear();
        nextArray = Layout.Arrays;

        JsonElement time = root.Prop("time");
        clockStart = new DateTime(time.Int("year", 2000), time.Int("month", 1), time.Int("day", 1))
            .AddHours(time.Int("hour")).AddMinutes(time.Int("minute")).AddSeconds(time.Num("second"));
        clockAdvances = time.Bool("advance");
        sinceLoad.Restart();
        WriteClock(clockStart);

        memory.Poke(Layout.PlayerVehicleIndex, root.Int("playerVehicle", -1));
        // As in OMSI, the road-vehicle list holds every vehicle; the AI list holds the AI ones again.
        var vehicles = root.Prop("roadVehicles").Items().Concat(root.Prop("aiRoadVehicles").Items()).ToList();
        var addresses = vehicles.Select((vehicle, slot) => LayVehicle(Layout.Objects + slot * Layout.ObjectSpacing, vehicle)).ToList();
        // An AI vehicle with "inRoadList": false stands only in the AI list.
        LayList(Layout.RoadVehicleListOwner, addresses.Where((_, slot) => vehicles[slot].Prop("inRoadList").ValueKind != JsonValueKind.False));
        LayList(Layout.AiRoadVehicleListOwner, addresses.Skip(root.Prop("roadVehicles").Items().Count()));
        LayWorld(root, vehicles, addresses);
        LayBoarding(root, vehicles, addresses);
        LayWheelchairScene(root, addresses, wheelchairScene);
        LoadD3DContext(root);
        LayTelemetry(root, vehicles, addresses);
        LayHofTrips(vehicles, addresses);
    }

    private void WriteClock(DateTime now)
    {
        memory.Poke(Layout.Hour, (byte)now.Hour);
        memory.Poke(Layout.Minute, (byte)now.Minute);
        memory.Poke(Layout.Second, (float)(now.Second + now.Millisecond / 1000.0));
        memory.Poke(Layout.Day, now.Day);
        memory.Poke(Layout.Month, now.Month);
        memory.Poke(Layout.Year, now.Year);
    }

    /// <summary>
    /// Lays out one object list: owner pointer → list owner, whose FList (+0x28) holds the
    /// pointer array (+0x04) and the count (+0x08).
    /// </summary>
    private void LayList(int ownerPointer, IEnumerable<int> addresses)
    {
        int[] items = addresses.ToArray();
        int owner = AllocArray(0x30);
        int list = AllocArray(0x10);
        memory.Poke(ownerPointer, owner);
        memory.Poke(owner + Layout.ListOwnerFList, list);
        memory.Poke(list + Layout.ListItems, DelphiArray(items));
        memory.Poke(list + Layout.ListCount, items.Length);
    }

    private int LayVehicle(int address, JsonElement vehicle)
    {
        memory.Poke(address + Layout.VehicleIdCode, (uint)vehicle.Int("idCode"));
        memory.Poke(address + Layout.VehicleMarkedForKilling, vehicle.Bool("markedForKilling"));
        LayVehicleTextures(address, vehicle);

        int complMapObj = address + Layout.ObjectSpacing - 0x100;
        memory.Poke(address + Layout.ComplMapObjPointer, complMapObj);
        var vars = vehicle.Prop("vars").Members().ToList();
        var stringVars = vehicle.Prop("stringVars").Members().ToList();
        memory.Poke(complMapObj + Layout.ComplMapObjVarNames, DelphiArray(vars.Select(v => memory.AllocString(v.Name))));
        memory.Poke(complMapObj + Layout.ComplMapObjStringVarNames, DelphiArray(stringVars.Select(v => memory.AllocString(v.Name))));
        memory.Poke(address + Layout.PublicVarsPointer, DelphiArray(vars.Select(v => (float)v.Value.GetDouble())));
        memory.Poke(address + Layout.StringVarsPointer, DelphiArray(stringVars.Select(v => memory.AllocString(v.Value.GetString() ?? ""))));
        return address;
    }

    /// <summary>A Delphi-style array: the length as int just before the items the pointer names.</summary>
    private unsafe int DelphiArray<T>(IEnumerable<T> values) where T : unmanaged
    {
        T[] items = values.ToArray();
        int address = AllocArray(4 + items.Length * sizeof(T)) + 4;
        memory.Poke(address - 4, items.Length);
        memory.PokeArray(address, items);
        return address;
    }

    private int AllocArray(int size)
    {
        int address = nextArray;
        nextArray += (size + 15) & ~15;
        return address;
    }
}

/// <summary>Reads of the state file where a missing key gives the default value.</summary>
internal static class StateJson
{
    public static JsonElement Prop(this JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    public static int Int(this JsonElement element, string name, int fallback = 0) =>
        element.Prop(name).ValueKind == JsonValueKind.Number ? (int)element.Prop(name).GetDouble() : fallback;

    public static double Num(this JsonElement element, string name, double fallback = 0) =>
        element.Prop(name).ValueKind == JsonValueKind.Number ? element.Prop(name).GetDouble() : fallback;

    public static bool Bool(this JsonElement element, string name) =>
        element.Prop(name).ValueKind == JsonValueKind.True;

    public static IEnumerable<JsonElement> Items(this JsonElement element) =>
        element.ValueKind == JsonValueKind.Array ? element.EnumerateArray() : Enumerable.Empty<JsonElement>();

    public static IEnumerable<JsonProperty> Members(this JsonElement element) =>
        element.ValueKind == JsonValueKind.Object ? element.EnumerateObject() : Enumerable.Empty<JsonProperty>();
}
