// Stand-in for OmsiHook: OMSI 2 cannot run here. Where the simulated objects sit in the simulated
// memory. Addresses and offsets that the project's code hard-codes keep those values; the rest are
// this stand-in's own choice.
namespace OmsiHook;

internal static partial class Layout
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
    public const int MapObjPosition = 4;
    public const int VehicleUserTrain = 620;
    public const int VehicleTile = 716;
    public const int VehicleTacho = 1060;
    public const int VehicleGroundSpeed = 1064;
    public const int AmpelActPhase = 8;
    public const int AmpelBlockingPhase = 12;
    public const int AmpelRequest = 16;
    public const int AmpelRequestFrame = 20;
    public const int AmpelStride = 28;
    public const int ComplMapObjAmpelGroup = 560;

    // The stand-in's own choice.
    public const int Day = 0x0086_1774;
    public const int Month = 0x0086_1778;
    public const int Year = 0x0086_177C;
    public const int ComplMapObjPointer = 0x0A00;
    public const int PublicVarsPointer = 0x0A04;
    public const int StringVarsPointer = 0x0A08;
    public const int VehicleScriptTextures = 0x0A40;
    public const int ComplMapObjVarNames = 0x10;
    public const int ComplMapObjStringVarNames = 0x14;
    public const int ComplMapObjFileName = 0x18;
    public const int ComplMapObjFriendlyName = 0x1C;
    // Humans, vehicle entries and cabins, map short names (the boarding balancer's reads).
    public const int MapObjAbsPosition = 0x78;
    public const int VehicleOnLoadedTile = 0x3A0;
    public const int VehicleWasCalculated = 0x3A1;
    public const int VehicleLocalVelocityZ = 0x3A4;
    public const int VehiclePassCabinNext = 0x3A8;
    public const int VehiclePassCabinPrev = 0x3A9;
    public const int VehicleScheduledNextBusstopDist = 0x90C;
    public const int VehicleScheduledNextBusstopIndex = 0x910;
    public const int VehicleScheduledNextBusstopIdCode = 0x914;
    public const int VehicleScheduledAtStation = 0x918;
    public const int VehicleEntriesReq = 0xA0C;
    public const int HumanHbIndex = 0x6AC;
    public const int HumanBinding = 0x6B0;
    public const int HumanMyBus = 0x6B4;
    public const int HumanMyBusCode = 0x6B8;
    public const int HumanStation = 0x6BC;
    public const int HumanStationIdCode = 0x6C0;
    public const int HumanAiMode = 0x6C4;
    public const int HumanAiModeEx = 0x6C5;
    public const int HumanSubMode = 0x6C6;
    public const int HumanTarget = 0x700;
    public const int HumanTargetMatrix = 0x70C;
    public const int HumanTargetXMinActive = 0x710;
    public const int HumanTargetXMinOnZ = 0x711;
    public const int HumanTargetXMinInv = 0x712;
    public const int HumanWaitBeforeEnd = 0x713;
    public const int HumanAnimContinue = 0x714;
    public const int HumanAnimRefresh = 0x715;
    public const int HumanState = 0x718;
    public const int HumanEntryExit = 0x71C;
    public const int HumanBusPart = 0x720;
    public const int HumanSeatNrBus = 0x724;
    public const int HumanMaxSpeed = 0x728;
    public const int HumanDesiredSpeed = 0x72C;
    public const int HumanEnterBusAt = 0x730;
    public const int HumanTargetStation = 0x734;
    public const int GlobalsHumans = 0x20;
    public const int MapFriendlyName = 0x0C;
    public const int MapEnglishShortName = 0x10;
    public const int MapGermanShortName = 0x14;
    public const int Humans = 0x0200_0000;
    public const int ComplMapObjModel = 0x20;
    public const int ComplMapObjModelInt = 0x24;
    public const int ComplMapObjPath = 0x28;
    public const int MapObjRotation = 0x300;
    public const int MapObjRotationMatrix = 0x304;
    public const int MapObjStateMatrix = 0x344;
    public const int MapObjExternalId = 0x384;
    public const int MapObjFileObject = 0x388;
    public const int FileObjectVarParentIdCode = 0x10;
    public const int VehicleScheduledLine = 0x900;
    public const int VehicleScheduledDelay = 0x904;
    public const int VehicleScheduledInfoValid = 0x908;
    public const int GlobalsMap = 0x10;
    public const int GlobalsTimeTableManager = 0x14;
    public const int MapName = 0x00;
    public const int MapKacheln = 0x04;
    public const int MapKachelInfos = 0x08;
    public const int KachelComplObj = 0x00;
    public const int KachelPathSegments = 0x04;
    public const int KachelPathGroups = 0x08;
    public const int KachelAmpelGroups = 0x6C;
    public const int AmpelGroupStride = 20;
    public const int AmpelGroupCycle = 8;
    public const int AmpelGroupRunning = 12;
    public const int AmpelGroupTime = 16;
    public const int AmpelPhaseStride = 8;
    public const int TimeTableLines = 0x00;

    // Regions: objects from the state file, lists and strings (both laid out again on every load),
    // and what programs allocate.
    public const int Objects = 0x0100_0000;
    public const int ObjectSpacing = 0x4000;
    public const int Arrays = 0x0400_0000;
    public const int StringHeap = 0x0800_0000;
    public const int MapObjects = 0x1000_0000;
    public const int RemoteHeap = 0x2000_0000;
    public const int Textures = 0x3000_0000;
}
