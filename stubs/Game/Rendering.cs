// Stand-in for the game's render targets, images, descriptor helpers, presets and assets (KSA, KSA.Rendering): images keep format, extent, samples and views.
using Brutal.ImGuiApi;
using Brutal.Memory;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA.Rendering;
using RenderCore.Mesh;

namespace KSA.Rendering
{
    public enum RenderImageKind { Color, Depth }
    public enum RenderImageViewMode { Complete, PerLayer }

    public struct RenderImageCreateInfo
    {
        public string Name;
        public MemoryAllocator Allocator;
        public Device Device;
        public int Width, Height, Depth, MipLevels, ArrayLayers;
        public VkFormat Format;
        public VkImageUsageFlags Usage;
        public RenderImageKind Kind;
        public RenderImageViewMode ViewMode;
        public VkSampleCountFlags Samples;
    }

    public sealed class RenderImage : IDisposable
    {
        public RenderImage(ref RenderImageCreateInfo info)
        {
            Name = info.Name;
            Format = info.Format;
            Usage = info.Usage;
            Kind = info.Kind;
            Samples = info.Samples;
            Extent = new VkExtent2D(info.Width, info.Height);
        }

        public string Name { get; }
        public VkFormat Format { get; }
        public VkImageUsageFlags Usage { get; }
        public RenderImageKind Kind { get; }
        public VkSampleCountFlags Samples { get; }
        public VkExtent2D Extent { get; }
        public int Width => Extent.Width;
        public int Height => Extent.Height;
        public VkImage Image { get; private set; } = new(Vk.NewHandle());
        public VkImageView ImageView { get; private set; } = new(Vk.NewHandle());
        public VkImageLayout Layout { get; set; }
        public void Dispose() { Image = default; ImageView = default; }
    }

    // A colour image (and a depth image unless the depth format is Undefined) rendered with dynamic rendering.
    public sealed unsafe class RenderTarget : IDisposable
    {
        private readonly PtrOwner<VkFormat> _colorFormat;
        private readonly PtrOwner<VkPipelineRenderingCreateInfo> _rendering;
        private readonly PtrOwner<VkPipelineMultisampleStateCreateInfo> _multisample;

        public RenderTarget(Core.Renderer renderer, string name, VkExtent2D extent, VkFormat colorFormat, VkFormat depthStencilFormat = VkFormat.D32Sfloat,
            int mipLevels = 1, VkSampleCountFlags samples = VkSampleCountFlags._1, bool sampled = true)
        {
            Name = name;
            Extent = extent;
            Samples = samples;
            var usage = sampled ? VkImageUsageFlags.Sampled : 0;
            ColorImage = Image(renderer, name + "_Color", colorFormat, RenderImageKind.Color, VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.Storage | usage, mipLevels);
            if (depthStencilFormat != VkFormat.Undefined)
                DepthImage = Image(renderer, name + "_Depth", depthStencilFormat, RenderImageKind.Depth, VkImageUsageFlags.DepthStencilAttachment | usage, 1);
            _colorFormat = new(colorFormat);
            _rendering = new(new()
            {
                ColorAttachmentCount = 1, ColorAttachmentFormats = _colorFormat, DepthAttachmentFormat = depthStencilFormat, StencilAttachmentFormat = VkFormat.Undefined
            });
            _multisample = new(new() { RasterizationSamples = samples });
        }

        public string Name { get; }
        public VkExtent2D Extent { get; }
        public VkSampleCountFlags Samples { get; }
        public RenderImage? ColorImage { get; private set; }
        public RenderImage? DepthImage { get; private set; }

        private RenderImage Image(Core.Renderer renderer, string name, VkFormat format, RenderImageKind kind, VkImageUsageFlags usage, int mipLevels)
        {
            var info = new RenderImageCreateInfo
            {
                Name = name, Allocator = renderer.Allocator, Device = renderer.Device, Width = Extent.Width, Height = Extent.Height, Depth = 1,
                MipLevels = mipLevels, ArrayLayers = 1, Format = format, Usage = usage, Kind = kind, ViewMode = RenderImageViewMode.Complete, Samples = Samples
            };
            return new RenderImage(ref info);
        }

        public void BeginRendering(CommandBuffer commandBuffer, VkClearValue colorClear, VkClearValue depthClear, VkAttachmentLoadOp colorLoadOp, VkAttachmentLoadOp depthLoadOp)
        {
            var color = new VkRenderingAttachmentInfo
            {
                ImageView = ColorImage?.ImageView ?? default, ImageLayout = VkImageLayout.ColorAttachmentOptimal, LoadOp = colorLoadOp, StoreOp = VkAttachmentStoreOp.Store
            };
            var info = new VkRenderingInfo { RenderArea = new VkRect2D(Extent), LayerCount = 1, ColorAttachmentCount = 1, ColorAttachments = &color };
            commandBuffer.BeginRendering(in info);
            if (DepthImage != null) commandBuffer.Record("DepthAttachment", DepthImage.ImageView, depthLoadOp);
        }

        public void EndRendering(CommandBuffer commandBuffer) => commandBuffer.EndRendering();

        public void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info)
        {
            info.Next = (VkPipelineRenderingCreateInfo*)_rendering;
            info.MultisampleState = _multisample;
        }

        public void Dispose()
        {
            ColorImage?.Dispose();
            DepthImage?.Dispose();
            ColorImage = DepthImage = null;
            _rendering.Dispose();
            _multisample.Dispose();
            _colorFormat.Dispose();
        }
    }

    public static class RenderImageEx
    {
        public static void ClearDepthImages(RenderTarget target, CommandBuffer commandBuffer)
        {
            if (target.DepthImage != null) commandBuffer.Record(nameof(ClearDepthImages), target.DepthImage.ImageView);
        }
    }

    public struct ImageBarrierInfo
    {
        public VkImageLayout NewLayout;
        public static class Presets
        {
            public static readonly ImageBarrierInfo DepthSampledReadVfc = new() { NewLayout = VkImageLayout.DepthStencilReadOnlyOptimal };
            public static readonly ImageBarrierInfo ColorSampledReadVfc = new() { NewLayout = VkImageLayout.ShaderReadOnlyOptimal };
            public static readonly ImageBarrierInfo ColorAttachmentWrite = new() { NewLayout = VkImageLayout.ColorAttachmentOptimal };
            public static readonly ImageBarrierInfo ColorStorageCompute = new() { NewLayout = VkImageLayout.General };
        }
    }

    public static class CommandBufferEx
    {
        public static void PipelineBarrier2(this CommandBuffer commandBuffer, RenderImage image, ImageBarrierInfo barrier, int baseLayer = 0, bool discard = false, bool track = true)
        {
            commandBuffer.Record(nameof(PipelineBarrier2), image.ImageView, barrier.NewLayout);
            if (track) image.Layout = barrier.NewLayout;
        }
    }

    public struct BindingCounts
    {
        public int CombinedImageSamplers, StorageImages, UniformBuffers, UniformDynamicBuffers, StorageBuffers;
    }

    // Bindings are numbered in the order: samplers, storage images, uniform, dynamic uniform, storage buffers.
    public static class Utils
    {
        public static int MinUniformBufferOffsetAlignment => 256;

        public static DescriptorSetLayoutEx BuildDescriptorSetLayout(Core.Renderer renderer, string name, BindingCounts counts, VkShaderStageFlags stages)
        {
            var bindings = new List<VkDescriptorSetLayoutBinding>();
            void Add(VkDescriptorType type, int count)
            {
                for (int i = 0; i < count; i++)
                    bindings.Add(new() { Binding = bindings.Count, DescriptorType = type, DescriptorCount = 1, StageFlags = stages });
            }
            Add(VkDescriptorType.CombinedImageSampler, counts.CombinedImageSamplers);
            Add(VkDescriptorType.StorageImage, counts.StorageImages);
            Add(VkDescriptorType.UniformBuffer, counts.UniformBuffers);
            Add(VkDescriptorType.UniformBufferDynamic, counts.UniformDynamicBuffers);
            Add(VkDescriptorType.StorageBuffer, counts.StorageBuffers);
            return renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings.ToArray() });
        }

        public static unsafe void WriteDescriptorSets(VkDescriptorSet set, ReadOnlySpan<VkDescriptorImageInfo> samplers, ReadOnlySpan<VkDescriptorImageInfo> storageImages,
            ReadOnlySpan<VkDescriptorBufferInfo> uniformBuffers, ReadOnlySpan<VkDescriptorBufferInfo> dynamicUniformBuffers,
            ReadOnlySpan<VkDescriptorBufferInfo> storageBuffers, Core.Renderer renderer)
        {
            int binding = 0;
            void Images(ReadOnlySpan<VkDescriptorImageInfo> infos, VkDescriptorType type)
            {
                foreach (var info in infos)
                {
                    var copy = info;
                    var write = new VkWriteDescriptorSet { DstSet = set, DstBinding = binding++, DescriptorCount = 1, DescriptorType = type, ImageInfo = &copy };
                    renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write));
                }
            }
            void Buffers(ReadOnlySpan<VkDescriptorBufferInfo> infos, VkDescriptorType type)
            {
                foreach (var info in infos)
                {
                    var copy = info;
                    var write = new VkWriteDescriptorSet { DstSet = set, DstBinding = binding++, DescriptorCount = 1, DescriptorType = type, BufferInfo = &copy };
                    renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write));
                }
            }
            Images(samplers, VkDescriptorType.CombinedImageSampler);
            Images(storageImages, VkDescriptorType.StorageImage);
            Buffers(uniformBuffers, VkDescriptorType.UniformBuffer);
            Buffers(dynamicUniformBuffers, VkDescriptorType.UniformBufferDynamic);
            Buffers(storageBuffers, VkDescriptorType.StorageBuffer);
        }
    }

    // Hands out one stable bindless index per body and map kind.
    public sealed class CelestialTextureStreamer
    {
        private readonly Dictionary<(StaticCelestial, bool), int> _handles = new();
        private int Handle(StaticCelestial body, bool normal) => _handles.TryGetValue((body, normal), out int h) ? h : _handles[(body, normal)] = 16 + _handles.Count;
        public int GetDiffuseHandle(StaticCelestial body) => Handle(body, false);
        public int GetNormalHandle(StaticCelestial body) => Handle(body, true);
    }
}

namespace KSA
{
    public static unsafe class RenderingPresets
    {
        public static class ReverseZDepthStencil
        {
            public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> NoDepthTest = new(new() { DepthCompareOp = VkCompareOp.Always });
            public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthTestNoWrite = new(new() { DepthTestEnable = true, DepthCompareOp = VkCompareOp.GreaterOrEqual });
            public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> DepthTestWrite = new(new() { DepthTestEnable = true, DepthWriteEnable = true, DepthCompareOp = VkCompareOp.GreaterOrEqual });
        }

        public static class BlendState
        {
            private static readonly PtrOwner<VkPipelineColorBlendAttachmentState> Additive = new(new()
            {
                BlendEnable = true, SrcColorBlendFactor = VkBlendFactor.One, DstColorBlendFactor = VkBlendFactor.One, ColorBlendOp = VkBlendOp.Add,
                SrcAlphaBlendFactor = VkBlendFactor.One, DstAlphaBlendFactor = VkBlendFactor.One, AlphaBlendOp = VkBlendOp.Add,
                ColorWriteMask = VkColorComponentFlags.R | VkColorComponentFlags.G | VkColorComponentFlags.B | VkColorComponentFlags.A
            });
            public static readonly PtrOwner<VkPipelineColorBlendStateCreateInfo> BlendAdditive = new(new() { AttachmentCount = 1, Attachments = Additive });
        }
    }

    // A bindless texture table: one set layout and set, plus the shared samplers.
    public sealed class GpuTextureSystem : IDisposable
    {
        private readonly DescriptorPoolEx _pool;

        public GpuTextureSystem(Core.Renderer renderer)
        {
            Layout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings = [new() { Binding = 0, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1024, StageFlags = VkShaderStageFlags.AllGraphics | VkShaderStageFlags.Compute }]
            });
            _pool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo { MaxSets = 1, PoolSizes = [new() { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1024 }] });
            DescriptorSet = renderer.Device.AllocateDescriptorSet(_pool, Layout);
        }

        public DescriptorSetLayoutEx Layout { get; }
        public VkDescriptorSet DescriptorSet { get; }
        public VkSampler SamplerRepeat { get; } = new(Vk.NewHandle());
        public void Dispose() { _pool.Dispose(); Layout.Dispose(); }
    }

    public sealed class UiCoverageMask : IDisposable
    {
        private readonly DescriptorPoolEx _pool;

        public UiCoverageMask(Core.Renderer renderer)
        {
            MaskSetLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings = [new() { Binding = 0, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1, StageFlags = VkShaderStageFlags.Compute }]
            });
            _pool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo { MaxSets = 1, PoolSizes = [new() { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1 }] });
            MaskSet = renderer.Device.AllocateDescriptorSet(_pool, MaskSetLayout);
        }

        public DescriptorSetLayoutEx MaskSetLayout { get; }
        public VkDescriptorSet MaskSet { get; }
        public void Dispose() { _pool.Dispose(); MaskSetLayout.Dispose(); }
    }

    public static class ImGuiBackend
    {
        public static ImGuiBackendVulkanImpl Vulkan { get; } = new();
    }

    public sealed class ShaderReference(string id) { public string Id { get; } = id; }
    public sealed class MeshReference(string id, SimpleVkMesh mesh) { public string Id { get; } = id; public SimpleVkMesh DeviceMesh { get; } = mesh; }
    public readonly record struct TextureData(bool IsCubemap);
    public sealed class TextureAsset(TextureData texture) { public TextureData Texture { get; } = texture; }

    public sealed class TextureReference(string id, RenderImage texture, TextureAsset asset, int bindlessHandle)
    {
        public static TextureReference? EmptyCubemap { get; internal set; }
        public string Id { get; } = id;
        public RenderImage? Texture { get; } = texture;
        public TextureAsset? TextureAsset { get; } = asset;
        public int BindlessHandle { get; } = bindlessHandle;
        public VkImageView ImageView => Texture?.ImageView ?? default;
    }

    // Assets of the loaded mods by id.
    public static class ModLibrary
    {
        private static readonly Dictionary<string, object> s_assets = new();
        public static T Get<T>(string id) where T : class
            => s_assets.TryGetValue(id, out var asset) && asset is T typed ? typed : throw new KeyNotFoundException($"no {typeof(T).Name} '{id}' loaded");
        public static void Add(string id, object asset) => s_assets[id] = asset;
        internal static void Clear() => s_assets.Clear();
    }
}

namespace KSA.Atmosphere.Rendering
{
    // Imported by the mod without naming a type from it.
    internal static class NamespaceAnchor { }
}

namespace KSA.Rendering.Water.Rendering
{
    // Imported by the mod without naming a type from it.
    internal static class NamespaceAnchor { }
}
