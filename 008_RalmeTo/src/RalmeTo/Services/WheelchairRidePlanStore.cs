using System.Text;
using Newtonsoft.Json;

namespace RalmeTo.Services;

/// <summary>
/// The result of one load. It reads as the lookup result, and as true when a plan was found.
/// </summary>
internal readonly struct WheelchairRidePlanLoad(WheelchairRidePlanLookupResult result)
{
    public WheelchairRidePlanLookupResult Result { get; } = result;

    public static implicit operator WheelchairRidePlanLookupResult(WheelchairRidePlanLoad load) => load.Result;

    public static implicit operator bool(WheelchairRidePlanLoad load) => load.Result == WheelchairRidePlanLookupResult.Found;
}

/// <summary>
/// Keeps the ride plan of the one wheelchair rider the launcher manages, as JSON in one file, so a
/// restarted launcher finds where its rider boarded and where it leaves. A file that cannot be read
/// as a plan is Invalid; a quarantined plan is moved aside beside the file.
/// </summary>
internal sealed class WheelchairRidePlanStore(string path)
{
    private readonly object sync = new();

    internal WheelchairRidePlanLoad TryLoad(out WheelchairRidePlanData plan)
    {
        plan = default;
        lock (sync)
        {
            if (!File.Exists(path))
                return new(WheelchairRidePlanLookupResult.NotFound);
            try
            {
                plan = JsonConvert.DeserializeObject<WheelchairRidePlanData>(File.ReadAllText(path));
                return new(IsPlausible(plan) ? WheelchairRidePlanLookupResult.Found : WheelchairRidePlanLookupResult.Invalid);
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                plan = default;
                return new(WheelchairRidePlanLookupResult.Invalid);
            }
        }
    }

    /// <summary>NotFound when the stored plan belongs to another rider.</summary>
    internal WheelchairRidePlanLoad TryLoad(uint humanIdCode, out WheelchairRidePlanData plan)
    {
        var load = TryLoad(out plan);
        if (load.Result == WheelchairRidePlanLookupResult.Found && plan.HumanIdCode != humanIdCode)
        {
            plan = default;
            return new(WheelchairRidePlanLookupResult.NotFound);
        }

        return load;
    }

    internal bool TrySave(in WheelchairRidePlanData plan)
    {
        if (!IsPlausible(plan))
            return false;
        string json = JsonConvert.SerializeObject(plan);
        lock (sync)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string temporary = path + ".tmp";
                File.WriteAllText(temporary, json);
                File.Move(temporary, path, overwrite: true);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    internal bool RemoveIfMatches(in WheelchairRidePlanData plan) => MoveIfMatches(plan, null);

    internal bool QuarantineIfMatches(in WheelchairRidePlanData plan) =>
        MoveIfMatches(plan, $"{path}.{DateTime.UtcNow:yyyyMMddHHmmssfff}.quarantine");

    private bool MoveIfMatches(WheelchairRidePlanData plan, string? quarantinePath)
    {
        lock (sync)
        {
            if (TryLoad(out var stored).Result != WheelchairRidePlanLookupResult.Found || !stored.Equals(plan))
                return false;
            try
            {
                if (quarantinePath is null)
                    File.Delete(path);
                else
                    File.Move(path, quarantinePath);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    private static bool IsPlausible(in WheelchairRidePlanData plan) =>
        plan.HumanIdCode != 0 && plan.VehicleIdCode != 0 && plan.ExitStopName is not null;
}

/// <summary>
/// A ride plan written into the rider's Pre_Target_Station, so the plan travels with the rider
/// inside OMSI: "RTWC1:" and the plan's JSON in URL-safe Base64. As no stop is named so, OMSI never
/// lets the rider leave at a stop of its own choosing.
/// </summary>
internal static class WheelchairRidePlanToken
{
    private const string Prefix = "RTWC1:";

    internal static bool IsTokenCandidate(string? value) =>
        value is not null && value.StartsWith(Prefix, StringComparison.Ordinal);

    internal static bool TryEncode(in WheelchairRidePlanData plan, out string token)
    {
        token = Prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(plan)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return plan.HumanIdCode != 0 && plan.VehicleIdCode != 0;
    }

    internal static bool TryDecode(string? value, out WheelchairRidePlanData plan)
    {
        plan = default;
        if (!IsTokenCandidate(value))
            return false;
        try
        {
            string base64 = value!.Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            plan = JsonConvert.DeserializeObject<WheelchairRidePlanData>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
            return plan.HumanIdCode != 0 && plan.VehicleIdCode != 0;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException)
        {
            plan = default;
            return false;
        }
    }
}
