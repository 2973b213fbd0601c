/*
 * Holds a star's rest chromaticity and log luminance together with a blackbody temperature fitted
 * to its colour, and produces Doppler-shifted emission from them. TryCreate validates the XYZ
 * input, fits the temperature and stores the normalized colour. TryEvaluate scales the temperature
 * by the Doppler factor, samples the table, and blends the shifted thermal colour with a
 * correction factor. That correction restores the exact rest colour as the factor approaches 1.
 */
using System;

namespace KSARS.Visuals;

/// <summary>
/// LogFlux is a natural logarithm; X, Y and Z sum to 1 except in the dark case.
/// </summary>
internal readonly record struct StellarEmission(
    double X,
    double Y,
    double Z,
    double LogFlux);

/// <summary>
/// A D65-normalized blackbody emission model.  The captured RGB vector remains
/// exact, while the fitted temperature supplies a bounded in-band basis used to
/// render Doppler-shifted colors without changing the direction or encoded flux.
/// </summary>
internal sealed class StellarSpectrumModel
{
    private readonly ThermalSpectrumTable _table;
    private readonly StellarTemperatureFit _fit;
    /// <summary>
    /// Table sample at the fitted temperature; it divides the rest colour in the in-band correction
    /// and offsets the shifted luminance.
    /// </summary>
    private readonly ThermalSample _thermalRest;
    private readonly double _restX;
    private readonly double _restY;
    private readonly double _restZ;
    private readonly double _logRestLuminance;

    private StellarSpectrumModel(ThermalSpectrumTable table, StellarTemperatureFit fit,
        double x, double y, double z, double logRestLuminance)
    {
        _table = table;
        _fit = fit;
        _thermalRest = table.Evaluate(fit.TemperatureKelvin);
        _restX = x;
        _restY = y;
        _restZ = z;
        _logRestLuminance = logRestLuminance;
    }

    internal StellarTemperatureFit Fit => _fit;
    internal ThermalSample ThermalRest => _thermalRest;

    internal static bool TryCreate(ThermalSpectrumTable table, StellarTemperatureFitter fitter,
        double x, double y, double z, out StellarSpectrumModel? model)
    {
        model = null;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z) ||
            x < 0 || y <= 0 || z < 0)
            return false;
        if (!fitter.TryFit(x, y, z, out var fit)) return false;
        // The colour is reduced to a chromaticity that sums to 1: x=0.5, y=1, z=0.25 gives (0.286,
        // 0.571, 0.143) and log luminance 0.
        double maximum = Math.Max(x, Math.Max(y, z));
        double nx = x / maximum;
        double ny = y / maximum;
        double nz = z / maximum;
        double sum = nx + ny + nz;
        model = new StellarSpectrumModel(table, fit, nx / sum, ny / sum, nz / sum, Math.Log(y));
        return true;
    }

    internal bool TryEvaluate(double doppler, out StellarEmission emission) =>
        TryEvaluate(doppler, 2, out emission);

    internal bool TryEvaluate(double doppler, double beamingExponent, out StellarEmission emission)
    {
        emission = default;
        if (!double.IsFinite(doppler) || doppler <= 0 || !double.IsFinite(beamingExponent)) return false;
        // A factor of exactly 1 returns the stored rest values with no table lookup.
        if (doppler == 1)
        {
            emission = new StellarEmission(_restX, _restY, _restZ, _logRestLuminance);
            return true;
        }
        double shiftedTemperature = _fit.TemperatureKelvin * doppler;
        if (!double.IsFinite(shiftedTemperature) || shiftedTemperature <= 0) return false;
        var shifted = _table.Evaluate(shiftedTemperature);
        // A dark shifted sample counts as success, with zero colour and a log flux of negative
        // infinity.
        if (shifted.IsDark)
        {
            emission = new StellarEmission(0, 0, 0, double.NegativeInfinity);
            return true;
        }
        double logDoppler = Math.Log(doppler);
        // The weight exp(−ln²D) is 1 at D=1 and falls off on either side. D=2 gives about 0.62, so
        // the rest correction dominates only near rest.
        double inBandWeight = Math.Exp(-logDoppler * logDoppler);
        double mixedX = shifted.X * (1 - inBandWeight + inBandWeight * (_restX / _thermalRest.X));
        double mixedY = shifted.Y * (1 - inBandWeight + inBandWeight * (_restY / _thermalRest.Y));
        double mixedZ = shifted.Z * (1 - inBandWeight + inBandWeight * (_restZ / _thermalRest.Z));
        double sum = mixedX + mixedY + mixedZ;
        // Written negated so that NaN also fails.
        if (!(sum > 0) || !(mixedY > 0)) return false;
        // Log flux adds the thermal luminance change plus beamingExponent·ln D; with the default
        // exponent 2 and D=2, that term is about 1.386.
        emission = new StellarEmission(
            mixedX / sum,
            mixedY / sum,
            mixedZ / sum,
            _logRestLuminance + shifted.LogLuminance - _thermalRest.LogLuminance +
            beamingExponent * logDoppler);
        return true;
    }
}
