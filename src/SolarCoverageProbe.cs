/*
 * Draws one fullscreen triangle into a 512×512 offscreen target, marking which view rays hit a
 * sphere of radius r centred one unit ahead, and which hit spheres of radius 2.75r and 4r. The
 * red, green and blue channels hold those three hits. Depth holds the near hit depth of the
 * radius-r sphere only. The constructor builds the target, shaders, layout and pipeline in that
 * order, and Dispose undoes them. Record uploads one geometry vector per draw and tracks in
 * RecordingRecovered whether the target's rendering scope was closed. RegisterPreviewTexture
 * exposes the color image to ImGui.
 */
using System;
using System.Collections.Generic;
using Brutal;
using Brutal.ImGuiApi;
using Brutal.Memory;
using Brutal.Numerics;
using Brutal.Pointers.Extensions;
using Brutal.ShaderCApi;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSA.Rendering;
using RenderCore;

namespace KSARS.Visuals;

internal sealed class SolarCoverageProbe : IDisposable
{
    internal const int SourceTileSize = 512;
    /// <summary>
    /// This is false while Record runs. It stays false afterwards if BeginRendering or EndRendering
    /// threw, which means the command buffer may still be inside the target's rendering scope.
    /// </summary>
    internal bool RecordingRecovered { get; private set; } = true;

    /// <summary>
    /// The layout mirrors the shader's single vec4. X is the tangent of half the field of view, Y
    /// is the radius ratio, Z is the near ratio and W is the far ratio.
    /// </summary>
    internal struct SolarCoveragePush
    {
        internal float4 Geometry;
    }

    /// <summary>
    /// Depth is reverse mapped. With near 0.1 and far 100, a hit at z 0.1 gives (10/0.1−0.1)/99.9 =
    /// 1 and a hit at z 100 gives 0. Misses and rejected hits write 0, which equals the cleared
    /// depth.
    /// </summary>
    internal const string FragmentSource = """
#version 450
layout(push_constant) uniform CoverageParams { vec4 geometry; } params;
layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;
void main()
{
    vec2 p = (inUv * 2.0 - 1.0) * params.geometry.x;
    vec3 ray = normalize(vec3(p, 1.0));
    float transverse2 = dot(ray.xy, ray.xy);
    float r = params.geometry.y;
    float physicalDisc = r * r - transverse2;
    float proceduralDisc = (2.75 * r) * (2.75 * r) - transverse2;
    float envelopeDisc = (4.0 * r) * (4.0 * r) - transverse2;
    outColor = vec4(physicalDisc >= 0.0 ? 1.0 : 0.0,
                    proceduralDisc >= 0.0 ? 1.0 : 0.0,
                    envelopeDisc >= 0.0 ? 1.0 : 0.0, 1.0);
    gl_FragDepth = 0.0;
    if (physicalDisc >= 0.0)
    {
        float radial = ray.z - sqrt(physicalDisc);
        float sourceZ = radial * ray.z;
        float nearRatio = params.geometry.z;
        float farRatio = params.geometry.w;
        float depth = (nearRatio * farRatio / sourceZ - nearRatio) / (farRatio - nearRatio);
        if (radial > 0.0 && sourceZ > 0.0 && !isnan(depth) && !isinf(depth) && depth > 0.0 && depth <= 1.0)
        {
            gl_FragDepth = depth;
        }
    }
}
""";

    private readonly Core.Renderer _renderer;
    private RenderTarget? _target;
    private VkShaderModule _vertexModule;
    private VkShaderModule _fragmentModule;
    private VkPipelineLayout _pipelineLayout;
    private VkPipeline _pipeline;
    private PtrOwner<VkPipelineDepthStencilStateCreateInfo>? _depthState;
    private bool _disposed;
    internal ImTextureRef Texture;
    internal bool TextureRegistered;
    internal ImGuiBackendVulkanImpl? Backend;

    internal RenderImage DepthImage
    {
        get
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SolarCoverageProbe));
            // This throws if the target was never created, for example when the constructor
            // failed.
            return _target?.DepthImage ?? throw new InvalidOperationException("solar coverage depth image unavailable");
        }
    }

    internal SolarCoverageProbe(Core.Renderer renderer)
    {
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        // Any failure after a resource is created disposes everything built so far and rethrows.
        // An AggregateException from Dispose would replace the original exception.
        try
        {
            _target = new RenderTarget(renderer, "KSARS_SolarCoverage_Target",
                new VkExtent2D(SourceTileSize, SourceTileSize),
                VkFormat.R32G32B32A32Sfloat, VkFormat.D32Sfloat, 1, VkSampleCountFlags._1, true);

            // Vertex indices 0, 1 and 2 produce UVs (0,0), (2,0) and (0,2). That single triangle
            // covers the whole 0–1 UV square, so no vertex buffer is needed.
            const string vertex = """
#version 450
layout(location = 0) out vec2 outUv;
void main()
{
    vec2 pos = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    outUv = pos;
    gl_Position = vec4(pos * 2.0 - 1.0, 0.0, 1.0);
}
""";
            _vertexModule = CompileModule(vertex, ShaderKind.VertexShader, "SolarCoverage.vert");
            _fragmentModule = CompileModule(FragmentSource, ShaderKind.FragmentShader, "SolarCoverage.frag");
            // With compare op Always, every fragment writes its gl_FragDepth. The one triangle
            // fully determines the depth image.
            _depthState = new PtrOwner<VkPipelineDepthStencilStateCreateInfo>(new VkPipelineDepthStencilStateCreateInfo
            {
                DepthTestEnable = true,
                DepthWriteEnable = true,
                DepthCompareOp = VkCompareOp.Always,
                DepthBoundsTestEnable = false,
                StencilTestEnable = false
            });
            // Both stages are listed, and Record pushes with the same flags so that the push
            // matches this range.
            VkPushConstantRange push = new()
            {
                StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<SolarCoveragePush>()
            };
            _pipelineLayout = renderer.Device.CreatePipelineLayout(
                ReadOnlySpan<VkDescriptorSetLayout>.Empty, stackalloc[] { push });
            BuildPipeline();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    internal unsafe void Record(Brutal.VulkanApi.CommandBuffer commandBuffer, in SolarSourceGeometry model)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SolarCoverageProbe));
        SolarCoveragePush push = new()
        {
            Geometry = new float4(
                (float)model.TanHalfFov, (float)model.PhysicalRadiusRatio,
                (float)model.NearRatio, (float)model.FarRatio)
        };
        // The values are validated after conversion to float, exactly as they will be pushed. The
        // throw happens before any command is recorded, so RecordingRecovered keeps its prior
        // value.
        if (!GeometryUploadSupported(push.Geometry.X, push.Geometry.Y, push.Geometry.Z, push.Geometry.W))
            throw new InvalidOperationException("solar coverage geometry parameters unsupported for float upload");
        RecordingRecovered = false;
        var beginAttempted = false;
        var began = false;
        var ended = false;
        try
        {
            try
            {
                beginAttempted = true;
                // Both clear values are zero. Color starts as black, and depth starts at 0, the
                // far end of the reverse mapping.
                _target!.BeginRendering(commandBuffer, new VkClearValue(), new VkClearValue(),
                    VkAttachmentLoadOp.Clear, VkAttachmentLoadOp.Clear);
                began = true;
                commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
                VkViewport viewport = new()
                {
                    Width = SourceTileSize, Height = SourceTileSize, MinDepth = 0, MaxDepth = 1
                };
                // The viewport and scissor are dynamic state. They are set after binding the
                // pipeline and before the draw.
                commandBuffer.SetViewport(0, stackalloc[] { viewport });
                commandBuffer.SetScissor(0, stackalloc[] { new VkRect2D(_target.Extent) });
                commandBuffer.PushConstants(_pipelineLayout,
                    VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
                    ByteSize.Zero, push);
                commandBuffer.Draw(3);
            }
            finally
            {
                // The scope is ended only if BeginRendering returned. If Draw or PushConstants
                // throws, the scope is still closed and the exception continues to propagate.
                if (began)
                {
                    _target!.EndRendering(commandBuffer);
                    ended = true;
                }
            }
        }
        finally
        {
            // The program's viewport is restored on every path, including failures.
            Program.SetViewport(commandBuffer);
            if (RecordingRecoveredState(ended, beginAttempted)) RecordingRecovered = true;
        }
    }

    /// <summary>
    /// Outcomes are: Begin threw gives false/true, so not recovered. Any later step threw but End
    /// succeeded gives true, so recovered. End threw gives false/true, so not recovered. Nothing
    /// attempted is treated as recovered.
    /// </summary>
    internal static bool RecordingRecoveredState(bool ended, bool beginAttempted)
        => ended || !beginAttempted;

    /// <summary>
    /// The radius ratio must stay below 0.25, which keeps the largest sphere radius (4r) below the
    /// unit distance to its centre. The squared check rejects tiny ratios whose square underflows,
    /// such as 1e-30f, which squares to 0. The far ratio must exceed the near ratio so that the
    /// depth denominator is positive.
    /// </summary>
    internal static bool GeometryUploadSupported(
        float tanHalfFov,
        float radiusRatio,
        float nearRatio,
        float farRatio)
    {
        float radiusRatioSquared = radiusRatio * radiusRatio;
        return float.IsFinite(tanHalfFov) && tanHalfFov > 0f &&
            float.IsFinite(radiusRatio) && radiusRatio > 0f && radiusRatio < 0.25f &&
            float.IsFinite(radiusRatioSquared) && radiusRatioSquared > 0f &&
            float.IsFinite(nearRatio) && nearRatio > 0f &&
            float.IsFinite(farRatio) && farRatio > nearRatio;
    }

    internal void RegisterPreviewTexture()
    {
        // Repeated calls are no-ops once registered. The backend is kept so that Dispose removes
        // the texture from the same backend.
        if (TextureRegistered || _target?.ColorImage is null) return;
        ImGuiBackendVulkanImpl backend = ImGuiBackend.Vulkan;
        Backend = backend;
        Texture = backend.AddTexture(Program.LinearClampedSampler,
            _target.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
        TextureRegistered = true;
    }

    /// <summary>
    /// This builds a module on this probe's device. The compiler is freed in finally whether
    /// compilation succeeds or fails.
    /// </summary>
    private unsafe VkShaderModule CompileModule(string source, Brutal.ShaderCApi.ShaderKind kind, string name)
    {
        Brutal.ShaderCApi.Compiler compiler = Brutal.ShaderCApi.ShaderC.PInvoke.shaderc_compiler_initialize();
        try
        {
            using Brutal.ShaderCApi.CompileOptions options = Brutal.ShaderCApi.ShaderC.PInvoke
                .shaderc_compile_options_initialize();
            options.SetOptimizationLevel(Brutal.ShaderCApi.OptimizationLevel.Performance);
            using Brutal.ShaderCApi.CompilationResult result = compiler.Compile(source, kind, name, "main", options);
            if (result.GetCompilationStatus() != Brutal.ShaderCApi.CompilationStatus.Success)
                throw new InvalidOperationException(
                    $"shader compile failed for {name}: status={result.GetCompilationStatus()} errors={result.GetNumErrors().Value} {result.GetErrorMessage()}");
            int length = checked((int)result.GetLength().Value);
            byte[] spirv = new ReadOnlySpan<byte>(result.GetBytes(), length).ToArray();
            return _renderer.Device.FromSpirv(spirv);
        }
        finally
        {
            compiler.Dispose();
        }
    }

    private unsafe void BuildPipeline()
    {
        // The stage array lives on the stack and is referenced by pointer. It is only valid until
        // this method returns, and the pipeline is created before that.
        Span<VkPipelineShaderStageCreateInfo> stages = stackalloc[]
        {
            Presets.ShaderStage.Vertex(_vertexModule),
            Presets.ShaderStage.Fragment(_fragmentModule)
        };
        VkGraphicsPipelineCreateInfo create = new()
        {
            Layout = _pipelineLayout,
            Subpass = 0,
            StageCount = stages.Length,
            Stages = stages.AsPointer(),
            DynamicState = _renderer.DynamicStateInfo,
            ViewportState = _renderer.ViewportState,
            VertexInputState = new VertexInput(0, 0),
            InputAssemblyState = Presets.InputAssembly.TriangleList,
            RasterizationState = Presets.Rasterization.Fill.CullNone,
            DepthStencilState = _depthState,
            ColorBlendState = Presets.BlendState.BlendNone,
        };
        // The target must already exist, and it receives the create info before the pipeline is
        // created.
        _target!.SetupGraphicsPipeline(ref create);
        _pipeline = _renderer.Device.CreateGraphicsPipeline(Core.PipelineCaches.Shared, create);
    }

    public void Dispose()
    {
        // The flag is set first, so a second call returns at once even if this teardown throws.
        if (_disposed) return;
        _disposed = true;
        List<Exception>? failures = null;
        // Each resource is released in its own try, so one failure does not skip the rest. Null
        // handles from a partial construction are skipped. The pipeline goes before its layout and
        // modules, and the target goes last.
        try { if (TextureRegistered && Backend is not null) { Backend.RemoveTexture(Texture); TextureRegistered = false; } }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_pipeline.IsNull()) _renderer.Device.DestroyPipeline(_pipeline); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_pipelineLayout.IsNull()) _renderer.Device.DestroyPipelineLayout(_pipelineLayout); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { _depthState?.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_vertexModule.IsNull()) _renderer.Device.DestroyShaderModule(_vertexModule); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_fragmentModule.IsNull()) _renderer.Device.DestroyShaderModule(_fragmentModule); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { _target?.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        // All collected teardown errors are rethrown together after every release has been tried.
        if (failures is not null)
            throw new AggregateException("solar coverage probe teardown had per-resource failures", failures);
    }
}
