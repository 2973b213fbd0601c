using Brutal.Numerics;
using Brutal.VulkanApi;
using Brutal.VulkanApi.Abstractions;
using KSA;
using KSA.Rendering;
using RenderCore;

namespace KSARS.Visuals;

/// <summary>
/// A captured source for the main rest tile: its color and depth images,
/// atlas projection, distance, and whether it is solar and its corona enabled.
/// </summary>
internal readonly struct MainTileSource
{
    internal required RenderImage ColorImage { get; init; }
    internal required RenderImage DepthImage { get; init; }
    internal required AtlasProjection Projection { get; init; }
    internal bool IsSolar { get; init; }
    internal double Distance { get; init; }
    internal bool CoronaEnabled { get; init; }
}

/// <summary>
/// Pure angular math for one rest-tile atlas: an orthonormal ego basis, the
/// projection of rest-frame directions into atlas UVs, and the 32-bit
/// reverse-Z depth back to a radial distance.
/// </summary>
internal readonly struct AtlasProjection
{
    internal AtlasProjection(OpticalVector right, OpticalVector up, OpticalVector forward, double distance,
        double restAngularRadius, double tanHalfFov, double near, double far)
    {
        Right = right;
        Up = up;
        Forward = forward;
        Distance = distance;
        RestAngularRadius = restAngularRadius;
        TanHalfFov = tanHalfFov;
        Near = near;
        Far = far;
    }

    public OpticalVector Right { get; }
    public OpticalVector Up { get; }
    public OpticalVector Forward { get; }
    public double Distance { get; }
    public double RestAngularRadius { get; }
    public double TanHalfFov { get; }
    public double Near { get; }
    public double Far { get; }

    /// <summary>
    /// Build a projection for a body whose bounding sphere of radius
    /// <paramref name="enclosingRadius"/> lies at
    /// <paramref name="restPositionEgo"/>. The field of view covers the
    /// sphere's half-angle scaled by the guard-excluded tile size. Returns
    /// false for an enclosing or degenerate position, or values that do not
    /// survive the conversion to single precision.
    /// </summary>
    public static bool TryCreate(
        OpticalVector restPositionEgo,
        double enclosingRadius,
        int tileSize,
        int guardPixels,
        out AtlasProjection projection
    )
    {
        projection = default;
        // The long arithmetic keeps 2 * guardPixels from overflowing during the check. Passing it
        // guarantees innerExtent is at least 3 and that the int expression below cannot overflow.
        if (!double.IsFinite(enclosingRadius) || enclosingRadius <= 0.0 || guardPixels < 1
            || tileSize <= 2L * guardPixels + 2L)
            return false;
        var innerExtent = tileSize - 2 * guardPixels;  // guardPixels >= 1 keeps this positive.

        // Unit ego direction from the body's rest center.
        if (!RelativisticOptics.TryNormalize(restPositionEgo, out var forward))
            return false;

        // Center distance via max-norm factoring, so the squared length
        // cannot overflow.
        var maxComponent = System.Math.Max(
            System.Math.Abs(restPositionEgo.X),
            System.Math.Max(System.Math.Abs(restPositionEgo.Y), System.Math.Abs(restPositionEgo.Z)));
        // Dividing by the largest absolute component keeps every component in [-1, 1], so
        // LengthSquared is at most 3 even for huge positions.
        var scaledPosition = restPositionEgo / maxComponent;
        var distance = maxComponent * System.Math.Sqrt(scaledPosition.LengthSquared());
        // The negated comparison also rejects a NaN distance. An observer on or inside the
        // bounding sphere is refused because Asin below needs a ratio below 1.
        if (!(distance > enclosingRadius))
            return false;

        var innerHalfAngle = System.Math.Asin(enclosingRadius / distance);

        // The guard margin rides in its own divisor, so the sphere's cone
        // lands exactly on the tile minus its guard bands.
        var tanHalfFov = System.Math.Tan(innerHalfAngle) * tileSize / innerExtent;
        // Near is 1% of the center distance. Far lies beyond the sphere's back at distance +
        // radius, with extra margin, so the whole body stays between the clip planes.
        var near = distance * 0.01;
        var far = (distance + 2.0 * enclosingRadius) * 1.01;

        // The rasterizer takes these values in single precision; reject
        // anything that is non-finite or degenerate after the conversion.
        var fovY32 = (float)(2.0 * System.Math.Atan(tanHalfFov));
        var near32 = (float)near;
        var far32 = (float)far;
        if (!double.IsFinite(tanHalfFov)
            || !float.IsFinite(fovY32) || fovY32 <= 0.0f || fovY32 >= System.MathF.PI
            || !float.IsFinite(near32) || near32 <= 0.0f
            || !float.IsFinite(far32) || far32 <= near32)
            return false;

        // Reference axis for the basis; switch away from Y near the poles.
        var reference = System.Math.Abs(forward.Y) > 0.9
            ? new OpticalVector(1.0, 0.0, 0.0)
            : new OpticalVector(0.0, 1.0, 0.0);
        // Near-parallel reference/forward would collapse the cross product;
        // TryNormalize rejects it rather than emitting NaN.
        if (!RelativisticOptics.TryNormalize(forward.Cross(reference), out var right))
            return false;
        // up = right x forward already has unit length for a unit forward.
        var up = right.Cross(forward);

        projection = new AtlasProjection(right, up, forward,
            distance, innerHalfAngle, tanHalfFov, near, far);
        return true;
    }

    /// <summary>
    /// Pixel diameter of an observed spherical cap seen along
    /// <paramref name="viewAxis"/>, scaled per axis by the pixel scales and
    /// padded by a tiny relative margin. Rejects caps at or past the horizon
    /// and degenerate input.
    /// </summary>
    internal static bool TryGetObservedPixelDiameter(
        in ObservedSphericalCap cap,
        OpticalVector viewAxis,
        double pixelScaleX,
        double pixelScaleY,
        out double diameter
    )
    {
        diameter = 0.0;
        if (!double.IsFinite(cap.AngularRadius) || cap.AngularRadius < 0.0
            || cap.AngularRadius >= System.Math.PI / 2.0)
            return false;
        var s = cap.SinAngularRadius;
        if (!double.IsFinite(s) || s < 0.0 || s >= 1.0)
            return false;
        if (!double.IsFinite(pixelScaleX) || pixelScaleX <= 0.0
            || !double.IsFinite(pixelScaleY) || pixelScaleY <= 0.0)
            return false;
        if (!RelativisticOptics.TryNormalize(viewAxis, out var n))
            return false;
        var c = n.Z;
        // c > s means the axis lies within 90 degrees minus the angular radius of the z axis, so
        // the whole cap is in front. As c approaches s, w below goes to zero and the diameter
        // diverges, hence the small margin.
        if (!(c > s + 1e-5))
            return false;
        var w = c * c - s * s;
        var dx = c * c + n.X * n.X - s * s;
        var dy = c * c + n.Y * n.Y - s * s;
        if (w <= 0.0 || dx < 0.0 || dy < 0.0
            || !double.IsFinite(w) || !double.IsFinite(dx) || !double.IsFinite(dy))
            return false;
        // For an on-axis cap, n = (0, 0, 1), this reduces to 2 * tan(angular radius) times the
        // pixel scale. With s = 0.5 that is 2 * 0.5 / sqrt(0.75), about 1.155 pixel scales. Off
        // axis, dx or dy grows, so the ellipse stretches along the offset.
        var a = pixelScaleX * (2.0 * s * System.Math.Sqrt(dx) / w);
        var b = pixelScaleY * (2.0 * s * System.Math.Sqrt(dy) / w);
        var d = System.Math.Max(a, b) * (1.0 + 1e-6);
        if (!double.IsFinite(d) || d < 0.0)
            return false;
        diameter = d;
        return true;
    }

    /// <summary>
    /// Project a rest-frame ray to atlas UV in [0, 1] x [0, 1]
    /// (UV = 0.5 * (1 + ndc)). False for rays behind or outside the
    /// projection cone.
    /// </summary>
    public bool TryProjectRestRay(OpticalVector ray, out double u, out double v)
    {
        u = v = 0.0;
        if (!RelativisticOptics.TryNormalize(ray, out var unit))
            return false;

        var depth = Forward.Dot(unit);
        // This also rejects NaN. Rays perpendicular to or behind forward would divide by zero or
        // mirror through the center.
        if (!(depth > 0.0))
            return false;
        // V is negated so the ego up direction maps to smaller V, the top rows of the tile. Rays
        // on the cone edge give exactly 0 or 1 and are accepted.
        var projectedU = 0.5 * (1.0 + Right.Dot(unit) / (depth * TanHalfFov));
        var projectedV = 0.5 * (1.0 - Up.Dot(unit) / (depth * TanHalfFov));
        if (!double.IsFinite(projectedU) || !double.IsFinite(projectedV)
            || projectedU < 0.0 || projectedU > 1.0 || projectedV < 0.0 || projectedV > 1.0)
            return false;
        u = projectedU;
        v = projectedV;
        return true;
    }

    /// <summary>
    /// Reconstruct the radial distance from a raw 32-bit reverse-Z depth
    /// sample: z = near / (a + (1 - a) * depth) with a = near / far, and
    /// radial = z * sqrt(1 + tx^2 + ty^2). UVs outside [0, 1], depths outside
    /// (0, 1] and non-finite results are rejected.
    /// </summary>
    public bool TryReconstructRadialDistance(double u, double v, double depth, out double radial)
    {
        radial = 0.0;
        if (!double.IsFinite(u) || !double.IsFinite(v)
            || u < 0.0 || u > 1.0 || v < 0.0 || v > 1.0
            || !double.IsFinite(depth) || depth <= 0.0 || depth > 1.0)
            return false;
        var epsilon = Near / Far;
        var depthOffset = epsilon / (1.0 - epsilon);
        var zNumerator = Near / (1.0 - epsilon);
        // This equals z = Near / (eps + (1 - eps) * depth). Depth 1 gives Near and depth 0 would
        // give Far, so a larger raw depth means closer. With Near 1 and Far 100, depth 1 yields z
        // = 1 and depth 0.5 yields about 1.98.
        var z = zNumerator / (depth + depthOffset);
        // The tangents are only squared below, so the V flip in TryProjectRestRay need not be
        // mirrored here. The result is the length along the ray, not the planar depth.
        var tangentX = (2.0 * u - 1.0) * TanHalfFov;
        var tangentY = (2.0 * v - 1.0) * TanHalfFov;
        var result = z * System.Math.Sqrt(1.0 + tangentX * tangentX + tangentY * tangentY);
        if (!double.IsFinite(result) || !(result > 0.0))
            return false;
        radial = result;
        return true;
    }
}

/// <summary>
/// Before/after validation token for the solar frame resources: the identity
/// of every input object plus the resource frame and renderer epoch. Any
/// identity or epoch change prevents presentation.
/// </summary>
internal readonly struct SolarFrameToken
{
    internal SolarFrameToken(object snapshot, object viewport, object camera, object sun, int resourceFrame, int rendererEpoch)
    {
        Snapshot = snapshot;
        Viewport = viewport;
        Camera = camera;
        Sun = sun;
        ResourceFrame = resourceFrame;
        RendererEpoch = rendererEpoch;
    }

    internal object Snapshot { get; }
    internal object Viewport { get; }
    internal object Camera { get; }
    internal object Sun { get; }
    internal int ResourceFrame { get; }
    internal int RendererEpoch { get; }

    /// <summary>
    /// Only this token's own fields are checked for null or negative, so a default token never
    /// matches. Identity is by reference, so an equal but distinct snapshot, viewport, camera or
    /// sun still fails.
    /// </summary>
    internal bool Matches(in SolarFrameToken other) =>
        Snapshot is not null
        && Viewport is not null
        && Camera is not null
        && Sun is not null
        && ResourceFrame >= 0
        && RendererEpoch >= 0
        && ReferenceEquals(Snapshot, other.Snapshot)
        && ReferenceEquals(Viewport, other.Viewport)
        && ReferenceEquals(Camera, other.Camera)
        && ReferenceEquals(Sun, other.Sun)
        && ResourceFrame == other.ResourceFrame
        && RendererEpoch == other.RendererEpoch;

    /// <summary>
    /// Presenting needs prepared resources and pending work on top of a matching token. Owns
    /// instead requires that presentation already happened.
    /// </summary>
    internal bool CanPresent(in SolarFrameToken current, bool prepared, bool hasPending)
        => Matches(in current) && prepared && hasPending;

    internal bool Owns(in SolarFrameToken current, bool prepared, bool presented)
        => Matches(in current) && prepared && presented;
}

/// <summary>
/// Only trust a frame slot when the acquired fence and command buffer handles
/// name exactly one sync-ring slot.
/// </summary>
internal static class MainAtlasSlotGuard
{
    /// <summary>
    /// Identifying a single ring slot requires the acquired fence and command
    /// buffer handles to be nonzero and present in matched ring lists exactly
    /// once combined.
    /// </summary>
    internal static bool TryFindAcquiredSlot(
        ReadOnlySpan<nint> fences,
        ReadOnlySpan<nint> commands,
        nint acquiredFence,
        nint recordingCommand,
        out int index,
        out string reason)
    {
        index = -1;
        reason = "validated";
        // Fences and command buffers are paired by position, so both lists must have the same
        // nonzero length.
        if (fences.Length < 1 || fences.Length != commands.Length)
        {
            reason = $"sync ring handle lists empty or mismatched ({fences.Length}/{commands.Length})";
            return false;
        }
        // A zero handle would match any zero entry in the ring, so it is refused before the scan.
        if (acquiredFence == 0 || recordingCommand == 0)
        {
            reason = "acquired frame exposes a zero fence or command buffer handle";
            return false;
        }
        for (var i = 0; i < fences.Length; i++)
        {
            if (fences[i] == acquiredFence && commands[i] == recordingCommand)
            {
                // The scan does not stop at the first hit, so duplicate slots are found. On this
                // failure index still holds the earlier match, so callers must ignore index
                // whenever the result is false.
                if (index >= 0)
                {
                    reason = "acquired frame pair matches multiple sync ring slots; cannot prove unique slot";
                    return false;
                }
                index = i;
            }
        }
        if (index < 0)
        {
            reason = "acquired fence/command buffer pair not present in the sync ring";
            return false;
        }
        return true;
    }
}

/// <summary>
/// Per-frame ownership of bodies in the main atlas: presented, culled and
/// omitted sets, all gated on the current frame token.
/// </summary>
internal sealed class MainAtlasOwnership
{
    /// <summary>
    /// Reference comparison keeps distinct body objects apart even when they override Equals.
    /// </summary>
    private readonly HashSet<object> _presentedBodies =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<object> _culledBodies =
        new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<object> _omittedBodies =
        new(ReferenceEqualityComparer.Instance);
    private object? _token;

    internal object? CurrentToken => _token;
    internal IEnumerable<object> CulledBodies => _culledBodies;
    internal IEnumerable<object> OmittedBodies => _omittedBodies;

    /// <summary>
    /// All three sets are cleared before the new token is adopted, so nothing published for an
    /// earlier frame survives into this one.
    /// </summary>
    internal void BeginFrame(object frameToken)
    {
        ArgumentNullException.ThrowIfNull(frameToken);
        _presentedBodies.Clear();
        _culledBodies.Clear();
        _omittedBodies.Clear();
        _token = frameToken;
    }

    // Token-gated so bodies are only published for the frame that began.
    internal void MarkPresented(object frameToken, IEnumerable<object> bodies)
    {
        if (!ReferenceEquals(frameToken, _token))
            return;
        // Each call replaces the presented set rather than adding to it.
        _presentedBodies.Clear();
        foreach (var body in bodies)
            _presentedBodies.Add(body);
    }

    internal void MarkCulled(object frameToken, IEnumerable<object> bodies)
    {
        if (frameToken is null || !ReferenceEquals(frameToken, _token))
            return;
        _culledBodies.Clear();
        foreach (var body in bodies)
            _culledBodies.Add(body);
    }

    internal void MarkOmitted(object frameToken, IEnumerable<object> bodies)
    {
        if (frameToken is null || !ReferenceEquals(frameToken, _token))
            return;
        _omittedBodies.Clear();
        foreach (var body in bodies)
            _omittedBodies.Add(body);
    }

    /// <summary>
    /// A body counts as owned whether it was presented, culled or omitted. A null or stale token
    /// owns nothing.
    /// </summary>
    internal bool Owns(object frameToken, object body) =>
        frameToken is not null && ReferenceEquals(frameToken, _token)
        && (_presentedBodies.Contains(body) || _culledBodies.Contains(body)
            || _omittedBodies.Contains(body));

    // Ownership in the current frame's published sets, whatever its token.
    internal bool OwnsCurrent(object body) =>
        _token is not null
        && (_presentedBodies.Contains(body) || _culledBodies.Contains(body)
            || _omittedBodies.Contains(body));

    /// <summary>
    /// This returns to the state before the first BeginFrame, so OwnsCurrent stays false until the
    /// next BeginFrame.
    /// </summary>
    internal void Reset()
    {
        _token = null;
        _presentedBodies.Clear();
        _culledBodies.Clear();
        _omittedBodies.Clear();
    }
}

internal static class DescriptorPoolSupport
{
    internal static VkDescriptorPoolSize[] CreatePoolSizes(
        params (IReadOnlyDictionary<VkDescriptorType, int> Descriptors, int Sets)[] layouts)
    {
        // The order of the returned sizes follows dictionary enumeration, and an empty layout list
        // gives an empty array.
        return CombineDescriptorCounts(layouts)
            .Select(pair => new VkDescriptorPoolSize
            {
                Type = pair.Key,
                DescriptorCount = (uint)pair.Value
            })
            .ToArray();
    }

    internal static Dictionary<TDescriptor, int> CombineDescriptorCounts<TDescriptor>(
        params (
        IReadOnlyDictionary<TDescriptor, int> Descriptors,
        int Sets
        )[] layouts
    )
    {
        var counts = new Dictionary<TDescriptor, int>();
        foreach ((IReadOnlyDictionary<TDescriptor, int> descriptors, var sets) in layouts)
        {
            ArgumentNullException.ThrowIfNull(descriptors);
            // A zero or negative set count throws rather than silently contributing nothing.
            if (sets <= 0)
                throw new ArgumentOutOfRangeException(nameof(layouts));
            // Each type's total is per-set count times set count, summed over layouts. For
            // example, 2 uniform buffers times 3 sets plus 1 times 2 sets gives 8. checked turns
            // an int overflow into OverflowException instead of a wrapped pool size.
            foreach ((TDescriptor descriptor, var perSet) in descriptors)
                counts[descriptor] = checked(counts.GetValueOrDefault(descriptor) + perSet * sets);
        }

        return counts;
    }
}

/// <summary>
/// Loads the installed MilkyWay fragment shader, expands its includes, and
/// injects relativistic aberration and Doppler shifting of the sky band.
/// </summary>
internal sealed class MilkyWayShaderSources
{
    private const string FragmentFile = "MilkyWay.frag";

    /// <summary>
    /// The block adds a push constant and a storage buffer at set 2, binding 0, and whatever draws
    /// this shader must supply both. When uq.w equals 1, the direction and colour pass through
    /// unchanged.
    /// </summary>
    private const string Injection = @"// ---- KSARS relativistic background (injected) ----
layout(push_constant) uniform KsarsObserver { vec4 uq; } ksarsObserver;
layout(std430, set = 2, binding = 0) readonly buffer KsarsThermal {
    vec4 samples[1024]; vec4 hot[3];
} ksarsThermal;

// Effective band temperature: the Milky Way texture is a mix of
// starlight and dust; a ~5000 K thermal model is a documented
// first-order approximation for its Doppler chroma shift. The
// prior is only valid inside a limited temperature window: past
// KSARS_MW_TEFF_VALID the fake Rayleigh-Jeans tail of the 5000 K
// model would glow as a saturated blue point forever (the real
// composite spectrum's visible window has long since shifted
// past), so the band term fades out over [VALID, GONE] and lets
// the true blackbody terms - the catalog stars - own the
// extreme-beta cap. The sky correctly goes dark in between.
const float KSARS_MW_TEFF       = 5000.0;
const float KSARS_MW_TEFF_VALID = 4.0e4;
const float KSARS_MW_TEFF_GONE  = 2.0e5;

vec4 ksarsSpectrum(float temperature) {
    if (temperature > 1e8) {
        float r = 1e8 / temperature;
        vec3 xyz = vec3(
            ksarsThermal.hot[0].x + r * (ksarsThermal.hot[0].y + r * ksarsThermal.hot[0].z),
            ksarsThermal.hot[1].x + r * (ksarsThermal.hot[1].y + r * ksarsThermal.hot[1].z),
            ksarsThermal.hot[2].x + r * (ksarsThermal.hot[2].y + r * ksarsThermal.hot[2].z));
        return vec4(xyz / (xyz.x + xyz.y + xyz.z), log(xyz.y) + log(temperature) - 18.420680744);
    }
    float p = clamp(log(temperature) * (1023.0 / 18.420680744), 0.0, 1023.0);
    int i = min(int(floor(p)), 1022);
    return mix(ksarsThermal.samples[i], ksarsThermal.samples[i+1],
        clamp(p - float(i), 0.0, 1.0));
}

vec3 ksarsDisplayRgb(vec3 xyz) {
    vec3 rgb = vec3(
        dot(vec3(3.240969942,-1.537383178,-0.498610760), xyz),
        dot(vec3(-0.969243636,1.875967502,0.041555057), xyz),
        dot(vec3(0.055630080,-0.203976959,1.056971514), xyz));
    float t = 0.0;
    if (rgb.r < 0.0) t = max(t, -rgb.r / (xyz.y - rgb.r));
    if (rgb.g < 0.0) t = max(t, -rgb.g / (xyz.y - rgb.g));
    if (rgb.b < 0.0) t = max(t, -rgb.b / (xyz.y - rgb.b));
    return max(mix(rgb, vec3(xyz.y), t), vec3(0.0)) / xyz.y;
}

// Observed -> rest direction (stable-q inverse aberration) and
// the per-ray Doppler factor D = 2q / (A + q^2 B).
vec3 ksarsRestDirection(vec3 nObs, out float doppler) {
    doppler = 1.0;
    float q = ksarsObserver.uq.w;
    if (q == 1.0) return nObs;
    vec3 u = normalize(ksarsObserver.uq.xyz);
    float A = 0.5 * dot(nObs - u, nObs - u);
    float B = 0.5 * dot(nObs + u, nObs + u);
    vec3 nPerp = nObs - dot(nObs, u) * u;
    doppler = (2.0 * q) / (A + q * q * B);
    return normalize(u * (q * q * B - A) + nPerp * (2.0 * q));
}

// Extended-source transform: for a thermal-modeled band the D^3
// intensity transform is absorbed into the shifted temperature,
// so the visible-band scale is just visLum(T*D)/visLum(T). The
// off-locus residual gain is preserved the same way the star
// path treats non-thermal color structure. mwFade is the
// model-validity fade: once the band's effective temperature
// leaves the window where a 5000 K prior means anything, the
// band's contribution goes to zero rather than glowing as a
// saturated blue point.
vec3 ksarsRelativisticBackground(vec3 rest, float doppler) {
    if (doppler == 1.0) return rest;
    float mwFade = 1.0 - smoothstep(KSARS_MW_TEFF_VALID, KSARS_MW_TEFF_GONE,
        KSARS_MW_TEFF * doppler);
    float restY = dot(rest, vec3(0.212639006, 0.715168679, 0.072192315));
    if (!(restY > 0.0) || !(doppler > 0.0)) return rest * mwFade;
    vec3 xyz = vec3(
        dot(rest, vec3(0.412390799, 0.357584339, 0.180480788)),
        restY,
        dot(rest, vec3(0.019330819, 0.119194780, 0.950532152)));
    float sum = xyz.x + xyz.y + xyz.z;
    if (!(sum > 0.0)) return rest * mwFade;
    vec3 originalXyz = xyz / sum;
    vec4 restS = ksarsSpectrum(KSARS_MW_TEFF);
    vec4 shiftS = ksarsSpectrum(KSARS_MW_TEFF * doppler);
    if (!(shiftS.y > 0.0) || !(restS.y > 0.0)) return rest * mwFade;
    float logD = log(doppler);
    float weight = exp(-logD * logD);
    vec3 gain = mix(vec3(1.0), originalXyz / restS.xyz, weight);
    vec3 chroma = shiftS.xyz * gain;
    float csum = chroma.x + chroma.y + chroma.z;
    if (!(csum > 0.0)) return rest * mwFade;
    vec3 rgbPerY = ksarsDisplayRgb(chroma / csum);
    return rgbPerY * restY * exp(shiftS.w - restS.w) * mwFade;
}
";

    internal MilkyWayShaderSources(string fragment)
    {
        Fragment = fragment;
    }

    internal string Fragment { get; }

    internal static MilkyWayShaderSources LoadInstalled() =>
        Load(SolarGlowShaderSources.ResolveShaderRoot(typeof(KSA.Program).Assembly.Location));

    internal static MilkyWayShaderSources Load(string shaderRoot)
    {
        // The root is made absolute so the prefix check on includes compares absolute paths on
        // both sides.
        var root = Path.GetFullPath(shaderRoot);
        var expanded = ExpandFile(root, Path.Combine(root, FragmentFile),
            new HashSet<string>());
        return new MilkyWayShaderSources(AdaptFragment(expanded));
    }

    private static string ReadNormalized(string path)
    {
        if (!File.Exists(path))
            throw new InvalidOperationException("milky way shader sources unsupported: missing '" + path + "'");
        // Line endings are unified so the split on '\n' and the seams in AdaptFragment, which
        // assume '\n', match however the file was saved.
        return File.ReadAllText(path).Replace("\r\n", "\n").Replace("\r", "\n");
    }

    // Recursive include resolution for the fragment shader.
    private static readonly System.Text.RegularExpressions.Regex IncludePattern =
        new(@"^[ \t]*#include[ \t]+[""<]([^"">]+)["">]",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    private static string ExpandFile(string root, string path, HashSet<string> stack)
    {
        var full = Path.GetFullPath(path);
        // The set holds only the current include chain, and each file is removed in finally. A
        // file included from two separate branches therefore expands twice, while a true cycle
        // throws.
        if (!stack.Add(full))
            throw new InvalidOperationException(
                "milky way shader sources unsupported: include cycle at '" + full + "'");
        try
        {
            var text = ReadNormalized(full);
            var output = new System.Text.StringBuilder(text.Length);
            var directory = Path.GetDirectoryName(full)!;
            foreach (var line in text.Split('\n'))
            {
                var match = IncludePattern.Match(line);
                if (!match.Success)
                {
                    output.Append(line).Append('\n');
                    continue;
                }
                var included = Path.GetFullPath(Path.Combine(directory, match.Groups[1].Value));
                // Includes must stay inside the shader root.
                if (!included.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        $"milky way shader sources unsupported: include '{match.Groups[1].Value}' in '{full}' escapes the shader root");
                output.Append(ExpandFile(root, included, stack));
            }
            return output.ToString();
        }
        finally
        {
            stack.Remove(full);
        }
    }

    private static string ReplaceOnce(string text, string seam, string replacement, string pass)
    {
        var first = text.IndexOf(seam, StringComparison.Ordinal);
        if (first < 0)
            throw new InvalidOperationException("milky way shader sources unsupported: " + pass + " seam missing");
        // Exactly one occurrence is required. A missing or repeated seam throws rather than
        // patching the wrong place or patching twice.
        if (text.IndexOf(seam, first + seam.Length, StringComparison.Ordinal) >= 0)
            throw new InvalidOperationException("milky way shader sources unsupported: " + pass + " seam duplicated");
        return string.Concat(text.AsSpan(0, first), replacement, text.AsSpan(first + seam.Length));
    }

    private static string InsertBeforeOnce(string text, string marker, string injection, string pass)
    {
        var first = text.IndexOf(marker, StringComparison.Ordinal);
        if (first < 0)
            throw new InvalidOperationException("milky way shader sources unsupported: " + pass + " insertion marker missing");
        if (text.IndexOf(marker, first + marker.Length, StringComparison.Ordinal) >= 0)
            throw new InvalidOperationException("milky way shader sources unsupported: " + pass + " insertion marker duplicated");
        return string.Concat(text.AsSpan(0, first), injection, text.AsSpan(first));
    }

    private static string AdaptFragment(string expanded)
    {
        // Order matters here. The injected declarations must precede main so their functions are
        // defined before use, and the aberration pass declares ksarsDoppler, which the output pass
        // reads.
        var adapted = InsertBeforeOnce(expanded, "void main()", Injection, "observer");
        // This is inserted before the galactic-plane step, so that step and everything after it
        // work on the rest-frame direction rather than the observed one.
        adapted = InsertBeforeOnce(adapted, @"    sampleDir   = (global.camera.galacticPlane",
            "    float ksarsDoppler;\n    sampleDir = ksarsRestDirection(sampleDir, ksarsDoppler);\n",
            "aberration");
        adapted = ReplaceOnce(adapted, @"    outColor = vec4(result, 1.0);",
            "    result = ksarsRelativisticBackground(result, ksarsDoppler);\n    outColor = vec4(result, 1.0);",
            "output");
        return adapted;
    }
}

/// <summary>
/// Render technique that draws distant celestial spheres with the native
/// DistantSphere shaders and sphere mesh into an object capture target.
/// </summary>
internal sealed class NativeCelestialCaptureAdapter : RenderTechnique
{
    private readonly GpuTextureSystem _textureSystem;
    private readonly RenderCore.Mesh.SimpleVkMesh _mesh;
    private bool _disposed;

    internal bool RecordingRecovered { get; private set; } = true;

    internal unsafe NativeCelestialCaptureAdapter(Core.Renderer renderer, ObjectCaptureContext context)
        : base(
            "KSARS_NativeCelestialSource",
            renderer,
            context.Target,
            [
                ModLibrary.Get<ShaderReference>("DistantSphereVert"),
                ModLibrary.Get<ShaderReference>("DistantSphereFrag")
            ],
            [])
    {
        // If any step fails, Dispose releases whatever was already created before the exception is
        // rethrown.
        try
        {
            _textureSystem = Program.Instance.TextureSystem;
            _mesh = ModLibrary.Get<MeshReference>("Sphere").DeviceMesh;
            // One range covers the whole DistantSphereData struct and is visible to both the
            // vertex and fragment stages.
            VkPushConstantRange range = new()
            {
                StageFlags = VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex,
                Offset = (Brutal.ByteSize32)Brutal.ByteSize.Zero,
                Size = (Brutal.ByteSize32)Brutal.ByteSize.Of<DistantSphereData>()
            };

            // This order fixes the set indices: global bindings at set 0, textures at set 1 and
            // the capture material at set 2.
            Span<VkDescriptorSetLayout> sets =
            [
                GlobalShaderBindings.DescriptorSetLayout,
                _textureSystem.Layout,
                context.MaterialLayout
            ];

            PipelineLayout = renderer.Device.CreatePipelineLayout(sets, [range]);
            RebuildFrameResources();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    protected override VertexInput MakeVertexInput()
    {
        // Two float3 attributes and one float2, each in its own binding, at locations 0, 1 and 2.
        return new VertexInput(3, 12)
            .AddAttributeBinding<float3>(0, 0)
            .AddAttributeBinding<float3>(1, 1)
            .AddAttributeBinding<float2>(2, 2);
    }

    protected override unsafe void OnRebuildFrameResources()
    {
        CreatePipeline(VkPrimitiveTopology.TriangleList, VkCullModeFlags.Back, VkFrontFace.CounterClockwise,
            VkPolygonMode.Fill, RenderingPresets.ReverseZDepthStencil.DepthTestWrite,
            Brutal.VulkanApi.Abstractions.Presets.BlendState.BlendColorAlpha,
            ref Pipeline);
    }

    /// <summary>
    /// Records one distant sphere into the context target with direct BeginRendering/EndRendering,
    /// then restores the global viewport.
    /// </summary>
    internal void Record(CommandBuffer commandBuffer, ObjectCaptureContext context, in DistantSphereData data)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(NativeCelestialCaptureAdapter));
        ArgumentNullException.ThrowIfNull(context);
        // The pipeline was built for the target passed to the base constructor, so another target
        // object is rejected.
        if (!ReferenceEquals(context.Target, RenderPassInfo))
            throw new InvalidOperationException("Record target must be the context target this adapter was built for");

        // Stays false unless EndRendering runs.
        RecordingRecovered = false;
        var began = false;
        var ended = false;
        try
        {
            try
            {
                // Color and depth are both cleared to zero, the far end of reverse Z.
                context.Target.BeginRendering(commandBuffer, new VkClearValue(), new VkClearValue(),
                    VkAttachmentLoadOp.Clear, VkAttachmentLoadOp.Clear);
                began = true;
                commandBuffer.BindPipeline(VkPipelineBindPoint.Graphics, Pipeline);
                commandBuffer.SetViewport(0, stackalloc[] { new VkViewport { Width = context.TileSize, Height = context.TileSize, MinDepth = 0f, MaxDepth = 1f } });
                commandBuffer.SetScissor(0, stackalloc[] { new VkRect2D(context.Target.Extent) });

                // Sets in layout order. The material's one dynamic offset is zero, where its only
                // record is written.
                Span<VkDescriptorSet> sets = [context.GlobalSet, _textureSystem.DescriptorSet, context.MaterialSet];
                Span<Brutal.ByteSize32> offsets = [(Brutal.ByteSize32)Brutal.ByteSize.Zero];
                commandBuffer.BindDescriptorSets(VkPipelineBindPoint.Graphics, PipelineLayout, 0, sets, offsets);
                commandBuffer.PushConstants(PipelineLayout, VkShaderStageFlags.Fragment | VkShaderStageFlags.Vertex, Brutal.ByteSize.Zero, data);

                _mesh.BindIndices(commandBuffer);
                _mesh.BindVertexStream(commandBuffer, RenderCore.Mesh.MeshAttribute.Position, 0);
                _mesh.BindVertexStream(commandBuffer, RenderCore.Mesh.MeshAttribute.Normal, 1);
                _mesh.BindVertexStream(commandBuffer, RenderCore.Mesh.MeshAttribute.TextureCoords, 2);
                commandBuffer.DrawIndexed(_mesh.IndexCount);
            }
            finally
            {
                if (began)
                {
                    context.Target.EndRendering(commandBuffer);
                    ended = true;
                }
            }
        }
        finally
        {
            // Runs on every path, so the game's viewport is always back in place.
            Program.SetViewport(commandBuffer);
            if (ended) RecordingRecovered = true;
        }
    }

    public override void Dispose()
    {
        // The flag makes Dispose idempotent, so the call from the constructor's failure path and a
        // later call by the owner do not dispose the base twice.
        if (_disposed)
            return;
        _disposed = true;
        base.Dispose();
    }
}
