/*
 * Builds the GPU source captures for relativistic space rendering and tears them down. Each frame,
 * ClearDepthAndRecordSource clears depth and then, for the main viewport's offscreen target only,
 * records the source captures, the composite and the main-frame sources. TryRecordSources takes an
 * observer snapshot, archives frozen captures when a new generation starts, records the solar
 * source first and then adds star-body captures. TryBuildSourceCandidate and TryCreateSourceCamera
 * turn one celestial body into a tile projection, a material and a square reverse-Z camera. Every
 * method here reads and writes the partial class's static s_* fields. Shutdown must wait for the
 * device to go idle before it disposes anything, and it ends in ResetProbeState.
 */
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;

namespace KSARS.Visuals
{
    internal static partial class RelativisticSpaceRenderer
    {
        /// <summary>
        /// Disposes every owned GPU object and then resets all probe state. If the renderer is
        /// missing or the idle wait fails, it throws through TeardownBlocked before clearing any
        /// field, so the resources stay referenced and a later call can try again. Once the device
        /// is idle, a failing Dispose does not stop the rest. Each failure is collected, the state
        /// is still reset, and an AggregateException is thrown at the end.
        /// </summary>
        internal static void Shutdown()
        {
            // The composite and main-frame arrays can hold null slots, so they count as owned only
            // when at least one entry is non-null.
            bool compositesOwned = s_composites is not null && s_composites.Any(c => c is not null);
            bool mainOwned = s_mainFrames is not null && s_mainFrames.Any(f => f is not null);
            bool noOwnedResources = s_captures.Count == 0
                && s_captureArchive.Count == 0
                && !compositesOwned
                && s_solarCapture is null
                && s_solarArchive.Count == 0
                && !mainOwned
                && s_starPass is null
                && s_milkyWayPass is null
                && s_lightingResources is null
                && s_ownedCsm is null;
            // With nothing to dispose, there is no GPU work to wait on, so the renderer and device
            // are not touched.
            if (noOwnedResources)
            {
                ResetProbeState("source probe shut down");
                return;
            }

            var renderer = KSA.Program.GetRenderer()
                ?? throw TeardownBlocked("renderer unavailable; cannot prove GPU idle");
            try
            {
                // Destroying Vulkan objects that a command buffer in flight still uses is invalid,
                // so all disposal below runs only after this wait returns.
                renderer.Device.WaitIdle();
            }
            catch (Exception exception)
            {
                throw TeardownBlocked($"device wait-idle failed ({exception.GetType().Name}: {exception.Message})", exception);
            }

            // The list is created on the first failure only. It stays null on a clean teardown,
            // and both the final status and the throw depend on that.
            List<Exception>? failures = null;
            if (s_composites is not null)
            {
                foreach (var composite in s_composites)
                {
                    if (composite is null) continue;
                    try { composite.Dispose(); }
                    catch (Exception exception) { (failures ??= new()).Add(exception); }
                }
                // The preview composite reference is nulled in the same step as the array it was
                // drawn from.
                s_composites = null;
                s_previewComposite = null;
            }
            if (s_mainFrames is not null)
            {
                foreach (var frame in s_mainFrames)
                {
                    if (frame is null) continue;
                    try { frame.Dispose(); }
                    catch (Exception exception) { (failures ??= new()).Add(exception); }
                }
                s_mainFrames = null;
            }
            {
                // Each single-owner pass is copied to a local and disposed. The field is then
                // nulled even if Dispose threw, so a failing object is not disposed a second time
                // by a later Shutdown.
                var starPass = s_starPass;
                if (starPass is not null)
                {
                    try { starPass.Dispose(); }
                    catch (Exception exception) { (failures ??= new()).Add(exception); }
                    s_starPass = null;
                }
            }
            {
                var milkyWayPass = s_milkyWayPass;
                if (milkyWayPass is not null)
                {
                    try { milkyWayPass.Dispose(); }
                    catch (Exception exception) { (failures ??= new()).Add(exception); }
                    s_milkyWayPass = null;
                }
            }
            {
                var lighting = s_lightingResources;
                if (lighting is not null)
                {
                    try { lighting.Dispose(); }
                    catch (Exception exception) { (failures ??= new()).Add(exception); }
                    s_lightingResources = null;
                }
            }
            {
                var ownedCsm = s_ownedCsm;
                if (ownedCsm is not null)
                {
                    try { ownedCsm.Dispose(); }
                    catch (Exception exception) { (failures ??= new()).Add(exception); }
                    s_ownedCsm = null;
                }
            }
            // Live and archived star captures are handled alike. The texture is unregistered from
            // the backend first, then the adapter is disposed, then the context. Each step has its
            // own try, so one failure does not skip the others.
            foreach (var ownedCapture in s_captures.Concat(s_captureArchive))
            {
                try
                {
                    if (ownedCapture.TextureRegistered && ownedCapture.Backend is not null)
                    {
                        ownedCapture.Backend.RemoveTexture(ownedCapture.Texture);
                        // The flag is cleared only after RemoveTexture returns, so an entry whose
                        // removal threw still reads as registered.
                        ownedCapture.TextureRegistered = false;
                    }
                }
                catch (Exception exception)
                {
                    (failures ??= new()).Add(exception);
                }
                try { ownedCapture.Adapter.Dispose(); }
                catch (Exception exception) { (failures ??= new()).Add(exception); }
                try { ownedCapture.Context.Dispose(); }
                catch (Exception exception) { (failures ??= new()).Add(exception); }
            }
            // Both lists are emptied whatever happened above, so no entry is disposed twice.
            s_captures.Clear();
            s_captureArchive.Clear();
            // The current solar capture, if there is one, goes in front of the archived ones, so
            // one loop covers both.
            var ownedSolarCaptures = (s_solarCapture is null
                ? Enumerable.Empty<SolarProbeCapture>()
                : new[] { s_solarCapture })
                .Concat(s_solarArchive);
            foreach (var ownedCapture in ownedSolarCaptures)
            {
                try
                {
                    if (ownedCapture.TextureRegistered && ownedCapture.Backend is not null)
                    {
                        ownedCapture.Backend.RemoveTexture(ownedCapture.Texture);
                        ownedCapture.TextureRegistered = false;
                    }
                }
                catch (Exception exception)
                {
                    (failures ??= new()).Add(exception);
                }
                // Coverage and depth inspection are optional, hence the null-conditional calls.
                // They are released before the adapter and context they were recorded with.
                try { ownedCapture.DepthInspection?.Dispose(); }
                catch (Exception exception) { (failures ??= new()).Add(exception); }
                try { ownedCapture.Coverage?.Dispose(); }
                catch (Exception exception) { (failures ??= new()).Add(exception); }
                try { ownedCapture.Adapter.Dispose(); }
                catch (Exception exception) { (failures ??= new()).Add(exception); }
                try { ownedCapture.Context.Dispose(); }
                catch (Exception exception) { (failures ??= new()).Add(exception); }
            }
            s_solarCapture = null;
            s_solarArchive.Clear();

            // The state is reset before the throw, so the status still names the failure count.
            // For example, two Dispose calls that threw give "2 per-entry failure(s)" and an
            // AggregateException holding both.
            ResetProbeState(failures is null
                ? "source probe shut down"
                : $"source probe teardown incomplete: {failures.Count} per-entry failure(s) after verified idle");
            if (failures is not null)
                throw new AggregateException("source probe teardown had per-entry failures", failures);
        }

        /// <summary>
        /// Stops further recording and drops the snapshot while the resources stay alive, then
        /// hands the caller an exception to throw. The status says the resources were retained, not
        /// released.
        /// </summary>
        private static InvalidOperationException TeardownBlocked(string detail, Exception? inner = null)
        {
            s_lastSnapshot = null;
            s_recordingDisabled = true;
            s_status = "source probe teardown blocked: " + detail + "; captured resources retained pending GPU idle";
            return new InvalidOperationException("source probe teardown unsupported: " + detail, inner);
        }

        /// <summary>
        /// Returns the probe to its not-recorded defaults: cached delegates and wrappers are
        /// nulled, lists are cleared without disposing, and flags, counters and status strings are
        /// reset. Shutdown calls it either after disposal or when nothing was owned. Calling it
        /// while captures still hold GPU objects would drop them undisposed.
        /// </summary>
        private static void ResetProbeState(string status)
        {
            ResetStarProbeState();
            ResetMilkyWayProbeState();
            ResetLightingProbeState();
            ResetVesselShadowProbeState();
            s_captures.Clear();
            s_lastSnapshot = null;
            s_nativeClear = null;
            s_clearWrapper = null;
            s_nativeRun = null;
            s_nativeSphere = null;
            s_runWrapper = null;
            s_sphereWrapper = null;
            s_nativeSunDraw = null;
            s_sunDrawWrapper = null;
            s_nativeSunbloom = null;
            s_sunbloomWrapper = null;
            s_mainFrames = null;
            s_mainRing = null;
            s_preparedMainFrame = null;
            s_mainProbeEnabled = false;
            s_mainFailed = false;
            s_getSyncObjects = null;
            s_mainOwnership.Reset();
            s_tinyBegin = null;
            s_tinyFilter = null;
            ClearTinyDistanceState();
            s_mainStatus = "main probe not enabled";
            s_mainSolarPrepared = false;
            s_mainSolarPresented = false;
            s_mainSolarStatus = "main solar not prepared; native Sun path retained";
            s_mainLastRejection = "none";
            s_getGlobalFrameIndex = null;
            s_getDistantRenderer = null;
            s_getMaterial = null;
            // Clearing this re-enables recording after an earlier TeardownBlocked or a recording
            // failure, because the state is now fresh.
            s_recordingDisabled = false;
            s_constraintLogged = false;
            s_composites = null;
            s_previewComposite = null;
            s_compositeFailed = false;
            s_rebuildMethod = null;
            s_rebuildBoundaryVerified = false;
            s_rendererEpoch = 0;
            s_mainRetryAfterRebuild = false;
            s_compositeRetryAfterRebuild = false;
            s_captureArchive.Clear();
            s_captureGeneration.Reset();
            s_solarCapture = null;
            s_solarArchive.Clear();
            s_solarFailed = false;
            s_solarStatus = "solar probe not recorded";
            s_solarCoverageStatus = "solar coverage probe not recorded";
            s_solarDepthInspectionStatus = "solar depth inspection not recorded";
            s_firstMainRecordLogged = false;
            s_compositeDebugMode = 0;
            s_compositeDebugBody = 0;
            s_betaOverrideEnabled = false;
            s_overrideUsedCameraDirection = false;
            s_effectiveBeta = 0;
            s_axisDiagnostic = "axis diagnostic not computed";
            s_compositeStatus = "composite probe not recorded";
            s_lastCandidateReason = "no candidate evaluated";
            s_status = status;
        }

        /// <summary>
        /// Per-frame hook. Depth is cleared and the per-frame main state is reset for every target,
        /// so a stale prepared frame never carries into this frame. Recording runs only for the
        /// offscreen target when the rendered viewport is the main viewport and recording is still
        /// enabled.
        /// </summary>
        private static void ClearDepthAndRecordSource(KSA.Rendering.RenderTarget target, CommandBuffer commandBuffer)
        {
            KSA.Rendering.RenderImageEx.ClearDepthImages(target, commandBuffer);
            s_mainOwnership.Reset();
            s_preparedMainFrame = null;
            s_mainSolarPrepared = false;
            s_mainSolarPresented = false;
            s_mainSolarStatus = "main solar waiting: no prepared replacement this frame; native Sun path retained";
            if (s_recordingDisabled || !ReferenceEquals(target, KSA.Program.OffscreenTarget) || !ReferenceEquals(KSA.Program.RenderedViewport, KSA.Program.MainViewport))
                return;
            try
            {
                // Sources record before the composite, and both record before the main-frame
                // sources below.
                TryRecordSources(commandBuffer);
                TryRecordComposite(commandBuffer);
            }
            catch (Exception exception)
            {
                // Any recording exception disables recording for the frames that follow. The only
                // open choice is whether this frame can still be submitted.
                s_recordingDisabled = true;
                s_lastSnapshot = null;
                // An adapter whose recording may have emitted GPU work before throwing cannot
                // prove balance; the frame abort below suppresses the unbalanced frame's submission.
                bool anySourcePassUnbalanced = s_captures.Any(c => !c.Adapter.RecordingRecovered)
                                               || MainRecordingUnbalanced()
                                               || s_solarCapture?.Adapter is { RecordingRecovered: false }
                                               || s_solarCapture?.Coverage is { RecordingRecovered: false }
                                               || s_solarCapture?.DepthInspection is { RecordingRecovered: false }
                                               || s_solarArchive.Any(c => c.Coverage is { RecordingRecovered: false }
                                                                           || c.DepthInspection is { RecordingRecovered: false })
                                               || s_composites?.Any(c => c is not null && !c.RecordingRecovered) == true;
                // Rethrowing aborts the frame when some adapter or composite cannot show balanced
                // recording. Otherwise the exception is swallowed and execution falls through to
                // the main-frame preparation below.
                if (anySourcePassUnbalanced)
                {
                    s_status = $"source probe recording failed ({exception.GetType().Name}: {exception.Message}); source pass left unbalanced; frame aborted; frozen captures retained for teardown";
                    Console.WriteLine("KSARS: " + s_status);
                    throw;
                }
                s_status = $"source probe recording failed ({exception.GetType().Name}: {exception.Message}); frozen captures retained for teardown; stock rendering continues";
                Console.WriteLine("KSARS: " + s_status);
            }
            try
            {
                // This runs in its own try even after a swallowed source failure, so main-probe
                // failures are tracked apart in s_mainFailed and s_mainStatus.
                PrepareMainFrameSources(commandBuffer);
            }
            catch (Exception exception)
            {
                s_mainFailed = true;
                // Clearing the retry flag keeps a failed main probe from being retried after a
                // later rebuild.
                s_mainRetryAfterRebuild = false;
                if (MainRecordingUnbalanced())
                {
                    s_mainStatus = $"main probe recording failed ({exception.GetType().Name}: {exception.Message}); source pass left unbalanced; frame aborted";
                    Console.WriteLine("KSARS: " + s_mainStatus);
                    throw;
                }
                s_mainStatus = $"main probe recording failed ({exception.GetType().Name}: {exception.Message}); main probe disabled; stock rendering continues";
                Console.WriteLine("KSARS: " + s_mainStatus);
            }
        }

        /// <summary>
        /// Does nothing until the global-frame-index delegate is set. Without a valid snapshot it
        /// clears s_lastSnapshot and only updates the status. With one, it updates the axis
        /// diagnostic, may archive the current captures, records the solar source, and then tries
        /// one star capture unless MaxCaptures is already reached.
        /// </summary>
        private static void TryRecordSources(CommandBuffer commandBuffer)
        {
            if (s_getGlobalFrameIndex is null)
                return;
            if (!ObserverSnapshot.TryCapture(s_getGlobalFrameIndex, out var snapshot, out string reason) || snapshot is null)
            {
                s_lastSnapshot = null;
                s_axisDiagnostic = "axis diagnostic unavailable: " + reason;
                // For example, two retained captures and the reason "x" give "2 frozen source(s)
                // retained; source probe waiting: x".
                s_status = s_captures.Count > 0
                    ? $"{s_captures.Count} frozen source(s) retained; source probe waiting: {reason}"
                    : "source probe waiting: " + reason;
                return;
            }
            s_lastSnapshot = snapshot;
            UpdateAxisDiagnostic(snapshot, EffectiveObserver(snapshot));
            // The message is logged once per constrained stretch. An unconstrained frame resets
            // the flag, so the next constrained stretch logs again.
            if (snapshot.Observer.WasConstrained)
            {
                if (!s_constraintLogged)
                {
                    s_constraintLogged = true;
                    Console.WriteLine("KSARS: source probe observer velocity constrained to sub-luminal for capture");
                }
            }
            else
            {
                s_constraintLogged = false;
            }
            // Freeze (archive) the existing captures before any new source records for this frame.
            if (s_captureGeneration.TryConsume(hasValidSnapshot: true))
                ArchiveFrozenSources();
            // The solar probe records before any star capture uses the shared observer/camera objects.
            TryRecordSolarSource(snapshot, commandBuffer);
            if (s_captures.Count >= MaxCaptures)
            {
                // The zero-based generation is shown one-based in this status.
                s_status = $"source probe complete: {s_captures.Count} frozen capture(s) recorded (generation {s_captureGeneration.Generation + 1}/3); commands only, GPU output unverified; {MainViewState}; object-atlas/foreground gate pending";
                return;
            }
            if (TrySelectAndCapture(snapshot, commandBuffer))
            {
                s_status = $"source probe recorded {s_captures.Count} frozen capture(s); commands only, GPU output unverified; {MainViewState}; object-atlas/foreground gate pending";
                return;
            }
            // s_lastCandidateReason is the reason left by the failed selection just above.
            s_status = s_captures.Count > 0
                ? $"{s_captures.Count} frozen source(s) retained; source probe waiting: {s_lastCandidateReason}"
                : "source probe waiting: " + s_lastCandidateReason;
        }

        /// <summary>
        /// Gets the main camera's forward direction and the angle from that axis to a frustum
        /// corner. For a standard perspective matrix, 1/|M11| and 1/|M22| are the tangents of the
        /// horizontal and vertical half-angles. For example, both tangents equal to 1 give atan(√2)
        /// ≈ 0.955 rad. A zero diagonal gives an infinite tangent, which is rejected.
        /// </summary>
        private static bool TryComputeMainViewCone(ObserverSnapshot snapshot, out OpticalVector mainForward, out double viewCorner, out string reason)
        {
            mainForward = default;
            viewCorner = 0;
            float tangentX = 1f / MathF.Abs(snapshot.CameraData.Projection.M11);
            float tangentY = 1f / MathF.Abs(snapshot.CameraData.Projection.M22);
            if (!float.IsFinite(tangentX) || !float.IsFinite(tangentY))
            {
                reason = "nonfinite main projection tangents";
                return false;
            }
            viewCorner = Math.Atan(Math.Sqrt((double)tangentX * tangentX + (double)tangentY * tangentY));
            // Camera-space -Z is transformed with w = 0, so the translation in the inverse view is
            // ignored and only the world direction remains.
            float4 axis = float4.Transform(new float4(0f, 0f, -1f, 0f), snapshot.CameraData.InverseView);
            if (!RelativisticOptics.TryNormalize(new OpticalVector(axis.X, axis.Y, axis.Z), out mainForward))
            {
                reason = "nonfinite main view axis";
                return false;
            }
            reason = "computed";
            return true;
        }

        /// <summary>
        /// Turns one body into a SourceCandidate, or returns false with a reason. Several early
        /// exits keep the default reason "no eligible source candidate". limitedByPixels is set
        /// only by the native-sphere pixel check. All positions are relative to the main camera.
        /// </summary>
        private static bool TryBuildSourceCandidate(ObserverSnapshot snapshot, in PresentationVelocity observer,
            KSA.Rendering.CelestialTextureStreamer streamer, OpticalVector mainForward, double viewCorner,
            KSA.StaticCelestial body, bool requireNativeSpherePixels,
            out SourceCandidate candidate, out string reason, out bool limitedByPixels)
        {
            candidate = default;
            reason = "no eligible source candidate";
            limitedByPixels = false;

            double3 separation = body.GetPositionEcl() - snapshot.MainCamera.PositionEcl;
            if (!IsFinite(separation))
                return false;
            // Both delegates are dereferenced with the null-forgiving operator, so they must be
            // set before any candidate is built.
            var renderer = s_getDistantRenderer!(body);
            if (renderer is null)
                return false;
            var material = s_getMaterial!(renderer);
            material.DiffuseTextureId = streamer.GetDiffuseHandle(body);
            material.NormalTextureId = streamer.GetNormalHandle(body);
            var rings = body.BodyTemplate.RingsReference;
            if (rings is not null)
            {
                var ringNormal = KSA.Rendering.Rings.Rendering.PlanetaryRingsRenderer.ComputeRingNormal(rings, body);
                material.RingNormal = new float3((float)ringNormal.X, (float)ringNormal.Y, (float)ringNormal.Z);
            }
            if (!float.IsFinite(material.MinHeight) || !float.IsFinite(material.MaxHeight))
            {
                reason = body.Id + ": nonfinite height bounds";
                return false;
            }
            // The zero-height fallback is an empty cubemap. Allow only that exact zero-height
            // shape; a textured body with an invalid handle is still unbound.
            int emptyHeightHandle = -1;
            // Only the exact shape of a negative height handle with both height bounds at zero may
            // use the empty cubemap. That cubemap's handle is taken only if it is a cubemap with a
            // non-negative handle; otherwise -1 is passed on.
            if (material.HeightTextureId < 0 && material.MinHeight == 0f && material.MaxHeight == 0f)
            {
                var emptyHeight = KSA.TextureReference.EmptyCubemap;
                if (emptyHeight?.Texture is not null && emptyHeight.TextureAsset?.Texture.IsCubemap == true
                    && emptyHeight.BindlessHandle >= 0)
                    emptyHeightHandle = emptyHeight.BindlessHandle;
            }
            bool heightFallbackApplied = false;
            if (!RenderCompatibility.TryResolveSourceHeightHandle(
                    material.HeightTextureId, material.MinHeight, material.MaxHeight,
                    emptyHeightHandle, out int sourceHeightHandle))
            {
                reason = body.Id + ": missing height source cannot use a neutral zero-displacement cube";
                return false;
            }
            // A resolved handle that differs from the material's handle means the fallback was
            // substituted, and the candidate records that.
            if (sourceHeightHandle != material.HeightTextureId)
            {
                material.HeightTextureId = sourceHeightHandle;
                heightFallbackApplied = true;
            }
            // A negative handle counts as unbound. The ring texture is required only when
            // UseRingShadows is non-zero.
            if (material.DiffuseTextureId < 0 || material.NormalTextureId < 0 || material.SamplerClampId < 0 || material.ScatteringTextureId < 0 || material.SurgeTextureId < 0
                || (material.UseRingShadows != 0 && material.RingTextureId < 0))
            {
                reason = $"{body.Id}: unbound source texture handle (diffuse={material.DiffuseTextureId} normal={material.NormalTextureId} height={material.HeightTextureId} sampler={material.SamplerClampId} scattering={material.ScatteringTextureId} surge={material.SurgeTextureId} ringShadows={material.UseRingShadows} ring={material.RingTextureId})";
                return false;
            }
            if (!float.IsFinite(material.MeanDiffuseLuminosity) || material.MeanDiffuseLuminosity <= 0f)
            {
                reason = body.Id + ": nonpositive material mean diffuse luminosity";
                return false;
            }
            if (!double.IsFinite(body.MeanRadius) || body.MeanRadius <= 0)
            {
                reason = body.Id + ": nonpositive mean radius";
                return false;
            }
            // Only positive heights widen the bound, because negative heights are clamped to 0.
            // For example, MeanRadius 600000 with MinHeight -2000 and MaxHeight 5000 gives 605000.
            double conservativeRadius = body.MeanRadius + Math.Max(0f, Math.Max(material.MinHeight, material.MaxHeight));
            if (!double.IsFinite(conservativeRadius) || conservativeRadius <= 0)
                return false;
            var sourceCenter = new OpticalVector(separation.X, separation.Y, separation.Z);
            if (!AtlasProjection.TryCreate(sourceCenter, conservativeRadius, SourceTileSize, SourceGuardPixels, out var projection))
                return false;
            // The pixel test uses the bare mean diameter at the projection distance. With
            // requireNativeSpherePixels set, a body at or below TinyBodyPixelCutoff is rejected.
            bool wouldExceedNativeMagnification = snapshot.MainCamera.GetObjectDiameterPixels(
                2d * body.MeanRadius, projection.Distance) > TinyBodyPixelCutoff;
            if (requireNativeSpherePixels && !wouldExceedNativeMagnification)
            {
                reason = body.Id + ": below native sphere pixel threshold";
                limitedByPixels = true;
                return false;
            }

            // The rest-frame cap is mapped through the observer velocity, giving the cap's current
            // apparent axis and angular radius.
            if (!RelativisticOptics.TryTransformSphericalCap(sourceCenter, projection.RestAngularRadius, observer, out var currentCap))
                return false;
            double mainMargin = currentCap.AngularRadius + viewCorner;
            // The cap is treated as visible when the angle between its axis and the main forward
            // is at most its radius plus the corner angle. A margin of π or more means visible in
            // every direction. For example, radius 0.1 plus corner 0.96 gives cos(1.06) ≈ 0.49, so
            // a dot product of 0.6 counts as visible.
            bool mainViewVisible = mainMargin >= Math.PI || currentCap.Axis.Dot(mainForward) >= Math.Cos(mainMargin);
            var rotation = body.GetCcf2Cce();
            var sourceRotation = floatQuat.Pack(ref rotation, static value => (float)value);
            if (!TryCreateSourceCamera(snapshot, projection, out var sourceCamera, out string cameraReason))
            {
                reason = body.Id + ": " + cameraReason;
                return false;
            }
            // The unit sphere is scaled by the mean radius, not the conservative radius, then
            // rotated by the body orientation and then moved to the camera-relative center,
            // composed in that order.
            var sourceMatrix = float4x4.CreateScale((float)body.MeanRadius) * float4x4.CreateFromQuaternion(sourceRotation)
                * float4x4.CreateTranslation(new float3((float)sourceCenter.X, (float)sourceCenter.Y, (float)sourceCenter.Z));
            if (!IsFinite(sourceMatrix))
            {
                reason = body.Id + ": nonfinite source matrices";
                return false;
            }

            double sourceMainPixels = double.NaN;
            var mainView = snapshot.CameraData.View;
            var capAxis = currentCap.Axis;
            // The cap axis is turned into main view space with the upper 3×3 of the view matrix. Z
            // is negated so that directions in front of the camera are positive.
            var viewAxis = new OpticalVector(
                capAxis.X * mainView.M11 + capAxis.Y * mainView.M21 + capAxis.Z * mainView.M31,
                capAxis.X * mainView.M12 + capAxis.Y * mainView.M22 + capAxis.Z * mainView.M32,
                -(capAxis.X * mainView.M13 + capAxis.Y * mainView.M23 + capAxis.Z * mainView.M33));
            // Focal lengths in pixels are half the screen size times the projection diagonal. For
            // example, width 1920 with |M11| = 1 gives 960. If the measurement fails,
            // sourceMainPixels stays NaN.
            if (AtlasProjection.TryGetObservedPixelDiameter(currentCap, viewAxis,
                    0.5d * snapshot.CameraData.ScreenWidth * Math.Abs((double)snapshot.CameraData.Projection.M11),
                    0.5d * snapshot.CameraData.ScreenHeight * Math.Abs((double)snapshot.CameraData.Projection.M22),
                    out double measuredMainPixels))
            {
                sourceMainPixels = measuredMainPixels;
            }

            var data = new KSA.DistantSphereData { WorldMatrix = sourceMatrix, EmissiveStrength = 0f };
            candidate = new SourceCandidate(body, body.Id, projection, sourceCamera, material, data,
                heightFallbackApplied, mainViewVisible, sourceMainPixels);
            reason = "captured";
            return true;
        }

        /// <summary>
        /// Builds camera data for one square tile of SourceTileSize pixels. It looks along
        /// projection.Forward with projection.Up, and the view holds a rotation only, because
        /// positions are already relative to the main camera. The vertical field of view is
        /// 2·atan(TanHalfFov), so 0.01 gives about 0.02 rad. The remaining snapshot camera fields
        /// are copied unchanged.
        /// </summary>
        private static bool TryCreateSourceCamera(ObserverSnapshot snapshot, AtlasProjection projection,
            out KSA.UboCameraData cameraData, out string reason)
        {
            cameraData = default;
            var atlasRotation = KSA.Camera.LookAtRotation(
                new double3(projection.Forward.X, projection.Forward.Y, projection.Forward.Z),
                new double3(projection.Up.X, projection.Up.Y, projection.Up.Z));
            var viewToWorldRotation = KSA.QuaternionEx.Inverse(atlasRotation);
            var rotation = floatQuat.Pack(ref viewToWorldRotation, static value => (float)value);
            var rotationMatrix = float4x4.CreateFromQuaternion(rotation);
            float fieldOfViewYRadians = (float)(2d * Math.Atan(projection.TanHalfFov));
            // The projection uses reverse-Z depth with aspect ratio 1, and the same near and far
            // values are also written into NearPlane and FarPlane.
            var zeroCenterProjection = RenderCore.ReverseDepthBufferUtils.CreatePerspectiveFieldOfViewReverseZ(
                fieldOfViewYRadians, 1f, (float)projection.Near, (float)projection.Far);
            var viewProjection = rotationMatrix * zeroCenterProjection;
            float4x4 inverseView = default;
            float4x4 inverseProjection = default;
            // Invertibility is checked before finiteness. Either failure leaves cameraData at its
            // default value.
            if (!float4x4.Invert(rotationMatrix, ref inverseView) ||
                !float4x4.Invert(zeroCenterProjection, ref inverseProjection))
            {
                reason = "noninvertible source matrices";
                return false;
            }
            if (!IsFinite(rotationMatrix) || !IsFinite(zeroCenterProjection) || !IsFinite(viewProjection)
                || !IsFinite(inverseView) || !IsFinite(inverseProjection))
            {
                reason = "nonfinite source matrices";
                return false;
            }
            cameraData = snapshot.CameraData;
            cameraData.View = rotationMatrix;
            cameraData.Projection = zeroCenterProjection;
            cameraData.ViewProjection = viewProjection;
            cameraData.InverseView = inverseView;
            cameraData.InverseProjection = inverseProjection;
            cameraData.ScreenWidth = SourceTileSize;
            cameraData.ScreenHeight = SourceTileSize;
            cameraData.AspectRatio = 1f;
            cameraData.NearPlane = (float)projection.Near;
            cameraData.FarPlane = (float)projection.Far;
            reason = "computed";
            return true;
        }
    }
}
