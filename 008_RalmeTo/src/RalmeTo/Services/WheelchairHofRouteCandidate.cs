/*
 * Pairs a code with a stops array, and record equality compares that array by reference.
 */
namespace RalmeTo.Services;

internal readonly record struct WheelchairHofRouteCandidate(
    int Code,
    string[] Stops);
