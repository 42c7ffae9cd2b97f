// Stand-in for OmsiHook: OMSI 2 cannot run here. The timetable manager with its lines, laid out in
// the simulated memory from the state file's "timetable": {"lines": ["177", ...]}.
using System.Text.Json;

namespace OmsiHook;

public partial class OmsiGlobals
{
    public OmsiTimeTableMan TimeTableManager => At<OmsiTimeTableMan>(Memory, Read<int>(Layout.GlobalsTimeTableManager))!;
}

public partial class OmsiTimeTableMan : OmsiObject
{
    public OmsiTTLine[] Lines
    {
        get
        {
            int array = Read<int>(Layout.TimeTableLines);
            return Enumerable.Range(0, MapMemory.Length(Memory, array))
                .Select(i => new OmsiTTLine { name = Memory.ReadString(Memory.ReadMemory<int>(array + i * 4)) })
                .ToArray();
        }
    }
}

public struct OmsiTTLine
{
    public string name;
}

internal sealed partial class SimulatedState
{
    private void LayTimetable(JsonElement timetable)
    {
        int address = AllocArray(0x10);
        memory.Poke(Layout.Globals + Layout.GlobalsTimeTableManager, address);
        memory.Poke(address + Layout.TimeTableLines, DelphiArray(timetable.Prop("lines").Items().Select(line => memory.AllocString(line.GetString() ?? ""))));
        LayTrips(address, timetable);
    }
}
