// Stand-in for OmsiHook: OMSI 2 cannot run here. The humans' members the launcher reads and the
// passenger and wheelchair calls of OMSI's native plugin. From the state file: "stops" entries may
// carry "idCode" and "standingPlaces" (how many humans can stand there); "humans" entries may carry
// "seatStation" (standing place, -1 for none), "inWorld" and "renderMe" (true unless false),
// "preTargetStation", "markedForKilling" and "definition": {"assHeight", "height", "feetDist",
// "shoulder", "elbow", "carpus", "finger", "waist", "hip", "knee" ([x, y, z])}; "map": {"humans":
// ["Humans\\...hum", ...]} is the map's human catalogue and "map": {"loaded"} (true unless false)
// says whether the map is loaded; "plugin": {"wheelchair": false} takes the plugin's wheelchair
// calls away.
// The plugin lives in the game, so what its calls did outlives a reload of the state file: humans it
// created are laid again, and every human it touched (or whose Pre_Target_Station a program wrote)
// keeps its fields. Each call moves a small state on, in the order the launcher expects: a composite
// pair is Idle → PreparedUnbound (chair prepared) → Attached (rider joined) and Idle again on cancel;
// a boarding walk reports Moving, Entering, then Boarded (the human is seated in the bus), an
// alighting walk Leaving, OnRamp, then Alighted (the human stands outside again), each phase after
// a second of wall time.
// AI modes chosen here: amAwaitCommands 0 (waiting), Passenger 3 (riding); amebAwaitCommands 0.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace OmsiHook;

public enum OmsiWheelchairCompositePhase
{
    None,
    Idle,
    Inactive,
    PreparedUnbound,
    Attached,
    Detached,
    LostChair,
    Failed
}

public enum OmsiWheelchairCompositeCancelResult
{
    Refused,
    Cancelled,
    AlreadyInactive,
    CancellationRequested
}

public enum OmsiWheelchairCompositePrepareResult
{
    Unavailable = 0,
    Prepared = 1
}

public enum OmsiWheelchairMarkedChairCleanupResult
{
    NotMarked,
    GuardUnavailable,
    Released,
    Detached
}

public enum OmsiWheelchairRiderVisualAssetStatus
{
    Missing,
    Ready
}

public enum OmsiWheelchairRiderVisualUploadResult
{
    Rejected,
    Created,
    AlreadyPresent
}

public enum OmsiWheelchairBoardingPhase
{
    None,
    Moving,
    Entering,
    Boarded
}

public enum OmsiWheelchairAlightingPhase
{
    None,
    Leaving,
    OnRamp,
    Alighted
}

public enum OmsiWheelchairAlightingCancelResult
{
    NotStarted,
    Cancelled,
    ConfirmedAtOrigin
}

public class NotInitialisedException : Exception
{
    public NotInitialisedException() : base("The OMSI plugin is not initialised.")
    {
    }
}

public readonly record struct OmsiWheelchairCompositeStatus(OmsiWheelchairCompositePhase Phase);

public readonly record struct OmsiWheelchairRiderPresentationStatus(bool IsHealthy);

public readonly record struct OmsiWheelchairBoardingStatus(OmsiWheelchairBoardingPhase Phase);

public readonly record struct OmsiWheelchairAlightingStatus(OmsiWheelchairAlightingPhase Phase);

public partial class OmsiHumanBeingInst
{
    public OmsiHumanAIMode AIMode => (OmsiHumanAIMode)Read<byte>(Layout.HumanAiMode);

    public OmsiHumanAIModeEX AIModeEx => (OmsiHumanAIModeEX)Read<byte>(Layout.HumanAiModeEx);

    public int HBIndex => Read<int>(Layout.HumanHbIndex);

    public bool InWorld => Read<bool>(Layout.HumanInWorld);

    public bool RenderMe => Read<bool>(Layout.HumanRenderMe);

    public OmsiRoadVehicleInst? MyBus => At<OmsiRoadVehicleInst>(Memory, Read<int>(Layout.HumanMyBus));

    public uint MyBusCode => Read<uint>(Layout.HumanMyBusCode);

    public int MyBusIndex_Temp => Read<int>(Layout.HumanBinding);

    public int MyStation => Read<int>(Layout.HumanStation);

    public uint MyStationIDCode => Read<uint>(Layout.HumanStationIdCode);

    public int SeatNrBus => Read<int>(Layout.HumanSeatNrBus);

    public int SeatNrStn => Read<int>(Layout.HumanSeatNrStn);

    public float State => Read<float>(Layout.HumanState);

    public int TargetMatAddress => Read<int>(Layout.HumanTargetMatrix);

    public string Pre_Target_Station
    {
        get => Memory.ReadString(Read<int>(Layout.HumanPreTargetStation));
        set
        {
            SimulatedState.Of(Memory)?.KeepHuman(Address);
            Memory.Poke(Address + Layout.HumanPreTargetStation, Memory.AllocString(value ?? ""));
            Trace.Write($"Set {Describe()} Pre_Target_Station = {value}");
        }
    }
}

public partial class OmsiHumanBeing
{
    public float AssHeight => Read<float>(Layout.HumanBeingAssHeight);

    public float Height => Read<float>(Layout.HumanBeingHeight);

    public float FeetDist => Read<float>(Layout.HumanBeingFeetDist);

    public D3DVector Shoulder => Read<D3DVector>(Layout.HumanBeingJoints);

    public D3DVector Elbow => Read<D3DVector>(Layout.HumanBeingJoints + 12);

    public D3DVector Carpus => Read<D3DVector>(Layout.HumanBeingJoints + 24);

    public D3DVector Finger => Read<D3DVector>(Layout.HumanBeingJoints + 36);

    public D3DVector Waist => Read<D3DVector>(Layout.HumanBeingJoints + 48);

    public D3DVector Hip => Read<D3DVector>(Layout.HumanBeingJoints + 60);

    public D3DVector Knee => Read<D3DVector>(Layout.HumanBeingJoints + 72);
}

public partial class OmsiMap
{
    public OmsiStringList Humans => At<OmsiStringList>(Memory, Read<int>(Layout.MapHumans))!;

    public bool Loaded => Read<bool>(Layout.MapLoaded);
}

public partial class OmsiStringList : OmsiObject
{
    public OmsiStringItem[] FList =>
        (At<MemArrayString>(Memory, Address)?.WrappedArray ?? Array.Empty<string>()).Select(text => new OmsiStringItem { fstring = text }).ToArray();
}

public struct OmsiStringItem
{
    public string fstring;
}

public static class D3DTextureMipLevels
{
    /// <summary>Opens one mip level of a created texture for the chunks that follow.</summary>
    public static Task BeginTextureMipLevelAdd(this D3DTexture texture, int width, int height, uint mipLevel)
    {
        // This only checks the texture and writes a trace line. No mip level is opened on a real
        // Direct3D texture, whereas OmsiHook hands the call to the game.
        if (!texture.IsValid) throw new InvalidOperationException("The texture has not been created.");
        Trace.Write($"BeginTextureMipLevelAdd 0x{texture.TextureAddress:X} level {mipLevel} {width}x{height}");
        return Task.CompletedTask;
    }
}

public partial class OmsiRemoteMethods
{
    internal SimulatedState? Game { get; set; }

    public bool SupportsWheelchairCompositeRpcV1 => Game?.WheelchairPlugin ?? false;

    public bool SupportsWheelchairMarkedChairCleanupRpcV1 => Game?.WheelchairPlugin ?? false;

    /// <summary>
    /// Each call here finishes at once inside this process through Task.FromResult, whereas
    /// OmsiHook's remote methods wait for an answer from the plugin in the game.
    /// </summary>
    public Task<OmsiHumanBeingInst> OmsiCreateWaitingPassenger(string humanPath, uint busStopIdCode) =>
        Task.FromResult(Plugin.CreatePassenger(nameof(OmsiCreateWaitingPassenger), humanPath, busStopIdCode)!);

    public Task<OmsiHumanBeingInst> OmsiCreateStandingPassenger(string humanPath, uint busStopIdCode) =>
        Task.FromResult(Plugin.CreatePassenger(nameof(OmsiCreateStandingPassenger), humanPath, busStopIdCode)!);

    public Task<OmsiWheelchairCompositeStatus> GetWheelchairCompositeStatus() => Task.FromResult(Plugin.CompositeStatus());

    public Task<OmsiWheelchairCompositePrepareResult> PrepareWheelchairCompositeChairV1(OmsiHumanBeingInst chair) =>
        Task.FromResult(Plugin.PrepareChair(chair));

    /// <summary>Joins a standing rider to the prepared chair: the chair then follows the rider.</summary>
    public Task<bool> AttachWheelchairCompositeV1(OmsiHumanBeingInst rider, OmsiHumanBeingInst chair, float seatHeight) =>
        Task.FromResult(Plugin.Attach(rider, chair, seatHeight));

    public Task<OmsiWheelchairCompositeCancelResult> CancelWheelchairComposite() => Task.FromResult(Plugin.CancelComposite());

    public Task<OmsiWheelchairMarkedChairCleanupResult> ReleaseMarkedWheelchairCompositeChairReservationV1(OmsiHumanBeingInst chair) =>
        Task.FromResult(Plugin.ReleaseMarkedChair(chair));

    public Task<bool> TryAwaitAbortExactWheelchairCompositeHumanAsync(OmsiHumanBeingInst human, int address, uint idCode, int humanIndex) =>
        Task.FromResult(Plugin.AbortCompositeHuman(human, address, idCode, humanIndex));

    public Task<OmsiWheelchairRiderVisualAssetStatus> GetWheelchairRiderVisualAssetStatusV1(uint assetId) =>
        Task.FromResult(Plugin.VisualAssetStatus(assetId));

    public Task<OmsiWheelchairRiderVisualUploadResult> UploadWheelchairRiderVisualV1(uint assetId, float[] vertices, ushort[] indices, uint textureAddress) =>
        Task.FromResult(Plugin.UploadVisual(assetId, vertices, indices, textureAddress));

    public Task AppendTextureMipChunkV3(uint textureAddress, int stagingAddress, int chunkSize)
    {
        // No bytes are read from the staging address or copied anywhere here, whereas OmsiHook
        // forwards the chunk to the game's plugin.
        RequireTexture(textureAddress);
        Trace.Write($"AppendTextureMipChunk 0x{textureAddress:X} from 0x{stagingAddress:X} ({chunkSize} bytes)");
        return Task.CompletedTask;
    }

    public Task CommitTextureMipLevelV2(uint textureAddress, int level)
    {
        RequireTexture(textureAddress);
        Trace.Write($"CommitTextureMipLevel 0x{textureAddress:X} level {level}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The seat height, pose mask, angles and both root offsets are dropped here, whereas
    /// OmsiHook's call passes all its arguments on to the game's plugin.
    /// </summary>
    public Task<int> BeginWheelchairRiderPresentationV2(int riderAddress, uint riderIdCode, int riderHumanIndex, uint nonce, uint assetId,
        float seatHeight, uint poseMask, float[] angles, float rootVerticalOffset, float rootLongitudinalOffset) =>
        Task.FromResult(Plugin.BeginPresentation(riderAddress, riderIdCode, nonce, assetId));

    public Task CancelWheelchairRiderPresentationV1(OmsiHumanBeingInst rider, uint nonce)
    {
        // The rider argument is ignored here and only the nonce picks the presentation, whereas
        // OmsiHook's call sends both to the plugin.
        Plugin.CancelPresentation(nonce);
        return Task.CompletedTask;
    }

    public Task<OmsiWheelchairRiderPresentationStatus> GetWheelchairRiderPresentationStatusV1(uint nonce) =>
        Task.FromResult(Plugin.PresentationStatus(nonce));

    /// <summary>Moves a waiting human to a point beside the bus (bus coordinates) and holds it there.</summary>
    public Task<bool> StageWheelchairV1(OmsiHumanBeingInst human, OmsiRoadVehicleInst vehicle, D3DVector point) =>
        Task.FromResult(Plugin.Stage(human, vehicle, point));

    /// <summary>Lets a staged human wait at its stop again.</summary>
    public Task<bool> UnstageWheelchairV1(OmsiHumanBeingInst human) => Task.FromResult(Plugin.Unstage(human));

    /// <summary>Walks the human along the waypoints (bus coordinates) into the bus and seats it there.</summary>
    public Task<bool> StartWheelchairBoardingV1(OmsiHumanBeingInst human, OmsiRoadVehicleInst vehicle, D3DVector[] waypoints, int entryWaypointIndex) =>
        Task.FromResult(Plugin.StartWalk(true, human, vehicle, waypoints, entryWaypointIndex));

    public Task<OmsiWheelchairBoardingStatus> GetWheelchairBoardingStatusV1(OmsiHumanBeingInst human) =>
        Task.FromResult(new OmsiWheelchairBoardingStatus((OmsiWheelchairBoardingPhase)Plugin.StepWalk(true, human)));

    /// <summary>Returns the boarding human to its staging point; true also when none was boarding.</summary>
    public Task<bool> CancelWheelchairBoardingV1() => Task.FromResult(Plugin.CancelBoarding());

    public Task<bool> StartWheelchairAlightingV1(OmsiHumanBeingInst human, OmsiRoadVehicleInst vehicle, D3DVector[] waypoints, int entryWaypointIndex) =>
        Task.FromResult(Plugin.StartWalk(false, human, vehicle, waypoints, entryWaypointIndex));

    public Task<OmsiWheelchairAlightingStatus> GetWheelchairAlightingStatusV1(OmsiHumanBeingInst human) =>
        Task.FromResult(new OmsiWheelchairAlightingStatus((OmsiWheelchairAlightingPhase)Plugin.StepWalk(false, human)));

    public Task<OmsiWheelchairAlightingCancelResult> CancelWheelchairAlightingV1() => Task.FromResult(Plugin.CancelAlighting());

    /// <summary>While armed for a human, OMSI lets it leave the bus only through the calls above; null disarms.</summary>
    public Task<bool> SetWheelchairExitGuardV1(OmsiHumanBeingInst? human) => Task.FromResult(Plugin.SetExitGuard(human));

    private SimulatedState Plugin => Game ?? throw new NotInitialisedException();

    private static void RequireTexture(uint textureAddress)
    {
        if (!D3DTexture.Created.ContainsKey(textureAddress)) throw new InvalidOperationException("The texture does not exist.");
    }
}

internal static partial class Layout
{
    public const int HumanInWorld = 0x73C;
    public const int HumanRenderMe = 0x73D;
    public const int HumanSeatNrStn = 0x740;
    public const int HumanPreTargetStation = 0x744;
    /// <summary>End of the human's own fields, which the plugin's humans keep over a reload.</summary>
    public const int HumanFieldsEnd = 0x748;
    public const int HumanBeingAssHeight = 0x40;
    public const int HumanBeingHeight = 0x44;
    public const int HumanBeingFeetDist = 0x48;
    public const int HumanBeingJoints = 0x4C;
    public const int MapHumans = 0x40;
    public const int MapLoaded = 0x44;
}

internal sealed partial class SimulatedState
{
    private static readonly ConditionalWeakTable<Memory, SimulatedState> States = new();
    private readonly HashSet<uint> keptHumans = new();
    private readonly List<string> createdHumans = new();
    private readonly Dictionary<uint, uint> presentations = new();
    private readonly HashSet<uint> visualAssets = new();
    private List<(uint IdCode, int Index, D3DVector Position, int Places, int Matrix)> wheelchairStops = new();
    private IReadOnlyList<int> wheelchairVehicles = Array.Empty<int>();
    private OmsiWheelchairCompositePhase compositePhase = OmsiWheelchairCompositePhase.Idle;
    private int compositeChair;
    private int compositeRider;
    private int compositeChairPlace = -1;
    private (bool Boarding, int Human, int Vehicle, D3DVector[] Points, int Entry, Stopwatch Started)? walk;
    private int exitGuard;
    private uint nextCreatedIdCode = 0x7F00_0001;
    private bool stateEventsEnabled;

    internal bool WheelchairPlugin { get; private set; }

    internal static SimulatedState? Of(Memory memory) => States.TryGetValue(memory, out SimulatedState? state) ? state : null;

    internal void KeepHuman(int address) => Call(() => keptHumans.Add(memory.ReadMemory<uint>(address + Layout.VehicleIdCode)));

    /// <summary>Runs one plugin call: no reload of the state file comes between its reads and writes.</summary>
    private T Call<T>(Func<T> body)
    {
        lock (sync)
        {
            bool wasBusy = busy;
            busy = true;
            try
            {
                return body();
            }
            finally
            {
                busy = wasBusy;
            }
        }
    }

    /// <summary>Before a reload: the fields (and two texts) of every human the plugin touched.</summary>
    private Dictionary<uint, (byte[] Fields, string TargetStation, string PreTargetStation)> CaptureWheelchairScene()
    {
        var kept = new Dictionary<uint, (byte[], string, string)>();
        foreach (int address in HumanAddresses())
        {
            uint idCode = memory.ReadMemory<uint>(address + Layout.VehicleIdCode);
            if (!keptHumans.Contains(idCode)) continue;
            byte[] fields = Enumerable.Range(0, Layout.HumanFieldsEnd).Select(i => memory.ReadMemory<byte>(address + i)).ToArray();
            kept[idCode] = (fields, memory.ReadString(memory.ReadMemory<int>(address + Layout.HumanTargetStation)),
                memory.ReadString(memory.ReadMemory<int>(address + Layout.HumanPreTargetStation)));
        }

        return kept;
    }

    private void LayWheelchairScene(JsonElement root, IReadOnlyList<int> vehicles,
        Dictionary<uint, (byte[] Fields, string TargetStation, string PreTargetStation)> kept)
    {
        States.GetValue(memory, _ => this);
        WheelchairPlugin = root.Prop("plugin").Prop("wheelchair").ValueKind != JsonValueKind.False;
        stateEventsEnabled = root.Prop("stateEvents").ValueKind != JsonValueKind.False;
        wheelchairVehicles = vehicles;
        wheelchairStops = root.Prop("stops").Items()
            .Select((stop, index) => ((uint)stop.Int("idCode"), index, Vector(stop.Prop("position")), stop.Int("standingPlaces"), LayMatrix(stop)))
            .ToList();
        int map = memory.ReadMemory<int>(Layout.Globals + Layout.GlobalsMap);
        memory.Poke(map + Layout.MapLoaded, root.Prop("map").Prop("loaded").ValueKind != JsonValueKind.False);
        memory.Poke(map + Layout.MapHumans, DelphiArray(root.Prop("map").Prop("humans").Items().Select(path => memory.AllocString(path.GetString() ?? ""))));

        var files = root.Prop("humans").Items().ToList();
        var addresses = HumanAddresses().ToList();
        for (int i = 0; i < addresses.Count; i++) LayHumanScene(addresses[i], files[i]);
        foreach (string created in createdHumans)
        {
            using var document = JsonDocument.Parse(created);
            addresses.Add(LayCreatedHuman(addresses.Count, document.RootElement));
        }

        foreach (int address in addresses)
        {
            if (!kept.TryGetValue(memory.ReadMemory<uint>(address + Layout.VehicleIdCode), out var human)) continue;
            memory.PokeArray(address, human.Fields);
            memory.Poke(address + Layout.HumanTargetStation, memory.AllocString(human.TargetStation));
            memory.Poke(address + Layout.HumanPreTargetStation, memory.AllocString(human.PreTargetStation));
        }

        if (createdHumans.Count > 0) PublishHumans(addresses, root.Int("playerVehicle", -1));
    }

    private void LayHumanScene(int address, JsonElement human)
    {
        memory.Poke(address + Layout.VehicleMarkedForKilling, human.Bool("markedForKilling"));
        memory.Poke(address + Layout.HumanInWorld, human.Prop("inWorld").ValueKind != JsonValueKind.False);
        memory.Poke(address + Layout.HumanRenderMe, human.Prop("renderMe").ValueKind != JsonValueKind.False);
        memory.Poke(address + Layout.HumanSeatNrStn, human.Int("seatStation", -1));
        memory.Poke(address + Layout.HumanPreTargetStation, memory.AllocString(StateText(human, "preTargetStation")));
        int definition = memory.ReadMemory<int>(address + Layout.ComplMapObjPointer);
        JsonElement geometry = human.Prop("definition");
        memory.Poke(definition + Layout.HumanBeingAssHeight, (float)geometry.Num("assHeight"));
        memory.Poke(definition + Layout.HumanBeingHeight, (float)geometry.Num("height"));
        memory.Poke(definition + Layout.HumanBeingFeetDist, (float)geometry.Num("feetDist"));
        string[] joints = ["shoulder", "elbow", "carpus", "finger", "waist", "hip", "knee"];
        for (int i = 0; i < joints.Length; i++) memory.Poke(definition + Layout.HumanBeingJoints + i * 12, Vector(geometry.Prop(joints[i])));
    }

    private int LayCreatedHuman(int slot, JsonElement human)
    {
        int address = LayHuman(Layout.Humans + slot * Layout.ObjectSpacing, human, wheelchairStops.Select(stop => stop.Matrix).ToArray(), wheelchairVehicles);
        memory.Poke(address + Layout.HumanHbIndex, slot);
        LayHumanScene(address, human);
        return address;
    }

    private void PublishHumans(IReadOnlyList<int> addresses, int player)
    {
        int array = DelphiArray(addresses);
        memory.Poke(Layout.Globals + Layout.GlobalsHumans, array);
        stateEvents.Publish(array, addresses.Count, player, stateEventsEnabled);
    }

    private IEnumerable<int> HumanAddresses()
    {
        int array = memory.ReadMemory<int>(Layout.Globals + Layout.GlobalsHumans);
        return Enumerable.Range(0, MapMemory.Length(memory, array)).Select(i => memory.ReadMemory<int>(array + i * 4)).ToList();
    }

    internal OmsiHumanBeingInst? CreatePassenger(string call, string humanPath, uint stopIdCode)
    {
        return Call(() =>
        {
            var stop = wheelchairStops.FirstOrDefault(candidate => candidate.IdCode == stopIdCode && stopIdCode != 0);
            if (stop.IdCode == 0) return null;
            var taken = HumanAddresses()
                .Where(address => memory.ReadMemory<uint>(address + Layout.HumanStationIdCode) == stopIdCode && IsLive(address))
                .Select(address => memory.ReadMemory<int>(address + Layout.HumanSeatNrStn)).ToList();
            int place = Enumerable.Range(0, stop.Places).Where(candidate => !taken.Contains(candidate)).DefaultIfEmpty(-1).First();
            if (place < 0) throw new InvalidOperationException("The station has no free standing waiting place.");

            uint idCode = nextCreatedIdCode++;
            var addresses = HumanAddresses().ToList();
            string human = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["idCode"] = idCode, ["fileName"] = humanPath, ["stop"] = stop.Index, ["station"] = stop.Index,
                ["stationCode"] = stopIdCode, ["seatStation"] = place, ["position"] = new[] { stop.Position.x, stop.Position.y, stop.Position.z },
            });
            createdHumans.Add(human);
            keptHumans.Add(idCode);
            using var document = JsonDocument.Parse(human);
            int address = LayCreatedHuman(addresses.Count, document.RootElement);
            addresses.Add(address);
            PublishHumans(addresses, memory.ReadMemory<int>(Layout.PlayerVehicleIndex));
            var created = OmsiObject.At<OmsiHumanBeingInst>(memory, address)!;
            Trace.Write($"{call} {humanPath} at stop {stopIdCode} place {place} -> {created.Describe()}");
            return created;
        });
    }

    internal OmsiWheelchairCompositeStatus CompositeStatus()
    {
        return Call(() =>
        {
            if (compositePhase == OmsiWheelchairCompositePhase.Attached && !IsLive(compositeChair)) compositePhase = OmsiWheelchairCompositePhase.LostChair;
            return new OmsiWheelchairCompositeStatus(compositePhase);
        });
    }

    internal OmsiWheelchairCompositePrepareResult PrepareChair(OmsiHumanBeingInst chair)
    {
        return Call(() =>
        {
            if (compositePhase is not (OmsiWheelchairCompositePhase.Idle or OmsiWheelchairCompositePhase.Inactive or OmsiWheelchairCompositePhase.Failed))
                throw new InvalidOperationException("Another wheelchair-composite session is already active.");
            if (!IsLive(chair.Address) || chair.SeatNrStn < 0 || chair.MyStationIDCode == 0 || chair.MyBusCode != 0)
            {
                compositePhase = OmsiWheelchairCompositePhase.Inactive;
                throw new InvalidOperationException("The chair must be a live waiting human that exclusively owns a standing station reservation.");
            }

            compositeChair = chair.Address;
            compositeChairPlace = chair.SeatNrStn;
            SetHuman(chair.Address, Layout.HumanSeatNrStn, -1);
            compositePhase = OmsiWheelchairCompositePhase.PreparedUnbound;
            Trace.Write($"PrepareWheelchairCompositeChair {chair.Describe()} -> {compositePhase}");
            return OmsiWheelchairCompositePrepareResult.Prepared;
        });
    }

    internal bool Attach(OmsiHumanBeingInst rider, OmsiHumanBeingInst chair, float seatHeight)
    {
        return Call(() =>
        {
            bool attached = compositePhase == OmsiWheelchairCompositePhase.PreparedUnbound && compositeChair == chair.Address && IsLive(rider.Address);
            compositePhase = attached ? OmsiWheelchairCompositePhase.Attached : OmsiWheelchairCompositePhase.Failed;
            if (attached)
            {
                compositeRider = rider.Address;
                SetHuman(chair.Address, Layout.MapObjPosition, rider.Position);
            }

            Trace.Write($"AttachWheelchairComposite {rider.Describe()} chair {chair.Describe()} seat {Trace.Format(seatHeight)} -> {compositePhase}");
            return attached;
        });
    }

    internal OmsiWheelchairCompositeCancelResult CancelComposite()
    {
        return Call(() =>
        {
            if (compositePhase == OmsiWheelchairCompositePhase.Idle) return OmsiWheelchairCompositeCancelResult.AlreadyInactive;
            if (compositePhase == OmsiWheelchairCompositePhase.PreparedUnbound && IsLive(compositeChair))
                SetHuman(compositeChair, Layout.HumanSeatNrStn, compositeChairPlace);
            compositePhase = OmsiWheelchairCompositePhase.Idle;
            compositeChair = compositeRider = 0;
            Trace.Write("CancelWheelchairComposite -> Idle");
            return OmsiWheelchairCompositeCancelResult.Cancelled;
        });
    }

    internal OmsiWheelchairMarkedChairCleanupResult ReleaseMarkedChair(OmsiHumanBeingInst chair)
    {
        return Call(() =>
        {
            if (!WheelchairPlugin) return OmsiWheelchairMarkedChairCleanupResult.GuardUnavailable;
            if (!chair.MarkedForKilling) return OmsiWheelchairMarkedChairCleanupResult.NotMarked;
            var result = OmsiWheelchairMarkedChairCleanupResult.Released;
            if (chair.Address == compositeChair)
            {
                compositePhase = OmsiWheelchairCompositePhase.Idle;
                compositeChair = compositeRider = 0;
                result = OmsiWheelchairMarkedChairCleanupResult.Detached;
            }

            SetHuman(chair.Address, Layout.HumanSeatNrStn, -1);
            Trace.Write($"ReleaseMarkedWheelchairCompositeChairReservation {chair.Describe()} -> {result}");
            return result;
        });
    }

    internal bool AbortCompositeHuman(OmsiHumanBeingInst human, int address, uint idCode, int humanIndex)
    {
        return Call(() =>
        {
            if (human.Address != address || human.IDCode != idCode || (humanIndex >= 0 && human.HBIndex != humanIndex)) return false;
            if (address == compositeChair || address == compositeRider)
            {
                compositePhase = OmsiWheelchairCompositePhase.Idle;
                compositeChair = compositeRider = 0;
                Trace.Write($"AbortWheelchairCompositeHuman {human.Describe()} -> Idle");
            }

            return true;
        });
    }

    internal OmsiWheelchairRiderVisualAssetStatus VisualAssetStatus(uint assetId)
    {
        return Call(() => visualAssets.Contains(assetId) ? OmsiWheelchairRiderVisualAssetStatus.Ready : OmsiWheelchairRiderVisualAssetStatus.Missing);
    }

    internal OmsiWheelchairRiderVisualUploadResult UploadVisual(uint assetId, float[] vertices, ushort[] indices, uint textureAddress)
    {
        return Call(() =>
        {
            var result = !D3DTexture.Created.ContainsKey(textureAddress) || vertices.Length == 0 || indices.Length == 0
                ? OmsiWheelchairRiderVisualUploadResult.Rejected
                : visualAssets.Add(assetId) ? OmsiWheelchairRiderVisualUploadResult.Created : OmsiWheelchairRiderVisualUploadResult.AlreadyPresent;
            Trace.Write($"UploadWheelchairRiderVisual {assetId} ({vertices.Length} floats, {indices.Length} indices) -> {result}");
            return result;
        });
    }

    internal int BeginPresentation(int riderAddress, uint riderIdCode, uint nonce, uint assetId)
    {
        return Call(() =>
        {
            if (!visualAssets.Contains(assetId) || nonce == 0 || !IsLive(riderAddress) || memory.ReadMemory<uint>(riderAddress + Layout.VehicleIdCode) != riderIdCode) return -1;
            presentations[nonce] = (uint)riderAddress;
            KeepHuman(riderAddress);
            Trace.Write($"BeginWheelchairRiderPresentation human 0x{riderAddress:X} nonce {nonce}");
            return 1;
        });
    }

    internal void CancelPresentation(uint nonce) => Call(() =>
    {
        if (presentations.Remove(nonce)) Trace.Write($"CancelWheelchairRiderPresentation nonce {nonce}");
        return nonce;
    });

    internal OmsiWheelchairRiderPresentationStatus PresentationStatus(uint nonce)
    {
        return Call(() => new OmsiWheelchairRiderPresentationStatus(presentations.TryGetValue(nonce, out uint rider) && IsLive((int)rider)));
    }

    internal bool Stage(OmsiHumanBeingInst human, OmsiRoadVehicleInst vehicle, D3DVector point)
    {
        return Call(() =>
        {
            if (!IsLive(human.Address) || human.MyBusCode != 0 || walk is not null) return false;
            SetHuman(human.Address, Layout.HumanTarget, point);
            SetHuman(human.Address, Layout.HumanAiModeEx, (byte)OmsiHumanAIModeEX.PassengerStaging);
            Trace.Write($"StageWheelchair {human.Describe()} beside {vehicle.Describe()} at {Trace.Format(point)}");
            return true;
        });
    }

    internal bool Unstage(OmsiHumanBeingInst human)
    {
        return Call(() =>
        {
            if (!IsLive(human.Address) || human.MyBusCode != 0) return false;
            SetHuman(human.Address, Layout.HumanAiModeEx, (byte)OmsiHumanAIModeEX.amebAwaitCommands);
            Trace.Write($"UnstageWheelchair {human.Describe()}");
            return true;
        });
    }

    internal bool StartWalk(bool boarding, OmsiHumanBeingInst human, OmsiRoadVehicleInst vehicle, D3DVector[] points, int entry)
    {
        return Call(() =>
        {
            bool seated = human.MyBus?.Address == vehicle.Address;
            if (walk is not null || !IsLive(human.Address) || seated == boarding || entry < 0 || entry >= points.Length)
            {
                Trace.Write($"{(boarding ? "StartWheelchairBoarding" : "StartWheelchairAlighting")} {human.Describe()} refused");
                return false;
            }

            walk = (boarding, human.Address, vehicle.Address, points, entry, Stopwatch.StartNew());
            SetHuman(human.Address, Layout.HumanAiModeEx, (byte)(boarding ? OmsiHumanAIModeEX.PassengerBoarding : OmsiHumanAIModeEX.PassengerExiting));
            Trace.Write($"{(boarding ? "StartWheelchairBoarding" : "StartWheelchairAlighting")} {human.Describe()} {vehicle.Describe()} {points.Length} waypoints, entry {entry}");
            return true;
        });
    }

    /// <summary>The phase the walk of this human has reached (0 = no walk).</summary>
    internal int StepWalk(bool boarding, OmsiHumanBeingInst human)
    {
        return Call(() =>
        {
            if (walk is not { } current || current.Boarding != boarding || current.Human != human.Address) return 0;
            int step = Math.Min(3, 1 + (int)current.Started.Elapsed.TotalSeconds);
            D3DVector at = current.Points[step == 1 ? current.Entry : step == 2 ? (boarding ? current.Points.Length - 1 : current.Entry + 1) : current.Points.Length - 1];
            SetHuman(human.Address, Layout.HumanTarget, at);
            if (step == 3)
            {
                walk = null;
                if (boarding) Seat(human.Address, current.Vehicle);
                else Unseat(human.Address);
            }

            Trace.Write($"{(boarding ? "WheelchairBoarding" : "WheelchairAlighting")} {human.Describe()} -> {(boarding ? ((OmsiWheelchairBoardingPhase)step).ToString() : ((OmsiWheelchairAlightingPhase)step).ToString())}");
            return step;
        });
    }

    internal bool CancelBoarding()
    {
        return Call(() =>
        {
            if (walk is not { Boarding: true } current) return true;
            walk = null;
            SetHuman(current.Human, Layout.HumanTarget, current.Points[0]);
            SetHuman(current.Human, Layout.HumanAiModeEx, (byte)OmsiHumanAIModeEX.PassengerStaging);
            Trace.Write($"CancelWheelchairBoarding human 0x{current.Human:X} -> staged");
            return true;
        });
    }

    internal OmsiWheelchairAlightingCancelResult CancelAlighting()
    {
        return Call(() =>
        {
            if (walk is not { Boarding: false } current) return OmsiWheelchairAlightingCancelResult.NotStarted;
            walk = null;
            SetHuman(current.Human, Layout.HumanTarget, current.Points[0]);
            SetHuman(current.Human, Layout.HumanAiModeEx, (byte)OmsiHumanAIModeEX.amebAwaitCommands);
            Trace.Write($"CancelWheelchairAlighting human 0x{current.Human:X} -> seated");
            return OmsiWheelchairAlightingCancelResult.Cancelled;
        });
    }

    internal bool SetExitGuard(OmsiHumanBeingInst? human)
    {
        return Call(() =>
        {
            exitGuard = human?.Address ?? 0;
            Trace.Write(human is null ? "SetWheelchairExitGuard off" : $"SetWheelchairExitGuard {human.Describe()}");
            return true;
        });
    }

    private void Seat(int human, int vehicle)
    {
        int index = new OmsiGlobals(memory, Layout.Globals).RoadVehicles.FList.WrappedArray.ToList().FindIndex(candidate => candidate.Address == vehicle);
        SetHuman(human, Layout.HumanBinding, index);
        SetHuman(human, Layout.HumanMyBus, vehicle);
        SetHuman(human, Layout.HumanMyBusCode, memory.ReadMemory<uint>(vehicle + Layout.VehicleIdCode));
        SetHuman(human, Layout.HumanSeatNrBus, 0);
        SetHuman(human, Layout.HumanSeatNrStn, -1);
        SetHuman(human, Layout.HumanStation, -1);
        SetHuman(human, Layout.HumanStationIdCode, 0u);
        SetHuman(human, Layout.HumanAiMode, (byte)OmsiHumanAIMode.Passenger);
        SetHuman(human, Layout.HumanAiModeEx, (byte)OmsiHumanAIModeEX.amebAwaitCommands);
    }

    private void Unseat(int human)
    {
        SetHuman(human, Layout.HumanBinding, -1);
        SetHuman(human, Layout.HumanMyBus, 0);
        SetHuman(human, Layout.HumanMyBusCode, 0u);
        SetHuman(human, Layout.HumanSeatNrBus, -1);
        SetHuman(human, Layout.HumanAiMode, (byte)OmsiHumanAIMode.amAwaitCommands);
        SetHuman(human, Layout.HumanAiModeEx, (byte)OmsiHumanAIModeEX.amebAwaitCommands);
    }

    private void SetHuman<T>(int address, int offset, T value) where T : unmanaged
    {
        keptHumans.Add(memory.ReadMemory<uint>(address + Layout.VehicleIdCode));
        memory.Poke(address + offset, value);
    }

    private bool IsLive(int address) =>
        address != 0 && !memory.ReadMemory<bool>(address + Layout.VehicleMarkedForKilling) && memory.ReadMemory<bool>(address + Layout.HumanInWorld);
}
