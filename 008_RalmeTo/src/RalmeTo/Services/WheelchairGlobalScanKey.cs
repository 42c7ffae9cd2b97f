/*
 * Value-equal key: two keys match only when generation, ID code and nonce all match.
 */
namespace RalmeTo.Services;

internal readonly record struct WheelchairGlobalScanKey(
    int HookVehicleGeneration,
    uint VehicleIdCode,
    ulong PairNonce);
