/*
 * Holds an immutable solved wheelchair pose: root offsets, torso lean, thirty per-slot angles with
 * a parallel mask, and the resulting palm and foot positions. The constructor rejects arrays of
 * any other length. MaximumMarkerError measures how far the four positions land from their targets
 * and reports the worst one.
 */
using System.Numerics;

namespace RalmeTo.Services;

internal sealed class WheelchairPoseSolution
{
    private readonly float[] angles;
    private readonly bool[] mask;

    internal float RootVerticalOffset { get; }
    internal float RootLongitudinalOffset { get; }
    internal float TorsoLeanDegrees { get; }
    internal ReadOnlySpan<float> Angles => angles;
    internal ReadOnlySpan<bool> Mask => mask;
    internal Vector3 LeftPalm { get; }
    internal Vector3 RightPalm { get; }
    internal Vector3 LeftFoot { get; }
    internal Vector3 RightFoot { get; }

    internal WheelchairPoseSolution(float rootVerticalOffset, float rootLongitudinalOffset, float torsoLeanDegrees, float[] angles, bool[] mask, Vector3 leftPalm, Vector3 rightPalm, Vector3 leftFoot, Vector3 rightFoot)
    {
        if (angles.Length != 30 || mask.Length != 30)
        {
            throw new ArgumentException("A wheelchair pose must have exactly 30 slots.");
        }
        RootVerticalOffset = rootVerticalOffset;
        RootLongitudinalOffset = rootLongitudinalOffset;
        TorsoLeanDegrees = torsoLeanDegrees;
        // Cloning keeps later changes to the caller's arrays out of the solution; Angles and Mask
        // expose read-only views of these copies.
        this.angles = (float[])angles.Clone();
        this.mask = (bool[])mask.Clone();
        LeftPalm = leftPalm;
        RightPalm = rightPalm;
        LeftFoot = leftFoot;
        RightFoot = rightFoot;
    }

    /// <summary>
    /// For distances 0.1, 0.3, 0.2 and 0.05, the result is 0.3.
    /// </summary>
    internal float MaximumMarkerError(in WheelchairPoseTargets targets) =>
        MathF.Max(
            MathF.Max(Vector3.Distance(LeftPalm, targets.LeftPalm), Vector3.Distance(RightPalm, targets.RightPalm)),
            MathF.Max(Vector3.Distance(LeftFoot, targets.LeftFoot), Vector3.Distance(RightFoot, targets.RightFoot)));
}
