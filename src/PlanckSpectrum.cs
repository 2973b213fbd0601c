/*
 * Computes Planck blackbody spectral radiance per unit wavelength, working in logarithms so that
 * very large or very small radiances keep usable ratios instead of overflowing or underflowing.
 */
namespace KSARS.Visuals;

internal static class PlanckSpectrum
{
    internal const double PlanckConstant = 6.62607015e-34;
    internal const double BoltzmannConstant = 1.380649e-23;
    private const double SpeedOfLight = 2.99792458e8;

    /// <summary>
    /// These precomputed logarithms of 2hc² and hc/k turn L = 2hc² / (λ⁵ (eˣ − 1)) with x =
    /// hc/(λkT) into sums and differences.
    /// </summary>
    private static readonly double LogNumerator = System.Math.Log(
        2.0 * PlanckConstant * SpeedOfLight * SpeedOfLight);
    private static readonly double LogSecondRadiationConstant = System.Math.Log(
        PlanckConstant * SpeedOfLight / BoltzmannConstant);

    // Ratio-stable Planck spectral radiance L_lambda, logarithm of
    // W/(m^2 sr m).
    internal static bool TryLogWavelengthRadiance(
        double wavelengthMeters, double temperatureKelvin, out double logRadiance)
    {
        logRadiance = 0.0;
        if (!double.IsFinite(wavelengthMeters) || wavelengthMeters <= 0.0 ||
            !double.IsFinite(temperatureKelvin) || temperatureKelvin <= 0.0)
        {
            return false;
        }

        double logWavelength = System.Math.Log(wavelengthMeters);
        // For λ = 500e-9 m and T = 5800 K, x is about 4.96, which takes the middle branch below.
        double logX = LogSecondRadiationConstant - logWavelength - System.Math.Log(temperatureKelvin);
        double x = System.Math.Exp(logX);
        // When x overflows, eˣ − 1 is infinite and the radiance is zero, so the log is negative
        // infinity but the call still succeeds.
        if (double.IsPositiveInfinity(x))
        {
            logRadiance = double.NegativeInfinity;
            return true;
        }

        double logExpMinusOne;
        if (logX < System.Math.Log(1e-4))
        {
            // Series for ln(expm1 x) at small x; the next term is -x^4/2880.
            logExpMinusOne = logX + 0.5 * x + x * x / 24.0;
        }
        else if (x < 50.0)
        {
            logExpMinusOne = System.Math.Log(System.Math.Exp(x) - 1.0);
        }
        else
        {
            // ln(expm1 x) = x + ln(1-exp(-x)); the dropped term is below
            // exp(-50) here.
            logExpMinusOne = x;
        }

        logRadiance = LogNumerator - 5.0 * logWavelength - logExpMinusOne;
        return true;
    }

    internal static bool TryWavelengthRadiance(
        double wavelengthMeters, double temperatureKelvin, out double radiance)
    {
        radiance = 0.0;
        if (!TryLogWavelengthRadiance(wavelengthMeters, temperatureKelvin, out double logRadiance))
        {
            return false;
        }

        // A log of negative infinity gives 0, which is returned as success; only overflow to
        // infinity fails.
        double value = System.Math.Exp(logRadiance);
        if (!double.IsFinite(value))
        {
            return false;
        }

        radiance = value;
        return true;
    }
}
