/*
 * Bends where bodies, stars and the Milky Way appear by the observer's velocity relative to each
 * object, using Harmony patches on the game's renderer. A postfix on the camera's ego-position
 * query and a transpiler that replaces camera-minus-body subtractions both send positions through
 * TryAberrateEgo. Lighting and shadow consumers are then put back to rest (unaberrated) positions,
 * so only what is drawn moves. The star and Milky Way probes add prefixes that record replacement
 * passes and skip the native draw only for calls that record. Shared static flags gate all of
 * this: a fault sets a failed flag that stays set until the matching Reset method clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using HarmonyLib;
using KSA;

namespace KSARS.Visuals
{
    internal static partial class RelativisticSpaceRenderer
    {
        /// <summary>
        /// Returns false with aberrated equal to restEgo when the transform is inactive, arg is
        /// null or has no velocity, arg is the followed object, or arg shares the followed
        /// vehicle's BubbleLeader. Otherwise it passes the direction of restEgo through
        /// RelativisticOptics.TryForward, using the observer's velocity relative to arg, and
        /// rescales the result to the original length.
        /// </summary>
        internal static bool TryAberrateEgo(Camera camera, object arg, double3 restEgo, out double3 aberrated)
        {
            // Assigned first so every false return hands back the unchanged rest vector;
            // PackedSlotMatches relies on this when it ignores the return value.
            aberrated = restEgo;
            if (!IsMediaTransformActive(camera) || arg == null || !(arg is IVelocity) || arg == camera.Following)
                return false;

            var following = camera.Following as Vehicle;
            // When the followed vehicle has a bubble leader, any vehicle with the same leader is
            // left unaberrated, the same as the followed object itself.
            if (following != null && following.BubbleLeader != null)
            {
                var argVehicle = arg as Vehicle;
                if (argVehicle != null && argVehicle.BubbleLeader == following.BubbleLeader)
                    return false;
            }
            if (!TryEffectiveObserverVelocity(camera, out OpticalVector observerVelocity))
                return false;
            // The object's ecliptic velocity; a NaN or infinite component aborts before any optics
            // run.
            double3 argVelocity = ((IVelocity)arg).GetVelocityEcl();
            if (!IsFinite(argVelocity))
                return false;

            var argVelocityVector = new OpticalVector(argVelocity.X, argVelocity.Y, argVelocity.Z);
            // The relative velocity is observer minus object, so an object moving with the
            // observer gives zero.
            if (!TryRelativeObserver(in observerVelocity, in argVelocityVector, out PresentationVelocity relative))
                return false;
            double length = restEgo.Length();
            // The negated comparison also rejects NaN, and a zero vector has no direction to
            // aberrate.
            if (!(length > 0) || !double.IsFinite(length) || !RelativisticOptics.TryForward(new OpticalVector(restEgo.X, restEgo.Y, restEgo.Z), in relative, out var ray))
                return false;
            // Only the direction changes; the distance is reapplied from length, so a body 5000
            // units away stays 5000 units away.
            aberrated = new double3(ray.Direction.X * length, ray.Direction.Y * length, ray.Direction.Z * length);
            return true;
        }

        /// <summary>
        /// Subtracts component-wise: an observer at (10,0,0) and an object at (4,0,0) give (6,0,0).
        /// Returns false if RelativisticOptics.TryCreateVelocity rejects that vector or the
        /// resulting Q is exactly 1, leaving relative at its default.
        /// </summary>
        internal static bool TryRelativeObserver(in OpticalVector observerVelocity, in OpticalVector argVelocity, out PresentationVelocity relative)
        {
            relative = default;
            var relativeVelocity = new OpticalVector(observerVelocity.X - argVelocity.X, observerVelocity.Y - argVelocity.Y, observerVelocity.Z - argVelocity.Z);
            if (!RelativisticOptics.TryCreateVelocity(relativeVelocity, out PresentationVelocity value) || value.Q == 1)
                return false;
            relative = value;
            return true;
        }

        /// <summary>
        /// Harmony postfix: __result holds the native ego position of astronomical and is replaced
        /// only when the probe is installed, has not failed, and TryAberrateEgo succeeds. The
        /// postfix checks s_mediaFailed itself, so it stops transforming after any fault recorded
        /// here or in the other media hooks.
        /// </summary>
        private static void GetPositionEgoPostfix(Camera __instance, IPosition astronomical, ref double3 __result)
        {
            try
            {
                if (__instance != null && s_mediaInstalled && !s_mediaFailed && TryAberrateEgo(__instance, astronomical, __result, out double3 apparent))
                {
                    __result = apparent;
                    s_mediaTransformed++;
                }
            }
            catch (System.Exception ex)
            {
                // Faults are caught so the game's own result stands; once the flag is set this
                // postfix changes nothing until ResetMediaProbeState.
                s_mediaFailed = true;
                s_mediaStatus = $"media probe disabled after transform fault ({ex.GetType().Name}: {ex.Message}); native body positions retained";
                System.Console.WriteLine("KSARS: " + s_mediaStatus);
            }
        }

        /// <summary>
        /// Postfix that writes the rest Sun-minus-camera vector back into the shading data. The
        /// lighting slot is written only when the field resolves to a UboLightingData array and the
        /// viewport's ShaderSlot is in range; the unsigned cast also rejects negative slots. The
        /// slot's W component is kept. The CSM sun field is written only for the main viewport.
        /// Either write can be turned off with its skip flag.
        /// </summary>
        private static void UpdateShaderDataShadingRestPostfix(Program __instance, IViewport viewport)
        {
            try
            {
                if (viewport == null)
                    return;
                var camera = viewport.GetCamera();
                if (!IsMediaTransformActive(camera))
                    return;
                StellarBody sun = KSA.Universe.WorldSun;
                if (sun == null)
                    return;
                double3 sunShading = sun.GetPositionEcl() - camera.PositionEcl;
                // A zero vector (camera at the Sun's centre) or a non-finite one leaves the native
                // shading values in place.
                if (!IsFinite(sunShading) || sunShading.LengthSquared() == 0)
                    return;

                // Shading consumers keep the rest (unaberrated) relative Sun position.
                if (!s_skipSunRadiusRest && s_lightingDataField?.GetValue(__instance) is UboLightingData[] lighting && (uint)viewport.ShaderSlot < (uint)lighting.Length)
                    lighting[viewport.ShaderSlot].SunPositionRadius = new float4(float3.Pack(ref sunShading), lighting[viewport.ShaderSlot].SunPositionRadius.W);
                if (!s_skipCsmRest && ViewportEx.IsMain(viewport))
                    s_sunPositionEgoField?.SetValue(__instance, sunShading);
                // Counts every call that reaches here, even when both skip flags stopped the
                // writes.
                s_mediaShadingRestored++;
            }
            catch (System.Exception ex)
            {
                s_mediaFailed = true;
                s_mediaStatus = $"media probe disabled after shading-rest fault ({ex.GetType().Name}: {ex.Message}); native body positions retained";
                System.Console.WriteLine("KSARS: " + s_mediaStatus);
            }
        }

        /// <summary>
        /// Transpiler that redirects each direct call to the native sunbloom setter to the apparent
        /// one and counts the redirects in s_sunbloomAnchors. If either method is unresolved the IL
        /// is returned unchanged. Only OpCodes.Call is matched, so a callvirt to the same method is
        /// left alone.
        /// </summary>
        internal static IEnumerable<CodeInstruction> TranspileSunbloomDescriptorSet(IEnumerable<CodeInstruction> instructions)
        {
            var output = instructions.ToList();
            if (s_sunbloomNativeSet == null || s_sunbloomApparentSet == null)
                return output;
            foreach (var instruction in output)
            {
                if (instruction.opcode != OpCodes.Call || !(instruction.operand is MethodInfo called) || !called.Equals(s_sunbloomNativeSet))
                    continue;
                instruction.operand = s_sunbloomApparentSet;
                s_sunbloomAnchors++;
            }
            return output;
        }

        /// <summary>
        /// Finds the IL pattern camera.PositionEcl, then body.GetPositionEcl() within eight
        /// instructions, then op_Subtraction. The two reads become Nop so the camera and body
        /// objects stay on the stack, and the subtraction becomes a call to
        /// RelativeCameraPosition(Camera, IPosition), which returns the same double3 type. The loop
        /// bound guarantees room for the three instructions.
        /// </summary>
        internal static IEnumerable<CodeInstruction> TranspileRelativeCameraPositions(IEnumerable<CodeInstruction> instructions)
        {
            var output = instructions.ToList();
            var helper = typeof(RelativisticSpaceRenderer).GetMethod(nameof(RelativeCameraPosition), BindingFlags.Static | BindingFlags.NonPublic);
            if (helper == null)
                return output;

            int patched = 0;
            for (int index = 0; index + 2 < output.Count; index++)
            {
                if (!IsCallNamed(output[index], "get_PositionEcl"))
                    continue;
                int bodyRead = -1;
                // The search stops at a second get_PositionEcl, because that begins a new camera
                // read and the earlier one does not pair with this body.
                for (int scan = index + 1; scan < output.Count && scan <= index + 8; scan++)
                {
                    if (IsCallNamed(output[scan], "GetPositionEcl"))
                    {
                        bodyRead = scan;
                        break;
                    }
                    if (IsCallNamed(output[scan], "get_PositionEcl"))
                        break;
                }
                // The pattern only counts when the subtraction comes straight after the body read;
                // anything between them is left untouched.
                if (bodyRead < 0 || bodyRead + 1 >= output.Count || !IsSubtractionCall(output[bodyRead + 1]))
                    continue;

                // Drop both position reads so the camera and body stay on the stack, then call the helper instead of the subtraction.
                output[index].opcode = OpCodes.Nop;
                output[index].operand = null;
                output[bodyRead].opcode = OpCodes.Nop;
                output[bodyRead].operand = null;
                // The existing instruction object is mutated rather than replaced, so any labels
                // or exception blocks attached to it stay with it.
                var call = output[bodyRead + 1];
                call.opcode = OpCodes.Call;
                call.operand = helper;
                patched++;
            }
            // The flag is only set here, never cleared; ResetMediaProbeState clears it. Patched
            // calls add up across every method this transpiler runs on.
            if (patched == 0)
                s_mediaAnchorMissed = true;
            s_mediaTranspiledCalls += patched;
            return output;
        }

        /// <summary>
        /// Matches by method name alone, for both call and callvirt, without checking the declaring
        /// type, so any method with that name matches.
        /// </summary>
        private static bool IsCallNamed(CodeInstruction instruction, string name)
        {
            return (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                && instruction.operand is MethodInfo method
                && method.Name == name;
        }

        /// <summary>
        /// Only call is checked, since operator methods are static.
        /// </summary>
        private static bool IsSubtractionCall(CodeInstruction instruction)
        {
            return instruction.opcode == OpCodes.Call
                && instruction.operand is MethodInfo method
                && method.Name == "op_Subtraction";
        }

        /// <summary>
        /// Replacement for camera.PositionEcl - body.GetPositionEcl(). It negates that difference
        /// to get the body-from-camera vector that TryAberrateEgo expects, then negates the result
        /// back. For a camera at the origin and a body at (100,0,0), rest is (-100,0,0), the source
        /// is (100,0,0), and an apparent vector A comes back as -A.
        /// </summary>
        private static double3 RelativeCameraPosition(Camera camera, IPosition body)
        {
            double3 restRelative = camera.PositionEcl - body.GetPositionEcl();
            try
            {
                var sourceRest = new double3(-restRelative.X, -restRelative.Y, -restRelative.Z);
                if (TryAberrateEgo(camera, body, sourceRest, out double3 apparent))
                    return new double3(-apparent.X, -apparent.Y, -apparent.Z);
            }
            catch (System.Exception ex)
            {
                // A fault here also disables the postfix above, and this call falls back to the
                // unaberrated difference.
                s_mediaFailed = true;
                s_mediaStatus = $"media probe disabled after relative-position fault ({ex.GetType().Name}: {ex.Message}); native body positions retained";
                System.Console.WriteLine("KSARS: " + s_mediaStatus);
            }
            return restRelative;
        }

        /// <summary>
        /// Reverses aberration in the lighting and celestial buffers, but only in values that still
        /// match what TryAberrateEgo produces for that body, so values set by other code are not
        /// overwritten. BodyCount is clamped to 0..24: a count of 30 gives 24 and -3 gives 0. Each
        /// matched slot gets the rest vector and keeps its radius.
        /// </summary>
        internal static void RestoreRestBodyPositions(Camera camera, ref UboLightingData lighting, ref UboCelestialData celestial)
        {
            if (!IsMediaTransformActive(camera))
                return;
            int count = System.Math.Min(System.Math.Max(celestial.BodyCount, 0), 24);
            if (count > 0 && KSA.Program.GetPlanetRenderer() is PlanetRenderer planet && planet.CelestialIndices != null)
                foreach (var pair in planet.CelestialIndices)
                    if (pair.Value >= 0 && pair.Value < count && PackedSlotMatches(camera, pair.Key, celestial.Bodies[pair.Value]))
                    {
                        // The rest vector is body minus camera, the same ego direction that
                        // TryAberrateEgo takes.
                        var rest = pair.Key.GetPositionEcl() - camera.PositionEcl;
                        if (IsFinite(rest))
                            celestial.Bodies[pair.Value] = new CelestialBody(float3.Pack(ref rest), celestial.Bodies[pair.Value].Radius);
                    }

            // The planet entry is restored only when its W component is 1 and its XYZ lies within
            // ApproxMatch of the aberrated position.
            if (camera.GetEffectiveNearbyCelestial() is AtmosphericBody planetBody && lighting.PlanetPosition.W == 1)
            {
                double3 rest = planetBody.GetPositionEcl() - camera.PositionEcl;
                if (IsFinite(rest) && TryAberrateEgo(camera, planetBody, rest, out double3 apparent) && ApproxMatch(lighting.PlanetPosition.X, lighting.PlanetPosition.Y, lighting.PlanetPosition.Z, apparent))
                    lighting.PlanetPosition = new float4(float3.Pack(ref rest), lighting.PlanetPosition.W);
            }
            if (KSA.Universe.WorldSun is StellarBody sun)
            {
                double3 rest = sun.GetPositionEcl() - camera.PositionEcl;
                if (IsFinite(rest) && TryAberrateEgo(camera, sun, rest, out double3 apparent) && ApproxMatch(lighting.SunPositionRadius.X, lighting.SunPositionRadius.Y, lighting.SunPositionRadius.Z, apparent))
                    lighting.SunPositionRadius = new float4(float3.Pack(ref rest), lighting.SunPositionRadius.W);
            }
        }

        /// <summary>
        /// First checks that the slot's radius equals the body's MeanRadius (cast to float) within
        /// max(1, 0.1%); a radius of 6371000 allows 6371. Then it compares the packed position with
        /// the aberrated one. The return of TryAberrateEgo is ignored, because on failure apparent
        /// equals rest, so a slot that already holds the rest position also matches.
        /// </summary>
        private static bool PackedSlotMatches(Camera camera, Celestial body, in CelestialBody packed)
        {
            double radius = packed.Radius;
            if (!double.IsFinite(radius) || System.Math.Abs(radius - (float)body.MeanRadius) > System.Math.Max(1, System.Math.Abs(radius) * 0.001))
                return false;
            double3 rest = body.GetPositionEcl() - camera.PositionEcl;
            if (!IsFinite(rest))
                return false;
            TryAberrateEgo(camera, body, rest, out double3 apparent);
            return ApproxMatch(packed.Position.X, packed.Position.Y, packed.Position.Z, apparent);
        }

        private static bool ApproxMatch(double px, double py, double pz, double3 expected)
        {
            // Euclidean distance between the packed position and the expected vector.
            double error = System.Math.Sqrt((px - expected.X) * (px - expected.X) + (py - expected.Y) * (py - expected.Y) + (pz - expected.Z) * (pz - expected.Z));
            double scale = System.Math.Sqrt(expected.X * expected.X + expected.Y * expected.Y + expected.Z * expected.Z);
            // Tolerance is the larger of 1000 units and 0.01% of the expected length: at a length
            // of 1e9 it is 1e5, and at 1e6 it is 1000.
            return error <= System.Math.Max(1000, scale * 0.0001);
        }

        /// <summary>
        /// Returns every media flag, counter, resolved member and sunbloom binding to the
        /// not-installed state; the skip flags are left as they are.
        /// </summary>
        internal static void ResetMediaProbeState()
        {
            s_mediaInstalled = false;
            s_mediaFailed = false;
            s_mediaAnchorMissed = false;
            s_mediaTransformed = 0;
            s_mediaTranspiledCalls = 0;
            s_mediaShadingRestored = 0;
            s_lightingDataField = null;
            s_sunPositionEgoField = null;
            s_sunbloomNativeSet = null;
            s_sunbloomApparentSet = null;
            s_sunbloomAnchors = 0;
            s_sunbloomBound = false;
            s_sunbloomRadianceBound = false;
            s_sunbloomTransformFailureLogged = false;
            s_mediaStatus = "media probe not installed";
        }

        /// <summary>
        /// While uninstalled or failed this returns the last stored message, which holds the fault
        /// text. While active it builds a live summary from the counters and flags.
        /// </summary>
        internal static string MediaStatus
        {
            get
            {
                if (!s_mediaInstalled || s_mediaFailed)
                    return s_mediaStatus;
                return $"media probe active: apparent body positions via relative-velocity aberration (sun included); native shading keeps rest sun/CSM; sunbloom apparent-bound={(s_sunbloomBound ? $"yes ({s_sunbloomAnchors} anchors)" : "no")}, relativistic disk/bloom data={(s_sunbloomRadianceBound ? "yes" : "no")}; transforms={s_mediaTransformed} transpiledCalls={s_mediaTranspiledCalls} shadingRest={s_mediaShadingRestored}{(s_skipSunRadiusRest ? " NOSUNREST" : "")}{(s_skipCsmRest ? " NOCSMREST" : "")}; media radiance rest-colored except rendered Sunbloom";
            }
        }

        /// <summary>
        /// Idempotent after a successful install. Each requirement (frame index member, renderer
        /// field, RenderMilkyWay signature, texture set fields, prefix) throws when unmet, and the
        /// catch turns that into a false return with the native Milky Way kept. The frame index
        /// getter is shared with the star probe, so whichever installs first compiles it.
        /// </summary>
        internal static bool TryInstallMilkyWayProbe(Harmony harmony, System.Collections.Generic.IReadOnlyDictionary<string, MemberInfo> members = null)
        {
            if (s_milkyWayProbeInstalled)
                return true;
            s_milkyWayStatus = "";
            try
            {
                if (s_getGlobalFrameIndex == null)
                {
                    // The member must be a static int field declared on GlobalShaderBindings; the
                    // compiled lambda reads it directly on each capture.
                    if (members != null
                        && members.TryGetValue("KSA.GlobalShaderBindings::_currentFrame", out MemberInfo memberInfo)
                        && memberInfo is FieldInfo frameField
                        && frameField.DeclaringType == typeof(GlobalShaderBindings)
                        && frameField.IsStatic
                        && frameField.FieldType == typeof(int))
                        s_getGlobalFrameIndex = System.Linq.Expressions.Expression.Lambda<Func<int>>(System.Linq.Expressions.Expression.Field(null, frameField)).Compile();
                    else
                        throw new System.InvalidOperationException("milky way probe unsupported: KSA.GlobalShaderBindings::_currentFrame member mapping missing; observer capture unavailable");
                }
                var holder = typeof(Program).GetField("_milkyWayRenderer", BindingFlags.Static | BindingFlags.NonPublic);
                // A readonly holder field is treated as unsupported, the same as a missing one.
                if (holder == null || holder.IsInitOnly)
                    throw new System.InvalidOperationException("milky way probe unsupported: KSA.Program::_milkyWayRenderer field missing");
                var rendererType = holder.FieldType;
                var method = rendererType.GetMethod("RenderMilkyWay", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var p = method?.GetParameters();
                if (method == null || method.ReturnType != typeof(void) || p == null || p.Length != 3 || p[0].ParameterType != typeof(CommandBuffer) || p[1].ParameterType != typeof(IViewport) || p[2].ParameterType != typeof(int))
                    throw new System.InvalidOperationException("milky way probe unsupported: MilkyWayRenderer::RenderMilkyWay(CommandBuffer,IViewport,int) signature changed");
                var textureSetField = rendererType.GetField("_textureSet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var textureSetLayoutField = rendererType.GetField("_textureSetLayout", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (textureSetField == null || textureSetField.FieldType != typeof(VkDescriptorSet) || textureSetLayoutField == null || textureSetLayoutField.FieldType != typeof(DescriptorSetLayoutEx))
                    throw new System.InvalidOperationException("milky way probe unsupported: MilkyWayRenderer texture set fields missing or mismatched");
                var prefix = typeof(RelativisticSpaceRenderer).GetMethod(nameof(MilkyWayRenderPrefix), BindingFlags.Static | BindingFlags.NonPublic);
                if (prefix == null || prefix.ReturnType != typeof(bool))
                    throw new System.InvalidOperationException("milky way probe unsupported: prefix missing or mismatched");
                // The probe is marked installed only after Patch returns, so a throwing Patch
                // leaves it uninstalled.
                harmony.Patch(method, new HarmonyMethod(prefix));
                s_milkyWayRenderMethod = method;
                s_milkyWayProbeInstalled = true;
                s_milkyWayFailed = false;
                s_milkyWayStatus = "milky way probe installed: adapted native fragment armed (inverse aberration + Doppler-shifted effective-temperature band); native draw suppressed only per successfully recorded call";
                System.Console.WriteLine("KSARS: " + s_milkyWayStatus);
                return true;
            }
            catch (System.Exception ex)
            {
                s_milkyWayStatus = $"milky way probe disabled: {ex.GetType().Name}: {ex.Message}; native milky way retained";
                System.Console.WriteLine("KSARS: " + s_milkyWayStatus);
                return false;
            }
        }

        /// <summary>
        /// Harmony prefix: returning true lets the native RenderMilkyWay run and returning false
        /// skips it. Only the main viewport is replaced, and only once an observer snapshot is
        /// captured. The pass is built on first use and then cached, together with the embedded
        /// thermal table.
        /// </summary>
        private static bool MilkyWayRenderPrefix(object __instance, CommandBuffer __0, IViewport __1, int __2)
        {
            if (!s_milkyWayProbeInstalled || s_milkyWayFailed || s_recordingDisabled)
                return true;
            try
            {
                if (!ReferenceEquals(__1, Program.MainViewport))
                    return true;
                if (!TryCaptureEffectiveObserver(out ObserverSnapshot snapshot, out PresentationVelocity observer))
                    return true;
                var pass = s_milkyWayPass;
                if (pass == null)
                {
                    var renderer = Program.GetRenderer();
                    var target = Program.OffscreenTarget;
                    // If the renderer, the offscreen target or a non-null texture set is not
                    // ready, the native draw runs and building the pass is tried again on the next
                    // call.
                    if (renderer == null || target == null || !TryGetMilkyWayTextureSet(__instance, out VkDescriptorSet textureSet, out VkDescriptorSetLayout layout))
                        return true;
                    if (s_milkyWayTable == null)
                        s_milkyWayTable = ThermalSpectrumTable.LoadEmbedded();
                    pass = new RelativisticMilkyWayPass(renderer, target, s_milkyWayTable, textureSet, layout);
                    s_milkyWayPass = pass;
                    System.Console.WriteLine("KSARS: milky way probe pass allocated against borrowed offscreen target");
                }
                // The presented count and false return come only after Record returns; if Record
                // throws, the catch lets the native draw run.
                pass.Record(__0, __1, in observer);
                s_milkyWayPresented++;
                s_milkyWayStatus = "milky way probe presented: inverse aberration + Doppler-shifted effective-temperature band active; native draw skipped this call only; GPU output unverified"
                    + (s_betaOverrideEnabled ? $"; OBSERVER OVERRIDE beta={s_betaOverride:G12}" : "");
                return false;
            }
            catch (System.Exception ex)
            {
                // After a fault this probe stays off until ResetMilkyWayProbeState. The native
                // draw runs for the faulting call as well. The pass stays referenced, so a rebuild
                // or teardown disposes it once the GPU is idle.
                s_milkyWayFailed = true;
                s_milkyWayStatus = $"milky way probe disabled after record fault ({ex.GetType().Name}: {ex.Message}); native milky way retained";
                System.Console.WriteLine("KSARS: " + s_milkyWayStatus);
                return true;
            }
        }

        /// <summary>
        /// Reads the texture set and layout fields from the instance's runtime type. Returns false
        /// if either is missing, has the wrong type, or holds a null handle.
        /// </summary>
        private static bool TryGetMilkyWayTextureSet(object instance, out VkDescriptorSet textureSet, out VkDescriptorSetLayout textureSetLayout)
        {
            textureSet = default;
            textureSetLayout = default;
            var type = instance.GetType();
            var setField = type.GetField("_textureSet", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            var layoutField = type.GetField("_textureSetLayout", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            object set = setField?.GetValue(instance);
            if (!(set is VkDescriptorSet))
                return false;
            if (layoutField?.GetValue(instance) is not DescriptorSetLayoutEx layout)
                return false;
            textureSet = (VkDescriptorSet)set;
            textureSetLayout = layout;
            return !textureSet.IsNull() && !layout.IsNull();
        }

        /// <summary>
        /// Hands the cached pass, if any, to a disposal list; with no pass nothing is added.
        /// </summary>
        private static void CollectMilkyWayPassResources(System.Collections.Generic.List<System.IDisposable> resources)
        {
            if (s_milkyWayPass != null)
                resources.Add(s_milkyWayPass);
        }

        /// <summary>
        /// Drops the pass reference without disposing it, so CollectMilkyWayPassResources must run
        /// first or the pass can no longer be reached from here. s_getGlobalFrameIndex is not
        /// cleared.
        /// </summary>
        internal static void ResetMilkyWayProbeState()
        {
            s_milkyWayRenderMethod = null;
            s_milkyWayPass = null;
            s_milkyWayProbeInstalled = false;
            s_milkyWayFailed = false;
            s_milkyWayPresented = 0;
            s_milkyWayTable = null;
            s_milkyWayStatus = "milky way probe not installed";
        }

        /// <summary>
        /// Finds the star technique type through the single parameter of Mod.LoadStarBinaries and
        /// requires it to be named InstancedStarTechnique. Its Render must be declared on that
        /// type, be virtual and take (CommandBuffer, IViewport, int). Failures end in the catch
        /// with native stars kept.
        /// </summary>
        internal static bool TryInstallStarProbe(Harmony harmony, System.Collections.Generic.IReadOnlyDictionary<string, MemberInfo> members = null)
        {
            if (s_starProbeInstalled)
                return true;
            s_starStatus = "";
            try
            {
                if (s_getGlobalFrameIndex == null)
                {
                    if (members != null
                        && members.TryGetValue("KSA.GlobalShaderBindings::_currentFrame", out MemberInfo memberInfo)
                        && memberInfo is FieldInfo frameField
                        && frameField.DeclaringType == typeof(GlobalShaderBindings)
                        && frameField.IsStatic
                        && frameField.FieldType == typeof(int))
                        s_getGlobalFrameIndex = System.Linq.Expressions.Expression.Lambda<Func<int>>(System.Linq.Expressions.Expression.Field(null, frameField)).Compile();
                    else
                        throw new InvalidOperationException("star probe unsupported: KSA.GlobalShaderBindings::_currentFrame member mapping missing; observer capture unavailable");
                }
                var load = typeof(Mod).GetMethod("LoadStarBinaries", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                var loadParameters = load?.GetParameters();
                var technique = loadParameters != null && loadParameters.Length == 1 ? loadParameters[0].ParameterType : null;
                if (load == null || technique == null || technique.Name != "InstancedStarTechnique")
                    throw new InvalidOperationException("star probe unsupported: KSA.Mod::LoadStarBinaries signature changed");
                var render = technique.GetMethod("Render", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var p = render?.GetParameters();
                if (render == null || render.ReturnType != typeof(void)
                    || render.DeclaringType != technique || !render.IsVirtual || p == null || p.Length != 3
                    || p[0].ParameterType != typeof(CommandBuffer) || p[1].ParameterType != typeof(IViewport) || p[2].ParameterType != typeof(int))
                    throw new InvalidOperationException("star probe unsupported: InstancedStarTechnique::Render(CommandBuffer,IViewport,int) signature changed");
                var prefix = typeof(RelativisticSpaceRenderer).GetMethod(nameof(StarRenderPrefix), BindingFlags.Static | BindingFlags.NonPublic);
                if (prefix == null || prefix.ReturnType != typeof(bool))
                    throw new InvalidOperationException("star probe unsupported: prefix missing or mismatched");
                harmony.Patch(render, new HarmonyMethod(prefix));
                s_starRenderMethod = render;
                s_starProbeInstalled = true;
                s_starFailed = false;
                // The prefix is installed even without the star catalog capture; StarRenderPrefix
                // then passes through because the table or cache is missing.
                s_starStatus = StarCatalogHooks.Installed
                    ? "star probe installed: native-profile sprite replacement armed (stock shape, modeled-energy conserving); native stars suppressed only per successfully recorded call"
                    : "star probe installed but star catalog capture unavailable; native stars retained";
                System.Console.WriteLine("KSARS: " + s_starStatus);
                return true;
            }
            catch (Exception ex)
            {
                s_starStatus = $"star probe disabled: {ex.GetType().Name}: {ex.Message}; native stars retained";
                System.Console.WriteLine("KSARS: " + s_starStatus);
                return false;
            }
        }

        /// <summary>
        /// Harmony prefix, gated like the Milky Way prefix. It also needs StarCatalogHooks.Table to
        /// build the pass and a cache that SyncCatalog accepts on every call. Any unmet requirement
        /// returns true, so the native stars draw.
        /// </summary>
        private static bool StarRenderPrefix(object __instance, CommandBuffer __0, IViewport __1, int __2)
        {
            if (!s_starProbeInstalled || s_starFailed || s_recordingDisabled)
                return true;
            try
            {
                if (!ReferenceEquals(__1, Program.MainViewport))
                    return true;
                if (!TryCaptureEffectiveObserver(out ObserverSnapshot snapshot, out PresentationVelocity observer))
                    return true;
                var pass = s_starPass;
                if (pass == null)
                {
                    var renderer = Program.GetRenderer();
                    var target = Program.OffscreenTarget;
                    var table = StarCatalogHooks.Table;
                    if (renderer == null || target == null || table == null)
                        return true;
                    pass = new RelativisticStarPass(renderer, target, table);
                    s_starPass = pass;
                    System.Console.WriteLine("KSARS: star probe pass allocated against borrowed offscreen target");
                }
                var cache = StarCatalogHooks.Cache;
                // The catalog is synced on every call before recording; if the sync fails, the
                // native draw runs for that call.
                if (cache == null || !pass.SyncCatalog(__instance, cache))
                    return true;
                pass.Record(__0, __1, in observer);
                s_starPresented++;
                s_starStatus = $"star probe presented: {pass.CatalogCount} cataloged star(s), {pass.FittedCount} fitted; Gaussian PSF sigma=1px, modeled-stock-energy conserving, Doppler+spectrum active; native star draw skipped this call only; GPU output unverified"
                    + (s_betaOverrideEnabled ? $"; OBSERVER OVERRIDE beta={s_betaOverride:G12}" : "");
                return false;
            }
            catch (Exception ex)
            {
                // The probe stays off until ResetStarProbeState, and the pass stays referenced so a
                // rebuild or teardown disposes it once the GPU is idle. The faulting call still
                // draws native stars.
                s_starFailed = true;
                s_starStatus = $"star probe disabled after record fault ({ex.GetType().Name}: {ex.Message}); native stars retained";
                System.Console.WriteLine("KSARS: " + s_starStatus);
                return true;
            }
        }

        /// <summary>
        /// Captures the frame's observer snapshot through the compiled frame index getter and turns
        /// it into a presentation velocity. It returns false, with a default observer and null
        /// snapshot, when the getter is missing or the capture fails.
        /// </summary>
        private static bool TryCaptureEffectiveObserver(out ObserverSnapshot snapshot, out PresentationVelocity observer)
        {
            observer = default;
            snapshot = null;
            if (s_getGlobalFrameIndex == null || !ObserverSnapshot.TryCapture(s_getGlobalFrameIndex, out snapshot, out _) || snapshot == null)
                return false;
            observer = EffectiveObserver(snapshot);
            return true;
        }

        /// <summary>
        /// Hands the cached star pass, if any, to the disposal list.
        /// </summary>
        private static void CollectStarPassResources(System.Collections.Generic.List<System.IDisposable> resources)
        {
            if (s_starPass != null)
                resources.Add(s_starPass);
        }

        /// <summary>
        /// Like ResetMilkyWayProbeState, this drops the pass without disposing it, so
        /// CollectStarPassResources must run first.
        /// </summary>
        internal static void ResetStarProbeState()
        {
            s_starRenderMethod = null;
            s_starPass = null;
            s_starProbeInstalled = false;
            s_starFailed = false;
            s_starPresented = 0;
            s_starStatus = "star probe not installed";
        }
    }
}
