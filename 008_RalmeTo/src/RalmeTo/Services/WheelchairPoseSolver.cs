/*
 * Finds a seated rider pose from human joint positions and four target points: two palms and two
 * feet. The pose is a set of leg and arm joint angles plus a torso lean that bring each hand and
 * foot within tolerance of its target. TrySolve validates the inputs and derives the root offset
 * from SeatHeight minus AssHeight. It fits each leg with TryFit, a damped least-squares solver
 * driven by ForwardFoot. It then scans torso lean upward in 0.25° steps, discards leans that fail
 * a distance-only reach test, and fits both arms with ForwardPalm. The results are packed into a
 * 30-slot pose array with a mask of the slots that are set, then rechecked against the angle
 * guards and a final worst-distance test. The seed and limit tables are only cloned or read, so
 * each call works on its own copies.
 */
using System;
using System.Numerics;

namespace RalmeTo.Services;

/// <summary>
/// Pure, framework-free OMSI rider-pose solver for six seated wheelchair markers.
/// </summary>
internal static class WheelchairPoseSolver
{
    /// <summary>
    /// Length of the pose and mask arrays; the highest slot written is 28 (right arm index 7), so
    /// slot 29 stays unset.
    /// </summary>
    internal const int PoseSlotCount = 30;

    /// <summary>
    /// TryFit stops iterating once a point is within this distance of its target, measured in
    /// metres like the other distances.
    /// </summary>
    private const float DesiredError = 0.00025f;
    /// <summary>
    /// Pass threshold applied after each TryFit run and again to the assembled pose; it is looser
    /// than DesiredError, so a fit that stalls between the two still passes.
    /// </summary>
    private const float MaximumAcceptedError = 0.00095f;
    private const float TorsoStepDegrees = 0.25f;
    /// <summary>
    /// Subtracted from the straight-arm reach in IsReachable.
    /// </summary>
    private const float ReachStabilityMargin = 0.002f;
    /// <summary>
    /// Fixed forward pitch of the waist used only for the legs; it is separate from the torso lean
    /// used for the arms.
    /// </summary>
    private const float StockHipPitchDegrees = -20f;
    private const int MaximumIkIterations = 64;
    /// <summary>
    /// Half-width of the central difference used to build the Jacobian, so Jacobian entries are
    /// metres per degree.
    /// </summary>
    private const float JacobianStepDegrees = 0.02f;

    /// <summary>
    /// Contains is inclusive at both ends and rejects NaN and infinities.
    /// </summary>
    private readonly record struct AngleLimit(float Minimum, float Maximum)
    {
        internal bool Contains(float value)
            => float.IsFinite(value) && value >= Minimum && value <= Maximum;
    }

    // Eight active arm angles are stored per side during the optimization.
    private static readonly float[] LeftArmSeed =
    [
        -2.634265f, 66.818726f, -89.4922f, 27.05036f,
        10.644922f, 24.38485f, -48.61673f, 12.858701f,
    ];

    private static readonly float[] RightArmSeed =
    [
        1.343461f, 63.35014f, -75.61085f, 42.72756f,
        3.703666f, 35.330196f, -14.089085f, 2.155725f,
    ];

    /// <summary>
    /// Leg angles: index 0 is the hip pitch (applied as -leg[0] about X), index 1 is the hip roll
    /// about Z with its sign flipped on the left, and index 2 is the knee pitch about X.
    /// </summary>
    private static readonly float[] LeftLegSeed = [74.82564f, 5.304032f, 78.969086f];
    private static readonly float[] RightLegSeed = [74.88989f, 4.300178f, 79.14627f];

    /// <summary>
    /// Index-aligned with the eight arm angles; TryFit refuses to run if the lengths differ.
    /// </summary>
    private static readonly AngleLimit[] ArmLimits =
    [
        new(-90f, 90f), new(-150f, 150f), new(-170f, 170f), new(-100f, 100f),
        new(-10f, 155f), new(-90f, 90f), new(-170f, 170f), new(-100f, 100f),
    ];

    /// <summary>
    /// A solver step that would leave any of these ranges is discarded whole, never clamped.
    /// </summary>
    private static readonly AngleLimit[] LegLimits =
    [
        new(0f, 140f), new(-35f, 35f), new(0f, 160f),
    ];

    /// <summary>
    /// On any false return, solution is null and failure holds a message; legs are fitted before
    /// arms, so a leg failure reports without trying the arms.
    /// </summary>
    internal static bool TrySolve(
        in WheelchairHumanGeometry human,
        in WheelchairPoseTargets targets,
        out WheelchairPoseSolution? solution,
        out string failure)
    {
        solution = null;
        failure = string.Empty;
        if (!Validate(human, targets, out failure)) return false;

        // Example: SeatHeight 0.5 and AssHeight 0.45 give rootY 0.05. Validate allows a span of
        // −1.05 to 0.85, so this narrower guard can still reject inputs.
        float rootY = targets.SeatHeight - human.AssHeight;
        float rootZ = targets.RootLongitudinalOffset;
        if (!float.IsFinite(rootY) || rootY is < -0.75f or > 0.75f)
        {
            failure = "The computed rider root height is outside the guarded range.";
            return false;
        }

        // The copy is needed because an in parameter cannot be captured by the lambdas below.
        var humanSnapshot = human;
        float[] left = (float[])LeftLegSeed.Clone();
        float[] right = (float[])RightLegSeed.Clone();
        if (!TryFit(left, LegLimits,
                values => ForwardFoot(humanSnapshot, rootY, rootZ, true, values),
                targets.LeftFoot))
        {
            failure = "A foot marker is unreachable without violating guarded leg angles.";
            return false;
        }
        if (!TryFit(right, LegLimits,
                values => ForwardFoot(humanSnapshot, rootY, rootZ, false, values),
                targets.RightFoot))
        {
            failure = "A foot marker is unreachable without violating guarded leg angles.";
            return false;
        }

        if (!TryFindArmPose(humanSnapshot, targets, rootY, rootZ, out float lean, out float[] left8, out float[] right8))
        {
            failure = "A palm marker is unreachable within the guarded torso and arm angles.";
            return false;
        }

        float[] pose = new float[PoseSlotCount];
        bool[] mask = new bool[PoseSlotCount];
        // Leg angles fill slots 0 to 5, with left in even slots and right in odd slots: index 0
        // goes to 0/1, index 1 to 2/3, index 2 to 4/5.
        pose[0] = left[0]; pose[1] = right[0];
        pose[2] = left[1]; pose[3] = right[1];
        pose[4] = left[2]; pose[5] = right[2];
        for (int i = 0; i <= 5; i++) mask[i] = true;
        // A lean of 0.001° or less leaves slots 7 and 12 unset. A larger lean is written negated
        // to slot 7 and unchanged to slot 12.
        if (lean > 0.001f)
        {
            pose[7] = -lean; pose[12] = lean;
            mask[7] = true; mask[12] = true;
        }
        WriteArm(pose, mask, left8, left: true);
        WriteArm(pose, mask, right8, left: false);
        if (!ValidateOutputAngles(pose, mask))
        {
            failure = "The solved pose failed its final finite/angle guard.";
            return false;
        }

        // The forward points are recomputed from the final angles. The result records them, and
        // the worst of the four distances is the final gate.
        var palmLeft = ForwardPalm(humanSnapshot, rootY, rootZ, lean, true, left8);
        var palmRight = ForwardPalm(humanSnapshot, rootY, rootZ, lean, false, right8);
        var footLeft = ForwardFoot(humanSnapshot, rootY, rootZ, true, left);
        var footRight = ForwardFoot(humanSnapshot, rootY, rootZ, false, right);
        float maxError = MathF.Max(
            MathF.Max(Vector3.Distance(palmLeft, targets.LeftPalm), Vector3.Distance(palmRight, targets.RightPalm)),
            MathF.Max(Vector3.Distance(footLeft, targets.LeftFoot), Vector3.Distance(footRight, targets.RightFoot)));
        if (!float.IsFinite(maxError) || maxError > MaximumAcceptedError)
        {
            failure = $"The final wheelchair marker error is {maxError:F6} m.";
            return false;
        }

        solution = new WheelchairPoseSolution(rootY, rootZ, lean, pose, mask,
            palmLeft, palmRight, footLeft, footRight);
        return true;
    }

    /// <summary>
    /// Scans leans from the minimum to min(20, maximum) inclusive. For example, 0 to 1 tries 0,
    /// 0.25, 0.5, 0.75 and 1; the extra 0.001 covers float drift in the step sum. Both arms are
    /// refitted from fresh seeds at each lean, and the first lean where both fit is returned, so
    /// the smallest workable lean wins. On failure the arrays are empty and the lean is 0.
    /// </summary>
    private static bool TryFindArmPose(
        WheelchairHumanGeometry human, WheelchairPoseTargets targets,
        float rootY, float rootZ,
        out float torsoLean, out float[] leftArm, out float[] rightArm)
    {
        torsoLean = 0f;
        leftArm = [];
        rightArm = [];
        float maximumLean = MathF.Min(20f, targets.MaximumTorsoLeanDegrees);
        float minimumLean = MathF.Min(maximumLean, targets.MinimumTorsoLeanDegrees);
        for (float lean = minimumLean; lean <= maximumLean + 0.001f; lean += TorsoStepDegrees)
        {
            if (!HasStableArmReach(human, targets, rootY, rootZ, lean)) continue;
            var left = (float[])LeftArmSeed.Clone();
            var right = (float[])RightArmSeed.Clone();
            if (TryFit(left, ArmLimits, values => ForwardPalm(human, rootY, rootZ, lean, true, values), targets.LeftPalm)
                && TryFit(right, ArmLimits, values => ForwardPalm(human, rootY, rootZ, lean, false, values), targets.RightPalm))
            {
                torsoLean = lean; leftArm = left; rightArm = right;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rejects a lean cheaply before running the solver. It checks the distance from each
    /// lean-transformed shoulder against the reach of a three-segment chain: upper arm, forearm,
    /// and half the carpus–finger span, since the palm point is the carpus–finger midpoint.
    /// </summary>
    private static bool HasStableArmReach(
        WheelchairHumanGeometry human, WheelchairPoseTargets targets,
        float rootY, float rootZ, float torsoLean)
    {
        float upper = Vector3.Distance(human.Shoulder, human.Elbow);
        float lower = Vector3.Distance(human.Elbow, human.Carpus);
        float wristCenter = Vector3.Distance(human.Carpus, human.Finger) * 0.5f;
        float maximum = upper + lower + wristCenter;
        // Fully stretching the serial chain is singular, so the reach test keeps a
        // 2 mm margin inside the straight-arm limit.
        float minimum = MathF.Max(0f, MathF.Max(upper - lower - wristCenter,
            MathF.Max(lower - upper - wristCenter, wristCenter - upper - lower)));
        var mainMatrix = MainMatrix(human.Waist, rootY, rootZ, torsoLean);
        var leftShoulder = Vector3.Transform(MirrorLeft(human.Shoulder), mainMatrix);
        var rightShoulder = Vector3.Transform(MirrorRight(human.Shoulder), mainMatrix);
        return IsReachable(leftShoulder, targets.LeftPalm, minimum, maximum)
            && IsReachable(rightShoulder, targets.RightPalm, minimum, maximum);
    }

    private static bool IsReachable(
        Vector3 origin, Vector3 target, float minimumReach, float maximumReach)
    {
        float distance = Vector3.Distance(origin, target);
        // The inner bound is relaxed by 1 mm, while the outer bound is tightened by the stability
        // margin.
        return float.IsFinite(distance) && distance >= minimumReach - 0.001f
            && distance <= maximumReach - ReachStabilityMargin;
    }

    /// <summary>
    /// Arm index i goes to slot 13 + 2i on the left and 14 + 2i on the right; for example, index 4
    /// lands in slot 21 or 22, so the arms fill slots 13 to 28.
    /// </summary>
    private static void WriteArm(float[] pose, bool[] mask, float[] arm, bool left)
    {
        int o = left ? 0 : 1;
        int[] slots = [13, 15, 17, 19, 21, 23, 25, 27];
        for (int i = 0; i < slots.Length; i++)
        {
            int slot = slots[i] + o;
            pose[slot] = arm[i];
            mask[slot] = true;
        }
    }

    /// <summary>
    /// Damped least-squares fit of one 3D point. Each iteration solves (J·Jᵀ + λI)·w = error and
    /// takes Δ = Jᵀ·w, so only a 3×3 system is needed however many angles there are. Angles are
    /// updated in place with every accepted step, so after a false return they hold the last
    /// accepted values.
    /// </summary>
    private static bool TryFit(
        float[] angles, AngleLimit[] limits, Func<float[], Vector3> forward, Vector3 target)
    {
        if (angles.Length != limits.Length || !Finite(target)) return false;
        for (int iteration = 0; iteration < MaximumIkIterations; iteration++)
        {
            var current = forward(angles);
            if (!Finite(current)) return false;
            float initialError = Vector3.Distance(current, target);
            if (initialError <= DesiredError) return true;

            // Each column is (f(θ+h) − f(θ−h)) / 2h for one angle, computed with the other angles
            // held fixed.
            var jacobian = new double[3, angles.Length];
            for (int column = 0; column < angles.Length; column++)
            {
                var plus = (float[])angles.Clone();
                var minus = (float[])angles.Clone();
                plus[column] += JacobianStepDegrees;
                minus[column] -= JacobianStepDegrees;
                var plusPoint = forward(plus);
                var minusPoint = forward(minus);
                if (!Finite(plusPoint) || !Finite(minusPoint)) return false;
                var derivative = (plusPoint - minusPoint) / (2f * JacobianStepDegrees);
                jacobian[0, column] = derivative.X;
                jacobian[1, column] = derivative.Y;
                jacobian[2, column] = derivative.Z;
            }

            double[] error = [target.X - current.X, target.Y - current.Y, target.Z - current.Z];
            bool updated = false;
            // Damping starts at 1e-10 and rises tenfold up to about 1e-3, stopping at the first
            // value that yields an accepted step.
            for (double damping = 1e-10; damping <= 1e-3 && !updated; damping *= 10d)
            {
                var normal = new double[3, 3];
                for (int row = 0; row < 3; row++)
                for (int column = 0; column < 3; column++)
                {
                    double sum = 0d;
                    for (int k = 0; k < angles.Length; k++)
                        sum += jacobian[row, k] * jacobian[column, k];
                    normal[row, column] = sum + (row == column ? damping : 0d);
                }
                // A near-singular system skips to the next, larger damping.
                if (!TrySolveThreeByThree(normal, error, out double[] weights)) continue;
                var delta = new double[angles.Length];
                double maxDelta = 0d;
                for (int k = 0; k < angles.Length; k++)
                {
                    delta[k] = jacobian[0, k] * weights[0] + jacobian[1, k] * weights[1] + jacobian[2, k] * weights[2];
                    maxDelta = Math.Max(maxDelta, Math.Abs(delta[k]));
                }
                // Scales all joints by one factor so the largest change is at most 6°; for
                // example, a maxDelta of 12 gives 0.5, and the direction of the step is kept.
                double coordinatedScale = maxDelta > 6d ? 6d / maxDelta : 1d;
                // Backtracking tries fractions 1, 0.5, 0.25, 0.125 and 0.0625 of the scaled step.
                for (double step = 1d; step >= 0.0625d; step *= 0.5d)
                {
                    var candidate = (float[])angles.Clone();
                    bool inside = true;
                    for (int k = 0; k < candidate.Length; k++)
                    {
                        candidate[k] += (float)(delta[k] * coordinatedScale * step);
                        if (!limits[k].Contains(candidate[k])) { inside = false; break; }
                    }
                    if (!inside) continue;
                    var after = forward(candidate);
                    float afterError = Vector3.Distance(after, target);
                    // Accept any bounded Levenberg step that measurably lowers the 3D error.
                    if (!Finite(after) || !float.IsFinite(afterError) || afterError >= initialError - 0.00000001f)
                        continue;
                    // The accepted candidate is copied into the caller's array rather than
                    // reassigned, so the caller sees the change.
                    Array.Copy(candidate, angles, candidate.Length);
                    updated = true;
                    break;
                }
            }
            // If no damping and step size lowered the error, iterating further cannot help, so the
            // loop ends and the final check decides.
            if (!updated) break;
        }

        var final = forward(angles);
        return Finite(final) && Vector3.Distance(final, target) <= MaximumAcceptedError;
    }

    /// <summary>
    /// Gauss–Jordan elimination with partial pivoting on [A|b]; a pivot below 1e-16 in magnitude or
    /// a non-finite result returns false.
    /// </summary>
    private static bool TrySolveThreeByThree(double[,] matrix, double[] vector, out double[] result)
    {
        result = new double[3];
        var augmented = new double[3, 4];
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++) augmented[row, column] = matrix[row, column];
            augmented[row, 3] = vector[row];
        }
        for (int column = 0; column < 3; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < 3; row++)
                if (Math.Abs(augmented[row, column]) > Math.Abs(augmented[pivot, column])) pivot = row;
            if (Math.Abs(augmented[pivot, column]) < 1e-16) return false;
            if (pivot != column)
                for (int k = column; k < 4; k++)
                    (augmented[column, k], augmented[pivot, k]) = (augmented[pivot, k], augmented[column, k]);
            double divisor = augmented[column, column];
            for (int k = column; k < 4; k++) augmented[column, k] /= divisor;
            for (int row = 0; row < 3; row++)
            {
                if (row == column) continue;
                double factor = augmented[row, column];
                for (int k = column; k < 4; k++) augmented[row, k] -= factor * augmented[column, k];
            }
        }
        for (int i = 0; i < 3; i++) result[i] = augmented[i, 3];
        return double.IsFinite(result[0]) && double.IsFinite(result[1]) && double.IsFinite(result[2]);
    }

    /// <summary>
    /// Forward kinematics for the palm point, the carpus–finger midpoint. Joints are mirrored to
    /// negative X for the left side and positive X for the right. Mirroring across X = 0 reverses
    /// rotations about Y, Z and the mirrored twist axis but not rotations about X. That is why the
    /// right side negates every angle except arm[5].
    /// </summary>
    private static Vector3 ForwardPalm(
        WheelchairHumanGeometry human, float rootY, float rootZ,
        float torsoLean, bool left, float[] arm)
    {
        var shoulder = left ? MirrorLeft(human.Shoulder) : MirrorRight(human.Shoulder);
        var elbow = left ? MirrorLeft(human.Elbow) : MirrorRight(human.Elbow);
        var carpus = left ? MirrorLeft(human.Carpus) : MirrorRight(human.Carpus);
        var finger = left ? MirrorLeft(human.Finger) : MirrorRight(human.Finger);
        // Validate's minimum upper-arm length of 0.12 keeps this from normalising a zero vector.
        var twistAxis = Vector3.Normalize(elbow - shoulder);
        Matrix4x4 shoulderMatrix;
        Matrix4x4 elbowMatrix;
        Matrix4x4 carpusMatrix;
        if (left)
        {
            shoulderMatrix = Around(shoulder, Matrix4x4.CreateFromAxisAngle(twistAxis, Radians(arm[2]))
                * Matrix4x4.CreateRotationY(Radians(arm[3]))
                * Matrix4x4.CreateRotationZ(Radians(arm[1]))
                * Matrix4x4.CreateRotationY(Radians(arm[0])));
            elbowMatrix = Around(elbow, Matrix4x4.CreateRotationY(Radians(arm[4])));
            carpusMatrix = Around(carpus, Matrix4x4.CreateRotationY(Radians(arm[7]))
                * Matrix4x4.CreateRotationZ(Radians(arm[6]))
                * Matrix4x4.CreateRotationX(Radians(-arm[5])));
        }
        else
        {
            shoulderMatrix = Around(shoulder, Matrix4x4.CreateFromAxisAngle(twistAxis, Radians(-arm[2]))
                * Matrix4x4.CreateRotationY(Radians(-arm[3]))
                * Matrix4x4.CreateRotationZ(Radians(-arm[1]))
                * Matrix4x4.CreateRotationY(Radians(-arm[0])));
            elbowMatrix = Around(elbow, Matrix4x4.CreateRotationY(Radians(-arm[4])));
            carpusMatrix = Around(carpus, Matrix4x4.CreateRotationY(Radians(-arm[7]))
                * Matrix4x4.CreateRotationZ(Radians(-arm[6]))
                * Matrix4x4.CreateRotationX(Radians(-arm[5])));
        }
        // System.Numerics uses row vectors, so the leftmost matrix applies first: hand, then
        // elbow, then shoulder, then the torso lean and root translation.
        var matrix = carpusMatrix * elbowMatrix * shoulderMatrix * MainMatrix(human.Waist, rootY, rootZ, torsoLean);
        return Vector3.Transform((carpus + finger) * 0.5f, matrix);
    }

    /// <summary>
    /// Forward kinematics for the foot. The hip frame is the waist pitched by the fixed −20° plus
    /// the root translation. The thigh applies roll and then pitch about the hip, and the shin
    /// pitches about the knee.
    /// </summary>
    private static Vector3 ForwardFoot(
        WheelchairHumanGeometry human, float rootY, float rootZ, bool left, float[] leg)
    {
        var hip = left ? MirrorLeft(human.Hip) : MirrorRight(human.Hip);
        var knee = left ? MirrorLeft(human.Knee) : MirrorRight(human.Knee);
        var waist = Around(human.Waist, Matrix4x4.CreateRotationX(Radians(StockHipPitchDegrees))) * RootMatrix(rootY, rootZ);
        var upper = Around(hip, Matrix4x4.CreateRotationZ(Radians(left ? -leg[1] : leg[1]))
            * Matrix4x4.CreateRotationX(Radians(-leg[0]))) * waist;
        var matrix = Around(knee, Matrix4x4.CreateRotationX(Radians(leg[2]))) * upper;
        // The foot point in the rest frame sits at the hip's mirrored X, at Y = 0, and FeetDist
        // along Z.
        return Vector3.Transform(new Vector3(left ? -MathF.Abs(human.Hip.X) : MathF.Abs(human.Hip.X),
            0f, human.FeetDist), matrix);
    }

    private static Matrix4x4 MainMatrix(Vector3 waist, float rootY, float rootZ, float torsoLean)
    {
        // Torso lean pitches about the waist, independent of the seated hip pitch.
        return Around(waist, Matrix4x4.CreateRotationX(Radians(torsoLean))) * RootMatrix(rootY, rootZ);
    }

    /// <summary>
    /// Only Y and Z are shifted; X stays centred.
    /// </summary>
    private static Matrix4x4 RootMatrix(float rootY, float rootZ)
    {
        return Matrix4x4.CreateTranslation(0f, rootY, rootZ);
    }

    /// <summary>
    /// Moves the pivot to the origin, rotates, and moves it back, so the rotation turns about the
    /// pivot.
    /// </summary>
    private static Matrix4x4 Around(Vector3 pivot, Matrix4x4 rotation)
        => Matrix4x4.CreateTranslation(-pivot) * rotation * Matrix4x4.CreateTranslation(pivot);

    /// <summary>
    /// The sign of X is forced regardless of its input sign, so one set of joint coordinates serves
    /// both sides.
    /// </summary>
    private static Vector3 MirrorLeft(Vector3 point) => new(-MathF.Abs(point.X), point.Y, point.Z);
    private static Vector3 MirrorRight(Vector3 point) => new(MathF.Abs(point.X), point.Y, point.Z);

    private static float Radians(float degrees) => degrees * (MathF.PI / 180f);

    /// <summary>
    /// Checks run in a fixed order: scalar ranges, finiteness, root and lean ranges, then limb
    /// lengths. The first failing group sets the message.
    /// </summary>
    private static bool Validate(
        WheelchairHumanGeometry human, WheelchairPoseTargets targets, out string failure)
    {
        failure = string.Empty;
        if (!float.IsFinite(human.AssHeight) || !float.IsFinite(human.Height) || !float.IsFinite(human.FeetDist)
            || human.AssHeight is < 0.35f or > 1.25f || human.Height is < 1f or > 2.35f
            || human.FeetDist is < 0.02f or > 0.35f)
        {
            failure = "Human scalar geometry is non-finite or implausible.";
            return false;
        }
        if (!Finite(human.Shoulder) || !Finite(human.Elbow) || !Finite(human.Carpus)
            || !Finite(human.Finger) || !Finite(human.Waist) || !Finite(human.Hip) || !Finite(human.Knee)
            || !Finite(targets.LeftPalm) || !Finite(targets.RightPalm)
            || !Finite(targets.LeftFoot) || !Finite(targets.RightFoot)
            || !float.IsFinite(targets.SeatHeight) || !float.IsFinite(targets.RootLongitudinalOffset)
            || !float.IsFinite(targets.MaximumTorsoLeanDegrees)
            || !float.IsFinite(targets.MinimumTorsoLeanDegrees))
        {
            failure = "A human joint or wheelchair marker is non-finite.";
            return false;
        }
        if (targets.SeatHeight is < 0.2f or > 1.2f
            || targets.RootLongitudinalOffset is < -0.5f or > 0.5f
            || targets.MaximumTorsoLeanDegrees is < 0f or > 20f
            || targets.MinimumTorsoLeanDegrees is < 0f or > 20f
            || targets.MinimumTorsoLeanDegrees > targets.MaximumTorsoLeanDegrees)
        {
            failure = "Wheelchair root/lean settings are outside guarded limits.";
            return false;
        }
        if (!PlausibleLength(human.Shoulder, human.Elbow, 0.12f, 0.55f)
            || !PlausibleLength(human.Elbow, human.Carpus, 0.12f, 0.55f)
            || !PlausibleLength(human.Carpus, human.Finger, 0.06f, 0.35f)
            || !PlausibleLength(human.Hip, human.Knee, 0.20f, 0.80f))
        {
            failure = "A required human limb is degenerate or implausibly sized.";
            return false;
        }
        return true;
    }

    private static bool ValidateOutputAngles(float[] pose, bool[] mask)
    {
        // Every masked slot must be finite and within ±170°, the widest arm limit.
        for (int i = 0; i < PoseSlotCount; i++)
            if (mask[i] && (!float.IsFinite(pose[i]) || MathF.Abs(pose[i]) > 170f))
                return false;
        // Slots 6, 8 to 11 and 29 must stay unset.
        return !mask[6] && !mask[8] && !mask[9] && !mask[10] && !mask[11] && !mask[29];
    }

    /// <summary>
    /// A non-finite distance fails as well as an out-of-range one.
    /// </summary>
    private static bool PlausibleLength(Vector3 from, Vector3 to, float minimum, float maximum)
    {
        float length = Vector3.Distance(from, to);
        return float.IsFinite(length) && length >= minimum && length <= maximum;
    }

    private static bool Finite(Vector3 value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}
