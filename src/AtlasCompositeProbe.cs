/*
 * Renders a full-screen composite of up to four recorded capture tiles into an offscreen float
 * render target. Each pixel's view direction is mapped back to a rest-frame direction, the nearest
 * body hit is taken, and its color is scaled by the cube of a Doppler factor. The constructor
 * builds the target, a uniform buffer, runtime-compiled shaders, one descriptor set and the
 * pipeline. SyncBodies uploads per-body projection parameters and rebinds the color and depth
 * tiles in that single set, and Record draws with the observer velocity pushed as constants.
 * RegisterPreviewTexture exposes the result to ImGui, and Dispose tears everything down; the
 * constructor also calls Dispose if it fails partway.
 */
using Brutal;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using Brutal.Pointers.Extensions;
using Brutal.ShaderCApi;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using Core;
using KSA;
using KSA.Rendering;
using RenderCore;
using System;
using System.Collections.Generic;

namespace KSARS.Visuals
{
    /// <summary>A recorded capture's color and depth images, rest-tile projection and body id, as bound by SyncBodies.</summary>
    internal readonly record struct AtlasTileSource(RenderImage Image, RenderImage DepthImage, AtlasProjection Projection, string BodyId);

    internal sealed class AtlasCompositeProbe : IDisposable
    {
        /// <summary>
        /// Must equal the array length 4 used for bodies, tiles and depthTiles in the fragment
        /// shader. The buffer size, descriptor counts and debug-body clamp are all derived from it.
        /// </summary>
        internal const int MaxBodies = 4;
        internal const int CompositeWidth = 640;
        /// <summary>
        /// Set once in the constructor and clamped to 90..1440, while the width stays fixed at 640.
        /// </summary>
        internal readonly int CompositeHeight;
        /// <summary>
        /// Starts true and is set false at the start of each Record. It becomes true again only
        /// after EndRendering has run, so a false value afterwards means the pass was left open or
        /// failed.
        /// </summary>
        internal bool RecordingRecovered { get; private set; } = true;
        /// <summary>
        /// Exposes the slot count from the last successful SyncBodies, never below zero.
        /// </summary>
        internal int BoundBodyCount => Math.Max(0, _boundBodyCount);
        private readonly Renderer _renderer;
        private RenderTarget _target;
        private DescriptorSetLayoutEx _setLayout;
        private DescriptorPoolEx _pool;
        private VkDescriptorSet _set;
        private BufferEx _bodyBuffer;
        private VkShaderModule _vertexModule;
        private VkShaderModule _fragmentModule;
        private VkPipelineLayout _pipelineLayout;
        private VkPipeline _pipeline;
        /// <summary>
        /// Number of active slots, 0..MaxBodies. It is written only after a sync has fully
        /// succeeded and is sent to the shader as counts.x.
        /// </summary>
        private int _boundBodyCount;
        /// <summary>
        /// The ImGui texture handle for the composite, set by RegisterPreviewTexture. Dispose
        /// removes it from the same Backend instance that created it.
        /// </summary>
        internal ImTextureRef Texture;
        internal bool TextureRegistered;
        internal ImGuiBackendVulkanImpl Backend;
        private bool _disposed;
        /// <summary>
        /// 64 bytes per body, in the same field order as the std140 AtlasBody struct, so four
        /// bodies fill the 256-byte uniform buffer exactly.
        /// </summary>
        private struct AtlasBodyGpu
        {
            internal float4 RightTan, UpCos, FwdDist, Misc;
        }

        /// <summary>
        /// 32 bytes, laid out like the CompositeParams push constant block (observerUq, then
        /// counts).
        /// </summary>
        private struct CompositePushGpu
        {
            internal float4 ObserverUq;
            internal int4 Counts;
        }

        /// <summary>
        /// Draws a full-screen triangle without vertex buffers. Indices 0, 1 and 2 give pos (0,0),
        /// (2,0) and (0,2), so the clip corners are (-1,-1), (3,-1) and (-1,3), which cover the
        /// viewport. outUv is 0..1 across the visible part.
        /// </summary>
        internal const string VertexSource = """
#version 450
layout(location = 0) out vec2 outUv;
void main()
{
    vec2 pos = vec2((gl_VertexIndex << 1) & 2, gl_VertexIndex & 2);
    outUv = pos;
    gl_Position = vec4(pos * 2.0 - 1.0, 0.0, 1.0);
}
""";

        /// <summary>
        /// Unprojects uv through the inverse camera matrices to a world direction nObs, then maps
        /// it to nRest. Taking mu as dot(nObs,u), mu=1 gives D=1/q and mu=-1 gives D=q; q=1 leaves
        /// both the direction and D=1 unchanged. The body pass projects nRest gnomonically into
        /// each tile, needs depth in (0,1], and turns depth into distance with sourceZ=b/(depth+a):
        /// depth 1 gives near, depth 0 gives far. The smallest radial distance wins. Debug modes 1
        /// to 6 replace this pass.
        /// </summary>
        private const string FragmentSource = """
#version 450

// Must match the leading Camera member of the native Global UBO (Common/Global.glsl).
struct Camera
{
    mat4 viewProjection;
    mat4 view;
    mat4 projection;
    mat4 inverseView;
    mat4 inverseProjection;
    vec4 cameraPosition;
    float nearPlane;
    float farPlane;
    float aspectRatio;
    int screenWidth;
    int screenHeight;
    float pbrExposure;
    float time;
    float simSpeed;
    int frame;
    int sdfResolution;
    float deltaTime;
    int pad0;
    mat4 galacticPlane;
};
layout(set = 0, binding = 0) uniform GlobalUbo { Camera camera; } globalData;

struct AtlasBody
{
    vec4 rightTan;   // xyz = tile right axis, w = tan(halfFov)
    vec4 upCos;      // xyz = tile up axis,    w = cos(halfFov)
    vec4 fwdDist;    // xyz = tile forward (rest center dir), w = rest distance
    vec4 misc;       // x = enclosing radius, y = near, z = far
};
layout(std140, set = 1, binding = 0) uniform AtlasBodies { AtlasBody bodies[4]; } atlas;
layout(set = 1, binding = 1) uniform sampler2D tiles[4];
layout(set = 1, binding = 2) uniform sampler2D depthTiles[4];

layout(push_constant) uniform CompositeParams
{
    vec4 observerUq; // xyz = observer velocity direction, w = stable q
    ivec4 counts;    // x = bodyCount, y = debugMode, z = debug body index
} params;

layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    vec4 ndc = vec4(inUv * 2.0 - 1.0, 1.0, 1.0);
    vec4 viewPos = globalData.camera.inverseProjection * ndc;
    vec3 viewDir = normalize(viewPos.xyz);
    vec3 nObs = normalize(mat3(globalData.camera.inverseView) * viewDir);

    vec3 u = params.observerUq.xyz;
    float q = params.observerUq.w;
    float qq = q * q;
    vec3 nRest = nObs;
    float doppler = 1.0;
    if (q != 1.0)
    {
        // Half squared chord lengths: A = 1 - mu, B = 1 + mu. Stable at all mu.
        float A = 0.5 * dot(nObs - u, nObs - u);
        float B = 0.5 * dot(nObs + u, nObs + u);

        // Inverse aberration (stable q formulation; normalization drops the shared denominator).
        vec3 nPerp = nObs - dot(nObs, u) * u;
        nRest = normalize(u * (qq * B - A) + nPerp * (2.0 * q));

        // Doppler factor of the observed direction: D = 2q / (A + q^2 B).
        doppler = (2.0 * q) / (A + qq * B);
    }

    if (params.counts.y == 1)
    {
        // Doppler map: blue = blueshift (D > 1), red = redshift (D < 1).
        float l = log2(max(doppler, 1e-30)) * 0.125;
        outColor = vec4(max(0.0, -l), 0.0, max(0.0, l), 1.0);
        return;
    }

    if (params.counts.y == 2)
    {
        // Coverage mask for body counts.z: R = inside cap, G = uv in [0,1],
        // B = sampled alpha > 0. White disc = fully passing texels.
        int bi = params.counts.z;
        float z0 = dot(nRest, atlas.bodies[bi].fwdDist.xyz);
        vec3 m = vec3(0.0);
        if (z0 > 0.0)
        {
            float tanHalf = atlas.bodies[bi].rightTan.w;
            vec2 tangent = vec2(dot(nRest, atlas.bodies[bi].rightTan.xyz),
                                dot(nRest, atlas.bodies[bi].upCos.xyz));
            float perp2 = dot(tangent, tangent);
            if (perp2 <= z0 * z0 * tanHalf * tanHalf) m.r = 1.0;
            float inv0 = 1.0 / (z0 * tanHalf);
            vec2 uv0 = vec2(0.5 * (1.0 + tangent.x * inv0),
                            0.5 * (1.0 - tangent.y * inv0));
            if (!any(isnan(uv0)) && !any(isinf(uv0))
                && all(greaterThanEqual(uv0, vec2(0.0))) && all(lessThanEqual(uv0, vec2(1.0))))
            {
                m.g = 1.0;
                m.b = clamp(texture(tiles[bi], uv0).a, 0.0, 1.0);
            }
        }
        outColor = vec4(m, 1.0);
        return;
    }

    if (params.counts.y == 3)
    {
        outColor = vec4(texture(tiles[params.counts.z], inUv).rgb, 1.0);
        return;
    }

    if (params.counts.y == 4)
    {
        // Direction heat for body counts.z: brightness peaks at the body's rest direction.
        float h = dot(nRest, atlas.bodies[params.counts.z].fwdDist.xyz);
        outColor = vec4(vec3(max(0.0, h)), 1.0);
        return;
    }

    if (params.counts.y == 5)
    {
        // Velocity direction heat: brightness peaks at the observer velocity direction.
        outColor = vec4(vec3(max(0.0, dot(nObs, u))), 1.0);
        return;
    }

    if (params.counts.y == 6)
    {
        int bi = params.counts.z;
        float z0 = dot(nRest, atlas.bodies[bi].fwdDist.xyz);
        float m = 0.0;
        if (z0 > 0.0)
        {
            float inv0 = 1.0 / (z0 * atlas.bodies[bi].rightTan.w);
            vec2 uv0 = vec2(0.5 * (1.0 + dot(nRest, atlas.bodies[bi].rightTan.xyz) * inv0),
                            0.5 * (1.0 - dot(nRest, atlas.bodies[bi].upCos.xyz) * inv0));
            if (!any(isnan(uv0)) && !any(isinf(uv0))
                && all(greaterThanEqual(uv0, vec2(0.0))) && all(lessThanEqual(uv0, vec2(1.0))))
            {
                ivec2 size = textureSize(depthTiles[bi], 0);
                ivec2 coord = clamp(ivec2(uv0 * vec2(size)), ivec2(0), size - 1);
                float depth = texelFetch(depthTiles[bi], coord, 0).r;
                if (depth > 0.0 && depth <= 1.0) m = 1.0;
            }
        }
        outColor = vec4(vec3(m), 1.0);
        return;
    }

    float scale = doppler * doppler * doppler;
    float bestRadial = 3.0e38;
    vec4 best = vec4(0.0);
    for (int i = 0; i < params.counts.x; i++)
    {
        float z = dot(nRest, atlas.bodies[i].fwdDist.xyz);
        if (!(z > 0.0))
        {
            continue;
        }

        float inv = 1.0 / (z * atlas.bodies[i].rightTan.w);
        vec2 uv = vec2(0.5 * (1.0 + dot(nRest, atlas.bodies[i].rightTan.xyz) * inv),
                       0.5 * (1.0 - dot(nRest, atlas.bodies[i].upCos.xyz) * inv));
        if (any(isnan(uv)) || any(isinf(uv))
            || any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0))))
        {
            continue;
        }

        ivec2 size = textureSize(depthTiles[i], 0);
        ivec2 coord = clamp(ivec2(uv * vec2(size)), ivec2(0), size - 1);
        float depth = texelFetch(depthTiles[i], coord, 0).r;
        if (!(depth > 0.0 && depth <= 1.0))
        {
            continue;
        }

        vec4 c = texture(tiles[i], uv);
        if (any(isnan(c)) || any(isinf(c)))
        {
            continue;
        }

        float ratio = atlas.bodies[i].misc.y / atlas.bodies[i].misc.z;
        float a = ratio / (1.0 - ratio);
        float b = atlas.bodies[i].misc.y / (1.0 - ratio);
        float sourceZ = b / (depth + a);
        vec2 rayXY = (2.0 * uv - 1.0) * atlas.bodies[i].rightTan.w;
        float radial = sourceZ * sqrt(1.0 + dot(rayXY, rayXY));
        if (!(radial > 0.0) || isinf(radial))
        {
            continue;
        }

        if (radial < bestRadial)
        {
            bestRadial = radial;
            best = c;
        }
    }

    outColor = vec4(best.rgb * scale, best.a);
}
""";

        /// <summary>
        /// The height is clamped, so 2000 becomes 1440 and 50 becomes 90.
        /// </summary>
        internal AtlasCompositeProbe(Renderer renderer, int height)
        {
            _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
            CompositeHeight = Math.Clamp(height, 90, 1440);
            // On any failure, Dispose releases whatever was already created, since it null-checks
            // each handle before rethrowing.
            try
            {
                // A 32-bit float color target keeps values above 1 after the D^3 scaling. There is
                // no depth attachment, because the format is Undefined.
                _target = new RenderTarget(renderer, "KSARS_AtlasComposite_Target",
                    new VkExtent2D(CompositeWidth, CompositeHeight),
                    VkFormat.R32G32B32A32Sfloat, VkFormat.Undefined, 1, VkSampleCountFlags._1, true);

                // Host-visible, coherent memory lets SyncBodies write through Map without an
                // explicit flush. The size is 64 bytes times 4, which is 256 bytes.
                _bodyBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
                {
                    Name = "KSARS_AtlasComposite_Bodies",
                    BufferUsage = VkBufferUsageFlags.UniformBuffer,
                    BufferSize = ByteSize.Of<AtlasBodyGpu>() * MaxBodies,
                    AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible | VkMemoryPropertyFlags.HostCoherent,
                });
                // Shaders are compiled from source at runtime; CompileModule throws on a compile
                // error, which triggers the catch below.
                _vertexModule = CompileModule(VertexSource, ShaderKind.VertexShader, "AtlasComposite.vert");
                _fragmentModule = CompileModule(FragmentSource, ShaderKind.FragmentShader, "AtlasComposite.frag");

                // Matches set 1 in the fragment shader: binding 0 is the body uniform block,
                // binding 1 is tiles[4] and binding 2 is depthTiles[4].
                Span<VkDescriptorSetLayoutBinding> setBindings =
                [
                    new VkDescriptorSetLayoutBinding { Binding = 0, DescriptorCount = 1, DescriptorType = VkDescriptorType.UniformBuffer, StageFlags = VkShaderStageFlags.Fragment },
                    new VkDescriptorSetLayoutBinding { Binding = 1, DescriptorCount = MaxBodies, DescriptorType = VkDescriptorType.CombinedImageSampler, StageFlags = VkShaderStageFlags.Fragment },
                    new VkDescriptorSetLayoutBinding { Binding = 2, DescriptorCount = MaxBodies, DescriptorType = VkDescriptorType.CombinedImageSampler, StageFlags = VkShaderStageFlags.Fragment },
                ];
                _setLayout = _renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo { Bindings = setBindings });
                // Sized for exactly one set: one uniform buffer plus 8 combined image samplers (4
                // color and 4 depth).
                _pool = _renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
                {
                    MaxSets = 1,
                    PoolSizes =
                    [
                        new VkDescriptorPoolSize { Type = VkDescriptorType.UniformBuffer, DescriptorCount = 1 },
                        new VkDescriptorPoolSize { Type = VkDescriptorType.CombinedImageSampler, DescriptorCount = MaxBodies * 2 },
                    ],
                });
                _set = _renderer.Device.AllocateDescriptorSet(_pool, _setLayout);
                var bodyInfo = new VkDescriptorBufferInfo
                {
                    Buffer = _bodyBuffer.VkBuffer,
                    Offset = ByteSize.Zero,
                    Range = ByteSize.Of<AtlasBodyGpu>() * MaxBodies,
                };
                // The buffer descriptor is written only once, because SyncBodies rewrites the
                // buffer contents in place rather than rebinding it.
                WriteBufferDescriptor(_set, 0, VkDescriptorType.UniformBuffer, in bodyInfo);

                // The stage flags must match those passed to PushConstants in Record.
                var pushRange = new VkPushConstantRange
                {
                    StageFlags = VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment,
                    Offset = ByteSize.Zero,
                    Size = ByteSize.Of<CompositePushGpu>(),
                };
                // Set 0 uses the global layout to match the shader's GlobalUbo at set 0, and set 1
                // is this probe's layout.
                Span<VkDescriptorSetLayout> layouts = [GlobalShaderBindings.DescriptorSetLayout, _setLayout];
                _pipelineLayout = _renderer.Device.CreatePipelineLayout(layouts, stackalloc VkPushConstantRange[] { pushRange });
                // Must run after both shader modules and _pipelineLayout exist.
                BuildPipeline();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// A compiler is created per call and released in finally, while the options and result are
        /// released by using. The SPIR-V bytes are copied into a managed array before the result is
        /// disposed. The checked cast throws OverflowException if the length exceeds int.
        /// </summary>
        private unsafe VkShaderModule CompileModule(string source, ShaderKind kind, string name)
        {
            var compiler = ShaderC.PInvoke.shaderc_compiler_initialize();
            try
            {
                using var options = ShaderC.PInvoke.shaderc_compile_options_initialize();
                options.SetOptimizationLevel(OptimizationLevel.Performance);
                using var result = compiler.Compile(source, kind, name, "main", options);
                if (result.GetCompilationStatus() != CompilationStatus.Success)
                {
                    // The message carries the status, the error count and the compiler's error
                    // text, which are needed to locate a fault in the embedded GLSL.
                    throw new InvalidOperationException($"shader compile failed for {name}: status={result.GetCompilationStatus()} errors={result.GetNumErrors().Value} {result.GetErrorMessage()}");
                }
                int length = checked((int)result.GetLength().Value);
                var spirv = new ReadOnlySpan<byte>(result.GetBytes(), length).ToArray();
                return _renderer.Device.FromSpirv(spirv);
            }
            finally
            {
                compiler.Dispose();
            }
        }

        /// <summary>
        /// There is no vertex input, no culling and no depth test, and no blending, so each pixel's
        /// output simply overwrites the cleared target. Viewport and scissor are dynamic and are
        /// set in Record.
        /// </summary>
        private unsafe void BuildPipeline()
        {
            Span<VkPipelineShaderStageCreateInfo> stages =
            [
                Presets.ShaderStage.Vertex(_vertexModule),
                Presets.ShaderStage.Fragment(_fragmentModule),
            ];
            var pipelineInfo = new VkGraphicsPipelineCreateInfo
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
                DepthStencilState = Presets.DepthStencil.NoDepthTest,
                ColorBlendState = Presets.BlendState.BlendNone,
            };
            // The target adjusts pipelineInfo before creation, so this call must come before
            // CreateGraphicsPipeline.
            _target.SetupGraphicsPipeline(ref pipelineInfo);
            _pipeline = _renderer.Device.CreateGraphicsPipeline(PipelineCaches.Shared, pipelineInfo);
        }

        // Binds the latest camera candidate textures.
        internal void SyncBodies(IReadOnlyList<AtlasTileSource> sources)
        {
            // Sources beyond MaxBodies are ignored. An empty list zeroes the count and returns
            // without touching the buffer or descriptors; the shader loop then runs no iterations.
            int count = Math.Min(sources.Count, MaxBodies);
            if (count == 0)
            {
                _boundBodyCount = 0;
                return;
            }
            // All four slots are always filled because whole descriptor arrays are written. With
            // count 2, for example, slots 2 and 3 repeat sources[1].
            Span<AtlasBodyGpu> gpu = stackalloc AtlasBodyGpu[MaxBodies];
            var tileInfos = new VkDescriptorImageInfo[MaxBodies];
            var depthInfos = new VkDescriptorImageInfo[MaxBodies];
            for (int i = 0; i < MaxBodies; i++)
            {
                var source = sources[Math.Min(i, count - 1)]; // inactive slots mirror the last active one (masked by count)
                ref var body = ref gpu[i];
                body = default;
                body.RightTan = new float4((float)source.Projection.Right.X, (float)source.Projection.Right.Y, (float)source.Projection.Right.Z,
                    (float)source.Projection.TanHalfFov);
                // The w component is cos(halfFov) from tan(halfFov); for a tan of 1 it is
                // cos(45°), about 0.7071.
                body.UpCos = new float4((float)source.Projection.Up.X, (float)source.Projection.Up.Y, (float)source.Projection.Up.Z,
                    (float)Math.Cos(Math.Atan(source.Projection.TanHalfFov)));
                body.FwdDist = new float4((float)source.Projection.Forward.X, (float)source.Projection.Forward.Y, (float)source.Projection.Forward.Z,
                    (float)source.Projection.Distance);
                // The y and z components feed the shader's depth linearization, where ratio is
                // near/far, so far must be nonzero and differ from near. The w component stays
                // zero and is not checked by IsFinite.
                body.Misc = new float4((float)(Math.Sin(source.Projection.RestAngularRadius) * source.Projection.Distance),
                    (float)source.Projection.Near, (float)source.Projection.Far, 0f);

                // Color uses linear filtering and depth uses point sampling. The images must be in
                // these layouts whenever the composite draws.
                tileInfos[i] = new VkDescriptorImageInfo
                {
                    Sampler = Program.LinearClampedSampler,
                    ImageView = source.Image.ImageView,
                    ImageLayout = VkImageLayout.ShaderReadOnlyOptimal,
                };
                depthInfos[i] = new VkDescriptorImageInfo
                {
                    Sampler = Program.PointClampedSampler,
                    ImageView = source.DepthImage.ImageView,
                    ImageLayout = VkImageLayout.DepthStencilReadOnlyOptimal,
                };
            }
            // This check runs before anything is written, so non-finite input, such as a double
            // too large for float, throws and leaves the buffer, descriptors and count untouched.
            if (!IsFinite(gpu))
            {
                throw new InvalidOperationException("composite body parameters nonfinite");
            }

            // Unmap runs in finally so the mapping is released even if a write throws.
            var mapped = _bodyBuffer.Map();
            try
            {
                for (int i = 0; i < MaxBodies; i++) mapped.Offset(ByteSize.Of<AtlasBodyGpu>() * i).As<AtlasBodyGpu>() = gpu[i];
            }
            finally
            {
                mapped.Unmap();
            }

            // The single set is updated in place. Under Vulkan rules, this must not happen while a
            // submitted command buffer that uses the set is still executing.
            WriteImageDescriptorArray(_set, 1, tileInfos);
            WriteImageDescriptorArray(_set, 2, depthInfos);
            // The count is assigned last, so a sync that throws keeps the previous count.
            _boundBodyCount = count;
        }

        internal unsafe void Record(CommandBuffer commandBuffer, ObserverSnapshot snapshot, in PresentationVelocity observer,
            int debugMode, int debugBody)
        {
            // Draws are refused after disposal, because the pipeline and descriptor set are gone.
            if (_disposed) throw new ObjectDisposedException(nameof(AtlasCompositeProbe));
            // The inner finally ends rendering only if BeginRendering returned, and the outer
            // finally always restores the viewport. An exception thrown before EndRendering leaves
            // RecordingRecovered false.
            RecordingRecovered = false;
            bool rendering = false;
            bool recovered = false;
            try
            {
                try
                {
                    // Both clears use zero values, so pixels no body covers stay at 0 color and 0
                    // alpha.
                    _target.BeginRendering(commandBuffer, new VkClearValue(), new VkClearValue(),
                        VkAttachmentLoadOp.Clear, VkAttachmentLoadOp.Clear);
                    rendering = true;
                    commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
                    // The viewport and scissor cover the composite target rather than the screen,
                    // and the outer finally restores the screen viewport.
                    var viewport = new VkViewport { Width = CompositeWidth, Height = CompositeHeight, MinDepth = 0, MaxDepth = 1 };
                    commandBuffer.SetViewport(0, new ReadOnlySpan<VkViewport>(&viewport, 1));
                    var scissor = new VkRect2D(_target.Extent);
                    commandBuffer.SetScissor(0, new ReadOnlySpan<VkRect2D>(&scissor, 1));

                    // Global set 0 is the viewport's slot; set 1 holds atlas bodies and textures.
                    Span<VkDescriptorSet> sets = [GlobalShaderBindings.DescriptorSet(snapshot.MainViewport.ShaderSlot), _set];
                    commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, _pipelineLayout, 0, sets);

                    // The debug body is clamped to 0..3 so the shader's array indexing stays in
                    // range. A debug mode of 0, or any value outside 1..6, selects the normal
                    // composite.
                    var push = new CompositePushGpu
                    {
                        ObserverUq = new float4((float)observer.Direction.X, (float)observer.Direction.Y, (float)observer.Direction.Z, (float)observer.Q),
                        Counts = new int4(_boundBodyCount < 0 ? 0 : _boundBodyCount, debugMode, Math.Clamp(debugBody, 0, MaxBodies - 1), 0),
                    };
                    commandBuffer.PushConstants(_pipelineLayout, VkShaderStageFlags.Vertex | VkShaderStageFlags.Fragment, ByteSize.Zero, push);
                    // Three vertices and no bound buffers produce the full-screen triangle built
                    // by VertexSource.
                    commandBuffer.Draw(3, 1, 0, 0);
                }
                finally
                {
                    if (rendering)
                    {
                        _target.EndRendering(commandBuffer);
                        recovered = true;
                    }
                }
            }
            finally
            {
                // Restore the live viewport so the rest of the frame is unaffected.
                Program.SetViewport(commandBuffer);
                if (recovered) RecordingRecovered = true;
            }
        }

        internal void RegisterPreviewTexture()
        {
            // The method does nothing once registered, and nothing while the target or its color
            // image is missing.
            if (TextureRegistered || _target?.ColorImage is null) return;
            // Vanilla's capture-UI lifecycle can invalidate and rebind the backend;
            // preserve the exact backend that returned this texture reference.
            var backend = ImGuiBackend.Vulkan;
            Backend = backend;
            // ImGui is told that the image is in ShaderReadOnlyOptimal layout when it samples it.
            Texture = backend.AddTexture(Program.LinearClampedSampler, _target.ColorImage.ImageView, VkImageLayout.ShaderReadOnlyOptimal);
            TextureRegistered = true;
        }

        /// <summary>
        /// fixed pins info so the pointer stays valid during UpdateDescriptorSets. The device comes
        /// from Program.GetRenderer() because the method is static.
        /// </summary>
        private static unsafe void WriteBufferDescriptor(VkDescriptorSet set, int binding, VkDescriptorType type, in VkDescriptorBufferInfo info)
        {
            fixed (VkDescriptorBufferInfo* pInfo = &info)
            {
                var write = new VkWriteDescriptorSet
                {
                    DescriptorType = type,
                    DescriptorCount = 1,
                    DstBinding = binding,
                    DstSet = set,
                    BufferInfo = pInfo,
                };
                Program.GetRenderer().Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write));
            }
        }

        /// <summary>
        /// Writes every element of infos starting at array element 0. infos.Length must not exceed
        /// the binding's descriptor count of MaxBodies.
        /// </summary>
        private static unsafe void WriteImageDescriptorArray(VkDescriptorSet set, int binding, VkDescriptorImageInfo[] infos)
        {
            fixed (VkDescriptorImageInfo* pInfo = infos)
            {
                var write = new VkWriteDescriptorSet
                {
                    DescriptorType = VkDescriptorType.CombinedImageSampler,
                    DescriptorCount = infos.Length,
                    DstBinding = binding,
                    DstSet = set,
                    ImageInfo = pInfo,
                };
                Program.GetRenderer().Device.UpdateDescriptorSets(new ReadOnlySpan<VkWriteDescriptorSet>(in write));
            }
        }

        /// <summary>
        /// Rejects NaN and infinity in every uploaded component except Misc.W, which SyncBodies
        /// always sets to zero.
        /// </summary>
        private static bool IsFinite(Span<AtlasBodyGpu> bodies)
        {
            foreach (var b in bodies)
            {
                if (!float.IsFinite(b.RightTan.X) || !float.IsFinite(b.RightTan.Y) || !float.IsFinite(b.RightTan.Z) || !float.IsFinite(b.RightTan.W)
                    || !float.IsFinite(b.UpCos.X) || !float.IsFinite(b.UpCos.Y) || !float.IsFinite(b.UpCos.Z) || !float.IsFinite(b.UpCos.W)
                    || !float.IsFinite(b.FwdDist.X) || !float.IsFinite(b.FwdDist.Y) || !float.IsFinite(b.FwdDist.Z) || !float.IsFinite(b.FwdDist.W)
                    || !float.IsFinite(b.Misc.X) || !float.IsFinite(b.Misc.Y) || !float.IsFinite(b.Misc.Z)) return false;
            }
            return true;
        }

        /// <summary>
        /// Repeat calls do nothing. Each handle is checked because the constructor may fail
        /// partway. The ImGui texture is removed from the backend that issued it, and the render
        /// target is released last.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (TextureRegistered && Backend is not null)
            {
                Backend.RemoveTexture(Texture);
                TextureRegistered = false;
            }
            if (!_pipeline.IsNull()) _renderer.Device.DestroyPipeline(_pipeline);
            if (!_pipelineLayout.IsNull()) _renderer.Device.DestroyPipelineLayout(_pipelineLayout);
            _pool?.Dispose();
            _setLayout?.Dispose();
            if (!_bodyBuffer.IsNull()) _bodyBuffer.Dispose();
            if (!_vertexModule.IsNull()) _renderer.Device.DestroyShaderModule(_vertexModule);
            if (!_fragmentModule.IsNull()) _renderer.Device.DestroyShaderModule(_fragmentModule);
            _target?.Dispose();
        }
    }
}
