/*
 * Computes a flux value for a star's byte scale. It integrates Brightness over a polar region with
 * composite Simpson's rule, then multiplies by the square of a pixels-per-offset factor at
 * ReferenceWidth.
 */
using System;

namespace KSARS.Visuals;

internal static class StarFluxReference
{
    internal const double ReferenceWidth = 1920.0;
    internal const double SourceDistance = 19.5;
    private static readonly double MaxIrradiation =
        Math.Pow(41.6260162601626, 2.0) / (2.0 * Math.PI);

    internal static double Integrate(byte scale, int angularIntervals = 32, int radialIntervals = 256)
    {
        // Simpson's rule needs an even interval count of at least 2 on both axes.
        if (angularIntervals < 2 || angularIntervals % 2 != 0 || radialIntervals < 2 || radialIntervals % 2 != 0)
            throw new ArgumentOutOfRangeException(nameof(angularIntervals));
        // A scale of 0 yields zero flux without integrating.
        if (scale == 0) return 0;
        double sizeControl = scale / 255.0;
        double maxTheta = 0.123 * Math.Sqrt(Math.Atan(sizeControl / MaxIrradiation) * MaxIrradiation);
        double da = Math.PI / 4.0 / angularIntervals;
        double radial = 0;
        for (int a = 0; a <= angularIntervals; a++)
        {
            double angle = a * da;
            // The radial upper limit depends on the angle; at angle 0 it is exactly 1.
            double maximum = 0.708 / (0.708 * Math.Cos(angle) + 0.292 * Math.Sin(angle));
            double dr = maximum / radialIntervals;
            double sum = 0;
            for (int r = 0; r <= radialIntervals; r++)
            {
                double offset = r * dr;
                // Simpson weights run 1, 4, 2, …, 2, 4, 1; the extra offset factor is the polar
                // area element.
                int weight = r == 0 || r == radialIntervals ? 1 : r % 2 == 0 ? 2 : 4;
                sum += weight * Brightness(offset, maxTheta) * offset;
            }
            int angularWeight = a == 0 || a == angularIntervals ? 1 : a % 2 == 0 ? 2 : 4;
            radial += angularWeight * sum * dr / 3.0;
        }
        // The angular Simpson sum is doubled. For example, scale 255 gives sizeControl 1 and
        // pixelsPerOffset 1920/39 ≈ 49.2.
        double steradians = 2.0 * radial * da / 3.0;
        double pixelsPerOffset = sizeControl * ReferenceWidth / 39.0;
        return steradians * pixelsPerOffset * pixelsPerOffset;
    }

    private static double Smooth(double low, double high, double value)
    {
        // Clamped cubic smoothstep: 0 at or below low, 1 at or above high, 3t²−2t³ in between.
        double t = Math.Clamp((value - low) / (high - low), 0, 1);
        return t * t * (3.0 - 2.0 * t);
    }

    private static double Brightness(double offset, double maxTheta)
    {
        double theta = offset * 0.01;
        // Max guards against division by zero at offset 0.
        double ratio = maxTheta / Math.Max(theta, 1e-5) - 1;
        double core = 0.0016 * ratio * ratio * (1 - Smooth(maxTheta * 0.7, maxTheta, theta));
        double halo = 1 - Smooth(0, 0.005, theta);
        double blended = core + (1.5 - core) * halo;
        // The (1 − offset) factor fades the profile to zero at offset 1, and the result is capped
        // at 1.5.
        return Math.Min(1.5, blended * (1 - offset));
    }
}
