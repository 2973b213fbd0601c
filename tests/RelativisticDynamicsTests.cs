using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class RelativisticDynamicsTests
{
	private const double C = PhysicsConstants.SpeedOfLight;

	[Fact]
	public void Advance_StaysBelowC()
	{
		// 1e4 c from rest: the step count caps at 2048 and the first step overshoots c.
		var v = RelativisticDynamics.Advance(OpticalVector.Zero, new OpticalVector(1e4 * C, 0, 0));
		Assert.True(Math.Sqrt(v.LengthSquared()) < C);
	}

	[Fact]
	public void Advance_FromRestByC_GivesHyperbolicSpeed()
	{
		// gamma * beta = 1 gives beta = 1/sqrt(2); c/200 steps stay within 1e-3.
		var v = RelativisticDynamics.Advance(OpticalVector.Zero, new OpticalVector(C, 0, 0));
		Assert.InRange(v.X / C, 0.7071, 0.7081);
	}
}
