// Stand-in for the engine's Core, RenderCore, RenderCore.Mesh, RenderCore.Systems and Planet.Render.Core: renderer and frame slots, render techniques, meshes; the engine's vertex input (Brutal.VulkanApi.Abstractions).
using System.Runtime.InteropServices;
using Brutal.Memory;
using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSA.Rendering;

namespace Core
{
    public class KSADeviceContextEx
    {
        public Device Device { get; } = new();
        public MemoryAllocator Allocator { get; } = new();
    }

    // One SyncObjects per frame in flight; AcquireFrame moves to the next slot and resets its command buffer.
    public sealed class Renderer : KSADeviceContextEx, IDisposable
    {
        private int _slot = -1;

        public Renderer(int maxFramesInFlight, VkExtent2D extent)
        {
            MaxFramesInFlight = maxFramesInFlight;
            Extent = extent;
            AllSyncObjects = new SyncObjects[maxFramesInFlight];
            for (int i = 0; i < maxFramesInFlight; i++) AllSyncObjects[i] = new SyncObjects();
        }

        public int MaxFramesInFlight { get; }
        public VkExtent2D Extent { get; set; }
        public SyncObjects[] AllSyncObjects { get; }
        private SyncObjects SyncObjects => AllSyncObjects[Math.Max(_slot, 0)];
        public PtrOwner<VkPipelineDynamicStateCreateInfo> DynamicStateInfo { get; } = new(new() { DynamicStateCount = 2 });
        public PtrOwner<VkPipelineViewportStateCreateInfo> ViewportState { get; } = new(new() { ViewportCount = 1, ScissorCount = 1 });
        public bool SwapchainRebuildPending { get; set; }

        public RenderCore.FrameAcquireResult AcquireFrame()
        {
            _slot = (_slot + 1) % MaxFramesInFlight;
            SyncObjects.CommandBuffer.Records.Clear();
            return new(true, new RenderCore.AcquiredFrame(SyncObjects.CommandBuffer, _slot));
        }

        public void AcknowledgeSwapchainRebuild() => SwapchainRebuildPending = false;

        public void Dispose()
        {
            DynamicStateInfo.Dispose();
            ViewportState.Dispose();
        }
    }

    public static class PipelineCaches
    {
        public static VkPipelineCache Shared { get; } = new(Vk.NewHandle());
    }
}

namespace RenderCore
{
    public readonly record struct AcquiredFrame(CommandBuffer CommandBuffer, int FrameIndex);
    public readonly record struct FrameAcquireResult(bool Success, AcquiredFrame Frame);

    public static class ReverseDepthBufferUtils
    {
        // Right-handed, looking down -Z; depth 1 at the near plane and 0 at the far plane.
        public static float4x4 CreatePerspectiveFieldOfViewReverseZ(float fieldOfViewY, float aspectRatio, float nearPlane, float farPlane)
        {
            float y = 1f / MathF.Tan(fieldOfViewY / 2);
            return new float4x4
            {
                M11 = y / aspectRatio, M22 = y, M33 = nearPlane / (farPlane - nearPlane), M34 = -1,
                M43 = farPlane * nearPlane / (farPlane - nearPlane)
            };
        }
    }

    // A pipeline for one target; the constructor builds nothing, OnRebuildFrameResources makes the pipeline.
    public abstract class RenderTechnique : IDisposable
    {
        public VkPipeline Pipeline;

        protected RenderTechnique(string name, Core.Renderer renderer, RenderTarget renderPassInfo, ShaderReference[] shaders, Span<VkSpecializationInfo> specializations)
        {
            Name = name;
            Renderer = renderer;
            RenderPassInfo = renderPassInfo;
            Shaders = shaders;
        }

        public string Name { get; }
        public Core.Renderer Renderer { get; }
        public RenderTarget RenderPassInfo { get; }
        public ShaderReference[] Shaders { get; }
        public VkPipelineLayout PipelineLayout { get; set; }

        public void RebuildFrameResources() => OnRebuildFrameResources();
        protected virtual void OnRebuildFrameResources() { }
        protected virtual VertexInput MakeVertexInput() => new(0, 0);

        protected unsafe void CreatePipeline(VkPrimitiveTopology topology, VkCullModeFlags cullMode, VkFrontFace frontFace, VkPolygonMode polygonMode,
            PtrOwner<VkPipelineDepthStencilStateCreateInfo> depthStencil, PtrOwner<VkPipelineColorBlendStateCreateInfo> blend, ref VkPipeline pipeline)
        {
            if (!pipeline.IsNull()) Renderer.Device.DestroyPipeline(pipeline);
            using var vertexInput = MakeVertexInput();
            var assembly = new VkPipelineInputAssemblyStateCreateInfo { Topology = topology };
            var raster = new VkPipelineRasterizationStateCreateInfo { PolygonMode = polygonMode, CullMode = cullMode, FrontFace = frontFace, LineWidth = 1 };
            var info = new VkGraphicsPipelineCreateInfo
            {
                VertexInputState = (VkPipelineVertexInputStateCreateInfo*)vertexInput, InputAssemblyState = &assembly, RasterizationState = &raster,
                DepthStencilState = depthStencil, ColorBlendState = blend, DynamicState = Renderer.DynamicStateInfo, ViewportState = Renderer.ViewportState,
                Layout = PipelineLayout
            };
            RenderPassInfo.SetupGraphicsPipeline(ref info);
            pipeline = Renderer.Device.CreateGraphicsPipeline(Core.PipelineCaches.Shared, info);
        }

        public virtual void Dispose()
        {
            if (!Pipeline.IsNull()) Renderer.Device.DestroyPipeline(Pipeline);
            if (!PipelineLayout.IsNull()) Renderer.Device.DestroyPipelineLayout(PipelineLayout);
            Pipeline = default;
            PipelineLayout = default;
        }
    }
}

namespace RenderCore.Mesh
{
    public enum MeshAttribute { Position, Normal, TextureCoords }

    // An indexed mesh whose streams live in one vertex buffer per attribute.
    public sealed class SimpleVkMesh(string name, int indexCount, BufferEx indices, BufferEx[] streams)
    {
        public string Name { get; } = name;
        public int IndexCount { get; } = indexCount;
        public void BindIndices(CommandBuffer commandBuffer) => commandBuffer.Record(nameof(BindIndices), indices);
        public void BindVertexStream(CommandBuffer commandBuffer, MeshAttribute attribute, int binding)
            => commandBuffer.BindVertexBuffer(binding, streams[(int)attribute]);
    }
}

namespace RenderCore.Systems
{
    public readonly record struct ViewHandle(int Index);
}

// Imported by the mod without naming a type from it.
namespace Planet.Render.Core
{
    internal static class NamespaceAnchor { }
}

namespace Brutal.VulkanApi.Abstractions
{
    // Counts bindings and attributes (one location per 16 bytes of T) into the create info it converts to.
    public sealed unsafe class VertexInput(int maxBindings, int maxAttributes) : IDisposable
    {
        private readonly PtrOwner<VkPipelineVertexInputStateCreateInfo> _info = new(default);

        public VertexInput AddAttributeBinding<T>(int binding, int location) where T : unmanaged
            => AddBindingWithAttributes<T>(binding, location, VkVertexInputRate.Vertex);

        public VertexInput AddBindingWithAttributes<T>(int binding, int location, VkVertexInputRate rate) where T : unmanaged
        {
            ref var info = ref _info.Value;
            int attributes = (sizeof(T) + 15) / 16;
            if (info.VertexBindingDescriptionCount >= maxBindings || info.VertexAttributeDescriptionCount + attributes > maxAttributes)
                throw new InvalidOperationException("vertex input capacity exceeded");
            info.VertexBindingDescriptionCount++;
            info.VertexAttributeDescriptionCount += attributes;
            return this;
        }

        public static implicit operator VkPipelineVertexInputStateCreateInfo*(VertexInput input) => input._info;
        public void Dispose() => _info.Dispose();
    }
}
