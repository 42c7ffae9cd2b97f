/*
 * Turns raw heading and speed readings into marker state: headings become degrees in [0, 360), two
 * speed sources are cleaned and merged by taking the larger, and a stopped flag uses hysteresis
 * between the two thresholds so jitter near zero doesn't flip it.
 */
using System;

namespace RalmeTo.Mapy
{
    internal static class MapMarkerState
    {
        /// <summary>
        /// A moving marker becomes stopped at or below 0.4 km/h, but a stopped one needs at least
        /// 0.8 km/h to move again; 0.6 km/h keeps whichever state it had.
        /// </summary>
        internal const double StopThresholdKmh = 0.4;
        internal const double StartThresholdKmh = 0.8;
        private const double MaximumPlausibleSpeedKmh = 350.0;

        internal static double HeadingRadiansToDegrees(double headingRadians, double fallbackDegrees = 0.0)
        {
            return double.IsFinite(headingRadians)
                ? NormalizeDegrees(headingRadians * (180.0 / Math.PI))
                : NormalizeDegrees(fallbackDegrees);
        }

        internal static double NormalizeDegrees(double degrees)
        {
            if (!double.IsFinite(degrees))
            {
                return 0.0;
            }

            // C# remainder keeps the dividend's sign, hence the +360: -30 gives 330 and 370 gives
            // 10.
            double normalized = degrees % 360.0;
            return normalized < 0.0 ? normalized + 360.0 : normalized;
        }

        internal static double SelectSpeedKmh(double groundSpeedKmh, double tachoKmh)
        {
            double ground = NormalizeSpeedSample(groundSpeedKmh);
            double tacho = NormalizeSpeedSample(tachoKmh);
            if (double.IsNaN(ground)) return tacho;
            if (double.IsNaN(tacho)) return ground;
            return Math.Max(ground, tacho);
        }

        internal static bool ResolveStopped(double speedKmh, bool wasStopped)
        {
            if (!double.IsFinite(speedKmh)) return wasStopped;
            double magnitude = Math.Abs(speedKmh);
            return wasStopped ? magnitude < StartThresholdKmh : magnitude <= StopThresholdKmh;
        }

        /// <summary>
        /// Makes a sample non-negative and drops it as NaN if it is not finite or is over 350 km/h,
        /// so ground -12 and tacho 15 select 15.
        /// </summary>
        private static double NormalizeSpeedSample(double speedKmh)
        {
            if (!double.IsFinite(speedKmh)) return double.NaN;
            double magnitude = Math.Abs(speedKmh);
            return magnitude <= MaximumPlausibleSpeedKmh ? magnitude : double.NaN;
        }
    }
}
