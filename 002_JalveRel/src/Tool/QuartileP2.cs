/*
 * Tracks several quantiles of a stream of long samples, keeping five markers per quantile and
 * doing constant work for each sample. Add raises the shared sample count once and then passes the
 * value to each quantile's markers. The first five samples are only inserted in sorted order; from
 * the sixth on, the markers move. Estimate reads the middle marker, or indexes the sorted start-up
 * samples, and ToJson rounds each estimate to a whole number.
 */
using System;
using System.Text;

namespace JalveRel.Tool
{
    /// <summary>
    /// The P² estimator (Jain and Chlamtac): each quantile is followed by five markers whose
    /// heights are corrected by a piecewise-parabolic step, so no sample is kept.
    /// </summary>
    public class QuartileP2
    {
        /// <summary>
        /// Parallel jagged arrays with one row of five per quantile: heights are the marker values,
        /// positions their integer ranks, desired the ideal fractional ranks, and increments how
        /// far each desired rank moves per sample.
        /// </summary>
        private readonly double[] quantiles;
        private readonly double[][] heights;
        private readonly int[][] positions;
        private readonly double[][] desired;
        private readonly double[][] increments;
        private long count;

        public QuartileP2(double[] quantiles)
        {
            this.quantiles = quantiles;
            int n = quantiles.Length;
            heights = new double[n][];
            positions = new int[n][];
            desired = new double[n][];
            increments = new double[n][];
            for (int i = 0; i < n; i++)
            {
                double p = quantiles[i];
                heights[i] = new double[5];
                positions[i] = new[] { 1, 2, 3, 4, 5 };
                // For p = 0.5 the desired ranks start at 1, 2, 3, 4, 5 and grow by 0, 0.25, 0.5,
                // 0.75 and 1 per sample.
                desired[i] = new[] { 1, 1 + 2 * p, 1 + 4 * p, 3 + 2 * p, 5 };
                increments[i] = new[] { 0, p / 2, p, (1 + p) / 2, 1 };
            }
        }

        public void Add(long value)
        {
            // count is raised before the per-quantile updates, so during the first five samples it
            // already includes the current one.
            count++;
            for (int i = 0; i < quantiles.Length; i++)
            {
                Add(heights[i], positions[i], desired[i], increments[i], value);
            }
        }

        private void Add(double[] q, int[] n, double[] d, double[] dn, double x)
        {
            // The first five samples are kept sorted as the markers' heights.
            if (count <= 5)
            {
                // Insertion sort: j starts at the new sample's slot and larger heights shift
                // right, so heights 3, 7 plus the sample 5 become 3, 5, 7.
                int j = (int)count - 1;
                while (j > 0 && q[j - 1] > x)
                {
                    q[j] = q[j - 1];
                    j--;
                }
                q[j] = x;
                return;
            }

            int k;
            // k is the cell that holds x. A new minimum or maximum replaces the end marker and
            // uses cell 0 or 3; otherwise the scan stops below the first marker greater than x.
            if (x < q[0])
            {
                q[0] = x;
                k = 0;
            }
            else if (x >= q[4])
            {
                q[4] = x;
                k = 3;
            }
            else
            {
                k = 0;
                while (x >= q[k + 1]) k++;
            }
            // Markers to the right of the cell gain one rank, and every desired rank advances by
            // its increment whether or not a marker moves.
            for (int i = k + 1; i < 5; i++) n[i]++;
            for (int i = 0; i < 5; i++) d[i] += dn[i];

            for (int i = 1; i < 4; i++)
            {
                double delta = d[i] - n[i];
                // A middle marker moves only when it is at least one rank off its desired rank and
                // the neighbour in that direction is more than one rank away, which keeps
                // positions strictly increasing.
                if ((delta >= 1 && n[i + 1] - n[i] > 1) || (delta <= -1 && n[i - 1] - n[i] < -1))
                {
                    int s = delta > 0 ? 1 : -1;
                    double parabolic = q[i] + (double)s / (n[i + 1] - n[i - 1]) *
                        ((n[i] - n[i - 1] + s) * (q[i + 1] - q[i]) / (n[i + 1] - n[i]) +
                         (n[i + 1] - n[i] - s) * (q[i] - q[i - 1]) / (n[i] - n[i - 1]));
                    // The parabolic prediction is kept only if it lies strictly between the
                    // neighbours; otherwise a linear step toward neighbour i + s keeps the heights
                    // in order.
                    if (q[i - 1] < parabolic && parabolic < q[i + 1])
                        q[i] = parabolic;
                    else
                        q[i] = q[i] + s * (q[i + s] - q[i]) / (n[i + s] - n[i]);
                    n[i] += s;
                }
            }
        }

        /// <summary>
        /// The estimate for one quantile. Before five samples it is read from the sorted samples.
        /// </summary>
        public double Estimate(int index)
        {
            if (count == 0) return 0;
            double[] q = heights[index];
            if (count > 5) return q[2];
            // Below six samples the rank is the quantile times (count - 1), rounded; for p = 0.5
            // with three samples this gives index 1, the median.
            int rank = (int)Math.Round(quantiles[index] * (count - 1));
            return q[rank];
        }

        /// <summary>
        /// A JSON array of the estimates in milliseconds, in the order of the quantiles.
        /// </summary>
        public void ToJson(StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < quantiles.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Each estimate is rounded and cast to long, so 12.6 is written as 13; with no
                // quantiles the result is "[]".
                sb.Append((long)Math.Round(Estimate(i)));
            }
            sb.Append(']');
        }
    }
}
