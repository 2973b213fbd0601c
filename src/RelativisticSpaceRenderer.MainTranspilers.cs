/*
 * Rewrites two native rendering methods with Harmony transpilers and reports the probe's state.
 * The main-render transpiler finds seven call anchors that must each appear exactly once and in a
 * fixed order, then sends five of them through wrapper methods. The distance-data transpiler adds
 * a begin hook at method entry and swaps an IOrbiter cast for a filter that can leave tiny distant
 * bodies out of native drawing. Begin, filter and status share the s_tiny* fields: Begin must run
 * first each frame to arm the viewport, frame index and snapshot that the filter checks. The
 * method fields must be set beforehand, or both transpilers throw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using KSA.Rendering;

namespace KSARS.Visuals;

internal static partial class RelativisticSpaceRenderer
{
    /// <summary>
    /// Gives one of three states from two flags: stock when the probe is off, stock with a failure
    /// note when it has failed, otherwise the armed description.
    /// </summary>
    private static string MainViewState => !s_mainProbeEnabled
        ? "main view stock"
        : s_mainFailed
            ? "main view stock (main probe failed)"
            : "main view override armed: atlas main probe, <=2 resolved bodies, resolved captures require native >6px; observed <=6px bodies omitted (nonphysical visibility simplification), D^3 + 5800K chroma shift + finite HDR clamp 65504, GPU ordering + VVL verified, no radiance calibration claim";

    /// <summary>
    /// Validates the method layout before editing it: every call is recorded, each anchor is
    /// counted with its first index, counts and order are checked, and only then are operands or
    /// instructions replaced.
    /// </summary>
    internal static IEnumerable<CodeInstruction> TranspileMainRenderGame(IEnumerable<CodeInstruction> instructions)
    {
        // All ten native and wrapper methods must be resolved before this runs; a missing one
        // throws rather than producing a half-patched method.
        if (s_nativeClear == null || s_clearWrapper == null ||
            s_nativeRun == null || s_nativeSphere == null ||
            s_runWrapper == null || s_sphereWrapper == null ||
            s_nativeSunDraw == null || s_sunDrawWrapper == null ||
            s_nativeSunbloom == null || s_sunbloomWrapper == null)
        {
            throw new InvalidOperationException("source probe transpiler invoked before PrepareProbe");
        }

        var code = instructions.ToList();
        // Every call is kept in order as (declaring type full name, name) so that
        // RenderCompatibility.TryValidateSourceBoundary can check the whole call sequence, not
        // just the anchors.
        var calls = new List<(string declaringType, string name)>();
        int clearMatches = 0, firstClear = -1, beginMatches = 0, firstBegin = -1;
        int sunDrawMatches = 0, firstSunDraw = -1, runMatches = 0, firstRun = -1, sphereMatches = 0, firstSphere = -1;
        int sunbloomMatches = 0, firstSunbloom = -1, bloomMatches = 0, firstBloom = -1;
        // The else-if chain lets each instruction count toward at most one anchor. The clear and
        // run anchors only match a plain Call, while the other anchors also match Callvirt.
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].opcode != OpCodes.Call && code[i].opcode != OpCodes.Callvirt)
            {
                continue;
            }

            if (code[i].operand is not MethodInfo method)
            {
                continue;
            }

            calls.Add((method.DeclaringType?.FullName ?? string.Empty, method.Name));
            if (code[i].opcode == OpCodes.Call && method.Equals(s_nativeClear))
            {
                clearMatches++;
                if (firstClear < 0)
                {
                    firstClear = i;
                }
            }
            else if (method.DeclaringType == typeof(RenderTarget) && method.Name == "BeginRendering")
            {
                beginMatches++;
                if (firstBegin < 0)
                {
                    firstBegin = i;
                }
            }
            else if (method.Equals(s_nativeSunDraw))
            {
                sunDrawMatches++;
                if (firstSunDraw < 0)
                {
                    firstSunDraw = i;
                }
            }
            else if (code[i].opcode == OpCodes.Call && method.Equals(s_nativeRun))
            {
                runMatches++;
                if (firstRun < 0)
                {
                    firstRun = i;
                }
            }
            else if (method.Equals(s_nativeSphere))
            {
                sphereMatches++;
                if (firstSphere < 0)
                {
                    firstSphere = i;
                }
            }
            else if (method.Equals(s_nativeSunbloom))
            {
                sunbloomMatches++;
                if (firstSunbloom < 0)
                {
                    firstSunbloom = i;
                }
            }
            else if (method.DeclaringType == typeof(OverallBloomRenderer) && method.Name == "Render")
            {
                bloomMatches++;
                if (firstBloom < 0)
                {
                    firstBloom = i;
                }
            }
        }

        // Zero or duplicate matches make the rewrite target ambiguous, so each count must be
        // exactly one; throwing here fails the transpilation instead of patching the wrong call.
        if (clearMatches != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: RenderImageEx.ClearDepthImages anchor count {clearMatches}");
        }
        if (beginMatches != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: RenderTarget.BeginRendering anchor count {beginMatches}");
        }
        if (sunDrawMatches != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: SunRenderer.Draw anchor count {sunDrawMatches}");
        }
        if (runMatches != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: StaticCelestialDistanceRendering.Run anchor count {runMatches}");
        }
        if (sphereMatches != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: StaticCelestial.RenderSphere anchor count {sphereMatches}");
        }
        if (sunbloomMatches != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: SunbloomRenderer.Render anchor count {sunbloomMatches}");
        }
        if (bloomMatches != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: OverallBloomRenderer.Render anchor count {bloomMatches}");
        }
        // The first indices must rise strictly in this order: clear, BeginRendering, sun draw,
        // distance run, sphere, sunbloom, overall bloom. Any swap throws.
        if (firstClear >= firstBegin || firstBegin >= firstSunDraw || firstSunDraw >= firstRun ||
            firstRun >= firstSphere || firstSphere >= firstSunbloom || firstSunbloom >= firstBloom)
        {
            throw new InvalidOperationException("source probe unsupported: render boundary anchors out of order");
        }

        // Walks back from BeginRendering, skipping Nop, and takes the two preceding instructions
        // as integer constants; a null from IntegerConstant is stored as int.MinValue so it can
        // never match.
        var literals = new List<int>();
        for (int i = firstBegin - 1; i >= 0 && literals.Count < 2; i--)
        {
            if (code[i].opcode == OpCodes.Nop)
            {
                continue;
            }
            literals.Add(IntegerConstant(code[i]) ?? int.MinValue);
        }

        // literals[0] is the value pushed last. For "ldc.i4.1; ldc.i4.0; call BeginRendering" the
        // list is [0, 1], so the flag is true, and the validator decides what a false flag means.
        bool expectedImmediates = literals.Count == 2 && literals[0] == 0 && literals[1] == 1;
        if (!RenderCompatibility.TryValidateSourceBoundary(calls, expectedImmediates, out var error))
        {
            throw new InvalidOperationException("source probe unsupported: " + error);
        }

        // Clear and run keep their opcode, labels and blocks and only get a new target. Sun draw,
        // sphere and sunbloom may have matched as Callvirt, so each is rebuilt as a plain Call to
        // its wrapper, which receives whatever the original call left on the stack.
        code[firstClear].operand = s_clearWrapper;
        var drawReplacement = new CodeInstruction(OpCodes.Call, s_sunDrawWrapper)
        {
            labels = { },
            blocks = { }
        };
        // Copying labels and exception blocks keeps branch targets and try/catch boundaries
        // attached to the replacement instruction.
        drawReplacement.labels.AddRange(code[firstSunDraw].labels);
        drawReplacement.blocks.AddRange(code[firstSunDraw].blocks);
        code[firstSunDraw] = drawReplacement;
        code[firstRun].operand = s_runWrapper;
        var sphereReplacement = new CodeInstruction(OpCodes.Call, s_sphereWrapper) { labels = { }, blocks = { } };
        sphereReplacement.labels.AddRange(code[firstSphere].labels);
        sphereReplacement.blocks.AddRange(code[firstSphere].blocks);
        code[firstSphere] = sphereReplacement;
        var sunbloomReplacement = new CodeInstruction(OpCodes.Call, s_sunbloomWrapper) { labels = { }, blocks = { } };
        sunbloomReplacement.labels.AddRange(code[firstSunbloom].labels);
        sunbloomReplacement.blocks.AddRange(code[firstSunbloom].blocks);
        code[firstSunbloom] = sunbloomReplacement;
        return code;
    }

    /// <summary>
    /// Requires one IOrbiter isinst and exactly one each of the other anchors; only the cast's
    /// index is used, and the other counts just confirm the expected method layout.
    /// </summary>
    internal static IEnumerable<CodeInstruction> TranspileNativeDistanceData(IEnumerable<CodeInstruction> instructions)
    {
        if (s_tinyBegin == null || s_tinyFilter == null)
        {
            throw new InvalidOperationException("tiny filter transpiler invoked before PrepareProbe");
        }

        var code = instructions.ToList();
        // DeviceVector.Add is matched by simple type name, so any generic instantiation named
        // DeviceVector counts.
        int casts = 0, firstCast = -1, appends = 0, diameters = 0, blends = 0, scales = 0, adds = 0;
        for (int i = 0; i < code.Count; i++)
        {
            if (code[i].opcode == OpCodes.Isinst && code[i].operand is Type type && type == typeof(IOrbiter))
            {
                casts++;
                if (firstCast < 0)
                {
                    firstCast = i;
                }
            }

            if (code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt)
            {
                // Calls whose operand is not a MethodInfo, such as constructor calls, are skipped
                // without counting.
                if (code[i].operand is not MethodInfo method)
                {
                    continue;
                }
                if (method.DeclaringType == typeof(StaticCelestialDistanceRendering))
                {
                    if (method.Name == "AppendStars") appends++;
                    else if (method.Name == "SpriteSphereBlend") blends++;
                    else if (method.Name == "GetApparentSizeScale" && method.GetParameters().Length == 1) scales++;
                }
                else if (method.DeclaringType == typeof(Camera) && method.Name == "GetObjectDiameterPixels") diameters++;
                else if (method.Name == "Add" && method.DeclaringType?.Name == "DeviceVector") adds++;
            }
        }

        if (casts != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: UpdateRenderData IOrbiter cast anchor count {casts}");
        }
        if (appends != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: UpdateRenderData AppendStars anchor count {appends}");
        }
        if (diameters != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: UpdateRenderData GetObjectDiameterPixels anchor count {diameters}");
        }
        if (blends != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: UpdateRenderData SpriteSphereBlend anchor count {blends}");
        }
        if (scales != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: UpdateRenderData GetApparentSizeScale(IOrbiter) anchor count {scales}");
        }
        if (adds != 1)
        {
            throw new InvalidOperationException($"source probe unsupported: UpdateRenderData DeviceVector.Add anchor count {adds}");
        }

        // Replaces "isinst IOrbiter" with "ldarg.0; ldarg.1; call filter": the cast object stays
        // on the stack, and the filter takes it plus arguments 0 and 1 and leaves an IOrbiter or
        // null, just as isinst would.
        var filteredCast = new CodeInstruction(OpCodes.Ldarg_0);
        filteredCast.labels.AddRange(code[firstCast].labels);
        filteredCast.blocks.AddRange(code[firstCast].blocks);
        code[firstCast].labels.Clear();
        code[firstCast].blocks.Clear();
        code[firstCast] = filteredCast;
        // These inserts sit after the cast, so they do not move firstCast; the begin hook is added
        // at index 0 only afterwards, so the cast index never needs adjusting.
        code.Insert(firstCast + 1, new CodeInstruction(OpCodes.Ldarg_1));
        code.Insert(firstCast + 2, new CodeInstruction(OpCodes.Call, s_tinyFilter));

        // Moving the first instruction's labels onto the new entry call means any branch to the
        // method start now also runs the begin hook.
        var begin = new CodeInstruction(OpCodes.Ldarg_0);
        begin.labels.AddRange(code[0].labels);
        begin.blocks.AddRange(code[0].blocks);
        code[0].labels.Clear();
        code[0].blocks.Clear();
        code.Insert(0, begin);
        code.Insert(1, new CodeInstruction(OpCodes.Ldarg_1));
        code.Insert(2, new CodeInstruction(OpCodes.Call, s_tinyBegin));
        return code;
    }

    /// <summary>
    /// Resets the active viewport and frame index first, so the filter passes everything through
    /// unless this call fully arms it for the main viewport.
    /// </summary>
    private static void BeginNativeDistanceData(IViewport viewport, int frameIndex)
    {
        s_tinyActiveViewport = null;
        s_tinyActiveFrameIndex = -1;
        // For other viewports the last main snapshot and omission map are left in place, so the
        // status text can still report them.
        if (!ReferenceEquals(viewport, Program.MainViewport))
        {
            return;
        }
        // While the probe is off, failed or recording-disabled, the main-view state is dropped so
        // stale omissions are never reported or reused.
        if (!s_mainProbeEnabled || s_mainFailed || s_recordingDisabled ||
            s_tinyFilterFailed || s_getGlobalFrameIndex == null)
        {
            s_tinyMainSnapshot = null;
            s_tinyMainObserver = default;
            s_tinyMainOmitted.Clear();
            return;
        }
        try
        {
            // The captured snapshot must belong to the same resource frame as the native call;
            // otherwise filtering stays off for this pass.
            if (!ObserverSnapshot.TryCapture(s_getGlobalFrameIndex, out var snapshot, out _) || snapshot == null ||
                snapshot.ResourceFrameIndex != frameIndex)
            {
                s_tinyMainSnapshot = null;
                s_tinyMainObserver = default;
                s_tinyMainOmitted.Clear();
                return;
            }
            s_tinyMainSnapshot = snapshot;
            s_tinyMainObserver = EffectiveObserver(snapshot);
            s_tinyMainOmitted.Clear();
            s_tinyActiveViewport = viewport;
            s_tinyActiveFrameIndex = frameIndex;
        }
        catch (Exception ex)
        {
            // Any exception disables the filter for later calls and leaves the active viewport
            // cleared, so native drawing goes ahead unfiltered.
            DisableTinyDistanceFilter(ex, "begin");
        }
    }

    /// <summary>
    /// Returns null to leave the object out of native drawing, or the orbiter to keep it. A
    /// non-IOrbiter source gives null, the same result as the isinst it replaces.
    /// </summary>
    private static IOrbiter? FilterNativeDistantOrbiter(object source, IViewport viewport, int frameIndex)
    {
        if (source is not IOrbiter orbiter)
        {
            return null;
        }
        // Filtering only happens when the viewport, resource frame, shader slot 0–7, camera frame
        // and global frame index all match the snapshot armed by Begin. Any mismatch returns the
        // orbiter so native behaviour is unchanged.
        if (!s_mainProbeEnabled || s_mainFailed || s_recordingDisabled || s_tinyFilterFailed ||
            s_tinyMainSnapshot is not { } snapshot || !ReferenceEquals(viewport, s_tinyActiveViewport) ||
            frameIndex != s_tinyActiveFrameIndex || !ReferenceEquals(viewport, snapshot.MainViewport) ||
            frameIndex != snapshot.ResourceFrameIndex || viewport.ShaderSlot is < 0 or > 7 ||
            GlobalShaderBindings.CameraData(viewport.ShaderSlot).Frame != snapshot.CameraData.Frame ||
            s_getGlobalFrameIndex == null || s_getGlobalFrameIndex() != snapshot.GlobalFrameIndex)
        {
            return orbiter;
        }
        // Only StaticCelestial bodies are candidates, and the camera's effective nearby celestial
        // is never omitted.
        if (source is not StaticCelestial body || ReferenceEquals(body, snapshot.MainCamera.GetEffectiveNearbyCelestial()))
        {
            return orbiter;
        }
        // The map works as a per-frame cache: a body already omitted in this frame is dropped
        // again without recomputing its size.
        if (s_tinyMainOmitted.ContainsKey(body))
        {
            return null;
        }
        try
        {
            if (Program.GetPlanetRenderer()?.TextureStreamer is not { } streamer)
            {
                return orbiter;
            }
            // If the view cone or the source candidate cannot be built, the body is kept rather
            // than guessed about.
            if (!TryComputeMainViewCone(snapshot, out var coneCenter, out var viewCorner, out var coneReason) ||
                !TryBuildSourceCandidate(snapshot, s_tinyMainObserver, streamer, coneCenter, viewCorner, body,
                    false, out var candidate, out _, out _))
            {
                return orbiter;
            }
            // A finite observed diameter at or below TinyBodyPixelCutoff is recorded and omitted;
            // for example, 3.40 px is stored and the body skipped, while NaN or infinity keeps it.
            if (double.IsFinite(candidate.ObservedPixelDiameter) && candidate.ObservedPixelDiameter <= TinyBodyPixelCutoff)
            {
                s_tinyMainOmitted[body] = candidate.ObservedPixelDiameter;
                return null;
            }
        }
        catch (Exception ex)
        {
            // After a failure the body is still returned, and later calls stop at the
            // s_tinyFilterFailed check.
            DisableTinyDistanceFilter(ex, "classify");
        }
        return orbiter;
    }

    /// <summary>
    /// Sets the failure flag and clears the active viewport, but keeps the omission map. Only the
    /// first failure is written to the status and console, until ClearTinyDistanceState resets it
    /// to "none".
    /// </summary>
    private static void DisableTinyDistanceFilter(Exception ex, string phase)
    {
        s_tinyFilterFailed = true;
        s_tinyActiveViewport = null;
        s_tinyActiveFrameIndex = -1;
        if (s_tinyFailureStatus == "none")
        {
            s_tinyFailureStatus =
                $"main probe tiny omission disabled ({phase}: {ex.GetType().Name}: {ex.Message}); already-omitted bodies this frame retained for diagnostics; native fallback continues";
            Console.WriteLine("KSARS: " + s_tinyFailureStatus);
        }
    }

    /// <summary>
    /// True only when the stored main snapshot has the same viewport, camera, vehicle, frame
    /// indices, screen size, view/projection, position and observer velocity as the given one. All
    /// comparisons are exact, so any change in a float makes it false.
    /// </summary>
    private static bool TinyClassificationsMatch(ObserverSnapshot snapshot, in PresentationVelocity observer)
    {
        if (s_tinyMainSnapshot is not { } main)
        {
            return false;
        }
        return ReferenceEquals(main.MainViewport, snapshot.MainViewport) &&
               ReferenceEquals(main.MainCamera, snapshot.MainCamera) &&
               ReferenceEquals(main.FollowedVehicle, snapshot.FollowedVehicle) &&
               main.ResourceFrameIndex == snapshot.ResourceFrameIndex &&
               main.GlobalFrameIndex == snapshot.GlobalFrameIndex &&
               main.CameraData.Frame == snapshot.CameraData.Frame &&
               main.CameraData.ScreenWidth == snapshot.CameraData.ScreenWidth &&
               main.CameraData.ScreenHeight == snapshot.CameraData.ScreenHeight &&
               main.CameraData.View.Equals(snapshot.CameraData.View) &&
               main.CameraData.Projection.Equals(snapshot.CameraData.Projection) &&
               main.PositionEcl.X == snapshot.PositionEcl.X && main.PositionEcl.Y == snapshot.PositionEcl.Y &&
               main.PositionEcl.Z == snapshot.PositionEcl.Z &&
               s_tinyMainObserver.Q == observer.Q && s_tinyMainObserver.Speed == observer.Speed &&
               s_tinyMainObserver.Direction.X == observer.Direction.X &&
               s_tinyMainObserver.Direction.Y == observer.Direction.Y &&
               s_tinyMainObserver.Direction.Z == observer.Direction.Z;
    }

    /// <summary>
    /// Resets every piece of tiny-filter state, including the failure flag and status, so the
    /// filter can run again after a failure.
    /// </summary>
    private static void ClearTinyDistanceState()
    {
        s_tinyActiveViewport = null;
        s_tinyActiveFrameIndex = -1;
        s_tinyMainSnapshot = null;
        s_tinyMainObserver = default;
        s_tinyMainOmitted.Clear();
        s_tinyFilterFailed = false;
        s_tinyFailureStatus = "none";
    }

    /// <summary>
    /// Joins the status parts with " | ". Main body ids are listed only for a prepared frame, and
    /// the observer and native frame are added when a last snapshot exists.
    /// </summary>
    internal static string GetStatus()
    {
        var mainFrame = s_preparedMainFrame;
        var mainOwned = mainFrame is { Prepared: true } ? mainFrame.Bodies.Where(body => s_mainOwnership.Owns(mainFrame.Snapshot, body)).Select(b => b.Id).ToList() : new List<string>();
        var mainText = mainOwned.Count > 0 ? "mainBodies=[" + string.Join(",", mainOwned) + "]" : "mainBodies=none";
        var culled = s_mainOwnership.CulledBodies.OfType<StaticCelestial>().Select(b => b.Id).ToList();
        var culledText = culled.Count > 0 ? "mainCulled=[" + string.Join(",", culled) + "]" : "mainCulled=none";
        // Each omitted body is shown as "id:3.40px" when a finite diameter was recorded for it, or
        // as "id:unrecorded" when it was not.
        var omission = s_mainOwnership.OmittedBodies.OfType<StaticCelestial>()
            .Select(b => s_tinyMainOmitted.TryGetValue(b, out var d) && double.IsFinite(d) ? $"{b.Id}:{d:F2}px" : b.Id + ":unrecorded")
            .ToList();
        var omissionText = omission.Count > 0
            ? "mainOmitted=[" + string.Join(",", omission) + "] observed<=6px tiny distant-body omission: nonphysical visibility simplification"
            : "mainOmitted=none";
        // Native omissions are listed only when the tiny snapshot and observer match the current
        // snapshot exactly, so omissions from an older frame or another observer are not shown as
        // current.
        bool observerTinyMatches = s_lastSnapshot is { } observerSnapshot &&
            TinyClassificationsMatch(observerSnapshot, EffectiveObserver(observerSnapshot));
        var nativeOmittedList = observerTinyMatches
            ? s_tinyMainOmitted.Where(kv => kv.Key is StaticCelestial && double.IsFinite(kv.Value))
                .Select(kv => $"{((StaticCelestial)kv.Key).Id}:{kv.Value:F2}px").ToList()
            : new List<string>();
        var nativeOmittedText = nativeOmittedList.Count > 0
            ? "nativeOmitted=[" + string.Join(",", nativeOmittedList) +
              "] actual native sprite omissions this frame (observed<=6px; nonphysical visibility simplification)"
            : "nativeOmitted=none";
        var tinyText = "tinyFilterFailure=" + s_tinyFailureStatus;
        // The generation is shown one-based, for example "frozen generation 1/N" while Generation
        // is 0; the retained count adds the source and solar archives.
        var generationText = $"frozen generation {s_captureGeneration.Generation + 1}/{ProbeCaptureGeneration.MaxGenerations} retained={s_captureArchive.Count + s_solarArchive.Count}";
        var epochText = $"rendererEpoch={s_rendererEpoch} boundaryVerified={s_rebuildBoundaryVerified}";
        var mainSolarText = $"mainSolarPrepared={s_mainSolarPrepared} mainSolarPresented={s_mainSolarPresented}";
        if (s_lastSnapshot == null)
        {
            return $"{s_status} | {s_mainStatus} | {s_mainSolarStatus} | {mainSolarText} | {mainText} | {culledText} | {omissionText} | {nativeOmittedText} | {tinyText} | mainFirstSubmissionRecorded={s_firstMainRecordLogged} | {epochText} | {s_solarStatus} | {s_solarCoverageStatus} | {s_solarDepthInspectionStatus} | {s_solarGlareStatus} | {s_starStatus} | {s_milkyWayStatus} | {s_lightingStatus} | {s_shadowStatus} | {MediaStatus} | {generationText} | {s_axisDiagnostic}";
        }

        var snapshot = s_lastSnapshot;
        return $"{s_status} | current observer={snapshot.FollowedVehicle.Id} nativeFrame={snapshot.CameraData.Frame} (frozen captures keep their own recorded epoch) | {s_mainStatus} | {s_mainSolarStatus} | {mainSolarText} | {mainText} | {culledText} | {omissionText} | {nativeOmittedText} | {tinyText} | mainFirstSubmissionRecorded={s_firstMainRecordLogged} | {epochText} | {s_solarStatus} | {s_solarCoverageStatus} | {s_solarDepthInspectionStatus} | {s_solarGlareStatus} | {s_starStatus} | {s_milkyWayStatus} | {s_lightingStatus} | {s_shadowStatus} | {MediaStatus} | {generationText} | {s_axisDiagnostic}";
    }

    /// <summary>
    /// Edits the override as beta, using gamma = 1/sqrt(1 − beta²): beta 0.6 gives gamma 1.25, and
    /// a gamma of 2 gives beta sqrt(1 − 1/4) ≈ 0.8660. The slider, then the beta field, then the
    /// gamma field can each set beta, and a later edit in the same frame wins.
    /// </summary>
    private static void DrawSpeedOverrideControls()
    {
        ImGui.Text($"current observer speed: beta={s_effectiveBeta:G9}");
        ImGui.Checkbox("Override observer speed", ref s_betaOverrideEnabled);
        if (!s_betaOverrideEnabled)
        {
            return;
        }
        double beta = s_betaOverride;
        double gamma = 1.0 / Math.Sqrt(1.0 - beta * beta);
        // The slider covers gamma from 1 to 1e6, so a larger gamma shows at the slider's maximum
        // without changing beta unless the slider is moved.
        float sliderGamma = (float)Math.Min(gamma, 1000000.0);
        ImGui.SetNextItemWidth(220.0f);
        if (ImGui.SliderFloat("gamma (log)", ref sliderGamma, 1.0f, 1000000.0f, default, ImGuiSliderFlags.Logarithmic | ImGuiSliderFlags.AlwaysClamp))
        {
            // Values below 1 are raised to 1, which gives beta 0.
            double requested = Math.Max(1.0, sliderGamma);
            beta = Math.Sqrt(1.0 - 1.0 / (requested * requested));
        }
        ImGui.SameLine();
        ImGui.SetNextItemWidth(130.0f);
        double betaInput = beta;
        if (ImGui.InputDouble("##betaInput", ref betaInput, 0.0, 0.0, "%.17g"))
        {
            beta = betaInput;
        }
        ImGui.SameLine();
        ImGui.SetNextItemWidth(110.0f);
        double gammaInput = gamma;
        if (ImGui.InputDouble("gamma##gammaInput", ref gammaInput, 0.0, 0.0, "%.7g"))
        {
            double requested = Math.Max(1.0, gammaInput);
            beta = Math.Sqrt(1.0 - 1.0 / (requested * requested));
        }
        // Keeps beta in [0, 0.999999999999999]; a beta of 1 would make the next frame's gamma
        // infinite. The upper limit corresponds to a gamma of about 2.2e7.
        s_betaOverride = Math.Clamp(beta, 0.0, 0.999999999999999);
    }

    internal static void DrawProbeGui()
    {
        DrawSpeedOverrideControls();
        // A queued generation freezes the current captures at the next recorded frame.
        if (ImGui.Button("Recapture sources"))
        {
            // TryQueue may decline a request, for example once the generation limit is reached;
            // nothing here reports that.
            s_captureGeneration.TryQueue();
        }
        // Mode 0 is the plain composite; 1-6 are the shader's debug views of body 0-3.
        ImGui.SliderInt("composite debug mode", ref s_compositeDebugMode, 0, 6);
        // The body index ranges over 0 to MaxBodies − 1 of the atlas composite.
        ImGui.SliderInt("composite debug body", ref s_compositeDebugBody, 0, AtlasCompositeProbe.MaxBodies - 1);
        // Each capture gets a 256×256 preview; textures that are not registered are skipped inside
        // DrawPreview.
        foreach (var capture in s_captures)
        {
            DrawPreview("source " + capture.BodyId, capture.TextureRegistered, capture.Texture, 256f, 256f);
        }
        if (s_solarCapture is { } solar)
        {
            DrawPreview("solar " + solar.SunId, solar.TextureRegistered, solar.Texture, 256f, 256f);
            if (solar.Coverage is { } coverage) DrawPreview("solar coverage", coverage.TextureRegistered, coverage.Texture, 256f, 256f);
            if (solar.DepthInspection is { } depth) DrawPreview("solar depth inspection", depth.TextureRegistered, depth.Texture, 768f, 256f);
        }
        if (s_previewComposite is { } composite)
        {
            // The composite preview uses the fixed atlas width and the composite's own height.
            DrawPreview("composite", composite.TextureRegistered, composite.Texture, AtlasCompositeProbe.CompositeWidth, composite.CompositeHeight);
        }
    }

    /// <summary>
    /// Draws nothing, not even the caption, until the texture is registered, so ImGui never gets an
    /// unregistered texture reference.
    /// </summary>
    private static void DrawPreview(string caption, bool registered, ImTextureRef texture, float width, float height)
    {
        if (!registered)
        {
            return;
        }
        ImGui.Text(caption);
        ImGui.Image(texture, new float2(width, height));
    }
}
