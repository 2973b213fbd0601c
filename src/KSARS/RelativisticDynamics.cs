using KSARS.Visuals;

namespace KSARS;

// Small helpers for special-relativistic velocity updates.
internal static class RelativisticDynamics
{
    private const double SpeedOfLight = PhysicsConstants.SpeedOfLight;

    // Large velocity changes are applied piecewise in steps of c/200,
    // with an upper bound on the number of steps.
    private const double SubdivisionStepSpeed = SpeedOfLight / 200.0;
    private const int MaxDeltaSubdivisions = 2048;

    // Scales the component of the change parallel to v by (1 - beta^2)^(3/2)
    // and the perpendicular component by (1 - beta^2).
    internal static OpticalVector ApplyAcceleration(
        OpticalVector velocityEcl,
        OpticalVector deltaVelocityEcl)
    {
        double v2 = velocityEcl.LengthSquared();
        if (v2 <= 0.0)
        {
            // At rest there is no direction to split along, and no scaling applies.
            return deltaVelocityEcl;
        }

        // The clamp keeps mu above zero, about 3.2e-8, so a change never vanishes at speeds near
        // c.
        double beta2 = Math.Min(v2 / (SpeedOfLight * SpeedOfLight), 1.0 - 1e-15);
        double mu = Math.Sqrt(1.0 - beta2);
        OpticalVector direction = velocityEcl / Math.Sqrt(v2);
        OpticalVector parallel = direction * deltaVelocityEcl.Dot(direction);
        OpticalVector perpendicular = deltaVelocityEcl - parallel;
        return parallel * (mu * mu * mu) + perpendicular * (mu * mu);
    }

    internal static OpticalVector Advance(
        OpticalVector velocityEcl,
        OpticalVector deltaVelocityEcl)
    {
        // Zero change still gives one step. Example: a change of c/100 gives two steps of c/200.
        // Beyond 2048 steps each step grows instead.
        int subdivisions = Math.Clamp(
            (int)Math.Ceiling(Math.Sqrt(deltaVelocityEcl.LengthSquared()) / SubdivisionStepSpeed),
            1,
            MaxDeltaSubdivisions);
        OpticalVector stepDelta = deltaVelocityEcl / subdivisions;
        for (int i = 0; i < subdivisions; i++)
        {
            velocityEcl = LimitToLightSpeed(velocityEcl + ApplyAcceleration(velocityEcl, stepDelta));
        }

        return velocityEcl;
    }

    // Keep the speed one representable double below c.
    internal static OpticalVector LimitToLightSpeed(OpticalVector velocityEcl)
    {
        double length2 = velocityEcl.LengthSquared();
        double speedLimit = Math.BitDecrement(SpeedOfLight);
        // The negated test also returns NaN lengths unchanged.
        if (!(length2 > speedLimit * speedLimit))
        {
            return velocityEcl;
        }

        return velocityEcl * (speedLimit / Math.Sqrt(length2));
    }
}
