/*
 * Tests StellarTemperatureFitter against a made-up model whose chromaticity moves steadily with
 * temperature: an interior temperature is recovered exactly, out-of-range ones clamp to the edge
 * with a boundary flag, and non-positive or infinite XYZ is rejected.
 */
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class StellarTemperatureFitTests
{
	// u' = 4 / (16 + 3T/1000) and v' = 6 / (16 + 3T/1000) both fall steadily with T: one minimum.
	private static (double X, double Y, double Z) Model(double t) => (1, 1, t / 1000);

	private static readonly StellarTemperatureFitter Fitter = new(Model);

	[Fact]
	public void Interior_RecoversTemperature()
	{
		var (x, y, z) = Model(5000);
		// Tripling X, Y and Z leaves chromaticity unchanged, so the fit must still give 5000 K
		// with zero residuals.
		Assert.True(Fitter.TryFit(3 * x, 3 * y, 3 * z, out var fit));
		Assert.Equal(5000, fit.TemperatureKelvin, 6);
		Assert.False(fit.AtTemperatureBoundary);
		Assert.Equal(0, fit.ResidualU, 9);
		Assert.Equal(0, fit.ResidualV, 9);
	}

	[Theory]
	[InlineData(200, StellarTemperatureFitter.MinimumKelvin)]
	[InlineData(1e6, StellarTemperatureFitter.MaximumKelvin)]
	public void OutOfRange_ClampsToExactEdge(double t, double edge)
	{
		var (x, y, z) = Model(t);
		Assert.True(Fitter.TryFit(x, y, z, out var fit));
		Assert.Equal(edge, fit.TemperatureKelvin);
		Assert.True(fit.AtTemperatureBoundary);
		Assert.NotEqual(0, fit.ResidualU);
	}

	[Theory]
	[InlineData(0, 0, 0)]
	[InlineData(-1, 1, 1)]
	[InlineData(1, 1, double.PositiveInfinity)]
	public void InvalidInput_IsRejected(double x, double y, double z) =>
		Assert.False(Fitter.TryFit(x, y, z, out _));
}
