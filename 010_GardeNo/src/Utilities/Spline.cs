/*
 * Builds a cubic spline through (x, y) samples, then evaluates or integrates it. The constructor
 * copies the points and heap-sorts them by x if needed. It then estimates the end slopes from
 * divided differences and solves a symmetric tridiagonal system with the Thomas algorithm. Finally
 * it turns the solution into per-interval coefficients held in m_y, m_delta, delta1 and m_d2y.
 * spline_value and integrate only read these arrays. spline_value also moves the shared m_index
 * cursor, so call order changes how long the search takes but not the result.
 */
using System;

namespace GardeNo.Utilities
{
    /// <summary>
    ///     Takes two input arrays of data and enables you to spline into the given data
    /// </summary>
    /// <remarks>
    ///     http://dpt.uibk.ac.at/ma/scripting/javascript/mb/special/spline.htm
    ///     http://astronomy.swin.edu.au/sao/computing/astrostats/library/math/spline.c
    /// </remarks>
    public class Spline
    {
        /// <summary>
        /// Interval index found by the last spline_value call, and the starting point of the next
        /// search. Every call writes it, so concurrent callers share and overwrite the same cursor.
        /// </summary>
        private int m_index;
        private int m_length;
        /// <summary>
        /// Private copies of the inputs, sorted by x, so the caller's arrays are never reordered.
        /// </summary>
        private double[] m_x;
        private double[] m_y;

        /// <summary>
        /// During construction this holds the spacings h_k, which are also the off-diagonal of the
        /// system. Afterwards it holds the linear coefficient b_k of each interval, and its last
        /// slot holds the slope at the last node.
        /// </summary>
        private double[] m_delta;
        /// <summary>
        /// The diagonal during the solve, then the cubic coefficient d_k of each interval.
        /// </summary>
        private double[] m_d2y;
        /// <summary>
        /// Holds, in turn, the divided differences, the right-hand side and then the solution c_k,
        /// which is the quadratic coefficient (half the second derivative) at x_k.
        /// </summary>
        private double[] delta1;

        /// <summary>
        /// Stays true only while every spacing is within a relative 1e-5 of the first one;
        /// integrate uses it to pick its summation path.
        /// </summary>
        private bool isuniform;
        private bool isapproximate;
        public Spline(double[] xx, double[] ff)
        {
            int k;
            int i;
            int n;
            int nm1;
            double w;
            int ip;
            double t11;
            double delxr2;
            double delx2;
            double r1 = 0.0;
            delx2 = 2.0;
            delxr2 = 3.0;
            bool sorted = true;
            isuniform = true;
            isapproximate = false;
            m_index = 0;

            //  load array
            m_length = xx.Length;
            // At least four points are required, so the end-slope formulas below can always read
            // delta1[0..2] and the last three differences.
            if (m_length <= 3)
            {
                throw new ArgumentException("Vektor or Matrix length to short: " + m_length);
            }
            if (m_length != ff.Length)
            {
                throw new ArgumentException("Vektor or Matrix length unequal in SPLINE");
            }

            //  allocate work array
            m_x = new double[m_length];
            m_y = new double[m_length];
            m_delta = new double[m_length];
            delta1 = new double[m_length];
            m_d2y = new double[m_length];
            // The copy loop also checks the order. Equal neighbouring x values do not count as
            // unsorted, but they give a zero spacing, and the divisions below then produce
            // infinite or NaN coefficients instead of throwing.
            for (k = 0; k < m_length; k++)
            {
                m_x[k] = xx[k];
                m_y[k] = ff[k];
                if (k >= 1)
                {
                    if (m_x[k] < m_x[k - 1])
                    {
                        sorted = false;
                    }
                }
            }

            if (!sorted)
            {
                // The sort is keyed on m_x, and every swap is mirrored in m_y so each pair stays
                // together.
                HeapSort(m_x, m_y);
            }

            //  now process each subinterval and set up arrays
            m_delta[0] = m_x[1] - m_x[0];
            delta1[0] = (m_y[1] - m_y[0]) / m_delta[0];
            if (m_length == 2)
            {
                m_delta[0] = delta1[0];
                delta1[0] = r1;
                m_d2y[0] = r1;
                m_delta[1] = m_delta[0];
                delta1[1] = r1;
                return;
            }

            //  set up tridiagonal system
            //  b = diagonal, d = offdiagonal, c = right hand side
            m_d2y[0] = delx2 * m_delta[0];

            for (k = 1; k < m_length - 1; k++)
            {
                m_delta[k] = m_x[k + 1] - m_x[k];
                // Relative test against the first spacing. With h0 = 0.5 and hk = 0.5000001 the
                // ratio is 2e-7, so the data still counts as uniform.
                if (Math.Abs(m_delta[k] - m_delta[0]) / m_delta[0] > 1e-5)
                {
                    isuniform = false;
                }
                delta1[k] = (m_y[k + 1] - m_y[k]) / m_delta[k];
                // Interior diagonal 2*(h_{k-1} + h_k).
                m_d2y[k] = delx2 * (m_delta[k] + m_delta[k - 1]);
            }
            m_d2y[m_length - 1] = delx2 * m_delta[m_length - 2];

            //  end conditions; third derivatives at x(1) and x(n) obtained from divided differences
            r1 = delta1[0] - m_delta[0] * (delta1[1] - delta1[0]) / (m_delta[0] + m_delta[1]);
            // r1 is an estimated slope at x[0], built from the first three divided differences. It
            // acts as the clamped end slope in the first right-hand side.
            if (m_length > 3)
            {
                r1 += m_delta[0] * ((m_delta[0] + m_delta[1]) * (delta1[2] - delta1[1]) / (m_delta[1] + m_delta[2]) - delta1[1] + delta1[0]) / (m_x[3] - m_x[0]);
            }
            // rn is the matching slope estimate at x[n-1], built from the last divided
            // differences.
            double rn = delta1[m_length - 2] + m_delta[m_length - 2] * (delta1[m_length - 2] - delta1[m_length - 3]) / (m_delta[m_length - 3] + m_delta[m_length - 2]);
            if (m_length > 3)
            {
                rn += m_delta[m_length - 2] * (delta1[m_length - 2] - delta1[m_length - 3] - (m_delta[m_length - 3] + m_delta[m_length - 2]) * (delta1[m_length - 3] - delta1[m_length - 4]) / (m_delta[m_length - 3] + m_delta[m_length - 4])) / (m_x[m_length - 1] - m_x[m_length - 4]);
            }

            // Last right-hand side 3*(rn - s_{n-2}), where s is a divided difference and delxr2 is
            // 3.
            delta1[m_length - 1] = delxr2 * (rn - delta1[m_length - 2]);

            // Runs downward so that delta1[i-1] still holds its raw divided difference when
            // delta1[i] is overwritten with 3*(s_i - s_{i-1}).
            for (i = m_length - 2; i > 0; i--)
            {
                delta1[i] = delxr2 * (delta1[i] - delta1[i - 1]);
            }

            // First right-hand side 3*(s_0 - r1).
            delta1[0] = delxr2 * (delta1[0] - r1);

            //  forward elimination
            for (n = 1; n < m_length; n++)
            {
                // Forward elimination on a symmetric matrix. m_delta[n-1] serves as both the sub-
                // and super-diagonal, and t11 is the row multiplier. With positive spacings the
                // diagonal dominates, so the pivots stay positive.
                t11 = m_delta[n - 1] / m_d2y[n - 1];
                m_d2y[n] = m_d2y[n] - t11 * m_delta[n - 1];
                delta1[n] = delta1[n] - t11 * delta1[n - 1];
            }

            //  backwared substitution
            delta1[m_length - 1] = delta1[m_length - 1] / m_d2y[m_length - 1];
            // Back substitution leaves delta1[k] = c_k for every node.
            for (nm1 = m_length - 2; nm1 >= 0; nm1--)
            {
                delta1[nm1] = (delta1[nm1] - m_delta[nm1] * delta1[nm1 + 1]) / m_d2y[nm1];
            }

            //  compute polynomial coefficients
            w = m_x[1] - m_x[0];
            // For each interval of width w: d = (c_{k+1} - c_k)/(3w) and b = (y_{k+1} - y_k)/w -
            // w*(c_k + w*d). The second equals the slope minus w*(2c_k + c_{k+1})/3.
            for (ip = 0; ip < m_length - 1; ip++)
            {
                w = m_x[ip + 1] - m_x[ip];
                m_d2y[ip] = (delta1[ip + 1] - delta1[ip]) / (delxr2 * w);
                m_delta[ip] = (m_y[ip + 1] - m_y[ip]) / w - w * (delta1[ip] + w * m_d2y[ip]);
            }
            // w still holds the last interval's width from the loop. The value is the last cubic's
            // derivative at its right end, b + 2cw + 3dw^2.
            m_delta[m_length - 1] = m_delta[m_length - 2] + w * (delx2 * delta1[m_length - 2] + w * delxr2 * m_d2y[m_length - 2]);
        }

        /// <summary>
        /// Returns y_k + b*dt + c*dt^2 + d*dt^3 for the interval that contains t.
        /// </summary>
        public double spline_value(double t)
        {
            double dt;
            int ind = m_index;
            // Values below x[0] throw. Any t above x[n-2] uses the last cubic, so values past
            // x[n-1] are extrapolated.
            if (t < m_x[0])
            {
                throw new ArgumentException("t smaller then x range in splineInterpolation");
            }
            if (t > m_x[m_length - 2])
            {
                ind = m_length - 2;
            }
            else if (t >= m_x[m_index])
            {
                // Forward scan from the cursor to the last index with x[ip] <= t. Example: x =
                // {0,1,2,3,4}, cursor 0, t = 2.5 gives ind = 2 and dt = 0.5.
                for (int ip = m_index; ip < m_length && t >= m_x[ip]; ip++)
                {
                    ind = ip;
                }
            }
            else
            {
                // Backward scan: it stops at the first index with x[im] <= t, leaving ind on that
                // index. It always ends because t >= x[0].
                for (int im = m_index; t < m_x[im]; im--)
                {
                    ind = im - 1;
                }
            }
            m_index = ind;
            dt = t - m_x[ind];
            // Horner form of the interval cubic.
            return (m_y[ind] + dt * (m_delta[ind] + dt * (delta1[ind] + dt * m_d2y[ind])));
        }
        /// <summary>
        /// Integral of the spline from x[0] to x[n-1].
        /// </summary>
        public double integrate()
        {
            if (m_length <= 3)
            {
                throw new ArgumentException("can not make integration, because of too less values for splines: ");
            }

            double delx;
            int i;
            double sum;
            if (!isuniform)
            {
                //   splint is called now
                sum = 0.0;
                for (i = 0; i < m_length - 1; i++)
                {
                    delx = m_x[i + 1] - m_x[i];
                    // Exact integral of the cubic over [0, h]: h*(y + h*(b/2 + h*(c/3 + h*d/4))).
                    sum += (m_y[i] + (m_delta[i] / 2.0 + (delta1[i] / 3.0 + delx * m_d2y[i] / 4.0) * delx) * delx) * delx;
                }
                return sum;
            }
            //  for uniform spacing
            double sum1 = 0.0;
            double sum2 = 0.0;
            double sum3 = 0.0;
            double sum4 = 0.0;
            // With equal spacing h factors out of every term, so the coefficients are summed first
            // and multiplied by the first spacing only once.
            for (int ip = 0; ip < m_length - 1; ip++)
            {
                sum1 += m_d2y[ip];
                sum2 += delta1[ip];
                sum3 += m_delta[ip];
                sum4 += m_y[ip];
            }
            delx = m_x[1] - m_x[0];

            sum = (sum4 + (sum3 / 2.0 + (sum2 / 3.0 + delx * sum1 / 4.0) * delx) * delx) * delx;
            return sum;
        }

        /// <summary>
        /// In-place ascending heap sort on x, with each swap repeated on y.
        /// </summary>
        private static void HeapSort(double[] x, double[] y)
        {
            int k;
            double t;
            double tx;
            double ty;
            int n = x.Length;
            // m is the last index that has a child in a heap of n elements.
            int m = n / 2 - 1;
            if (n <= 1)
            {
                return;
            }
            else
            {
                // Builds a max-heap by sifting down every parent, from the last one to the root.
                for (k = m; k >= 0; k--)
                {
                    hpsrt3(x, y, k, n - 1);
                }
                // Moves the maximum to the end. The loop then repeats this on the heap shrunk to
                // indices 0..k.
                t = x[0];
                x[0] = x[n - 1];
                x[n - 1] = t;
                tx = y[0];
                y[0] = y[n - 1];
                y[n - 1] = tx;
                for (k = n - 2; k > 0; k--)
                {
                    hpsrt3(x, y, 0, k);
                    t = x[0];
                    x[0] = x[k];
                    x[k] = t;
                    ty = y[0];
                    y[0] = y[k];
                    y[k] = ty;
                }
                return;
            }
        }

        /// <summary>
        /// Sifts element l down a max-heap whose last valid index is n (inclusive). Children of i
        /// are 2i+1 and 2i+2.
        /// </summary>
        private static void hpsrt3(double[] x, double[] y, int l, int n)
        {
            int j;
            int mp;
            int i;
            double t;
            double ty;
            int m = (n - 1) / 2;
            i = l;
            while (i <= m)
            {
                j = i * 2 + 1;
                // When j equals n, i has only a left child.
                if (j == n)
                {
                    mp = j;
                }
                else
                {
                    int jp1 = j + 1;
                    if (x[j] > x[jp1])
                    {
                        mp = j;
                    }
                    else
                    {
                        mp = jp1;
                    }
                }
                // Swaps with the larger child and continues from its slot; it stops once the
                // parent is not smaller.
                if (x[mp] > x[i])
                {
                    t = x[mp];
                    x[mp] = x[i];
                    x[i] = t;
                    ty = y[mp];
                    y[mp] = y[i];
                    y[i] = ty;
                    i = mp;
                }
                else
                {
                    break;
                }
            }
            return;
        }
    }
}
