using System;

namespace KSARS.Visuals;

// Color conversion: scene-linear Rec.709 -> CIE XYZ -> display Rec.709.
// No tonemapping happens here; KSA's downstream pass is left to do that.
internal static class SpectralColorSpace
{
    /// <summary>
    /// The Y row sums to about 1 (0.2126 + 0.7152 + 0.0722), so white (1, 1, 1) maps to Y ≈ 1.
    /// Negative or non-finite channels are rejected.
    /// </summary>
    internal static bool TryLinearRgbToXyz(
        double r, double g, double b,
        out (double X, double Y, double Z) xyz)
    {
        xyz = default;
        if (!double.IsFinite(r) || !double.IsFinite(g)
            || !double.IsFinite(b) || r < 0d || g < 0d || b < 0d)
        {
            return false;
        }

        double x = 0.4123907992659595 * r
            + 0.357584339383878 * g
            + 0.1804807884018343 * b;
        double y = 0.2126390058715104 * r
            + 0.715168678767756 * g
            + 0.0721923153607337 * b;
        double z = 0.0193308187155919 * r
            + 0.119194779794626 * g
            + 0.9505321522496607 * b;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z))
        {
            return false;
        }

        xyz = (x, y, z);
        return true;
    }

    // Rec.709/D65 XYZ -> linear Rec.709. Negative channels are pulled toward
    // the achromatic Y value just far enough to reach zero; the result is then
    // floored at zero. No highlight compression happens before KSA's tonemapper.
    internal static bool TryXyzToDisplayRgb(
        double x, double y, double z,
        out (double R, double G, double B) rgb)
    {
        rgb = default;
        // y must be positive: then y − c > 0 for any negative channel c, so the fractions below
        // never divide by zero and stay under 1.
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z)
            || x < 0d || y <= 0d || z < 0d)
        {
            return false;
        }

        double r = 3.2409699419045226 * x - 1.5373831775700940 * y
            - 0.4986107602930034 * z;
        double g = -0.9692436362808796 * x + 1.8759675015077202 * y
            + 0.04155505740717559 * z;
        double b = 0.05563007969699366 * x - 0.20397695888897652 * y
            + 1.0569715142428786 * z;
        if (!double.IsFinite(r) || !double.IsFinite(g) || !double.IsFinite(b))
        {
            return false;
        }

        // The largest fraction wins so every channel reaches at least zero; the floor only removes
        // rounding. For example, y = 0.5 and r = −0.1 give 0.1 / 0.6 ≈ 0.167. That lifts r to 0
        // and moves g and b a sixth of the way to 0.5.
        double neutralFraction = 0d;
        if (r < 0d)
        {
            neutralFraction = Math.Max(neutralFraction, -r / (y - r));
        }
        if (g < 0d)
        {
            neutralFraction = Math.Max(neutralFraction, -g / (y - g));
        }
        if (b < 0d)
        {
            neutralFraction = Math.Max(neutralFraction, -b / (y - b));
        }

        rgb = (
            Math.Max(0d, r + neutralFraction * (y - r)),
            Math.Max(0d, g + neutralFraction * (y - g)),
            Math.Max(0d, b + neutralFraction * (y - b)));
        return true;
    }
}
