// Stand-in for the outside spline library that COLib.Spline calls: a small working replacement
// that fits a parametric cubic spline through the given points and samples it evenly. The spline
// itself comes from MathNet.Numerics.
using System;
using System.Linq;
using MathNet.Numerics.Interpolation;

namespace LibSpline
{
    public static class CubicSpline
    {
        /// <summary>
        /// Fits x(t) and y(t) as natural cubic splines, t being the cumulative distance between the
        /// points, and gives n points spread evenly over t from the first point to the last.
        /// </summary>
        public static void FitParametric(float[] x, float[] y, int n, out float[] xs, out float[] ys)
        {
            double[] t = new double[x.Length];
            for (int i = 1; i < x.Length; i++)
            {
                double dx = x[i] - x[i - 1];
                double dy = y[i] - y[i - 1];
                t[i] = t[i - 1] + Math.Sqrt(dx * dx + dy * dy);
            }
            var sx = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural(t, x.Select(v => (double)v).ToArray());
            var sy = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural(t, y.Select(v => (double)v).ToArray());
            xs = new float[n];
            ys = new float[n];
            double total = t[t.Length - 1];
            for (int i = 0; i < n; i++)
            {
                double ti = n > 1 ? total * i / (n - 1) : 0;
                xs[i] = (float)sx.Interpolate(ti);
                ys[i] = (float)sy.Interpolate(ti);
            }
        }
    }
}
