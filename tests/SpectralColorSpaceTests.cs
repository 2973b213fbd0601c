/*
 * Exercises SpectralColorSpace's two conversions: linear RGB white must reach XYZ with luminance 1
 * and come back as display RGB (1, 1, 1) to nine places, and an out-of-gamut XYZ colour must be
 * moved toward grey rather than clipped.
 */
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class SpectralColorSpaceTests
{
	[Fact]
	public void White_RoundTrips()
	{
		Assert.True(SpectralColorSpace.TryLinearRgbToXyz(1, 1, 1, out var xyz));
		Assert.Equal(1.0, xyz.Y, 9);
		Assert.True(SpectralColorSpace.TryXyzToDisplayRgb(xyz.X, xyz.Y, xyz.Z, out var rgb));
		Assert.Equal(1.0, rgb.R, 9);
		Assert.Equal(1.0, rgb.G, 9);
		Assert.Equal(1.0, rgb.B, 9);
	}

	[Fact]
	public void OutOfGamut_IsPulledTowardGrey()
	{
		// XYZ (0.1, 0.5, 0.1) is linear RGB (-0.4945, 0.8452, 0.0093); fraction 0.4945/0.9945 = 0.4972
		// of the way to Y = 0.5 lifts R to 0.
		Assert.True(SpectralColorSpace.TryXyzToDisplayRgb(0.1, 0.5, 0.1, out var rgb));
		Assert.Equal(0.0, rgb.R, 9);
		Assert.Equal(0.67357, rgb.G, 4);
		Assert.Equal(0.25327, rgb.B, 4);
	}
}
