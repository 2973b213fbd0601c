/*
 * Checks through reflection that the host game's render methods and fields still have the shapes
 * this renderer hooks, then caches them for later frames. It also records per-probe state that the
 * frame hooks share. PrepareProbe runs every check first and throws InvalidOperationException on
 * the first mismatch, so cached hooks are stored only after all checks pass. OnRendererRebuilt
 * depends on that result: if PrepareProbe did not finish, it disables every probe and frees
 * nothing. Otherwise it disposes the per-frame resources once native work is idle, drops their
 * references, increments the renderer epoch and re-arms probes that asked to retry.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using HarmonyLib;
using RenderCore;
using RenderCore.Systems;

namespace KSARS.Visuals
{
    internal static partial class RelativisticSpaceRenderer
    {
        /// <summary>
        /// MaxCaptures and TinyBodyPixelCutoff match the limits written into the main probe status
        /// text: at most 2 resolved bodies, and a native size above 6px for a resolved capture.
        /// </summary>
        private const int SourceTileSize = 512; private const int SourceGuardPixels = 8; private const int MaxCaptures = 2; private const int MaxFrozenCaptures = 9; private const double TinyBodyPixelCutoff = 6;
        /// <summary>
        /// Each native method is stored next to the static wrapper of this class that takes its
        /// place. PrepareProbe checks that the wrapper's parameters match the native method, with
        /// the instance as an extra first parameter when the native method is an instance method.
        /// </summary>
        private static MethodInfo s_nativeClear, s_clearWrapper, s_nativeRun, s_nativeSphere, s_runWrapper, s_sphereWrapper, s_nativeSunDraw, s_sunDrawWrapper, s_nativeSunbloom, s_sunbloomWrapper;
        private static FieldInfo s_sunflareMemoryField, s_sunflareBuffersField, s_sunflareFrameCountField;
        /// <summary>
        /// These are compiled expression-tree getters, built in PrepareProbe, that read a static
        /// int field and two private instance fields without calling FieldInfo.GetValue each frame.
        /// </summary>
        private static Func<int> s_getGlobalFrameIndex; private static Func<KSA.StaticCelestial, KSA.DistantSphereRenderer> s_getDistantRenderer; private static Func<KSA.DistantSphereRenderer, KSA.DistantSphereMaterialData> s_getMaterial; private static Func<Core.Renderer, SyncObjects> s_getSyncObjects;
        /// <summary>
        /// s_mainFrames and s_mainRing are per-frame-slot arrays. OnRendererRebuilt disposes the
        /// frames and drops both arrays only after retirement succeeds.
        /// </summary>
        private static MainAtlasFrame[] s_mainFrames; private static SyncObjects[] s_mainRing; private static MainAtlasFrame s_preparedMainFrame; private static SolarGlowShaderSources s_solarGlareSources; private static bool s_solarGlareCtorFailed; private static string s_solarGlareError;
        /// <summary>
        /// s_tinyBegin and s_tinyFilter stay null unless the main probe is enabled when
        /// PrepareProbe runs.
        /// </summary>
        private static bool s_mainSolarPrepared, s_mainSolarPresented; private static MethodInfo s_tinyBegin, s_tinyFilter; private static KSA.IViewport s_tinyActiveViewport; private static ObserverSnapshot s_tinyMainSnapshot; private static PresentationVelocity s_tinyMainObserver; private static bool s_tinyFilterFailed;
        private static AtlasCompositeProbe[] s_composites; private static AtlasCompositeProbe s_previewComposite; private static SolarProbeCapture s_solarCapture;
        /// <summary>
        /// s_recordingDisabled is the global stop. Once it is set, OnRendererRebuilt no longer
        /// clears the main or composite failure flags.
        /// </summary>
        private static bool s_mainProbeEnabled, s_mainFailed, s_solarFailed, s_recordingDisabled, s_compositeFailed, s_firstMainRecordLogged; private static ObserverSnapshot s_lastSnapshot; private static bool s_constraintLogged;
        /// <summary>
        /// s_rebuildBoundaryVerified becomes true only as the last step of a successful
        /// PrepareProbe. s_rendererEpoch counts rebuilds that retired their resources cleanly.
        /// </summary>
        private static MethodInfo s_rebuildMethod; private static bool s_rebuildBoundaryVerified; private static int s_rendererEpoch; private static bool s_mainRetryAfterRebuild, s_compositeRetryAfterRebuild;
        private static int s_compositeDebugMode, s_compositeDebugBody; private static bool s_betaOverrideEnabled; private static double s_effectiveBeta; private static bool s_overrideUsedCameraDirection;
        private static MethodInfo s_nativeDescriptorSet, s_lightingDescriptorSet; private static bool s_lightingProbeInstalled, s_lightingFailed, s_lightingAnchorMissed; private static VesselLightingUbo s_lightingResources; private static bool s_lightingPreparedOk; private static long s_lightingPresented;
        private static bool s_mediaInstalled, s_mediaFailed, s_mediaAnchorMissed; private static long s_mediaTransformed, s_mediaTranspiledCalls, s_mediaShadingRestored; private static FieldInfo s_lightingDataField; private static FieldInfo s_sunPositionEgoField;
        private static MethodInfo s_sunbloomNativeSet, s_sunbloomApparentSet; private static int s_sunbloomAnchors; private static bool s_sunbloomBound, s_sunbloomRadianceBound, s_sunbloomTransformFailureLogged;
        private static MethodInfo s_milkyWayRenderMethod; private static RelativisticMilkyWayPass s_milkyWayPass; private static bool s_milkyWayProbeInstalled, s_milkyWayFailed; private static long s_milkyWayPresented; private static ThermalSpectrumTable s_milkyWayTable;
        private static MethodInfo s_starRenderMethod; private static RelativisticStarPass s_starPass; private static bool s_starProbeInstalled, s_starFailed; private static long s_starPresented;
        private static MethodInfo s_nativeGetCsm, s_csmForWriter, s_csmForDepthPass, s_shadowRingUpdate; private static FieldInfo s_shadowPointSamplerField, s_shadowSamplerField;
        private static bool s_shadowProbeInstalled, s_shadowFailed, s_shadowAnchorMissed, s_vesselShadowActive, s_recordingOwnedShadow; private static KSA.Rendering.Lighting.CascadedShadowSystem s_ownedCsm;
        private static long s_shadowPresented;

        /// <summary>
        /// Takes a member map keyed as "Type::member". Some members must come from this map; others
        /// are found here by name. Any absent or reshaped member throws with a message that starts
        /// with "source probe unsupported".
        /// </summary>
        internal static void PrepareProbe(IReadOnlyDictionary<string, MemberInfo> members)
        {
            // Clears the rebuild and tiny-filter hooks before any check runs. If a later check
            // throws, s_rebuildBoundaryVerified stays false and OnRendererRebuilt takes its
            // disable-everything path instead of retiring resources.
            s_rebuildMethod = null; s_rebuildBoundaryVerified = false; s_tinyBegin = null; s_tinyFilter = null; ClearTinyDistanceState();
            // RenderGame must be declared directly on KSA.Program and be a concrete instance
            // method. A method inherited from a base type or a static method with the same key is
            // rejected.
            if (members == null || !members.TryGetValue("KSA.Program::RenderGame", out MemberInfo renderGameMember) || renderGameMember is not MethodInfo renderGameMethod || renderGameMethod.DeclaringType != typeof(KSA.Program) || renderGameMethod.IsStatic || renderGameMethod.IsAbstract)
                throw new InvalidOperationException("source probe unsupported: KSA.Program::RenderGame member mapping missing or mismatched");
            ParameterInfo[] renderGameParameters = renderGameMethod.GetParameters();
            // The signature must be exactly (AcquiredFrame, double). The return type is not
            // checked here.
            if (renderGameParameters.Length != 2 || renderGameParameters[0].ParameterType != typeof(RenderCore.AcquiredFrame) || renderGameParameters[1].ParameterType != typeof(double))
                throw new InvalidOperationException("source probe unsupported: KSA.Program::RenderGame signature changed");
            if (members == null || !members.TryGetValue("KSA.Program::RebuildRenderer", out MemberInfo rebuildMember) || rebuildMember is not MethodInfo rebuildMethod || rebuildMethod.DeclaringType != typeof(KSA.Program) || rebuildMethod.IsStatic || rebuildMethod.IsAbstract)
                throw new InvalidOperationException("source probe unsupported: KSA.Program::RebuildRenderer member mapping missing or mismatched");
            ParameterInfo[] rebuildParameters = rebuildMethod.GetParameters();
            // RebuildRenderer must return void and take a single bool.
            if (rebuildMethod.ReturnType != typeof(void) || rebuildParameters.Length != 1 || rebuildParameters[0].ParameterType != typeof(bool))
                throw new InvalidOperationException("source probe unsupported: KSA.Program::RebuildRenderer signature changed");
            List<CodeInstruction> rebuildInstructions;
            // Reads the unpatched IL through Harmony, so patches applied earlier do not change
            // what is checked. Any read error is wrapped with the exception type and message.
            try { rebuildInstructions = PatchProcessor.GetOriginalInstructions(rebuildMethod); }
            catch (Exception ex) { throw new InvalidOperationException($"source probe unsupported: KSA.Program::RebuildRenderer original instructions unreadable ({ex.GetType().Name}: {ex.Message})", ex); }
            // Gathers three facts for the boundary check: every direct call as (declaring type,
            // name, return type), the sequence of non-nop instructions, and the number of ret
            // instructions.
            List<(string DeclaringType, string Name, string ReturnClr)> rebuildMethodCalls = new List<(string, string, string)>(); List<(string Opcode, string Operand)> rebuildInstructionTail = new List<(string, string)>(); int rebuildReturnCount = 0;
            foreach (CodeInstruction instruction in rebuildInstructions)
            {
                // Ret is counted before the nop skip, although a ret is never a nop, so the count
                // includes every return in the method body.
                if (instruction.opcode == OpCodes.Ret) rebuildReturnCount++;
                // Nops are left out so they cannot fill the eight-instruction tail that is checked
                // later.
                if (instruction.opcode == OpCodes.Nop) continue;
                rebuildInstructionTail.Add((instruction.opcode.ToString(), MemberName(instruction.operand)));
                // Only calls whose operand is a MethodInfo are recorded, so constructor calls do
                // not appear. A null declaring type or return type name becomes an empty string.
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && instruction.operand is MethodInfo instructionMethod) rebuildMethodCalls.Add((instructionMethod.DeclaringType?.FullName ?? string.Empty, instructionMethod.Name, instructionMethod.ReturnType.FullName ?? string.Empty));
            }
            // Passes only the last eight non-nop instructions as the tail. If the idle-boundary
            // check fails, the whole probe is refused, because OnRendererRebuilt relies on this
            // boundary before it disposes anything.
            if (!RenderCompatibility.TryValidateRebuildBoundary(rebuildMethodCalls, rebuildReturnCount, rebuildInstructionTail.TakeLast(8).ToList(), out string rebuildError)) throw new InvalidOperationException("source probe unsupported: KSA.Program::RebuildRenderer idle boundary " + rebuildError);
            // The frame index must be a static int on GlobalShaderBindings, because it is compiled
            // below into a parameterless getter.
            if (members == null || !members.TryGetValue("KSA.GlobalShaderBindings::_currentFrame", out MemberInfo frameMember) || frameMember is not FieldInfo frameField || frameField.DeclaringType != typeof(KSA.GlobalShaderBindings) || !frameField.IsStatic || frameField.FieldType != typeof(int)) throw new InvalidOperationException("source probe unsupported: KSA.GlobalShaderBindings::_currentFrame field missing or mismatched");
            // DeclaredOnly means a field with this name declared only on a base class is not found
            // and counts as a mismatch.
            FieldInfo distantField = typeof(KSA.StaticCelestial).GetField("_distantRenderer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); if (distantField == null || distantField.FieldType != typeof(KSA.DistantSphereRenderer)) throw new InvalidOperationException("source probe unsupported: KSA.StaticCelestial::_distantRenderer field missing or mismatched");
            FieldInfo materialField = typeof(KSA.DistantSphereRenderer).GetField("_material", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); if (materialField == null || materialField.FieldType != typeof(KSA.DistantSphereMaterialData)) throw new InvalidOperationException("source probe unsupported: KSA.DistantSphereRenderer::_material field missing or mismatched");
            // From here on, each native target is checked together with its replacement wrapper. A
            // missing wrapper fails just as a changed native signature does. The wrappers' return
            // types are not checked.
            MethodInfo clear = typeof(KSA.Rendering.RenderImageEx).GetMethod("ClearDepthImages", BindingFlags.Public | BindingFlags.Static); if (clear == null || clear.ReturnType != typeof(void) || !ParametersAre(clear, typeof(KSA.Rendering.RenderTarget), typeof(CommandBuffer))) throw new InvalidOperationException("source probe unsupported: KSA.Rendering.RenderImageEx::ClearDepthImages(RenderTarget,CommandBuffer) missing or mismatched");
            MethodInfo clearWrapper = typeof(RelativisticSpaceRenderer).GetMethod("ClearDepthAndRecordSource", BindingFlags.NonPublic | BindingFlags.Static); if (clearWrapper == null || !ParametersAre(clearWrapper, typeof(KSA.Rendering.RenderTarget), typeof(CommandBuffer))) throw new InvalidOperationException("source probe unsupported: ClearDepthAndRecordSource wrapper missing");
            MethodInfo run = typeof(KSA.StaticCelestialDistanceRendering).GetMethod("Run", BindingFlags.Public | BindingFlags.Static); if (run == null || run.ReturnType != typeof(void) || !ParametersAre(run, typeof(CommandBuffer), typeof(KSA.IViewport), typeof(int))) throw new InvalidOperationException("source probe unsupported: KSA.StaticCelestialDistanceRendering::Run signature changed");
            MethodInfo sphere = typeof(KSA.StaticCelestial).GetMethod("RenderSphere", BindingFlags.Instance | BindingFlags.Public); if (sphere == null || sphere.ReturnType != typeof(void) || !ParametersAre(sphere, typeof(KSA.IViewport), typeof(CommandBuffer), typeof(int))) throw new InvalidOperationException("source probe unsupported: KSA.StaticCelestial::RenderSphere signature changed");
            MethodInfo runWrapper = typeof(RelativisticSpaceRenderer).GetMethod("RunNativeDistanceAndComposite", BindingFlags.NonPublic | BindingFlags.Static); if (runWrapper == null || !ParametersAre(runWrapper, typeof(CommandBuffer), typeof(KSA.IViewport), typeof(int))) throw new InvalidOperationException("source probe unsupported: RunNativeDistanceAndComposite wrapper missing");
            MethodInfo sphereWrapper = typeof(RelativisticSpaceRenderer).GetMethod("RenderNativeSphereOrAtlas", BindingFlags.NonPublic | BindingFlags.Static); if (sphereWrapper == null || !ParametersAre(sphereWrapper, typeof(KSA.StaticCelestial), typeof(KSA.IViewport), typeof(CommandBuffer), typeof(int))) throw new InvalidOperationException("source probe unsupported: RenderNativeSphereOrAtlas wrapper missing");
            // SunRenderer.Draw is checked here and its IL is read below for the solar queue
            // boundary.
            MethodInfo sunDraw = typeof(KSA.Rendering.Sun.SunRenderer).GetMethod("Draw", BindingFlags.Public | BindingFlags.Instance); if (sunDraw == null || sunDraw.ReturnType != typeof(void) || !ParametersAre(sunDraw, typeof(ViewHandle))) throw new InvalidOperationException("source probe unsupported: KSA.Rendering.Sun.SunRenderer::Draw signature changed");
            MethodInfo sunWrapper = typeof(RelativisticSpaceRenderer).GetMethod("QueueNativeSunOrAtlas", BindingFlags.NonPublic | BindingFlags.Static); if (sunWrapper == null || !ParametersAre(sunWrapper, typeof(KSA.Rendering.Sun.SunRenderer), typeof(ViewHandle))) throw new InvalidOperationException("source probe unsupported: QueueNativeSunOrAtlas wrapper missing");
            MethodInfo sunbloomRender = typeof(KSA.SunbloomRenderer).GetMethod("Render", BindingFlags.Public | BindingFlags.Instance); if (sunbloomRender == null || sunbloomRender.ReturnType != typeof(void) || !ParametersAre(sunbloomRender, typeof(CommandBuffer), typeof(KSA.IViewport), typeof(int))) throw new InvalidOperationException("source probe unsupported: KSA.SunbloomRenderer::Render signature changed");
            MethodInfo sunbloomWrapper = typeof(RelativisticSpaceRenderer).GetMethod("RenderSunbloomOrAtlas", BindingFlags.NonPublic | BindingFlags.Static); if (sunbloomWrapper == null || !ParametersAre(sunbloomWrapper, typeof(KSA.SunbloomRenderer), typeof(CommandBuffer), typeof(KSA.IViewport), typeof(int))) throw new InvalidOperationException("source probe unsupported: RenderSunbloomOrAtlas wrapper missing");
            // The three sunflare fields are taken from the member map, not looked up by name, and
            // must be declared on SunbloomRenderer with the exact types MappedMemory, BufferEx and
            // int.
            if (members == null || !members.TryGetValue("KSA.SunbloomRenderer::_sunflareMemory", out MemberInfo sunflareMemberRaw) || sunflareMemberRaw is not FieldInfo sunflareMemoryOriginal || sunflareMemoryOriginal.DeclaringType != typeof(KSA.SunbloomRenderer) || sunflareMemoryOriginal.FieldType != typeof(MappedMemory))
                throw new InvalidOperationException("source probe unsupported: KSA.SunbloomRenderer::_sunflareMemory field missing or mismatched");
            if (members == null || !members.TryGetValue("KSA.SunbloomRenderer::_sunflareBuffers", out MemberInfo sunflareBuffersMemberRaw) || sunflareBuffersMemberRaw is not FieldInfo sunflareBuffersOriginal || sunflareBuffersOriginal.DeclaringType != typeof(KSA.SunbloomRenderer) || sunflareBuffersOriginal.FieldType != typeof(BufferEx))
                throw new InvalidOperationException("source probe unsupported: KSA.SunbloomRenderer::_sunflareBuffers field missing or mismatched");
            if (members == null || !members.TryGetValue("KSA.SunbloomRenderer::_frameCount", out MemberInfo sunflareCountMemberRaw) || sunflareCountMemberRaw is not FieldInfo sunflareCountOriginal || sunflareCountOriginal.DeclaringType != typeof(KSA.SunbloomRenderer) || sunflareCountOriginal.FieldType != typeof(int))
                throw new InvalidOperationException("source probe unsupported: KSA.SunbloomRenderer::_frameCount field missing or mismatched");
            // Only the name and the void return of SunMeshRenderable.Draw are checked. Its IL is
            // what matters, and it is validated with the Sun queue below.
            MethodInfo sunMeshDraw = typeof(KSA.Rendering.Sun.SunMeshRenderable).GetMethod("Draw", BindingFlags.Public | BindingFlags.Instance);
            if (sunMeshDraw == null || sunMeshDraw.ReturnType != typeof(void)) throw new InvalidOperationException("source probe unsupported: KSA.Rendering.Sun.SunMeshRenderable::Draw signature changed");
            List<CodeInstruction> sunQueueInstructions, sunMeshInstructions;
            // Both IL reads share one handler, so a failure in either one gives the same message.
            try
            {
                sunQueueInstructions = PatchProcessor.GetOriginalInstructions(sunDraw);
                sunMeshInstructions = PatchProcessor.GetOriginalInstructions(sunMeshDraw);
            }
            catch (Exception ex) { throw new InvalidOperationException($"source probe unsupported: native Sun queue instructions unreadable ({ex.GetType().Name}: {ex.Message})", ex); }
            // The call names taken from the Sun queue method and the mesh draw method are checked
            // together. A mismatch refuses the whole probe, not only the solar path.
            if (!RenderCompatibility.TryValidateSolarQueueBoundary(CallNamesOf(sunQueueInstructions), CallNamesOf(sunMeshInstructions), out string sunQueueError))
                throw new InvalidOperationException("source probe unsupported: native Sun queue boundary " + sunQueueError);
            // The main probe is on unless KSARS_ATLAS_MAIN_PROBE is exactly "0". If the variable
            // is unset or has any other value, the probe is armed.
            s_mainProbeEnabled = Environment.GetEnvironmentVariable("KSARS_ATLAS_MAIN_PROBE") != "0"; s_mainStatus = s_mainProbeEnabled ? "main probe armed; waiting for fenced frame slot; <=2 resolved bodies, resolved captures require native >6px; observed <=6px bodies omitted (nonphysical visibility simplification), D^3 + 5800K chroma shift + finite HDR clamp 65504; ordering + VVL verified, no radiance calibration claim" : "main probe disabled";
            if (s_mainProbeEnabled)
            {
                // These extra checks run only for an enabled main probe. UpdateRenderData must
                // take (IViewport, int), and the two helpers of this class must match it. The
                // filter takes the orbiter as object and returns IOrbiter.
                if (typeof(KSA.StaticCelestialDistanceRendering).GetMethod("UpdateRenderData", BindingFlags.Static | BindingFlags.Public) is not MethodInfo updateDistanceData || updateDistanceData.ReturnType != typeof(void) || !ParametersAre(updateDistanceData, typeof(KSA.IViewport), typeof(int)) || typeof(RelativisticSpaceRenderer).GetMethod("BeginNativeDistanceData", BindingFlags.Static | BindingFlags.NonPublic) is not MethodInfo beginDistanceData || beginDistanceData.ReturnType != typeof(void) || !ParametersAre(beginDistanceData, typeof(KSA.IViewport), typeof(int)) || typeof(RelativisticSpaceRenderer).GetMethod("FilterNativeDistantOrbiter", BindingFlags.Static | BindingFlags.NonPublic) is not MethodInfo filterOrbiter || filterOrbiter.ReturnType != typeof(KSA.IOrbiter) || !ParametersAre(filterOrbiter, typeof(object), typeof(KSA.IViewport), typeof(int)))
                    throw new InvalidOperationException("source probe unsupported: KSA.StaticCelestialDistanceRendering::UpdateRenderData or tiny filter helpers missing or mismatched");
                // These are stored right away, before the final block, so when the main probe is
                // disabled they keep the nulls set at the start.
                s_tinyBegin = beginDistanceData; s_tinyFilter = filterOrbiter;
            }
            // Stores all cached hooks only after every check has passed. The static field getter
            // passes null as its instance expression. The boundary is marked verified last, so a
            // throw anywhere above leaves it unverified.
            s_getGlobalFrameIndex = Expression.Lambda<Func<int>>(Expression.Field(null, frameField)).Compile(); ParameterExpression bodyParameter = Expression.Parameter(typeof(KSA.StaticCelestial), "body"); s_getDistantRenderer = Expression.Lambda<Func<KSA.StaticCelestial, KSA.DistantSphereRenderer>>(Expression.Field(bodyParameter, distantField), bodyParameter).Compile(); ParameterExpression rendererParameter = Expression.Parameter(typeof(KSA.DistantSphereRenderer), "renderer"); s_getMaterial = Expression.Lambda<Func<KSA.DistantSphereRenderer, KSA.DistantSphereMaterialData>>(Expression.Field(rendererParameter, materialField), rendererParameter).Compile(); s_nativeClear = clear; s_clearWrapper = clearWrapper; s_nativeRun = run; s_nativeSphere = sphere; s_runWrapper = runWrapper; s_sphereWrapper = sphereWrapper; s_nativeSunDraw = sunDraw; s_sunDrawWrapper = sunWrapper; s_nativeSunbloom = sunbloomRender; s_sunbloomWrapper = sunbloomWrapper; s_sunflareMemoryField = sunflareMemoryOriginal; s_sunflareBuffersField = sunflareBuffersOriginal; s_sunflareFrameCountField = sunflareCountOriginal; s_rebuildMethod = rebuildMethod; s_rebuildBoundaryVerified = true; s_status = "source probe prepared; waiting for main render boundary";
        }
        /// <summary>
        /// Handles the end of a renderer rebuild. Per-frame resources are disposed only if
        /// PrepareProbe verified that rebuild returns at a native idle point. Otherwise they are
        /// kept and every probe is shut off until restart.
        /// </summary>
        internal static void OnRendererRebuilt()
        {
            // These references are dropped here without disposing the objects they point to.
            s_previewComposite = null; s_preparedMainFrame = null;
            s_lastSnapshot = null;
            s_axisDiagnostic = "axis diagnostic unavailable pending renderer rebuild";
            // Per-frame main state is reset before either branch below, so even the failure paths
            // start with clean ownership and tiny-distance state.
            s_mainOwnership.Reset();
            ClearTinyDistanceState();
            // Without a verified boundary, nothing can be proven idle, so nothing is disposed.
            // Every probe is marked failed and recording is disabled, which also blocks the retry
            // flags further down. The method returns before the epoch is incremented.
            if (!s_rebuildBoundaryVerified || s_rebuildMethod == null) { s_recordingDisabled = true; s_mainFailed = true; s_compositeFailed = true; s_mainStatus = "main probe disabled: renderer rebuild observed without a verified idle boundary; no resources retired (idle unproven); retained arrays left for teardown; restart required"; s_compositeStatus = "composite probe disabled: renderer rebuild observed without a verified idle boundary; no resources retired (idle unproven); retained arrays left for teardown; restart required"; s_starFailed = true; s_starStatus = "star probe disabled: renderer rebuild observed without a verified idle boundary; retained pass left for teardown; native stars retained"; s_milkyWayFailed = true; s_milkyWayStatus = "milky way probe disabled: renderer rebuild observed without a verified idle boundary; retained pass left for teardown; native milky way retained"; s_lightingFailed = true; s_lightingStatus = "vessel lighting probe disabled: renderer rebuild observed without a verified idle boundary; retained resources left for teardown; native vessel lighting retained"; s_shadowFailed = true; s_shadowStatus = "vessel shadow probe disabled: renderer rebuild observed without a verified idle boundary; retained resources left for teardown; native cascaded shadows retained"; s_status = "source probe fatal: renderer rebuild observed without a verified idle boundary; no resources retired (idle unproven); restart required"; Console.WriteLine("KSARS: " + s_status); return; }
            // Collects every per-frame disposable into one list, skipping empty array slots, so
            // retirement succeeds or fails as a single unit.
            List<IDisposable> resources = new List<IDisposable>();
            if (s_composites != null) resources.AddRange(s_composites.Where(c => c != null));
            if (s_mainFrames != null) resources.AddRange(s_mainFrames.Where(f => f != null));
            CollectStarPassResources(resources);
            CollectMilkyWayPassResources(resources);
            CollectLightingResources(resources);
            CollectVesselShadowResources(resources);
            // If retirement fails, the arrays are kept, because the reset below is never reached,
            // and teardown can release them later. The status text reports how many inner errors
            // the AggregateException holds.
            if (!FrameResourceRetirement.TryRetireAfterIdle(resources, out AggregateException retirementError)) { s_recordingDisabled = true; s_mainFailed = true; s_compositeFailed = true; s_mainStatus = $"main probe disabled: rebuild retirement failed after native idle ({retirementError.InnerExceptions.Count} error(s)); retained arrays left for teardown; restart required"; s_compositeStatus = $"composite probe disabled: rebuild retirement failed after native idle ({retirementError.InnerExceptions.Count} error(s)); retained arrays left for teardown; restart required"; s_starFailed = true; s_starStatus = "star probe disabled: rebuild retirement failed after native idle; retained pass left for teardown; native stars retained"; s_milkyWayFailed = true; s_milkyWayStatus = "milky way probe disabled: rebuild retirement failed after native idle; retained pass left for teardown; native milky way retained"; s_lightingFailed = true; s_lightingStatus = "vessel lighting probe disabled: rebuild retirement failed after native idle; retained resources left for teardown; native vessel lighting retained"; s_shadowFailed = true; s_shadowStatus = "vessel shadow probe disabled: rebuild retirement failed after native idle; retained resources left for teardown; native cascaded shadows retained"; s_status = $"source probe fatal: per-frame resource retirement incomplete at renderer epoch {s_rendererEpoch} rebuild boundary ({retirementError.Message}); arrays retained for teardown; restart required"; Console.WriteLine("KSARS: " + s_status); return; }
            // The arrays are dropped only after successful retirement. The slot arrays are rebuilt
            // at the next acquired slot.
            s_composites = null; s_mainFrames = null; s_mainRing = null;
            // Dropping the reference is enough here, since the pass's resources were already
            // collected and retired above. The pass is recreated lazily on the next eligible draw;
            // a failed probe keeps its failure status.
            if (s_starPass != null) { s_starPass = null; if (!s_starFailed) s_starStatus = "star probe pass retired at verified idle rebuild; recreates on the next eligible star draw"; }
            if (s_milkyWayPass != null) { s_milkyWayPass = null; if (!s_milkyWayFailed) s_milkyWayStatus = "milky way probe pass retired at verified idle rebuild; recreates on the next eligible milky way draw"; }
            // The lighting and shadow statuses are overwritten whenever their resources existed,
            // whatever failure flag is set.
            if (s_lightingResources != null) { s_lightingResources = null; s_lightingStatus = "vessel lighting probe resources retired at verified idle rebuild; recreates on the next eligible vessel write"; }
            if (s_ownedCsm != null) { s_ownedCsm = null; s_shadowStatus = "vessel shadow probe system retired at verified idle rebuild; recreates on the next eligible shadow record"; }
            // The epoch advances only on this successful path. The glare constructor failure is
            // cleared so the solar glare pass can be built again for the new renderer.
            s_rendererEpoch++; s_firstMainRecordLogged = false; s_mainSolarPrepared = false; s_mainSolarPresented = false; s_mainSolarStatus = "main solar waiting: per-slot resources retired at verified idle rebuild; native Sun path retained"; s_solarGlareCtorFailed = false; s_solarGlareError = null; s_solarGlareStatus = "solar glare pass retired at verified idle rebuild; waiting for current frame";
            // A probe that failed and asked to retry after a rebuild is re-armed here, unless
            // recording was disabled globally.
            if (!s_recordingDisabled)
            {
                if (s_mainRetryAfterRebuild) s_mainFailed = false;
                if (s_compositeRetryAfterRebuild) s_compositeFailed = false;
            }
            // Both retry requests are cleared, so each one applies to a single rebuild. Example:
            // if the main probe failed and set s_mainRetryAfterRebuild, s_mainFailed is cleared
            // above and resumeMain is true, as long as the environment setting did not disable the
            // probe.
            s_mainRetryAfterRebuild = false; s_compositeRetryAfterRebuild = false; bool resumeMain = s_mainProbeEnabled && !s_recordingDisabled && !s_mainFailed; bool resumeComposite = !s_recordingDisabled && !s_compositeFailed;
            if (resumeMain) s_mainStatus = $"main probe waiting: renderer epoch {s_rendererEpoch} rebuilt through verified native idle; per-slot frame resources eligible to recreate at the next acquired slot";
            if (resumeComposite) s_compositeStatus = $"composite probe waiting: renderer epoch {s_rendererEpoch} rebuilt through verified native idle; per-slot composite resources eligible to recreate at the next acquired slot";
            // The status text records the new epoch and whether each probe will resume.
            s_status = $"source probe renderer epoch {s_rendererEpoch}: rebuild returned through verified native idle; per-frame resources retired; frozen generations retained; mainResume={resumeMain} compositeResume={resumeComposite}";
            Console.WriteLine("KSARS: " + s_status);
        }
        /// <summary>
        /// Formats a method or field operand as "DeclaringType::Name" for the IL tail and returns
        /// null for any other operand, such as a label, a constant or a constructor. When the
        /// declaring type is null, the result starts with "::".
        /// </summary>
        private static string MemberName(object operand) => operand is MethodInfo method ? method.DeclaringType?.FullName + "::" + method.Name : operand is FieldInfo field ? field.DeclaringType?.FullName + "::" + field.Name : null;
    }
}
