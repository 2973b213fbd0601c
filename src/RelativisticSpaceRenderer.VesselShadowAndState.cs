/*
 * Reroutes the host's cascaded shadow map lookup for vessel drawing to a privately owned shadow
 * system whose light position is the sun offset transformed by the observer velocity, and holds
 * the per-frame state types and status strings for the renderer's other probes.
 * TryInstallVesselShadowProbe checks every reflection target, then uses Harmony transpilers to
 * swap the single Program.GetCSMSystem call in the vessel writers and shadow casters for the two
 * selector methods, and adds a postfix on the ring mesh update. Each frame that postfix records
 * the owned map's cascades and sets the static flags the selectors read. s_recordingOwnedShadow
 * routes the casters to the owned map only while it records, and s_vesselShadowActive routes the
 * writers to it after a successful recording. Any fault sets s_shadowFailed, after which both
 * selectors return the native system until ResetVesselShadowProbeState runs.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using Brutal.VulkanApi;
using HarmonyLib;
using KSA;
using KSA.Rendering;
using KSA.Rendering.Lighting;
using KSA.Rendering.Sun;
using RenderCore;
using RenderCore.Systems;

namespace KSARS.Visuals;

internal static partial class RelativisticSpaceRenderer
{
    /*
     * Vessel shadow-map authority. The probe patches the four vessel writers and the part
     * and spline shadow casters so that their single Program.GetCSMSystem call resolves
     * through GetCsmForVesselWriter / GetCsmForDepthPass, and adds a postfix on
     * PlanetTransparenciesRenderer.UpdateRingMeshes that records a private cascaded shadow
     * system, created from the native CurrentSettings, with the aberrated sun position.
     * The shadow casters replay PartModelRenderer.DepthData.AddCommandsCSM and
     * SplineRenderer.DepthData.AddCommandsCSM for each cascade to render this frame.
     * Supermesh casters and terrain are not patched. Every check runs before any patch is
     * applied, and any failure unpatches what was applied and keeps the native cascaded
     * shadows.
     */
    internal static bool TryInstallVesselShadowProbe(Harmony harmony)
    {
        // A second call after a successful install returns true without patching again.
        if (s_shadowProbeInstalled)
            return true;
        s_shadowStatus = "";
        try
        {
            // Ordering requirement: the lighting probe must already be installed before this probe
            // can install.
            if (!s_lightingProbeInstalled)
                throw new InvalidOperationException(
                    "vessel shadow probe requires the vessel lighting probe (KSARS_LIGHTING_PROBE=1)");
            // The transpilers replace only the call operand, so the substitute must have the same
            // shape as this method: static, no parameters, returning CascadedShadowSystem.
            // Otherwise the evaluation stack would no longer balance.
            s_nativeGetCsm = typeof(global::KSA.Program).GetMethod(
                "GetCSMSystem", BindingFlags.Public | BindingFlags.Static);
            if (s_nativeGetCsm is null
                || s_nativeGetCsm.ReturnType != typeof(CascadedShadowSystem)
                || s_nativeGetCsm.GetParameters().Length != 0)
                throw new InvalidOperationException(
                    "vessel shadow probe unsupported: Program::GetCSMSystem() signature changed");
            // Both selectors are checked for that same shape and stored in static fields, which
            // the transpilers read while patching.
            s_csmForWriter = RequiredShadowSelector(nameof(GetCsmForVesselWriter));
            s_csmForDepthPass = RequiredShadowSelector(nameof(GetCsmForDepthPass));
            s_shadowRingUpdate = typeof(global::KSA.PlanetTransparenciesRenderer).GetMethod(
                "UpdateRingMeshes", BindingFlags.Public | BindingFlags.Instance);
            // The list pattern requires exactly three parameters, and they must be CommandBuffer,
            // IViewport and int in that order.
            if (s_shadowRingUpdate is null || s_shadowRingUpdate.ReturnType != typeof(void)
                || !(s_shadowRingUpdate.GetParameters() is [
                    { ParameterType: var rp0 },
                    { ParameterType: var rp1 },
                    { ParameterType: var rp2 }]
                    && rp0 == typeof(CommandBuffer) && rp1 == typeof(IViewport) && rp2 == typeof(int)))
                throw new InvalidOperationException(
                    "vessel shadow probe unsupported: PlanetTransparenciesRenderer::UpdateRingMeshes(CommandBuffer,IViewport,int) signature changed");
            var ringPostfix = typeof(RelativisticSpaceRenderer).GetMethod(
                nameof(AfterRingMeshUpdate), BindingFlags.Static | BindingFlags.NonPublic);
            // The postfix is held to the same three parameter types, in order, as
            // UpdateRingMeshes.
            if (ringPostfix is null || ringPostfix.ReturnType != typeof(void)
                || !(ringPostfix.GetParameters() is [
                    { ParameterType: var pp0 },
                    { ParameterType: var pp1 },
                    { ParameterType: var pp2 }]
                    && pp0 == typeof(CommandBuffer) && pp1 == typeof(IViewport) && pp2 == typeof(int)))
                throw new InvalidOperationException(
                    "vessel shadow probe unsupported: AfterRingMeshUpdate postfix missing or mismatched");
            var writerTranspiler = typeof(RelativisticSpaceRenderer).GetMethod(
                nameof(TranspileWriterCsmBinding), BindingFlags.Static | BindingFlags.NonPublic);
            var casterTranspiler = typeof(RelativisticSpaceRenderer).GetMethod(
                nameof(TranspileShadowCasterCsmBinding), BindingFlags.Static | BindingFlags.NonPublic);
            // Both transpilers must take and return IEnumerable<CodeInstruction>, the shape
            // Harmony passes to an instruction transpiler.
            if (!IsInstructionTranspiler(writerTranspiler) || !IsInstructionTranspiler(casterTranspiler))
                throw new InvalidOperationException(
                    "vessel shadow probe unsupported: CSM-binding transpilers missing or mismatched");
            // These private int handles are read later, in TryCreateOwnedCsm, to build the owned
            // shadow system. Checking them here makes a missing field stop the install rather than
            // failing mid-frame.
            s_shadowPointSamplerField = RequiredProgramSampler("_shadowPointSamplerHandle");
            s_shadowSamplerField = RequiredProgramSampler("_shadowSamplerHandle");
            var writers = new MethodInfo[]
            {
                RequiredVesselWriter(typeof(PartModelRenderer.ColorData), nameof(PartModelRenderer.ColorData.WriteCommands)),
                RequiredVesselWriter(typeof(PartModelGlass.Shared), nameof(PartModelGlass.Shared.WriteCommandsColor)),
                RequiredVesselWriter(typeof(SplineRenderer), nameof(SplineRenderer.WriteCommands)),
                RequiredVesselWriter(typeof(GenericMeshRenderer), nameof(GenericMeshRenderer.WriteCommands)),
            };
            var casters = new MethodInfo[]
            {
                RequiredShadowCaster(typeof(PartModelRenderer.DepthData)),
                RequiredShadowCaster(typeof(SplineRenderer.DepthData)),
            };
            // RewriteCsmCall sets this flag while Harmony runs the transpiler inside Patch. The
            // flag is therefore reset once here and read right after each Patch call.
            s_shadowAnchorMissed = false;
            // Records each applied patch so the catch below can undo exactly what was applied.
            var patched = new List<(MethodInfo Original, MethodInfo Patch)>();
            try
            {
                foreach (var target in writers)
                {
                    harmony.Patch(target, transpiler: new HarmonyMethod(writerTranspiler));
                    // The target is recorded before the anchor check throws, so a method that was
                    // patched but left unchanged is still unpatched on rollback.
                    patched.Add((target, writerTranspiler!));
                    if (s_shadowAnchorMissed)
                        throw new InvalidOperationException(
                            $"vessel shadow probe unsupported: {target.DeclaringType?.FullName}::{target.Name} does not call Program::GetCSMSystem exactly once");
                }
                foreach (var target in casters)
                {
                    harmony.Patch(target, transpiler: new HarmonyMethod(casterTranspiler));
                    patched.Add((target, casterTranspiler!));
                    if (s_shadowAnchorMissed)
                        throw new InvalidOperationException(
                            $"vessel shadow probe unsupported: {target.DeclaringType?.FullName}::{target.Name} does not call Program::GetCSMSystem exactly once");
                }
                // The postfix is applied last, so recording can only begin once every writer and
                // caster has been rebound.
                harmony.Patch(s_shadowRingUpdate, postfix: new HarmonyMethod(ringPostfix));
            }
            catch
            {
                // Each unpatch has its own try, so one failing unpatch does not stop the remaining
                // ones.
                foreach (var (Original, Patch) in patched)
                {
                    try { harmony.Unpatch(Original, Patch); } catch (Exception) { }
                }
                // An unpatch of the postfix is attempted even when the failure came before it was
                // applied. Any exception from that is swallowed.
                try { harmony.Unpatch(s_shadowRingUpdate, ringPostfix); } catch (Exception) { }
                // Rethrows to the outer catch, which sets the disabled status and returns false.
                throw;
            }
            // Starting state after install: no owned map is active or recording until the first
            // successful frame.
            s_shadowProbeInstalled = true;
            s_shadowFailed = false;
            s_vesselShadowActive = false;
            s_recordingOwnedShadow = false;
            s_shadowStatus =
                "vessel shadow probe installed: owned cascaded shadow map rendered with the aberrated sun direction for part+spline casters and bound into the four vessel writers; supermesh casters and terrain excluded; native CSM retained everywhere else";
            Console.WriteLine($"KSARS: {s_shadowStatus}");
            return true;
        }
        catch (Exception e)
        {
            s_shadowStatus =
                $"vessel shadow probe disabled: {e.GetType().Name}: {e.Message}; native cascaded shadows retained";
            Console.WriteLine($"KSARS: {s_shadowStatus}");
            return false;
        }
    }

    /// <summary>
    /// With NotNullWhen, callers may treat the method as non-null after a true result. A null
    /// method compares unequal to the type and yields false.
    /// </summary>
    private static bool IsInstructionTranspiler(
        [NotNullWhen(true)] MethodInfo? method)
    {
        return method?.ReturnType
            == typeof(IEnumerable<CodeInstruction>)
            && method.GetParameters() is [
                { ParameterType: var tp }]
            && tp == typeof(IEnumerable<CodeInstruction>);
    }

    /// <summary>
    /// Finds a private static method of this class by name and requires the selector shape: no
    /// parameters, returning CascadedShadowSystem.
    /// </summary>
    private static MethodInfo RequiredShadowSelector(string name)
    {
        var m = typeof(RelativisticSpaceRenderer).GetMethod(name,
            BindingFlags.Static | BindingFlags.NonPublic);
        if (m is null || m.ReturnType != typeof(CascadedShadowSystem) || m.GetParameters().Length != 0)
            throw new InvalidOperationException(
                $"vessel shadow probe unsupported: {name}() missing or mismatched");
        return m;
    }

    /// <summary>
    /// Uses the nameof from PartModelRenderer.DepthData for both declaring types, so each type must
    /// expose a public static AddCommandsCSM taking CommandBuffer, IViewport, int, int.
    /// </summary>
    private static MethodInfo RequiredShadowCaster(Type declaringType)
    {
        var m = declaringType.GetMethod(
            nameof(PartModelRenderer.DepthData.AddCommandsCSM), BindingFlags.Public | BindingFlags.Static);
        if (m is null || m.ReturnType != typeof(void)
            || !(m.GetParameters() is [
                { ParameterType: var cp0 },
                { ParameterType: var cp1 },
                { ParameterType: var cp2 },
                { ParameterType: var cp3 }]
                && cp0 == typeof(CommandBuffer) && cp1 == typeof(IViewport)
                && cp2 == typeof(int) && cp3 == typeof(int)))
            throw new InvalidOperationException(
                $"vessel shadow probe unsupported: {declaringType.FullName}::AddCommandsCSM(CommandBuffer,IViewport,int,int) signature changed");
        return m;
    }

    /// <summary>
    /// Requires a private instance int field on Program. Its value is read per instance when the
    /// owned system is created.
    /// </summary>
    private static FieldInfo RequiredProgramSampler(string name)
    {
        var f = typeof(global::KSA.Program).GetField(name,
            BindingFlags.NonPublic | BindingFlags.Instance);
        if (f is null || f.FieldType != typeof(int))
            throw new InvalidOperationException(
                $"vessel shadow probe unsupported: KSA.Program::{name} member mapping missing; shadow samplers unavailable");
        return f;
    }

    /// <summary>
    /// Reads s_csmForWriter when Harmony invokes it, so that field must be assigned before the
    /// writers are patched.
    /// </summary>
    internal static IEnumerable<CodeInstruction> TranspileWriterCsmBinding(
        IEnumerable<CodeInstruction> instructions)
    {
        return RewriteCsmCall(instructions, s_csmForWriter, "vessel writer");
    }

    /// <summary>
    /// Reads s_csmForDepthPass, the selector that honours s_recordingOwnedShadow, when Harmony
    /// invokes it.
    /// </summary>
    internal static IEnumerable<CodeInstruction> TranspileShadowCasterCsmBinding(
        IEnumerable<CodeInstruction> instructions)
    {
        return RewriteCsmCall(instructions, s_csmForDepthPass, "shadow caster");
    }

    /*
     * Rewrites exactly the single Program.GetCSMSystem call to the given selector. If the
     * anchor does not match exactly one call, the instructions are returned unchanged and
     * the mismatch is flagged so the installer backs out.
     */
    private static List<CodeInstruction> RewriteCsmCall(
        IEnumerable<CodeInstruction> instructions, MethodInfo? replacement, string site)
    {
        // Materialized so the instructions can be counted and edited in place.
        var list = instructions.ToList();
        // If either method is missing, the list comes back unchanged and the anchor flag is not
        // set.
        if (s_nativeGetCsm is null || replacement is null)
            return list;
        int hits = 0;
        int hitIndex = -1;
        // Counts every direct call to the native getter. For example, two calls give hits = 2,
        // which sets the flag and leaves the body untouched.
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].opcode == OpCodes.Call
                && list[i].operand is MethodInfo mi
                && mi.Equals(s_nativeGetCsm))
            {
                hits++;
                hitIndex = i;
            }
        }
        if (hits != 1)
        {
            s_shadowAnchorMissed = true;
            Console.WriteLine(
                $"KSARS: vessel shadow probe anchor mismatch: expected 1 Program.GetCSMSystem call in {site}, found {hits}");
            return list;
        }
        // Only the operand changes, so the opcode, labels and exception blocks attached to this
        // instruction stay in place.
        list[hitIndex].operand = replacement;
        return list;
    }

    /// <summary>
    /// The owned map is returned only after a successful recording this frame, when no fault has
    /// occurred and the map exists. Otherwise the native system is returned.
    /// </summary>
    private static CascadedShadowSystem GetCsmForVesselWriter()
    {
        return s_vesselShadowActive && !s_shadowFailed && s_ownedCsm is { } owned
            ? owned : Program.GetCSMSystem();
    }

    /// <summary>
    /// The owned map is returned only within the cascade recording window of
    /// TryRecordVesselShadowPass. Native depth passes outside that window still get the native
    /// system.
    /// </summary>
    private static CascadedShadowSystem GetCsmForDepthPass()
    {
        return s_recordingOwnedShadow && !s_shadowFailed && s_ownedCsm is { } owned
            ? owned : Program.GetCSMSystem();
    }

    /// <summary>
    /// Any exception from recording disables the probe for good: s_shadowFailed stays set until
    /// ResetVesselShadowProbeState, so both selectors keep returning the native map.
    /// </summary>
    private static void AfterRingMeshUpdate(
        CommandBuffer inCommandBuffer, IViewport inViewport, int frameIndex)
    {
        try
        {
            TryRecordVesselShadowPass(inCommandBuffer, inViewport, frameIndex);
        }
        catch (Exception e)
        {
            s_recordingOwnedShadow = false;
            s_vesselShadowActive = false;
            s_shadowFailed = true;
            s_shadowStatus =
                $"vessel shadow probe disabled after record fault ({e.GetType().Name}: {e.Message}); native cascaded shadows retained";
            Console.WriteLine($"KSARS: {s_shadowStatus}");
        }
    }

    private static void TryRecordVesselShadowPass(
        CommandBuffer commandBuffer, IViewport viewport, int frameIndex)
    {
        // Cleared first, so every early return below leaves the writers bound to the native map
        // until a later recording succeeds.
        s_vesselShadowActive = false;
        if (!s_shadowProbeInstalled || s_shadowFailed || s_recordingDisabled)
            return;
        var target = Program.MainViewport;
        // Only the pass for the main viewport is recorded, matched by ShaderSlot. Other viewports
        // skip it.
        if (target is null || viewport.ShaderSlot != target.ShaderSlot)
            return;
        if (!GameSettings.ShowVesselInCascadeShadows())
        {
            s_shadowStatus =
                "vessel shadow probe idle: vessel-in-cascade shadows disabled in game settings; native cascaded shadows retained";
            return;
        }
        // The observer snapshot must describe the same viewport object. Otherwise the cascade fit
        // and the light position could belong to different views.
        if (!TryCaptureEffectiveObserver(out var snapshot, out var velocity)
            || snapshot is null || !ReferenceEquals(snapshot.MainViewport, target))
        {
            s_shadowStatus =
                "vessel shadow probe waiting: observer capture unavailable; native cascaded shadows retained";
            return;
        }
        // When Q is exactly 1.0 the status treats the observer as at rest and keeps the native
        // map, since an owned map would match it.
        if (velocity.Q == 1.0)
        {
            s_shadowStatus =
                "vessel shadow probe idle: observer at rest; owned map identical, native cascaded shadows retained";
            return;
        }
        var light = snapshot.LightingData;
        // The camera position relative to the followed vehicle, narrowed to float. The finiteness
        // check catches values the narrowing turned infinite.
        var egoOrigin = snapshot.MainCamera.GetPositionEgo(snapshot.FollowedVehicle);
        var eye = new float3(
            (float)egoOrigin.X, (float)egoOrigin.Y, (float)egoOrigin.Z);
        if (!float.IsFinite(eye.X) || !float.IsFinite(eye.Y) || !float.IsFinite(eye.Z))
        {
            s_shadowStatus =
                "vessel shadow probe idle: vessel ego origin not finite; native cascaded shadows retained";
            return;
        }
        // The sun's offset from the eye. It is transformed by the observer velocity and then added
        // back to the eye to get the light position.
        var source = new OpticalVector(
            light.SunPositionRadius.X - eye.X,
            light.SunPositionRadius.Y - eye.Y,
            light.SunPositionRadius.Z - eye.Z);
        if (!TryAberrateEgoOffset(source, velocity, out var observed))
        {
            s_shadowStatus =
                "vessel shadow probe idle: aberration transform failed this frame; native cascaded shadows retained";
            return;
        }
        // Rebuilt in double from the float eye. For example, eye (1,0,0) with observed offset
        // (10,2,0) gives lightEgo (11,2,0).
        var lightEgo = new double3(eye.X + observed.X, eye.Y + observed.Y, eye.Z + observed.Z);
        if (!double.IsFinite(lightEgo.X) || !double.IsFinite(lightEgo.Y) || !double.IsFinite(lightEgo.Z))
        {
            s_shadowStatus =
                "vessel shadow probe idle: aberrated sun position not finite; native cascaded shadows retained";
            return;
        }
        // Created lazily, once. A waiting failure returns without setting s_shadowFailed, so
        // creation is retried next frame. A thrown fault inside sets it and stops retries.
        if (s_ownedCsm is null && !TryCreateOwnedCsm())
            return;
        var camera = snapshot.MainCamera;
        // Uniforms are updated with the shifted light before CascadesToRenderThisFrame is read, so
        // the cascade list reflects this frame's update.
        s_ownedCsm!.UpdateUniforms(ref camera, lightEgo, frameIndex);
        var cascades = s_ownedCsm.CascadesToRenderThisFrame;
        // While this is true, the patched AddCommandsCSM calls below resolve their single
        // GetCSMSystem call to the owned map.
        s_recordingOwnedShadow = true;
        try
        {
            for (int i = 0; i < cascades.Count; i++)
            {
                int c = cascades[i];
                // The finally pairs every BeginCascade with EndCascade even if a caster throws.
                // The exception then reaches AfterRingMeshUpdate, which disables the probe.
                s_ownedCsm.BeginCascade(commandBuffer, c, clearColor: true);
                try
                {
                    PartModelRenderer.DepthData.AddCommandsCSM(commandBuffer, viewport, frameIndex, c);
                    SplineRenderer.DepthData.AddCommandsCSM(commandBuffer, viewport, frameIndex, c);
                }
                finally
                {
                    s_ownedCsm.EndCascade(commandBuffer, c);
                }
            }
            // Runs once after all cascades are recorded, and only when no cascade threw.
            s_ownedCsm.DispatchPostFilterPass(commandBuffer);
        }
        finally
        {
            // Cleared even on an exception, so any later native depth pass in the frame uses the
            // native map.
            s_recordingOwnedShadow = false;
        }
        // Reached only after a complete recording. The writers use the owned map until the next
        // recording attempt clears this flag.
        s_vesselShadowActive = true;
        s_shadowPresented++;
        // Used only for the status line. For example, a speed of half the speed of light gives
        // beta = 0.5.
        double beta = velocity.Speed / PhysicsConstants.SpeedOfLight;
        s_shadowStatus =
            $"vessel shadow probe presented: owned {s_ownedCsm.CascadeCount}-cascade map recorded with aberrated sun direction; beta={beta:G6} cascades={cascades.Count} frames={s_shadowPresented}; part+spline casters only, supermesh/terrain excluded{(s_betaOverrideEnabled ? $"; OBSERVER OVERRIDE beta={s_betaOverride:G12}" : "")}";
    }

    private static bool TryCreateOwnedCsm()
    {
        try
        {
            var program = Program.Instance;
            var textures = program?.TextureSystem;
            if (program is null || textures is null)
            {
                s_shadowStatus =
                    "vessel shadow probe waiting: program or texture system unavailable; native cascaded shadows retained";
                return false;
            }
            // The pattern fails if the field is null or the boxed value is not an int. The status
            // then waits and creation is retried next frame.
            if (!(s_shadowPointSamplerField?.GetValue(program) is int pointSampler)
                || !(s_shadowSamplerField?.GetValue(program) is int linearSampler))
            {
                s_shadowStatus =
                    "vessel shadow probe waiting: native shadow sampler handles unavailable; native cascaded shadows retained";
                return false;
            }
            // The native settings are captured once, at creation. The owned system is never
            // rebuilt here, so later native setting changes do not reach it.
            var settings = Program.GetCSMSystem().CurrentSettings;
            s_ownedCsm = new CascadedShadowSystem(program, textures, pointSampler, linearSampler, settings);
            Console.WriteLine(
                $"KSARS: vessel shadow probe owned cascaded shadow system allocated ({settings.CascadeCount} cascades, native settings snapshot)");
            return true;
        }
        catch (Exception e)
        {
            // A thrown allocation fault disables the probe for good, unlike the waiting returns
            // above.
            s_shadowFailed = true;
            s_shadowStatus =
                $"vessel shadow probe resource fault ({e.GetType().Name}: {e.Message}); native cascaded shadows retained";
            Console.WriteLine($"KSARS: {s_shadowStatus}");
            return false;
        }
    }

    /// <summary>
    /// Hands the owned system to the caller's disposal list and turns off writer routing. The
    /// s_ownedCsm reference itself is not cleared here.
    /// </summary>
    private static void CollectVesselShadowResources(List<IDisposable> resources)
    {
        if (s_ownedCsm is { } csm)
            resources.Add(csm);
        s_vesselShadowActive = false;
    }

    /// <summary>
    /// Drops every cached reflection target and the owned system reference without disposing it.
    /// Disposal goes through CollectVesselShadowResources. After this, TryInstallVesselShadowProbe
    /// can run from scratch.
    /// </summary>
    internal static void ResetVesselShadowProbeState()
    {
        s_nativeGetCsm = null;
        s_csmForWriter = null;
        s_csmForDepthPass = null;
        s_shadowRingUpdate = null;
        s_shadowPointSamplerField = null;
        s_shadowSamplerField = null;
        s_shadowProbeInstalled = false;
        s_shadowFailed = false;
        s_shadowAnchorMissed = false;
        s_vesselShadowActive = false;
        s_recordingOwnedShadow = false;
        s_ownedCsm = null;
        s_shadowPresented = 0;
        s_shadowStatus = "vessel shadow probe not installed";
    }

    /// <summary>
    /// Per-frame state for the main atlas: two body capture slots, one solar slot, the main pass
    /// and the body lists, plus the GPU resources they own.
    /// </summary>
    private sealed class MainAtlasFrame : IDisposable
    {
        /// <summary>
        /// Exactly two body slots are allocated up front and reused each frame.
        /// </summary>
        internal readonly Slot[] Slots = [new Slot(), new Slot()];
        internal readonly SolarSlot Solar = new();
        internal AtlasMainPass? Pass;
        internal ObserverSnapshot? Snapshot;
        internal PresentationVelocity Observer;
        internal readonly List<StaticCelestial> Bodies = new(2);
        internal readonly List<StaticCelestial> CulledBodies = new();
        internal readonly List<StaticCelestial> OmittedBodies = new();
        internal int BodyCount;
        internal int SourceCount;
        internal int SyncSlotIndex = -1;
        internal int RendererEpoch = -1;
        internal bool Prepared;
        internal SunRenderer? PendingSunRenderer;
        internal ViewHandle PendingSunView;

        /// <summary>
        /// Clears the per-frame data but keeps Pass and every context, adapter, coverage probe and
        /// glare pass, so those resources carry across frames. Only Dispose releases them.
        /// </summary>
        internal void Reset()
        {
            Snapshot = null;
            Observer = default;
            Bodies.Clear();
            CulledBodies.Clear();
            OmittedBodies.Clear();
            BodyCount = SourceCount = 0;
            // -1 marks that no sync slot or renderer epoch is bound yet.
            SyncSlotIndex = RendererEpoch = -1;
            Prepared = false;
            PendingSunRenderer = null;
            PendingSunView = default;
            Solar.Sun = null;
            Solar.SunId = null;
            Solar.SunRadius = 0;
            Solar.Projection = default;
            Solar.Model = default;
            Solar.Token = default;
            Solar.GlareProjection = default;
            Solar.GlareAnchored = false;
            Solar.GlareAnchorUv = default;
            Solar.GlareAnchorDepth = 0;
            Solar.Prepared = false;
            Solar.Presented = false;
            Solar.Culled = false;
            foreach (var slot in Slots)
            {
                slot.Body = null;
                slot.BodyId = null;
                slot.Projection = default;
                slot.HeightFallback = false;
            }
        }

        /// <summary>
        /// Each resource is disposed in its own try, so one failure does not skip the rest. A
        /// reference is nulled only if its Dispose returned, so a failed resource stays referenced.
        /// </summary>
        public void Dispose()
        {
            List<Exception>? failures = null;
            try { Pass?.Dispose(); Pass = null; }
            catch (Exception e) { (failures ??= new()).Add(e); }
            try { Solar.GlarePass?.Dispose(); Solar.GlarePass = null; }
            catch (Exception e) { (failures ??= new()).Add(e); }
            try { Solar.Coverage?.Dispose(); Solar.Coverage = null; }
            catch (Exception e) { (failures ??= new()).Add(e); }
            try { Solar.Adapter?.Dispose(); Solar.Adapter = null; }
            catch (Exception e) { (failures ??= new()).Add(e); }
            try { Solar.Context?.Dispose(); Solar.Context = null; }
            catch (Exception e) { (failures ??= new()).Add(e); }
            foreach (var slot in Slots)
            {
                try { slot.Adapter?.Dispose(); slot.Adapter = null; }
                catch (Exception e) { (failures ??= new()).Add(e); }
                try { slot.Context?.Dispose(); slot.Context = null; }
                catch (Exception e) { (failures ??= new()).Add(e); }
            }
            // Every failure is collected and raised together once all teardown has been attempted.
            if (failures is not null)
                throw new AggregateException(
                    "main atlas frame teardown had per-resource failures", failures);
        }

        /// <summary>
        /// Capture resources and the current assignment for one body. The assignment fields are
        /// cleared by Reset, and the two capture resources are released by Dispose.
        /// </summary>
        internal sealed class Slot
        {
            internal ObjectCaptureContext? Context;
            internal NativeCelestialCaptureAdapter? Adapter;
            internal StaticCelestial? Body;
            internal string? BodyId;
            internal AtlasProjection Projection;
            internal bool HeightFallback;
        }

        /// <summary>
        /// The Sun's capture, coverage and glare resources, plus its per-frame projection, glare
        /// anchor and outcome flags.
        /// </summary>
        internal sealed class SolarSlot
        {
            internal ObjectCaptureContext? Context;
            internal NativeSolarCaptureAdapter? Adapter;
            internal SolarCoverageProbe? Coverage;
            internal SolarGlowFlarePass? GlarePass;
            internal StellarBody? Sun;
            internal string? SunId;
            internal double SunRadius;
            internal AtlasProjection Projection;
            internal SolarSourceGeometry Model;
            internal SolarFrameToken Token;
            internal SolarGlareProjection GlareProjection;
            internal bool GlareAnchored;
            internal float2 GlareAnchorUv;
            internal float GlareAnchorDepth;
            internal bool Prepared;
            internal bool Presented;
            internal bool Culled;
        }
    }

    private static string s_mainStatus = "main probe not enabled";
    private static string s_mainSolarStatus = "main solar not prepared; native Sun path retained";
    private static string s_solarGlareStatus = "solar glare pass not recorded";
    private static string s_mainLastRejection = "none";
    /// <summary>
    /// A single ownership object shared for the life of the process. It is readonly, so the
    /// reference is never replaced.
    /// </summary>
    private static readonly MainAtlasOwnership s_mainOwnership = new();

    /// <summary>Frame index of the last enabled tiny pass; -1 before any.</summary>
    private static int s_tinyActiveFrameIndex = -1;

    /// <summary>Tiny actors diverted from native this frame, keyed by reference.</summary>
    private static readonly Dictionary<object, double> s_tinyMainOmitted = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Holds "none" until a tiny pass failure is recorded.
    /// </summary>
    private static string s_tinyFailureStatus = "none";

    /// <summary>
    /// Captures of the current generation. A separate archive list keeps captures outside the
    /// current generation.
    /// </summary>
    private static readonly List<ProbeCapture> s_captures = [];
    private static readonly List<ProbeCapture> s_captureArchive = [];

    /// <summary>
    /// A single generation tracker shared by the capture lists.
    /// </summary>
    private static readonly ProbeCaptureGeneration s_captureGeneration = new();

    private static readonly List<SolarProbeCapture> s_solarArchive = [];

    private static string s_lastCandidateReason = "no candidate evaluated";
    private static string s_status = "source probe not prepared";
    private static string s_compositeStatus = "composite probe not recorded";
    private static string s_solarStatus = "solar probe not recorded";
    private static string s_solarCoverageStatus = "solar coverage probe not recorded";
    private static string s_solarDepthInspectionStatus = "solar depth inspection not recorded";

    /// <summary>
    /// The default override value. The shadow status shows it only when s_betaOverrideEnabled is
    /// set.
    /// </summary>
    private static double s_betaOverride = 0.9;

    private static string s_mediaStatus = "media probe not installed";

    private static string s_axisDiagnostic = "axis diagnostic not computed";
    /// <summary>
    /// Resolved once by reflection. This is null if the private method is absent, so readers must
    /// handle null.
    /// </summary>
    private static readonly MethodInfo? s_sunTransmittanceOffset =
        typeof(GlobalShaderBindings).GetMethod("SunTransmittanceOffset", BindingFlags.Static | BindingFlags.NonPublic);
    /// <summary>
    /// -1 means lighting has not been prepared for any frame yet.
    /// </summary>
    private static int s_lightingPreparedFrame = -1;
    private static string s_lightingStatus = "vessel lighting probe not installed";

    /// <summary>
    /// Starts at 1, a neutral factor, before any Sun Doppler value is computed.
    /// </summary>
    private static double s_lastSunDoppler = 1;

    private static readonly bool s_skipSunRadiusRest = false;
    private static readonly bool s_skipCsmRest = false;
    private static string s_milkyWayStatus = "milky way probe not installed";
    private static string s_starStatus = "star probe not installed";
    /// <summary>
    /// The same text that ResetVesselShadowProbeState restores, so a reset looks like a fresh
    /// start.
    /// </summary>
    private static string s_shadowStatus = "vessel shadow probe not installed";

    /// <summary>
    /// An immutable bundle of one body's projection, camera, material and draw data, with its
    /// visibility and observed pixel diameter. It is set only through the constructor.
    /// </summary>
    private readonly struct SourceCandidate
    {
        internal SourceCandidate(
            StaticCelestial body,
            string bodyId,
            AtlasProjection projection,
            UboCameraData camera,
            DistantSphereMaterialData material,
            DistantSphereData drawData,
            bool heightFallback,
            bool isObservedVisible,
            double observedPixelDiameter)
        {
            Body = body;
            BodyId = bodyId;
            Projection = projection;
            Camera = camera;
            Material = material;
            DrawData = drawData;
            HeightFallback = heightFallback;
            IsObservedVisible = isObservedVisible;
            ObservedPixelDiameter = observedPixelDiameter;
        }

        internal StaticCelestial Body { get; }
        internal string BodyId { get; }
        internal AtlasProjection Projection { get; }
        internal UboCameraData Camera { get; }
        internal DistantSphereMaterialData Material { get; }
        internal DistantSphereData DrawData { get; }
        internal bool HeightFallback { get; }
        internal bool IsObservedVisible { get; }
        internal double ObservedPixelDiameter { get; }
    }

    /// <summary>
    /// One body capture. The required members must be set in the object initializer, while backend,
    /// texture registration and recorded state are filled in later.
    /// </summary>
    private sealed class ProbeCapture
    {
        internal required ObjectCaptureContext Context;
        internal required NativeCelestialCaptureAdapter Adapter;
        internal required StaticCelestial Body;
        internal required string BodyId;
        internal required ObserverSnapshot Snapshot;
        internal required AtlasProjection Projection;
        internal ImGuiBackendVulkanImpl? Backend;
        internal ImTextureRef Texture;
        internal bool TextureRegistered;
        internal bool Recorded;
        internal bool HeightFallback;
    }

    /// <summary>One Sun's capture artifacts, its public projection inputs, and its recorded facts.</summary>
    private sealed class SolarProbeCapture
    {
        internal required ObjectCaptureContext Context;
        internal required NativeSolarCaptureAdapter Adapter;
        internal required StellarBody Sun;
        internal required string SunId;
        internal required double SunRadius;
        internal required ObserverSnapshot Snapshot;
        internal required AtlasProjection Projection;
        internal ImGuiBackendVulkanImpl? Backend;
        internal ImTextureRef Texture;
        internal bool TextureRegistered;
        internal bool Recorded;
        /// <summary>
        /// Optional probes, left null when coverage or depth inspection was not recorded for this
        /// Sun.
        /// </summary>
        internal SolarCoverageProbe? Coverage;
        internal SolarDepthInspectionProbe? DepthInspection;
    }
}
