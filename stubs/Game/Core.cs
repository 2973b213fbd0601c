// Stand-in for the engine's Core, RenderCore, RenderCore.Mesh, RenderCore.Systems and Planet.Render.Core: renderer and frame slots, render techniques, meshes; the engine's vertex input (Brutal.VulkanApi.Abstractions).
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
    public sealed class Renderer : KSADeviceContextEx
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
        public VkExtent2D Extent { get; }
        public SyncObjects[] AllSyncObjects { get; }
        private SyncObjects SyncObjects => AllSyncObjects[Math.Max(_slot, 0)];
        public PtrOwner<VkPipelineDynamicStateCreateInfo> DynamicStateInfo { get; } = new(default);
        public PtrOwner<VkPipelineViewportStateCreateInfo> ViewportState { get; } = new(default);

        public RenderCore.FrameAcquireResult AcquireFrame()
        {
            _slot = (_slot + 1) % MaxFramesInFlight;
            SyncObjects.CommandBuffer.Records.Clear();
            return new(new RenderCore.AcquiredFrame(SyncObjects.CommandBuffer, _slot));
        }

        public void AcknowledgeSwapchainRebuild() { }
    }

    public static class PipelineCaches
    {
        public static VkPipelineCache Shared { get; } = new(Vk.NewHandle());
    }
}

namespace RenderCore
{
    public readonly record struct AcquiredFrame(CommandBuffer CommandBuffer, int FrameIndex);
    public readonly record struct FrameAcquireResult(AcquiredFrame Frame);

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
            Renderer = renderer;
            RenderPassInfo = renderPassInfo;
        }

        public Core.Renderer Renderer { get; }
        public RenderTarget RenderPassInfo { get; }
        public VkPipelineLayout PipelineLayout { get; set; }

        public void RebuildFrameResources() => OnRebuildFrameResources();
        protected virtual void OnRebuildFrameResources() { }
        protected virtual VertexInput MakeVertexInput() => new(0, 0);

        // The stand-in device reads no create info, so only the vertex input is made (the mod's override runs).
        protected void CreatePipeline(VkPrimitiveTopology topology, VkCullModeFlags cullMode, VkFrontFace frontFace, VkPolygonMode polygonMode,
            PtrOwner<VkPipelineDepthStencilStateCreateInfo> depthStencil, PtrOwner<VkPipelineColorBlendStateCreateInfo> blend, ref VkPipeline pipeline)
        {
            using var vertexInput = MakeVertexInput();
            pipeline = Renderer.Device.CreateGraphicsPipeline(Core.PipelineCaches.Shared, default);
        }

        public virtual void Dispose()
        {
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
    // Converts to a vertex input create info; the stand-in device reads none, so the bindings added are not kept.
    public sealed unsafe class VertexInput : IDisposable
    {
        private readonly PtrOwner<VkPipelineVertexInputStateCreateInfo> _info = new(default);

        public VertexInput(int maxBindings, int maxAttributes) { }
        public VertexInput AddAttributeBinding<T>(int binding, int location) where T : unmanaged => this;
        public VertexInput AddBindingWithAttributes<T>(int binding, int location, VkVertexInputRate rate) where T : unmanaged => this;

        public static implicit operator VkPipelineVertexInputStateCreateInfo*(VertexInput input) => input._info;
        public void Dispose() => _info.Dispose();
    }
}
