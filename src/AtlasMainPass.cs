/*
 * Composites up to three pre-rendered atlas tiles (at most two bodies plus one solar source) into
 * the borrowed offscreen target with one fullscreen triangle. The fragment shader turns each pixel
 * into a world direction, applies the observer's beaming, picks the nearest tile hit by depth, and
 * applies a Doppler hue shift and intensity scale. The constructor builds every GPU resource once:
 * two host-visible buffers, one descriptor set, the shader modules and the pipeline. SyncSources
 * must succeed before Record draws anything, because until then the source count pushed to the
 * shader is zero. Dispose releases everything even when single steps fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brutal.ImGuiApi;
using Brutal.Memory;
using Brutal.Numerics;
using Brutal.Pointers.Extensions;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA.Rendering;

namespace KSARS.Visuals
{
    /// <summary>Fullscreen atlas compositor with final analytic occlusion, observer beaming and visible solar emission.</summary>
    internal sealed class AtlasMainPass : IDisposable
    {
        /// <summary>
        /// Thrown by ValidateState when the borrowed target no longer matches what the pipeline was
        /// built against, so callers can tell it apart from other invalid-operation failures.
        /// </summary>
        internal sealed class RendererTargetChangedException : InvalidOperationException
        {
            internal RendererTargetChangedException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// MaxSources (3) must equal the array sizes of the bodies, colorTiles and depthTiles
        /// declarations in the fragment shader, and it sizes the uniform buffer and the descriptor
        /// pool.
        /// </summary>
        internal const int MaxBodies = 2;
        internal const int MaxSources = MaxBodies + 1;

        /// <summary>
        /// Formats and sample count are captured at construction because BuildPipeline bakes them
        /// in through SetupGraphicsPipeline; ValidateState compares against these copies.
        /// </summary>
        private readonly Core.Renderer _renderer;
        private readonly RenderTarget _target;
        private readonly VkFormat _colorFormat;
        private readonly VkFormat _depthFormat;
        private readonly VkSampleCountFlags _samples;
        private DescriptorSetLayoutEx _setLayout;
        private DescriptorPoolEx _pool;
        private VkDescriptorSet _set;
        private BufferEx _bodyBuffer;
        private BufferEx _thermalBuffer;
        private VkShaderModule _vertexModule;
        private VkShaderModule _fragmentModule;
        private VkPipelineLayout _pipelineLayout;
        private VkPipeline _pipeline;
        /// <summary>
        /// PtrOwner keeps these blend structures in native memory; the create-info holds a pointer
        /// to the attachment, so the attachment must outlive the blend state, which is why Dispose
        /// frees the blend first and the attachment last.
        /// </summary>
        private PtrOwner<VkPipelineColorBlendAttachmentState> _premulAttachment;
        private PtrOwner<VkPipelineColorBlendStateCreateInfo> _premulBlend;
        /// <summary>
        /// -1 means SyncSources has not yet succeeded; TryGetAtlasBinding reports false and Record
        /// pushes a count of 0 while it holds.
        /// </summary>
        private int _boundSourceCount = -1;
        private bool _disposed;

        /// <summary>
        /// Four float4 members give a 64-byte entry, the same stride std140 gives the shader's
        /// AtlasBody array of vec4 members, so entry i sits at byte offset 64 * i.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct AtlasBodyGpu
        {
            /// <summary>
            /// The w components carry scalars: RightTan.w is the tangent of half the field of view,
            /// UpNear.w the near plane, FwdFar.w the far plane; SourceInfo holds solar flag,
            /// distance, corona flag and an unused slot.
            /// </summary>
            internal float4 RightTan;
            internal float4 UpNear;
            internal float4 FwdFar;
            internal float4 SourceInfo;
        }

        /// <summary>
        /// 32 bytes, pushed to both stages: ObserverUq.xyz is the observer direction and .w is q;
        /// only Counts.x (the source count) is read by the shader.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MainPushGpu
        {
            internal float4 ObserverUq;
            internal int4 Counts;
        }

        /// <summary>
        /// Requires the target to already own color and depth images; any failure after the fields
        /// are assigned runs Dispose, which skips resources still null, and then rethrows.
        /// </summary>
        internal unsafe AtlasMainPass(Core.Renderer renderer, RenderTarget target)
        {
            ArgumentNullException.ThrowIfNull(renderer);
            ArgumentNullException.ThrowIfNull(target);
            RenderImage colorImage = target.ColorImage, depthImage = target.DepthImage;
            if (colorImage == null || depthImage == null) throw new InvalidOperationException("main pass requires a borrowed target with color and depth images");
            _renderer = renderer;
            _target = target;
            _colorFormat = colorImage.Format;
            _depthFormat = depthImage.Format;
            _samples = target.Samples;
            try
            {
                // Both buffers are host-visible and coherent, so writes through Map reach the GPU
                // without an explicit flush.
                _bodyBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "KSARS_AtlasMain_Bodies",
                    BufferUsage = VkBufferUsageFlags.UniformBuffer,
                    BufferSize = Brutal.ByteSize.Of<AtlasBodyGpu>() * MaxSources,
                    AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
                });
                _thermalBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "KSARS_AtlasMain_Thermal",
                    BufferUsage = VkBufferUsageFlags.StorageBuffer,
                    BufferSize = Brutal.ByteSize.Of<float4>() * ThermalSpectrumTable.GpuRows,
                    AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
                });
                // The thermal table is written once here and never rewritten; the shader reads it
                // as 1024 sample rows followed by three rows for the hot range.
                var mapped = _thermalBuffer.Map();
                try
                {
                    ThermalSpectrumTable.LoadEmbedded().WriteGpuTable(mapped.AsSpan<float4>());
                }
                finally
                {
                    mapped.Unmap();
                }
                // Draws a fullscreen triangle from gl_VertexIndex alone: indices 0, 1, 2 give pos
                // (0,0), (2,0), (0,2), so clip positions (-1,-1), (3,-1), (-1,3) cover the screen
                // and outUv runs from 0 to 1 across it.
                const string vertexSource = """
#version 450
layout(location = 0) out vec2 outUv;
void main()
{
    vec2 pos = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    outUv = pos;
    gl_Position = vec4(pos * 2.0 - 1.0, 0.0, 1.0);
}
""";
                _vertexModule = CompileModule(vertexSource, Brutal.ShaderCApi.ShaderKind.VertexShader, "AtlasMain.vert");
                _fragmentModule = CompileModule(FragmentSource, Brutal.ShaderCApi.ShaderKind.FragmentShader, "AtlasMain.frag");
                // Binding numbers and types here must agree with set = 1 in the fragment shader:
                // uniform bodies, color samplers, depth samplers, thermal storage buffer.
                var bindings = new VkDescriptorSetLayoutBinding[]
                {
                    new() { Binding = 0, DescriptorCount = 1, DescriptorType = VkDescriptorType.UniformBuffer, StageFlags = VkShaderStageFlags.Fragment },
                    new() { Binding = 1, DescriptorCount = MaxSources, DescriptorType = VkDescriptorType.CombinedImageSampler, StageFlags = VkShaderStageFlags.Fragment },
                    new() { Binding = 2, DescriptorCount = MaxSources, DescriptorType = VkDescriptorType.CombinedImageSampler, StageFlags = VkShaderStageFlags.Fragment },
                    new() { Binding = 3, DescriptorCount = 1, DescriptorType = VkDescriptorType.StorageBuffer, StageFlags = VkShaderStageFlags.Fragment }
                };
                var layoutInfo = new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings };
                _setLayout = DescriptorSetLayoutExExtensions.CreateDescriptorSetLayout(_renderer.Device, layoutInfo, null);
                // MaxSets is 1 and the pool sizes match the layout exactly, so the one set
                // allocated below uses the whole pool; a second allocation would fail.
                _pool = DescriptorPoolExExtensions.CreateDescriptorPool(_renderer.Device, new DescriptorPoolEx.CreateInfo { MaxSets = 1, PoolSizes = new VkDescriptorPoolSize[]
                {
                    new() { Type = VkDescriptorType.UniformBuffer, DescriptorCount = 1},
                    new() { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = MaxSources * 2u},
                    new() { Type = VkDescriptorType.StorageBuffer, DescriptorCount = 1}
                } }, null);
                _set = DescriptorPoolExExtensions.AllocateDescriptorSet(_renderer.Device, _pool, _setLayout);
                // Buffer bindings are written once; only the image bindings 1 and 2 are rewritten
                // later by SyncSources.
                var bufferInfo = new VkDescriptorBufferInfo { Buffer = _bodyBuffer.VkBuffer, Offset = Brutal.ByteSize.Zero, Range = Brutal.ByteSize.Of<AtlasBodyGpu>() * MaxSources };
                WriteBufferDescriptor(_set, 0, VkDescriptorType.UniformBuffer, bufferInfo);
                var thermalInfo = new VkDescriptorBufferInfo { Buffer = _thermalBuffer.VkBuffer, Offset = Brutal.ByteSize.Zero, Range = Brutal.ByteSize.Of<float4>() * ThermalSpectrumTable.GpuRows };
                WriteBufferDescriptor(_set, 3, VkDescriptorType.StorageBuffer, thermalInfo);
                // The range covers both stages, and Record pushes with the same stage flags; the
                // two must match.
                VkPushConstantRange push = new() { StageFlags = VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex, Offset = Brutal.ByteSize.Zero, Size = Brutal.ByteSize.Of<MainPushGpu>() };
                // Set 0 is the engine's global camera set and set 1 this pass's atlas set, the
                // same order Record binds them in.
                VkDescriptorSetLayout* setLayouts = stackalloc VkDescriptorSetLayout[2];
                setLayouts[0] = KSA.GlobalShaderBindings.DescriptorSetLayout;
                setLayouts[1] = _setLayout;
                ReadOnlySpan<VkDescriptorSetLayout> setLayoutSpan = new Span<VkDescriptorSetLayout>(setLayouts, 2);
                VkPushConstantRange* pushConstants = stackalloc VkPushConstantRange[1];
                pushConstants[0] = push;
                ReadOnlySpan<VkPushConstantRange> pushSpan = new Span<VkPushConstantRange>(pushConstants, 1);
                _pipelineLayout = Brutal.VulkanApi.Abstractions.DeviceExtensions.CreatePipelineLayout(_renderer.Device, setLayoutSpan, pushSpan);
                CreatePremultipliedBlendState();
                BuildPipeline();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Accepts 1 to 3 sources with at most one solar entry and at most two non-solar ones; for
        /// example two bodies plus a sun is allowed, but two solar entries or three bodies throw.
        /// </summary>
        internal void SyncSources(IReadOnlyList<MainTileSource> sources)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AtlasMainPass));
            ArgumentNullException.ThrowIfNull(sources);
            if (sources.Count < 1 || sources.Count > MaxSources) throw new ArgumentOutOfRangeException(nameof(sources));
            int solarCount = sources.Count(s => s.IsSolar);
            if (solarCount > 1 || sources.Count - solarCount > MaxBodies) throw new ArgumentOutOfRangeException(nameof(sources), "main pass supports at most two body sources plus one solar source");
            Span<AtlasBodyGpu> bodies = stackalloc AtlasBodyGpu[MaxSources];
            VkDescriptorImageInfo[] color = new VkDescriptorImageInfo[MaxSources];
            VkDescriptorImageInfo[] depth = new VkDescriptorImageInfo[MaxSources];
            // Every one of the three slots is filled, because the descriptor arrays and the
            // uniform buffer are written in full even when fewer sources are given.
            for (int i = 0; i < MaxSources; i++)
            {
                // Slots past the end repeat the last source: with two sources, slot 2 gets
                // sources[1]; the shader loops only up to the pushed count, so padding slots are
                // never sampled.
                MainTileSource source = sources[Math.Min(i, sources.Count - 1)];
                // main pass beams observations in the same float precision
                // the observer-velocity push constant uses; a finite-but-
                // unrepresentable distance would reach the shader as +inf
                // and NaN every body it stamps.
                if (source.IsSolar && !RenderCompatibility.IsSolarDistanceSupported(source.Distance))
                    throw new ArgumentOutOfRangeException(nameof(sources), "solar source distance must be finite, positive and float-representable");
                // Doubles are narrowed to float here; a value too large for float becomes infinity
                // and is caught by the IsFinite check below.
                bodies[i] = new AtlasBodyGpu
                {
                    RightTan = new float4((float)source.Projection.Right.X, (float)source.Projection.Right.Y, (float)source.Projection.Right.Z, (float)source.Projection.TanHalfFov),
                    UpNear = new float4((float)source.Projection.Up.X, (float)source.Projection.Up.Y, (float)source.Projection.Up.Z, (float)source.Projection.Near),
                    FwdFar = new float4((float)source.Projection.Forward.X, (float)source.Projection.Forward.Y, (float)source.Projection.Forward.Z, (float)source.Projection.Far),
                    SourceInfo = new float4(source.IsSolar ? 1.0f : 0.0f, (float)source.Distance, source.CoronaEnabled ? 1.0f : 0.0f, 0.0f)
                };
                // Color is sampled with linear filtering; depth uses the point sampler and is read
                // with texelFetch in the shader. Both images must be in the stated read-only
                // layouts when Record runs.
                color[i] = new VkDescriptorImageInfo { Sampler = KSA.Program.LinearClampedSampler, ImageView = source.ColorImage.ImageView, ImageLayout = VkImageLayout.ShaderReadOnlyOptimal };
                depth[i] = new VkDescriptorImageInfo { Sampler = KSA.Program.PointClampedSampler, ImageView = source.DepthImage.ImageView, ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal };
            }
            // Validation happens before the buffer and descriptors are touched, so a throw here
            // leaves the previous sync's state, including _boundSourceCount, in effect.
            if (!IsFinite(bodies)) throw new InvalidOperationException("main pass body parameters nonfinite");
            var bodyMap = _bodyBuffer.Map();
            try
            {
                for (int i = 0; i < MaxSources; i++)
                    bodyMap.Offset(Brutal.ByteSize.Of<AtlasBodyGpu>() * i).As<AtlasBodyGpu>() = bodies[i];
            }
            finally
            {
                bodyMap.Unmap();
            }
            WriteImageDescriptorArray(_set, 1, color);
            WriteImageDescriptorArray(_set, 2, depth);
            // Set only after both descriptor arrays are written, so a partial failure above keeps
            // the old count.
            _boundSourceCount = sources.Count;
        }

        /// <summary>
        /// The out values are assigned even when the result is false; callers should use them only
        /// on true, which needs the pass undisposed and a SyncSources that has succeeded.
        /// </summary>
        internal bool TryGetAtlasBinding(out VkDescriptorSet set, out DescriptorSetLayoutEx layout)
        {
            set = _set;
            layout = _setLayout;
            return !_disposed && _setLayout != null && !_set.Equals(null) && _boundSourceCount >= 1;
        }

        internal DescriptorSetLayoutEx AtlasSetLayout => _disposed ? null : _setLayout;

        /// <summary>
        /// The pipeline was built for this exact target, so a swapped target or a changed color
        /// format, depth format or sample count cannot be drawn into; the exception text asks for a
        /// restart.
        /// </summary>
        internal void ValidateState()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AtlasMainPass));
            RenderImage color = _target.ColorImage, depth = _target.DepthImage;
            if (!ReferenceEquals(_target, KSA.Program.OffscreenTarget) || color == null || color.Format != _colorFormat || depth == null || depth.Format != _depthFormat || _target.Samples != _samples)
                throw new RendererTargetChangedException("main pass borrowed target signature changed; restart required");
        }

        /// <summary>
        /// Validates first, so nothing is recorded into the command buffer when the target has
        /// changed or the pass is disposed.
        /// </summary>
        internal unsafe void Record(CommandBuffer commandBuffer, ObserverSnapshot snapshot, in PresentationVelocity observer)
        {
            ValidateState();
            commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
            KSA.Program.SetViewport(commandBuffer);
            var sets = stackalloc VkDescriptorSet[2];
            // The global set is picked by the snapshot's viewport slot, which supplies the camera
            // matrices the shader uses to rebuild view directions.
            sets[0] = KSA.GlobalShaderBindings.DescriptorSet(snapshot.MainViewport.ShaderSlot);
            sets[1] = _set;
            ReadOnlySpan<VkDescriptorSet> boundSets = new Span<VkDescriptorSet>(sets, 2);
            commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _pipelineLayout, 0, boundSets);
            // With no successful sync the count is 0, the shader loop does nothing, alpha stays 0
            // and every fragment is discarded.
            MainPushGpu push = new()
            {
                ObserverUq = new float4((float)observer.Direction.X, (float)observer.Direction.Y, (float)observer.Direction.Z, (float)observer.Q),
                Counts = new int4(_boundSourceCount < 0 ? 0 : _boundSourceCount, 0, 0, 0)
            };
            commandBuffer.PushConstants(_pipelineLayout, VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment, Brutal.ByteSize.Zero, push);
            // Three vertices and no vertex buffer: the vertex shader builds the fullscreen
            // triangle from gl_VertexIndex.
            commandBuffer.Draw(3);
        }

        /// <summary>
        /// The SPIR-V bytes are copied into a managed array before the result is disposed at the
        /// end of the using scope; the checked cast throws instead of wrapping if the length
        /// exceeds int.
        /// </summary>
        private unsafe VkShaderModule CompileModule(string source, Brutal.ShaderCApi.ShaderKind kind, string name)
        {
            var compiler = Brutal.ShaderCApi.ShaderC.PInvoke.shaderc_compiler_initialize();
            try
            {
                using var options = Brutal.ShaderCApi.ShaderC.PInvoke.shaderc_compile_options_initialize();
                options.SetOptimizationLevel(Brutal.ShaderCApi.OptimizationLevel.Performance);
                using var result = compiler.Compile(source, kind, name, "main", options);
                if (result.GetCompilationStatus() != Brutal.ShaderCApi.CompilationStatus.Success)
                    throw new InvalidOperationException($"shader compile failed for {name}: status={result.GetCompilationStatus()} errors={result.GetNumErrors().Value} {result.GetErrorMessage()}");
                int length = checked((int)result.GetLength().Value);
                byte[] bytes = new ReadOnlySpan<byte>(result.GetBytes(), length).ToArray();
                return ShaderModuleExtensions.FromSpirv(_renderer.Device, bytes);
            }
            finally { compiler.Dispose(); }
        }

        /// <summary>
        /// Premultiplied-alpha blending: result = src + (1 - srcAlpha) * dst for color and alpha,
        /// matching the shader, which outputs color already weighted by its coverage.
        /// </summary>
        private unsafe void CreatePremultipliedBlendState()
        {
            _premulAttachment = new PtrOwner<VkPipelineColorBlendAttachmentState>(new VkPipelineColorBlendAttachmentState
            {
                BlendEnable = true,
                SrcColorBlendFactor = VkBlendFactor.One,
                DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
                ColorBlendOp = VkBlendOp.Add,
                SrcAlphaBlendFactor = VkBlendFactor.One,
                DstAlphaBlendFactor = VkBlendFactor.OneMinusSrcAlpha,
                AlphaBlendOp = VkBlendOp.Add,
                ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A
            });
            var state = new VkPipelineColorBlendStateCreateInfo
            {
                AttachmentCount = 1,
                Attachments = _premulAttachment
            };
            _premulBlend = new PtrOwner<VkPipelineColorBlendStateCreateInfo>(state);
        }

        /// <summary>
        /// The stage array is stack memory, valid only inside this call, which is all
        /// CreateGraphicsPipeline needs.
        /// </summary>
        private unsafe void BuildPipeline()
        {
            var stages = stackalloc VkPipelineShaderStageCreateInfo[2];
            stages[0] = Brutal.VulkanApi.Abstractions.Presets.ShaderStage.Vertex(_vertexModule);
            stages[1] = Brutal.VulkanApi.Abstractions.Presets.ShaderStage.Fragment(_fragmentModule);
            Span<VkPipelineShaderStageCreateInfo> stageSpan = new Span<VkPipelineShaderStageCreateInfo>(stages, 2);
            // No vertex input; the depth state tests against the existing reverse-Z depth without
            // writing, so scene geometry already drawn closer hides the composited tiles.
            var createInfo = new VkGraphicsPipelineCreateInfo
            {
                Layout = _pipelineLayout, Subpass = 0, StageCount = stageSpan.Length, Stages = stageSpan.AsPointer(),
                DynamicState = _renderer.DynamicStateInfo, ViewportState = _renderer.ViewportState,
                VertexInputState = new VertexInput(0, 0),
                InputAssemblyState = Brutal.VulkanApi.Abstractions.Presets.InputAssembly.TriangleList,
                RasterizationState = Brutal.VulkanApi.Abstractions.Presets.Rasterization.Fill.CullNone,
                DepthStencilState = KSA.RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
                ColorBlendState = _premulBlend
            };
            // Lets the target add its own attachment formats and sample count to the create info;
            // ValidateState relies on these staying unchanged.
            _target.SetupGraphicsPipeline(ref createInfo);
            _pipeline = _renderer.Device.CreateGraphicsPipeline(Core.PipelineCaches.Shared, createInfo);
        }

        private unsafe void WriteBufferDescriptor(VkDescriptorSet set, int binding, VkDescriptorType type, in VkDescriptorBufferInfo info)
        {
            // The pinned pointer is valid only inside the fixed block, and the descriptor update
            // completes within it.
            fixed (VkDescriptorBufferInfo* ptr = &info)
            {
                var write = new VkWriteDescriptorSet { DescriptorType = type, DescriptorCount = 1, DstBinding = binding, DstSet = set, BufferInfo = ptr };
                _renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write), []);
            }
        }

        /// <summary>
        /// Writes elements 0 to infos.Length - 1 of the array binding in one update; callers pass
        /// arrays of MaxSources entries.
        /// </summary>
        private unsafe void WriteImageDescriptorArray(VkDescriptorSet set, int binding, VkDescriptorImageInfo[] infos)
        {
            fixed (VkDescriptorImageInfo* ptr = infos)
            {
                var write = new VkWriteDescriptorSet { DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = infos.Length, DstBinding = binding, DstSet = set, ImageInfo = ptr };
                _renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write), []);
            }
        }

        /// <summary>
        /// Checks all 16 floats of every slot, padding slots included.
        /// </summary>
        private static bool IsFinite(Span<AtlasBodyGpu> bodies)
        {
            foreach (var body in bodies)
            {
                if (!float.IsFinite(body.RightTan.X) || !float.IsFinite(body.RightTan.Y) || !float.IsFinite(body.RightTan.Z) || !float.IsFinite(body.RightTan.W)
                    || !float.IsFinite(body.UpNear.X) || !float.IsFinite(body.UpNear.Y) || !float.IsFinite(body.UpNear.Z) || !float.IsFinite(body.UpNear.W)
                    || !float.IsFinite(body.FwdFar.X) || !float.IsFinite(body.FwdFar.Y) || !float.IsFinite(body.FwdFar.Z) || !float.IsFinite(body.FwdFar.W)
                    || !float.IsFinite(body.SourceInfo.X) || !float.IsFinite(body.SourceInfo.Y) || !float.IsFinite(body.SourceInfo.Z) || !float.IsFinite(body.SourceInfo.W))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Marking disposed first makes repeated calls return at once, even when this call ends
        /// with an AggregateException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // every resource below is destroyed even when an earlier destroy
            // threw: a mid-constructor failure (descriptor alloc for example)
            // would otherwise orphan the shader modules and owners, and an
            // early throw from first teardown step must not strand them.
            List<Exception> failures = null;
            void Attempt(Action action)
            {
                try { action(); }
                catch (Exception ex) { (failures ??= new List<Exception>()).Add(ex); }
            }
            // Pipeline and layout go before the descriptor objects and buffers they refer to; each
            // step checks for a null handle so a partly built instance can be torn down.
            Attempt(() => { if (!_pipeline.IsNull()) _renderer.Device.DestroyPipeline(_pipeline); });
            Attempt(() => { if (!_pipelineLayout.IsNull()) _renderer.Device.DestroyPipelineLayout(_pipelineLayout); });
            Attempt(() => _pool?.Dispose());
            Attempt(() => _setLayout?.Dispose());
            Attempt(() => { if (!_bodyBuffer.IsNull()) _bodyBuffer.Dispose(); });
            Attempt(() => { if (!_thermalBuffer.IsNull()) _thermalBuffer.Dispose(); });
            Attempt(() => { if (!_vertexModule.IsNull()) _renderer.Device.DestroyShaderModule(_vertexModule); });
            Attempt(() => { if (!_fragmentModule.IsNull()) _renderer.Device.DestroyShaderModule(_fragmentModule); });
            Attempt(() => _premulBlend?.Dispose());
            Attempt(() => _premulAttachment?.Dispose());
            if (failures != null)
                // every resource has been attempted; include inner failures in one aggregate
                throw new AggregateException("main atlas pass teardown had per-resource failures", failures);
        }

        /// <summary>
        /// For each pixel the shader rebuilds a world direction from the inverse projection and
        /// inverse view, then when q is not 1 maps it to a rest-frame direction and a Doppler
        /// factor. Each source with positive forward dot is projected into its tile; depth in (0,
        /// 1] is turned back into distance by z = b / (depth + a) with ratio = near / far, so depth
        /// 1 gives near and depth near 0 approaches far. Example: near 1, far 100, depth 0.5 gives
        /// about 1.98. The nearest hit wins; a solar corona at depth 0 is layered over it only when
        /// nearer. The result is hue-shifted, scaled by doppler cubed, and clamped to [0, 65504].
        /// </summary>
        private const string FragmentSource =
"""
#version 450

struct Camera
{
    mat4 viewProjection;
    mat4 view;
    mat4 projection;
    mat4 inverseView;
    mat4 inverseProjection;
    vec4 cameraPosition;
    float nearPlane;
    float farPlane;
    float aspectRatio;
    int screenWidth;
    int screenHeight;
    float pbrExposure;
    float time;
    float simSpeed;
    int frame;
    int sdfResolution;
    float deltaTime;
    int pad0;
    mat4 galacticPlane;
};
layout(set = 0, binding = 0) uniform GlobalUbo { Camera camera; } globalData;

struct AtlasBody
{
    vec4 rightTan;
    vec4 upNear;
    vec4 fwdFar;
    vec4 sourceInfo;
};
layout(std140, set = 1, binding = 0) uniform AtlasBodies { AtlasBody bodies[3]; } atlas;
layout(set = 1, binding = 1) uniform sampler2D colorTiles[3];
layout(set = 1, binding = 2) uniform sampler2D depthTiles[3];
layout(std430, set = 1, binding = 3) readonly buffer KsarsThermal
{
    vec4 samples[1024];
    vec4 hot[3];
} ksarsThermal;

layout(push_constant) uniform MainParams
{
    vec4 observerUq;
    ivec4 counts;
} params;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

// Sunlit bodies and the solar disc share the ~5800 K solar-spectrum
// prior; D^3 keeps the intensity term while this applies the
// hue-only part of the Doppler shift to the composited radiance.
const float KSARS_BODY_TEFF = 5800.0;

vec4 ksarsSpectrum(float temperature)
{
    if (temperature > 1e8)
    {
        float r = 1e8 / temperature;
        vec3 xyz = vec3(
            ksarsThermal.hot[0].x + r * (ksarsThermal.hot[0].y + r * ksarsThermal.hot[0].z),
            ksarsThermal.hot[1].x + r * (ksarsThermal.hot[1].y + r * ksarsThermal.hot[1].z),
            ksarsThermal.hot[2].x + r * (ksarsThermal.hot[2].y + r * ksarsThermal.hot[2].z));
        return vec4(xyz / (xyz.x + xyz.y + xyz.z), log(xyz.y) + log(temperature) - 18.420680744);
    }

    float p = clamp(log(temperature) * (1023.0 / 18.420680744), 0.0, 1023.0);
    int i = min(int(floor(p)), 1022);
    return mix(ksarsThermal.samples[i], ksarsThermal.samples[i + 1],
        clamp(p - float(i), 0.0, 1.0));
}

vec3 ksarsBodyShift(vec3 rgb, float doppler)
{
    if (doppler == 1.0)
    {
        return rgb;
    }

    vec4 restS = ksarsSpectrum(KSARS_BODY_TEFF);
    vec4 shiftS = ksarsSpectrum(KSARS_BODY_TEFF * doppler);
    if (!(restS.y > 0.0) || !(shiftS.y > 0.0))
    {
        return rgb;
    }

    vec3 m = shiftS.xyz / restS.xyz;
    float ml = dot(m, vec3(0.212639006, 0.715168679, 0.072192315));
    if (!(ml > 0.0))
    {
        return rgb;
    }

    m /= ml;
    vec3 xyz = vec3(
        dot(rgb, vec3(0.412390799, 0.357584339, 0.180480788)),
        dot(rgb, vec3(0.212639006, 0.715168679, 0.072192315)),
        dot(rgb, vec3(0.019330819, 0.119194780, 0.950532152)));
    xyz *= m;
    return max(vec3(
        dot(vec3(3.240969942, -1.537383178, -0.498610760), xyz),
        dot(vec3(-0.969243636, 1.875967502, 0.041555057), xyz),
        dot(vec3(0.055630080, -0.203976959, 1.056971514), xyz)), vec3(0.0));
}

void main()
{
    vec4 ndc = vec4(inUv * 2.0 - 1.0, 1.0, 1.0);
    vec4 viewPos = globalData.camera.inverseProjection * ndc;
    vec3 viewDir = normalize(viewPos.xyz);
    vec3 nObs = normalize(mat3(globalData.camera.inverseView) * viewDir);

    vec3 u = params.observerUq.xyz;
    float q = params.observerUq.w;
    float qq = q * q;
    vec3 nRest = nObs;
    float doppler = 1.0;
    if (q != 1.0)
    {
        float A = 0.5 * dot(nObs - u, nObs - u);
        float B = 0.5 * dot(nObs + u, nObs + u);
        vec3 nPerp = nObs - dot(nObs, u) * u;
        nRest = normalize(u * (qq * B - A) + nPerp * (2.0 * q));
        doppler = (2.0 * q) / (A + qq * B);
    }

    float bestRadial = 3.0e38;
    vec3 bestRgb = vec3(0.0);
    float bestAlpha = 0.0;
    float coronaRadial = 3.0e38;
    vec3 coronaRgb = vec3(0.0);
    float coronaAlpha = 0.0;
    for (int i = 0; i < params.counts.x; i++)
    {
        float z = dot(nRest, atlas.bodies[i].fwdFar.xyz);
        if (!(z > 0.0))
        {
            continue;
        }

        float inv = 1.0 / (z * atlas.bodies[i].rightTan.w);
        vec2 uv = vec2(0.5 * (1.0 + dot(nRest, atlas.bodies[i].rightTan.xyz) * inv),
                       0.5 * (1.0 - dot(nRest, atlas.bodies[i].upNear.xyz) * inv));
        if (any(isnan(uv)) || any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0))))
        {
            continue;
        }

        ivec2 size = textureSize(depthTiles[i], 0);
        ivec2 coord = clamp(ivec2(uv * vec2(size)), ivec2(0), size - 1);
        float depth = texelFetch(depthTiles[i], coord, 0).r;
        vec4 c = texture(colorTiles[i], uv);
        if (any(isnan(c)) || any(isinf(c)))
        {
            continue;
        }

        bool isSolar = atlas.bodies[i].sourceInfo.x > 0.5;
        if (depth > 0.0 && depth <= 1.0)
        {
            float ratio = atlas.bodies[i].upNear.w / atlas.bodies[i].fwdFar.w;
            float a = ratio / (1.0 - ratio);
            float b = atlas.bodies[i].upNear.w / (1.0 - ratio);
            float sourceZ = b / (depth + a);
            vec2 rayXY = (2.0 * uv - 1.0) * atlas.bodies[i].rightTan.w;
            float radial = sourceZ * sqrt(1.0 + dot(rayXY, rayXY));
            if (!(radial > 0.0))
            {
                continue;
            }

            if (radial < bestRadial)
            {
                bestRadial = radial;
                bestRgb = c.rgb;
                bestAlpha = 1.0;
            }

            continue;
        }

        if (isSolar && depth == 0.0 && atlas.bodies[i].sourceInfo.z > 0.5)
        {
            float coverage = clamp(c.a, 0.0, 1.0);
            vec2 coronaXY = (2.0 * uv - 1.0) * atlas.bodies[i].rightTan.w;
            float radial = atlas.bodies[i].sourceInfo.y * sqrt(1.0 + dot(coronaXY, coronaXY));
            if (coverage > 0.0 && radial > 0.0 && !isnan(radial) && !isinf(radial)
                && radial < coronaRadial)
            {
                coronaRadial = radial;
                coronaRgb = c.rgb;
                coronaAlpha = coverage;
            }
        }
    }

    vec3 rgb;
    float alpha;
    if (coronaAlpha > 0.0 && coronaRadial < bestRadial)
    {
        rgb = coronaRgb + (1.0 - coronaAlpha) * bestRgb;
        alpha = coronaAlpha + (1.0 - coronaAlpha) * bestAlpha;
    }
    else
    {
        rgb = bestRgb;
        alpha = bestAlpha;
    }

    if (!(alpha > 0.0))
    {
        discard;
    }

    rgb = ksarsBodyShift(rgb, doppler);

    float scale = doppler * doppler * doppler;
    rgb *= scale;
    if (any(isnan(rgb)))
    {
        discard;
    }

    rgb = min(max(rgb, vec3(0.0)), vec3(65504.0));
    outColor = vec4(rgb, alpha);
}
""";
    }
}
