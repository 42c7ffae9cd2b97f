/*
 * An immutable value holding what an external panel shows: line label and number, two front text
 * lines, side destination with an index, upcoming stops, and power, fullness and invert flags;
 * changes come from building a new value, for example with a with-expression.
 */
namespace RalmeTo;

/// <summary>
/// Generated value equality compares members field by field, so two states are equal only when
/// every flag and string match.
/// </summary>
internal readonly record struct ExternalPanelContentState(
    string Line,
    int LineNumber,
    string FrontLine1,
    string FrontLine2,
    string SideDestination,
    int SideNewlineIndex,
    string[] UpcomingStops,
    bool FullFront,
    bool FullSide,
    bool NoStopsSide,
    bool Powered,
    bool GlobalInvert,
    bool LineInvert,
    bool FrontLine1Invert,
    bool FrontLine2Invert,
    bool SideLine1Invert,
    bool SideLine2Invert,
    bool SideInvert)
{
    public string Line { get; init; } = Line;
    public int LineNumber { get; init; } = LineNumber;
    public string FrontLine1 { get; init; } = FrontLine1;
    public string FrontLine2 { get; init; } = FrontLine2;
    public string SideDestination { get; init; } = SideDestination;
    public int SideNewlineIndex { get; init; } = SideNewlineIndex;
    /// <summary>
    /// Equality on this array is by reference, so equal stop lists in separate arrays compare
    /// unequal, and a with-copy shares the same array.
    /// </summary>
    public string[] UpcomingStops { get; init; } = UpcomingStops;
    public bool FullFront { get; init; } = FullFront;
    public bool FullSide { get; init; } = FullSide;
    public bool NoStopsSide { get; init; } = NoStopsSide;
    public bool Powered { get; init; } = Powered;
    public bool GlobalInvert { get; init; } = GlobalInvert;
    public bool LineInvert { get; init; } = LineInvert;
    public bool FrontLine1Invert { get; init; } = FrontLine1Invert;
    public bool FrontLine2Invert { get; init; } = FrontLine2Invert;
    public bool SideLine1Invert { get; init; } = SideLine1Invert;
    public bool SideLine2Invert { get; init; } = SideLine2Invert;
    public bool SideInvert { get; init; } = SideInvert;
}
