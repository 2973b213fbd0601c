/*
 * Checks RelativisticOptics against hand-worked aberration numbers for motion along +x. It covers
 * speed clamping at c, the forward transform of a direction with its Doppler factor, the inverse
 * transform undoing it, and how a cone around a direction widens.
 */
using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class RelativisticOpticsTests
{
	private const double C = PhysicsConstants.SpeedOfLight;

	internal static PresentationVelocity AlongX(double beta)
	{
		Assert.True(RelativisticOptics.TryCreateVelocity(new OpticalVector(beta * C, 0, 0), out var v));
		return v;
	}

	[Theory]
	[InlineData(0.5, false)]
	[InlineData(1.0, true)]
	public void TryCreateVelocity_ClampsAtOrAboveC(double beta, bool constrained)
	{
		var v = AlongX(beta);
		Assert.Equal(constrained, v.WasConstrained);
		Assert.True(v.Speed < C);
		Assert.True(v.Q > 0);
		// At beta 1 the speed is held to Math.BitDecrement(C), the largest double below c, so
		// Speed stays strictly below C while WasConstrained reports the clamp.
		Assert.Equal(constrained ? Math.BitDecrement(C) : beta * C, v.Speed);
	}

	[Fact]
	public void TryForward_AtHalfC()
	{
		// A source at 90 degrees is seen pulled towards the motion (cos 0.5), with D = gamma.
		Assert.True(RelativisticOptics.TryForward(new OpticalVector(0, 1, 0), AlongX(0.5), out var ray));
		Assert.Equal(0.5, ray.Direction.X, 9);
		Assert.Equal(0.8660254038, ray.Direction.Y, 9);
		Assert.Equal(0, ray.Direction.Z, 9);
		Assert.Equal(1.1547005384, ray.DopplerFactor, 9);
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

	[Fact]
	public void TryTransformSphericalCap_HemisphereBehindAtBeta06()
	{
		// The rest hemisphere behind grows past 90 degrees.
		Assert.True(RelativisticOptics.TryTransformSphericalCap(
			new OpticalVector(-1, 0, 0), Math.PI / 2, AlongX(0.6), out var cap));
		// The cap's edge lies at 90 degrees to the motion, where the observed cosine to +x becomes
		// beta, 0.6. Measured from the -x axis, that is 180 - 53.130102 = 126.869898 degrees.
		Assert.Equal(126.869898, cap.AngularRadius * 180 / Math.PI, 5);
		Assert.Equal(Math.Cos(cap.AngularRadius), cap.CosAngularRadius, 12);
		Assert.Equal(-1, cap.Axis.X, 12);
	}
}
