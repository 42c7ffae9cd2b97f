/*
 * Declares two immutable value records: body measurements with joint positions, and a set of
 * cleanup flags and optional targets whose HasWork reports whether any cleanup is requested.
 */
using Newtonsoft.Json;
using OmsiHook;
using System.Numerics;

namespace RalmeTo.Services
{
    internal readonly record struct WheelchairHumanGeometry(
        float AssHeight,
        float Height,
        float FeetDist,
        Vector3 Shoulder,
        Vector3 Elbow,
        Vector3 Carpus,
        Vector3 Finger,
        Vector3 Waist,
        Vector3 Hip,
        Vector3 Knee);

    internal readonly record struct WheelchairLifecycleCleanup(
        bool ShouldCancelBoardingNative,
        bool ShouldCancelAlightingNative,
        WheelchairTargetContext? StagedTargetToPreserve,
        WheelchairTargetContext? CabinIsolationTarget,
        WheelchairTargetContext? ExitRequestTarget,
        bool ExitRequestTargetConfirmedOutside,
        bool ShouldResetExitGuard)
    {
        /// <summary>
        /// True when any cancel or reset flag is set or any target is present;
        /// ExitRequestTargetConfirmedOutside alone does not count.
        /// </summary>
        internal bool HasWork =>
            ShouldCancelBoardingNative ||
            ShouldCancelAlightingNative ||
            StagedTargetToPreserve.HasValue ||
            CabinIsolationTarget.HasValue ||
            ExitRequestTarget.HasValue ||
            ShouldResetExitGuard;
    }
}
