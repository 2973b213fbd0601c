/*
 * Renders a velocity-dependent Milky Way background as one additive fullscreen draw into a render
 * target it does not own. The constructor fills a host-visible storage buffer from the thermal
 * spectrum table and compiles a built-in vertex shader and an installed fragment shader. It then
 * wires the buffer into a one-binding descriptor set and builds a pipeline matched to the target's
 * color format, depth format and sample count. Record checks that the target still matches, binds
 * three descriptor sets, pushes the observer's direction and Q, and draws. Dispose releases only
 * the resources the pass created, and the constructor calls it itself if any step fails.
 */
using System;
using System.Collections.Generic;
using Brutal;
using Brutal.Numerics;
using Brutal.Pointers.Extensions;
using Brutal.VulkanApi;
using Brutal.ShaderCApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA;
using KSA.Rendering;
namespace KSARS.Visuals
{
    /// <summary>
    /// Fullscreen additive draw of the relativistic Milky Way background into a
    /// borrowed render target, driven by the observer's velocity.
    /// </summary>
    internal sealed class RelativisticMilkyWayPass : IDisposable
    {
        private readonly Renderer _renderer;
        private readonly RenderTarget _target;
        /// <summary>
        /// Snapshot of the target's signature at construction; ValidateState compares against these
        /// because the pipeline is built for exactly these formats and this sample count.
        /// </summary>
        private readonly VkFormat _colorFormat;
        private readonly VkFormat _depthFormat;
        private readonly VkSampleCountFlags _samples;
        /// <summary>
        /// Borrowed from the caller and bound as set 1; Dispose never destroys this set or its
        /// layout.
        /// </summary>
        private readonly VkDescriptorSet _textureSet;
        private readonly VkDescriptorSetLayout _textureSetLayout;

        /// <summary>
        /// Owned objects for set 2. _set comes from _pool and is not released on its own; Dispose
        /// only disposes the pool and the layout.
        /// </summary>
        private DescriptorSetLayoutEx _setLayout;
        private DescriptorPoolEx _pool;
        private VkDescriptorSet _set;

        /// <summary>
        /// Each handle below stays null until its creation step succeeds, which lets Dispose tear
        /// down a partly built pass.
        /// </summary>
        private BufferEx _thermalBuffer;
        private VkShaderModule _vertexModule;
        private VkShaderModule _fragmentModule;
        private VkPipelineLayout _pipelineLayout;
        private VkPipeline _pipeline;
        /// <summary>
        /// Makes Dispose run only once and makes ValidateState, and so Record, throw after
        /// disposal.
        /// </summary>
        private bool _disposed;

        internal RelativisticMilkyWayPass(
            Renderer renderer,
            RenderTarget target,
            ThermalSpectrumTable table,
            VkDescriptorSet textureSet,
            VkDescriptorSetLayout textureSetLayout)
        {
            ArgumentNullException.ThrowIfNull(renderer);
            ArgumentNullException.ThrowIfNull(target);
            ArgumentNullException.ThrowIfNull(table);

            var color = target.ColorImage;
            var depth = target.DepthImage;
            // Both images are required because the pipeline takes its color and depth formats from
            // them.
            if (color is null || depth is null)
                throw new InvalidOperationException(
                    "milky way pass requires a borrowed target with color and depth images");

            _renderer = renderer;
            _target = target;
            _textureSet = textureSet;
            _textureSetLayout = textureSetLayout;
            _colorFormat = color.Format;
            _depthFormat = depth.Format;
            _samples = target.Samples;

            // On any failure the catch disposes whatever was already created and rethrows the
            // original exception.
            try
            {
                // Holds GpuRows float4 entries. Host-visible, host-coherent memory lets the table
                // be written through a plain mapping with no explicit flush or staging copy.
                _thermalBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "KSARS_RelativisticMilkyWay_Thermal",
                    BufferUsage = VkBufferUsageFlags.StorageBuffer,
                    BufferSize = ByteSize.Of<float4>() * ThermalSpectrumTable.GpuRows,
                    AllocRequiredProperties =
                        VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
                });
                MappedMemory mapped = _thermalBuffer.Map();
                try
                {
                    table.WriteGpuTable(mapped.AsSpan<float4>());
                }
                finally
                {
                    // Unmap sits in finally so the mapping is released even if WriteGpuTable
                    // throws.
                    mapped.Unmap();
                }

                // Positions come from gl_VertexIndex with no vertex buffer: indices 0 to 3 give
                // pos (0,0), (2,0), (0,2), (2,2), that is clip corners (-1,-1), (3,-1), (-1,3),
                // (3,3). The four-vertex strip therefore covers the whole viewport, with outUv
                // running 0..1 across the visible area.
                _vertexModule = CompileModule(
                    """
                    #version 450
                    layout(location = 0) out vec2 outUv;
                    void main()
                    {
                        vec2 pos = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
                        outUv = pos;
                        gl_Position = vec4(pos * 2.0 - 1.0, 0.0, 1.0);
                    }
                    """,
                    ShaderKind.VertexShader, "RelativisticMilkyWay.vert");
                // The fragment source is loaded at construction; its specialization constant 0 is
                // set in BuildPipeline.
                _fragmentModule = CompileModule(
                    MilkyWayShaderSources.LoadInstalled().Fragment,
                    ShaderKind.FragmentShader, "MilkyWayRelativistic.frag");

                // The only binding of set 2: the thermal table as a storage buffer, read in the
                // fragment stage.
                VkDescriptorSetLayoutBinding[] bindings =
                [
                    new VkDescriptorSetLayoutBinding
                    {
                        Binding = 0,
                        DescriptorCount = 1,
                        DescriptorType = VkDescriptorType.StorageBuffer,
                        StageFlags = VkShaderStageFlags.Fragment,
                    },
                ];
                _setLayout = _renderer.Device.CreateDescriptorSetLayout(
                    new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings });
                // The pool is sized for exactly this one set with one storage-buffer descriptor,
                // so it cannot serve a second allocation.
                _pool = _renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
                {
                    MaxSets = 1,
                    PoolSizes =
                    [
                        new VkDescriptorPoolSize
                        {
                            Type = VkDescriptorType.StorageBuffer,
                            DescriptorCount = 1,
                        }
                    ],
                });
                _set = _renderer.Device.AllocateDescriptorSet(_pool, _setLayout);

                // The range matches the allocation size, so the shader sees the full table.
                VkDescriptorBufferInfo thermalInfo = new()
                {
                    Buffer = _thermalBuffer.VkBuffer,
                    Offset = ByteSize.Zero,
                    Range = ByteSize.Of<float4>() * ThermalSpectrumTable.GpuRows,
                };
                WriteBufferDescriptor(_set, binding: 0, in thermalInfo);

                // 16 bytes: one float4 holding the observer direction xyz and Q, as written by
                // Record.
                VkPushConstantRange pushRange = new()
                {
                    StageFlags = VkShaderStageFlags.Fragment,
                    Offset = ByteSize.Zero,
                    Size = ByteSize.Of<float4>(),
                };
                // This order fixes the set numbers 0, 1 and 2 and must match the order in which
                // Record binds them.
                Span<VkDescriptorSetLayout> layouts =
                [
                    GlobalShaderBindings.DescriptorSetLayout,
                    textureSetLayout,
                    _setLayout,
                ];
                Span<VkPushConstantRange> ranges = [pushRange];
                _pipelineLayout = renderer.Device.CreatePipelineLayout(layouts, ranges);

                // Runs last because the pipeline needs the layout and both shader modules.
                BuildPipeline();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Throws when the pass is disposed or the borrowed target no longer matches
        /// the formats and sample count the pipeline was built for.
        /// </summary>
        internal void ValidateState()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(RelativisticMilkyWayPass));
            // The pass is tied to the program's current offscreen target instance. A swapped
            // target, or a changed format or sample count, makes the prebuilt pipeline
            // incompatible, so recording is refused.
            if (!ReferenceEquals(_target, KSA.Program.OffscreenTarget) ||
                _target.ColorImage is not { } color || color.Format != _colorFormat ||
                _target.DepthImage is not { } depth || depth.Format != _depthFormat ||
                _target.Samples != _samples)
                throw new InvalidOperationException(
                    "milky way pass borrowed target signature changed; restart required");
        }

        /// <summary>Records the fullscreen pass for one viewport.</summary>
        internal void Record(
            CommandBuffer commandBuffer,
            IViewport viewport,
            in PresentationVelocity observer)
        {
            // Validation comes first, so nothing is bound when the pipeline no longer fits the
            // target.
            ValidateState();
            commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
            KSA.Program.SetViewport(commandBuffer);

            // The global set is chosen per viewport through its ShaderSlot; the other two are the
            // same for every viewport.
            Span<VkDescriptorSet> sets =
            [
                GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot),
                _textureSet,
                _set,
            ];
            commandBuffer.BindDescriptorSets(
                VkPipelineBindPoint.Graphics,
                _pipelineLayout,
                0,
                sets,
                default(Span<ByteSize32>));
            // Doubles are narrowed to float for the push constant. A rest observer pushes (0, 0,
            // 0, 1), since its direction is zero and Q is 1.
            float4 pc = new(
                (float)observer.Direction.X,
                (float)observer.Direction.Y,
                (float)observer.Direction.Z,
                (float)observer.Q);
            commandBuffer.PushConstants(
                _pipelineLayout,
                VkShaderStageFlags.Fragment,
                ByteSize.Zero,
                pc);
            // Four vertices and one instance: the triangle strip generated by the vertex shader.
            commandBuffer.Draw(4, 1);
        }

        private unsafe VkShaderModule CompileModule(string source, ShaderKind kind, string name)
        {
            // A fresh compiler is created per module and disposed in finally, even when
            // compilation throws.
            Brutal.ShaderCApi.Compiler compiler = ShaderC.PInvoke.shaderc_compiler_initialize();
            try
            {
                using (CompileOptions options = ShaderC.PInvoke.shaderc_compile_options_initialize())
                {
                    options.SetOptimizationLevel(OptimizationLevel.Performance);
                    using (CompilationResult result = compiler.Compile(
                        source, kind, name, "main", options))
                    {
                        if (result.GetCompilationStatus() != CompilationStatus.Success)
                            throw new InvalidOperationException(
                                $"shader compile failed for {name}: status={result.GetCompilationStatus()} " +
                                $"errors={result.GetNumErrors().Value} {result.GetErrorMessage()}");
                        // The checked cast throws OverflowException instead of truncating a length
                        // above int.MaxValue.
                        int byteLength = checked((int)result.GetLength().Value);
                        // Bytes are copied out while the result is still alive, before the using
                        // block disposes it.
                        byte[] bytes = new ReadOnlySpan<byte>(
                            result.GetBytes(), byteLength).ToArray();
                        return _renderer.Device.FromSpirv(bytes);
                    }
                }
            }
            finally
            {
                compiler.Dispose();
            }
        }

        private unsafe void BuildPipeline()
        {
            // Constant 0 is one int read from the start of the data block.
            VkSpecializationMapEntry mapEntry = new()
            {
                ConstantID = 0,
                Offset = (ByteSize32)ByteSize.Zero,
                Size = (ByteSize64)ByteSize.Of<int>(),
            };
            // Quality is read once here, so a settings change takes effect only when a new pass is
            // built.
            int milkyWayQuality = GameSettings.GetMilkyWayQuality();
            // mapEntry and milkyWayQuality live on this stack frame. The pointers stored here are valid
            // only until this method returns, which is after pipeline creation.
            VkSpecializationInfo specInfo = new()
            {
                MapEntryCount = 1,
                MapEntries = &mapEntry,
                DataSize = (ByteSize64)ByteSize.Of<int>(),
                Data = &milkyWayQuality,
            };
            VkPipelineShaderStageCreateInfo fragStage = Presets.ShaderStage.Fragment(_fragmentModule);
            // Only the fragment stage is specialised; the vertex stage uses its preset as is.
            fragStage.SpecializationInfo = &specInfo;
            Span<VkPipelineShaderStageCreateInfo> stages =
            [
                Presets.ShaderStage.Vertex(_vertexModule),
                fragStage,
            ];

            // No vertex input bindings or attributes, and culling is off, so the winding of the
            // generated strip does not matter.
            VkGraphicsPipelineCreateInfo createInfo = new()
            {
                Layout = _pipelineLayout,
                Subpass = 0,
                StageCount = stages.Length,
                Stages = stages.AsPointer(),
                DynamicState = _renderer.DynamicStateInfo,
                ViewportState = _renderer.ViewportState,
                VertexInputState = new VertexInput(0, 0),
                InputAssemblyState = Presets.InputAssembly.TriangleStrip,
                RasterizationState = Presets.Rasterization.Fill.CullNone,

                // z = 0 sky is behind every stock fragment in this reverse-Z view.
                DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
                ColorBlendState = RenderingPresets.BlendState.BlendAdditive,
            };
            // Called after every field above is set, letting the target amend createInfo by
            // reference before the pipeline is created.
            _target.SetupGraphicsPipeline(ref createInfo);
            _pipeline = _renderer.Device.CreateGraphicsPipeline(PipelineCaches.Shared, createInfo);
        }

        /// <summary>
        /// fixed pins the in-parameter so infoPtr stays valid while UpdateDescriptorSets reads it.
        /// </summary>
        private unsafe void WriteBufferDescriptor(
            VkDescriptorSet set,
            int binding,
            in VkDescriptorBufferInfo info)
        {
            fixed (VkDescriptorBufferInfo* infoPtr = &info)
            {
                VkWriteDescriptorSet write = new()
                {
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    DstBinding = binding,
                    DstSet = set,
                    BufferInfo = infoPtr,
                };
                _renderer.Device.UpdateDescriptorSets(
                    new ReadOnlySpan<VkWriteDescriptorSet>(in write),
                    default(ReadOnlySpan<VkCopyDescriptorSet>));
            }
        }

        /// <summary>
        /// Destroys in dependent order, the pipeline before its layout and the pool before the set
        /// layout. Each step runs in its own try so one failure does not skip the rest, and all
        /// failures are thrown together at the end. Borrowed objects are left alone.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            List<Exception>? failures = null;
            try
            {
                if (!_pipeline.IsNull())
                    _renderer.Device.DestroyPipeline(_pipeline);
            }
            catch (Exception exception) { (failures ??= []).Add(exception); }
            try
            {
                if (!_pipelineLayout.IsNull())
                    _renderer.Device.DestroyPipelineLayout(_pipelineLayout);
            }
            catch (Exception exception) { (failures ??= []).Add(exception); }

            try { _pool?.Dispose(); }
            catch (Exception exception) { (failures ??= []).Add(exception); }
            try { _setLayout?.Dispose(); }
            catch (Exception exception) { (failures ??= []).Add(exception); }

            try
            {
                if (!_thermalBuffer.IsNull())
                    _thermalBuffer.Dispose();
            }
            catch (Exception exception) { (failures ??= []).Add(exception); }

            try
            {
                if (!_vertexModule.IsNull())
                    _renderer.Device.DestroyShaderModule(_vertexModule);
            }
            catch (Exception exception) { (failures ??= []).Add(exception); }
            try
            {
                if (!_fragmentModule.IsNull())
                    _renderer.Device.DestroyShaderModule(_fragmentModule);
            }
            catch (Exception exception) { (failures ??= []).Add(exception); }

            if (failures is not null)
                throw new AggregateException(
                    "relativistic milky way pass teardown had per-resource failures",
                    failures);
        }
    }
}
