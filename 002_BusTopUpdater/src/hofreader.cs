using OmsiHook;
using System.Linq;
using System.Text;

/// <summary>
/// Holds one stop's display name, fare zone and flag column as read from the timetable file.
/// </summary>
public class StopInfo
{
    public string Name { get; set; }
    public string Zone { get; set; }
    public string Flags { get; set; }
}

public static class HofParser
{
    // Returns the list of raw stop names (e.g. "Hloubetin_kz<A>")
    public static List<string> GetStops(string path, string linka, string smer)
    {
        // The trip header begins with the line number followed by the direction padded to two
        // digits, so line "177" direction "3" matches a header starting "17703".
        string expected = linka + smer.PadLeft(2, '0');

        // The timetable is read as Windows-1250, which only works after the code-pages provider
        // has been registered at startup.
        string[] allLines = File.ReadAllLines(path, System.Text.Encoding.GetEncoding(1250));
        List<string> stops = new List<string>();

        for (int i = 0; i < allLines.Length; i++)
        {
            // A trip matches only when its header line comes directly after the [infosystem_trip]
            // marker.
            if (allLines[i].Trim() == "[infosystem_trip]" &&
                i + 1 < allLines.Length &&
                allLines[i + 1].Trim().StartsWith(expected, StringComparison.Ordinal))
            {
                // find the stop list after this trip
                int j = i + 1;
                while (j < allLines.Length && allLines[j].Trim() != "[infosystem_busstop_list]") j++;

                int count;
                // The line after [infosystem_busstop_list] gives the stop count; if it is missing
                // or not a number, the result is empty.
                if (j + 1 < allLines.Length &&
                    int.TryParse(allLines[j + 1].Trim(), out count))
                {
                    // Reading also stops at end of file, so a count larger than the lines that
                    // follow gives a shorter list.
                    for (int k = 0; k < count && j + 2 + k < allLines.Length; k++)
                        stops.Add(allLines[j + 2 + k].Trim());
                }

                // Only the first matching trip is used; later trips with the same prefix are
                // ignored.
                break;  // found our trip
            }
        }

        return stops;
    }

    // Returns a dictionary: Code → (Name, Zone, Flags)
    public static Dictionary<string, StopInfo> GetStopInfo(string path)
    {
        var lines = File.ReadAllLines(path, System.Text.Encoding.GetEncoding(1250));
        // Stop codes are looked up without regard to case.
        var dict = new Dictionary<string, StopInfo>(StringComparer.OrdinalIgnoreCase);

        bool inList = false;
        foreach (var line in lines)
        {
            var txt = line.Trim();
            if (txt == "[addbusstop_list]")
            {
                inList = true;
                continue;
            }
            if (inList && txt == "[end]")
            {
                break;
            }
            if (inList)
            {
                // Only leading whitespace is removed before splitting, so a leading tab still
                // leaves the code in column 0 and trailing empty columns are kept.
                var parts = line.TrimStart().Split('\t');  // split on real TAB characters
												if (parts.Length < 7)                            // we expect 7 columns
                    continue;
                var code = parts[0].Trim();
                var name = parts[2].Trim();
                var zone = parts[3].Trim();
                var flags = parts[5].Trim();
                // When a code appears more than once, the first row wins.
                if (!dict.ContainsKey(code))
                    dict[code] = new StopInfo { Name = name, Zone = zone, Flags = flags };
            }
        }
        return dict;
    }

    // Combines both: returns a list of (Code, Name, Zone, Flags) tuples
    public static List<(string Code, string Name, string Zone, string Flags)> GetDetailedStops(
    string path,
    string linka,
    string smer,
    int remaining = 0)          // default = keep all
{
    // 1) raw stop codes without “AddBusStop” names
    var rawStops = GetStops(path, linka, smer);

    // 2) if caller supplied remaining > 0, trim to that many beginning at the END
    if (remaining > 0 && remaining < rawStops.Count)
        rawStops = rawStops.Skip(rawStops.Count - remaining).ToList();

    // 3) build dictionary for names / zones / flags
    var info = GetStopInfo(path);

    // 4) final tuple list
    var result = new List<(string, string, string, string)>();
    foreach (var code in rawStops)
    {
        // Codes missing from the stop list still produce a row, with placeholder name, zone and
        // flags, so indexes stay aligned with the trip.
        if (info.TryGetValue(code, out var i))
            result.Add((code, i.Name, i.Zone, i.Flags));
        else
            result.Add((code, "<unknown>", "-", "-"));
    }
    return result;
}
}
