// Stand-in for OmsiHook: OMSI 2 cannot run here. The timetable's trips with the names of their
// stops in order, from the state file's "timetable": {"trips": [{"name", "busstops": ["A", ...]}]};
// a vehicle's "schedule" names its trip ("AI_Scheduled_Trip", an index into the trips) and the
// position of its next stop on that trip ("AI_Scheduled_NextBusstop").
using System.Text.Json;

namespace OmsiHook;

public partial class OmsiTimeTableMan
{
    public OmsiTTTrip[] Trips
    {
        get
        {
            int array = Read<int>(Layout.TimeTableTrips);
            return Enumerable.Range(0, MapMemory.Length(Memory, array))
                .Select(i => Memory.ReadMemory<int>(array + i * 4))
                .Select(trip => new OmsiTTTrip
                {
                    filename = Memory.ReadString(Memory.ReadMemory<int>(trip + Layout.TripFileName)),
                    busstops = ReadBusstops(Memory.ReadMemory<int>(trip + Layout.TripBusstops))
                })
                .ToArray();
        }
    }

    private OmsiTTBusstop[] ReadBusstops(int array) =>
        Enumerable.Range(0, MapMemory.Length(Memory, array))
            .Select(i => new OmsiTTBusstop { name = Memory.ReadString(Memory.ReadMemory<int>(array + i * 4)) })
            .ToArray();
}

public struct OmsiTTTrip
{
    public string filename;
    public OmsiTTBusstop[] busstops;
}

public struct OmsiTTBusstop
{
    public string name;
}

internal static partial class Layout
{
    public const int TimeTableTrips = 0x04;
    public const int TripFileName = 0x00;
    public const int TripBusstops = 0x04;
}

internal sealed partial class SimulatedState
{
    private void LayTrips(int manager, JsonElement timetable)
    {
        memory.Poke(manager + Layout.TimeTableTrips, DelphiArray(timetable.Prop("trips").Items().Select(trip =>
        {
            int address = AllocArray(0x08);
            memory.Poke(address + Layout.TripFileName, memory.AllocString(StateText(trip, "name")));
            memory.Poke(address + Layout.TripBusstops, DelphiArray(trip.Prop("busstops").Items().Select(stop => memory.AllocString(stop.GetString() ?? ""))));
            return address;
        })));
    }
}
