/*
 * Holds the checks and the expected-member tables that decide whether a set of observed calls and
 * members matches a fixed expected layout. The three boundary validators take call sequences that
 * have already been collected. These are type and method name pairs; the rebuild check also gets
 * return types, a return count and the trailing non-NOP instructions. Each validator compares its
 * input with the ordered tables SourceBoundaryCalls, SolarQueueRequiredCalls or
 * RebuildBoundaryCalls and returns false with a readable reason at the first mismatch. TypeSpec,
 * MethodSpec and FieldSpec, built through T, describe the exact signatures that the inspection
 * code resolves by reflection. The height and distance helpers are standalone numeric guards.
 */
using System;
using System.Linq;

namespace KSARS.Visuals
{
    internal static partial class RenderCompatibility
    {
        /// <summary>
        /// Non-finite bounds are rejected outright, a non-negative original handle wins unchanged,
        /// and only after that is the neutral cubemap considered. Example: original -1, range 0..0
        /// and neutral 5 give 5 and true, while original -1 and range 0..10 give false with -1.
        /// </summary>
        internal static bool TryResolveSourceHeightHandle(
            int originalHandle,
            float minimumHeight,
            float maximumHeight,
            int neutralCubemapHandle,
            out int resolvedHandle)
        {
            // Preset so that every false return leaves the out value at -1.
            resolvedHandle = -1;
            if (!float.IsFinite(minimumHeight) || !float.IsFinite(maximumHeight))
            {
                return false;
            }

            // Any handle of zero or more is accepted as is, whatever the height range, once both
            // bounds are known to be finite.
            if (originalHandle >= 0)
            {
                resolvedHandle = originalHandle;
                return true;
            }

            // A zero height range falls back to the neutral cubemap.
            if (minimumHeight == 0.0f
                && maximumHeight == 0.0f
                && neutralCubemapHandle >= 0)
            {
                resolvedHandle = neutralCubemapHandle;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each entry of SourceBoundaryCalls must occur exactly once in the observed calls, and the
        /// positions must strictly increase in table order. Calls not in the table are ignored and
        /// may sit anywhere between the required ones. The depth-load flag is checked before any
        /// call is examined, so its reason is reported first.
        /// </summary>
        internal static bool TryValidateSourceBoundary(
            System.Collections.Generic.IEnumerable<(string Type, string Name)> calls,
            bool nativeDepthLoad,
            out string reason)
        {
            if (!nativeDepthLoad)
            {
                reason = "main BeginRendering depth attachment load op is not Load";
                return false;
            }

            // A List is reused as is; any other sequence is materialized once, so the per-entry
            // scans below don't enumerate it repeatedly.
            var observed = calls as System.Collections.Generic.List<(string Type, string Name)>
                ?? calls.ToList();
            // Position of the previous required call; starting at -1 lets the first required call
            // sit at index 0.
            int lastIndex = -1;
            foreach (var required in SourceBoundaryCalls)
            {
                int foundCount = 0;
                int foundIndex = -1;
                // Counts every match but keeps only the first index, so a duplicate is reported as
                // a duplicate rather than as an ordering error.
                for (
                    int i = 0;
                    i < observed.Count;
                    ++i)
                {
                    var observedCall = observed[i];
                    if (observedCall.Type != required.Type
                        || observedCall.Name != required.Name)
                    {
                        continue;
                    }

                    ++foundCount;
                    if (foundIndex < 0)
                    {
                        foundIndex = i;
                    }
                }

                if (foundCount == 0)
                {
                    reason = "missing required source boundary call "
                        + required.Type + "::" + required.Name;
                    return false;
                }
                if (foundCount > 1)
                {
                    reason = "duplicate required source boundary call "
                        + required.Type + "::" + required.Name;
                    return false;
                }
                // Strict comparison: if CopyDepthImageToSrc is found at 6 and BeginRendering at 4,
                // the BeginRendering check sees 4 <= 6 and fails as out of order.
                if (foundIndex <= lastIndex)
                {
                    reason = "required source boundary call "
                        + required.Type + "::" + required.Name
                        + " out of order";
                    return false;
                }
                lastIndex = foundIndex;
            }

            reason = "source boundary sequence intact";
            return true;
        }

        /// <summary>
        /// The value must be positive and finite both as a double and after narrowing to float,
        /// because narrowing can overflow or underflow. For example, 1e39 is a finite double but
        /// becomes infinity as a float, and 1e-50 becomes 0.0f; both are rejected.
        /// </summary>
        internal static bool IsSolarDistanceSupported(double distance)
        {
            return double.IsFinite(distance)
                && distance > 0.0
                && float.IsFinite((float)distance)
                && (float)distance > 0.0f;
        }

        /// <summary>
        /// Validates in three stages and stops at the first failure. The sun draw calls must
        /// contain each SolarQueueRequiredCalls entry exactly once and in order, and must contain
        /// no call whose name is in GpuRecordingNames. The mesh queue calls must contain exactly
        /// one DrawMeshInstanceAllPasses and nothing else that records GPU work or is named Draw or
        /// Render.
        /// </summary>
        internal static bool TryValidateSolarQueueBoundary(
            System.Collections.Generic.IEnumerable<(string Type, string Name)> sunDrawCalls,
            System.Collections.Generic.IEnumerable<(string Type, string Name)> meshQueueCalls,
            out string reason)
        {
            var sun = sunDrawCalls
                as System.Collections.Generic.List<(string Type, string Name)>
                ?? sunDrawCalls.ToList();
            var mesh = meshQueueCalls
                as System.Collections.Generic.List<(string Type, string Name)>
                ?? meshQueueCalls.ToList();
            // Same ordering rule as the source boundary: the first-found indices must strictly
            // increase.
            int lastIndex = -1;

            foreach (var required in SolarQueueRequiredCalls)
            {
                int foundCount = 0;
                int foundIndex = -1;
                for (int i = 0; i < sun.Count; ++i)
                {
                    var observedCall = sun[i];
                    if (observedCall.Type != required.Type
                        || observedCall.Name != required.Name)
                    {
                        continue;
                    }

                    ++foundCount;
                    if (foundIndex < 0)
                    {
                        foundIndex = i;
                    }
                }

                if (foundCount == 0)
                {
                    reason = "missing required sun queue call "
                        + required.Type + "::" + required.Name;
                    return false;
                }
                if (foundCount > 1)
                {
                    reason = "duplicate required sun queue call "
                        + required.Type + "::" + required.Name;
                    return false;
                }
                if (foundIndex <= lastIndex)
                {
                    reason = "required sun queue call "
                        + required.Type + "::" + required.Name
                        + " out of order";
                    return false;
                }
                lastIndex = foundIndex;
            }

            // The name test against GpuRecordingNames is what selects a call here; the reason
            // cites only the first call found.
            var immediateSunGpu = sun
                .Where(c => GpuRecordingNames.Contains(c.Name)
                    && (c.Type != "KSA.Rendering.Sun.SunMeshRenderable" || c.Name != "Draw"))
                .ToList();
            if (immediateSunGpu.Count > 0)
            {
                reason = "SunRenderer::Draw records GPU work via "
                    + immediateSunGpu[0].Type + "::" + immediateSunGpu[0].Name;
                return false;
            }

            // Counted by name alone, whatever the declaring type, so both zero calls and two calls
            // fail.
            if (mesh.Count(c => c.Name == "DrawMeshInstanceAllPasses") != 1)
            {
                reason = "SunMeshRenderable::Draw must call DrawMeshInstanceAllPasses exactly once";
                return false;
            }

            // DrawMeshInstanceAllPasses is the one GPU name exempted here. For example, mesh calls
            // [A::Foo, B::DrawMeshInstanceAllPasses] pass, while adding C::Render fails and cites
            // C::Render.
            var immediateMeshGpu = mesh
                .Where(c => (GpuRecordingNames.Contains(c.Name)
                        && c.Name != "DrawMeshInstanceAllPasses")
                    || c.Name == "Draw"
                    || c.Name == "Render")
                .ToList();
            if (immediateMeshGpu.Count > 0)
            {
                reason = "SunMeshRenderable::Draw reaches GPU or unrelated renderer work via "
                    + immediateMeshGpu[0].Type + "::" + immediateMeshGpu[0].Name;
                return false;
            }

            reason = "solar queue boundary verified: draw defers to bucket queue only";
            return true;
        }

        /// <summary>
        /// Rebuild boundary.  Within KSA.Program::RebuildRenderer exactly two
        /// Brutal.VulkanApi.VkDeviceExtensions::WaitIdle calls must exist, both
        /// returning System.Void, and the method must have a single return:
        ///
        ///   - pre  (first WaitIdle) precedes
        ///       BuildRenderTargets -> SetCameraUbo -> AcknowledgeSwapchainRebuild
        ///   - post (second WaitIdle) follows them and is the last call:
        ///       Program::_renderer -> get_Device -> WaitIdle -> ret
        /// </summary>
        internal static bool TryValidateRebuildBoundary(
            System.Collections.Generic.IReadOnlyList<(string Type, string Name, string ReturnType)> calls,
            int returnCount,
            System.Collections.Generic.IReadOnlyList<(string OpCode, string Operand)> nonNopTail,
            out string reason)
        {
            // The checks run in a fixed order and stop at the first failure, so a method with two
            // returns is reported as such even if its WaitIdle calls are also wrong.
            if (returnCount != 1)
            {
                reason = "rebuild boundary has " + returnCount
                    + " return instructions; single-return tail required";
                return false;
            }

            // Pairs each call with its position in calls, so the later checks compare positions in
            // the full list, not in the filtered one.
            var waitIdle = calls
                .Select((call, index) => (call, index))
                .Where(x => x.call.Type == "Brutal.VulkanApi.VkDeviceExtensions" && x.call.Name == "WaitIdle")
                .ToList();

            if (waitIdle.Count != 2)
            {
                reason = "expected exactly 2 Brutal.VulkanApi.VkDeviceExtensions::WaitIdle calls, found "
                    + waitIdle.Count;
                return false;
            }

            if (waitIdle.Any(x => x.call.ReturnType != "System.Void"))
            {
                reason = "Brutal.VulkanApi.VkDeviceExtensions::WaitIdle return type is not System.Void";
                return false;
            }

            // Ordering starts from the first WaitIdle, so every rebuild call must come strictly
            // after it.
            int preIndex = waitIdle[0].index;
            int postIndex = waitIdle[1].index;
            int lastIndex = preIndex;
            // Example: with 10 calls, WaitIdle at 1 and 9, BuildRenderTargets at 3, SetCameraUbo
            // at 5 and AcknowledgeSwapchainRebuild at 7, lastIndex goes 1, 3, 5, 7. The checks
            // below then pass because 9 > 7 and 9 == 10 - 1.
            foreach (var required in RebuildBoundaryCalls)
            {
                // Rescans the full call list for each required entry and keeps every index, so the
                // count can detect duplicates.
                var indices = calls
                    .Select((call, index) => (call, index))
                    .Where(x => x.call.Type == required.Type
                        && x.call.Name == required.Name)
                    .Select(x => x.index)
                    .ToList();

                if (indices.Count == 0)
                {
                    reason = "missing required rebuild boundary call "
                        + required.Type + "::" + required.Name;
                    return false;
                }
                if (indices.Count > 1)
                {
                    reason = "duplicate required rebuild boundary call "
                        + required.Type + "::" + required.Name;
                    return false;
                }
                if (indices[0] <= lastIndex)
                {
                    reason = "required rebuild boundary call "
                        + required.Type + "::" + required.Name
                        + " out of order";
                    return false;
                }
                lastIndex = indices[0];
            }

            if (postIndex <= lastIndex)
            {
                reason = "final WaitIdle does not follow Core.Renderer::AcknowledgeSwapchainRebuild";
                return false;
            }

            // Besides following the rebuild calls, the second WaitIdle must also be the final
            // entry in calls.
            if (postIndex != calls.Count - 1)
            {
                reason = "final WaitIdle is not the last call before the single return";
                return false;
            }

            // The expected last four non-NOP instructions as opcode/operand pairs; the return has
            // no operand, so it is matched against null.
            var expectedTail = new[]
            {
                ("ldsfld", "KSA.Program::_renderer"),
                ("callvirt", "Core.KSADeviceContextEx::get_Device"),
                ("call", "Brutal.VulkanApi.VkDeviceExtensions::WaitIdle"),
                ("ret", (string?)null)
            };

            // A tail that is too short fails here; otherwise Skip would yield fewer items and the
            // loop below would index past the end.
            if (nonNopTail.Count < expectedTail.Length)
            {
                reason = "idle tail too short (" + nonNopTail.Count + " non-NOP instructions)";
                return false;
            }

            // Takes only the last four entries; earlier instructions are not compared.
            var actualTail = nonNopTail.Skip(nonNopTail.Count - expectedTail.Length).ToList();
            for (int i = 0; i < expectedTail.Length; i++)
            {
                if (actualTail[i].OpCode != expectedTail[i].Item1
                    || actualTail[i].Operand != expectedTail[i].Item2)
                {
                    // The position is reported counting back from the end: i = 0 prints -4, and
                    // the ret at i = 3 prints -1.
                    reason = "idle tail mismatch at -"
                        + (expectedTail.Length - i) + ": expected "
                        + expectedTail[i].Item1 + " " + (expectedTail[i].Item2 ?? "<none>")
                        + ", found " + actualTail[i].OpCode + " "
                        + (actualTail[i].Operand ?? "<none>");
                    return false;
                }
            }

            reason = "rebuild idle boundary verified";
            return true;
        }

        // -----------------------------------------------------------------
        // Compatibility baseline
        //
        // Member identity is declaring type, name, static-ness, complete
        // parameter list, and exact field/method type.
        // -----------------------------------------------------------------
        private readonly struct TypeSpec
        {
            /// <summary>
            /// A type described by its full name plus generic arguments. An empty argument array
            /// means the type must be non-generic; otherwise FullName names the generic definition,
            /// such as System.Collections.Generic.IReadOnlyList`1.
            /// </summary>
            public TypeSpec(string fullName, TypeSpec[] arguments)
            {
                FullName = fullName;
                Arguments = arguments;
            }

            public string FullName { get; }
            public TypeSpec[] Arguments { get; }
        }

        private readonly struct MethodSpec
        {
            /// <summary>
            /// Describes one required method; ReturnType is ignored for constructors during
            /// matching.
            /// </summary>
            public MethodSpec(
                string declaringType, string name, bool isStatic,
                TypeSpec returnType, TypeSpec[] parameters)
            {
                DeclaringType = declaringType;
                Name = name;
                IsStatic = isStatic;
                ReturnType = returnType;
                Parameters = parameters;
            }

            public string DeclaringType { get; }
            public string Name { get; }
            public bool IsStatic { get; }
            public TypeSpec ReturnType { get; }
            public TypeSpec[] Parameters { get; }

            /// <summary>
            /// Used in failure reasons; it shows type, static-ness, name and parameter type names,
            /// but not the return type or generic arguments.
            /// </summary>
            public override string ToString()
                => DeclaringType + "::" + (IsStatic ? "static " : "") + Name
                    + "(" + string.Join(", ", Parameters.Select(p => p.FullName)) + ")";
        }

        private readonly struct FieldSpec
        {
            /// <summary>
            /// Describes one required field, matched on declaring type, name, static-ness and exact
            /// field type.
            /// </summary>
            public FieldSpec(string declaringType, string name, bool isStatic, TypeSpec fieldType)
            {
                DeclaringType = declaringType;
                Name = name;
                IsStatic = isStatic;
                FieldType = fieldType;
            }

            public string DeclaringType { get; }
            public string Name { get; }
            public bool IsStatic { get; }
            public TypeSpec FieldType { get; }

            /// <summary>
            /// Failure-message form, for example KSA.ViewportRegistry::static System.Boolean
            /// _allocationSealed.
            /// </summary>
            public override string ToString()
                => DeclaringType + "::" + (IsStatic ? "static " : "")
                    + FieldType.FullName + " " + Name;
        }

        // Calls that must each appear exactly once, in this order.
        private static readonly (string Type, string Name)[] SourceBoundaryCalls =
        {
            ("KSA.Rendering.RenderImageEx", "ClearDepthImages"),
            ("KSA.PrePassRenderer", "CopyDepthImageToSrc"),
            ("KSA.Rendering.RenderTarget", "BeginRendering"),
            ("KSA.Rendering.Sun.SunRenderer", "Draw"),
            ("KSA.StaticCelestialDistanceRendering", "Run"),
            ("KSA.StaticCelestial", "RenderSphere"),
            ("KSA.GenericMeshRenderer", "WriteCommands"),
            ("KSA.SunbloomRenderer", "Render"),
            ("KSA.OverallBloomRenderer", "Render"),
            ("KSA.Program", "RenderAaPreparePasses")
        };

        /// <summary>
        /// Checked with the same once-and-in-order rule, against the sun draw calls only.
        /// </summary>
        private static readonly (string Type, string Name)[] SolarQueueRequiredCalls =
        {
            ("KSA.Universe", "get_WorldSun"),
            ("KSA.Camera", "GetPositionEgo"),
            ("KSA.Rendering.Sun.SunRenderer", "StartShowingDistOf"),
            ("KSA.Rendering.Sun.SunMeshRenderable", "Draw")
        };

        /// <summary>
        /// Compared against call names only; the names in this array are what the solar check
        /// treats as recording GPU work.
        /// </summary>
        private static readonly string[] GpuRecordingNames =
        {
            "BeginRendering", "EndRendering",
            "DrawIndexed", "DrawIndexedIndirect", "DrawIndirect", "PipelineBarrier",
            "PipelineBarrier2", "DrawMesh", "DrawMeshInstanced", "DrawMeshInstanceAllPasses",
            "Dispatch", "CopyImage", "CopyBuffer", "BlitImage"
        };

        /// <summary>
        /// Each must occur once, in this order, strictly between the two WaitIdle calls.
        /// </summary>
        private static readonly (string Type, string Name)[] RebuildBoundaryCalls =
        {
            ("KSA.Program", "BuildRenderTargets"),
            ("KSA.Program", "SetCameraUbo"),
            ("Core.Renderer", "AcknowledgeSwapchainRebuild")
        };

        /// <summary>
        /// Each entry must resolve to exactly one declared method, and array order is also the
        /// order of resolution and of failure reporting. The .ctor entry lists System.Void as its
        /// return type, but constructors skip the return check.
        /// </summary>
        private static readonly MethodSpec[] RequiredMethods =
        {
            new MethodSpec("KSA.Program", ".ctor", false,
                T("System.Void"), new[] { T("System.Collections.Generic.IReadOnlyList`1", T("System.String")) }),
            new MethodSpec("KSA.Program", "OnPreRender", false,
                T("RenderCore.FrameAcquireResult"), new[] { T("System.Double") }),
            new MethodSpec("KSA.Program", "RenderGame", false,
                T("System.Void"), new[] { T("RenderCore.AcquiredFrame"), T("System.Double") }),
            new MethodSpec("KSA.Program", "RebuildRenderer", false,
                T("System.Void"), new[] { T("System.Boolean") }),
            new MethodSpec("KSA.Program", "RenderViewport", false,
                T("System.Void"), new[] { T("Brutal.VulkanApi.CommandBuffer"), T("KSA.IViewport"), T("System.Int32") }),
            new MethodSpec("KSA.Program", "UpdateShaderData", false,
                T("System.Void"), new[] { T("System.Double"), T("KSA.IViewport") }),
            new MethodSpec("KSA.Program", "Dispose", false,
                T("System.Void"), Array.Empty<TypeSpec>()),
            new MethodSpec("KSA.GlobalShaderBindings", "CreateDescriptors", true,
                T("System.Void"), new[] { T("Core.Renderer"), T("Brutal.VulkanApi.VkShaderStageFlags") }),
            new MethodSpec("KSA.GlobalShaderBindings", "Initialize", true,
                T("System.Void"), new[] { T("Core.Renderer"), T("System.Int32") }),
            new MethodSpec("KSA.ViewportRegistry", "Allocate", true,
                T("KSA.ViewportAllocation"), Array.Empty<TypeSpec>()),
            new MethodSpec("KSA.ViewportRegistry", "SealAllocation", true,
                T("System.Void"), Array.Empty<TypeSpec>()),
            new MethodSpec("KSA.IViewport", "get_ShaderSlot", false,
                T("System.Int32"), Array.Empty<TypeSpec>())
        };

        /// <summary>
        /// Fields are resolved after all the methods. Array types such as KSA.IViewport[] are
        /// non-generic, so they match on FullName alone.
        /// </summary>
        private static readonly FieldSpec[] RequiredFields =
        {
            new FieldSpec("KSA.Program", "ResourceFrameIndex", false, T("System.Int32")),
            new FieldSpec("KSA.GlobalShaderBindings", "_currentFrame", true, T("System.Int32")),
            new FieldSpec("KSA.ViewportRegistry", "_allocationSealed", true, T("System.Boolean")),
            new FieldSpec("KSA.ViewportRegistry", "ShaderIndexPool", true, T("Brutal.Collections.FreeListIndexPool")),
            new FieldSpec("KSA.ViewportRegistry", "_views", true, T("KSA.IViewport[]")),
            new FieldSpec("KSA.ViewportRegistry", "_nextViewportId", true, T("System.Int32")),
            new FieldSpec("KSA.ViewportRegistry", "DisposalBuffer", true, T("KSA.IViewport[]")),
            new FieldSpec("KSA.GlobalShaderBindings", "_descriptorSets", true, T("Brutal.VulkanApi.VkDescriptorSet[]")),
            new FieldSpec("KSA.GlobalShaderBindings", "_frameCount", true, T("System.Int32")),
            new FieldSpec("KSA.Program", "_cameraData", true, T("KSA.UboCameraData[]")),
            new FieldSpec("KSA.Program", "_lightingData", true, T("KSA.UboLightingData[]")),
            new FieldSpec("KSA.Program", "_celestialData", true, T("KSA.UboCelestialData[]")),
            new FieldSpec("KSA.Program", "_sunPositionEgo", true, T("Brutal.Numerics.double3")),
            new FieldSpec("KSA.Program", "_vesselData", true, T("KSA.UboVesselData[]")),
            new FieldSpec("KSA.SunbloomRenderer", "_sunflareMemory", false, T("Brutal.VulkanApi.Abstractions.MappedMemory")),
            new FieldSpec("KSA.SunbloomRenderer", "_sunflareBuffers", false, T("Brutal.VulkanApi.Abstractions.BufferEx")),
            new FieldSpec("KSA.SunbloomRenderer", "_frameCount", false, T("System.Int32"))
        };

        /// <summary>
        /// Because of params, T(name) yields an empty argument array, which TypeMatches reads as a
        /// non-generic type.
        /// </summary>
        private static TypeSpec T(string fullName, params TypeSpec[] arguments)
            => new TypeSpec(fullName, arguments);
    }
}
