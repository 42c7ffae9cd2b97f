/*
 * Immutable seven-field value type; as a record struct, two instances are equal when every field
 * matches.
 */
namespace RalmeTo.Services
{
    internal readonly record struct ManualRouteEntrySnapshot(
        string VehicleNumber,
        int Line,
        int Order,
        int Trip,
        int Day,
        int TerminalState,
        bool IsRequested);
}
