using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using OmsiHook;

namespace CitelnaPrahaLCD;

/// <summary>
/// Turns the player bus's script variables into the display state and the two texts the page
/// reads: options.cfg (line, stops with their metro transfers) and the bridge JSON that becomes
/// window.cpLcdOmsi.
/// </summary>
internal static class PanelTelemetry
{
    public static DisplayState ReadDisplayState(OmsiComplMapObjInst bus, int hour, int minute) =>
        DisplayState.Create(
            Variable(bus, "mpc_linka"),
            Variable(bus, "mpc_linka1"),
            Text(bus, "IBIS_terminus_namelcd"),
            Text(bus, "act_busstop"),
            Text(bus, "act_busstopnext"),
            Variable(bus, "st_aktiv"),
            hour,
            minute);

    /// <summary>The panel is lit while the bus's electrics are on.</summary>
    public static bool IsPowered(OmsiComplMapObjInst bus) => Variable(bus, "elec_busbar_avail") >= 0.5f;

    /// <summary>
    /// The stops the panel lists: the current stop, the next one and the destination, a stop
    /// equal to the one before it given once.
    /// </summary>
    public static IReadOnlyList<string> Stops(DisplayState state)
    {
        var stops = new List<string>();
        foreach (string stop in new[] { state.CurrentStop, state.NextStop, state.Destination })
        {
            if (stop.Length > 0 && (stops.Count == 0 || stops[^1] != stop)) stops.Add(stop);
        }

        return stops;
    }

    /// <summary>options.cfg as the LCD reads it (see BusTopUpdater): state_info is st_aktiv + 1.</summary>
    public static string BuildOptionsCfg(DisplayState state)
    {
        IReadOnlyList<string> stops = Stops(state);
        var text = new StringBuilder()
            .Append("line_name=").AppendLine(state.Line)
            .Append("stop_count=").AppendLine(stops.Count.ToString())
            .Append("state_info=").AppendLine(state.AtStop ? "2" : "1")
            .AppendLine("[name]");
        for (int i = 0; i < stops.Count; i++) text.Append(i).Append('=').AppendLine(StopName(stops[i]));
        text.AppendLine("[info]");
        for (int i = 0; i < stops.Count; i++) text.Append(i).Append('=').AppendLine(TransferInfo(stops[i]).ToString());
        return text.ToString();
    }

    public static string BuildBridgeJson(DisplayState state) =>
        JsonSerializer.Serialize(new
        {
            valid = true,
            stopIndex = 0,
            stopCount = Stops(state).Count,
            firstMinute = state.Hour * 60 + state.Minute,
            clockText = $"{state.Hour}:{state.Minute:D2}"
        });

    /// <summary>The name without its transfer markers ("Muzeum &lt;A&gt; _" gives "Muzeum").</summary>
    public static string StopName(string stop) =>
        RgbaRegexPatterns.WhitespaceRegex().Replace(RgbaRegexPatterns.TransferMarkerRegex().Replace(stop, " "), " ").Trim();

    /// <summary>
    /// The [info] code of the LCD (as BusTopUpdater writes it): metro A, B, C give 1, 2, 3; with an
    /// underscore marker 8, 9, 10, or 5 without metro.
    /// </summary>
    public static int TransferInfo(string stop)
    {
        int metro = 0;
        bool underscore = false;
        foreach (Match marker in RgbaRegexPatterns.TransferMarkerRegex().Matches(stop))
        {
            string letter = marker.Value.Trim('<', '>', '[', ']', ' ', '\t');
            if (letter == "_") underscore = true;
            else if (metro == 0) metro = char.ToUpperInvariant(letter[0]) - 'A' + 1;
        }

        return underscore ? (metro == 0 ? 5 : metro + 7) : metro;
    }

    /// <summary>A variable the bus's script does not have reads as NaN, which the display state treats as unset.</summary>
    private static float Variable(OmsiComplMapObjInst bus, string name)
    {
        try
        {
            return bus.GetVariable(name);
        }
        catch (KeyNotFoundException)
        {
            return float.NaN;
        }
    }

    private static string Text(OmsiComplMapObjInst bus, string name)
    {
        try
        {
            return bus.GetStringVariable(name) ?? string.Empty;
        }
        catch (KeyNotFoundException)
        {
            return string.Empty;
        }
    }
}
