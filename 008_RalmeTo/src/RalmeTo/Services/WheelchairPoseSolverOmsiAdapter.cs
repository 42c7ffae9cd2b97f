/*
 * Copies an OmsiHook human definition into a WheelchairHumanGeometry value and passes it with the
 * targets to WheelchairPoseSolver.TrySolve. A null definition or one whose IsNull is set fails
 * before any field is read.
 */
using System;
using System.Numerics;
using OmsiHook;

namespace RalmeTo.Services;

internal static class WheelchairPoseSolverOmsiAdapter
{
    /// <summary>
    /// Reads the mandatory ActiveHuman definition and solves from one immutable geometry
    /// snapshot. No OMSI memory is written.
    /// </summary>
    internal static bool TrySolve(
        OmsiHumanBeing? definition,
        in WheelchairPoseTargets targets,
        out WheelchairPoseSolution? solution,
        out string failure)
    {
        solution = null;
        failure = string.Empty;
        if (definition is null || definition.IsNull)
        {
            failure = "The OMSI human definition is null.";
            return false;
        }
        // Any exception from reading the definition or from the solver becomes a false return
        // carrying the exception message.
        try
        {
            var geometry = new WheelchairHumanGeometry(
                definition.AssHeight,
                definition.Height,
                definition.FeetDist,
                ToVector(definition.Shoulder),
                ToVector(definition.Elbow),
                ToVector(definition.Carpus),
                ToVector(definition.Finger),
                ToVector(definition.Waist),
                ToVector(definition.Hip),
                ToVector(definition.Knee));
            return WheelchairPoseSolver.TrySolve(geometry, targets, out solution, out failure);
        }
        catch (Exception ex)
        {
            failure = "Reading the OMSI human definition failed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Copies the three components field by field into a System.Numerics vector.
    /// </summary>
    private static Vector3 ToVector(D3DVector value)
        => new(value.x, value.y, value.z);
}
