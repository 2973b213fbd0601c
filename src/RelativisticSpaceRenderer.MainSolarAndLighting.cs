/*
 * Records the main view's relativistic sun and redirects vessel lighting to per-frame descriptor
 * sets. TryPrepareMainSolarSource checks the world sun and fills the frame's solar slot, either as
 * culled or with a captured native sun mesh and a coverage depth image. TryRecordSolarGlow later
 * reads that slot, builds or reuses a glare pass tied to the frame's atlas pass, and records it
 * with the native flare data. TryInstallLightingProbe uses Harmony to rewrite four vessel writers
 * so their descriptor-set call reaches DescriptorSetOrNative, which serves the main viewport from
 * TryPrepareLightingFrame and every other case from the native set. Static status strings record
 * the outcome of each path.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using Brutal.ImGui;
using Brutal.Numerics;
using Brutal.Texture;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using HarmonyLib;
using KSA;
using KSA.Rendering;
using KSA.Rendering.Sun;

using Planet.Render.Core;

namespace KSARS.Visuals;

internal static partial class RelativisticSpaceRenderer
{
    /// <summary>
    /// Each return path writes s_solarGlareStatus with the reason glow was or was not recorded. The
    /// method only records commands; it returns nothing and reports failure only through status and
    /// console output.
    /// </summary>
    private static void TryRecordSolarGlow(KSA.SunbloomRenderer sunbloom, Brutal.VulkanApi.CommandBuffer commandBuffer, IViewport viewport, int frameIndex, MainAtlasFrame frame)
    {
        MainAtlasFrame.SolarSlot solar = frame.Solar;
        // This method never clears s_solarGlareCtorFailed, so after one construction failure every
        // later call stops here without retrying.
        if (s_solarGlareCtorFailed)
        {
            s_solarGlareStatus = "solar glare disabled: " + (s_solarGlareError ?? "pass construction or shader adaptation failed earlier") + "; no glow this frame (native stock-position flare withheld; atlas disc retained)";
            return;
        }
        // In the code shown, solar.Sun is set only by the culled and prepared paths of
        // TryPrepareMainSolarSource, so a slot that method left untouched is skipped here.
        if (frame.Pass == null || frame.Snapshot == null || solar.Sun == null)
        {
            s_solarGlareStatus = "solar glare skipped: solar frame state incomplete; no glow this frame";
            return;
        }
        // The glare is drawn only at a transformed anchor; without one no flare is placed,
        // including for culled suns.
        if (!solar.GlareAnchored)
        {
            s_solarGlareStatus = "solar glare skipped: transformed anchor unsupported this frame (sun behind camera or cap >=90deg); no glow";
            return;
        }
        try
        {
            SolarGlowFlarePass? glare = solar.GlarePass;
            // A glare pass is bound to one atlas pass. If the frame's atlas changed, the old pass
            // is disposed and cleared so the block below rebuilds it against the current atlas.
            if (glare != null && glare.Atlas != frame.Pass)
            {
                glare.Dispose();
                solar.GlarePass = null;
            }
            if (solar.GlarePass == null)
            {
                // A null result returns without this method touching s_solarGlareStatus.
                SolarGlowShaderSources? glareSources = SolarGlareSources();
                if (glareSources == null)
                {
                    return;
                }
                Renderer? renderer = KSA.Program.GetRenderer();
                if (renderer == null)
                {
                    s_solarGlareStatus = "solar glare skipped: renderer unavailable; no glow this frame";
                    return;
                }
                // Unlike a failure while recording, a construction failure sets the session-wide
                // flag checked at the top, so glare stays off for every later frame.
                try { solar.GlarePass = new SolarGlowFlarePass(renderer, KSA.Program.OffscreenTarget, frame.Pass, glareSources); }
                catch (Exception ex)
                {
                    s_solarGlareCtorFailed = true;
                    s_solarGlareError = $"pass construction failed ({ex.GetType().Name}: {ex.Message})";
                    s_solarGlareStatus = "solar glare disabled: " + s_solarGlareError + "; no glow for remaining frames this session";
                    Console.WriteLine("KSARS: " + s_solarGlareStatus);
                    return;
                }
            }
            // Reads the native flare settings for this viewport slot and frame; when the read is
            // refused, gateFailure carries the reason into the status.
            if (!TryReadNativeFlare(sunbloom, viewport.ShaderSlot, frameIndex, out KSA.SunFlareData flare, out string gateFailure))
            {
                s_solarGlareStatus = "solar glare skipped: " + gateFailure + "; no glow this frame";
                return;
            }
            double glareDoppler = solar.GlareProjection.SourceDoppler;
            // The numerator is clamped before the division by D². Example: BrightnessScale 8 and
            // doppler 2 give 8/4 = 2. BrightnessScale 1e6 and doppler 100 clamp to 65504/10000 ≈
            // 6.55.
            double glareBrightness = Math.Min(solar.GlareProjection.BrightnessScale, 65504d) / (glareDoppler * glareDoppler);
            float glareScale = (float)glareBrightness;
            // The observer direction is packed with Q in w, and the sun's rest forward with the
            // SunRadius/Distance ratio in w. Info holds the source count and last index, or zeros
            // when the sun is culled, with the anchored flag in z. The scale goes in GlareScale.y.
            SolarGlowFlarePass.GlarePushGpu glarePush = new SolarGlowFlarePass.GlarePushGpu
            {
                ObserverUq = new float4((float)frame.Observer.Direction.X, (float)frame.Observer.Direction.Y, (float)frame.Observer.Direction.Z, (float)frame.Observer.Q),
                SolarRest = new float4((float)solar.Projection.Forward.X, (float)solar.Projection.Forward.Y, (float)solar.Projection.Forward.Z, (float)(solar.SunRadius / solar.Model.Distance)),
                Info = solar.Culled ? new int4(0, 0, solar.GlareAnchored ? 1 : 0, 0) : new int4(frame.SourceCount, frame.SourceCount - 1, solar.GlareAnchored ? 1 : 0, 0),
                GlareScale = new float4(0f, glareScale, 0f, 0f),
            };
            // Only position, radii, dot and depth are overwritten with the transformed values. All
            // other fields keep the live native configuration read above.
            flare.ScreenspaceSunPosition = solar.GlareAnchorUv;
            flare.ScreenspaceSunRadius = (float)solar.GlareProjection.SunRadiusPixels;
            flare.ScreenspaceGlowRadius = (float)solar.GlareProjection.GlowRadiusPixels;
            flare.SunDot = (float)solar.GlareProjection.SunDot;
            flare.SunDepth = solar.GlareAnchorDepth;
            // Prepare must run before Record, because it feeds the flare data and push constants
            // that Record draws with.
            solar.GlarePass.Prepare(viewport, KSA.Program.OffscreenTarget, in flare, in glarePush);
            solar.GlarePass.Record(commandBuffer);
            s_solarGlareStatus = $"solar glare recorded: owned glow+blur+merge star={solar.SunId} anchor=({solar.GlareAnchorUv.X:F3},{solar.GlareAnchorUv.Y:F3}) sunRadius={solar.GlareProjection.SunRadiusPixels:F1}px glowRadius={solar.GlareProjection.GlowRadiusPixels:F1}px sunDot={solar.GlareProjection.SunDot:F3} doppler={solar.GlareProjection.SourceDoppler:G4} doppler3={solar.GlareProjection.BrightnessScale:G4} glareScale={glareScale:G4} (glare=min(D^3,65504)*D^-2 clamped-radiance*solid-angle, disc radiance D^3){(solar.Culled ? "; culled off-view sun: flare-only, no disc composite" : "")}; live native flare config preserved via mapped read | lensflare ubo: showFlare={flare.ShowFlare} intensity={flare.FlareIntensity:G4} lensOrbFlags={flare.lensOrbFlags} ghost={flare.GhostOrbMultiplier:G4} bent={flare.BentOrbMultiplier:G4} allFlare={flare.AllFlareColorScalar:G4} orbSize={flare.OrbSizeModifier:G4} sunColor=({flare.SunColor.X:G3},{flare.SunColor.Y:G3},{flare.SunColor.Z:G3}) aspect={flare.AspectRatio:G3} screen={flare.ScreenWidth}x{flare.ScreenHeight}; commands only, GPU output unverified";
        }
        catch (SolarGlowFlarePass.RendererTargetChangedException ex)
        {
            // A failing Dispose is ignored. Clearing the slot makes the next call's null check
            // build a fresh pass, and s_solarGlareCtorFailed is left unset so the retry is
            // allowed.
            try { solar.GlarePass?.Dispose(); }
            catch { }
            solar.GlarePass = null;
            s_solarGlareStatus = "solar glare pass retired after target change (" + ex.Message + "); no glow this frame; retry next frame";
            Console.WriteLine("KSARS: " + s_solarGlareStatus);
        }
        catch (Exception ex)
        {
            // Other record failures keep the existing pass in the slot, so the next frame reuses
            // it instead of rebuilding.
            s_solarGlareStatus = $"solar glare record failed this frame ({ex.GetType().Name}: {ex.Message}); no glow this frame; native stock-position flare withheld";
            Console.WriteLine("KSARS: " + s_solarGlareStatus);
        }
    }
    /// <summary>
    /// Fills frame.Solar for TryRecordSolarGlow and writes s_mainSolarStatus on every exit. The sun
    /// is accepted only when its distance is above the 4R envelope and below the native show
    /// distance, the lighting radius matches, and both projection and geometry can be built.
    /// </summary>
    private static void TryPrepareMainSolarSource(Renderer renderer, ObserverSnapshot snapshot, MainAtlasFrame frame, Brutal.VulkanApi.CommandBuffer commandBuffer, OpticalVector mainForward, double viewCorner)
    {
        MainAtlasFrame.SolarSlot solar = frame.Solar;
        StellarBody? sun = Universe.WorldSun;
        if (sun == null || !double.IsFinite(sun.MeanRadius) || sun.MeanRadius <= 0d)
        {
            s_mainSolarStatus = "main solar waiting: no live world sun; native Sun path retained";
            return;
        }
        double3 relative = sun.GetPositionEcl() - snapshot.MainCamera.PositionEcl;
        if (!IsFinite(relative))
        {
            s_mainSolarStatus = "main solar waiting: " + sun.Id + " nonfinite relative position; native Sun path retained";
            return;
        }
        // At or beyond the distance where the native surface starts showing, the native far-field
        // disk and glow stay in charge.
        double showDistance = SunRenderer.StartShowingDistOf(sun);
        double distance = relative.Length();
        if (distance >= showDistance)
        {
            s_mainSolarStatus = $"main solar far-field: {sun.Id} distance={distance:F0}m >= native surface threshold={showDistance:F0}m; native Sunbloom disk and glow retained";
            return;
        }
        double envelope = 4d * sun.MeanRadius;
        // The negated form also rejects a NaN distance. Example: MeanRadius 7e8 m gives an
        // envelope of 2.8e9 m, so a distance of 2e9 m waits.
        if (!(distance > envelope))
        {
            s_mainSolarStatus = "main solar waiting: " + sun.Id + " observer inside 4R envelope; native Sun path retained";
            return;
        }
        // The lighting UBO radius must equal the world sun's MeanRadius cast to float exactly. A
        // mismatch means the global lighting describes a different sun.
        if (!float.IsFinite(snapshot.LightingData.SunRadius) || snapshot.LightingData.SunRadius <= 0f || snapshot.LightingData.SunRadius != (float)sun.MeanRadius)
        {
            s_mainSolarStatus = $"main solar unsupported this frame: global SunRadius {snapshot.LightingData.SunRadius} does not match world sun {sun.Id} MeanRadius {sun.MeanRadius}; native Sun path retained";
            return;
        }
        OpticalVector direction = new OpticalVector(relative.X, relative.Y, relative.Z);
        // The atlas projection is sized to the 4R envelope rather than the physical radius, so the
        // captured tile covers the whole native mesh.
        if (!AtlasProjection.TryCreate(direction, envelope, SourceTileSize, SourceGuardPixels, out AtlasProjection projection))
        {
            s_mainSolarStatus = "main solar waiting: " + sun.Id + " projection unsupported; native Sun path retained";
            return;
        }
        // Geometry is rejected if its ratios cannot be uploaded as floats, since the coverage
        // probe receives them as float.
        if (!SolarSourceGeometry.TryCreate(in projection, sun.MeanRadius, out SolarSourceGeometry model) || !SolarCoverageProbe.GeometryUploadSupported((float)model.TanHalfFov, (float)model.PhysicalRadiusRatio, (float)model.NearRatio, (float)model.FarRatio))
        {
            s_mainSolarStatus = "main solar waiting: " + sun.Id + " modeled physical-R geometry unsupported for float upload; native Sun path retained";
            return;
        }
        // Transforms the rest angular cap through the observer's motion. If the transform fails or
        // the cap misses the main view cone, the sun is treated as culled.
        bool transformed = RelativisticOptics.TryTransformSphericalCap(direction, projection.RestAngularRadius, in frame.Observer, out ObservedSphericalCap cap);
        if (!transformed || !cap.IntersectsViewCone(mainForward, viewCorner))
        {
            // The culled path fills the same slot fields as the prepared path but sets Culled
            // instead of Prepared and skips capture. The glare anchor is still computed, so
            // TryRecordSolarGlow can draw flare only.
            solar.Sun = sun;
            solar.SunId = sun.Id;
            solar.SunRadius = sun.MeanRadius;
            solar.Projection = projection;
            solar.Model = model;
            solar.Token = new SolarFrameToken(snapshot, snapshot.MainViewport, snapshot.MainCamera, sun, snapshot.ResourceFrameIndex, frame.RendererEpoch);
            solar.Culled = true;
            ComputeSolarGlareAnchor(snapshot, in frame.Observer, sun, in projection, in model, solar);
            s_mainSolarStatus = $"main solar culled star={sun.Id} nativeFrame={snapshot.CameraData.Frame} resourceFrame={snapshot.ResourceFrameIndex} syncSlot={frame.SyncSlotIndex}: transformed sun outside observed view; native Sun mesh + Sunbloom suppressed this frame; owned glare {(solar.GlareAnchored ? $"anchored uv=({solar.GlareAnchorUv.X:F3},{solar.GlareAnchorUv.Y:F3})" : "unanchored (behind camera or unsupported)")}";
            return;
        }
        if (!TryCreateSourceCamera(snapshot, projection, out UboCameraData camera, out string cameraFailure))
        {
            s_mainSolarStatus = $"main solar waiting: {sun.Id} {cameraFailure}; native Sun path retained";
            return;
        }
        // Scales by the 4R envelope and translates to the sun's camera-relative offset, with both
        // cast to float.
        float4x4 world = float4x4.CreateScale((float)envelope) * float4x4.CreateTranslation(new float3((float)relative.X, (float)relative.Y, (float)relative.Z));
        // Casting very large offsets or scales to float can produce non-finite entries, which
        // would corrupt the capture.
        if (!IsFinite(in world))
        {
            s_mainSolarStatus = "main solar waiting: " + sun.Id + " nonfinite world matrix; native Sun path retained";
            return;
        }
        // The mesh UBO takes view, projection, time and exposure from the source camera built for
        // the atlas projection.
        MeshRenderTechnique.Ubo meshUbo = new MeshRenderTechnique.Ubo { view = camera.View, proj = camera.Projection, time = camera.Time, exposure = camera.PbrExposure };
        InstanceData instance = new InstanceData { data = float4.Zero, model = world };
        DistantSphereMaterialData material = default;
        try
        {
            UboLightingData lighting = snapshot.LightingData;
            UboCelestialData celestial = snapshot.CelestialData;
            UboVesselData vessel = snapshot.VesselData;
            UboGlobalConstants constants = snapshot.Constants;
            // The capture context is created once per solar slot, named after the sync slot. Later
            // frames only rewrite its snapshot data.
            if (solar.Context == null)
            {
                solar.Context = new ObjectCaptureContext(renderer, SourceTileSize, $"KSARS_MainSolar_F{frame.SyncSlotIndex}", in camera, in lighting, in celestial, in vessel, in constants, in material);
            }
            else
            {
                solar.Context.WriteSnapshot(in camera, in lighting, in celestial, in vessel, in constants, in material);
            }
            // The adapter and coverage probe are created lazily and reused for every later frame
            // in this slot.
            solar.Adapter ??= new NativeSolarCaptureAdapter(renderer, solar.Context);
            solar.Coverage ??= new SolarCoverageProbe(renderer);
            solar.Adapter.Record(commandBuffer, solar.Context, in meshUbo, in instance);
            solar.Coverage.Record(commandBuffer, in model);
            // After the coverage pass, the depth image is transitioned with the sampled-read
            // preset so later passes can read it.
            CommandBufferEx.PipelineBarrier2(commandBuffer, solar.Coverage.DepthImage, ImageBarrierInfo.Presets.DepthSampledReadVfc, 0, false, true);
        }
        catch (Exception ex)
        {
            s_mainSolarStatus = $"main solar record failed for {sun.Id} ({ex.GetType().Name}: {ex.Message}); native Sun path retained; body composite unaffected";
            Console.WriteLine("KSARS: " + s_mainSolarStatus);
            // The exception is rethrown only when the adapter or coverage probe reports
            // RecordingRecovered false. Otherwise the failure stays local and this frame keeps the
            // native sun.
            if ((solar.Adapter != null && !solar.Adapter.RecordingRecovered) || (solar.Coverage != null && !solar.Coverage.RecordingRecovered))
            {
                throw;
            }
            return;
        }
        // Slot fields are committed only after capture succeeded, so Prepared never marks a slot
        // whose recording threw.
        solar.Sun = sun;
        solar.SunId = sun.Id;
        solar.SunRadius = sun.MeanRadius;
        solar.Projection = projection;
        solar.Model = model;
        solar.Token = new SolarFrameToken(snapshot, snapshot.MainViewport, snapshot.MainCamera, sun, snapshot.ResourceFrameIndex, frame.RendererEpoch);
        solar.Prepared = true;
        ComputeSolarGlareAnchor(snapshot, in frame.Observer, sun, in projection, in model, solar);
        s_mainSolarPrepared = true;
        s_mainSolarStatus = $"main solar prepared star={sun.Id} nativeFrame={snapshot.CameraData.Frame} resourceFrame={snapshot.ResourceFrameIndex} syncSlot={frame.SyncSlotIndex}: native 4R mesh / procedural 2.75R scale preserved; opaque coverage models physical R only; corona = raw premultiplied capture at simplified center-plane radial={model.Distance:F0}m (not measured solar depth, alpha clamped 0..1); no GPU opacity/calibration claim; pending native Sun defer";
    }
    /// <summary>
    /// Returns true if any solar adapter, coverage probe, glare pass or per-slot adapter in any
    /// main frame reports recording not recovered. Null frames are skipped, and a missing frame
    /// array counts as balanced.
    /// </summary>
    private static bool MainRecordingUnbalanced()
    {
        if (s_mainFrames == null)
        {
            return false;
        }
        foreach (MainAtlasFrame frame in s_mainFrames)
        {
            if (frame == null)
            {
                continue;
            }
            if ((frame.Solar.Adapter != null && !frame.Solar.Adapter.RecordingRecovered) || (frame.Solar.Coverage != null && !frame.Solar.Coverage.RecordingRecovered) || (frame.Solar.GlarePass != null && !frame.Solar.GlarePass.RecordingRecovered))
            {
                return true;
            }
            foreach (MainAtlasFrame.Slot slot in frame.Slots)
            {
                if (slot.Adapter != null && !slot.Adapter.RecordingRecovered)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Requires an equal parameter count and exact type equality at each position. A base or
    /// assignable type does not match.
    /// </summary>
    private static bool ParametersAre(MethodInfo method, params Type[] expected)
    {
        ParameterInfo[] parameters = method.GetParameters();
        if (parameters.Length != expected.Length)
        {
            return false;
        }
        for (int index = 0; index < expected.Length; index++)
        {
            if (parameters[index].ParameterType != expected[index])
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Keeps every call, callvirt or newobj whose operand is a MethodBase, in instruction order. A
    /// method without a declaring type yields an empty string.
    /// </summary>
    private static List<(string DeclaringType, string Name)> CallNamesOf(IEnumerable<CodeInstruction> instructions)
    {
        return instructions
            .Where(instruction => (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Newobj) && instruction.operand is MethodBase)
            .Select(instruction => { MethodBase method = (MethodBase)instruction.operand; return (DeclaringType: method.DeclaringType?.FullName ?? string.Empty, Name: method.Name); })
            .ToList();
    }
    /// <summary>
    /// Maps each ldc.i4 form to its value and returns null for any other opcode.
    /// </summary>
    private static int? IntegerConstant(CodeInstruction instruction)
    {
        if (instruction.opcode == OpCodes.Ldc_I4_M1) return -1;
        if (instruction.opcode == OpCodes.Ldc_I4_0) return 0;
        if (instruction.opcode == OpCodes.Ldc_I4_1) return 1;
        if (instruction.opcode == OpCodes.Ldc_I4_2) return 2;
        if (instruction.opcode == OpCodes.Ldc_I4_3) return 3;
        if (instruction.opcode == OpCodes.Ldc_I4_4) return 4;
        if (instruction.opcode == OpCodes.Ldc_I4_5) return 5;
        if (instruction.opcode == OpCodes.Ldc_I4_6) return 6;
        if (instruction.opcode == OpCodes.Ldc_I4_7) return 7;
        if (instruction.opcode == OpCodes.Ldc_I4_8) return 8;
        // The short form carries an sbyte operand, so an operand of -5 returns -5.
        if (instruction.opcode == OpCodes.Ldc_I4_S) return (sbyte)instruction.operand;
        if (instruction.opcode == OpCodes.Ldc_I4) return (int)instruction.operand;
        return null;
    }
    private static bool IsFinite(double3 v)
    {
        return double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
    }
    /// <summary>
    /// All sixteen entries must be finite.
    /// </summary>
    private static bool IsFinite(in float4x4 m)
    {
        return float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) &&
               float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) &&
               float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) &&
               float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);
    }
    /// <summary>
    /// Returns true at once if already installed. On any failure it returns false and leaves the
    /// installed flag unset, so a later call can try again.
    /// </summary>
    internal static bool TryInstallLightingProbe(Harmony harmony,
        IReadOnlyDictionary<string, MemberInfo>? members = null)
    {
        if (s_lightingProbeInstalled)
        {
            return true;
        }
        s_lightingStatus = "";
        try
        {
            // Exact upstream GlobalShaderBindings owner for the per-frame UBO cycle index.
            if (s_getGlobalFrameIndex == null)
            {
                // The field must be a static int declared on GlobalShaderBindings. The compiled
                // getter is kept even if a later step throws, so a retry skips this block.
                if (members == null || !members.TryGetValue("KSA.GlobalShaderBindings::_currentFrame", out MemberInfo? frameMember) || !(frameMember is FieldInfo frameField) || frameField.DeclaringType != typeof(GlobalShaderBindings) || !frameField.IsStatic || frameField.FieldType != typeof(int))
                {
                    throw new InvalidOperationException("vessel lighting probe unsupported: KSA.GlobalShaderBindings::_currentFrame member mapping missing; observer capture unavailable");
                }
                s_getGlobalFrameIndex = Expression.Lambda<Func<int>>(Expression.Field(null, frameField)).Compile();
            }
            // token-bound lookups: exact public static DescriptorSet(int) on the same type the writer anchor names, and the exact private static class-owned accessor thunk that the transpiler redirects the writers to.
            s_nativeDescriptorSet = typeof(GlobalShaderBindings).GetMethod("DescriptorSet", BindingFlags.Static | BindingFlags.Public);
            // The native call and the thunk must both be static, return VkDescriptorSet and take
            // one int. That lets the transpiler swap the call operand without changing what the
            // instruction pops or pushes.
            if (s_nativeDescriptorSet == null || s_nativeDescriptorSet.ReturnType != typeof(VkDescriptorSet) || !ParametersAre(s_nativeDescriptorSet, typeof(int)))
            {
                throw new InvalidOperationException("vessel lighting probe unsupported: GlobalShaderBindings::DescriptorSet(int) signature changed");
            }
            s_lightingDescriptorSet = typeof(RelativisticSpaceRenderer).GetMethod(nameof(DescriptorSetOrNative), BindingFlags.Static | BindingFlags.NonPublic);
            if (s_lightingDescriptorSet == null || s_lightingDescriptorSet.ReturnType != typeof(VkDescriptorSet) || !ParametersAre(s_lightingDescriptorSet, typeof(int)))
            {
                throw new InvalidOperationException("vessel lighting probe unsupported: DescriptorSetOrNative(int) missing or mismatched");
            }
            MethodInfo? transpiler = typeof(RelativisticSpaceRenderer).GetMethod(nameof(TranspileLightingDescriptorSet), BindingFlags.Static | BindingFlags.NonPublic);
            if (transpiler == null || transpiler.ReturnType != typeof(IEnumerable<CodeInstruction>) || !ParametersAre(transpiler, typeof(IEnumerable<CodeInstruction>)))
            {
                throw new InvalidOperationException("vessel lighting probe unsupported: TranspileLightingDescriptorSet missing or mismatched");
            }
            // exactly the four WriteCommands(CommandBuffer,IViewport,int)-shaped writers that bind the per-viewport global descriptor set during vessel draws (ColorData, Shared.WriteCommandsColor, SplineRenderer, GenericMeshRenderer). Bounded so a partial owner retarget fails closed: the probe installs only when every redirect site is still present.
            MethodInfo[] writers = new[]
            {
                RequiredVesselWriter(typeof(PartModelRenderer.ColorData), nameof(PartModelRenderer.ColorData.WriteCommands)),
                RequiredVesselWriter(typeof(PartModelGlass.Shared), nameof(PartModelGlass.Shared.WriteCommandsColor)),
                RequiredVesselWriter(typeof(SplineRenderer), nameof(SplineRenderer.WriteCommands)),
                RequiredVesselWriter(typeof(GenericMeshRenderer), nameof(GenericMeshRenderer.WriteCommands)),
            };
            // The transpiler sets s_lightingAnchorMissed while harmony.Patch runs. The flag is
            // reset before the loop and checked right after each writer's patch.
            s_lightingAnchorMissed = false;
            List<MethodInfo> patched = new();
            try
            {
                foreach (MethodInfo writer in writers)
                {
                    harmony.Patch(writer, transpiler: new HarmonyMethod(transpiler));
                    // The writer is recorded as patched before the anchor check, so a writer that
                    // fails the check is still unpatched by the catch below.
                    patched.Add(writer);
                    if (s_lightingAnchorMissed)
                    {
                        throw new InvalidOperationException($"vessel lighting probe unsupported: {writer.DeclaringType?.FullName}::{writer.Name} does not bind GlobalShaderBindings::DescriptorSet exactly once");
                    }
                }
            }
            catch
            {
                // Unpatch errors are ignored so that every patched writer is attempted. The
                // original exception is then rethrown to the outer catch.
                foreach (MethodInfo writer in patched)
                {
                    try { harmony.Unpatch(writer, transpiler); } catch { }
                }
                throw;
            }
            // Resets the per-frame cache so the first redirected call refills lighting for its
            // frame index.
            s_lightingProbeInstalled = true;
            s_lightingFailed = false;
            s_lightingPreparedFrame = -1;
            s_lightingPreparedOk = false;
            s_lightingStatus = "vessel lighting probe installed: aberrated sun and planet-fill directions bound for the four native vessel color writers; eclipse occluders evaluated at rest positions and re-encoded so the apparent disk test reproduces the rest-frame verdict; everything else keeps native rest lighting";
            Console.WriteLine("KSARS: " + s_lightingStatus);
            return true;
        }
        catch (Exception ex)
        {
            // A failed install leaves the writers unpatched and s_lightingProbeInstalled false.
            s_lightingStatus = $"vessel lighting probe disabled: {ex.GetType().Name}: {ex.Message}; native vessel lighting retained";
            Console.WriteLine("KSARS: " + s_lightingStatus);
            return false;
        }
    }

    /// <summary>
    /// The writer must be a public static void method taking (CommandBuffer, IViewport, int);
    /// otherwise installation stops with a signature error.
    /// </summary>
    private static MethodInfo RequiredVesselWriter(Type declaringType, string name)
    {
        MethodInfo? method = declaringType.GetMethod(name, BindingFlags.Public | BindingFlags.Static);
        if (method == null || method.ReturnType != typeof(void) || !ParametersAre(method, typeof(CommandBuffer), typeof(IViewport), typeof(int)))
        {
            throw new InvalidOperationException($"vessel lighting probe unsupported: {declaringType.FullName}::{name}(CommandBuffer,IViewport,int) signature changed");
        }
        return method;
    }

    /// <summary>
    /// If either lookup is unset, the IL is returned unchanged.
    /// </summary>
    internal static IEnumerable<CodeInstruction> TranspileLightingDescriptorSet(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> list = instructions.ToList();
        if (s_nativeDescriptorSet == null || s_lightingDescriptorSet == null)
        {
            return list;
        }
        // exactly one exact-token upstream static call, then one swap to the same-signature thunk.
        int matches = 0;
        int anchor = -1;
        for (int index = 0; index < list.Count; index++)
        {
            if (list[index].opcode == OpCodes.Call && list[index].operand is MethodInfo call && call.Equals(s_nativeDescriptorSet))
            {
                matches++;
                anchor = index;
            }
        }
        // Zero matches or more than one leave the IL untouched and raise the missed flag, which
        // makes TryInstallLightingProbe unpatch and fail.
        if (matches != 1)
        {
            s_lightingAnchorMissed = true;
            Console.WriteLine($"KSARS: vessel lighting probe anchor mismatch: expected 1 GlobalShaderBindings.DescriptorSet call, found {matches}");
            return list;
        }
        // Only the operand changes. Opcode, labels and surrounding instructions stay as they were.
        list[anchor].operand = s_lightingDescriptorSet;
        return list;
    }

    /// <summary>
    /// Serves the probe's set only for the main viewport's shader slot while the probe is enabled
    /// and the frame prepared; every other call gets the native set.
    /// </summary>
    private static VkDescriptorSet DescriptorSetOrNative(int viewportIndex)
    {
        // Every failure path returns the exact upstream set; recording faults disable the whole probe for the session.
        try
        {
            // The redirect is also live when s_sunbloomBound is set, even if the lighting probe
            // itself was never installed.
            if (s_lightingProbeInstalled || s_sunbloomBound)
            {
                if (!s_lightingFailed && !s_recordingDisabled && s_getGlobalFrameIndex != null)
                {
                    IGameViewport? main = KSA.Program.MainViewport;
                    if (main != null && viewportIndex == main.ShaderSlot && TryPrepareLightingFrame(s_getGlobalFrameIndex, main, out VesselLightingUbo? resources, out int frame))
                    {
                        return resources.Sets[frame];
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // s_lightingFailed is checked above, so every later call falls through to the native
            // set. Only a successful TryInstallLightingProbe clears it.
            s_lightingFailed = true;
            s_lightingStatus = $"vessel lighting probe disabled after record fault ({ex.GetType().Name}: {ex.Message}); native vessel lighting retained";
            Console.WriteLine("KSARS: " + s_lightingStatus);
        }
        return KSA.GlobalShaderBindings.DescriptorSet(viewportIndex);
    }

    /// <summary>
    /// Creates and caches resources on first use, then checks the frame index range and descriptor
    /// layout identity. It fills each frame index once and returns the cached result.
    /// </summary>
    private static bool TryPrepareLightingFrame(Func<int> getFrameIndex, IViewport main, [NotNullWhen(true)] out VesselLightingUbo? resources, out int frame)
    {
        resources = s_lightingResources;
        // Example: several writer calls in one frame all read index 1, so TryFillLightingFrame
        // runs on the first call only and the rest reuse s_lightingPreparedOk.
        frame = getFrameIndex();
        if (resources == null)
        {
            if (!TryCreateLightingResources(main, out resources))
            {
                return false;
            }
            s_lightingResources = resources;
        }
        // An out-of-range index gives the native set for this call without disabling the probe.
        if (frame < 0 || frame >= resources.FrameCount)
        {
            return false;
        }
        // A replaced global layout permanently disables the probe, since the cached sets were
        // built for the old layout.
        if (!object.ReferenceEquals(resources.Layout, KSA.GlobalShaderBindings.DescriptorSetLayout))
        {
            s_lightingFailed = true;
            s_lightingStatus = "vessel lighting probe disabled: global descriptor layout replaced without verified-idle retirement; native vessel lighting retained";
            Console.WriteLine("KSARS: " + s_lightingStatus);
            return false;
        }
        // The cache is keyed only on the index value, so it refills whenever the index differs
        // from the last one prepared.
        if (s_lightingPreparedFrame != frame)
        {
            s_lightingPreparedOk = TryFillLightingFrame(resources, main, frame);
            s_lightingPreparedFrame = frame;
        }
        return s_lightingPreparedOk;
    }
}
