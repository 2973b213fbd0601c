using System;

namespace KSARS.Visuals;

/// <summary>
/// Residuals are the observed u′v′ minus the model u′v′ at the fitted temperature.
/// </summary>
internal readonly record struct StellarTemperatureFit(double TemperatureKelvin, double ResidualU, double ResidualV, bool AtTemperatureBoundary);

/// <summary>
/// Solves the one-dimensional temperature locus in the CIE 1976 u′v′ chromaticity space.
/// The reference model is supplied by the caller; no game or render-scene state is touched here.
/// </summary>
internal sealed class StellarTemperatureFitter
{
	internal const double MinimumKelvin = 800.0;
	internal const double MaximumKelvin = 100_000.0;
	private const int GridIntervals = 128;
	private static readonly double MinLog = Math.Log(MinimumKelvin);
	private static readonly double MaxLog = Math.Log(MaximumKelvin);
	private readonly Func<double, (double X, double Y, double Z)> _reference;
	private readonly (double U, double V)[] _grid = new (double, double)[GridIntervals + 1];

	internal StellarTemperatureFitter(Func<double, (double X, double Y, double Z)> reference)
	{
		ArgumentNullException.ThrowIfNull(reference);
		_reference = reference;
		for (int index = 0; index <= GridIntervals; index++)
		{
			// Prebuild the coarse lattice so each fit only searches it.
			_grid[index] = Model(LogAt(index));
		}
	}

	/// <summary>
	/// The endpoints return the exact cached logs, so the == tests in TryFit can detect the range
	/// edges. The general formula could round differently.
	/// </summary>
	private static double LogAt(int index) => index switch
	{
		GridIntervals => MaxLog,
		0 => MinLog,
		_ => MinLog + (MaxLog - MinLog) * index / GridIntervals
	};

	private static (double U, double V) Uv(double x, double y, double z)
	{
		// Zero only when x, y and z are all zero. TryFit rejects that case before calling here.
		double denom = x + 15.0 * y + 3.0 * z;
		return (4.0 * x / denom, 6.0 * y / denom);
	}

	private (double U, double V) Model(double logTemperature)
	{
		(double x, double y, double z) = _reference(Math.Exp(logTemperature));
		return Uv(x, y, z);
	}

	private static double DistanceSquared((double U, double V) a, (double U, double V) b)
	{
		double du = a.U - b.U;
		double dv = a.V - b.V;
		return du * du + dv * dv;
	}

	/// <summary>
	/// Discrete chromaticity has multiple nearly equal local minima. The prebuilt
	/// 128-segment lattice chooses the global basin; golden-section search on the
	/// neighbouring interval then refines the temperature, with no allocation
	/// after construction.
	/// </summary>
	internal bool TryFit(double x, double y, double z, out StellarTemperatureFit fit)
	{
		fit = default;
		if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(z) || x < 0 || y < 0 || z < 0)
			return false;
		double max = Math.Max(x, Math.Max(y, z));
		if (!(max > 0))
			return false;

		(double U, double V) target = Uv(x / max, y / max, z / max);
		int best = 0;
		double bestDistance = DistanceSquared(target, _grid[0]);
		for (int index = 1; index <= GridIntervals; index++)
		{
			double distance = DistanceSquared(target, _grid[index]);
			if (distance < bestDistance)
			{
				best = index;
				bestDistance = distance;
			}
		}

		double bestLog = LogAt(best);
		// At an edge node the bracket is clamped, so only the inner neighbour segment is searched.
		double left = LogAt(Math.Max(0, best - 1));
		double right = LogAt(Math.Min(GridIntervals, best + 1));
		// Golden-section search on the local basin around the best lattice node.
		const double invPhi = 0.6180339887498949d;
		double c = right - invPhi * (right - left);
		double d = left + invPhi * (right - left);
		double fc = DistanceSquared(target, Model(c));
		double fd = DistanceSquared(target, Model(d));
		// 64 steps shrink the bracket by 0.618^64 ≈ 4e-14. Two lattice steps of ln(125)/128 ≈
		// 0.038 become about 3e-15 in log T.
		for (int i = 0; i < 64; i++)
		{
			if (fc <= fd)
			{
				right = d;
				d = c;
				fd = fc;
				c = right - invPhi * (right - left);
				fc = DistanceSquared(target, Model(c));
			}
			else
			{
				left = c;
				c = d;
				fc = fd;
				d = left + invPhi * (right - left);
				fd = DistanceSquared(target, Model(d));
			}
		}
		double middle = (left + right) * 0.5;
		// The refined point is kept only if it beats the lattice node. Otherwise the exact edge
		// log survives and the boundary flag is set.
		if (DistanceSquared(target, Model(middle)) < bestDistance)
			bestLog = middle;
		(double modelU, double modelV) = Model(bestLog);
		bool boundary = bestLog == MinLog || bestLog == MaxLog;
		// Exp(Log(k)) may not round-trip, so exact edges report the constants themselves.
		double temperature = bestLog == MinLog ? MinimumKelvin :
			bestLog == MaxLog ? MaximumKelvin : Math.Exp(bestLog);
		fit = new StellarTemperatureFit(temperature, target.U - modelU, target.V - modelV, boundary);
		return true;
	}
}
