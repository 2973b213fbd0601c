/*
 * Projects the sun's disk into screen space as seen by a moving observer. TryCreate checks the
 * view basis, field of view, image size and sun radius, then maps the source direction and the
 * disk's angular cap through RelativisticOptics. It turns the results into a pixel radius, a glow
 * radius and a normalized screen anchor. Any non-finite or out-of-range input or result makes it
 * return false, leaving the default projection.
 */
using System;
using Brutal.Numerics;

namespace KSARS.Visuals {
  // Immutable screen projection of the observed solar disk and its glow.
  internal readonly struct SolarGlareProjection {
    private SolarGlareProjection(OpticalVector observedCenter, double observedAngularRadius,
        double screenX, double screenY, double sunRadiusPixels, double glowRadiusPixels,
        double sunDot, double sourceDoppler, bool isUnityVelocity, bool anchorSupported) {
      ObservedCenter = observedCenter;
      ObservedAngularRadius = observedAngularRadius;
      ScreenX = screenX;
      ScreenY = screenY;
      SunRadiusPixels = sunRadiusPixels;
      GlowRadiusPixels = glowRadiusPixels;
      SunDot = sunDot;
      SourceDoppler = sourceDoppler;
      IsUnityVelocity = isUnityVelocity;
      AnchorSupported = anchorSupported;
    }

    public OpticalVector ObservedCenter { get; }
    public double ObservedAngularRadius { get; }
    public double ScreenX { get; }
    public double ScreenY { get; }
    public double SunRadiusPixels { get; }
    public double GlowRadiusPixels { get; }
    public double SunDot { get; }
    public double SourceDoppler { get; }
    public bool IsUnityVelocity { get; }
    public bool AnchorSupported { get; }
    /// <summary>
    /// Brightness scales with the cube of the Doppler factor; for example, D = 1.1 gives about
    /// 1.331.
    /// </summary>
    public double BrightnessScale => SourceDoppler * SourceDoppler * SourceDoppler;

    internal static bool TryCreate(in AtlasProjection source, double physicalRadius,
        in PresentationVelocity observer,
        OpticalVector viewForward, OpticalVector viewRight, OpticalVector viewUp,
        double verticalFov, int width, int height, out SolarGlareProjection projection) {
      projection = default;
      if (width <= 0 || height <= 0) return false;
      if (!double.IsFinite(verticalFov) || verticalFov <= 0d || verticalFov >= Math.PI) {
        return false;
      }
      double tanHalf = Math.Tan(verticalFov * 0.5);
      double aspect = (double)width / height;
      if (!double.IsFinite(tanHalf) || tanHalf <= 0d || !double.IsFinite(aspect)
          || !(aspect > 0d)) {
        return false;
      }
      // Each basis vector must normalize, and each pair must be orthogonal within 1e-6.
      if (!RelativisticOptics.TryNormalize(viewForward, out OpticalVector forward)
          || !RelativisticOptics.TryNormalize(viewRight, out OpticalVector viewRightN)
          || !RelativisticOptics.TryNormalize(viewUp, out OpticalVector viewUpN)
          || Math.Abs(forward.Dot(viewRightN)) > 1e-6
          || Math.Abs(forward.Dot(viewUpN)) > 1e-6
          || Math.Abs(viewRightN.Dot(viewUpN)) > 1e-6) {
        return false;
      }
      // For an orthonormal basis the triple product is ±1; taking the absolute value accepts
      // either handedness.
      double determinant = viewRightN.Cross(viewUpN).Dot(forward);
      if (!double.IsFinite(determinant) || Math.Abs(determinant) < 0.999999) {
        return false;
      }
      if (!double.IsFinite(physicalRadius) || physicalRadius <= 0d
          || !double.IsFinite(source.Distance) || source.Distance <= 0d) {
        return false;
      }
      double radiusRatio = physicalRadius / source.Distance;
      // Asin below needs a ratio of at most 1; the tighter 0.25 limit caps the true angular radius
      // at about 14.5 degrees.
      if (!double.IsFinite(radiusRatio) || radiusRatio <= 0d
          || radiusRatio >= 0.25) {
        return false;
      }
      if (!RelativisticOptics.TryForward(source.Forward, observer,
            out OpticalRay observedCenter)) return false;
      if (!RelativisticOptics.TryTransformSphericalCap(source.Forward,
            Math.Asin(radiusRatio), observer, out ObservedSphericalCap cap)
          || !double.IsFinite(cap.AngularRadius)
          || cap.AngularRadius < 0d || cap.AngularRadius >= Math.PI) {
        return false;
      }
      // The physical disk uses its true angular extent.  The wider halo is presentation
      // only.
      double sunRadius = Math.Max(0.5 * height * Math.Sin(cap.AngularRadius) / tanHalf, 4d);
      // The glow is 50 times the disk radius with a 100 px minimum, so the 5 px disk above gets
      // 250 px.
      double glowRadius = Math.Max(sunRadius * 50d, 100d);
      OpticalVector observedDirection = observedCenter.Direction;
      // Only a front-hemisphere cap gets a screen anchor; otherwise a neutral, finite
      // coordinate is kept rather than clamping to an edge position.
      double sunDot = Math.Clamp(forward.Dot(observedDirection), 0d, 1d);
      double doppler = observedCenter.DopplerFactor;
      // Computed only to reject a Doppler factor whose cube overflows; BrightnessScale recomputes
      // the same value.
      double opticalScale = doppler * doppler * doppler;
      if (!double.IsFinite(sunRadius) || !double.IsFinite(glowRadius)
          || !double.IsFinite(sunDot) || !double.IsFinite(doppler)
          || !double.IsFinite(opticalScale)) return false;
      double forwardDot = forward.Dot(observedDirection);
      double rightDot = viewRightN.Dot(observedDirection);
      double upDot = viewUpN.Dot(observedDirection);
      double screenX = 0.5;
      double screenY = 0.5;
      bool anchorSupported = false;
      // A perspective projection to [0,1] with y pointing down. A direction whose rightDot equals
      // forwardDot*tanHalf*aspect lands at x = 1, the right edge. Caps reaching 90 degrees or more
      // keep the centered fallback with AnchorSupported false.
      if (forwardDot > 0d && cap.AngularRadius < 0.5 * Math.PI) {
        double anchorX = 0.5d * (1d + rightDot / (forwardDot * tanHalf * aspect));
        double anchorY = 0.5d * (1d - upDot / (forwardDot * tanHalf));
        if (double.IsFinite(anchorX) && double.IsFinite(anchorY)) {
          screenX = anchorX;
          screenY = anchorY;
          anchorSupported = true;
        }
      }
      projection = new SolarGlareProjection(observedDirection, cap.AngularRadius,
        screenX, screenY, sunRadius, glowRadius,
        sunDot, doppler, observer.Q == 1d, anchorSupported);
      return true;
    }
  }
}
