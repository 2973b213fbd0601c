/*
 * Computes special-relativistic aberration and Doppler factors in double precision for a moving
 * observer. TryCreateVelocity turns a raw velocity vector into a PresentationVelocity holding
 * speed, unit direction and Q = sqrt((c-v)/(c+v)), and gamma and both Doppler factors are then
 * expressed through Q alone. TryForward and TryInverse map single directions, and
 * TryTransformSphericalCap maps a whole cap. Each of them first rechecks the observer with
 * IsValid, treats Q == 1 as the identity, and returns false rather than producing non-finite
 * output. Vectors are rescaled by their largest component before squaring to avoid overflow.
 */
using System;

namespace KSARS.Visuals
{
    /// <summary>Plain double-precision 3-vector used by the optical mapping.</summary>
    internal readonly struct OpticalVector
    {
        public OpticalVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public static OpticalVector Zero => new(0.0, 0.0, 0.0);

        public static OpticalVector operator +(OpticalVector a, OpticalVector b) =>
            new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static OpticalVector operator -(OpticalVector a, OpticalVector b) =>
            new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

        public static OpticalVector operator *(OpticalVector v, double scalar) =>
            new(v.X * scalar, v.Y * scalar, v.Z * scalar);

        public static OpticalVector operator /(OpticalVector v, double scalar) =>
            new(v.X / scalar, v.Y / scalar, v.Z / scalar);

        public double LengthSquared() => X * X + Y * Y + Z * Z;

        public double Dot(OpticalVector other) => X * other.X + Y * other.Y + Z * other.Z;

        public OpticalVector Cross(OpticalVector other) =>
            new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);
    }

    /// <summary>
    /// Observer velocity for the optical mapping.
    /// This is pure geometry: no world state or GPU dispatch.
    /// </summary>
    internal readonly struct PresentationVelocity
    {
        internal PresentationVelocity(
            double speed,
            double q,
            OpticalVector direction,
            bool wasConstrained)
        {
            Speed = speed;
            Q = q;
            Direction = direction;
            WasConstrained = wasConstrained;
        }

        public double Speed { get; }

        /// <summary>Doppler ratio sqrt((c-v)/(c+v)).</summary>
        public double Q { get; }

        /// <summary>Observer velocity unit vector; zero for q = 1.</summary>
        public OpticalVector Direction { get; }

        /// <summary>True when the speed was clamped to just below c.</summary>
        public bool WasConstrained { get; }

        public static PresentationVelocity Rest => new(0.0, 1.0, OpticalVector.Zero, false);

        /// <summary>
        /// Since Q + 1/Q = 2/sqrt(1 - beta²), this equals the Lorentz factor. Example: beta = 0.6
        /// gives Q = sqrt(0.4/1.6) = 0.5 and Gamma = 0.5 * (0.5 + 2) = 1.25.
        /// </summary>
        public double Gamma => 0.5 * (Q + 1.0 / Q);

        /// <summary>Doppler factor straight ahead of the motion, 1/q.</summary>
        public double ForwardD => 1.0 / Q;

        /// <summary>
        /// Doppler factor straight behind the motion; at beta = 0.6 it is 0.5, against a ForwardD
        /// of 2.
        /// </summary>
        public double RearD => Q;
    }

    /// <summary>
    /// Transformed ray direction and its Doppler factor.
    /// </summary>
    internal readonly struct OpticalRay
    {
        internal OpticalRay(OpticalVector direction, double dopplerFactor)
        {
            Direction = direction;
            DopplerFactor = dopplerFactor;
        }

        /// <summary>
        /// A unit vector whenever it is produced by RelativisticOptics.
        /// </summary>
        public OpticalVector Direction { get; }

        public double DopplerFactor { get; }
    }

    /// <summary>
    /// Angular cap on the sphere; cosine and sine of the radius are kept alongside
    /// the angle itself.
    /// </summary>
    internal readonly struct ObservedSphericalCap
    {
        internal ObservedSphericalCap(
            OpticalVector axis,
            double angularRadius,
            double cosAngularRadius,
            double sinAngularRadius)
        {
            Axis = axis;
            AngularRadius = angularRadius;
            CosAngularRadius = cosAngularRadius;
            SinAngularRadius = sinAngularRadius;
        }

        public OpticalVector Axis { get; }

        /// <summary>
        /// Radius in radians; the cosine and sine fields are computed alongside it, not derived on
        /// read.
        /// </summary>
        public double AngularRadius { get; }

        public double CosAngularRadius { get; }

        public double SinAngularRadius { get; }

        /// <summary>
        /// Two caps overlap when the angle between their axes is at most the sum of their radii.
        /// Comparing cosines works because cos decreases on [0, pi], and a sum of pi or more covers
        /// the whole sphere. Assumes unit axes. Example: radii 0.3 and 0.2 with axes 0.4 apart give
        /// cos 0.4 ≈ 0.921 ≥ cos 0.5 ≈ 0.878, so the result is true.
        /// </summary>
        internal bool IntersectsViewCone(OpticalVector coneAxis, double coneAngularRadius)
        {
            double radiusSum = AngularRadius + coneAngularRadius;
            if (radiusSum >= Math.PI)
                return true;

            return Axis.Dot(coneAxis) >= Math.Cos(radiusSum);
        }
    }

    /// <summary>
    /// Special-relativistic forward/inverse aberration and Doppler mapping.
    /// </summary>
    internal static class RelativisticOptics
    {
        /// <summary>
        /// Build an observer velocity from a velocity vector with the strict Q =
        /// sqrt((c-v)/(c+v)) guard. A finite speed at or above c is clamped to the
        /// largest representable speed below c and flagged.
        /// </summary>
        public static bool TryCreateVelocity(
            OpticalVector velocityEcl,
            out PresentationVelocity observer)
        {
            // On any false return the caller receives the rest observer.
            observer = PresentationVelocity.Rest;
            if (!IsFinite(velocityEcl))
                return false;

            // Normalise components before squaring so finite velocities near
            // double.MaxValue still classify.
            double scale = Math.Max(
                Math.Abs(velocityEcl.X),
                Math.Max(Math.Abs(velocityEcl.Y), Math.Abs(velocityEcl.Z)));
            // A zero vector is a valid rest observer, not a failure.
            if (scale == 0.0)
                return true;

            // After dividing by the largest component, the squared length lies in [1, 3], so it
            // can neither overflow nor underflow.
            OpticalVector scaled = velocityEcl / scale;
            double scaledMagnitude = Math.Sqrt(scaled.LengthSquared());
            OpticalVector direction = scaled / scaledMagnitude;
            double speed = scale * scaledMagnitude;

            const double c = PhysicsConstants.SpeedOfLight;
            // The largest double below c; any speed above it, including c itself, is clamped and
            // flagged.
            double cappedSpeed = Math.BitDecrement(c);
            double clampedSpeed = Math.Min(speed, cappedSpeed);
            bool wasConstrained = speed > cappedSpeed;
            // In the clamped case c - clampedSpeed is one ulp of c, so Q is tiny but still
            // positive.
            double cappedQ = Math.Sqrt((c - clampedSpeed) / (c + clampedSpeed));
            // Final check that nothing non-finite reaches the returned observer.
            if (!double.IsFinite(clampedSpeed) || !double.IsFinite(cappedQ) ||
                !IsFinite(direction))
                return false;

            observer = new PresentationVelocity(
                clampedSpeed, cappedQ, direction, wasConstrained);
            return true;
        }

        /// <summary>
        /// Rest-frame source direction to observed direction, with the Doppler factor.
        /// </summary>
        public static bool TryForward(
            OpticalVector restDirection,
            in PresentationVelocity observer,
            out OpticalRay ray)
        {
            ray = new OpticalRay(OpticalVector.Zero, 1.0);
            if (!IsValid(observer) || !TryNormalize(restDirection, out OpticalVector k))
                return false;
            // Exact identity path, also taken when the speed is small enough that Q rounds to 1.
            if (observer.Q == 1.0)
            {
                ray = new OpticalRay(k, 1.0);
                return true;
            }

            OpticalVector beta = observer.Direction;
            double q = observer.Q;
            double q2 = q * q;
            // For unit k and beta these equal 1 + cos(theta) and 1 - cos(theta), where theta is
            // the angle between them, computed from the vector sum and difference rather than from
            // the dot product.
            double parallel = 0.5 * (k + beta).LengthSquared();
            double perpendicular = 0.5 * (k - beta).LengthSquared();
            // Component of k perpendicular to beta, of length sin(theta).
            OpticalVector transverse = beta.Cross(k.Cross(beta));
            double denominator = parallel + q2 * perpendicular;
            // Example with Q = 0.5 (beta = 0.6) and k perpendicular to beta: both terms are 1, the
            // denominator is 1.25, and the result is 0.6 beta + 0.8 times the transverse unit. The
            // ray tilts toward the motion with cosine 0.6 and gets a Doppler factor of 1.25.
            OpticalVector unnormalizedDirection =
                (beta * (parallel - q2 * perpendicular) + transverse * (2.0 * q)) /
                denominator;
            // For k equal to beta the denominator is 2, giving 1/Q, the ForwardD value.
            double dopplerFactor = denominator / (2.0 * q);

            if (!TryNormalize(unnormalizedDirection, out OpticalVector direction) ||
                !double.IsFinite(dopplerFactor))
                return false;
            ray = new OpticalRay(direction, dopplerFactor);
            return true;
        }

        /// <summary>
        /// Observed direction back to the rest-frame source direction, with the
        /// Doppler factor.
        /// </summary>
        public static bool TryInverse(
            OpticalVector observedDirection,
            in PresentationVelocity observer,
            out OpticalRay ray)
        {
            ray = new OpticalRay(OpticalVector.Zero, 1.0);
            if (!IsValid(observer) ||
                !TryNormalize(observedDirection, out OpticalVector u))
                return false;
            if (observer.Q == 1.0)
            {
                ray = new OpticalRay(u, 1.0);
                return true;
            }

            OpticalVector beta = observer.Direction;
            double q = observer.Q;
            double q2 = q * q;
            double parallel = 0.5 * (u + beta).LengthSquared();
            double perpendicular = 0.5 * (u - beta).LengthSquared();
            OpticalVector transverse = beta.Cross(u.Cross(beta));
            // The inverse swaps the roles of the two terms. Tracing the forward example back, u =
            // 0.6 beta + 0.8 t gives terms 1.6 and 0.4 and a denominator of 0.8. That yields a
            // beta coefficient of 0, a recovered direction t, and a Doppler factor of 2Q/0.8 =
            // 1.25.
            double denominator = perpendicular + q2 * parallel;
            OpticalVector unnormalizedDirection =
                (beta * (q2 * parallel - perpendicular) + transverse * (2.0 * q)) /
                denominator;
            double dopplerFactor = 2.0 * q / denominator;

            if (!TryNormalize(unnormalizedDirection, out OpticalVector direction) ||
                !double.IsFinite(dopplerFactor))
                return false;
            ray = new OpticalRay(direction, dopplerFactor);
            return true;
        }

        /// <summary>
        /// Forward-transform a rest-frame source cap with a radius of at most pi/2
        /// into the observed cap, whose radius may grow towards pi.
        /// </summary>
        public static bool TryTransformSphericalCap(
            OpticalVector restCenterDirection,
            double restAngularRadius,
            in PresentationVelocity observer,
            out ObservedSphericalCap cap)
        {
            // cap stays default on every false return.
            cap = default;
            if (!IsValid(observer) ||
                !TryNormalize(restCenterDirection, out OpticalVector center) ||
                !double.IsFinite(restAngularRadius) ||
                restAngularRadius < 0.0 || restAngularRadius > 0.5 * Math.PI)
                return false;

            if (observer.Q == 1.0)
            {
                cap = new ObservedSphericalCap(
                    center, restAngularRadius,
                    Math.Cos(restAngularRadius), Math.Sin(restAngularRadius));
                return true;
            }

            OpticalVector beta = observer.Direction;
            double q = observer.Q;
            double q2 = q * q;
            double cosRadius = Math.Cos(restAngularRadius);
            double sinRadius = Math.Sin(restAngularRadius);
            // 1 - cos(radius), without cancellation for small radii.
            double oneMinusCos = sinRadius * sinRadius / (1.0 + cosRadius);
            double centerParallel = 0.5 * (center + beta).LengthSquared();
            double centerPerpendicular = 0.5 * (center - beta).LengthSquared();
            OpticalVector centerTransverse = beta.Cross(center.Cross(beta));

            // Shifting by 1 - cos(radius) turns these into cos(theta) + cos(radius) and
            // cos(radius) - cos(theta), theta being the angle between center and beta.
            double parallel = centerParallel - oneMinusCos;
            double perpendicular = centerPerpendicular - oneMinusCos;
            OpticalVector axisDirection =
                centerTransverse * (2.0 * q) + beta * (parallel - q2 * perpendicular);
            // With Q = 1 this gives atan2(2 sin, 2 cos) = radius and axis = center. Example with Q
            // = 0.5, center along beta and radius pi/2: cosTerm = 0.75 and sinTerm = 1, so the
            // radius becomes atan2(1, 0.75) ≈ 0.927 about beta. Centred against beta, cosTerm =
            // -0.75 and the cap grows to about 2.214 about -beta.
            double cosTerm = parallel + q2 * perpendicular;
            double sinTerm = 2.0 * q * sinRadius;
            // The hypotenuse is computed after scaling by the larger term so squaring cannot
            // overflow; it normalises the stored cosine and sine.
            double hypotScale = Math.Max(Math.Abs(cosTerm), Math.Abs(sinTerm));
            double hypot = hypotScale == 0.0
                ? 0.0
                : hypotScale * Math.Sqrt(
                    cosTerm / hypotScale * (cosTerm / hypotScale) +
                    sinTerm / hypotScale * (sinTerm / hypotScale));
            // A zero axis vector or a zero hypotenuse leaves the cap undefined, so the transform
            // fails.
            if (!TryNormalize(axisDirection, out OpticalVector axis) || !(hypot > 0.0))
                return false;

            cap = new ObservedSphericalCap(
                axis,
                Math.Atan2(sinTerm, cosTerm),
                cosTerm / hypot,
                sinTerm / hypot);
            return true;
        }

        /// <summary>
        /// Rechecks what TryCreateVelocity produces: speed in [0, c), Q in (0, 1], Q within a
        /// relative 1e-14 of the value implied by the speed, and a unit direction that must be
        /// exactly zero at rest. A default-constructed observer fails here because its Q is 0.
        /// </summary>
        private static bool IsValid(in PresentationVelocity observer)
        {
            const double c = PhysicsConstants.SpeedOfLight;
            if (!double.IsFinite(observer.Speed) || observer.Speed < 0.0 || observer.Speed >= c ||
                !double.IsFinite(observer.Q) || observer.Q <= 0.0 || observer.Q > 1.0)
                return false;
            if (observer.Speed == 0.0)
                return observer.Q == 1.0 && observer.Direction.X == 0.0 &&
                       observer.Direction.Y == 0.0 && observer.Direction.Z == 0.0;
            double expectedQ = Math.Sqrt((c - observer.Speed) / (c + observer.Speed));
            if (Math.Abs(observer.Q - expectedQ) > expectedQ * 1e-14)
                return false;
            return IsNormalizedNonZero(observer.Direction);
        }

        private static bool IsNormalizedNonZero(OpticalVector v)
        {
            return IsFinite(v) && Math.Abs(v.LengthSquared() - 1.0) <= 1e-9;
        }

        /// <summary>
        /// Scaling by the largest component lets huge and tiny finite vectors normalise without
        /// overflow or underflow. The zero vector and non-finite input return false, with unit left
        /// at zero.
        /// </summary>
        internal static bool TryNormalize(OpticalVector v, out OpticalVector unit)
        {
            unit = OpticalVector.Zero;
            if (!IsFinite(v))
                return false;
            double scale = Math.Max(Math.Abs(v.X), Math.Max(Math.Abs(v.Y), Math.Abs(v.Z)));
            if (scale == 0.0)
                return false;
            OpticalVector scaled = v / scale;
            double scaledMagnitude = Math.Sqrt(scaled.LengthSquared());
            unit = scaled / scaledMagnitude;
            return IsFinite(unit);
        }

        private static bool IsFinite(OpticalVector v)
        {
            return double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
        }
    }
}
