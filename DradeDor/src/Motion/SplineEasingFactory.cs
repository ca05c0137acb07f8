/*
 * Builds Avalonia cubic spline easings, either from a comma-separated token of four numbers (x1,
 * y1, x2, y2) or from the numbers themselves.
 */
using System.Globalization;
using Avalonia.Animation.Easings;

namespace DradeDor.Motion;

public static class SplineEasingFactory
{
    public static SplineEasing FromToken(string curveToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(curveToken);
        // Empty pieces are dropped before counting, so "0.2,,0,0,1" still yields four components.
        var components = curveToken.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (components.Length != 4) throw new ArgumentException($"A curve token must have four control-point components; got '{curveToken}'.", nameof(curveToken));

        var numbers = new double[4];
        // Invariant culture makes the period the decimal mark. A value such as "0,5" is split into
        // two components rather than read as one half.
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(components[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                throw new ArgumentException($"Curve component '{components[i]}' is not an invariant-culture number.", nameof(curveToken));

        return FromControlPoints(numbers[0], numbers[1], numbers[2], numbers[3]);
    }

    public static SplineEasing FromControlPoints(double x1, double y1, double x2, double y2)
        => new() { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
}
