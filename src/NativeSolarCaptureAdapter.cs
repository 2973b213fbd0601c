/*
 * Draws a sphere mesh with the sun shaders into an ObjectCaptureContext's render target, outside
 * any engine-managed pass. The constructor creates two host-visible buffers for scene and
 * per-instance data, a one-set descriptor pool and set, and a pipeline layout whose set 2 is the
 * shared global layout, then builds the pipeline; if any step throws, it disposes whatever was
 * already created and rethrows. Record copies the caller's data into those buffers, begins and
 * ends rendering itself, and restores the global viewport whether or not recording succeeded.
 * Dispose tolerates partially constructed state and ignores repeat calls.
 */
using System;
using Brutal;
using Brutal.Memory;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using RenderCore;
using RenderCore.Mesh;

namespace KSARS.Visuals;

internal sealed class NativeSolarCaptureAdapter : RenderTechnique
{
    private readonly Core.Renderer _renderer;
    private readonly SimpleVkMesh _mesh;
    /// <summary>
    /// Each buffer holds exactly one value, and Record overwrites it through a host map on every
    /// call; with HostCoherent memory no explicit flush is issued.
    /// </summary>
    private BufferEx _sceneBuffer;
    private BufferEx _instanceBuffer;
    private DescriptorSetLayoutEx _setLayout;
    /// <summary>
    /// Has no bindings and only occupies set index 1, so the shared global layout lands at set 2,
    /// where Record binds context.GlobalSet.
    /// </summary>
    private DescriptorSetLayoutEx _gapLayout;
    private DescriptorPoolEx _pool;
    private VkDescriptorSet _set;
    private PtrOwner<VkPipelineDepthStencilStateCreateInfo> _depthState;
    /// <summary>
    /// Record throws once this is set, and a second Dispose returns immediately because of it.
    /// </summary>
    private bool _disposed;

    /// <summary>True when recording ended the pass before the global viewport was restored; false when
    /// recording bailed out before the pass could be ended.</summary>
    internal bool RecordingRecovered { get; private set; } = true;

    /// <summary>
    /// The base receives context.Target as the render target the pipeline is built for, which is
    /// why Record rejects any other target.
    /// </summary>
    internal NativeSolarCaptureAdapter(Core.Renderer renderer, ObjectCaptureContext context)
        : base("KSARS_NativeSolarSource", renderer, context.Target,
            [ModLibrary.Get<ShaderReference>("SunVert"), ModLibrary.Get<ShaderReference>("SunFrag")],
            Span<VkSpecializationInfo>.Empty)
    {
        _renderer = renderer;
        // Resources are created in order inside one try; on failure Dispose frees only the fields
        // already assigned, relying on its null checks.
        try
        {
            _mesh = ModLibrary.Get<MeshReference>("Sphere").DeviceMesh;
            var noiseTexture = ModLibrary.Get<TextureReference>("NoiseTex");

            _sceneBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "KSARS_SolarProbe_SceneUbo",
                BufferUsage = VkBufferUsageFlags.UniformBuffer,
                BufferSize = ByteSize.Of<MeshRenderTechnique.Ubo>(),
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });
            _instanceBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "KSARS_SolarProbe_InstanceData",
                BufferUsage = VkBufferUsageFlags.VertexBuffer,
                BufferSize = ByteSize.Of<InstanceData>(),
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent
            });

            VkDescriptorSetLayoutBinding[] bindings =
            [
                new()
                {
                    Binding = 0, DescriptorCount = 1, DescriptorType = VkDescriptorType.UniformBuffer,
                    StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment
                },
                new()
                {
                    Binding = 1, DescriptorCount = 1, DescriptorType = VkDescriptorType.CombinedImageSampler,
                    StageFlags = VkShaderStageFlags.Fragment
                }
            ];
            _setLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings = bindings
            });
            _gapLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings = Array.Empty<VkDescriptorSetLayoutBinding>()
            });

            // Sized for exactly the one set allocated just below: one uniform buffer and one
            // combined image sampler, matching _setLayout.
            _pool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = 1,
                PoolSizes =
                [
                    new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBuffer, DescriptorCount = 1 },
                    new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1 }
                ]
            });
            _set = renderer.Device.AllocateDescriptorSet(_pool, _setLayout);

            // The range equals the buffer size, so binding 0 exposes exactly one Ubo at offset
            // zero.
            var sceneInfo = new VkDescriptorBufferInfo
            {
                Buffer = _sceneBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Range = ByteSize.Of<MeshRenderTechnique.Ubo>()
            };
            WriteBufferDescriptor(_set, 0, VkDescriptorType.UniformBuffer, sceneInfo);

            var imageInfo = new VkDescriptorImageInfo
            {
                Sampler = Program.Instance.TextureSystem.SamplerRepeat,
                ImageView = noiseTexture.ImageView,
                ImageLayout = VkImageLayout.ShaderReadOnlyOptimal
            };
            WriteImageDescriptor(_set, 1, imageInfo);

            // Depth is tested but never written. With Greater and Record's zeroed depth clear, a
            // fragment passes when its depth is above the stored value, and the depth attachment
            // stays at its cleared value.
            _depthState = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(
                new VkPipelineDepthStencilStateCreateInfo
                {
                    DepthTestEnable = true,
                    DepthWriteEnable = false,
                    DepthCompareOp = VkCompareOp.Greater,
                    DepthBoundsTestEnable = false,
                    StencilTestEnable = false
                });

            // Set order must match Record's binds: set 0 is _set, set 1 is the empty gap, set 2 is
            // the global set. RebuildFrameResources runs last because the pipeline needs
            // PipelineLayout.
            Span<VkDescriptorSetLayout> layouts = stackalloc VkDescriptorSetLayout[3];
            layouts[0] = _setLayout;
            layouts[1] = _gapLayout;
            layouts[2] = GlobalShaderBindings.DescriptorSetLayout;
            PipelineLayout = renderer.Device.CreatePipelineLayout(layouts);
            RebuildFrameResources();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Bindings 0 to 2 are per-vertex streams that Record fills from the mesh's position, normal
    /// and texture coordinate streams using the same slot numbers; binding 3 advances per instance
    /// and is fed from _instanceBuffer.
    /// </summary>
    protected override VertexInput MakeVertexInput() =>
        new VertexInput(4, 8)
            .AddAttributeBinding<float3>(0, 0)
            .AddAttributeBinding<float3>(1, 1)
            .AddAttributeBinding<float2>(2, 2)
            .AddBindingWithAttributes<InstanceData>(3, 3, VkVertexInputRate.Instance);

    protected override void OnRebuildFrameResources()
    {
        // Back faces are culled with counter-clockwise front faces, and colour is blended with
        // alpha; the result goes into the inherited Pipeline field that Record binds.
        CreatePipeline(VkPrimitiveTopology.TriangleList, VkCullModeFlags.Back, VkFrontFace.CounterClockwise, VkPolygonMode.Fill,
            _depthState, Brutal.VulkanApi.Abstractions.Presets.BlendState.BlendColorAlpha, ref Pipeline);
    }

    /// <summary>
    /// Records the sun sphere into the context target with direct BeginRendering/EndRendering,
    /// then restores the global viewport.
    /// </summary>
    internal void Record(
        CommandBuffer commandBuffer,
        ObjectCaptureContext context,
        in MeshRenderTechnique.Ubo scene,
        in InstanceData instance)
    {
        // Validation happens before any state changes, so a rejected call leaves
        // RecordingRecovered as it was.
        if (_disposed) throw new ObjectDisposedException(nameof(NativeSolarCaptureAdapter));
        ArgumentNullException.ThrowIfNull(context);
        if (!ReferenceEquals(context.Target, RenderPassInfo))
            throw new InvalidOperationException("Record target must be the context target this adapter was built for");

        // Reset before any work and set back to true only after EndRendering has run; a throw from
        // mapping or BeginRendering leaves it false for the caller to check.
        RecordingRecovered = false;
        var renderingBegun = false;
        var renderingEnded = false;
        try
        {
            try
            {
                // Each Map is paired with Unmap in a finally, so a failed copy does not leave the
                // buffer mapped.
                var sceneMapped = _sceneBuffer.Map();
                try
                {
                    sceneMapped.As<MeshRenderTechnique.Ubo>() = scene;
                }
                finally
                {
                    sceneMapped.Unmap();
                }
                var instanceMapped = _instanceBuffer.Map();
                try
                {
                    instanceMapped.As<InstanceData>() = instance;
                }
                finally
                {
                    instanceMapped.Unmap();
                }

                // Both load ops are Clear with zeroed clear values, so colour and depth start
                // empty on every capture.
                context.Target.BeginRendering(commandBuffer, new VkClearValue(), new VkClearValue(),
                    VkAttachmentLoadOp.Clear, VkAttachmentLoadOp.Clear);
                // Set only after BeginRendering returns, so the inner finally never ends a pass
                // that never began.
                renderingBegun = true;

                commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);

                var tileSize = context.TileSize;
                // The viewport covers the whole tile from the origin; for example, a TileSize of
                // 256 gives a 256 by 256 viewport. The scissor uses the target's extent, which
                // ObjectCaptureContext creates as tileSize by tileSize.
                var viewport = new VkViewport { Width = tileSize, Height = tileSize, MinDepth = 0f, MaxDepth = 1f };
                Span<VkViewport> viewports = stackalloc VkViewport[1];
                viewports[0] = viewport;
                commandBuffer.SetViewport(0, viewports);
                var fullScissor = new VkRect2D(context.Target.Extent);
                Span<VkRect2D> scissors = stackalloc VkRect2D[1];
                scissors[0] = fullScissor;
                commandBuffer.SetScissor(0, scissors);

                Span<VkDescriptorSet> sceneSets = stackalloc VkDescriptorSet[1];
                sceneSets[0] = _set;
                Span<VkDescriptorSet> globalSets = stackalloc VkDescriptorSet[1];
                globalSets[0] = context.GlobalSet;
                // Two separate binds are needed because set 1 is the empty gap; first-set indices
                // 0 and 2 must match the layout order built in the constructor.
                commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0, sceneSets);
                commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 2, globalSets);

                _mesh.BindIndices(commandBuffer);
                _mesh.BindVertexStream(commandBuffer, MeshAttribute.Position, 0);
                _mesh.BindVertexStream(commandBuffer, MeshAttribute.Normal, 1);
                _mesh.BindVertexStream(commandBuffer, MeshAttribute.TextureCoords, 2);
                commandBuffer.BindVertexBuffer(3, _instanceBuffer);
                commandBuffer.DrawIndexed(_mesh.IndexCount);
            }
            finally
            {
                // Once the pass has begun, it is ended on both success and failure, before the
                // outer finally restores the viewport.
                if (renderingBegun)
                {
                    context.Target.EndRendering(commandBuffer);
                    renderingEnded = true;
                }
            }
        }
        finally
        {
            // Runs even when Map or BeginRendering throws, so the command buffer gets the global
            // viewport back in every case.
            Program.SetViewport(commandBuffer);
            if (renderingEnded) RecordingRecovered = true;
        }
    }

    /// <summary>
    /// Pins the caller's struct so the pointer stored in the write stays valid while
    /// UpdateDescriptorSets runs inside the fixed block.
    /// </summary>
    private void WriteBufferDescriptor(VkDescriptorSet set, int binding, VkDescriptorType type,
        in VkDescriptorBufferInfo info)
    {
        unsafe
        {
            fixed (VkDescriptorBufferInfo* infoPointer = &info)
            {
                var write = new VkWriteDescriptorSet
                {
                    DescriptorType = type,
                    DescriptorCount = 1,
                    DstBinding = binding,
                    DstSet = set,
                    BufferInfo = infoPointer
                };
                _renderer.Device.UpdateDescriptorSets([write], []);
            }
        }
    }

    /// <summary>
    /// Uses the same pinning as WriteBufferDescriptor, with the type fixed to the combined image
    /// sampler used by binding 1.
    /// </summary>
    private void WriteImageDescriptor(VkDescriptorSet set, int binding, in VkDescriptorImageInfo info)
    {
        unsafe
        {
            fixed (VkDescriptorImageInfo* infoPointer = &info)
            {
                var write = new VkWriteDescriptorSet
                {
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    DescriptorCount = 1,
                    DstBinding = binding,
                    DstSet = set,
                    ImageInfo = infoPointer
                };
                _renderer.Device.UpdateDescriptorSets([write], []);
            }
        }
    }

    /// <summary>
    /// Also runs from the constructor's catch, so each resource is checked before disposal; the
    /// pool goes before the layouts, and the base is disposed last.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _pool?.Dispose();
        _setLayout?.Dispose();
        _gapLayout?.Dispose();
        if (!_sceneBuffer.IsNull()) _sceneBuffer.Dispose();
        if (!_instanceBuffer.IsNull()) _instanceBuffer.Dispose();
        _depthState?.Dispose();
        base.Dispose();
    }
}
