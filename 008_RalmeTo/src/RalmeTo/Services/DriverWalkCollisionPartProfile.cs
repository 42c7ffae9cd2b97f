namespace RalmeTo.Services;

// SHELL (issue 18): the parts DriverWalkBusProfile validates.
internal sealed record DriverWalkCollisionPartProfile;

internal readonly record struct DriverWalkLocalAabb;

internal readonly record struct DriverWalkDoorPortalProfile;
