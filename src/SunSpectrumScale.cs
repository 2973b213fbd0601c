/*
 * Each distinct source colour is fitted once and cached by its XYZ triple. After that, a Doppler
 * factor only evaluates the cached model and divides the shifted display colour by the rest
 * display colour. The thermal table and the temperature fitter are built lazily on the first fit,
 * and every cache entry shares them. Reset clears the cache and rereads the gain cap but keeps the
 * table and the fitter.
 */
using System;
using System.Collections.Generic;

namespace KSARS.Visuals;

/// <summary>
/// Converts a Doppler factor into per-channel display multipliers. Each source
/// colour is fitted once to a stellar spectrum model and cached; the shifted
/// emission then sets the brightness level, capped at the maximum gain, and the
/// per-channel colour ratio.
/// </summary>
internal static class SunSpectrumScale
{
	internal const double DefaultMaxGain = 4.0;
	/// <summary>
	/// Read once when the type initializes; a missing, unparsable, non-finite or non-positive
	/// environment value falls back to DefaultMaxGain.
	/// </summary>
	private static double s_maxGain = ParseMaxGain();
	private const int MaxFits = 16;
	/// <summary>
	/// Failed fits are stored too, so a colour whose fit failed is not retried; once 16 keys exist,
	/// any new colour makes Try return false.
	/// </summary>
	private static readonly Dictionary<(double X, double Y, double Z), SunSpectrumScale.FitEntry> s_fits = new();
	private static ThermalSpectrumTable? s_table;
	private static StellarTemperatureFitter? s_fitter;

	internal static double MaxGain
	{
		get => s_maxGain;
		set
		{
			// Invalid values are ignored without an exception and the previous cap stays; Reset
			// later replaces any value set here with the environment value.
			if (double.IsFinite(value) && value > 0)
				s_maxGain = value;
		}
	}

	private static double ParseMaxGain()
	{
		string? text = Environment.GetEnvironmentVariable("KSARS_SUN_GAIN_CAP");
		return double.TryParse(text, System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out double gain) &&
			double.IsFinite(gain) && gain > 0 ? gain : DefaultMaxGain;
	}

	internal static bool Try(double r, double g, double b, double doppler,
		out double scaleR, out double scaleG, out double scaleB)
	{
		// Unit scales are the result on every false return, so a caller can apply them as a no-op
		// multiplier.
		scaleR = scaleG = scaleB = 1.0;
		if (!double.IsFinite(doppler) || doppler <= 0)
			return false;
		// A factor of exactly 1 skips the conversion and the fit and reports success with unit
		// scales.
		if (doppler == 1.0)
			return true;
		if (!SpectralColorSpace.TryLinearRgbToXyz(r, g, b, out (double X, double Y, double Z) xyz))
			return false;
		(double X, double Y, double Z) key = (xyz.X, xyz.Y, xyz.Z);
		if (!s_fits.TryGetValue(key, out FitEntry? fit))
		{
			if (s_fits.Count >= MaxFits)
				return false;
			fit = Fit(Table(), Fitter(), xyz);
			s_fits[key] = fit;
		}
		if (fit.Failed || fit.Model == null)
			return false;
		if (!fit.Model.TryEvaluate(doppler, 0.0, out StellarEmission target))
			return false;
		// A negative-infinite log flux means the shifted emission is dark, so all channels become
		// zero instead of going through Exp and the colour ratio.
		if (double.IsNegativeInfinity(target.LogFlux))
		{
			scaleR = scaleG = scaleB = 0.0;
			return true;
		}
		// Example: a shifted log flux 0.5 above rest gives exp(0.5) ≈ 1.65; a ratio of 10 would be
		// clamped to s_maxGain, 4 by default.
		double multiplier = Math.Exp(target.LogFlux - fit.RestEmission.LogFlux);
		if (!double.IsFinite(multiplier) || multiplier < 0)
			return false;
		multiplier = Math.Min(multiplier, s_maxGain);
		if (!SpectralColorSpace.TryXyzToDisplayRgb(target.X, target.Y, target.Z, out (double R, double G, double B) rgb))
			return false;
		// The multiplier scales brightness; the ratio to the rest colour
		// carries the per-channel colour shift.
		double outR = multiplier * (fit.RestR > 1e-9 ? rgb.R / fit.RestR : 1.0);
		double outG = multiplier * (fit.RestG > 1e-9 ? rgb.G / fit.RestG : 1.0);
		double outB = multiplier * (fit.RestB > 1e-9 ? rgb.B / fit.RestB : 1.0);
		if (!double.IsFinite(outR) || !double.IsFinite(outG) || !double.IsFinite(outB) ||
			outR < 0 || outG < 0 || outB < 0)
			return false;
		scaleR = outR; scaleG = outG; scaleB = outB;
		return true;
	}

	private sealed class FitEntry
	{
		internal StellarSpectrumModel? Model;
		internal StellarEmission RestEmission;
		internal bool Failed;
		internal double RestR = 1.0;
		internal double RestG = 1.0;
		internal double RestB = 1.0;
	}

	private static SunSpectrumScale.FitEntry Fit(ThermalSpectrumTable table, StellarTemperatureFitter fitter,
		in (double X, double Y, double Z) xyz)
	{
		// Starting as failed means that any false step or any exception leaves a cached failure
		// with unit rest colours.
		var fit = new SunSpectrumScale.FitEntry { Failed = true };
		try
		{
			// The rest emission is written straight into the entry, but the model is kept only
			// when all three steps succeed.
			if (StellarSpectrumModel.TryCreate(table, fitter, xyz.X, xyz.Y, xyz.Z, out var model) &&
				model.TryEvaluate(1.0, 0.0, out fit.RestEmission) &&
				SpectralColorSpace.TryXyzToDisplayRgb(fit.RestEmission.X, fit.RestEmission.Y, fit.RestEmission.Z, out (double R, double G, double B) rgb))
			{
				fit.Model = model;
				fit.RestR = rgb.R;
				fit.RestG = rgb.G;
				fit.RestB = rgb.B;
				fit.Failed = false;
			}
		}
		catch (Exception)
		{
		}
		return fit;
	}

	private static ThermalSpectrumTable Table()
	{
		return s_table ??= ThermalSpectrumTable.LoadEmbedded();
	}

	private static StellarTemperatureFitter Fitter()
	{
		// The fitter samples only between 800 K and 100 000 K, inside the table's range, so
		// Evaluate takes its interpolation path and does not throw for these temperatures.
		return s_fitter ??= new StellarTemperatureFitter(t =>
		{
			ThermalSample s = Table().Evaluate(t);
			return (s.X, s.Y, s.Z);
		});
	}

	/// <summary>
	/// The loaded table and fitter survive; only the fit cache and the gain cap start over.
	/// </summary>
	internal static void Reset()
	{
		s_maxGain = ParseMaxGain();
		s_fits.Clear();
	}
}
