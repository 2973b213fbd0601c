/*
 * Provides a counter that limits how many queued captures may be consumed, conversions from view
 * directions and clip coordinates to angles and texture coordinates, and a routine that disposes a
 * batch of resources while collecting every failure.
 */
using System;
using System.Collections.Generic;

namespace KSARS.Visuals;

internal sealed class ProbeCaptureGeneration
{
    internal const int MaxGenerations = 3;

    internal int Generation { get; private set; }
    internal bool Queued { get; private set; }
    /// <summary>
    /// Starting from 0, two successful consumes raise Generation to 2; after that the budget is
    /// exhausted and TryQueue refuses further requests.
    /// </summary>
    internal bool BudgetExhausted => Generation + 1 >= MaxGenerations;

    internal bool TryQueue()
    {
        if (BudgetExhausted) return false;
        Queued = true;
        return true;
    }

    internal bool TryConsume(bool hasValidSnapshot)
    {
        // Without a valid snapshot the request stays queued for a later call; the checked
        // increment throws on int overflow.
        if (!Queued || !hasValidSnapshot) return false;
        Queued = false;
        if (BudgetExhausted) return false;
        checked { Generation++; }
        return true;
    }

    internal void Reset()
    {
        Generation = 0;
        Queued = false;
    }
}

internal static class ProbeAxisProjection
{
    private const double RadiansToDegrees = 180.0 / Math.PI;

    internal static bool TryGetViewAngles(
        OpticalVector viewDirection, out double yawDegrees, out double pitchDegrees)
    {
        yawDegrees = 0.0;
        pitchDegrees = 0.0;
        if (!RelativisticOptics.TryNormalize(viewDirection, out OpticalVector n)) return false;
        // In OpenGL-style view space, yaw is positive toward local +X and negative toward local -X.
        // Pitch is positive toward local +Y and negative toward local -Y.
        yawDegrees = Math.Atan2(n.X, -n.Z) * RadiansToDegrees;
        // Pitch is elevation above the XZ plane, from -90 to 90. For example, (0, 0, -1) gives yaw
        // 0 and pitch 0, and (1, 0, 0) gives yaw 90.
        pitchDegrees = Math.Atan2(n.Y, Math.Sqrt(n.X * n.X + n.Z * n.Z)) * RadiansToDegrees;
        return true;
    }

    internal static bool TryGetUv(double clipX, double clipY, double clipW, out double u, out double v)
    {
        u = 0.0;
        v = 0.0;
        // A clipW of zero or below is rejected before the divide, which excludes points at or
        // behind the camera plane.
        if (!double.IsFinite(clipX) || !double.IsFinite(clipY) || !double.IsFinite(clipW) || clipW <= 0.0)
        {
            return false;
        }

        // Normalized device coordinates from -1 to 1 map to 0 to 1, so the clip point (0, 0, w)
        // gives u = v = 0.5.
        u = 0.5 * (clipX / clipW + 1.0);
        v = 0.5 * (clipY / clipW + 1.0);
        return double.IsFinite(u) && double.IsFinite(v);
    }

    internal static bool TryAngleDegrees(OpticalVector a, OpticalVector b, out double degrees)
    {
        degrees = 0.0;
        if (!RelativisticOptics.TryNormalize(a, out OpticalVector x) ||
            !RelativisticOptics.TryNormalize(b, out OpticalVector y))
        {
            return false;
        }

        // The clamp keeps rounding just outside ±1 from making Acos return NaN.
        degrees = Math.Acos(Math.Clamp(x.Dot(y), -1.0, 1.0)) * RadiansToDegrees;
        return double.IsFinite(degrees);
    }
}

internal static class FrameResourceRetirement
{
    internal static bool TryRetireAfterIdle(
        IEnumerable<IDisposable> resources, out AggregateException error)
    {
        List<Exception> failures = null;
        // Every resource is disposed even after an earlier one throws; a null entry throws inside
        // the try and is collected too.
        foreach (IDisposable resource in resources)
        {
            try
            {
                resource.Dispose();
            }
            catch (Exception ex)
            {
                (failures ??= new List<Exception>()).Add(ex);
            }
        }

        // The AggregateException lists failures in enumeration order, and it is null only when
        // every dispose succeeded.
        error = failures == null ? null : new AggregateException(failures);
        return error == null;
    }
}
