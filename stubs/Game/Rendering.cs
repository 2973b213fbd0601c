// Stand-in for the game's render targets, images, descriptor helpers, presets and assets (KSA, KSA.Rendering): images keep format, extent, samples and views.
using Brutal.ImGuiApi;
using Brutal.Memory;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA.Rendering;
using RenderCore.Mesh;

namespace KSA.Rendering
{
    public enum RenderImageKind { Color }
    public enum RenderImageViewMode { Complete }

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
            Format = info.Format;
            Samples = info.Samples;
            Extent = new VkExtent2D(info.Width, info.Height);
        }

        public VkFormat Format { get; }
        public VkSampleCountFlags Samples { get; }
        public VkExtent2D Extent { get; }
        public int Width => Extent.Width;
        public int Height => Extent.Height;
        public VkImageView ImageView { get; private set; } = new(Vk.NewHandle());
        public void Dispose() => ImageView = default;
    }

    // A colour image (and a depth image unless the depth format is Undefined) rendered with dynamic rendering.
    public sealed unsafe class RenderTarget : IDisposable
    {
        public RenderTarget(Core.Renderer renderer, string name, VkExtent2D extent, VkFormat colorFormat, VkFormat depthStencilFormat,
            int mipLevels = 1, VkSampleCountFlags samples = VkSampleCountFlags._1, bool sampled = true)
        {
            Extent = extent;
            Samples = samples;
            ColorImage = Image(colorFormat);
            if (depthStencilFormat != VkFormat.Undefined)
                DepthImage = Image(depthStencilFormat);
        }

        public VkExtent2D Extent { get; }
        public VkSampleCountFlags Samples { get; }
        public RenderImage? ColorImage { get; }
        public RenderImage? DepthImage { get; }

        private RenderImage Image(VkFormat format)
        {
            var info = new RenderImageCreateInfo { Width = Extent.Width, Height = Extent.Height, Format = format, Samples = Samples };
            return new RenderImage(ref info);
        }

        public void BeginRendering(CommandBuffer commandBuffer, VkClearValue colorClear, VkClearValue depthClear, VkAttachmentLoadOp colorLoadOp, VkAttachmentLoadOp depthLoadOp)
        {
            var color = new VkRenderingAttachmentInfo
            {
                ImageView = ColorImage!.ImageView, ImageLayout = VkImageLayout.ColorAttachmentOptimal, LoadOp = colorLoadOp, StoreOp = VkAttachmentStoreOp.Store
            };
            var info = new VkRenderingInfo { RenderArea = new VkRect2D(Extent), LayerCount = 1, ColorAttachmentCount = 1, ColorAttachments = &color };
            commandBuffer.BeginRendering(in info);
            if (DepthImage != null) commandBuffer.Record("DepthAttachment", DepthImage.ImageView, depthLoadOp);
        }

        public void EndRendering(CommandBuffer commandBuffer) => commandBuffer.EndRendering();

        // The stand-in device reads no pipeline create info, so the target's formats and samples are not chained in.
        public void SetupGraphicsPipeline(ref VkGraphicsPipelineCreateInfo info) { }

        public void Dispose()
        {
            ColorImage?.Dispose();
            DepthImage?.Dispose();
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
            => commandBuffer.Record(nameof(PipelineBarrier2), image.ImageView, barrier.NewLayout);
    }

    public struct BindingCounts
    {
        public int UniformDynamicBuffers;
    }

    // Bindings are numbered from 0; dynamic uniform buffers are the one kind the mod asks for.
    public static class Utils
    {
        public static int MinUniformBufferOffsetAlignment => 256;

        public static DescriptorSetLayoutEx BuildDescriptorSetLayout(Core.Renderer renderer, string name, BindingCounts counts, VkShaderStageFlags stages)
        {
            var bindings = new VkDescriptorSetLayoutBinding[counts.UniformDynamicBuffers];
            for (int i = 0; i < bindings.Length; i++)
                bindings[i] = new() { Binding = i, DescriptorType = VkDescriptorType.UniformBufferDynamic, DescriptorCount = 1, StageFlags = stages };
            return renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings });
        }

        // Descriptor writes would reach only the device, which keeps none.
        public static void WriteDescriptorSets(VkDescriptorSet set, ReadOnlySpan<VkDescriptorImageInfo> samplers, ReadOnlySpan<VkDescriptorImageInfo> storageImages,
            ReadOnlySpan<VkDescriptorBufferInfo> uniformBuffers, ReadOnlySpan<VkDescriptorBufferInfo> dynamicUniformBuffers,
            ReadOnlySpan<VkDescriptorBufferInfo> storageBuffers, Core.Renderer renderer) { }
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
            public static readonly PtrOwner<VkPipelineDepthStencilStateCreateInfo> NoDepthTest = Presets.DepthStencil.NoDepthTest;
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

    // One set whose binding 0 holds count combined image samplers, from a pool of its own.
    internal static class SamplerSet
    {
        internal static (DescriptorSetLayoutEx, VkDescriptorSet) Create(Core.Renderer renderer, int count, VkShaderStageFlags stages)
        {
            var layout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings = [new() { Binding = 0, DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = count, StageFlags = stages }]
            });
            return (layout, renderer.Device.AllocateDescriptorSet(renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo { MaxSets = 1 }), layout));
        }
    }

    // A bindless texture table: one set layout and set, plus the shared samplers.
    public sealed class GpuTextureSystem
    {
        public GpuTextureSystem(Core.Renderer renderer) => (Layout, DescriptorSet) = SamplerSet.Create(renderer, 1024, VkShaderStageFlags.AllGraphics | VkShaderStageFlags.Compute);

        public DescriptorSetLayoutEx Layout { get; }
        public VkDescriptorSet DescriptorSet { get; }
        public VkSampler SamplerRepeat { get; } = new(Vk.NewHandle());
    }

    public sealed class UiCoverageMask
    {
        public UiCoverageMask(Core.Renderer renderer) => (MaskSetLayout, MaskSet) = SamplerSet.Create(renderer, 1, VkShaderStageFlags.Compute);

        public DescriptorSetLayoutEx MaskSetLayout { get; }
        public VkDescriptorSet MaskSet { get; }
    }

    public static class ImGuiBackend
    {
        public static ImGuiBackendVulkanImpl Vulkan { get; } = new();
    }

    public sealed class ShaderReference { }
    public sealed class MeshReference(SimpleVkMesh mesh) { public SimpleVkMesh DeviceMesh { get; } = mesh; }
    public readonly record struct TextureData(bool IsCubemap);
    public sealed class TextureAsset(TextureData texture) { public TextureData Texture { get; } = texture; }

    public sealed class TextureReference(RenderImage texture, TextureAsset asset, int bindlessHandle)
    {
        public static TextureReference? EmptyCubemap { get; internal set; }
        public RenderImage? Texture { get; } = texture;
        public TextureAsset? TextureAsset { get; } = asset;
        public int BindlessHandle { get; } = bindlessHandle;
        public VkImageView ImageView => Texture!.ImageView;
    }

    // Assets of the loaded mods by id.
    public static class ModLibrary
    {
        private static readonly Dictionary<string, object> s_assets = new();
        public static T Get<T>(string id) where T : class => (T)s_assets[id];
        public static void Add(string id, object asset) => s_assets[id] = asset;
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
