// Stand-in for OmsiHook: OMSI 2 cannot run here. The trips of a HOF file (the routes its IBIS
// offers): each with its code (line × 100 + route) and its stop idents in order, from the state
// file's vehicle entries: "hofs": [{..., "trips": [{"code": 17701, "busstops": ["ident", ...]}]}].
using System.Text.Json;

namespace OmsiHook;

public partial class OmsiHOF
{
    public OmsiHofFISTrip[] HofFISTrips =>
        Enumerable.Range(0, MapMemory.Length(Memory, Read<int>(Layout.HofTrips)))
            .Select(i => Memory.ReadMemory<int>(Read<int>(Layout.HofTrips) + i * 4))
            .Select(trip => new OmsiHofFISTrip
            {
                code = Memory.ReadMemory<int>(trip + Layout.HofTripCode),
                busstops = At<MemArrayString>(Memory, Memory.ReadMemory<int>(trip + Layout.HofTripBusstops))?.WrappedArray ?? Array.Empty<string>()
            })
            .ToArray();
}

public struct OmsiHofFISTrip
{
    public int code;
    public string[] busstops;
}

internal static partial class Layout
{
    public const int HofTrips = 0x0C;
    public const int HofTripCode = 0x00;
    public const int HofTripBusstops = 0x04;
}

internal sealed partial class SimulatedState
{
    private void LayHofTrips(IReadOnlyList<JsonElement> vehicles, IReadOnlyList<int> addresses)
    {
        for (int slot = 0; slot < vehicles.Count; slot++)
        {
            int hofs = memory.ReadMemory<int>(memory.ReadMemory<int>(addresses[slot] + Layout.ComplMapObjPointer) + Layout.RoadVehicleHoefe);
            var states = vehicles[slot].Prop("hofs").Items().ToList();
            for (int index = 0; index < states.Count; index++)
            {
                memory.Poke(memory.ReadMemory<int>(hofs + index * 4) + Layout.HofTrips, DelphiArray(states[index].Prop("trips").Items().Select(trip =>
                {
                    int at = AllocArray(0x08);
                    memory.Poke(at + Layout.HofTripCode, trip.Int("code"));
                    memory.Poke(at + Layout.HofTripBusstops, DelphiArray(trip.Prop("busstops").Items().Select(ident => memory.AllocString(ident.GetString() ?? ""))));
                    return at;
                })));
            }
        }
    }
}
