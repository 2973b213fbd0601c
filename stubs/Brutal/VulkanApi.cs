// Stand-in for the engine's Brutal.VulkanApi: handles are distinct non-zero numbers, the device does no GPU work, command buffers keep what is recorded.
using Brutal.VulkanApi.Abstractions;

namespace Brutal.VulkanApi;

public static class Vk
{
    static long s_last;
    public static nint NewHandle() => (nint)Interlocked.Increment(ref s_last);
}

// Each handle type is its own struct; IsNull/IsNotNull serve them all.
public interface IVkHandle { nint VkHandle { get; } }
public static class VkHandleExtensions
{
    public static bool IsNull<T>(this T handle) where T : struct, IVkHandle => handle.VkHandle == 0;
    public static bool IsNotNull<T>(this T handle) where T : struct, IVkHandle => handle.VkHandle != 0;
}
public readonly record struct VkBuffer(nint VkHandle) : IVkHandle;
public readonly record struct VkImage(nint VkHandle) : IVkHandle;
public readonly record struct VkImageView(nint VkHandle) : IVkHandle;
public readonly record struct VkSampler(nint VkHandle) : IVkHandle;
public readonly record struct VkDescriptorSet(nint VkHandle) : IVkHandle;
public readonly record struct VkDescriptorSetLayout(nint VkHandle) : IVkHandle;
public readonly record struct VkPipeline(nint VkHandle) : IVkHandle;
public readonly record struct VkPipelineLayout(nint VkHandle) : IVkHandle;
public readonly record struct VkPipelineCache(nint VkHandle) : IVkHandle;
public readonly record struct VkShaderModule(nint VkHandle) : IVkHandle;
public readonly record struct VkFence(nint VkHandle) : IVkHandle;

public enum VkResult { Success = 0 }
public enum VkFormat { Undefined = 0, R16G16B16A16Sfloat = 97, R32G32B32A32Sfloat = 109, B10G11R11UfloatPack32 = 122, D32Sfloat = 126 }
[Flags] public enum VkSampleCountFlags { _1 = 1 }
public enum VkImageLayout { General = 1, ColorAttachmentOptimal = 2, DepthStencilReadOnlyOptimal = 4, ShaderReadOnlyOptimal = 5 }
[Flags] public enum VkImageUsageFlags { Sampled = 4, Storage = 8, ColorAttachment = 0x10, DepthStencilAttachment = 0x20 }
[Flags] public enum VkBufferUsageFlags { UniformBuffer = 0x10, StorageBuffer = 0x20, IndexBuffer = 0x40, VertexBuffer = 0x80 }
[Flags] public enum VkMemoryPropertyFlags { HostVisible = 2, HostCoherent = 4 }
[Flags] public enum VkShaderStageFlags { Vertex = 1, Fragment = 0x10, Compute = 0x20, AllGraphics = 0x1F }
public enum VkDescriptorType { CombinedImageSampler = 1, StorageImage = 3, UniformBuffer = 6, StorageBuffer = 7, UniformBufferDynamic = 8 }
public enum VkPipelineBindPoint { Graphics = 0, Compute = 1 }
public enum VkAttachmentLoadOp { Load = 0, Clear = 1 }
public enum VkAttachmentStoreOp { Store = 0 }
public enum VkPrimitiveTopology { TriangleList = 3 }
[Flags] public enum VkCullModeFlags { Back = 2 }
public enum VkFrontFace { CounterClockwise = 0 }
public enum VkPolygonMode { Fill = 0 }
public enum VkCompareOp { Greater = 4, GreaterOrEqual = 6, Always = 7 }
public enum VkBlendFactor { One = 1, OneMinusSrcAlpha = 7 }
public enum VkBlendOp { Add = 0 }
[Flags] public enum VkColorComponentFlags { R = 1, G = 2, B = 4, A = 8 }
public enum VkVertexInputRate { Vertex = 0, Instance = 1 }

public sealed class VkAllocationCallbacks { }
public struct VkCopyDescriptorSet { }
public struct VkClearValue { }
public struct VkExtent2D(int width, int height) { public int Width = width, Height = height; }
public struct VkRect2D(VkExtent2D extent) { public VkExtent2D Extent = extent; }
public struct VkViewport { public float X, Y, Width, Height, MinDepth, MaxDepth; }
public struct VkPushConstantRange { public VkShaderStageFlags StageFlags; public ByteSize32 Offset, Size; }
public struct VkDescriptorSetLayoutBinding { public int Binding; public VkDescriptorType DescriptorType; public int DescriptorCount; public VkShaderStageFlags StageFlags; }
public struct VkDescriptorPoolSize { public VkDescriptorType Type; public uint DescriptorCount; }
public struct VkDescriptorBufferInfo { public VkBuffer Buffer; public ByteSize64 Offset, Range; }
public struct VkDescriptorImageInfo { public VkSampler Sampler; public VkImageView ImageView; public VkImageLayout ImageLayout; }
public unsafe struct VkWriteDescriptorSet
{
    public VkDescriptorSet DstSet; public int DstBinding, DescriptorCount; public VkDescriptorType DescriptorType;
    public VkDescriptorImageInfo* ImageInfo; public VkDescriptorBufferInfo* BufferInfo;
}
public struct VkSpecializationMapEntry { public int ConstantID; public ByteSize32 Offset; public ByteSize64 Size; }
public unsafe struct VkSpecializationInfo { public int MapEntryCount; public VkSpecializationMapEntry* MapEntries; public ByteSize64 DataSize; public void* Data; }
public unsafe struct VkPipelineShaderStageCreateInfo { public VkSpecializationInfo* SpecializationInfo; }
public struct VkPipelineVertexInputStateCreateInfo { }
public struct VkPipelineInputAssemblyStateCreateInfo { public VkPrimitiveTopology Topology; }
public struct VkPipelineRasterizationStateCreateInfo { public VkPolygonMode PolygonMode; public VkCullModeFlags CullMode; public VkFrontFace FrontFace; public float LineWidth; }
public struct VkPipelineViewportStateCreateInfo { }
public struct VkPipelineDynamicStateCreateInfo { }
public struct VkPipelineMultisampleStateCreateInfo { public VkSampleCountFlags RasterizationSamples; }
public struct VkPipelineDepthStencilStateCreateInfo { public bool DepthTestEnable, DepthWriteEnable; public VkCompareOp DepthCompareOp; public bool DepthBoundsTestEnable, StencilTestEnable; }
public struct VkPipelineColorBlendAttachmentState
{
    public bool BlendEnable; public VkBlendFactor SrcColorBlendFactor, DstColorBlendFactor; public VkBlendOp ColorBlendOp;
    public VkBlendFactor SrcAlphaBlendFactor, DstAlphaBlendFactor; public VkBlendOp AlphaBlendOp; public VkColorComponentFlags ColorWriteMask;
}
public unsafe struct VkPipelineColorBlendStateCreateInfo { public int AttachmentCount; public VkPipelineColorBlendAttachmentState* Attachments; }
public unsafe struct VkPipelineRenderingCreateInfo { public int ColorAttachmentCount; public VkFormat* ColorAttachmentFormats; public VkFormat DepthAttachmentFormat, StencilAttachmentFormat; }
public unsafe struct VkGraphicsPipelineCreateInfo
{
    public void* Next; public int StageCount; public VkPipelineShaderStageCreateInfo* Stages;
    public VkPipelineVertexInputStateCreateInfo* VertexInputState; public VkPipelineInputAssemblyStateCreateInfo* InputAssemblyState;
    public VkPipelineViewportStateCreateInfo* ViewportState; public VkPipelineRasterizationStateCreateInfo* RasterizationState;
    public VkPipelineMultisampleStateCreateInfo* MultisampleState; public VkPipelineDepthStencilStateCreateInfo* DepthStencilState;
    public VkPipelineColorBlendStateCreateInfo* ColorBlendState; public VkPipelineDynamicStateCreateInfo* DynamicState;
    public VkPipelineLayout Layout; public int Subpass;
}
public struct VkComputePipelineCreateInfo { public VkPipelineShaderStageCreateInfo Stage; public VkPipelineLayout Layout; }
public struct VkRenderingAttachmentInfo { public VkImageView ImageView; public VkImageLayout ImageLayout; public VkAttachmentLoadOp LoadOp; public VkAttachmentStoreOp StoreOp; }
/// <summary>
/// Unlike Vulkan's VkRenderingInfo, this has no depth or stencil attachment, so neither can be
/// described when rendering begins.
/// </summary>
public unsafe struct VkRenderingInfo
{
    public VkRect2D RenderArea; public int LayerCount, ColorAttachmentCount; public VkRenderingAttachmentInfo* ColorAttachments;
}

// The device hands out fresh handles.
public sealed class Device
{
    /// <summary>
    /// The create info is never read and a new handle comes back every time, whereas Vulkan builds
    /// the pipeline from the states the info points at and can report failure.
    /// </summary>
    public VkPipeline CreateGraphicsPipeline(VkPipelineCache cache, in VkGraphicsPipelineCreateInfo info, VkAllocationCallbacks? allocator = null) => new(Vk.NewHandle());
    public VkResult CreateComputePipelines(VkPipelineCache cache, ReadOnlySpan<VkComputePipelineCreateInfo> infos, VkAllocationCallbacks? allocator, Span<VkPipeline> pipelines)
    {
        // Always returns Success, though Vulkan pipeline creation can return an error code.
        // pipelines needs at least infos.Length slots, or the loop throws.
        for (int i = 0; i < infos.Length; i++) pipelines[i] = new(Vk.NewHandle());
        return VkResult.Success;
    }
    /// <summary>
    /// The writes are dropped without being recorded, so no descriptor contents can be inspected;
    /// Vulkan would update the sets from them.
    /// </summary>
    public void UpdateDescriptorSets(ReadOnlySpan<VkWriteDescriptorSet> writes, ReadOnlySpan<VkCopyDescriptorSet> copies = default) { }
    public void DestroyPipeline(VkPipeline pipeline, VkAllocationCallbacks? allocator = null) { }
    public void DestroyPipelineLayout(VkPipelineLayout layout, VkAllocationCallbacks? allocator = null) { }
    public void DestroyShaderModule(VkShaderModule module, VkAllocationCallbacks? allocator = null) { }
}

public static class VkDeviceExtensions
{
    /// <summary>
    /// Returns at once, whereas vkDeviceWaitIdle blocks until every queue of the device is idle, so
    /// the waits around rebuild and teardown order nothing here.
    /// </summary>
    public static void WaitIdle(this Device device) { }
}

// Records every command as (Name, Args) in Records, in order, for the host to inspect; does nothing else.
public sealed class CommandBuffer
{
    public nint VkHandle { get; } = Vk.NewHandle();
    public readonly List<(string Name, object?[] Args)> Records = new();
    public void Record(string name, params object?[] args) => Records.Add((name, args));
    public void BindPipeline(VkPipelineBindPoint bindPoint, VkPipeline pipeline) => Record(nameof(BindPipeline), bindPoint, pipeline);
    public void BindDescriptorSets(VkPipelineBindPoint bindPoint, VkPipelineLayout layout, int firstSet, ReadOnlySpan<VkDescriptorSet> sets, ReadOnlySpan<ByteSize32> dynamicOffsets = default)
        => Record(nameof(BindDescriptorSets), bindPoint, layout, firstSet, sets.ToArray(), dynamicOffsets.ToArray());
    public unsafe void PushConstants<T>(VkPipelineLayout layout, VkShaderStageFlags stages, ByteSize offset, in T value) where T : unmanaged
    {
        fixed (T* p = &value) Record(nameof(PushConstants), layout, stages, offset, new ReadOnlySpan<byte>(p, sizeof(T)).ToArray());
    }
    public void Draw(int vertexCount, int instanceCount = 1, int firstVertex = 0, int firstInstance = 0) => Record(nameof(Draw), vertexCount, instanceCount, firstVertex, firstInstance);
    public void DrawIndexed(int indexCount, int instanceCount = 1, int firstIndex = 0, int vertexOffset = 0, int firstInstance = 0)
        => Record(nameof(DrawIndexed), indexCount, instanceCount, firstIndex, vertexOffset, firstInstance);
    public void Dispatch(int groupsX, int groupsY, int groupsZ) => Record(nameof(Dispatch), groupsX, groupsY, groupsZ);
    public void SetViewport(int first, ReadOnlySpan<VkViewport> viewports) => Record(nameof(SetViewport), first, viewports.ToArray());
    public void SetScissor(int first, ReadOnlySpan<VkRect2D> scissors) => Record(nameof(SetScissor), first, scissors.ToArray());
    public void BindVertexBuffer(int binding, BufferEx buffer) => Record(nameof(BindVertexBuffer), binding, buffer);
    /// <summary>
    /// Only the render area is kept. The colour attachments, their load ops and the layer count,
    /// which Vulkan's begin-rendering uses, are not recorded, so the host cannot check them.
    /// </summary>
    public void BeginRendering(in VkRenderingInfo info) => Record(nameof(BeginRendering), info.RenderArea);
    public void EndRendering() => Record(nameof(EndRendering));
}

// One frame-in-flight slot: its fence and its command buffer.
public sealed class SyncObjects
{
    public VkFence Fence { get; } = new(Vk.NewHandle());
    public CommandBuffer CommandBuffer { get; } = new();
}
