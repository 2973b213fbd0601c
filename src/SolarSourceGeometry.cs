/*
 * Checks a projection and a sphere's physical radius, then stores the distance, the tangent of
 * half the field of view, and the radius, near and far planes as fractions of the distance.
 * TrySample casts a normalized ray through a screen sample at a sphere centered one unit along +Z.
 * It returns the nearest hit's distance in world units and its depth, where depth is 1 at the near
 * plane and 0 at the far plane. Any non-finite or out-of-range value makes either method return
 * false with zeroed outputs.
 */
using System;

namespace KSARS.Visuals;

// Sphere-source geometry in a perspective frustum: maps a screen sample to the
// radial distance of the nearest disc intersection and its normalized depth.
internal readonly struct SolarSourceGeometry
{
    internal SolarSourceGeometry(
        double distance,
        double tanHalfFov,
        double physicalRadiusRatio,
        double nearRatio,
        double farRatio)
    {
        Distance = distance;
        TanHalfFov = tanHalfFov;
        PhysicalRadiusRatio = physicalRadiusRatio;
        NearRatio = nearRatio;
        FarRatio = farRatio;
    }

    internal double Distance { get; }
    internal double TanHalfFov { get; }
    internal double PhysicalRadiusRatio { get; }
    internal double NearRatio { get; }
    internal double FarRatio { get; }

    // Creation is fail-closed.
    public static bool TryCreate(
        in AtlasProjection projection, double physicalRadius,
        out SolarSourceGeometry model)
    {
        // The output stays default whenever false is returned.
        model = default;
        double distance = projection.Distance;
        if (!double.IsFinite(physicalRadius) || physicalRadius <= 0d
            || !double.IsFinite(distance) || distance <= 0d)
        {
            return false;
        }

        // A radius of 1 at distance 10 gives 0.1 and is accepted; 0.25 or more is rejected.
        double radiusRatio = physicalRadius / distance;
        if (!double.IsFinite(radiusRatio) || radiusRatio <= 0d
            || radiusRatio >= 0.25)
        {
            return false;
        }

        double tanHalfFov = projection.TanHalfFov;
        if (!double.IsFinite(tanHalfFov) || tanHalfFov <= 0d)
        {
            return false;
        }

        double near = projection.Near;
        double far = projection.Far;
        // Near must lie in front of the sphere's closest point and far beyond its farthest, so
        // every disc hit falls inside the depth range.
        if (!double.IsFinite(near) || near <= 0d
            || near >= distance - physicalRadius
            || !double.IsFinite(far) || far <= distance + physicalRadius)
        {
            return false;
        }

        double nearRatio = near / distance;
        double farRatio = far / distance;
        if (!double.IsFinite(nearRatio) || nearRatio <= 0d
            || !double.IsFinite(farRatio) || farRatio <= nearRatio)
        {
            return false;
        }

        model = new SolarSourceGeometry(
            distance,
            tanHalfFov,
            radiusRatio,
            nearRatio,
            farRatio);
        return true;
    }

    internal bool TrySample(
        double u, double v, double radiusScale,
        out double radial, out double depth)
    {
        radial = 0d;
        depth = 0d;
        if (!double.IsFinite(u) || u < 0d || u > 1d
            || !double.IsFinite(v) || v < 0d || v > 1d
            || !double.IsFinite(radiusScale) || radiusScale <= 0d
            || radiusScale > 4d)
        {
            return false;
        }

        // Scale 4 on a ratio just under 0.25 approaches 1. The check below keeps the scaled sphere
        // from reaching the observer.
        double effectiveRadiusRatio =
            PhysicalRadiusRatio * radiusScale;
        if (!double.IsFinite(effectiveRadiusRatio)
            || effectiveRadiusRatio <= 0d
            || effectiveRadiusRatio >= 1d)
        {
            return false;
        }

        // The screen center u = v = 0.5 gives the ray (0, 0, 1), straight at the sphere center.
        var ray = new OpticalVector(
            (2d * u - 1d) * TanHalfFov,
            (2d * v - 1d) * TanHalfFov,
            1d);
        if (!RelativisticOptics.TryNormalize(ray, out ray))
        {
            return false;
        }

        double discriminant =
            effectiveRadiusRatio * effectiveRadiusRatio
            - (ray.X * ray.X + ray.Y * ray.Y);
        if (!double.IsFinite(discriminant) || discriminant < 0d)
        {
            return false;
        }

        // For ray (0, 0, 1) with ratio 0.1, the discriminant is 0.01 and rootGap is 0.9, so radial
        // is 0.9 * Distance. nearestFactor is the hit's view z, here 0.9. With near 0.1 and far 2,
        // depth is (0.2 / 0.9 - 0.1) / 1.9 ≈ 0.064.
        double rootGap = ray.Z - Math.Sqrt(discriminant);
        double nearestFactor = rootGap * ray.Z;
        double relativeDepth =
            (NearRatio * FarRatio / nearestFactor - NearRatio)
            / (FarRatio - NearRatio);
        double radialDistance = Distance * rootGap;
        if (!double.IsFinite(rootGap) || rootGap <= 0d
            || !double.IsFinite(nearestFactor) || nearestFactor <= 0d
            || !double.IsFinite(relativeDepth) || relativeDepth <= 0d
            || relativeDepth > 1d
            || !double.IsFinite(radialDistance) || radialDistance <= 0d)
        {
            return false;
        }

        radial = radialDistance;
        depth = relativeDepth;
        return true;
    }
}
