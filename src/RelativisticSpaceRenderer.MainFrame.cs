/*
 * Drives the main-view atlas replacement across one frame. PrepareMainFrameSources captures up to
 * MaxCaptures distant celestial bodies, plus an optional solar source, into a per-sync-slot
 * MainAtlasFrame and publishes it as s_preparedMainFrame. At draw time,
 * RunNativeDistanceAndComposite records the composite and then flushes any native Sun draw that
 * QueueNativeSunOrAtlas deferred. RenderNativeSphereOrAtlas and RenderSunbloomOrAtlas withhold the
 * stock sphere or flare only where the probe holds ownership. That ownership is checked against
 * s_mainOwnership and a SolarFrameToken built from the current snapshot, so a stale prepared frame
 * falls back to stock rendering, and s_mainFailed turns the draw-time gates off.
 */
using Brutal;
using Brutal.GpuApi;
using Brutal.ImGuiApi;
using Brutal.Memory;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using HarmonyLib;
using KSA;
using KSA.Rendering;
using KSA.Rendering.Sun;
using RenderCore.Systems;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace KSARS.Visuals;

internal static partial class RelativisticSpaceRenderer
{
    /// <summary>
    /// Runs before drawing. The waiting cases (no snapshot, renderer, texture streamer or view
    /// cone) only set s_mainStatus and leave s_preparedMainFrame as it was, so the next frame
    /// simply tries again. A sync-slot problem latches s_mainFailed instead.
    /// </summary>
    private static void PrepareMainFrameSources(CommandBuffer commandBuffer)
    {
        if (!s_mainProbeEnabled || s_mainFailed) return;
        var snapshot = s_lastSnapshot;
        if (snapshot is null) { s_mainStatus = "main probe waiting: no current snapshot"; return; }
        var renderer = Program.GetRenderer();
        if (renderer is null) { s_mainStatus = "main probe waiting: renderer unavailable"; return; }
        var frame = snapshot.ResourceFrameIndex;
        // An unresolved slot disables the probe before any slot state is touched.
        // canRetryAfterRebuild records whether a renderer rebuild may re-enable it.
        if (!TryResolveMainSyncSlot(renderer, commandBuffer, out var syncSlot, out var slotReason, out var canRetryAfterRebuild))
        {
            s_mainFailed = true;
            s_mainRetryAfterRebuild = canRetryAfterRebuild;
            s_mainStatus = $"main probe disabled: {slotReason}; mapped sync-slot mismatch, no slot writes occurred";
            Console.WriteLine($"KSARS: {s_mainStatus}");
            return;
        }
        // The ring is sized once, from MaxFramesInFlight at first use, and is never resized. The
        // unsigned comparison rejects negative slots as well as slots beyond that size: with 3
        // frames in flight, slot -1 becomes 4294967295 and fails just like slot 3.
        s_mainFrames ??= new MainAtlasFrame[renderer.MaxFramesInFlight];
        if ((uint)syncSlot >= (uint)s_mainFrames.Length)
        {
            s_mainFailed = true; s_mainRetryAfterRebuild = false;
            s_mainStatus = $"main probe disabled: resolved sync slot {syncSlot} outside validated ring"; Console.WriteLine($"KSARS: {s_mainStatus}"); return;
        }
        // Each sync slot keeps its own MainAtlasFrame, reused across frames and cleared by Reset,
        // so preparation never reuses the capture objects of a different sync slot.
        var probe = s_mainFrames[syncSlot] ??= new();
        probe.Reset(); probe.SyncSlotIndex = syncSlot; probe.RendererEpoch = s_rendererEpoch;
        var nearbyBody = snapshot.MainCamera.GetEffectiveNearbyCelestial();
        var textureStreamer = Program.GetPlanetRenderer()?.TextureStreamer; if (textureStreamer is null) { s_mainStatus = "main probe waiting: texture streamer unavailable"; return; }
        if (!TryComputeMainViewCone(snapshot, out var viewDirection, out var halfAngle, out var coneStatus)) { s_mainStatus = $"main probe waiting: {coneStatus}"; return; }
        probe.Snapshot = snapshot; probe.Observer = EffectiveObserver(snapshot);
        // Ownership tracking restarts for this snapshot before any body is classified. Culled,
        // omitted and presented marks are added later, here and in TryRecordMainComposite.
        s_mainOwnership.BeginFrame(snapshot); int belowPixelThreshold = 0, slots = 0; s_mainLastRejection = "none";
        // Cached tiny-body omissions apply only when the cache is non-empty and matches this
        // snapshot and observer. Otherwise every body goes through full candidate building.
        var omitClassifications = s_tinyMainOmitted.Count > 0 && TinyClassificationsMatch(snapshot, in probe.Observer);
        foreach (StaticCelestial body in Universe.CurrentSystem.All.OfType<StaticCelestial>())
        {
            // The effective nearby celestial is never captured here, so it stays on the native
            // path.
            if (body == nearbyBody) continue;
            if (omitClassifications && s_tinyMainOmitted.ContainsKey(body)) { probe.OmittedBodies.Add(body); continue; }
            // A rejection that reports limitedByPixels adds to belowPixelThreshold. That count only feeds the "below
            // native 6px" status text.
            if (!TryBuildSourceCandidate(snapshot, in probe.Observer, textureStreamer, viewDirection, halfAngle, body, true, out var candidate, out var rejection, out var limitedByPixels)) { s_mainLastRejection = rejection; if (limitedByPixels) belowPixelThreshold++; continue; }
            // Bodies outside the observed view are kept as culled rather than dropped, so
            // ownership can still be marked for them below.
            if (!candidate.IsObservedVisible) { probe.CulledBodies.Add(candidate.Body); continue; }
            // Candidates beyond MaxCaptures are skipped without joining any list, so none of the
            // ownership marks name them.
            if (slots >= MaxCaptures) continue;
            ref var slot = ref probe.Slots[slots];
            // The capture context and adapter are created lazily per slot and then reused. The
            // name embeds the sync slot and slot index, e.g. KSARS_MainProbe_F1S0, and
            // WriteSnapshot refreshes camera, lighting and material data every frame.
            slot.Context ??= new ObjectCaptureContext(renderer, SourceTileSize, $"KSARS_MainProbe_F{syncSlot}S{slots}", candidate.Camera, snapshot.LightingData, snapshot.CelestialData, snapshot.VesselData, snapshot.Constants, candidate.Material);
            slot.Context.WriteSnapshot(candidate.Camera, snapshot.LightingData, snapshot.CelestialData, snapshot.VesselData, snapshot.Constants, candidate.Material);
            slot.Adapter ??= new NativeCelestialCaptureAdapter(renderer, slot.Context);
            // Capture commands go into the same command buffer ahead of the composite, which later
            // reads each context's color and depth images as tiles.
            slot.Adapter.Record(commandBuffer, slot.Context, candidate.DrawData);
            slot.Body = candidate.Body; slot.BodyId = candidate.BodyId; slot.Projection = candidate.Projection; slot.HeightFallback = candidate.HeightFallback;
            probe.Bodies.Add(candidate.Body); slots++;
        }
        // The solar source is prepared after the bodies, so its tile follows theirs. It may
        // instead end up culled, which still lets the frame be published below.
        TryPrepareMainSolarSource(renderer, snapshot, probe, commandBuffer, viewDirection, halfAngle);
        // SourceCount is the captured bodies plus one for a prepared Sun: two bodies and a
        // prepared Sun give 3.
        probe.BodyCount = slots; probe.SourceCount = slots + (probe.Solar.Prepared ? 1 : 0);
        // With nothing to composite and no culled Sun, the frame is not published, but culled and
        // omitted bodies are still marked; the status explains which of three cases applied. When
        // only the Sun is culled, execution falls through and publishes a zero-source frame so the
        // Sun and flare paths can claim ownership.
        if (probe.SourceCount == 0 && !probe.Solar.Culled)
        {
            s_mainOwnership.MarkCulled(snapshot, probe.CulledBodies.Cast<object>());
            s_mainOwnership.MarkOmitted(snapshot, probe.OmittedBodies.Cast<object>());
            s_mainStatus = probe.CulledBodies.Count > 0 || probe.OmittedBodies.Count > 0
                ? $"main probe waiting: no resolved source in the observed view; {probe.CulledBodies.Count} supported source(s) outside observed view, {probe.OmittedBodies.Count} tiny source(s) omitted (observed <=6px; nonphysical visibility simplification), native sphere suppressed (last: {s_mainLastRejection})"
                : belowPixelThreshold > 0 ? $"main probe waiting: no candidate met the native sphere threshold ({belowPixelThreshold} below native rest 6px; rest<=6px observed>6px remains unsupported stock LOD, last: {s_mainLastRejection}); stock sprites unchanged" : $"main probe waiting: no eligible candidate (last: {s_mainLastRejection})";
            return;
        }
        if (probe.SourceCount > 0)
        {
            // The composite pass is created once per frame slot against the offscreen target and
            // reused afterwards.
            probe.Pass ??= new(renderer, Program.OffscreenTarget);
            var tileSources = new List<MainTileSource>(probe.SourceCount);
            // Tile order follows capture order, bodies first. A capture target lacking color or
            // depth aborts preparation with an exception.
            for (var index = 0; index < slots; index++) { var slot = probe.Slots[index]; var c = slot.Context.Target.ColorImage ?? throw new InvalidOperationException("main probe source target missing color or depth image"); var d = slot.Context.Target.DepthImage ?? throw new InvalidOperationException("main probe source target missing color or depth image"); tileSources.Add(new() { ColorImage = c, DepthImage = d, Projection = slot.Projection }); }
            if (probe.Solar.Prepared)
            {
                var color = probe.Solar.Context?.Target.ColorImage ?? throw new InvalidOperationException("main solar source target missing color or coverage depth image");
                var coverage = probe.Solar.Coverage ?? throw new InvalidOperationException("main solar source target missing color or coverage depth image");
                // The solar tile uses the coverage image as depth. The corona is enabled only when
                // 88 times PhysicalRadiusRatio exceeds 1: a ratio of 0.02 gives 1.76 and enables
                // it, while 0.01 gives 0.88 and leaves it off.
                tileSources.Add(new() { ColorImage = color, DepthImage = coverage.DepthImage, Projection = probe.Solar.Projection, IsSolar = true, Distance = probe.Solar.Model.Distance, CoronaEnabled = 88.0 * probe.Solar.Model.PhysicalRadiusRatio > 1.0 });
            }
            probe.Pass.SyncSources(tileSources);
        }
        // The frame is published only here, after sources are synced and ownership is marked, so
        // the draw-time checks never see a partly built frame.
        s_mainOwnership.MarkCulled(snapshot, probe.CulledBodies.Cast<object>()); s_mainOwnership.MarkOmitted(snapshot, probe.OmittedBodies.Cast<object>()); probe.Prepared = true; s_preparedMainFrame = probe;
        var culled = probe.CulledBodies.Count > 0 ? $"; {probe.CulledBodies.Count} supported source(s) outside observed view, native sphere suppressed" : "";
        var tiny = probe.OmittedBodies.Count > 0 ? $"; {probe.OmittedBodies.Count} tiny source(s) omitted (observed <=6px; nonphysical visibility simplification), native sphere suppressed" : "";
        // The status names both the sync slot and the resource frame, because the draw-time checks
        // match on the snapshot's resource frame index rather than on the slot.
        s_mainStatus = $"main probe prepared {slots}/2 resolved source(s){(probe.Solar.Prepared ? "+1 solar" : "")} on syncSlot={syncSlot} resourceFrame={frame} ({belowPixelThreshold} below native rest >6px threshold unsupported; rest<=6px observed>6px stays stock{culled}{tiny}); diagnostic composite pending, finite HDR clamp 65504";
    }

    /// <summary>
    /// The order matters. The composite runs after native distant spheres and before the deferred
    /// Sun flush, because TryRecordMainComposite sets Solar.Presented and FlushDeferredNativeSun
    /// reads it to decide whether the queued native Sun must still be drawn.
    /// </summary>
    private static void RunNativeDistanceAndComposite(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
    {
        StaticCelestialDistanceRendering.Run(commandBuffer, viewport, frameIndex);
        TryRecordMainComposite(commandBuffer, viewport, frameIndex);
        FlushDeferredNativeSun();
    }

    private static void TryRecordMainComposite(CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
    {
        // Records only for the main viewport, and only when the published frame was built from the
        // very snapshot object still current, for the same resource frame. A zero-source frame,
        // where only the Sun was culled, records nothing.
        if (!s_mainProbeEnabled || s_mainFailed || !ReferenceEquals(viewport, Program.MainViewport) || s_preparedMainFrame is not { } probe || !probe.Prepared || probe.Snapshot is null || probe.Pass is null || probe.SourceCount == 0 || !ReferenceEquals(probe.Snapshot, s_lastSnapshot) || probe.Snapshot.ResourceFrameIndex != frameIndex) return;
        // A failed state check disables the probe before any command is written. Only a renderer
        // target change leaves the retry-after-rebuild flag set.
        try { probe.Pass.ValidateState(); }
        catch (Exception error) { s_mainFailed = true; s_mainRetryAfterRebuild = error is AtlasMainPass.RendererTargetChangedException; s_mainStatus = $"main probe disabled: {error.Message}; stock rendering continues"; Console.WriteLine($"KSARS: {s_mainStatus}"); return; }
        bool solarOwned = false;
        // When a solar tile exists, the whole composite depends on solar ownership. If the current
        // token or the deferred native Sun does not line up, nothing is recorded and no body is
        // marked presented, so native spheres and the native Sun keep drawing.
        if (probe.Solar.Prepared)
        {
            var current = CurrentSolarFrameToken();
            solarOwned = frameIndex == current.ResourceFrame && probe.Solar.Token.CanPresent(in current, true, !ReferenceEquals(probe.PendingSunRenderer, null));
            if (!solarOwned) { s_mainStatus = $"main probe composite skipped: solar ownership seam unsatisfied this frame (tokenMatch={probe.Solar.Token.Matches(in current)} pendingSun={!ReferenceEquals(probe.PendingSunRenderer, null)}); no composite recorded, body sources unclaimed, native fallback retained"; s_mainSolarStatus = "main solar skipped this frame: deferred native Sun seam or current ownership token did not match; native Sun path retained, no composite recorded"; return; }
        }
        var observer = probe.Observer;
        // Once Record has started, commands may already be in the buffer. The failure is therefore
        // rethrown after disabling the probe, rather than letting the frame continue and also draw
        // stock spheres.
        try { probe.Pass.Record(commandBuffer, probe.Snapshot, in observer); }
        catch (Exception error) { s_mainFailed = true; s_mainRetryAfterRebuild = false; s_mainStatus = $"main probe composite failed after record began ({error.GetType().Name}: {error.Message}); frame aborted to avoid double draw"; Console.WriteLine($"KSARS: {s_mainStatus}"); throw; }
        // Bodies are marked presented only after a successful record, and
        // RenderNativeSphereOrAtlas consults that through s_mainOwnership.
        s_mainOwnership.MarkPresented(probe.Snapshot, probe.Bodies.Cast<object>());
        if (solarOwned)
        {
            // Solar.Presented makes FlushDeferredNativeSun drop the queued native Sun and stops
            // QueueNativeSunOrAtlas from deferring another. The corona gate repeats the 88 times
            // PhysicalRadiusRatio test used for the tile.
            probe.Solar.Presented = true; s_mainSolarPresented = true;
            var corona = 88.0 * probe.Solar.Model.PhysicalRadiusRatio > 1.0;
            var gate = corona ? "raw premultiplied capture" : "omitted (beyond native 88R mesh-draw distance; distant-sphere parity)";
            s_mainSolarStatus = $"main solar presented star={probe.Solar.SunId} nativeFrame={probe.Snapshot.CameraData.Frame} resourceFrame={frameIndex} syncSlot={probe.SyncSlotIndex} epoch={s_rendererEpoch}: deferred native Sun mesh queue dropped and Sunbloom flare bypassed this frame only; native 4R mesh / 2.75R angular scale preserved; opaque coverage models physical R only; corona = {gate} at simplified center-plane radial={probe.Solar.Model.Distance:F0}m (not measured solar depth, native alpha clamped 0..1); no GPU opacity/calibration claim";
        }
        // The first successful submission is logged once per process, through a static flag.
        if (!s_firstMainRecordLogged) { s_firstMainRecordLogged = true; Console.WriteLine($"KSARS: main probe first composite submission bodies=[{string.Join(",", probe.Bodies.Select(body => body.Id))}] nativeFrame={probe.Snapshot.CameraData.Frame} syncSlot={probe.SyncSlotIndex} resourceFrame={frameIndex} rendererEpoch={s_rendererEpoch} count={probe.BodyCount} viewportSlots={ViewportRegistry.Views.Length} commands-recorded; GPU correctness unverified"); }
        s_mainStatus = s_betaOverrideEnabled
            ? $"main view override active: composite recorded ({probe.BodyCount}/2 resolved bodies on syncSlot={probe.SyncSlotIndex} resourceFrame={frameIndex}; depth-aware radial composite; D^3 + 5800K chroma shift + finite HDR clamp 65504; ordering + VVL verified; no radiance calibration claim; OBSERVER OVERRIDE beta={s_betaOverride:G12})"
            : $"main view override active: composite recorded ({probe.BodyCount}/2 resolved bodies on syncSlot={probe.SyncSlotIndex} resourceFrame={frameIndex}; depth-aware radial composite; D^3 + 5800K chroma shift + finite HDR clamp 65504; ordering + VVL verified; no radiance calibration claim)";
    }

    /// <summary>
    /// Suppression needs the current snapshot for this resource frame, a viewport that is both main
    /// and currently rendered, and ownership of the body. The shader slot is bounds-checked as
    /// unsigned, so a negative slot leaves the flag array alone, but RenderSphere is still skipped.
    /// </summary>
    private static void RenderNativeSphereOrAtlas(StaticCelestial body, IViewport viewport, CommandBuffer commandBuffer, int frameIndex)
    {
        if (s_mainProbeEnabled && !s_mainFailed && s_lastSnapshot is { } snapshot && snapshot.ResourceFrameIndex == frameIndex && ReferenceEquals(viewport, Program.MainViewport) && ReferenceEquals(viewport, Program.RenderedViewport) && s_mainOwnership.Owns(snapshot, body))
        {
            int slot = viewport.ShaderSlot; if ((uint)slot < (uint)body.RenderSphereThisFrame.Length) body.RenderSphereThisFrame[slot] = false; return;
        }
        body.RenderSphere(viewport, commandBuffer, frameIndex);
    }

    /// <summary>
    /// The token combines the current snapshot, main viewport and its camera, world Sun, the
    /// program's resource frame (-1 without an instance) and the renderer epoch. Comparing it with
    /// the token saved at preparation tells whether prepared solar state still applies.
    /// </summary>
    private static SolarFrameToken CurrentSolarFrameToken()
        => new(s_lastSnapshot, Program.MainViewport, Program.MainViewport?.GetCamera(), Universe.WorldSun, Program.Instance?.ResourceFrameIndex ?? -1, s_rendererEpoch);

    /// <summary>
    /// The native Sun draw is deferred rather than skipped, one renderer at a time, while solar
    /// work is prepared or culled but not yet presented and the token matches. In every other case
    /// the Sun draws immediately.
    /// </summary>
    private static void QueueNativeSunOrAtlas(SunRenderer sunRenderer, ViewHandle view)
    {
        if (s_mainProbeEnabled && !s_mainFailed && !s_recordingDisabled && s_preparedMainFrame is { Prepared: true } probe && probe.Solar is { Presented: false } && (probe.Solar.Prepared || probe.Solar.Culled) && ReferenceEquals(probe.PendingSunRenderer, null) && ReferenceEquals(Program.RenderedViewport, Program.MainViewport) && probe.Solar.Token.Matches(CurrentSolarFrameToken()))
        { probe.PendingSunRenderer = sunRenderer; probe.PendingSunView = view; return; }
        sunRenderer.Draw(view);
    }

    private static void FlushDeferredNativeSun()
    {
        // The pending renderer is cleared before the decision, so a queued Sun is drawn at most
        // once.
        var pending = s_preparedMainFrame?.PendingSunRenderer; if (ReferenceEquals(pending, null)) return;
        var view = s_preparedMainFrame!.PendingSunView; s_preparedMainFrame.PendingSunRenderer = null;
        var current = CurrentSolarFrameToken();
        // The native Sun is drawn unless the probe still owns it: either Owns accepts the prepared
        // and presented flags, or the Sun was culled under a matching token. A disabled or failed
        // probe, or a rendered viewport other than main, always draws it.
        if (!s_mainProbeEnabled || s_mainFailed || s_recordingDisabled || !ReferenceEquals(Program.RenderedViewport, Program.MainViewport) || (!s_preparedMainFrame.Solar.Token.Owns(in current, s_preparedMainFrame.Solar.Prepared, s_preparedMainFrame.Solar.Presented) && (!s_preparedMainFrame.Solar.Culled || !s_preparedMainFrame.Solar.Token.Matches(in current)))) pending.Draw(view);
    }

    private static void RenderSunbloomOrAtlas(SunbloomRenderer sunbloom, CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
    {
        // Either solar ownership case replaces the stock Sunbloom with TryRecordSolarGlow.
        // Otherwise the status records the fallback and native bloom renders.
        if ((SolarReplacementPresented(viewport, frameIndex) || SolarCulledOwned(viewport, frameIndex)) && s_preparedMainFrame is { Prepared: true } probe)
        {
            TryRecordSolarGlow(sunbloom, commandBuffer, viewport, frameIndex, probe);
            return;
        }
        s_solarGlareStatus = "solar glare native this frame: no current presented or culled solar ownership; stock Sunbloom active";
        sunbloom.Render(commandBuffer, viewport, frameIndex);
    }

    /// <summary>
    /// Culled ownership needs the frame index to equal the token's resource frame and the saved
    /// token to match. Unlike SolarReplacementPresented, it asks nothing about presentation.
    /// </summary>
    private static bool SolarCulledOwned(IViewport viewport, int frameIndex)
    {
        if (!s_mainProbeEnabled || s_mainFailed || s_recordingDisabled || !ReferenceEquals(viewport, Program.MainViewport) || !ReferenceEquals(viewport, Program.RenderedViewport) || s_preparedMainFrame is not { Prepared: true } probe || !probe.Solar.Culled) return false;
        var token = CurrentSolarFrameToken();
        return frameIndex == token.ResourceFrame && probe.Solar.Token.Matches(in token);
    }

    private static bool SolarReplacementPresented(IViewport viewport, int frameIndex)
    {
        if (!s_mainProbeEnabled || s_mainFailed || s_recordingDisabled || !ReferenceEquals(viewport, Program.MainViewport) || !ReferenceEquals(viewport, Program.RenderedViewport) || s_preparedMainFrame is not { Prepared: true } probe) return false;
        var token = CurrentSolarFrameToken();
        return frameIndex == token.ResourceFrame && probe.Solar.Token.Owns(in token, probe.Solar.Prepared, probe.Solar.Presented);
    }

    /// <summary>
    /// The installed shader sources load lazily and are cached. A load failure latches
    /// s_solarGlareCtorFailed, so later calls return null without retrying.
    /// </summary>
    private static SolarGlowShaderSources SolarGlareSources()
    {
        if (s_solarGlareCtorFailed) return null;
        if (s_solarGlareSources is not null) return s_solarGlareSources;
        try { s_solarGlareSources = SolarGlowShaderSources.LoadInstalled(); return s_solarGlareSources; }
        catch (Exception error) { s_solarGlareCtorFailed = true; s_solarGlareError = $"installed shader adaptation unsupported ({error.GetType().Name}: {error.Message})"; s_solarGlareStatus = $"solar glare disabled: {s_solarGlareError}; stock flare withheld only while solar replacement is presented"; Console.WriteLine($"KSARS: {s_solarGlareStatus}"); return null; }
    }

    /// <summary>
    /// Clears the anchor first so every early return leaves the glare unanchored. Once a glare
    /// projection has been created it is stored even when no anchor follows.
    /// </summary>
    private static void ComputeSolarGlareAnchor(ObserverSnapshot snapshot, in PresentationVelocity observer, KSA.StellarBody sun, in AtlasProjection projection, in SolarSourceGeometry model, MainAtlasFrame.SolarSlot solar)
    {
        solar.GlareProjection = default; solar.GlareAnchored = false; solar.GlareAnchorUv = default; solar.GlareAnchorDepth = 0;
        // Transforming axis vectors with w = 0 through the inverse view gives the camera's
        // forward, right and up directions in world space, without its translation.
        var worldForward = float4.Transform(new float4(0, 0, -1, 0), snapshot.CameraData.InverseView); var worldRight = float4.Transform(new float4(1, 0, 0, 0), snapshot.CameraData.InverseView); var worldUp = float4.Transform(new float4(0, 1, 0, 0), snapshot.CameraData.InverseView);
        if (!RelativisticOptics.TryNormalize(new(worldForward.X, worldForward.Y, worldForward.Z), out var forward) || !RelativisticOptics.TryNormalize(new(worldRight.X, worldRight.Y, worldRight.Z), out var right) || !RelativisticOptics.TryNormalize(new(worldUp.X, worldUp.Y, worldUp.Z), out var up)) return;
        var projectionM22 = MathF.Abs(snapshot.CameraData.Projection.M22); if (!float.IsFinite(projectionM22) || projectionM22 <= 0) return;
        var viewportWidth = snapshot.MainViewport.Width; var viewportHeight = snapshot.MainViewport.Height;
        // The field angle is 2·atan(1/|M22|): for |M22| = 1 that is 2·atan(1) = π/2, a 90° field.
        var fieldRadians = 2 * Math.Atan(1.0 / projectionM22);
        if (!SolarGlareProjection.TryCreate(in projection, sun.MeanRadius, in observer, forward, right, up, fieldRadians, viewportWidth, viewportHeight, out var glareProjection) || !glareProjection.AnchorSupported) { solar.GlareProjection = glareProjection; return; }
        var observedCenter = glareProjection.ObservedCenter;
        // The observed centre direction is scaled by the solar model distance to give a point that
        // ViewProjection can project.
        var objectPosition = new float3((float)(observedCenter.X * model.Distance), (float)(observedCenter.Y * model.Distance), (float)(observedCenter.Z * model.Distance));
        var clip = float4.Transform(new float4(objectPosition, 1), snapshot.CameraData.ViewProjection);
        // A non-finite clip result, or w <= 0, which puts the point behind the camera, leaves the
        // glare unanchored.
        if (!float.IsFinite(clip.X) || !float.IsFinite(clip.Y) || !float.IsFinite(clip.Z) || !float.IsFinite(clip.W) || clip.W <= 0) { solar.GlareProjection = glareProjection; return; }
        var normalized = clip / clip.W; if (!float.IsFinite(normalized.X) || !float.IsFinite(normalized.Y) || !float.IsFinite(normalized.Z)) { solar.GlareProjection = glareProjection; return; }
        // Normalized x and y map to UV by x·0.5+0.5, so (0,0) gives (0.5,0.5) and (-1,1) gives
        // (0,1). Depth is clamped to 0..1.
        solar.GlareProjection = glareProjection; solar.GlareAnchorUv = new float2(normalized.X, normalized.Y) * 0.5f + new float2(0.5f, 0.5f); solar.GlareAnchorDepth = Math.Clamp(normalized.Z, 0f, 1f); solar.GlareAnchored = true;
    }

    /// <summary>
    /// Reads native flare uniform data straight out of the Sunbloom renderer's mapped buffer
    /// through reflected fields. An unresolved field or an unexpected type returns false with a
    /// reason instead of throwing.
    /// </summary>
    private static bool TryReadNativeFlare(SunbloomRenderer sunbloom, int shaderSlot, int frameIndex, out SunFlareData flare, out string reason)
    {
        flare = default; if (s_sunflareMemoryField is null || s_sunflareBuffersField is null || s_sunflareFrameCountField is null) { reason = "native flare UBO fields unresolved"; return false; }
        var memoryObject = s_sunflareMemoryField.GetValue(sunbloom); var buffersObject = s_sunflareBuffersField.GetValue(sunbloom); var frameCountObject = s_sunflareFrameCountField.GetValue(sunbloom);
        if (memoryObject is not MappedMemory memory || buffersObject is not BufferEx buffers || frameCountObject is not int frameCount || frameCount <= 0) { reason = "native flare UBO mapping unavailable"; return false; }
        // Entries are laid out shader slot major, frame minor. With 3 frames, slot 1 and frame 2
        // give index 1·3+2 = 5 and offset 5·stride. The check below rejects negative inputs and
        // any entry ending past the buffer.
        long stride = (long)ByteSize.Of<SunFlareData>(); long offset = stride * ((long)shaderSlot * frameCount + frameIndex);
        if (shaderSlot < 0 || frameIndex < 0 || offset < 0 || offset + stride > (long)buffers.BufferSize) { reason = $"native flare UBO slot offset out of range (offset={offset} size={buffers.BufferSize})"; return false; }
        flare = memory.Offset((ByteSize)offset).As<SunFlareData>();
        reason = "read";
        return true;
    }
}
