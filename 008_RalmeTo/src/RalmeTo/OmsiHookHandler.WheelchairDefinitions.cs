/*
 * Holds the fixed settings and small helper types for wheelchair handling in the OMSI hook
 * handler: timeouts, staged delay tables, required variable names, a lazily loaded visual asset
 * and reflection handles to OmsiObject's non-public Address and Memory properties. Two static
 * predicates sort exceptions by type and by ordinal message prefix, separating expected
 * spawn-contract rejections from a native fault during proxy preparation. A prepare lease carries
 * a chair's identity with a one-way ownership flag, and an ownership record checks a target
 * context against a stored rider–chair pairing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using OmsiHook;
using RalmeTo.Services;

namespace RalmeTo;

public partial class OmsiHookHandler : IDisposable
{
    private static readonly TimeSpan WheelchairBoardingTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WheelchairAlightingTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DriverWalkRpcDeadline = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Ascending waits; taken in turn they add up to 0 + 25 + 75 + 150 + 300 = 550 ms over five
    /// steps.
    /// </summary>
    private static readonly TimeSpan[] WheelchairPoseReadinessDelays =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(25),
        TimeSpan.FromMilliseconds(75),
        TimeSpan.FromMilliseconds(150),
        TimeSpan.FromMilliseconds(300)
    ];
    /// <summary>
    /// Three steps totalling 0 + 50 + 150 = 200 ms.
    /// </summary>
    private static readonly TimeSpan[] WheelchairPoseApplyRetryDelays =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(50),
        TimeSpan.FromMilliseconds(150)
    ];
    private static readonly string[] WheelchairRequiredVariables =
    [
        "cp_rampa_pos1",
        "cp_rampa_pos",
        "door_4",
        "door_5",
        "dopyt2"
    ];
    /// <summary>
    /// Stopwatch.Frequency is ticks per second, so this is ten seconds in Stopwatch ticks; at a
    /// frequency of 10,000,000 it is 100,000,000 ticks.
    /// </summary>
    private static readonly long WheelchairStalePlanGraceTicks =
        10 * Stopwatch.Frequency;
    /// <summary>
    /// ExecutionAndPublication runs the loader at most once even under concurrent first access; if
    /// the loader throws, Lazy caches that exception and rethrows it on every later read of Value.
    /// </summary>
    private static readonly Lazy<WheelchairRuntimeVisualAsset> WheelchairRuntimeVisual = new(
        () => WheelchairRuntimeVisualAsset.LoadVerified(AppContext.BaseDirectory),
        LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// The null-forgiving operator only silences the compiler; GetProperty yields null when no such
    /// property exists, and nothing here checks for that.
    /// </summary>
    private static readonly PropertyInfo OmsiObjectAddressProperty =
        typeof(OmsiObject).GetProperty("Address", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private static readonly PropertyInfo OmsiObjectMemoryProperty =
        typeof(OmsiObject).GetProperty("Memory", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// The three exception types match on type alone, while InvalidOperationException counts only
    /// when its message begins with one of the listed texts, compared ordinally so culture settings
    /// cannot change the result.
    /// </summary>
    internal static bool IsSupportedWheelchairBelowVehicleSpawnContractException(Exception exception)
    {
        return exception is ArgumentException
            or NotSupportedException
            or NotInitialisedException
            || exception is InvalidOperationException operation
                && (operation.Message.StartsWith(
                        "Another wheelchair-composite session is already active.",
                        StringComparison.Ordinal)
                    || operation.Message.StartsWith(
                        "The chair identity is stale. The map or human list may have reloaded.",
                        StringComparison.Ordinal)
                    || operation.Message.StartsWith(
                        "The chair must be a live waiting human that exclusively owns a standing station reservation.",
                        StringComparison.Ordinal)
                    || operation.Message.StartsWith(
                        "The chair station slot is shared or cannot be released without affecting another human.",
                        StringComparison.Ordinal)
                    || operation.Message.StartsWith(
                        "The chair identity is stale or outside OMSI's supported human-list range.",
                        StringComparison.Ordinal));
    }

    /// <summary>
    /// Only an InvalidOperationException whose message starts with this exact text qualifies; any
    /// other type or wording returns false.
    /// </summary>
    internal static bool IsWheelchairBelowVehicleNativeFault(Exception exception)
    {
        return exception is InvalidOperationException operation
            && operation.Message.StartsWith(
                "OMSI raised a native fault while preparing the wheelchair proxy.",
                StringComparison.Ordinal);
    }

    private sealed class WheelchairCompositePrepareLease(
        OmsiHumanBeingInst chair,
        int chairAddress,
        uint chairIdCode,
        int chairHumanIndex)
    {
        internal OmsiHumanBeingInst Chair { get; } = chair;
        internal int ChairAddress { get; } = chairAddress;
        internal uint ChairIdCode { get; } = chairIdCode;
        internal int ChairHumanIndex { get; } = chairHumanIndex;
        /// <summary>
        /// Ownership starts true, and Relinquish is the only way to change it, only ever to false.
        /// </summary>
        internal bool IsOwned { get; private set; } = true;

        internal void Relinquish()
        {
            IsOwned = false;
        }
    }

    private sealed record WheelchairCompositeAttachedOwnership(
        int HookVehicleGeneration,
        uint VehicleIdCode,
        int RiderAddress,
        uint RiderIdCode,
        int ChairAddress,
        uint ChairIdCode,
        int ChairHumanIndex,
        ulong PairNonce)
    {
        /// <summary>
        /// All eight stored fields must equal the target's and the mode must be Composite; a
        /// PairNonce of zero never matches, even when the target's nonce is also zero.
        /// </summary>
        internal bool Matches(in WheelchairTargetContext target)
        {
            return target.OccupantMode == WheelchairOccupantMode.Composite
                && target.HookVehicleGeneration == HookVehicleGeneration
                && target.VehicleIdCode == VehicleIdCode
                && target.HumanAddress == RiderAddress
                && target.HumanIdCode == RiderIdCode
                && target.ChairAddress == ChairAddress
                && target.ChairIdCode == ChairIdCode
                && target.ChairHumanIndex == ChairHumanIndex
                && target.PairNonce == PairNonce
                && PairNonce != 0;
        }
    }
}
