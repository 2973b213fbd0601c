// Stand-in for the engine's Brutal.VulkanApi.Abstractions: buffers live in host memory that keeps its bytes across mappings; layouts, pools and presets are plain objects.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Brutal.Memory;

namespace Brutal.VulkanApi.Abstractions;

// Creates buffers and lists every one it made (Buffers), so the host can find them by Name and read Bytes.
public sealed class MemoryAllocator
{
    public readonly List<BufferEx> Buffers = new();
    public BufferEx CreateBuffer(in BufferEx.CreateInfo info)
    {
        var buffer = new BufferEx(info);
        Buffers.Add(buffer);
        return buffer;
    }
}

public sealed unsafe class BufferEx : IDisposable
{
    public struct CreateInfo
    {
        public string Name; public VkBufferUsageFlags BufferUsage; public ByteSize BufferSize; public VkMemoryPropertyFlags AllocRequiredProperties;
    }
    readonly byte[] _bytes;
    public BufferEx(in CreateInfo info)
    {
        Name = info.Name; BufferSize = info.BufferSize;
        // Usage and required memory properties are ignored, so every buffer is a pinned host array
        // the host can read. In Vulkan, memory can be mapped only when it comes from a HostVisible
        // memory type.
        _bytes = GC.AllocateArray<byte>((int)info.BufferSize.Bytes, pinned: true);
    }
    public string Name { get; }
    public ByteSize BufferSize { get; }
    public VkBuffer VkBuffer { get; private set; } = new(Vk.NewHandle());
    public Span<byte> Bytes => _bytes;
    public int Mappings { get; internal set; }
    public MappedMemory Map()
    {
        // Mapping a buffer that is already mapped only raises the count, whereas Vulkan forbids
        // mapping memory that is still mapped.
        Mappings++;
        return new MappedMemory(this, (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(_bytes)), _bytes.Length);
    }
    /// <summary>
    /// Only the handle is cleared. The bytes stay readable and the buffer stays in
    /// MemoryAllocator.Buffers, unlike a destroyed Vulkan buffer, whose memory is released.
    /// </summary>
    public void Dispose() => VkBuffer = default;
}

// A view of a buffer's bytes from some offset to its end.
public sealed unsafe class MappedMemory
{
    readonly BufferEx _buffer;
    readonly byte* _ptr;
    readonly long _length;
    internal MappedMemory(BufferEx buffer, byte* ptr, long length) { _buffer = buffer; _ptr = ptr; _length = length; }
    public MappedMemory Offset(ByteSize offset) => new(_buffer, _ptr + offset.Bytes, _length - offset.Bytes);
    public ref T As<T>() where T : unmanaged => ref *(T*)_ptr;
    public Span<T> AsSpan<T>() where T : unmanaged => new(_ptr, (int)(_length / sizeof(T)));
    public void Unmap() => _buffer.Mappings--;
}

public sealed class DescriptorSetLayoutEx : IDisposable
{
    public ref struct CreateInfo { public ReadOnlySpan<VkDescriptorSetLayoutBinding> Bindings; }
    public DescriptorSetLayoutEx(CreateInfo info)
    {
        foreach (var b in info.Bindings) Descriptors[b.DescriptorType] = Descriptors.GetValueOrDefault(b.DescriptorType) + b.DescriptorCount;
    }
    public VkDescriptorSetLayout Handle { get; private set; } = new(Vk.NewHandle());
    public Dictionary<VkDescriptorType, int> Descriptors { get; } = new();
    public void Dispose() => Handle = default;
    public static implicit operator VkDescriptorSetLayout(DescriptorSetLayoutEx? layout) => layout?.Handle ?? default;
}

public sealed class DescriptorPoolEx : IDisposable
{
    public ref struct CreateInfo { public int MaxSets; public ReadOnlySpan<VkDescriptorPoolSize> PoolSizes; }
    public void Dispose() { }
}

public static class NullExtensions
{
    public static bool IsNull(this BufferEx? buffer) => buffer is null || buffer.VkBuffer.IsNull();
    public static bool IsNull(this DescriptorSetLayoutEx? layout) => layout is null || layout.Handle.IsNull();
}

public static class DescriptorSetLayoutExExtensions
{
    public static DescriptorSetLayoutEx CreateDescriptorSetLayout(this Device device, DescriptorSetLayoutEx.CreateInfo info, VkAllocationCallbacks? allocator = null) => new(info);
}

public static class DescriptorPoolExExtensions
{
    public static DescriptorPoolEx CreateDescriptorPool(this Device device, DescriptorPoolEx.CreateInfo info, VkAllocationCallbacks? allocator = null) => new();
    /// <summary>
    /// The pool's MaxSets and sizes are never checked, so allocation cannot run out; in Vulkan,
    /// descriptor set allocation can fail with an out-of-pool-memory error.
    /// </summary>
    public static VkDescriptorSet AllocateDescriptorSet(this Device device, DescriptorPoolEx pool, DescriptorSetLayoutEx layout) => new(Vk.NewHandle());
}

public static class DeviceExtensions
{
    public static VkPipelineLayout CreatePipelineLayout(this Device device, ReadOnlySpan<VkDescriptorSetLayout> setLayouts,
        ReadOnlySpan<VkPushConstantRange> pushConstantRanges = default, VkAllocationCallbacks? allocator = null) => new(Vk.NewHandle());
}

public static class ShaderModuleExtensions
{
    public static VkShaderModule FromSpirv(this Device device, byte[] spirv, VkAllocationCallbacks? allocator = null) => new(Vk.NewHandle());
}

// Fixed pipeline states, each owned in native memory for the life of the process; nothing reads their contents.
public static class Presets
{
    public static class ShaderStage
    {
        public static VkPipelineShaderStageCreateInfo Vertex(VkShaderModule module) => default;
        public static VkPipelineShaderStageCreateInfo Fragment(VkShaderModule module) => default;
        public static VkPipelineShaderStageCreateInfo Compute(VkShaderModule module) => default;
    }
    public static class InputAssembly
    {
        public static readonly PtrOwner<VkPipelineInputAssemblyStateCreateInfo> TriangleList = new(default), TriangleStrip = new(default);
    }
    public static class Rasterization
    {
        public static class Fill
        {
            public static readonly PtrOwner<VkPipelineRasterizationStateCreateInfo> CullNone = new(default);
        }
    }
    public static class DepthStencil
    {
        public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> NoDepthTest = new(default);
    }
    public static class BlendAttachment
    {
        public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendNone = new(default);
    }
    public static class BlendState
    {
        public static readonly PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendNone = new(default), BlendColorAlpha = new(default);
    }
}
