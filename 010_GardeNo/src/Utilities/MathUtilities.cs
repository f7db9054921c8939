using System.Collections.Generic;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Utility class for mathematical operations
    /// </summary>
    public class MathUtilities
    {
        /// <summary>
        /// Does spline-interpolation with a given set of given values.
        /// </summary>
        /// <param name="knownSamples">Known values in the interpolation space</param>
        /// <param name="z">Position for a value that should be interpolated by spline algorithm</param>
        /// <returns>The value at the given position z</returns>
        public static double Spline(List<KeyValuePair<double, double>> knownSamples, double z) {
            // Natural cubic spline: second derivatives at both end points are zero, and keys must
            // ascend strictly.
            int num = knownSamples.Count;
            if (num > 1) {
                int n = 0;
                double r = 0;
                // h[i] is the width of interval i, ending at sample i; h[0] is not used.
                double[] h = new double[num];
                for (int i = 1; i <= num - 1; i++) {
                    h[i] = knownSamples[i].Key - knownSamples[i - 1].Key;
                }
                double[] s = new double[num];
                // With exactly two samples s stays all zero and the result is a straight line
                // between them.
                if (num > 2) {
                    double[] e = new double[num - 1];
                    double[] f = new double[num - 1];
                    double[] g = new double[num - 1];
                    for (int k = 1; k <= num - 2; k++) {
                        f[k] = (h[k] + h[k + 1]) / 3;
                        g[k] = h[k + 1] / 6.0;
                        e[k] = h[k] / 6;
                        // s[k] starts as the difference of neighbouring slopes and afterwards
                        // holds the second derivative at sample k; for values 0,1,4 on keys 0,1,2
                        // that difference is 3-1=2.
                        s[k] = (knownSamples[k + 1].Value - knownSamples[k].Value) / h[k + 1] - (knownSamples[k].Value - knownSamples[k - 1].Value) / h[k];
                    }
                    ComputeSplineFactors(
                        e, // Diagonale a unter der Hauptdiagonalen
                        f, // Hauptdiagonale
                        g, // Diagonale b ueber der Hauptdiagonalen
                        ref s, // Konstanten auf der rechten Seite der Gleichung
                        num - 2);
                }
                n = 1;
                r = knownSamples[0].Key;
                // Finds the largest key below z; n is the index of the right end of that interval.
                // r starts at the first key, so z at or before the first key uses the first
                // interval.
                for (int l = 0; l < knownSamples.Count - 1; l++) {
                    if (knownSamples[l].Key < z) {
                        if (knownSamples[l].Key > r) {
                            r = knownSamples[l].Key;
                            n = l + 1;
                        }
                    }
                }
                // d runs from 0 at the left sample up to h[n] at the right sample; z beyond the
                // last key uses the last interval.
                double d = z - r;
                double i1 = h[n] - d;
                double t1 = (-s[n - 1] / 6.0 * (i1 + h[n]) * d + knownSamples[n - 1].Value) * i1;
                double t2 = (-s[n] / 6 * (d + h[n]) * i1 + knownSamples[n].Value) * d;
                return (t1 + t2) / h[n];
            } else {
                return 0.0;
            }
        }

        /// <summary>
        /// Triangulates the left side of the "Zustandsgleichung".
        /// </summary>
        /// <param name="e">Diagonale a unter der Hauptdiagonalen</param>
        /// <param name="f">Hauptdiagonale</param>
        /// <param name="g">Diagonale b ueber der Hauptdiagonalen</param>
        /// <param name="r">Konstanten auf der rechten Seite der Gleichung</param>
        /// <param name="t">Anzahl der inneren Splines</param>
        private static void ComputeSplineFactors(double[] e, double[] f, double[] g, ref double[] r, int t) {
            // Thomas algorithm: forward elimination of the lower diagonal over the inner rows
            // 1..t; index 0 is not used.
            for (int j = 2; j <= t; j++) {
                e[j] = e[j] / f[j - 1];
                f[j] = f[j] - e[j] * g[j - 1];
                r[j] = r[j] - e[j] * r[j - 1];
            }
            r[t] = r[t] / f[t];
            // Back substitution; afterwards r[1..t] holds the solution in place, while r[0] and
            // r[t+1] stay 0 as the natural end conditions.
            for (int j = t - 1; j >= 1; j--) {
                r[j] = (r[j] - g[j] * r[j + 1]) / f[j];
            }
        }
    }
}
