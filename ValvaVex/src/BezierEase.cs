/*
 * Maps animation progress through a cubic Bézier timing curve with endpoints (0,0) and (1,1).
 * Newton iteration finds the curve parameter whose x equals the input time, then returns that
 * parameter's y.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace ValvaVex;

// CSS cubic-bezier(0.25, 0.1, 0.25, 1.0) — the motion curve used across ValvaVex
public sealed class BezierEase : EasingFunctionBase
{
    public double X1 = 0.25, Y1 = 0.1, X2 = 0.25, Y2 = 1.0;
    protected override double EaseInCore(double t)
    {
        if (t <= 0) return 0;
        if (t >= 1) return 1;
        double s = t;
        // Starts from s = t and takes at most eight Newton steps. It stops early once the error or
        // slope drops below 1e-6, and clamps s into [0,1].
        for (int i = 0; i < 8; i++)
        {
            double f = Bez(s, X1, X2) - t;
            double d = Der(s, X1, X2);
            if (Math.Abs(f) < 1e-6 || Math.Abs(d) < 1e-6) break;
            s = Math.Clamp(s - f / d, 0, 1);
        }
        return Bez(s, Y1, Y2);
    }
    static double Bez(double s, double p1, double p2)
    {
        double q = 1 - s;
        return 3 * q * q * s * p1 + 3 * q * s * s * p2 + s * s * s;
    }
    static double Der(double s, double p1, double p2)
    {
        double q = 1 - s;
        return 3 * q * q * p1 + 6 * q * s * (p2 - p1) + 3 * s * s * (1 - p2);
    }
    /// <summary>
    /// The four control points are plain fields, so the clone copies them by hand.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new BezierEase { X1 = X1, Y1 = Y1, X2 = X2, Y2 = Y2 };
}
