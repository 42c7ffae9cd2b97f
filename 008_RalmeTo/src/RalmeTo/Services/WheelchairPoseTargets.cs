/*
 * An immutable value bundling the target pose for a seated figure: seat height, four limb
 * positions, a root longitudinal offset and a torso-lean range in degrees, whose bounds default to
 * 0 and 20.
 */
using System.Numerics;
using System.Text.Json;
using OmsiHook;

namespace RalmeTo.Services;

internal readonly record struct WheelchairPoseTargets(
    float SeatHeight,
    Vector3 LeftPalm,
    Vector3 RightPalm,
    Vector3 LeftFoot,
    Vector3 RightFoot,
    float RootLongitudinalOffset,
    float MaximumTorsoLeanDegrees = 20f,
    float MinimumTorsoLeanDegrees = 0f)
{
    /// <summary>
    /// The shared preset raises the minimum lean from the default 0 to 12, giving a 12–20 degree
    /// range; both feet share the same Y and Z and differ only in X.
    /// </summary>
    internal static WheelchairPoseTargets Production { get; } = new(
        SeatHeight: 0.561704f,
        LeftPalm: new Vector3(-0.290453f, 0.711863f, 0.014280f),
        RightPalm: new Vector3(0.308257f, 0.790593f, 0.152357f),
        LeftFoot: new Vector3(-0.147969f, 0.211594f, 0.528251f),
        RightFoot: new Vector3(0.136908f, 0.211594f, 0.528251f),
        RootLongitudinalOffset: -0.22f,
        MaximumTorsoLeanDegrees: 20f,
        MinimumTorsoLeanDegrees: 12f);
}
