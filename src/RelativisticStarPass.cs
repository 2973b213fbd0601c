/*
 * Draws every catalog star as an instanced, additively blended screen-space sprite whose
 * direction, color and brightness are recomputed on the GPU for the observer's velocity. The
 * constructor builds everything once: a thermal lookup buffer filled from the spectrum table, a
 * persistently mapped catalog buffer, two shaders compiled at runtime, one descriptor set and the
 * pipeline. SyncCatalog must run before Record so the mapped catalog and _catalogCount match the
 * loader's current revision. Record then binds the global camera set and this pass's set, pushes
 * the observer direction and q, and issues six vertices per star with no vertex buffers. Dispose
 * releases every resource and tolerates a partly built object.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Brutal;
using Brutal.Numerics;
using Brutal.Pointers.Extensions;
using Brutal.ShaderCApi;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSA.Rendering;
using Core;

namespace KSARS.Visuals;

/// <summary>
/// Renders the catalog stars with direction, color, and flux aberrated
/// and Doppler-shifted for the observer's velocity. One deliberately
/// ordinary additive instanced point sprite.
/// </summary>
internal sealed class RelativisticStarPass : IDisposable
{
    /// <summary>
    /// Capacity of the catalog buffer in stars (256 × 1024 = 262144); SyncCatalog refuses larger
    /// snapshots rather than writing past the mapped allocation.
    /// </summary>
    private const int MaxStars = 256 * 1024;

    private readonly Renderer _renderer;
    private readonly RenderTarget _target;
    /// <summary>
    /// The formats and sample count are captured at construction so ValidateState can detect that
    /// the borrowed target no longer matches the pipeline built for it.
    /// </summary>
    private readonly VkFormat _colorFormat;
    private readonly VkFormat _depthFormat;
    private readonly VkSampleCountFlags _samples;
    private readonly ThermalSpectrumTable _table;
    private DescriptorSetLayoutEx _setLayout = null!;
    private DescriptorPoolEx _pool = null!;
    private VkDescriptorSet _set;
    private BufferEx _thermalBuffer = null!;
    private BufferEx _catalogBuffer = null!;
    private MappedMemory _catalogMemory = null!;
    /// <summary>
    /// Tracks whether the catalog buffer is still mapped, so Dispose unmaps it at most once, and
    /// skips unmapping when construction failed before mapping.
    /// </summary>
    private bool _catalogMapped;
    private VkShaderModule _vertexModule;
    private VkShaderModule _fragmentModule;
    private VkPipelineLayout _pipelineLayout;
    private VkPipeline _pipeline;
    /// <summary>
    /// -1 matches no loader revision, so the first SyncCatalog, or any sync whose revision moved
    /// during the build, uploads again.
    /// </summary>
    private int _builtRevision = -1;
    /// <summary>
    /// Instance count passed to Draw; while it is zero, Record draws nothing.
    /// </summary>
    private int _catalogCount;
    private int _fittedCount;
    private bool _disposed;

    internal unsafe RelativisticStarPass(Renderer renderer, RenderTarget target, ThermalSpectrumTable table)
    {
        ArgumentNullException.ThrowIfNull(renderer);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(table);

        RenderImage? color = target.ColorImage;
        RenderImage? depth = target.DepthImage;
        // Both attachments are needed because their formats feed the pipeline and later
        // ValidateState checks.
        if (color is null || depth is null)
            throw new InvalidOperationException(
                "star pass requires a borrowed target with color and depth images");
        _renderer = renderer;
        _target = target;
        _table = table;
        _colorFormat = color.Format;
        _depthFormat = depth.Format;
        _samples = target.Samples;

        // Any failure below disposes whatever was already created and rethrows; Dispose skips
        // handles that are still null or unset.
        try
        {
            // Room for 1024 interpolation rows plus the three hot-continuation rows, the same
            // layout as the shader's ThermalTable block; host-visible coherent memory lets the CPU
            // write it without explicit flushes.
            _thermalBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "KSARS_RelativisticStars_Thermal",
                BufferUsage = VkBufferUsageFlags.StorageBuffer,
                BufferSize = ByteSize.Of<float4>() * 1024 + ByteSize.Of<float4>() * 3,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible
                    | VkMemoryPropertyFlags.HostCoherent
            });
            // The thermal table is written once and unmapped; nothing updates it after
            // construction.
            MappedMemory mapped = _thermalBuffer.Map();
            try
            {
                _table.WriteGpuTable(mapped.AsSpan<float4>());
            }
            finally
            {
                mapped.Unmap();
            }
            // Sized for the full MaxStars capacity up front, so a catalog change never needs a new
            // buffer or a descriptor rewrite.
            _catalogBuffer = renderer.Allocator.CreateBuffer(new BufferEx.CreateInfo
            {
                Name = "KSARS_RelativisticStars_Catalog",
                BufferUsage = VkBufferUsageFlags.StorageBuffer,
                BufferSize = ByteSize.Of<StarGpuBuilder.StarGpu>() * MaxStars,
                AllocRequiredProperties = VkMemoryPropertyFlags.HostVisible
                    | VkMemoryPropertyFlags.HostCoherent
            });
            // Left mapped for the object's lifetime; SyncCatalog copies straight into this memory.
            _catalogMemory = _catalogBuffer.Map();
            _catalogMapped = true;

            // Per instance, the vertex shader reads one star, aberrates its direction with u =
            // uq.xyz and q = uq.w, and derives the Doppler factor D. For a star straight ahead
            // (rest = u): a = 2, b = 0, so D = 2/(2q) = 1/q; straight behind: a = 0, b = 2, D = q;
            // with q = 0.5 that is D = 2 ahead and 0.5 behind, and q = 1 skips the block, leaving
            // D = 1. Culled stars keep the initial position (2,2), outside clip space, so all six
            // vertices are clipped.
            _vertexModule = CompileModule(
                """
                #version 450
                struct Camera {
                    mat4 viewProjection; mat4 view; mat4 projection;
                    mat4 inverseView; mat4 inverseProjection; vec4 cameraPosition;
                    float nearPlane; float farPlane; float aspectRatio; int screenWidth;
                    int screenHeight; float pbrExposure; float time; float simSpeed;
                    int frame; int sdfResolution; float deltaTime; int pad0; mat4 galacticPlane;
                };
                layout(set=0,binding=0) uniform GlobalUbo { Camera camera; } globalData;
                layout(std430,set=1,binding=0) readonly buffer ThermalTable {
                    vec4 samples[1024]; vec4 hot[3];
                } thermal;
                struct Star { vec4 directionTemperature; vec4 colorFlux; vec4 restThermal; vec4 aux; };
                layout(std430,set=1,binding=1) readonly buffer Catalog { Star stars[]; } catalog;
                layout(push_constant) uniform Observer { vec4 uq; } observer;
                layout(location=0) flat out vec3 outRgbPerY;
                layout(location=1) flat out vec2 outCenter;
                layout(location=2) flat out float outLogFlux;
                // maxTheta, sprite half-side in px, and the native resolution factor
                // max(screenW,screenH)/1920 applied inside psf_glow.
                layout(location=3) flat out vec3 outProfile;
                // Per-pixel luminance bound: the star's shifted photosphere
                // (beaming-free resolved luminance) in restY units, or the
                // prior-flux ceiling for unfitted colors.
                layout(location=4) flat out float outCapLum;

                vec4 spectrum(float temperature) {
                    if (temperature > 1e8) {
                        float r = 1e8 / temperature;
                        // hot[i] holds channel i's continuation coefficients
                        // (constant, linear, quadratic) packed by WriteGpuTable.
                        vec3 xyz = vec3(
                            thermal.hot[0].x + r * (thermal.hot[0].y + r * thermal.hot[0].z),
                            thermal.hot[1].x + r * (thermal.hot[1].y + r * thermal.hot[1].z),
                            thermal.hot[2].x + r * (thermal.hot[2].y + r * thermal.hot[2].z));
                        return vec4(xyz / (xyz.x + xyz.y + xyz.z), log(xyz.y) + log(temperature) - 18.420680744);
                    }
                    float p = clamp(log(temperature) * (1023.0 / 18.420680744), 0.0, 1023.0);
                    int i = min(int(floor(p)), 1022);
                    return mix(thermal.samples[i], thermal.samples[i+1], clamp(p-float(i),0.0,1.0));
                }
                vec3 displayRgb(vec3 xyz) {
                    vec3 rgb = vec3(
                        dot(vec3(3.240969942,-1.537383178,-0.498610760),xyz),
                        dot(vec3(-0.969243636,1.875967502,0.041555057),xyz),
                        dot(vec3(0.055630080,-0.203976959,1.056971514),xyz));
                    float t = 0.0;
                    if (rgb.r < 0.0) t = max(t,-rgb.r/(xyz.y-rgb.r));
                    if (rgb.g < 0.0) t = max(t,-rgb.g/(xyz.y-rgb.g));
                    if (rgb.b < 0.0) t = max(t,-rgb.b/(xyz.y-rgb.b));
                    return max(mix(rgb,vec3(xyz.y),t),vec3(0.0)) / xyz.y;
                }
                void main() {
                    outRgbPerY = vec3(0.0); outCenter = vec2(0.0); outLogFlux = -1e30;
                    outProfile = vec3(0.0);
                    gl_Position = vec4(2.0,2.0,1.0,1.0);
                    Star star = catalog.stars[gl_InstanceIndex];
                    vec3 rest = normalize(star.directionTemperature.xyz);
                    vec3 observed = rest;
                    float doppler = 1.0;
                    float q = observer.uq.w;
                    if (q != 1.0) {
                        vec3 u = normalize(observer.uq.xyz);
                        float a = 0.5 * dot(rest+u,rest+u);
                        float b = 0.5 * dot(rest-u,rest-u);
                        float denominator = a + q*q*b;
                        vec3 perpendicular = rest-dot(rest,u)*u;
                        observed = normalize(u*(a-q*q*b)+perpendicular*(2.0*q));
                        doppler = denominator/(2.0*q);
                    }
                    vec3 raw = star.colorFlux.rgb;
                    float restY = dot(raw,vec3(0.212639006,0.715168679,0.072192315));
                    if (!(restY > 0.0) || !(doppler > 0.0)) return;
                    vec3 viewDirection = mat3(globalData.camera.view) * observed;
                    // Project a point at the native star distance (19.5 view units,
                    // native AddInstance Position=Normalize(forward)*distance).
                    vec4 clip = globalData.camera.projection * vec4(viewDirection*19.5,1.0);
                    if (!(clip.w > 0.0)) return;
                    vec2 size = vec2(globalData.camera.screenWidth,globalData.camera.screenHeight);
                    if (any(lessThanEqual(size,vec2(0.0)))) return;
                    float radius = star.aux.x;
                    if (!(radius > 0.0)) return;
                    // Native sprite: clip-space half extent 0.5*scale01 divided by
                    // w=19.5 gives half-side scale01*W/(4*19.5) px.
                    float restPixelSide = radius * size.x / 78.0;
                    // The billboard is a small angular feature about the star
                    // direction, so aberration scales its observed angular radius
                    // by 1/D. The cap at 1.0 keeps rear stars (D<1) at their rest
                    // glyph - unbounded growth would fill the rear sky with giant
                    // dim ghosts - and the ~1.25px floor keeps extreme-D sprites
                    // covering at least one raster sample (below ~1px a quad
                    // hit-tests pixel centers and flickers on tiny camera moves).
                    // Per-pixel emission is compensated by 1/sizeFactor^2 below so
                    // each star's integrated observed flux is unchanged.
                    float sizeFactor = min(max(1.0 / doppler, 1.25 / restPixelSide), 1.0);
                    float pixelSide = restPixelSide * sizeFactor;
                    // Native profile scale: MaxIrr = (0.01*512/0.123)^2/(2*pi).
                    float maxTheta = 0.123 * sqrt(atan(radius / 275.7619) * 275.7619);
                    vec2 center = (clip.xy/clip.w*0.5+0.5)*size;
                    if (any(lessThan(center,vec2(-pixelSide-2.0))) || any(greaterThan(center,size+vec2(pixelSide+2.0)))) return;
                    // Emission reuses the native color*B profile; logFlux carries
                    // the observed/rest visible-luminance ratio only, so output is
                    // pixel-identical to the stock sprite at D=1.
                    float logFlux = log(restY);
                    vec3 rgbPerY = raw/restY;
                    // Per-pixel luminance bound (fragment applies it as a hard
                    // clamp on the emitted luma): a point source cannot out-shine
                    // its own shifted photosphere. Unfitted colors have no
                    // shifted spectrum, so their ceiling is exactly the prior
                    // flux spread over the shrunken sprite (never binds).
                    float capLum = restY/(sizeFactor*sizeFactor);
                    // Fitted temperatures are positive; <=0 marks an unfitted catalog
                    // color, which keeps its raw color and flux prior at all D.
                    if (star.directionTemperature.w > 0.0 && doppler != 1.0) {
                        float temperature = star.directionTemperature.w * doppler;
                        if (!(temperature >= 1.0) || isinf(temperature) || isnan(temperature)) return;
                        vec4 shifted = spectrum(temperature);
                        // Resolved-source luminance bound: the shifted thermal
                        // luminance ratio (beaming-free) times the rest peak.
                        capLum = restY*exp(min(shifted.w-star.restThermal.w,20.0));
                        vec3 originalXyz = vec3(
                            dot(raw,vec3(0.412390799,0.357584339,0.180480788)),
                            restY,
                            dot(raw,vec3(0.019330819,0.119194780,0.950532152)));
                        originalXyz /= originalXyz.x+originalXyz.y+originalXyz.z;
                        float logD = log(doppler);
                        float weight = exp(-logD*logD);
                        vec3 gain = mix(vec3(1.0),originalXyz/star.restThermal.xyz,weight);
                        vec3 xyz = shifted.xyz*gain;
                        xyz /= xyz.x+xyz.y+xyz.z;
                        if (!(xyz.y > 0.0)) return;
                        rgbPerY = displayRgb(xyz);
                        // Point-source beaming: bolometric flux scales as D^2
                        // (photon energy and arrival rate each scale by D).
                        logFlux += shifted.w-star.restThermal.w+2.0*logD;
                    }
                    // Crowding bound: once compressed stars overlap roughly one
                    // per pixel, the packed field's surface brightness tends to
                    // the mean photosphere, not the sum - dim each star's cap by
                    // ~(Dref/D)^2 above the ~1-star/px onset. Dref~32 is the
                    // order-of-magnitude onset for this catalog density and
                    // sprite footprint; rear stars (D<32) are untouched.
                    capLum *= min(1.0, (32.0/doppler)*(32.0/doppler));
                    // Flux conservation for the resized sprite: emission per
                    // pixel scales by the inverse area factor, so the star's
                    // integrated observed flux is unchanged - a forward star
                    // (sizeFactor=1/D) concentrates its D^2 flux into the
                    // D^-2-area cap for a D^4 surface-brightness peak.
                    logFlux -= 2.0*log(sizeFactor);
                    if (any(isnan(rgbPerY)) || any(isinf(rgbPerY)) || isnan(logFlux) || isinf(logFlux)) return;
                    vec2 corners[6] = vec2[6](vec2(-1,-1),vec2(1,-1),vec2(1,1),
                        vec2(-1,-1),vec2(1,1),vec2(-1,1));
                    vec2 offset = corners[gl_VertexIndex]*pixelSide;
                    // Native adds 1.0 clip-z so sprites bias slightly closer and
                    // overlay background (Milky Way) depth while still failing
                    // behind opaque geometry.
                    gl_Position = vec4(clip.xy+offset*(2.0/size)*clip.w,clip.z+1.0,clip.w);
                    outCenter = center;
                    outRgbPerY = rgbPerY;
                    outLogFlux = logFlux;
                    outCapLum = capLum;
                    outProfile = vec3(maxTheta, pixelSide, max(size.x,size.y)/1920.0);
                }
                """,
                ShaderKind.VertexShader,
                "RelativisticStars.vert");
            // Per fragment: pixels outside an octagon of radius inProfile.y are discarded, the
            // glow profile is evaluated at the scaled offset, and each positive channel is emitted
            // as exp(log color + log flux) times the profile. Luminance is then hard-limited to
            // 1.5 × inCapLum with chromaticity kept. The output is clamped to ±65504, the largest
            // finite 16-bit float, and alpha is 1 so additive accumulation matches the stock
            // sprites.
            _fragmentModule = CompileModule(
                """
                #version 450
                layout(location=0) flat in vec3 inRgbPerY;
                layout(location=1) flat in vec2 inCenter;
                layout(location=2) flat in float inLogFlux;
                layout(location=3) flat in vec3 inProfile;
                layout(location=4) flat in float inCapLum;
                layout(location=0) out vec4 outColor;
                void main() {
                    vec2 d=gl_FragCoord.xy-inCenter;
                    float offset=length(d)/inProfile.y;
                    // Octagon edge: limit(phi) >= 0.924, so fragments inside 0.9
                    // skip the boundary test (also avoids atan(0,0) at the core).
                    if (offset > 0.9) {
                        float phi=mod(atan(d.y,d.x),0.7853981634);
                        float limit=0.708/(0.708*cos(phi)+0.292*sin(phi));
                        if (!(offset <= limit)) discard;
                    }
                    // Native psf_glow: theta scales by max(W,H)/1920.
                    float theta=offset*0.01*inProfile.z;
                    float ratio=inProfile.x/max(theta,1e-5)-1.0;
                    float wing=0.0016*ratio*ratio*(1.0-smoothstep(inProfile.x*0.7,inProfile.x,theta));
                    float centerMix=1.0-smoothstep(0.0,0.005,theta);
                    float profile=min(1.5,(wing+(1.5-wing)*centerMix)*(1.0-offset));
                    vec3 rgb=vec3(0.0);
                    for (int i=0;i<3;i++) {
                        if (inRgbPerY[i] > 0.0)
                            rgb[i]=exp(min(log(inRgbPerY[i])+inLogFlux,11.089866488))*profile;
                    }
                    // A point source cannot out-shine its own shifted
                    // photosphere: bound per-pixel luminance at the resolved
                    // (beaming-free) surface emission. inCapLum*1.5 is the cap in
                    // emitted-rgb luminance (profile peaks at 1.5). Hard clamp -
                    // a soft knee would dim the rest peak and break
                    // pixel-parity at D=1. Preserves chromaticity.
                    float lum=dot(rgb,vec3(0.212639006,0.715168679,0.072192315));
                    float cap=inCapLum*1.5;
                    if (lum > cap) rgb*=cap/lum;
                    if (any(isnan(rgb)) || any(isinf(rgb))) discard;
                    // Native writes alpha=1 into the additive target; match so
                    // downstream alpha consumers see identical accumulation.
                    outColor=vec4(clamp(rgb,vec3(-65504.0),vec3(65504.0)),1.0);
                }
                """,
                ShaderKind.FragmentShader,
                "RelativisticStars.frag");

            // Set 1: binding 0 is the thermal table and binding 1 the catalog, both vertex-only
            // storage buffers, the same bindings the vertex shader declares.
            VkDescriptorSetLayoutBinding* bindings = stackalloc VkDescriptorSetLayoutBinding[2];
            bindings[0] = new VkDescriptorSetLayoutBinding
            {
                Binding = 0,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageBuffer,
                StageFlags = VkShaderStageFlags.Vertex
            };
            bindings[1] = new VkDescriptorSetLayoutBinding
            {
                Binding = 1,
                DescriptorCount = 1,
                DescriptorType = VkDescriptorType.StorageBuffer,
                StageFlags = VkShaderStageFlags.Vertex
            };
            _setLayout = renderer.Device.CreateDescriptorSetLayout(new DescriptorSetLayoutEx.CreateInfo
            {
                Bindings = new Span<VkDescriptorSetLayoutBinding>(bindings, 2)
            }, allocator: null);

            // The pool holds exactly one set with two storage-buffer descriptors, enough for the
            // single set allocated next and no more.
            VkDescriptorPoolSize* poolSizes = stackalloc VkDescriptorPoolSize[1];
            poolSizes[0] = new VkDescriptorPoolSize
            {
                Type = VkDescriptorType.StorageBuffer,
                DescriptorCount = 2
            };
            _pool = renderer.Device.CreateDescriptorPool(new DescriptorPoolEx.CreateInfo
            {
                MaxSets = 1,
                PoolSizes = new Span<VkDescriptorPoolSize>(poolSizes, 1)
            }, allocator: null);
            _set = renderer.Device.AllocateDescriptorSet(_pool, _setLayout);

            // The thermal descriptor starts at offset zero and spans GpuRows float4 rows.
            VkDescriptorBufferInfo thermalInfo = new VkDescriptorBufferInfo
            {
                Buffer = _thermalBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Range = ByteSize.Of<float4>() * ThermalSpectrumTable.GpuRows
            };
            WriteBufferDescriptor(_set, 0, in thermalInfo);
            // The descriptor covers the full capacity; how many stars are read is limited by the
            // instance count in Record, not by this range.
            VkDescriptorBufferInfo catalogInfo = new VkDescriptorBufferInfo
            {
                Buffer = _catalogBuffer.VkBuffer,
                Offset = ByteSize.Zero,
                Range = ByteSize.Of<StarGpuBuilder.StarGpu>() * MaxStars
            };
            WriteBufferDescriptor(_set, 1, in catalogInfo);

            // One float4 of push constants, the shader's Observer block: observer direction in xyz
            // and q in w.
            VkPushConstantRange* pushRanges = stackalloc VkPushConstantRange[1];
            pushRanges[0] = new VkPushConstantRange
            {
                StageFlags = VkShaderStageFlags.Vertex,
                Offset = ByteSize.Zero,
                Size = ByteSize.Of<float4>()
            };
            // Array order fixes the set numbers: the global camera layout is set 0 and this pass's
            // layout is set 1, as the shaders expect.
            VkDescriptorSetLayout* setLayouts = stackalloc VkDescriptorSetLayout[2];
            setLayouts[0] = GlobalShaderBindings.DescriptorSetLayout;
            setLayouts[1] = _setLayout;
            ReadOnlySpan<VkDescriptorSetLayout> layoutsSpan = new Span<VkDescriptorSetLayout>(
                setLayouts, 2);
            ReadOnlySpan<VkPushConstantRange> pushSpan = new Span<VkPushConstantRange>(
                pushRanges, 1);
            _pipelineLayout = renderer.Device.CreatePipelineLayout(
                layoutsSpan, pushSpan, allocator: null);
            // The pipeline needs both shader modules and the pipeline layout, so it is built last.
            BuildPipeline();
        }
        catch
        {
            // Releases the partial resources; if Dispose itself throws, its AggregateException
            // replaces the original error.
            Dispose();
            throw;
        }
    }

    internal int CatalogCount => _catalogCount;
    internal int FittedCount => _fittedCount;
    /// <summary>
    /// Set when the latest snapshot exceeded MaxStars; cleared by the next successful upload.
    /// </summary>
    internal bool CatalogOverflowed { get; private set; }

    /// <summary>
    /// Returns true when the GPU catalog matches the current loader revision, and false when there
    /// is nothing to draw or the snapshot is too large. On false, the previously uploaded stars and
    /// _catalogCount are left as they were, and _builtRevision is not advanced, so the next call
    /// tries again.
    /// </summary>
    internal bool SyncCatalog(object technique, StarSpectralCache cache)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(RelativisticStarPass));
        ArgumentNullException.ThrowIfNull(technique);
        ArgumentNullException.ThrowIfNull(cache);

        // Rebuild whenever the loader generation advances, not only on
        // a count change: a mid-run catalog replacement with an equal
        // count would otherwise keep the retired directions.
        int revision = StarCatalog.Revision;
        // Only skips work when something was actually uploaded for this revision; an empty earlier
        // result never counts as built.
        if (_builtRevision == revision && _catalogCount > 0)
            return true;
        StarCatalog.Entry[]? snapped = StarCatalog.Snapshot(technique);
        if (snapped is null || snapped.Length == 0)
            return false;
        // An oversized catalog is rejected whole rather than truncated, and the previous contents
        // keep drawing.
        if (snapped.Length > MaxStars)
        {
            CatalogOverflowed = true;
            return false;
        }
        // fitted reports how many entries got a fitted temperature; FittedCount exposes it.
        StarGpuBuilder.StarGpu[] built = StarGpuBuilder.Build(
            snapped, cache, out int fitted);
        // The mapped memory is host-coherent, so the copy needs no flush before the GPU reads it.
        built.AsSpan().CopyTo(_catalogMemory.AsSpan<StarGpuBuilder.StarGpu>());
        _catalogCount = built.Length;
        _fittedCount = fitted;
        CatalogOverflowed = false;
        // If the loader advanced while this snapshot was being built, the stored -1 forces a
        // rebuild on the next call instead of treating stale data as current.
        _builtRevision = revision == StarCatalog.Revision ? revision : -1;
        return true;
    }

    /// <summary>
    /// The pipeline was built against this specific target's formats and sample count, so any
    /// change, including the program switching to another offscreen target, throws instead of
    /// recording an incompatible draw.
    /// </summary>
    internal void ValidateState()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(RelativisticStarPass));
        if (!ReferenceEquals(_target, Program.OffscreenTarget)
            || _target.ColorImage is null
            || _target.ColorImage.Format != _colorFormat
            || _target.DepthImage is null
            || _target.DepthImage.Format != _depthFormat
            || _target.Samples != _samples)
            throw new InvalidOperationException(
                "star pass borrowed target signature changed; restart required");
    }

    /// <summary>
    /// Each call re-checks the target, binds the pipeline, viewport, both descriptor sets and the
    /// observer push constant, then draws the current catalog.
    /// </summary>
    internal unsafe void Record(CommandBuffer commandBuffer, KSA.IViewport viewport, in PresentationVelocity observer)
    {
        ValidateState();
        commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, _pipeline);
        Program.SetViewport(commandBuffer);
        VkDescriptorSet* sets = stackalloc VkDescriptorSet[2];
        // Set 0 is chosen per viewport through its shader slot, so each viewport's camera drives
        // the projection.
        sets[0] = GlobalShaderBindings.DescriptorSet(viewport.ShaderSlot);
        sets[1] = _set;
        ReadOnlySpan<VkDescriptorSet> setsSpan = new Span<VkDescriptorSet>(
            sets, 2);
        commandBuffer.BindDescriptorSets(
            VkPipelineBindPoint.Graphics, _pipelineLayout, 0, setsSpan, default(Span<ByteSize32>));
        // The observer values are cast to float for the shader's vec4; the shader normalizes xyz
        // itself and tests w against exactly 1.0 to skip aberration.
        float4 push = new float4(
            (float)observer.Direction.X,
            (float)observer.Direction.Y,
            (float)observer.Direction.Z,
            (float)observer.Q);
        commandBuffer.PushConstants(
            _pipelineLayout, VkShaderStageFlags.Vertex, ByteSize.Zero, push);
        // Six vertices (two triangles) per star instance with no vertex buffers; the shader builds
        // each corner from gl_VertexIndex and reads the star at gl_InstanceIndex.
        commandBuffer.Draw(6, _catalogCount, 0, 0);
    }

    /// <summary>
    /// Compiles GLSL to SPIR-V with a new shaderc compiler per call, copies the bytes out, and
    /// creates the Vulkan module; a failed compile throws with shaderc's status and error text.
    /// </summary>
    private unsafe VkShaderModule CompileModule(string source, ShaderKind kind, string name)
    {
        Compiler compiler = ShaderC.PInvoke.shaderc_compiler_initialize();
        try
        {
            using var options = ShaderC.PInvoke.shaderc_compile_options_initialize();
            options.SetOptimizationLevel(OptimizationLevel.Performance);
            using CompilationResult result = compiler.Compile(
                source, kind, name, "main", options);
            if (result.GetCompilationStatus() != CompilationStatus.Success)
                throw new InvalidOperationException(
                    $"shader compile failed for {name}: status={result.GetCompilationStatus()} " +
                    $"errors={result.GetNumErrors().Value} {result.GetErrorMessage()}");
            // checked turns an impossibly large result length into an OverflowException instead of
            // a wrapped, wrong size.
            int length = checked((int)result.GetLength().Value);
            // The bytecode is copied into a managed array because it belongs to the compilation
            // result, which is released when the method returns.
            byte[] copy = new ReadOnlySpan<byte>(
                result.GetBytes(), length).ToArray();
            return _renderer.Device.FromSpirv(copy, allocator: null);
        }
        finally
        {
            // The compiler is released even when compilation or module creation throws.
            compiler.Dispose();
        }
    }

    /// <summary>
    /// No vertex input, triangle list, no culling so sprite winding does not matter, reverse-Z
    /// depth test without depth writes so stars sit behind opaque geometry without occluding each
    /// other, and additive blending.
    /// </summary>
    private unsafe void BuildPipeline()
    {
        VkPipelineShaderStageCreateInfo* stages = stackalloc VkPipelineShaderStageCreateInfo[2];
        stages[0] = Presets.ShaderStage.Vertex(_vertexModule);
        stages[1] = Presets.ShaderStage.Fragment(_fragmentModule);
        var stagesSpan = new Span<VkPipelineShaderStageCreateInfo>(
            stages, 2);
        VkGraphicsPipelineCreateInfo create = new VkGraphicsPipelineCreateInfo
        {
            Layout = _pipelineLayout,
            Subpass = 0,
            StageCount = stagesSpan.Length,
            Stages = stagesSpan.AsPointer(),
            DynamicState = _renderer.DynamicStateInfo,
            ViewportState = _renderer.ViewportState,
            VertexInputState = new VertexInput(0, 0),
            InputAssemblyState = Presets.InputAssembly.TriangleList,
            RasterizationState = Presets.Rasterization.Fill.CullNone,
            DepthStencilState = RenderingPresets.ReverseZDepthStencil.DepthTestNoWrite,
            ColorBlendState = RenderingPresets.BlendState.BlendAdditive
        };
        // The borrowed target completes the create info with its own attachment setup before the
        // pipeline is created.
        _target.SetupGraphicsPipeline(ref create);
        _pipeline = _renderer.Device.CreateGraphicsPipeline(
            PipelineCaches.Shared, create, allocator: null);
    }

    /// <summary>
    /// Points one storage-buffer descriptor of the given set at a buffer range; the fixed block
    /// keeps the info's address valid during the update call.
    /// </summary>
    private void WriteBufferDescriptor(
        VkDescriptorSet set, int binding, in VkDescriptorBufferInfo info)
    {
        unsafe
        {
            fixed (VkDescriptorBufferInfo* infoPointer = &info)
            {
                VkWriteDescriptorSet write = new VkWriteDescriptorSet
                {
                    DescriptorType = VkDescriptorType.StorageBuffer,
                    DescriptorCount = 1,
                    DstBinding = binding,
                    DstSet = set,
                    BufferInfo = infoPointer
                };
                _renderer.Device.UpdateDescriptorSets(
                    new ReadOnlySpan<VkWriteDescriptorSet>(in write),
                    default);
            }
        }
    }

    // Order-independent teardown: every child is destroyed if
    // possible even when an earlier step faults, and the faults
    // are aggregated into one exception at the end.
    public void Dispose()
    {
        // _disposed is set before any teardown, so a repeated call, or a second call after an
        // aggregated failure, returns immediately.
        if (_disposed) return;
        _disposed = true;
        List<Exception>? failures = null;
        // The pipeline goes before its layout, and the pool before the set layout its set was
        // allocated from.
        try { if (!_pipeline.IsNull())
                _renderer.Device.DestroyPipeline(_pipeline, null); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_pipelineLayout.IsNull())
                _renderer.Device.DestroyPipelineLayout(
                    _pipelineLayout, null); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { _pool?.Dispose(); } catch (Exception ex) { (failures ??= []).Add(ex); }
        try { _setLayout?.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try
        {
            // The catalog memory is unmapped before its buffer is disposed; the flag keeps an
            // unmapped or never-mapped buffer from being unmapped.
            if (_catalogMapped)
            {
                _catalogMemory.Unmap();
                _catalogMapped = false;
            }
        }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_catalogBuffer.IsNull()) _catalogBuffer.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_thermalBuffer.IsNull()) _thermalBuffer.Dispose(); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_vertexModule.IsNull())
                _renderer.Device.DestroyShaderModule(
                    _vertexModule, null); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        try { if (!_fragmentModule.IsNull())
                _renderer.Device.DestroyShaderModule(
                    _fragmentModule, null); }
        catch (Exception ex) { (failures ??= []).Add(ex); }
        // Failures are collected in teardown order, so the aggregate's inner exceptions list the
        // failing resources in that sequence.
        if (failures is not null)
            throw new AggregateException(
                "relativistic star pass teardown had per-resource failures", failures);
    }
}
