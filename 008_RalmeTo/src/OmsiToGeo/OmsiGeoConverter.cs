/*
 * Converts game map positions, given as a tile index plus a local offset, to latitude and
 * longitude with an affine fit. The static constructor fits latitude and longitude each as a·dx +
 * b·dy + c over the reference points by least squares. dx and dy are measured from the first
 * reference point's global position, and ToWgs84 applies the same offsets. With three
 * non-collinear points the fit passes exactly through each of them. All arithmetic uses decimal.
 */
using System;
using System.Collections.Generic;

namespace OmsiToGeo
{
    public static class OmsiGeoConverter
    {
        /// <summary>
        /// Global coordinate = tile × TileSize + local, so tile 2 with local 10 gives 794.
        /// </summary>
        private const decimal TileSize = 392.0m;

        // Reference points
        private static readonly List<ReferencePoint> _refs = new()
        {
            new ReferencePoint(2631, 10579, 44.31182m, 270.2805m, 50.13357229903719m, 14.453134659322894m),
            new ReferencePoint(2641, 10561, 11.54481m, 7.938164m, 50.0677850m, 14.5076036m),
            new ReferencePoint(2638, 10572, 327.9226m, 12.61636m, 50.1065983m, 14.4955675m),
        };

        /// <summary>
        /// The first reference point is the origin, so its own dx and dy are 0 and the other
        /// offsets stay small.
        /// </summary>
        private static readonly decimal _refGX = _refs[0].TileX * TileSize + _refs[0].LocalX;
        private static readonly decimal _refGY = _refs[0].TileY * TileSize + _refs[0].LocalY;

        // Precompute coefficients for affine transform
        private static readonly decimal[] _latCoef;
        private static readonly decimal[] _lonCoef;

        /// <summary>
        /// Builds the normal equations from sums over the points. Latitude and longitude share
        /// matrix A and differ only in their right-hand sides.
        /// </summary>
        static OmsiGeoConverter()
        {
            decimal sumDx2 = 0, sumDxDy = 0, sumDy2 = 0, sumDx = 0, sumDy = 0, sumPhi = 0, sumLambda = 0;
            decimal sumDxPhi = 0, sumDyPhi = 0, sumDxLambda = 0, sumDyLambda = 0;
            int n = _refs.Count;

            foreach (var p in _refs)
            {
                decimal gx = p.TileX * TileSize + p.LocalX;
                decimal gy = p.TileY * TileSize + p.LocalY;
                decimal dx = gx - _refGX;
                decimal dy = gy - _refGY;

                sumDx2 += dx * dx; sumDxDy += dx * dy; sumDy2 += dy * dy;
                sumDx += dx; sumDy += dy;
                sumPhi += p.Latitude; sumLambda += p.Longitude;
                sumDxPhi += dx * p.Latitude; sumDyPhi += dy * p.Latitude;
                sumDxLambda += dx * p.Longitude; sumDyLambda += dy * p.Longitude;
            }

            var A = new decimal[,]{
                { sumDx2, sumDxDy, sumDx },
                { sumDxDy, sumDy2, sumDy },
                { sumDx, sumDy, n }
            };

            _latCoef = Solve3x3(A, new[] { sumDxPhi, sumDyPhi, sumPhi });
            _lonCoef = Solve3x3(A, new[] { sumDxLambda, sumDyLambda, sumLambda });
        }

        public static (decimal latitude, decimal longitude)
            ToWgs84(int tileX, int tileY, decimal localX, decimal localY)
        {
            decimal gx = tileX * TileSize + localX;
            decimal gy = tileY * TileSize + localY;
            decimal dx = gx - _refGX;
            decimal dy = gy - _refGY;

            decimal lat = _latCoef[0] * dx + _latCoef[1] * dy + _latCoef[2];
            decimal lon = _lonCoef[0] * dx + _lonCoef[1] * dy + _lonCoef[2];
            return (lat, lon);
        }

        /// <summary>
        /// Gauss-Jordan elimination without row swaps. It throws if a diagonal entry is zero at its
        /// step; for example, the first pivot sumDx2 is zero when every dx is 0.
        /// </summary>
        private static decimal[] Solve3x3(decimal[,] A, decimal[] B)
        {
            // The inputs are cloned because the same A is solved twice.
            var M = (decimal[,])A.Clone();
            var Y = (decimal[])B.Clone();

            // Forward elimination
            for (int i = 0; i < 3; i++)
            {
                if (M[i, i] == 0) throw new Exception("Pivot zero");
                decimal pivot = M[i, i];
                // The loop starts at column i because the columns to its left are already zero in
                // this row.
                for (int j = i; j < 3; j++) M[i, j] /= pivot;
                Y[i] /= pivot;

                // Clears column i in the rows above and below, so M ends as the identity and Y
                // holds the coefficients.
                for (int k = 0; k < 3; k++)
                {
                    if (k == i) continue;
                    decimal factor = M[k, i];
                    for (int j = i; j < 3; j++) M[k, j] -= factor * M[i, j];
                    Y[k] -= factor * Y[i];
                }
            }
            return Y;
        }
    }
}
