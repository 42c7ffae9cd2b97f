using System.Runtime.InteropServices;

namespace OmsiBoardingBalancer;

[Flags]
internal enum OmsiStateEventFlags : uint
{
    None = 0,
    SupportedBuild = 1,
    PublisherReady = 2,
    ReloadSuspected = 4,
    NativeFault = 8,
    HumanSceneValid = 16
}

/// <summary>
/// One bit per generation of the snapshot, in the order the snapshot holds them.
/// </summary>
[Flags]
internal enum OmsiStateEventChange : uint
{
    None = 0,
    Player = 1,
    Schedule = 2,
    MotionBand = 4,
    Doors = 8,
    Passengers = 16,
    Tile = 32,
    Humans = 64,
    Fault = 128
}

/// <summary>
/// The published snapshot as it stands at SnapshotOffset in the shared block (SnapshotSize bytes,
/// little endian, no padding between the fields).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4, Size = OmsiStateEventContract.SnapshotSize)]
internal readonly struct OmsiStateEventSnapshot
{
    public readonly uint Magic;
    public readonly ushort AbiVersion;
    public readonly ushort SnapshotSize;
    public readonly uint ProcessId;
    public readonly uint SessionNonce;
    public readonly OmsiStateEventFlags Flags;
    public readonly uint PublishCounter;
    public readonly ulong PublishTickMs;
    public readonly uint PlayerGeneration;
    public readonly uint ScheduleGeneration;
    public readonly uint MotionBandGeneration;
    public readonly uint DoorGeneration;
    public readonly uint PassengerGeneration;
    public readonly uint TileGeneration;
    public readonly uint HumansGeneration;
    public readonly uint FaultGeneration;
    public readonly uint HumanArrayAddress;
    public readonly uint HumanCount;
}
