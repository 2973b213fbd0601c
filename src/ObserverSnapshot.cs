/*
 * Captures the main view's camera, followed vehicle, ecliptic position and velocity, frame indices
 * and the per-viewport shader uniform data in one validated step, so later code reads a single
 * consistent observer state. TryCapture is the only way to build an ObserverSnapshot. It runs a
 * fixed chain of checks and returns false with a short reason at the first check that fails,
 * leaving the snapshot null. The checks run from whether the program, viewport, renderer and
 * system exist, through view mode and camera type, then sizes and frame indices, then finite
 * physical values, and last the uniform data itself. Every property is get-only, so a snapshot
 * doesn't change after capture.
 */
using System;
using Brutal.Numerics;
using Core;
using KSA;

namespace KSARS.Visuals;

internal sealed class ObserverSnapshot
{
    public Vehicle FollowedVehicle { get; }
    public IViewport MainViewport { get; }
    public Camera MainCamera { get; }
    public double3 PositionEcl { get; }
    public double3 VelocityEcl { get; }
    /// <summary>
    /// Holds the vehicle velocity as converted by RelativisticOptics.TryCreateVelocity; capture
    /// fails if that conversion refuses it.
    /// </summary>
    public PresentationVelocity Observer { get; }
    /// <summary>
    /// Both frame indices are checked to lie in 0 to MaxFramesInFlight - 1; this one comes from the
    /// program, the global one from the caller's getter.
    /// </summary>
    public int ResourceFrameIndex { get; }
    public int GlobalFrameIndex { get; }
    public UboCameraData CameraData { get; }
    public UboLightingData LightingData { get; }
    public UboCelestialData CelestialData { get; }
    public UboVesselData VesselData { get; }
    public UboGlobalConstants Constants { get; }

    private ObserverSnapshot(Vehicle followedVehicle, IViewport mainViewport, Camera mainCamera,
        double3 positionEcl, double3 velocityEcl, PresentationVelocity observer, int resourceFrameIndex,
        int globalFrameIndex, UboCameraData cameraData, UboLightingData lightingData,
        UboCelestialData celestialData, UboVesselData vesselData, UboGlobalConstants constants)
    {
        FollowedVehicle = followedVehicle;
        MainViewport = mainViewport;
        MainCamera = mainCamera;
        PositionEcl = positionEcl;
        VelocityEcl = velocityEcl;
        Observer = observer;
        ResourceFrameIndex = resourceFrameIndex;
        GlobalFrameIndex = globalFrameIndex;
        CameraData = cameraData;
        LightingData = lightingData;
        CelestialData = celestialData;
        VesselData = vesselData;
        Constants = constants;
    }

    internal static bool TryCapture(Func<int> getGlobalFrameIndex,
        out ObserverSnapshot snapshot, out string reason)
    {
        snapshot = null;
        // Every return path below overwrites this default, and success sets "captured".
        reason = "unsupported state";
        if (getGlobalFrameIndex == null)
        {
            reason = "global frame getter missing";
            return false;
        }

        Program program = Program.Instance;
        if (program == null) { reason = "program instance unavailable"; return false; }
        IViewport mainViewport = Program.MainViewport;
        if (mainViewport == null) { reason = "main viewport unavailable"; return false; }
        Renderer renderer = Program.GetRenderer();
        if (renderer == null) { reason = "renderer unavailable"; return false; }
        if (Universe.CurrentSystem == null) { reason = "no current system"; return false; }
        if (!mainViewport.Visible) { reason = "main viewport not visible"; return false; }
        if (Program.Editor != null) { reason = "editor open"; return false; }
        if (mainViewport.Mode == CameraMode.Map) { reason = "map mode"; return false; }

        Camera camera = mainViewport.GetCamera();
        if (camera == null) { reason = "main camera unavailable"; return false; }
        if (camera.Orthographic) { reason = "orthographic camera"; return false; }

        // Any followed target that isn't a Vehicle casts to null and is rejected together with a
        // disposed vehicle.
        Vehicle followedVehicle = camera.Following as Vehicle;
        if (followedVehicle == null || followedVehicle.IsDisposed)
        {
            reason = "not following a live vehicle";
            return false;
        }
        if (mainViewport.Width <= 0 || mainViewport.Height <= 0)
        {
            reason = "invalid main viewport dimensions";
            return false;
        }
        if (camera.FramebufferSize.X <= 0 || camera.FramebufferSize.Y <= 0)
        {
            reason = "invalid camera framebuffer size";
            return false;
        }
        if (renderer.Extent.Width <= 0 || renderer.Extent.Height <= 0)
        {
            reason = "invalid renderer extent";
            return false;
        }
        // With MaxFramesInFlight = 2, only indices 0 and 1 pass; the global getter is invoked
        // once, only after every earlier check has passed.
        int frameCount = renderer.MaxFramesInFlight;
        int resourceFrameIndex = program.ResourceFrameIndex;
        if (resourceFrameIndex < 0 || resourceFrameIndex >= frameCount)
        {
            reason = "resource frame index out of range";
            return false;
        }
        int globalFrameIndex = getGlobalFrameIndex();
        if (globalFrameIndex < 0 || globalFrameIndex >= frameCount)
        {
            reason = "global shader frame out of range";
            return false;
        }

        // Position is read from the camera but velocity from the followed vehicle, and each is
        // checked for NaN or infinity before use.
        double3 positionEcl = camera.PositionEcl;
        if (!IsFinite(positionEcl)) { reason = "nonfinite observer origin"; return false; }
        double3 velocityEcl = followedVehicle.GetVelocityEcl();
        if (!IsFinite(velocityEcl)) { reason = "nonfinite observer velocity"; return false; }
        if (!RelativisticOptics.TryCreateVelocity(
                new OpticalVector(velocityEcl.X, velocityEcl.Y, velocityEcl.Z), out PresentationVelocity observer))
        {
            reason = "observer velocity unsupported";
            return false;
        }

        // Only slots 0 through 7 are accepted, and the slot is checked before any
        // GlobalShaderBindings lookup uses it.
        int shaderSlot = mainViewport.ShaderSlot;
        if (shaderSlot < 0 || shaderSlot > 7) { reason = "invalid main viewport shader slot"; return false; }
        UboCameraData cameraData = GlobalShaderBindings.CameraData(shaderSlot);
        UboLightingData lightingData = GlobalShaderBindings.LightingData(shaderSlot);
        UboCelestialData celestialData = GlobalShaderBindings.CelestialData(shaderSlot);
        UboVesselData vesselData = GlobalShaderBindings.VesselData(shaderSlot);
        UboGlobalConstants constants = GlobalShaderBindings.Constants;
        // The lighting and celestial data are passed by ref and may be rewritten here, so the
        // snapshot stores the values after this call rather than those read from the bindings.
        RelativisticSpaceRenderer.RestoreRestBodyPositions(camera, ref lightingData, ref celestialData);

        // Each matrix is checked element by element through the float4x4 overload of IsFinite.
        if (!IsFinite(cameraData.View) || !IsFinite(cameraData.Projection) ||
            !IsFinite(cameraData.InverseView) || !IsFinite(cameraData.InverseProjection) ||
            !IsFinite(cameraData.ViewProjection))
        {
            reason = "nonfinite main matrices"; return false;
        }
        // The negated comparisons, together with the finite checks, require 0 < near < far; the
        // camera's planes and the uniform planes are checked separately.
        if (!float.IsFinite(camera.NearPlane) || !float.IsFinite(camera.FarPlane) ||
            !(camera.NearPlane > 0f) || !(camera.FarPlane > camera.NearPlane))
        {
            reason = "invalid camera near/far"; return false;
        }
        if (!float.IsFinite(cameraData.NearPlane) || !float.IsFinite(cameraData.FarPlane) ||
            !(cameraData.NearPlane > 0f) || !(cameraData.FarPlane > cameraData.NearPlane))
        {
            reason = "invalid global near/far"; return false;
        }
        if (!float.IsFinite(cameraData.PbrExposure)) { reason = "nonfinite global exposure"; return false; }
        if (!float.IsFinite(cameraData.CameraPosition.X) || !float.IsFinite(cameraData.CameraPosition.Y) ||
            !float.IsFinite(cameraData.CameraPosition.Z) || !float.IsFinite(cameraData.CameraPosition.W))
        {
            reason = "nonfinite global camera position"; return false;
        }
        // A mismatch means the uniform data doesn't describe this framebuffer, for example
        // 1280x720 in the uniforms against a 1920x1080 framebuffer.
        if (cameraData.ScreenWidth != camera.FramebufferSize.X ||
            cameraData.ScreenHeight != camera.FramebufferSize.Y)
        {
            reason = "global screen size mismatch with camera framebuffer"; return false;
        }

        // The vessel data and global constants are stored without any check of their own.
        snapshot = new ObserverSnapshot(followedVehicle, mainViewport, camera, positionEcl, velocityEcl,
            observer, resourceFrameIndex, globalFrameIndex, cameraData, lightingData, celestialData,
            vesselData, constants);
        reason = "captured";
        return true;
    }

    private static bool IsFinite(double3 v) =>
        double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);

    /// <summary>
    /// The in modifier passes the matrix by read-only reference; all sixteen elements must be
    /// finite.
    /// </summary>
    private static bool IsFinite(in Brutal.Numerics.float4x4 m) =>
        float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) &&
        float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) &&
        float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) &&
        float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);
}
