namespace RalmeTo.Services;

/// <summary>The HOF route the bus runs: line number × 100 + route number.</summary>
internal readonly record struct GpsHofRouteIdentity(int RouteCode);
