using KSARS.Visuals;
using Xunit;

namespace KSARS.Tests;

public class RelativisticDynamicsTests
{
	private const double C = 299_792_458.0;

	[Theory]
	[InlineData(0.99, 10, 0)]
	[InlineData(0.99, 0, 10)]
	[InlineData(0.0, 1e4, 0)]
	[InlineData(0.999999, 0.01, 0)]
	public void Advance_StaysBelowC(double beta, double dx, double dy)
	{
		var v = RelativisticDynamics.Advance(new OpticalVector(beta * C, 0, 0), new OpticalVector(dx * C, dy * C, 0));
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
