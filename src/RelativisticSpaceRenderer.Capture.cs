/*
 * Records offscreen captures of celestial bodies and the sun into command buffers and registers
 * each result as an ImGui texture, then composites the recorded body tiles for the observer. Each
 * call to TrySelectAndCapture adds at most one new static-celestial capture to s_captures, up to
 * MaxCaptures. The solar path runs as a chain: the raw capture, then coverage, then depth
 * inspection, and each stage starts only after the one before it succeeds. Resources are kept in
 * the static capture fields and archive lists rather than disposed, and status strings record why
 * each stage stopped. Before a composite is recorded, the command buffer is matched to a renderer
 * sync slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSA.Rendering;

namespace KSARS.Visuals;

internal static partial class RelativisticSpaceRenderer
{
    /// <summary>
    /// Returns true only after recording one new capture. At each rejection s_lastCandidateReason
    /// is overwritten, so after a failed pass it holds the reason for the last body examined.
    /// </summary>
    private static bool TrySelectAndCapture(ObserverSnapshot snapshot, CommandBuffer commandBuffer)
    {
        var nearbyBody = snapshot.MainCamera.GetEffectiveNearbyCelestial();
        var renderer = Program.GetRenderer();
        var textureStreamer = Program.GetPlanetRenderer()?.TextureStreamer;
        if (renderer == null || textureStreamer == null)
        {
            s_lastCandidateReason = "renderer or texture streamer unavailable";
            return false;
        }
        // The main view cone gives the forward axis and corner used to decide whether each
        // candidate falls inside the observed view.
        if (!TryComputeMainViewCone(snapshot, out var mainForward, out var viewCorner, out var viewReason))
        {
            s_lastCandidateReason = viewReason;
            return false;
        }
        s_lastCandidateReason = "no eligible source candidate";
        var observer = snapshot.Observer;
        foreach (var body in KSA.Universe.CurrentSystem.All.OfType<StaticCelestial>())
        {
            // The cap is checked before the per-body work, so once s_captures is full no further
            // body is evaluated.
            if (s_captures.Count >= MaxCaptures) break;
            // Skipping bodies that already have a capture means repeated calls pick different
            // bodies until the cap is reached.
            if (body == nearbyBody || s_captures.Any(capture => capture.Body == body)) continue;
            if (!TryBuildSourceCandidate(snapshot, observer, textureStreamer, mainForward, viewCorner, body, requireNativeSpherePixels: false, out var candidate, out var candidateReason, out _))
            {
                s_lastCandidateReason = candidateReason;
                continue;
            }
            if (!candidate.IsObservedVisible)
            {
                s_lastCandidateReason = $"{body.Id}: supported source outside observed view";
                continue;
            }
            // Both start as null so the catch block can dispose whichever object was built before
            // the throw. Unlike the solar path, a failure here is rethrown wrapped instead of
            // disabling the body probe.
            ObjectCaptureContext? context = null;
            NativeCelestialCaptureAdapter? adapter = null;
            try
            {
                // The generation and the current capture count go into the resource name, so each
                // capture in a generation gets a distinct label.
                context = new ObjectCaptureContext(renderer, SourceTileSize, $"KSARS_SourceProbe_G{s_captureGeneration.Generation}_{s_captures.Count}", candidate.Camera, snapshot.LightingData, snapshot.CelestialData, snapshot.VesselData, snapshot.Constants, candidate.Material);
                adapter = new NativeCelestialCaptureAdapter(renderer, context);
            }
            catch (Exception error)
            {
                adapter?.Dispose();
                context?.Dispose();
                throw new InvalidOperationException($"source probe unsupported: source resource creation failed for {body.Id}: {error.Message}", error);
            }
            // The capture joins s_captures with Recorded false before recording starts. If Record
            // or AddTexture throws, the entry stays tracked, and TryRecordComposite skips it
            // because Recorded is still false.
            var capture = new ProbeCapture { Context = context, Adapter = adapter, Body = candidate.Body, BodyId = candidate.BodyId, Snapshot = snapshot, Projection = candidate.Projection, Recorded = false, TextureRegistered = false, HeightFallback = candidate.HeightFallback };
            s_captures.Add(capture);
            adapter.Record(commandBuffer, context, candidate.DrawData);
            var backend = KSA.ImGuiBackend.Vulkan;
            var sourceImage = context.Target.ColorImage ?? throw new InvalidOperationException("source capture target has no color image");
            capture.Backend = backend;
            // The texture is registered with ShaderReadOnlyOptimal layout, so ImGui samples the
            // color target expecting that layout.
            capture.Texture = backend.AddTexture(Program.LinearClampedSampler, sourceImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
            capture.TextureRegistered = true;
            capture.Recorded = true;
            var origin = snapshot.PositionEcl;
            // The logged source FOV is 2·atan(TanHalfFov); a TanHalfFov of 1.0 logs 1.5708rad.
            Console.WriteLine($"KSARS: source probe recorded capture {s_captures.Count}/2 body={capture.BodyId} observer={snapshot.FollowedVehicle!.Id} origin=({origin.X:F0},{origin.Y:F0},{origin.Z:F0}) resourceFrame={snapshot.ResourceFrameIndex} globalFrame={snapshot.GlobalFrameIndex} nativeCameraFrame={snapshot.CameraData.Frame} sourceFov={(2.0 * Math.Atan(candidate.Projection.TanHalfFov)).ToString("G6")}rad heightFallback={capture.HeightFallback} formats=R32G32B32A32SFloat/D32SFloat viewportSlots={ViewportRegistry.Views.Length} commands-only; GPU output unverified");
            s_lastCandidateReason = "captured";
            return true;
        }
        return false;
    }

    /// <summary>
    /// Moves the current body and solar captures into the archive lists instead of disposing them.
    /// This frees the live slots for the next generation while the old resources stay reachable for
    /// later teardown.
    /// </summary>
    private static void ArchiveFrozenSources()
    {
        s_captureArchive.AddRange(s_captures);
        s_captures.Clear();
        if (s_solarCapture != null)
        {
            s_solarArchive.Add(s_solarCapture);
            s_solarCapture = null;
            // Resetting all three solar statuses matches the cleared s_solarCapture, so the UI
            // does not show results from the archived generation.
            s_solarStatus = "solar probe not recorded";
            s_solarCoverageStatus = "solar coverage probe not recorded";
            s_solarDepthInspectionStatus = "solar depth inspection not recorded";
        }
        s_lastCandidateReason = "no candidate evaluated";
        Console.WriteLine($"KSARS: source probe recapture requested; generation {s_captureGeneration.Generation + 1}/3 begins, {s_captureArchive.Count} body + {s_solarArchive.Count} solar frozen capture(s) archived until verified-idle teardown");
    }

    /// <summary>
    /// Records the sun once per generation. "Waiting" returns leave s_solarFailed false, so the
    /// next frame retries. A radius mismatch, a resource failure or a record failure sets
    /// s_solarFailed, and the probe then stays off.
    /// </summary>
    private static void TryRecordSolarSource(ObserverSnapshot snapshot, CommandBuffer commandBuffer)
    {
        if (s_solarFailed || s_solarCapture != null) return;
        var sun = KSA.Universe.WorldSun;
        if (sun == null || !double.IsFinite(sun.MeanRadius) || sun.MeanRadius <= 0.0) { s_solarStatus = "solar probe waiting: no live world sun"; return; }
        // The position is relative to the main camera, so the projection and the model matrix
        // below are camera-centred.
        var center = sun.GetPositionEcl() - snapshot.MainCamera.PositionEcl;
        if (!IsFinite(center)) { s_solarStatus = $"solar probe waiting: {sun.Id} nonfinite relative position"; return; }
        var visualRadius = 4.0 * sun.MeanRadius;
        // Written as !(length > radius), the test also rejects a NaN length. For example, a
        // MeanRadius of 7e8 m gives an envelope of 2.8e9 m, and a centre 1.5e11 m away passes.
        if (!(center.Length() > visualRadius)) { s_solarStatus = $"solar probe waiting: {sun.Id} observer inside 4R envelope"; return; }
        // The lighting data's float SunRadius must equal the world sun's MeanRadius cast to float
        // exactly; any difference disables the probe instead of waiting.
        if (!float.IsFinite(snapshot.LightingData.SunRadius) || snapshot.LightingData.SunRadius <= 0f || snapshot.LightingData.SunRadius != (float)sun.MeanRadius)
        {
            s_solarFailed = true;
            s_solarStatus = $"solar probe disabled: global SunRadius {snapshot.LightingData.SunRadius} does not match world sun {sun.Id} MeanRadius {sun.MeanRadius}; resources retained for teardown";
            Console.WriteLine("KSARS: " + s_solarStatus);
            return;
        }
        var sunCenter = new OpticalVector(center.X, center.Y, center.Z);
        if (!AtlasProjection.TryCreate(sunCenter, visualRadius, SourceTileSize, SourceGuardPixels, out var projection)) { s_solarStatus = $"solar probe waiting: {sun.Id} projection unsupported"; return; }
        if (!TryCreateSourceCamera(snapshot, projection, out var camera, out var cameraReason)) { s_solarStatus = $"solar probe waiting: {sun.Id} {cameraReason}"; return; }
        // The model matrix scales by the 4R visual radius and translates to the camera-relative
        // sun centre, narrowed to float.
        var model = float4x4.CreateScale((float)visualRadius) * float4x4.CreateTranslation(new float3((float)center.X, (float)center.Y, (float)center.Z));
        if (!IsFinite(in model)) { s_solarStatus = $"solar probe waiting: {sun.Id} nonfinite world matrix"; return; }
        var ubo = new MeshRenderTechnique.Ubo { view = camera.View, proj = camera.Projection, time = camera.Time, exposure = camera.PbrExposure };
        var instance = new InstanceData { data = float4.Zero, model = model };
        var renderer = Program.GetRenderer();
        if (renderer == null) { s_solarStatus = "solar probe waiting: renderer unavailable"; return; }
        ObjectCaptureContext? context = null;
        NativeSolarCaptureAdapter? adapter = null;
        SolarProbeCapture capture;
        try
        {
            // A default DistantSphereMaterialData is passed because the solar adapter receives its
            // per-draw data from the UBO and instance at record time.
            context = new ObjectCaptureContext(renderer, SourceTileSize, $"KSARS_SolarProbe_G{s_captureGeneration.Generation}", camera, snapshot.LightingData, snapshot.CelestialData, snapshot.VesselData, snapshot.Constants, default(DistantSphereMaterialData));
            adapter = new NativeSolarCaptureAdapter(renderer, context);
        }
        catch (Exception error)
        {
            adapter?.Dispose();
            context?.Dispose();
            s_solarFailed = true;
            s_solarStatus = $"solar probe disabled: source resource creation failed for {sun.Id} ({error.GetType().Name}: {error.Message}); body probes continue";
            Console.WriteLine("KSARS: " + s_solarStatus);
            return;
        }
        // The capture is stored before recording so its context and adapter stay reachable for
        // teardown if recording fails.
        capture = new SolarProbeCapture { Context = context, Adapter = adapter, Sun = sun, SunId = sun.Id, SunRadius = sun.MeanRadius, Snapshot = snapshot, Projection = projection, Recorded = false, TextureRegistered = false };
        s_solarCapture = capture;
        try
        {
            adapter.Record(commandBuffer, context, in ubo, in instance);
            var backend = KSA.ImGuiBackend.Vulkan;
            var sourceImage = context.Target.ColorImage ?? throw new InvalidOperationException("solar capture target has no color image");
            capture.Backend = backend;
            capture.Texture = backend.AddTexture(Program.LinearClampedSampler, sourceImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
            capture.TextureRegistered = true;
            capture.Recorded = true;
        }
        catch (Exception error)
        {
            s_solarFailed = true;
            s_solarStatus = $"solar probe disabled: record or registration failed for {sun.Id} ({error.GetType().Name}: {error.Message}); frozen resources retained for teardown";
            Console.WriteLine("KSARS: " + s_solarStatus);
            // The exception is rethrown only when the adapter could not restore its recording
            // state. Otherwise the probe is disabled and the frame continues.
            if (!adapter.RecordingRecovered) throw;
            return;
        }
        var origin = snapshot.PositionEcl;
        s_solarStatus = $"solar probe recorded star={capture.SunId} observer={snapshot.FollowedVehicle!.Id} origin=({origin.X:F0},{origin.Y:F0},{origin.Z:F0}) nativeFrame={snapshot.CameraData.Frame} resourceFrame={snapshot.ResourceFrameIndex} mesh=4*MeanRadius procedural=2.75*R physical={sun.MeanRadius:F0}m; raw solar color/corona alpha only, no depth/opaque/calibration claim; commands only, GPU output unverified";
        Console.WriteLine("KSARS: " + s_solarStatus);
        // Coverage is attempted only after the raw capture has recorded and registered its
        // texture.
        TryRecordSolarCoverage(capture, renderer, commandBuffer);
    }

    /// <summary>
    /// Builds physical-radius geometry from the stored projection. When the geometry is rejected,
    /// it returns and leaves the raw capture in place.
    /// </summary>
    private static void TryRecordSolarCoverage(SolarProbeCapture capture, Core.Renderer renderer, CommandBuffer commandBuffer)
    {
        if (!SolarSourceGeometry.TryCreate(capture.Projection, capture.SunRadius, out var model))
        {
            s_solarCoverageStatus = $"solar coverage probe unsupported for {capture.SunId}: modeled physical-R geometry rejected (distance {capture.Projection.Distance:F0}m radius {capture.SunRadius:F0}m); raw solar capture retained";
            Console.WriteLine("KSARS: " + s_solarCoverageStatus);
            return;
        }
        try
        {
            // The coverage probe is created only once per capture and reused, and it is the probe
            // whose depth image the depth inspection samples.
            capture.Coverage ??= new SolarCoverageProbe(renderer);
            capture.Coverage.Record(commandBuffer, in model);
            capture.Coverage.RegisterPreviewTexture();
            s_solarCoverageStatus = $"solar coverage probe recorded star={capture.SunId} nativeFrame={capture.Snapshot.CameraData.Frame} resourceFrame={capture.Snapshot.ResourceFrameIndex}: modeled physical R coverage/depth; nominal 2.75R/4R comparison; not native alpha/opaque/calibration acceptance; commands only, GPU output unverified";
            Console.WriteLine("KSARS: " + s_solarCoverageStatus);
        }
        catch (Exception error)
        {
            s_solarCoverageStatus = $"solar coverage probe record failed for {capture.SunId} ({error.GetType().Name}: {error.Message}); raw solar capture retained; body paths continue";
            Console.WriteLine("KSARS: " + s_solarCoverageStatus);
            // A failure from the constructor (Coverage still null) or from a recovered recording
            // is absorbed. Only a coverage probe that left its recording unbalanced aborts the
            // frame.
            if (capture.Coverage is not null && !capture.Coverage.RecordingRecovered) throw;
        }
        // Depth inspection reads the coverage depth image, so it runs only when the coverage
        // recording recovered and its preview texture was registered.
        if (capture.Coverage is { RecordingRecovered: true, TextureRegistered: true })
            TryRecordSolarDepthInspection(capture, renderer, commandBuffer, in model);
    }

    private static void TryRecordSolarDepthInspection(SolarProbeCapture capture, Core.Renderer renderer, CommandBuffer commandBuffer, in SolarSourceGeometry model)
    {
        try
        {
            // The coverage DepthImage is bound when the inspection probe is first created; later
            // calls reuse that probe.
            capture.DepthInspection ??= new SolarDepthInspectionProbe(renderer, capture.Coverage!.DepthImage);
            capture.DepthInspection.Record(commandBuffer, in model);
            capture.DepthInspection.RegisterPreviewTexture();
            s_solarDepthInspectionStatus = $"solar depth inspection recorded star={capture.SunId} nativeFrame={capture.Snapshot.CameraData.Frame} resourceFrame={capture.Snapshot.ResourceFrameIndex}: sampled owned D32 coverage attachment; three-pane actual/expected comparison, gain x1000 display only; commands recorded, no CPU readback; GPU depth acceptance pending";
            Console.WriteLine("KSARS: " + s_solarDepthInspectionStatus);
        }
        catch (Exception error)
        {
            s_solarDepthInspectionStatus = $"solar depth inspection failed for {capture.SunId} ({error.GetType().Name}: {error.Message}); raw/coverage captures retained; body paths continue";
            Console.WriteLine("KSARS: " + s_solarDepthInspectionStatus);
            if (capture.DepthInspection is not null && !capture.DepthInspection.RecordingRecovered) throw;
        }
    }

    /// <summary>
    /// Without the beta override, this returns the snapshot observer with beta = speed / c. With
    /// the override, it keeps a direction and replaces the speed with the override beta × c.
    /// </summary>
    private static PresentationVelocity EffectiveObserver(ObserverSnapshot snapshot)
    {
        if (!s_betaOverrideEnabled)
        {
            s_overrideUsedCameraDirection = false;
            s_effectiveBeta = snapshot.Observer.Speed / PhysicsConstants.SpeedOfLight;
            return snapshot.Observer;
        }
        var velocity = snapshot.VelocityEcl;
        OpticalVector direction;
        // A squared velocity threshold of 1e-6 means speeds up to 1e-3 m/s count as stationary.
        // The direction then falls back to camera forward.
        if (velocity.X * velocity.X + velocity.Y * velocity.Y + velocity.Z * velocity.Z > 1e-06 && snapshot.Observer.Speed > 0.0)
        {
            direction = snapshot.Observer.Direction;
            s_overrideUsedCameraDirection = false;
        }
        else
        {
            // View-space forward is taken as −Z, and w = 0 makes InverseView rotate it without
            // applying the camera translation.
            var forward = float4.Transform(new float4(0f, 0f, -1f, 0f), snapshot.CameraData.InverseView);
            direction = new OpticalVector(forward.X, forward.Y, forward.Z);
            s_overrideUsedCameraDirection = true;
        }
        // The upper clamp keeps beta below 1, so the requested speed never reaches c. For example,
        // an override of 0.5 asks for 0.5c along the chosen direction.
        var beta = Math.Clamp(s_betaOverride, 0.0, 0.999999999999999);
        if (RelativisticOptics.TryCreateVelocity(direction * (beta * PhysicsConstants.SpeedOfLight), out var observer))
        {
            s_effectiveBeta = beta;
            return observer;
        }
        // If the velocity cannot be built, the unmodified observer is used and the reported beta
        // reverts to the real value.
        s_effectiveBeta = snapshot.Observer.Speed / PhysicsConstants.SpeedOfLight;
        return snapshot.Observer;
    }

    /// <summary>
    /// Builds a single diagnostic string comparing the effective observer axis with the view and
    /// with the controlled vehicle's navball velocity marker.
    /// </summary>
    private static void UpdateAxisDiagnostic(ObserverSnapshot snapshot, in PresentationVelocity observer)
    {
        var controlled = Program.ControlledVehicle;
        var observerForward = observer.Direction;
        // A Q of exactly 1 is treated as the observer being at rest, and the axis angles and UV
        // are then reported as undefined.
        var observerDefined = observer.Q != 1.0 && observerForward.LengthSquared() > 0.0;
        var observerAngles = "effective axis undefined (observer at rest)";
        var axisUv = "n/a";
        if (observerDefined)
        {
            // Using w = 0 makes the direction transform as a vector, so the camera translation
            // does not shift the axis.
            var worldDirection = new float4((float)observerForward.X, (float)observerForward.Y, (float)observerForward.Z, 0f);
            var viewSpaceDirection = float4.Transform(worldDirection, snapshot.CameraData.View);
            observerAngles = ProbeAxisProjection.TryGetViewAngles(new OpticalVector(viewSpaceDirection.X, viewSpaceDirection.Y, viewSpaceDirection.Z), out var viewYaw, out var viewPitch) ? $"viewYaw={viewYaw:F2}deg viewPitch={viewPitch:F2}deg" : "view direction nonfinite";
            var clip = float4.Transform(worldDirection, snapshot.CameraData.ViewProjection);
            // TryGetUv works on clip x, y and w. When it fails, the axis is reported as "behind"
            // the camera.
            axisUv = ProbeAxisProjection.TryGetUv(clip.X, clip.Y, clip.W, out var axisU, out var axisV) ? $"axisUv=({axisU:F3},{axisV:F3})" : "axisUv=behind";
        }
        var observerSource = s_betaOverrideEnabled && s_overrideUsedCameraDirection ? "camera forward" : "velocity";
        string marker;
        if (controlled is null)
        {
            marker = "navball marker unavailable (no controlled vehicle)";
        }
        else
        {
            var controlledFrame = controlled.NavBallData.Frame.ToPlayerString();
            var controlledParent = controlled.Parent?.Id ?? "none";
            if (!controlled.NavBallMarkerData.VelocityValid)
            {
                marker = $"navball marker invalid frame={controlledFrame} controlledParent={controlledParent}";
            }
            else if (controlled.Parent is null)
            {
                marker = $"navball marker unavailable (controlled parent missing) frame={controlledFrame}";
            }
            else if (!observerDefined)
            {
                marker = $"navball parent-relative marker frame={controlledFrame} controlledParent={controlledParent} markerVsObserver=axis-undefined";
            }
            else
            {
                // The marker direction is converted from the helm frame into the CCE frame through
                // GetHelm2Cce before its angle to the observer axis is measured.
                var markerCce = Double3Ex.Transform(controlled.NavBallMarkerData.VelocityDirHelm, controlled.GetHelm2Cce());
                marker = ProbeAxisProjection.TryAngleDegrees(observerForward, new OpticalVector(markerCce.X, markerCce.Y, markerCce.Z), out var degrees) ? $"navball parent-relative marker frame={controlledFrame} controlledParent={controlledParent} markerVsObserver={degrees:F2}deg" : $"navball parent-relative marker frame={controlledFrame} controlledParent={controlledParent} markerVsObserver=nonfinite";
            }
            // The controlled vehicle can differ from the followed observer, so the marker may
            // describe a different vessel.
            if (controlled != snapshot.FollowedVehicle) marker += " (controlled != followed)";
        }
        s_axisDiagnostic = $"axis diag | observer={snapshot.FollowedVehicle!.Id} controlled={controlled?.Id ?? "none"} " +
            $"nativeFrame={snapshot.CameraData.Frame} " +
            $"parent={snapshot.FollowedVehicle.Parent?.Id ?? "none"} observerFrame=ECL/star-relative " +
            $"eclSpeed={snapshot.Observer.Speed:F2}m/s q={observer.Q:G6} overrideSource={observerSource} " +
            $"observerDir=({observerForward.X:F4},{observerForward.Y:F4},{observerForward.Z:F4}) {observerAngles} {axisUv} | {marker} | " +
            "note: navball/attitude may use parent-relative prograde despite star-oriented reference; axis cause unproven";
    }

    /// <summary>
    /// Runs only when body captures exist, the composite has not been disabled, and a snapshot is
    /// available.
    /// </summary>
    private static void TryRecordComposite(CommandBuffer commandBuffer)
    {
        if (s_captures.Count == 0 || s_compositeFailed || s_lastSnapshot is not { } snapshot) return;
        try
        {
            var renderer = Program.GetRenderer();
            if (renderer == null) return;
            if (!TryResolveMainSyncSlot(renderer, commandBuffer, out var slotIndex, out var slotReason, out var slotResourcesInvalidated))
            {
                // A slot mismatch disables the composite. s_compositeRetryAfterRebuild is set only
                // when the sync ring itself was replaced.
                s_compositeFailed = true;
                s_compositeRetryAfterRebuild = slotResourcesInvalidated;
                s_compositeStatus = $"composite probe disabled: {slotReason}; no composite writes occurred; main probe unaffected";
                Console.WriteLine("KSARS: " + s_compositeStatus);
                return;
            }
            // The height follows the main viewport's aspect ratio and is clamped to 90–1440, with
            // 360 used when the width is 0. With a composite width of 640, a 1920×1080 viewport
            // gives 360.
            var height = snapshot.MainViewport.Width > 0
                ? Math.Clamp((int)Math.Round((double)AtlasCompositeProbe.CompositeWidth * snapshot.MainViewport.Height / snapshot.MainViewport.Width), 90, 1440)
                : 360;
            // One composite exists per frame-in-flight slot and is created lazily, so its height
            // is fixed when the slot is first used and later viewport changes do not resize it.
            s_composites ??= new AtlasCompositeProbe?[renderer.MaxFramesInFlight];
            var composite = s_composites[slotIndex] ??= new AtlasCompositeProbe(renderer, height);
            s_previewComposite = composite;
            var tileSources = new List<AtlasTileSource>(s_captures.Count);
            // Only recorded captures that have both a color image and a depth image become tiles;
            // the rest are left out of this frame's composite.
            foreach (var capture in s_captures)
            {
                if (!capture.Recorded) continue;
                var color = capture.Context.Target.ColorImage;
                if (color == null) continue;
                var depth = capture.Context.Target.DepthImage;
                if (depth == null) continue;
                tileSources.Add(new AtlasTileSource(color, depth, capture.Projection, capture.BodyId));
            }
            composite.SyncBodies(tileSources);
            // The effective observer applies any beta override before the composite records.
            var observer = EffectiveObserver(snapshot);
            composite.Record(commandBuffer, snapshot, in observer, s_compositeDebugMode, s_compositeDebugBody);
            composite.RegisterPreviewTexture();
            s_compositeStatus = s_betaOverrideEnabled
                ? $"composite probe recorded ({composite.BoundBodyCount} tile(s); inverse aberration + D^3 scale + native source depth; owned target syncSlot={slotIndex} frozen 640x{composite.CompositeHeight}; {MainViewState}; OBSERVER OVERRIDE beta={s_betaOverride:G12})"
                : $"composite probe recorded ({composite.BoundBodyCount} tile(s); inverse aberration + D^3 scale + native source depth; owned target syncSlot={slotIndex} frozen 640x{composite.CompositeHeight}; {MainViewState})";
        }
        catch (Exception error)
        {
            // If any slot's composite left its owned pass unbalanced, the exception propagates and
            // aborts the frame. Otherwise the composite is disabled and the captures are kept.
            var composites = s_composites;
            if (composites != null && composites.Any(c => c != null && !c.RecordingRecovered))
            {
                s_compositeStatus = $"composite probe record left an owned pass unbalanced ({error.GetType().Name}: {error.Message}); frame aborted";
                Console.WriteLine("KSARS: " + s_compositeStatus);
                throw;
            }
            s_compositeFailed = true;
            s_compositeRetryAfterRebuild = false;
            s_compositeStatus = $"composite probe failed ({error.GetType().Name}: {error.Message}); frozen captures retained; {MainViewState}";
            Console.WriteLine("KSARS: " + s_compositeStatus);
        }
    }

    /// <summary>
    /// Looks up the non-public SyncObjects property declared on Core.Renderer and compiles a getter
    /// delegate for it. Returns null if the property is missing, cannot be read, or has another
    /// type.
    /// </summary>
    private static Func<Core.Renderer, SyncObjects>? ResolveSyncObjectsAccessor()
    {
        var property = typeof(Core.Renderer).GetProperty("SyncObjects", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
        if (property == null || !property.CanRead || property.PropertyType != typeof(SyncObjects)) return null;
        var renderer = Expression.Parameter(typeof(Core.Renderer), "renderer");
        return Expression.Lambda<Func<Core.Renderer, SyncObjects>>(Expression.Property(renderer, property), renderer).Compile();
    }

    /// <summary>
    /// Checks that the command buffer being recorded is the renderer's currently acquired one, then
    /// finds its index in the sync ring.
    /// </summary>
    private static bool TryResolveMainSyncSlot(Core.Renderer renderer, CommandBuffer commandBuffer, out int slotIndex, out string reason, out bool resourcesInvalidated)
    {
        slotIndex = -1;
        reason = "validated";
        resourcesInvalidated = false;
        var ring = renderer.AllSyncObjects;
        if (ring.Length != renderer.MaxFramesInFlight || ring.Length < 1)
        {
            reason = $"sync ring length {ring.Length} does not match MaxFramesInFlight {renderer.MaxFramesInFlight}";
            return false;
        }
        // The first successful call stores the ring. After that, a different ring instance means
        // owned resources were bound to the old one, so the caller is told they are invalidated.
        if (s_mainRing != null && !ReferenceEquals(s_mainRing, ring))
        {
            reason = "sync ring replaced after preparation; owned resources bound to the previous ring, restart required";
            resourcesInvalidated = true;
            return false;
        }
        // A null accessor is not cached as a result, because ??= looks the property up again on
        // the next call.
        s_getSyncObjects ??= ResolveSyncObjectsAccessor();
        if (s_getSyncObjects == null)
        {
            reason = "Core.Renderer::SyncObjects slot accessor missing; cannot prove acquired slot";
            return false;
        }
        var current = s_getSyncObjects(renderer);
        if (current == null || current.CommandBuffer.VkHandle != commandBuffer.VkHandle)
        {
            reason = "acquired command buffer does not match the recording command buffer";
            return false;
        }
        // One handle per ring slot is stack-allocated, and null ring entries are stored as handle
        // 0.
        Span<nint> fenceHandles = stackalloc nint[ring.Length];
        Span<nint> commandHandles = stackalloc nint[ring.Length];
        for (var i = 0; i < ring.Length; i++)
        {
            fenceHandles[i] = ring[i]?.Fence.VkHandle ?? 0;
            commandHandles[i] = ring[i]?.CommandBuffer.VkHandle ?? 0;
        }
        if (!MainAtlasSlotGuard.TryFindAcquiredSlot(fenceHandles, commandHandles, current.Fence.VkHandle, commandBuffer.VkHandle, out slotIndex, out reason)) return false;
        // The ring is stored only after a slot is successfully found, so a failed first attempt
        // stores nothing.
        s_mainRing ??= ring;
        return true;
    }
}
