/*
 * Renders a diagnostic image from the coverage depth image without changing it. The constructor
 * builds a color target three panes wide, compiles a full-screen-triangle vertex shader and the
 * fragment shader below, and binds the source depth through one combined image sampler. Record
 * issues a barrier on the depth image, draws one triangle over the target with the sun geometry in
 * push constants, and then restores the program viewport. RegisterPreviewTexture exposes the
 * target's color image to ImGui. Dispose releases the ImGui texture and each Vulkan object,
 * collecting failures instead of stopping at the first one.
 */
using System;
using System.Collections.Generic;
using Brutal;
using Brutal.Numerics;
using Brutal.Pointers.Extensions;
using Brutal.ShaderCApi;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA;
using KSA.Rendering;
using Brutal.ImGuiApi;

namespace KSARS.Visuals {
  // Side-effect-free preview of the evidence already in the owned depth image.  A separate
  // target/layout/descriptors keep it apart from solar input state.
  internal sealed class SolarDepthInspectionProbe : IDisposable {
    /// <summary>
    /// Three panes side by side, each one source tile wide: a coverage mask, front-to-back shading,
    /// and the error against an analytic sphere. The fragment shader picks the pane by dividing
    /// gl_FragCoord.x by the source width.
    /// </summary>
    internal const int InspectionWidth = SolarCoverageProbe.SourceTileSize * 3;
    /// <summary>
    /// One tile tall; the constructor also requires the source to be exactly this size on both
    /// axes.
    /// </summary>
    internal const int InspectionHeight = SolarCoverageProbe.SourceTileSize;

    /// <summary>
    /// Must match the shader's single vec4: x is the tangent of half the field of view, y the
    /// radius ratio, and z and w the near and far ratios, as filled in by Record.
    /// </summary>
    internal struct SolarInspectionPush {
      internal float4 Geometry;
    }

    /// <summary>
    /// Yellow marks any pixel the shader cannot judge, such as an out-of-range coordinate or a
    /// depth outside [0,1]. Depth 0 means no surface; any other depth d becomes z = n*f/(n +
    /// d*(f-n)), so d = 1 gives n and d toward 0 goes toward f. The model places a sphere of radius
    /// r one unit ahead on +z, so the nearest hit is ray.z - sqrt(r² - |ray.xy|²). Pane 2 shows
    /// magenta for an expected hit with no depth, red for depth where no hit is expected, and
    /// otherwise green to red as the error grows, saturating at 0.1% of r.
    /// </summary>
    internal const string FragmentSource = @"#version 450
layout(set = 0, binding = 0) uniform sampler2D sourceDepth;
layout(push_constant) uniform InspectParams { vec4 geometry; } params;
layout(location = 0) out vec4 outColor;
void main()
{
    ivec2 size = textureSize(sourceDepth, 0);
    ivec2 outputCoord = ivec2(gl_FragCoord.xy);
    int pane = outputCoord.x / size.x;
    ivec2 coord = ivec2(outputCoord.x % size.x, outputCoord.y);
    if (pane < 0 || pane > 2 || any(lessThan(coord, ivec2(0))) || any(greaterThanEqual(coord, size)))
    {
        outColor = vec4(1.0, 1.0, 0.0, 1.0);
        return;
    }
    float measuredDepth = texelFetch(sourceDepth, coord, 0).r;
    if (isnan(measuredDepth) || isinf(measuredDepth) || measuredDepth < 0.0 || measuredDepth > 1.0)
    {
        outColor = vec4(1.0, 1.0, 0.0, 1.0);
        return;
    }
    vec2 uv = (vec2(coord) + 0.5) / vec2(size);
    vec3 ray = normalize(vec3((uv * 2.0 - 1.0) * params.geometry.x, 1.0));
    float r = params.geometry.y;
    float disc = r * r - dot(ray.xy, ray.xy);
    bool expectedHit = disc >= 0.0;
    if (pane == 0)
    {
        outColor = vec4(vec3(measuredDepth > 0.0 ? 1.0 : 0.0), 1.0);
        return;
    }
    if (measuredDepth == 0.0)
    {
        outColor = pane == 2 && expectedHit ? vec4(1.0, 0.0, 1.0, 1.0) : vec4(0.0, 0.0, 0.0, 1.0);
        return;
    }
    float n = params.geometry.z;
    float f = params.geometry.w;
    float sourceZ = n * f / (n + measuredDepth * (f - n));
    float measuredRadial = sourceZ / ray.z;
    if (isnan(measuredRadial) || isinf(measuredRadial) || !(measuredRadial > 0.0))
    {
        outColor = vec4(1.0, 1.0, 0.0, 1.0);
        return;
    }
    if (pane == 1)
    {
        float frontness = clamp((1.0 - measuredRadial) / r, 0.0, 1.0);
        outColor = vec4(vec3(0.25 + 0.75 * frontness), 1.0);
        return;
    }
    if (!expectedHit)
    {
        outColor = vec4(1.0, 0.0, 0.0, 1.0);
        return;
    }
    float expectedRadial = ray.z - sqrt(disc);
    float relativeRadiusError = abs(measuredRadial - expectedRadial) / r;
    float errorVis = clamp(relativeRadiusError * 1000.0, 0.0, 1.0);
    outColor = vec4(errorVis, 1.0 - errorVis, 0.0, 1.0);
}";

    private readonly Renderer _renderer;
    /// <summary>
    /// Dispose never releases this image; it is only read through the descriptor set.
    /// </summary>
    private readonly RenderImage _sourceDepth;
    /// <summary>
    /// These handles can stay unset if the constructor fails partway, so Dispose checks each one
    /// before releasing it.
    /// </summary>
    private RenderTarget? _target;
    private VkShaderModule _vertexModule;
    private VkShaderModule _fragmentModule;
    private DescriptorSetLayoutEx? _setLayout;
    private DescriptorPoolEx? _pool;
    private VkDescriptorSet _set;
    private VkPipelineLayout _pipelineLayout;
    private VkPipeline _pipeline;
    private bool _disposed;

    /// <summary>
    /// Set by RegisterPreviewTexture; Dispose removes the texture from this same Backend, but only
    /// while TextureRegistered is true.
    /// </summary>
    internal ImTextureRef Texture;
    internal bool TextureRegistered;
    internal ImGuiBackendVulkanImpl? Backend;
    /// <summary>
    /// Starts true and goes false as soon as Record begins. It becomes true again only when the
    /// recovery check in Record's outer finally accepts how far the pass got.
    /// </summary>
    internal bool RecordingRecovered { get; private set; } = true;

    internal SolarDepthInspectionProbe(Renderer renderer, RenderImage sourceDepth) {
      _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
      // Both axes are compared with InspectionHeight because the source is one square tile; the
      // wider target holds three of them.
      if (sourceDepth == null
          || sourceDepth.Format != VkFormat.D32Sfloat
          || sourceDepth.Width != InspectionHeight
          || sourceDepth.Height != InspectionHeight) {
        throw new ArgumentException(
          "source depth must be the owned 512x512 D32SFloat coverage depth image",
          nameof(sourceDepth));
      }
      _sourceDepth = sourceDepth;
      // Any failure below releases whatever has been created so far through Dispose, which
      // tolerates null and unset handles, and then rethrows the original exception.
      try {
        _target = new RenderTarget(renderer, "KSARS_SolarDepthInspection_Target",
          new VkExtent2D(InspectionWidth, InspectionHeight), VkFormat.R32G32B32A32Sfloat,
          depthStencilFormat: VkFormat.Undefined);
        // Vertex indices 0, 1 and 2 give pos (0,0), (2,0) and (0,2), which map to clip positions
        // (-1,-1), (3,-1) and (-1,3). That one triangle covers the whole viewport, so no vertex
        // buffer is needed.
        _vertexModule = CompileModule(@"#version 450
layout(location = 0) out vec2 outUv;
void main()
{
    vec2 pos = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    outUv = pos;
    gl_Position = vec4(pos * 2.0 - 1.0, 0.0, 1.0);
}", ShaderKind.VertexShader, "SolarDepthInspection.vert");
        _fragmentModule = CompileModule(FragmentSource, ShaderKind.FragmentShader,
          "SolarDepthInspection.frag");
        var bindings = new[] {
          new VkDescriptorSetLayoutBinding { Binding = 0, DescriptorCount = 1,
            DescriptorType = VkDescriptorType.CombinedImageSampler,
            StageFlags = VkShaderStageFlags.Fragment }
        };
        _setLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo {
          Bindings = bindings });
        _pool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo {
          MaxSets = 1, PoolSizes = [new VkDescriptorPoolSize {
            Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1
          }] });
        _set = renderer.Device.AllocateDescriptorSet(_pool, _setLayout);
        // The descriptor names the depth image in DepthStencilReadOnlyOptimal layout with point
        // sampling, so the image must be in that layout whenever the pass reads it. Record issues
        // its barrier before drawing for this reason.
        WriteImageDescriptor(_set, 0, new VkDescriptorImageInfo {
          Sampler = Program.PointClampedSampler, ImageView = _sourceDepth.ImageView,
          ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal });
        unsafe {
          // The range covers both stages, and Record pushes with the same stage flags, because
          // Vulkan requires the flags to match the declared range.
          VkPushConstantRange range = new VkPushConstantRange {
            StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
            Offset = ByteSize.Zero, Size = ByteSize.Of<SolarInspectionPush>() };
          var ranges = new Span<VkPushConstantRange>(&range, 1);
          // Copied into a local so that its address can be taken for the span.
          VkDescriptorSetLayout setLayout = _setLayout;
          var layouts = new Span<VkDescriptorSetLayout>(&setLayout, 1);
          _pipelineLayout = renderer.Device.CreatePipelineLayout(layouts, ranges);
        }
        // Runs last because it needs the shader modules, the pipeline layout and the target.
        BuildPipeline();
      } catch {
        Dispose();
        throw;
      }
    }

    internal unsafe void Record(CommandBuffer commandBuffer, in SolarSourceGeometry model) {
      if (_disposed) throw new ObjectDisposedException(nameof(SolarDepthInspectionProbe));
      var push = new SolarInspectionPush {
        Geometry = new float4((float)model.TanHalfFov,
          (float)model.PhysicalRadiusRatio, (float)model.NearRatio,
          (float)model.FarRatio) };
      // The geometry is checked before the barrier, so unsupported geometry throws without
      // recording any command.
      if (!SolarCoverageProbe.GeometryUploadSupported(push.Geometry.X, push.Geometry.Y,
            push.Geometry.Z, push.Geometry.W)) {
        throw new InvalidOperationException(
          "solar depth inspection geometry parameters unsupported for float upload");
      }
      // The visualization samples the depth produced by the pass just recorded.  This
      // same-queue barrier deliberately does not synchronize with CPU or start mutating a
      // new spatial image.
      commandBuffer.PipelineBarrier2(_sourceDepth, ImageBarrierInfo.Presets.DepthSampledReadVfc);
      // Cleared before any command is recorded, so a throw partway through leaves the flag false
      // for callers to see.
      RecordingRecovered = false;
      bool started = false;
      bool rendering = false;
      bool renderingEnded = false;
      try {
        try {
          // Set before BeginRendering, so a throw inside that call still counts as an attempt
          // while rendering stays false and EndRendering is skipped.
          started = true;
          // Both clear values are zero. The triangle still covers the full viewport and scissor,
          // so the draw writes every pixel of the target.
          _target!.BeginRendering(commandBuffer, new VkClearValue { },
            new VkClearValue { }, VkAttachmentLoadOp.Clear, VkAttachmentLoadOp.Clear);
          rendering = true;
          commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
          // The viewport spans all three panes; the shader gets the pane and texel from
          // gl_FragCoord, not from the interpolated UV.
          var viewport = new VkViewport {
            Width = InspectionWidth, Height = InspectionHeight,
            MinDepth = 0f, MaxDepth = 1f };
          commandBuffer.SetViewport(0, new Span<VkViewport>(&viewport, 1));
          var scissor = new VkRect2D(_target.Extent);
          commandBuffer.SetScissor(0, new Span<VkRect2D>(&scissor, 1));
          VkDescriptorSet set = _set;
          commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _pipelineLayout, 0,
            new Span<VkDescriptorSet>(&set, 1), default);
          commandBuffer.PushConstants(_pipelineLayout,
            VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment, ByteSize.Zero, push);
          // Three vertices and one instance: the full-screen triangle built by the vertex shader.
          commandBuffer.Draw(3, 1, 0, 0);
        } finally {
          // EndRendering runs only if BeginRendering returned, which keeps begin and end paired.
          if (rendering) {
            _target!.EndRendering(commandBuffer);
            renderingEnded = true;
          }
        }
      } finally {
        // This pass changed the viewport to the inspection size, so the program's viewport is
        // restored here even when recording failed.
        Program.SetViewport(commandBuffer);
        if (SolarCoverageProbe.RecordingRecoveredState(renderingEnded, started))
          RecordingRecovered = true;
      }
    }

    internal void RegisterPreviewTexture() {
      // Does nothing on a second call, or when the target has no color image.
      if (TextureRegistered || _target?.ColorImage is not RenderImage color) {
        return;
      }
      Backend = ImGuiBackend.Vulkan;
      // ImGui samples the color image with linear filtering in ShaderReadOnlyOptimal layout, so
      // the image must be in that layout when the UI draws.
      Texture = Backend.AddTexture(Program.LinearClampedSampler, color.ImageView,
        VkImageLayout.ShaderReadOnlyOptimal);
      TextureRegistered = true;
    }

    private unsafe void WriteImageDescriptor(VkDescriptorSet set, int binding, in VkDescriptorImageInfo info) {
      // Pinning gives the write a stable pointer to the image info for the duration of the update
      // call.
      fixed (VkDescriptorImageInfo* image = &info) {
        VkWriteDescriptorSet write = new() {
          DescriptorType = VkDescriptorType.CombinedImageSampler, DescriptorCount = 1,
          DstBinding = binding, DstSet = set, ImageInfo = image
        };
        _renderer.Device.UpdateDescriptorSets([write]);
      }
    }

    private unsafe VkShaderModule CompileModule(string source, ShaderKind kind, string name) {
      // A new compiler is created for each module and released in the finally, even when the
      // compile fails.
      var compiler = ShaderC.PInvoke.shaderc_compiler_initialize();
      try {
        using var options = ShaderC.PInvoke.shaderc_compile_options_initialize();
        options.SetOptimizationLevel(OptimizationLevel.Performance);
        using var result = compiler.Compile(source, kind, name, "main", options);
        if (result.GetCompilationStatus() != CompilationStatus.Success) {
          throw new InvalidOperationException(
            $"shader compile failed for {name}: status={result.GetCompilationStatus()} errors={result.GetNumErrors().Value} {result.GetErrorMessage()}");
        }
        // checked turns a length too large for int into an OverflowException instead of a wrapped
        // size.
        int byteLength = checked((int)result.GetLength().Value);
        // ToArray copies the SPIR-V into a managed array before the result is disposed at the end
        // of the scope.
        byte[] spirv = new ReadOnlySpan<byte>(result.GetBytes(), byteLength).ToArray();
        return _renderer.Device.FromSpirv(spirv);
      } finally {
        compiler.Dispose();
      }
    }

    private unsafe void BuildPipeline() {
      // The pipeline has no vertex input, no culling and no depth test; the viewport and scissor
      // are set in Record.
      Span<VkPipelineShaderStageCreateInfo> stages = stackalloc VkPipelineShaderStageCreateInfo[] {
        Presets.ShaderStage.Vertex(_vertexModule),
        Presets.ShaderStage.Fragment(_fragmentModule)
      };
      var info = new VkGraphicsPipelineCreateInfo {
        Layout = _pipelineLayout,
        Subpass = 0,
        StageCount = stages.Length,
        Stages = stages.AsPointer(),
        DynamicState = _renderer.DynamicStateInfo,
        ViewportState = _renderer.ViewportState,
        VertexInputState = new VertexInput(0, 0),
        InputAssemblyState = Presets.InputAssembly.TriangleList,
        RasterizationState = Presets.Rasterization.Fill.CullNone,
        DepthStencilState = Presets.DepthStencil.NoDepthTest,
        ColorBlendState = Presets.BlendState.BlendNone,
      };
      // The target edits info in place, so this call must come after all the fields above are set.
      _target!.SetupGraphicsPipeline(ref info);
      _pipeline = _renderer.Device.CreateGraphicsPipeline(PipelineCaches.Shared, info);
    }

    public void Dispose() {
      // _disposed is set first, so later calls do nothing even if this one throws.
      if (_disposed) return;
      _disposed = true;
      List<Exception>? failures = null;
      // Each resource is released in its own try so that one failure does not skip the rest, and
      // all failures are thrown together at the end. The ImGui texture goes first, before the
      // target whose image it refers to.
      try {
        if (TextureRegistered && Backend is not null) {
          Backend.RemoveTexture(Texture);
          TextureRegistered = false;
        }
      } catch (Exception ex) {
        (failures ??= []).Add(ex);
      }
      // The pipeline is destroyed before its layout and shader modules.
      try {
        if (!_pipeline.IsNull()) _renderer.Device.DestroyPipeline(_pipeline);
      } catch (Exception ex) {
        (failures ??= []).Add(ex);
      }
      try {
        if (!_pipelineLayout.IsNull()) _renderer.Device.DestroyPipelineLayout(_pipelineLayout);
      } catch (Exception ex) {
        (failures ??= []).Add(ex);
      }
      try {
        if (!_vertexModule.IsNull()) _renderer.Device.DestroyShaderModule(_vertexModule);
      } catch (Exception ex) {
        (failures ??= []).Add(ex);
      }
      try {
        if (!_fragmentModule.IsNull()) _renderer.Device.DestroyShaderModule(_fragmentModule);
      } catch (Exception ex) {
        (failures ??= []).Add(ex);
      }
      try { _pool?.Dispose(); } catch (Exception ex) { (failures ??= []).Add(ex); }
      try { _setLayout?.Dispose(); } catch (Exception ex) { (failures ??= []).Add(ex); }
      try { _target?.Dispose(); } catch (Exception ex) { (failures ??= []).Add(ex); }
      if (failures is not null) {
        throw new AggregateException(
          "solar depth inspection probe teardown had per-resource failures", failures);
      }
    }
  }
}
