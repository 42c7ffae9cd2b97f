/*
 * Builds facing directions on the X/Z plane and tests whether an offset falls inside a 30-degree
 * cone around one. A heading in radians becomes a unit vector, or an arbitrary local vector is
 * normalized, and either result can feed the cone test. Every method returns false on non-finite
 * input, and the Try methods then set both outputs to NaN. The cone test uses no square root or
 * angle: it compares squared quantities.
 */
namespace OmsiSmartPreference;

internal static class PreferenceFacingMath
{
    /// <summary>
    /// Equals cos²(30°), because cos 30° is √3/2.
    /// </summary>
    private const double ThirtyDegreeCosineSquared = 0.75;
    private const double DirectionEpsilonSquared = 1e-12;
    private const double InclusiveBoundaryEpsilon = 1e-12;

    internal static bool TryGetOmsiFacingVector(double headingRadians, out double facingX, out double facingZ)
    {
        if (!double.IsFinite(headingRadians))
        {
            facingX = double.NaN;
            facingZ = double.NaN;
            return false;
        }

        facingX = Math.Cos(headingRadians);
        // Z is the negated sine, so heading 0 gives (1, 0) and π/2 gives (0, -1).
        facingZ = -Math.Sin(headingRadians);
        return true;
    }

    internal static bool TryNormalizeFacingVector(
        double transformedLocalX,
        double transformedLocalZ,
        out double facingX,
        out double facingZ)
    {
        if (!double.IsFinite(transformedLocalX) || !double.IsFinite(transformedLocalZ))
        {
            facingX = double.NaN;
            facingZ = double.NaN;
            return false;
        }

        double lengthSquared = transformedLocalX * transformedLocalX + transformedLocalZ * transformedLocalZ;
        // Lengths up to 1e-6 are rejected so the division below never runs on a near-zero length.
        if (lengthSquared <= DirectionEpsilonSquared)
        {
            facingX = double.NaN;
            facingZ = double.NaN;
            return false;
        }

        double inverseLength = 1d / Math.Sqrt(lengthSquared);
        facingX = transformedLocalX * inverseLength;
        facingZ = transformedLocalZ * inverseLength;
        return true;
    }

    internal static bool IsWithinThirtyDegreeCone(
        double deltaX,
        double deltaZ,
        double facingX,
        double facingZ)
    {
        if (!double.IsFinite(deltaX)
            || !double.IsFinite(deltaZ)
            || !double.IsFinite(facingX)
            || !double.IsFinite(facingZ))
        {
            return false;
        }

        double deltaLengthSquared = deltaX * deltaX + deltaZ * deltaZ;
        double facingLengthSquared = facingX * facingX + facingZ * facingZ;
        if (facingLengthSquared <= DirectionEpsilonSquared)
        {
            return false;
        }

        // An offset of near-zero length counts as inside the cone.
        if (deltaLengthSquared <= DirectionEpsilonSquared)
        {
            return true;
        }

        double dot = facingX * deltaX + facingZ * deltaZ;
        // Squaring drops the sign, so without this check an offset in the opposite cone would also
        // pass.
        if (dot < 0d)
        {
            return false;
        }

        double dotSquared = dot * dot;
        double scaledDenominator = deltaLengthSquared * facingLengthSquared;
        // This tests dot² ≥ 0.75·|d|²·|f|², so the facing vector need not be unit length. The
        // epsilon keeps an exact 30° edge inside despite rounding: facing (1,0) with delta (√3,1)
        // gives 3 ≥ 0.75·4.
        return dotSquared + InclusiveBoundaryEpsilon * scaledDenominator
            >= ThirtyDegreeCosineSquared * scaledDenominator;
    }
}
