namespace RalmeTo.Services;

internal static class GpsActivationPolicy
{
    /// <summary>The bus script's "GCS" switch: above 0.5 the onboard GPS is on.</summary>
    internal static bool IsOnboardGpsEnabled(float value) => value > 0.5f;
}
