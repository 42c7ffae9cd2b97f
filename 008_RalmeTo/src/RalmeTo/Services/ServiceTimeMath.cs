namespace RalmeTo.Services;

internal static class ServiceTimeMath
{
    /// <summary>
    /// Whole hours of the game clock folded into 0–23, so a service hour such as 25 shows as 1.
    /// A value that is not a number shows as 0.
    /// </summary>
    internal static int NormalizeHourForDisplay(float hour)
    {
        if (!float.IsFinite(hour))
            return 0;
        int wholeHours = (int)MathF.Floor(hour) % 24;
        return wholeHours < 0 ? wholeHours + 24 : wholeHours;
    }
}
