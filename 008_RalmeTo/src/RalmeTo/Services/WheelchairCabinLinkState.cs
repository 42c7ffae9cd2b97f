/*
 * Immutable value holding a road vehicle instance, its address, ID code, and flags for also using
 * the next and previous vehicle.
 */
using OmsiHook;

namespace RalmeTo.Services;

internal readonly record struct WheelchairCabinLinkState(
    OmsiRoadVehicleInst Vehicle,
    int VehicleAddress,
    uint VehicleIdCode,
    bool UseAlsoNextVehicle,
    bool UseAlsoPreviousVehicle);
