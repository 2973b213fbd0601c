using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class RelativisticOpticsTests
{
	private const double C = 299_792_458.0;

	private static PresentationVelocity AlongX(double beta)
	{
		Assert.True(RelativisticOptics.TryCreateVelocity(new OpticalVector(beta * C, 0, 0), out var v));
		return v;
	}

	[Theory]
	[InlineData(0.5, false)]
	[InlineData(1.0, true)]
	[InlineData(2.0, true)]
	public void TryCreateVelocity_ClampsAtOrAboveC(double beta, bool constrained)
	{
		var v = AlongX(beta);
		Assert.Equal(constrained, v.WasConstrained);
		Assert.True(v.Speed < C);
		Assert.True(v.Q > 0);
		Assert.Equal(constrained ? Math.BitDecrement(C) : beta * C, v.Speed);
	}

	[Theory]
	[InlineData(1, 0, 0, 1, 0, 0, 1.7320508076)]
	[InlineData(0, 1, 0, 0.5, 0.8660254038, 0, 1.1547005384)]
	public void TryForward_AtHalfC(double x, double y, double z, double ex, double ey, double ez, double d)
	{
		Assert.True(RelativisticOptics.TryForward(new OpticalVector(x, y, z), AlongX(0.5), out var ray));
		Assert.Equal(ex, ray.Direction.X, 9);
		Assert.Equal(ey, ray.Direction.Y, 9);
		Assert.Equal(ez, ray.Direction.Z, 9);
		Assert.Equal(d, ray.DopplerFactor, 9);
	}

	[Fact]
	public void TryInverse_UndoesTryForward()
	{
		var v = AlongX(0.5);
		var k = new OpticalVector(-0.3, 0.4, Math.Sqrt(0.75));
		Assert.True(RelativisticOptics.TryForward(k, v, out var seen));
		Assert.True(RelativisticOptics.TryInverse(seen.Direction, v, out var back));
		Assert.Equal(k.X, back.Direction.X, 12);
		Assert.Equal(k.Y, back.Direction.Y, 12);
		Assert.Equal(k.Z, back.Direction.Z, 12);
		Assert.Equal(seen.DopplerFactor, back.DopplerFactor, 12);
	}

	[Theory]
	[InlineData(1.0, 53.130102)]
	[InlineData(-1.0, 126.869898)]
	public void TryTransformSphericalCap_HemisphereAtBeta06(double centerX, double degrees)
	{
		Assert.True(RelativisticOptics.TryTransformSphericalCap(
			new OpticalVector(centerX, 0, 0), Math.PI / 2, AlongX(0.6), out var cap));
		Assert.Equal(degrees, cap.AngularRadius * 180 / Math.PI, 5);
		Assert.Equal(Math.Cos(cap.AngularRadius), cap.CosAngularRadius, 12);
		Assert.Equal(centerX, cap.Axis.X, 12);
	}
}
