/*
 * Immutable value with value equality, pairing a route identity with one stop's identifier and two
 * indices.
 */
namespace RalmeTo
{
    internal readonly record struct GpsStopRefreshTarget(
        Services.GpsHofRouteIdentity Route,
        int HofStopIndex,
        string StopIdent,
        int GlobalStopIndex);
}
