/*
 * Renders a glow and flare effect for the primary light on top of the main viewport's scene, using
 * one scene color/depth target it borrows and does not own. A fullscreen graphics pipeline writes
 * two private images (glow and occlusion). A blur compute pipeline reads those images with scene
 * depth and writes a third private image. A merge compute pipeline then blends that result back
 * into the scene color image in place. The constructor builds every GPU object once and binds the
 * shared flare uniform buffer. Prepare must succeed before each use: it re-checks the borrowed
 * target, stores the per-frame descriptor sets and push data, and rewrites the image descriptors.
 * Dispose releases only what the pass created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Brutal;
using Brutal.Numerics;
using Brutal.Pointers.Extensions;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSA.Rendering;
using Core;
using KSAProgram = KSA.Program;

namespace KSARS.Visuals;

/// <summary>Primary-light glow+flare post pass: a graphics pipeline writing glow and occlusion
/// targets, compute pipelines that blur them and merge the result into the borrowed scene color
/// target, sharing one <see cref="AtlasMainPass"/> snapshot.</summary>
internal sealed partial class SolarGlowFlarePass : IDisposable
{
    /// <summary>
    /// Thrown by Prepare when the borrowed target or the MSAA color target no longer matches what
    /// the pass was built for. It derives from InvalidOperationException, so callers can tell this
    /// case apart from other unsupported states and still catch both.
    /// </summary>
    internal sealed class RendererTargetChangedException : InvalidOperationException
    {
        internal RendererTargetChangedException(string message) : base(message) { }
    }

    // SceneColor linear HDR format: ImageFormat = R16G16B16A16Sfloat = VkFormat 97.
    private const VkFormat ImageFormat = VkFormat.R16G16B16A16Sfloat;
    private const int LocalSize = 8;

    /// <summary>
    /// Draws one oversized triangle with no vertex buffer. Vertex indices 0, 1 and 2 give pos
    /// (0,0), (2,0) and (0,2), so the clip positions are (-1,-1), (3,-1) and (-1,3). That covers
    /// the whole screen, and outUv runs from 0 to 1 across the visible area.
    /// </summary>
    private const string FullscreenVertexSource =
        "#version 450\nlayout(location = 0) out vec2 outUv;\nvoid main()\n{\n    vec2 pos = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);\n    outUv = pos;\n    gl_Position = vec4(pos * 2.0 - 1.0, 0.0, 1.0);\n}";

    private readonly Renderer _renderer;
    /// <summary>
    /// Not owned by the pass. Dispose never releases it, and Prepare only accepts this exact
    /// instance.
    /// </summary>
    private readonly RenderTarget _borrowedTarget;
    private readonly AtlasMainPass _atlas;
    /// <summary>
    /// Taken from the borrowed scene color at construction. All three owned images are this size,
    /// and Prepare rejects a live target of any other size.
    /// </summary>
    private readonly VkExtent2D _extent;
    private readonly VkFormat _sceneColorFormat;

    private readonly VkShaderModule _vertexModule;
    private readonly VkShaderModule _fragmentModule;
    private readonly VkShaderModule _blurModule;
    private readonly VkShaderModule _mergeModule;

    /// <summary>
    /// The numeric suffix is the descriptor set index these layouts occupy in their pipeline
    /// layouts.
    /// </summary>
    private readonly DescriptorSetLayoutEx _graphicsSet2Layout;
    private readonly DescriptorSetLayoutEx _emptySetLayout;
    private readonly DescriptorSetLayoutEx _blurSet2Layout;
    private readonly DescriptorSetLayoutEx _flareSetLayout;
    private readonly DescriptorSetLayoutEx _mergeSet2Layout;
    private readonly DescriptorPoolEx _pool;
    private readonly VkDescriptorSet _graphicsSet2;
    private readonly VkDescriptorSet _blurSet2;
    private readonly VkDescriptorSet _flareSet;
    private readonly VkDescriptorSet _mergeSet2;

    private readonly VkPipelineLayout _graphicsLayout;
    private readonly VkPipelineLayout _blurLayout;
    private readonly VkPipelineLayout _mergeLayout;
    private readonly VkPipeline _graphicsPipeline;
    private readonly VkPipeline _blurPipeline;
    private readonly VkPipeline _mergePipeline;

    /// <summary>
    /// Glow and occlusion are the graphics pass's two color attachments and are sampled by blur.
    /// The blur image is written by blur as a storage image and sampled by merge.
    /// </summary>
    private readonly RenderImage _glowImage;
    private readonly RenderImage _occlusionImage;
    private readonly RenderImage _blurImage;

    /// <summary>
    /// Host-visible and coherent, and mapped for the pass's lifetime. Prepare can therefore store
    /// flare data with a plain write and no explicit flush.
    /// </summary>
    private readonly BufferEx _flareBuffer;
    private bool _disposed;
    /// <summary>
    /// Cleared at the start of each Prepare and set only at its end, so a Prepare that throws
    /// leaves it false.
    /// </summary>
    private bool _prepared;
    private bool _flareMapped;

    private bool _renderingActive;
    private bool _recordingFailed;
    /// <summary>
    /// Per-frame state from here down is replaced by each successful Prepare.
    /// </summary>
    private MappedMemory _flareMap;
    private RenderImage _sceneColor;
    private RenderImage _sceneDepth;
    private RenderImage _mainColor;
    private VkDescriptorSet _globalSet;
    private VkDescriptorSet _textureSet;
    private VkDescriptorSet _uiSet;
    private VkDescriptorSet _atlasSet;
    private GlarePushGpu _push;

    /// <summary>
    /// Its size defines the push constant range of all three pipelines. Adding or reordering fields
    /// changes that range, and it must stay in step with the push block the shaders declare.
    /// </summary>
    internal struct GlarePushGpu
    {
        internal float4 ObserverUq;
        internal float4 SolarRest;
        internal int4 Info;
        internal float4 GlareScale;
    }

    /// <summary>
    /// Maps the GLSL image format qualifier given for the main color to a Vulkan format. For
    /// example, "rgba16f" maps to R16G16B16A16Sfloat, the same format the owned images use. Any
    /// other string throws, so construction stops before any GPU object is created.
    /// </summary>
    private static VkFormat SceneFormatFromGlsl(string glsl)
    {
        return glsl switch
        {
            "r11f_g11f_b10f" => VkFormat.B10G11R11UfloatPack32,
            "rgba16f" => VkFormat.R16G16B16A16Sfloat,
            "rgba32f" => VkFormat.R32G32B32A32Sfloat,
            _ => throw new InvalidOperationException("solar glare pass unsupported: MAIN_COLOR_FORMAT '" + glsl + "' has no VkFormat mapping"),
        };
    }

    /// <summary>
    /// Either lookup may yield null if the member is absent; GetTransparenciesMsaaColorTarget then
    /// tries the other path or returns null.
    /// </summary>
    private static readonly MethodInfo s_programMsaaColorTargetGetter = typeof(KSA.Program).GetMethod("GetTransparenciesMsaaColorTarget", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private static readonly FieldInfo s_programMsaaResolveField = typeof(KSA.Program).GetField("_transparenciesMsaaResolve", BindingFlags.Instance | BindingFlags.NonPublic);

    internal unsafe SolarGlowFlarePass(Renderer renderer, RenderTarget borrowedTarget, AtlasMainPass atlas, SolarGlowShaderSources sources)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(borrowedTarget);
        ArgumentNullException.ThrowIfNull(atlas);
        ArgumentNullException.ThrowIfNull(sources);

        // All validation happens before the try block, so a mismatch throws with nothing yet
        // allocated and nothing to release.
        var sceneFormat = SceneFormatFromGlsl(sources.MainColorFormatGlsl);
        var scene = borrowedTarget.ColorImage;
        // The scene image must be single-sampled in the expected format and must have a depth
        // image. Merge binds it as a storage image, and depth is sampled by all three pipelines.
        if (scene == null || scene.Format != sceneFormat || scene.Samples != VkSampleCountFlags._1 || borrowedTarget.DepthImage == null)
        {
            throw new InvalidOperationException("solar glare pass unsupported: borrowed scene target signature mismatched");
        }

        _renderer = renderer;
        _borrowedTarget = borrowedTarget;
        _atlas = atlas;
        _sceneColorFormat = sceneFormat;
        _extent = new VkExtent2D(scene.Extent.Width, scene.Extent.Height);

        // If any step below throws, Dispose releases whatever was created so far. Its null checks
        // skip handles that were never assigned, and the original exception is then rethrown.
        try
        {
            _vertexModule = ShaderCompileUtil.CompileModule(renderer, FullscreenVertexSource, "GlslVertexShader", "SolarGlare.vert");
            _fragmentModule = ShaderCompileUtil.CompileModule(renderer, sources.FragmentSource, "GlslFragmentShader", "SolarGlare.frag");
            _blurModule = ShaderCompileUtil.CompileModule(renderer, sources.BlurSource, "GlslComputeShader", "SolarGlareBlur.comp");
            _mergeModule = ShaderCompileUtil.CompileModule(renderer, sources.MergeSource, "GlslComputeShader", "SolarGlareMerge.comp");

            _flareBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "KSARS_SolarGlare_FlareData",
                BufferUsage = VkBufferUsageFlags.UniformBuffer,
                BufferSize = ByteSize.Of<SunFlareData>(),
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
            });
            _flareMap = _flareBuffer.Map();
            // Set only after Map returns, so it is true only when a mapping actually exists.
            _flareMapped = true;

            _glowImage = CreateOwnedImage("KSARS_SolarGlare_Glow", VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.Sampled);
            _occlusionImage = CreateOwnedImage("KSARS_SolarGlare_Occlusion", VkImageUsageFlags.ColorAttachment | VkImageUsageFlags.Sampled);
            _blurImage = CreateOwnedImage("KSARS_SolarGlare_Blur", VkImageUsageFlags.Sampled | VkImageUsageFlags.Storage);

            // Graphics set 2: binding 0 is scene depth, binding 1 is the flare uniform and binding
            // 2 is the main color. All are used by the fragment stage.
            _graphicsSet2Layout = CreateSetLayout(
                Bind(0, VkDescriptorType.CombinedImageSampler, VkShaderStageFlags.Fragment),
                Bind(1, VkDescriptorType.UniformBuffer, VkShaderStageFlags.Fragment),
                Bind(2, VkDescriptorType.CombinedImageSampler, VkShaderStageFlags.Fragment));
            // Has no bindings. It fills set index 3 in the graphics layout so the atlas stays at
            // set 4, matching the blur layout's numbering.
            _emptySetLayout = CreateSetLayout();
            // Blur set 2: binding 0 is the blur output storage image, then depth, glow and
            // occlusion as sampled inputs.
            _blurSet2Layout = CreateSetLayout(
                Bind(0, VkDescriptorType.StorageImage, VkShaderStageFlags.Compute),
                Bind(1, VkDescriptorType.CombinedImageSampler, VkShaderStageFlags.Compute),
                Bind(2, VkDescriptorType.CombinedImageSampler, VkShaderStageFlags.Compute),
                Bind(3, VkDescriptorType.CombinedImageSampler, VkShaderStageFlags.Compute));
            _flareSetLayout = CreateSetLayout(
                Bind(0, VkDescriptorType.UniformBuffer, VkShaderStageFlags.Compute));
            // Merge set 2: binding 0 is the scene color as a storage image, then depth and the
            // blurred result as sampled inputs.
            _mergeSet2Layout = CreateSetLayout(
                Bind(0, VkDescriptorType.StorageImage, VkShaderStageFlags.Compute),
                Bind(1, VkDescriptorType.CombinedImageSampler, VkShaderStageFlags.Compute),
                Bind(2, VkDescriptorType.CombinedImageSampler, VkShaderStageFlags.Compute));

            // Holds exactly the four sets allocated below, one per layout. The uniform buffer and
            // storage image counts equal the two bindings of each type those layouts declare.
            _pool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = 4,
                PoolSizes = new VkDescriptorPoolSize[]
                {
                    new() { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 9 },
                    new() { Type = VkDescriptorType.UniformBuffer, DescriptorCount = 2 },
                    new() { Type = VkDescriptorType.StorageImage, DescriptorCount = 2 },
                },
            });
            _graphicsSet2 = renderer.Device.AllocateDescriptorSet(_pool, _graphicsSet2Layout);
            _blurSet2 = renderer.Device.AllocateDescriptorSet(_pool, _blurSet2Layout);
            _flareSet = renderer.Device.AllocateDescriptorSet(_pool, _flareSetLayout);
            _mergeSet2 = renderer.Device.AllocateDescriptorSet(_pool, _mergeSet2Layout);

            // Checked before any pipeline layout is built, because the graphics and blur layouts
            // both place the atlas layout at set 4.
            var atlasLayout = atlas.AtlasSetLayout ?? throw new InvalidOperationException("solar glare pass unsupported: atlas descriptor set layout unavailable");
            _graphicsLayout = renderer.Device.CreatePipelineLayout(stackalloc VkDescriptorSetLayout[]
            {
                GlobalShaderBindings.DescriptorSetLayout,
                KSAProgram.Instance.TextureSystem.Layout,
                _graphicsSet2Layout,
                _emptySetLayout,
                atlasLayout,
            }, PushRanges(VkShaderStageFlags.Fragment), null);
            // Blur has six sets: the flare uniform at set 3, the atlas at set 4 and the UI
            // coverage mask at set 5. Merge puts the mask at set 3 instead.
            _blurLayout = renderer.Device.CreatePipelineLayout(stackalloc VkDescriptorSetLayout[]
            {
                GlobalShaderBindings.DescriptorSetLayout,
                KSAProgram.Instance.TextureSystem.Layout,
                _blurSet2Layout,
                _flareSetLayout,
                atlasLayout,
                KSAProgram.Instance.UiCoverageMask.MaskSetLayout,
            }, PushRanges(VkShaderStageFlags.Compute), null);
            _mergeLayout = renderer.Device.CreatePipelineLayout(stackalloc VkDescriptorSetLayout[]
            {
                GlobalShaderBindings.DescriptorSetLayout,
                KSAProgram.Instance.TextureSystem.Layout,
                _mergeSet2Layout,
                KSAProgram.Instance.UiCoverageMask.MaskSetLayout,
            }, PushRanges(VkShaderStageFlags.Compute), null);

            _graphicsPipeline = BuildGraphicsPipeline();
            _blurPipeline = CreateComputePipeline(_blurLayout, _blurModule, "SolarGlareBlur");
            _mergePipeline = CreateComputePipeline(_mergeLayout, _mergeModule, "SolarGlareMerge");

            // The buffer never changes, only its contents, so both descriptors that reference it
            // are written once here rather than in Prepare.
            var flareInfo = new VkDescriptorBufferInfo { Buffer = _flareBuffer.VkBuffer, Offset = ByteSize.Zero, Range = ByteSize.Of<SunFlareData>() };
            WriteBufferDescriptor(_graphicsSet2, 1, flareInfo);
            WriteBufferDescriptor(_flareSet, 0, flareInfo);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a single, non-array binding visible to the given stages.
    /// </summary>
    private static VkDescriptorSetLayoutBinding Bind(int binding, VkDescriptorType type, VkShaderStageFlags stages) =>
        new()
        {
            Binding = binding,
            DescriptorType = type,
            DescriptorCount = 1,
            StageFlags = stages,
        };

    /// <summary>
    /// One range from offset 0 covering the whole push struct. The graphics pipeline exposes it
    /// only to the fragment stage, since the vertex shader reads no push data.
    /// </summary>
    private static ReadOnlySpan<VkPushConstantRange> PushRanges(VkShaderStageFlags stages)
    {
        return new VkPushConstantRange[] { new() { StageFlags = stages, Offset = ByteSize.Zero, Size = ByteSize.Of<GlarePushGpu>() } };
    }

    internal AtlasMainPass Atlas => _atlas;

    private DescriptorSetLayoutEx CreateSetLayout(params VkDescriptorSetLayoutBinding[] bindings)
    {
        var info = new DescriptorSetLayoutEx.CreateInfo { Bindings = bindings };
        return _renderer.Device.CreateDescriptorSetLayout(info);
    }

    /// <summary>
    /// Owned images are single-sampled, single-mip and single-layer, in ImageFormat, at the scene
    /// extent. They are reused every frame and released in Dispose.
    /// </summary>
    private RenderImage CreateOwnedImage(string name, VkImageUsageFlags usage)
    {
        var info = new RenderImageCreateInfo
        {
            Name = name,
            Allocator = _renderer.Allocator,
            Device = _renderer.Device,
            Width = _extent.Width,
            Height = _extent.Height,
            Depth = 1,
            Format = ImageFormat,
            Usage = usage,
            MipLevels = 1,
            ArrayLayers = 1,
            Kind = RenderImageKind.Color,
            ViewMode = RenderImageViewMode.Complete,
            Samples = VkSampleCountFlags._1,
        };
        return new RenderImage(ref info);
    }

    /// <summary>
    /// Uses dynamic rendering: the attachment formats are chained through Next instead of a render
    /// pass. They must equal the glow and occlusion image formats, both ImageFormat. The stackalloc
    /// spans stay valid until this method returns, which covers the create call that reads their
    /// pointers.
    /// </summary>
    private unsafe VkPipeline BuildGraphicsPipeline()
    {
        Span<VkPipelineShaderStageCreateInfo> stages = stackalloc VkPipelineShaderStageCreateInfo[]
        {
            Presets.ShaderStage.Vertex(_vertexModule),
            Presets.ShaderStage.Fragment(_fragmentModule),
        };
        // One entry per color attachment, glow then occlusion. Both overwrite the attachment
        // without blending.
        Span<VkPipelineColorBlendAttachmentState> attachments = stackalloc VkPipelineColorBlendAttachmentState[]
        {
            Presets.BlendAttachment.BlendNone.Value,
            Presets.BlendAttachment.BlendNone.Value,
        };
        var colorBlend = new VkPipelineColorBlendStateCreateInfo
        {
            AttachmentCount = 2,
            Attachments = attachments.AsPointer(),
        };
        var multisample = new VkPipelineMultisampleStateCreateInfo { RasterizationSamples = VkSampleCountFlags._1 };
        Span<VkFormat> colorFormats = stackalloc VkFormat[] { ImageFormat, ImageFormat };
        var renderingInfo = new VkPipelineRenderingCreateInfo
        {
            ColorAttachmentCount = 2,
            ColorAttachmentFormats = colorFormats.AsPointer(),
            DepthAttachmentFormat = VkFormat.Undefined,
            StencilAttachmentFormat = VkFormat.Undefined,
        };
        var info = new VkGraphicsPipelineCreateInfo
        {
            Layout = _graphicsLayout,
            Next = &renderingInfo,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            DynamicState = _renderer.DynamicStateInfo,
            ViewportState = _renderer.ViewportState,
            VertexInputState = new VertexInput(0, 0),
            InputAssemblyState = Presets.InputAssembly.TriangleList,
            RasterizationState = Presets.Rasterization.Fill.CullNone,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.NoDepthTest,
            MultisampleState = &multisample,
            ColorBlendState = &colorBlend,
        };
        return _renderer.Device.CreateGraphicsPipeline(PipelineCaches.Shared, info, null);
    }

    private VkPipeline CreateComputePipeline(VkPipelineLayout layout, VkShaderModule module, string name)
    {
        var info = new VkComputePipelineCreateInfo
        {
            Layout = layout,
            Stage = Presets.ShaderStage.Compute(module),
        };
        Span<VkPipeline> pipes = stackalloc VkPipeline[1];
        var result = _renderer.Device.CreateComputePipelines(PipelineCaches.Shared, new ReadOnlySpan<VkComputePipelineCreateInfo>(in info), null, pipes);
        // Both a non-success result and a null handle count as failure, so a bad pipeline never
        // reaches the pass.
        if (result != VkResult.Success || pipes[0].IsNull())
        {
            throw new InvalidOperationException($"solar glare pass unsupported: {name} compute pipeline creation failed (VkResult {result})");
        }

        return pipes[0];
    }

    private unsafe void WriteBufferDescriptor(VkDescriptorSet set, int binding, in VkDescriptorBufferInfo info)
    {
        // Pins the caller's struct so its address stays valid while UpdateDescriptorSets reads it.
        // This writer always writes the UniformBuffer type.
        fixed (VkDescriptorBufferInfo* bufferInfo = &info)
        {
            var write = new VkWriteDescriptorSet
            {
                DescriptorType = VkDescriptorType.UniformBuffer,
                DescriptorCount = 1,
                DstBinding = binding,
                DstSet = set,
                BufferInfo = bufferInfo,
            };
            _renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write), default(ReadOnlySpan<VkCopyDescriptorSet>));
        }
    }

    /// <summary>
    /// Same pattern as WriteBufferDescriptor, but the caller chooses the descriptor type, so
    /// storage and sampled images share one writer.
    /// </summary>
    private unsafe void WriteImageDescriptor(VkDescriptorSet set, int binding, VkDescriptorType type, in VkDescriptorImageInfo info)
    {
        fixed (VkDescriptorImageInfo* imageInfo = &info)
        {
            var write = new VkWriteDescriptorSet
            {
                DescriptorType = type,
                DescriptorCount = 1,
                DstBinding = binding,
                DstSet = set,
                ImageInfo = imageInfo,
            };
            _renderer.Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write), default(ReadOnlySpan<VkCopyDescriptorSet>));
        }
    }

    internal bool Prepared => _prepared;

    /// <summary>
    /// False once recording has failed; nothing else shown here changes that flag.
    /// </summary>
    internal bool RecordingRecovered => !_recordingFailed;

    /// <summary>
    /// Validates the live targets, stores the frame's descriptor sets and push data, uploads flare
    /// data, and rewrites every image descriptor. If any check throws, _prepared stays false.
    /// </summary>
    internal void Prepare(IViewport viewport, RenderTarget sceneTarget, in SunFlareData flareData, in GlarePushGpu push)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SolarGlowFlarePass));
        }
        _prepared = false;

        if (!ReferenceEquals(viewport, KSAProgram.MainViewport))
        {
            throw new InvalidOperationException("solar glare pass unsupported: prepare is main-viewport only");
        }

        var liveColor = sceneTarget?.ColorImage;
        var liveDepth = sceneTarget?.DepthImage;
        // The target must be the same instance seen at construction, still single-sampled in the
        // same format and size, and must still have depth. A resize or a swapped target throws
        // RendererTargetChangedException.
        if (!ReferenceEquals(sceneTarget, _borrowedTarget)
            || liveColor == null || liveColor.Format != _sceneColorFormat
            || liveColor.Samples != VkSampleCountFlags._1
            || liveColor.Extent.Width != _extent.Width || liveColor.Extent.Height != _extent.Height
            || liveDepth == null)
        {
            throw new RendererTargetChangedException("solar glare pass unsupported: borrowed scene target signature changed");
        }

        var mainColor = liveColor;
        // With MSAA on, the graphics pass samples the transparencies MSAA color target when one
        // can be found. If none is found it falls back to the live scene color. Merge always
        // writes the live scene color.
        if (GameSettings.GetSampleCount() != VkSampleCountFlags._1)
        {
            var msaaColor = GetTransparenciesMsaaColorTarget()?.ColorImage;
            if (msaaColor != null)
            {
                if (msaaColor.Format != _sceneColorFormat
                    || msaaColor.Width != _extent.Width || msaaColor.Height != _extent.Height)
                {
                    throw new RendererTargetChangedException("solar glare pass unsupported: transparencies MSAA color signature changed");
                }

                mainColor = msaaColor;
            }
        }

        // Only the set is needed here; the second out value is discarded.
        if (!_atlas.TryGetAtlasBinding(out var atlasSet, out _))
        {
            throw new InvalidOperationException("solar glare pass unsupported: atlas descriptor set unavailable");
        }

        _globalSet = GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot);
        _textureSet = KSAProgram.Instance.TextureSystem.DescriptorSet;
        _uiSet = KSAProgram.Instance.UiCoverageMask.MaskSet;
        _atlasSet = atlasSet;
        _sceneColor = liveColor;
        _sceneDepth = liveDepth;
        _mainColor = mainColor;
        _push = push;

        // Written through the persistent mapping. Because the memory is coherent, the GPU sees it
        // without a flush.
        _flareMap.Offset(ByteSize.Zero).As<SunFlareData>() = flareData;

        // The depth info is shared by graphics, blur and merge. It expects depth in the read-only
        // depth layout when the pass runs.
        var depthInfo = new VkDescriptorImageInfo
        {
            Sampler = KSAProgram.PointClampedSampler,
            ImageView = liveDepth.ImageView,
            ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal,
        };
        var mainInfo = new VkDescriptorImageInfo
        {
            Sampler = KSAProgram.LinearClampedSampler,
            ImageView = mainColor.ImageView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };
        WriteImageDescriptor(_graphicsSet2, 0, VkDescriptorType.CombinedImageSampler, depthInfo);
        WriteImageDescriptor(_graphicsSet2, 2, VkDescriptorType.CombinedImageSampler, mainInfo);

        // Storage images are bound in the General layout with no sampler. Sampled images expect
        // ShaderReadOnlyOptimal, so each image must be in the matching layout when its pipeline
        // runs.
        var blurStorageInfo = new VkDescriptorImageInfo { ImageView = _blurImage.ImageView, ImageLayout = VkImageLayout.General };
        var glowSampledInfo = new VkDescriptorImageInfo
        {
            Sampler = KSAProgram.LinearClampedSampler,
            ImageView = _glowImage.ImageView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };
        var occSampledInfo = new VkDescriptorImageInfo
        {
            Sampler = KSAProgram.LinearClampedSampler,
            ImageView = _occlusionImage.ImageView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };
        WriteImageDescriptor(_blurSet2, 0, VkDescriptorType.StorageImage, blurStorageInfo);
        WriteImageDescriptor(_blurSet2, 1, VkDescriptorType.CombinedImageSampler, depthInfo);
        WriteImageDescriptor(_blurSet2, 2, VkDescriptorType.CombinedImageSampler, glowSampledInfo);
        WriteImageDescriptor(_blurSet2, 3, VkDescriptorType.CombinedImageSampler, occSampledInfo);

        // Merge writes back into the borrowed scene color in place, not into an owned image.
        var mergeStorageInfo = new VkDescriptorImageInfo { ImageView = liveColor.ImageView, ImageLayout = VkImageLayout.General };
        var mergeBlurSampledInfo = new VkDescriptorImageInfo
        {
            Sampler = KSAProgram.LinearClampedSampler,
            ImageView = _blurImage.ImageView,
            ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
        };
        WriteImageDescriptor(_mergeSet2, 0, VkDescriptorType.StorageImage, mergeStorageInfo);
        WriteImageDescriptor(_mergeSet2, 1, VkDescriptorType.CombinedImageSampler, depthInfo);
        WriteImageDescriptor(_mergeSet2, 2, VkDescriptorType.CombinedImageSampler, mergeBlurSampledInfo);

        _prepared = true;
    }

    /// <summary>
    /// Tries a method on the program object first. If it is absent, it reads a private field and
    /// calls a method of that name on the field's object. It returns null if either lookup fails or
    /// the result is not a RenderTarget.
    /// </summary>
    private static RenderTarget GetTransparenciesMsaaColorTarget()
    {
        var program = KSAProgram.Instance;
        var getter = s_programMsaaColorTargetGetter;
        if (getter != null)
        {
            return getter.Invoke(program, null) as RenderTarget;
        }

        var resolver = s_programMsaaResolveField?.GetValue(program);
        var method = resolver?.GetType().GetMethod("GetTransparenciesMsaaColorTarget", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        return method?.Invoke(resolver, null) as RenderTarget;
    }

    /// <summary>
    /// Safe to call more than once, and called from the constructor on partial construction. Each
    /// release has its own try, so one failure does not skip the rest. Pipelines go before their
    /// layouts and modules, and the pool goes before the set layouts. Every failure is collected
    /// into one AggregateException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var failures = new List<Exception>();
        foreach (var release in new Action[]
        {
            () => { if (_graphicsPipeline.IsNotNull()) _renderer.Device.DestroyPipeline(_graphicsPipeline, null); },
            () => { if (_blurPipeline.IsNotNull()) _renderer.Device.DestroyPipeline(_blurPipeline, null); },
            () => { if (_mergePipeline.IsNotNull()) _renderer.Device.DestroyPipeline(_mergePipeline, null); },
            () => { if (_graphicsLayout.IsNotNull()) _renderer.Device.DestroyPipelineLayout(_graphicsLayout, null); },
            () => { if (_blurLayout.IsNotNull()) _renderer.Device.DestroyPipelineLayout(_blurLayout, null); },
            () => { if (_mergeLayout.IsNotNull()) _renderer.Device.DestroyPipelineLayout(_mergeLayout, null); },
            () => { if (_vertexModule.IsNotNull()) _renderer.Device.DestroyShaderModule(_vertexModule, null); },
            () => { if (_fragmentModule.IsNotNull()) _renderer.Device.DestroyShaderModule(_fragmentModule, null); },
            () => { if (_blurModule.IsNotNull()) _renderer.Device.DestroyShaderModule(_blurModule, null); },
            () => { if (_mergeModule.IsNotNull()) _renderer.Device.DestroyShaderModule(_mergeModule, null); },
            () => _glowImage?.Dispose(),
            () => _occlusionImage?.Dispose(),
            () => _blurImage?.Dispose(),
            ReleaseFlareBuffer,
            () => _pool?.Dispose(),
            () => _graphicsSet2Layout?.Dispose(),
            () => _emptySetLayout?.Dispose(),
            () => _blurSet2Layout?.Dispose(),
            () => _flareSetLayout?.Dispose(),
            () => _mergeSet2Layout?.Dispose(),
        })
        {
            // The borrowed target, atlas and engine-owned descriptor sets are left untouched.
            try { release(); }
            catch (Exception ex) { failures.Add(ex); }
        }
        if (failures.Count > 0)
        {
            throw new AggregateException(failures);
        }
    }
}
