/*
 * Bundles nine vehicle, trip, line, order, day and epoch values into one immutable request value.
 */
#nullable enable

using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace RalmeTo.Services;

/// <summary>
/// As a readonly record struct, requests with equal fields compare equal and hash alike.
/// </summary>
internal readonly record struct TerminalStageRequest(
    int VehicleGeneration,
    string VehicleNumber,
    int Cycle,
    int SourceTrip,
    int TargetTrip,
    int Line,
    int Order,
    int Day,
    long RouteEpoch);
