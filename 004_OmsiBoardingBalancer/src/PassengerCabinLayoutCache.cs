using System.Globalization;
using System.Numerics;
using OmsiHook;

namespace OmsiBoardingBalancer;

/// <summary>
/// Reads each vehicle's passenger cabin once: the vehicle file (under the OMSI folder) names its
/// [passengercabin] and [paths] files; the n-th [entry] of the cabin names the path point of entry
/// n, whose local position (x, y forward, z) the paths file holds under [pathpnt]. A vehicle whose
/// files cannot be read gets the empty layout, so the door estimate applies.
/// </summary>
internal sealed class PassengerCabinLayoutCache
{
    private readonly Dictionary<string, PassengerCabinLayout> layouts = new(StringComparer.OrdinalIgnoreCase);

    public PassengerCabinLayout Get(OmsiRoadVehicleInst vehicle, string omsiRoot)
    {
        string definitionPath = OmsiSafe.SafeRead(() => vehicle.ComplMapObj.FileName, "");
        if (!layouts.TryGetValue(definitionPath, out PassengerCabinLayout? layout))
        {
            layout = OmsiSafe.SafeRead(() => Load(definitionPath, omsiRoot), PassengerCabinLayout.Empty(definitionPath));
            layouts[definitionPath] = layout;
        }

        return layout;
    }

    private static PassengerCabinLayout Load(string definitionPath, string omsiRoot)
    {
        string vehicleFile = Path.Combine(omsiRoot, definitionPath);
        if (string.IsNullOrWhiteSpace(definitionPath) || string.IsNullOrWhiteSpace(omsiRoot) || !File.Exists(vehicleFile))
        {
            return PassengerCabinLayout.Empty(definitionPath);
        }

        string folder = Path.GetDirectoryName(vehicleFile) ?? "";
        string[] vehicleLines = File.ReadAllLines(vehicleFile);
        string cabinPath = Path.Combine(folder, SectionValues(vehicleLines, "[passengercabin]", 1).FirstOrDefault()?.FirstOrDefault() ?? "");
        string pathsPath = Path.Combine(folder, SectionValues(vehicleLines, "[paths]", 1).FirstOrDefault()?.FirstOrDefault() ?? "");
        if (!File.Exists(cabinPath) || !File.Exists(pathsPath))
        {
            return PassengerCabinLayout.Empty(definitionPath);
        }

        Vector3[] points = SectionValues(File.ReadAllLines(pathsPath), "[pathpnt]", 3)
            .Select(values => new Vector3(Number(values[0]), Number(values[1]), Number(values[2])))
            .ToArray();
        Dictionary<int, PassengerCabinEntryPoint> entries = new();
        int entry = 0;
        foreach (string[] values in SectionValues(File.ReadAllLines(cabinPath), "[entry]", 1))
        {
            if (int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int point) && point >= 0 && point < points.Length)
            {
                entries[entry] = new PassengerCabinEntryPoint(entry, point, points[point]);
            }

            entry++;
        }

        return new PassengerCabinLayout(definitionPath, pathsPath, cabinPath, entries, 0f, 0f);
    }

    /// <summary>The count lines after each occurrence of the section header.</summary>
    private static IEnumerable<string[]> SectionValues(string[] lines, string header, int count)
    {
        for (int i = 0; i + count < lines.Length; i++)
        {
            if (string.Equals(lines[i].Trim(), header, StringComparison.OrdinalIgnoreCase))
            {
                yield return lines.Skip(i + 1).Take(count).Select(line => line.Trim()).ToArray();
            }
        }
    }

    private static float Number(string value) =>
        float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : float.NaN;
}
