using MathNet.Numerics.LinearAlgebra;

namespace Hi.Geom.Solvers;

/// <summary>Helpers on MathNet matrices for the pseudo-inverse of a decomposition.</summary>
public static class MathNetUtil
{
    /// <summary>Sets the entries whose magnitude is below <paramref name="tolerance"/> to zero, in place.</summary>
    public static void ClearFloatingZero(Matrix<double> matrix, double tolerance)
        => matrix.MapInplace(v => Math.Abs(v) < tolerance ? 0 : v);

    /// <summary>
    /// The pseudo-inverse of the diagonal singular-value matrix <paramref name="w"/> (transposed
    /// shape). A singular value is kept while it exceeds <paramref name="tolerance"/> times the
    /// largest and the kept values hold less than <paramref name="energyRatio"/> of the total;
    /// <paramref name="rank"/> receives the number kept.
    /// </summary>
    public static Matrix<double> GetInversedWeightMat(Matrix<double> w, ref int rank, double tolerance, double energyRatio)
    {
        int n = Math.Min(w.RowCount, w.ColumnCount);
        var inverse = Matrix<double>.Build.Dense(w.ColumnCount, w.RowCount);
        double largest = n > 0 ? Math.Abs(w[0, 0]) : 0;
        double total = Enumerable.Range(0, n).Sum(i => w[i, i] * w[i, i]);
        double kept = 0;
        rank = 0;
        for (int i = 0; i < n; i++)
        {
            double s = w[i, i];
            if (!(Math.Abs(s) > tolerance * largest) || !(kept < energyRatio * total))
                break;
            inverse[i, i] = 1 / s;
            kept += s * s;
            rank++;
        }
        return inverse;
    }
}
