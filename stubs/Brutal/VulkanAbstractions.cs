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
        Name = info.Name; Usage = info.BufferUsage; BufferSize = info.BufferSize;
        _bytes = GC.AllocateArray<byte>(checked((int)info.BufferSize.Bytes), pinned: true);
    }
    public string Name { get; }
    public VkBufferUsageFlags Usage { get; }
    public ByteSize BufferSize { get; }
    public VkBuffer VkBuffer { get; private set; } = new(Vk.NewHandle());
    public Span<byte> Bytes => _bytes;
    public int Mappings { get; internal set; }
    public MappedMemory Map()
    {
        Mappings++;
        return new MappedMemory(this, (byte*)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(_bytes)), _bytes.Length);
    }
    public void Dispose() => VkBuffer = default;
}

// A view of a buffer's bytes from some offset to its end.
public sealed unsafe class MappedMemory
{
    readonly BufferEx _buffer;
    readonly byte* _ptr;
    readonly long _length;
    internal MappedMemory(BufferEx buffer, byte* ptr, long length) { _buffer = buffer; _ptr = ptr; _length = length; }
    public MappedMemory Offset(ByteSize offset)
    {
        if (offset.Bytes < 0 || offset.Bytes > _length) throw new ArgumentOutOfRangeException(nameof(offset));
        return new MappedMemory(_buffer, _ptr + offset.Bytes, _length - offset.Bytes);
    }
    public ref T As<T>() where T : unmanaged
    {
        if (sizeof(T) > _length) throw new InvalidOperationException($"{typeof(T).Name} does not fit in {_length} mapped bytes of {_buffer.Name}");
        return ref *(T*)_ptr;
    }
    public Span<T> AsSpan<T>() where T : unmanaged => new(_ptr, (int)(_length / sizeof(T)));
    public void Unmap() => _buffer.Mappings--;
}

public sealed class DescriptorSetLayoutEx : IDisposable
{
    public ref struct CreateInfo { public ReadOnlySpan<VkDescriptorSetLayoutBinding> Bindings; }
    public DescriptorSetLayoutEx(CreateInfo info)
    {
        Bindings = info.Bindings.ToArray();
        var counts = new Dictionary<VkDescriptorType, int>();
        foreach (var b in Bindings) counts[b.DescriptorType] = counts.GetValueOrDefault(b.DescriptorType) + b.DescriptorCount;
        Descriptors = counts;
    }
    public VkDescriptorSetLayout Handle { get; private set; } = new(Vk.NewHandle());
    public VkDescriptorSetLayoutBinding[] Bindings { get; }
    public IReadOnlyDictionary<VkDescriptorType, int> Descriptors { get; }
    public void Dispose() => Handle = default;
    public static implicit operator VkDescriptorSetLayout(DescriptorSetLayoutEx? layout) => layout?.Handle ?? default;
}

public sealed class DescriptorPoolEx : IDisposable
{
    public ref struct CreateInfo { public int MaxSets; public ReadOnlySpan<VkDescriptorPoolSize> PoolSizes; }
    public DescriptorPoolEx(CreateInfo info) { MaxSets = info.MaxSets; PoolSizes = info.PoolSizes.ToArray(); }
    public VkDescriptorPool Handle { get; private set; } = new(Vk.NewHandle());
    public int MaxSets { get; }
    public VkDescriptorPoolSize[] PoolSizes { get; }
    public readonly List<VkDescriptorSet> Sets = new();
    public void Dispose() { Handle = default; Sets.Clear(); }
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
    public static DescriptorPoolEx CreateDescriptorPool(this Device device, DescriptorPoolEx.CreateInfo info, VkAllocationCallbacks? allocator = null) => new(info);
    public static VkDescriptorSet AllocateDescriptorSet(this Device device, DescriptorPoolEx pool, DescriptorSetLayoutEx layout)
    {
        var set = new VkDescriptorSet(Vk.NewHandle());
        pool.Sets.Add(set);
        return set;
    }
}

public static class DeviceExtensions
{
    public static VkPipelineLayout CreatePipelineLayout(this Device device, ReadOnlySpan<VkDescriptorSetLayout> setLayouts,
        ReadOnlySpan<VkPushConstantRange> pushConstantRanges = default, VkAllocationCallbacks? allocator = null) => new(Vk.NewHandle());
}

public static class ShaderModuleExtensions
{
    public static VkShaderModule FromSpirv(this Device device, byte[] spirv, VkAllocationCallbacks? allocator = null)
    {
        if (spirv.Length < 20 || spirv.Length % 4 != 0 || BitConverter.ToUInt32(spirv, 0) != 0x07230203)
            throw new ArgumentException("not SPIR-V", nameof(spirv));
        var module = new VkShaderModule(Vk.NewHandle());
        device.ShaderModules[module] = spirv;
        return module;
    }
}

// Fixed pipeline states, each owned in native memory for the life of the process.
public static class Presets
{
    public static class ShaderStage
    {
        public static VkPipelineShaderStageCreateInfo Vertex(VkShaderModule module) => new() { Stage = VkShaderStageFlags.Vertex, Module = module };
        public static VkPipelineShaderStageCreateInfo Fragment(VkShaderModule module) => new() { Stage = VkShaderStageFlags.Fragment, Module = module };
        public static VkPipelineShaderStageCreateInfo Compute(VkShaderModule module) => new() { Stage = VkShaderStageFlags.Compute, Module = module };
    }
    public static class InputAssembly
    {
        public static readonly PtrOwner<VkPipelineInputAssemblyStateCreateInfo> TriangleList = new(new() { Topology = VkPrimitiveTopology.TriangleList });
        public static readonly PtrOwner<VkPipelineInputAssemblyStateCreateInfo> TriangleStrip = new(new() { Topology = VkPrimitiveTopology.TriangleStrip });
    }
    public static class Rasterization
    {
        public static class Fill
        {
            public static readonly PtrOwner<VkPipelineRasterizationStateCreateInfo> CullNone = new(new() { PolygonMode = VkPolygonMode.Fill, CullMode = VkCullModeFlags.None, LineWidth = 1 });
        }
    }
    public static class DepthStencil
    {
        public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> NoDepthTest = new(new() { DepthCompareOp = VkCompareOp.Always });
    }
    public static class BlendAttachment
    {
        const VkColorComponentFlags All = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A;
        public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendNone = new(new() { ColorWriteMask = All });
        public static readonly PtrOwner<VkPipelineColorBlendAttachmentState> BlendColorAlpha = new(new()
        {
            BlendEnable = true, SrcColorBlendFactor = VkBlendFactor.SrcAlpha, DstColorBlendFactor = VkBlendFactor.OneMinusSrcAlpha, ColorBlendOp = VkBlendOp.Add,
            SrcAlphaBlendFactor = VkBlendFactor.One, DstAlphaBlendFactor = VkBlendFactor.OneMinusSrcAlpha, AlphaBlendOp = VkBlendOp.Add, ColorWriteMask = All,
        });
    }
    public static unsafe class BlendState
    {
        public static readonly PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendNone = new(new() { AttachmentCount = 1, Attachments = BlendAttachment.BlendNone });
        public static readonly PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendColorAlpha = new(new() { AttachmentCount = 1, Attachments = BlendAttachment.BlendColorAlpha });
    }
}
