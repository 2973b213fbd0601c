/*
 * Builds patched GLSL sources for a sun-glare pass from shader files under a root directory. Load
 * locates the fragment, blur and merge shaders under PostProcess. ExpandFile recursively inlines
 * their quoted #include lines, and the Adapt passes then rewrite fixed text seams through
 * ReplaceOnce and InsertBeforeOnce. Both helpers throw InvalidOperationException when a seam is
 * absent or repeated. The intersect header is edited during expansion, before its text is inlined,
 * and the finished merge text supplies the MAIN_COLOR_FORMAT token. Every failure surfaces as the
 * same exception type with an "unsupported" message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace KSARS.Visuals;

// Loads the installed KSA sunbloom shader chain, inlines its includes and
// applies a fixed set of textual seam edits. Each seam must occur exactly
// once; otherwise Load throws and the glow technique fails closed.
//
// Fragment edits:
//  - the intersect include renames the stock insideSun to ksarsStockInsideSun
//    and injects the atlas bindings, the push constants and a transformed
//    insideSun that tests against 2R / distance;
//  - helper functions are injected ahead of "float outerSun(";
//  - the depth cull calls ksarsVisibility, which still culls on scene depth
//    and additionally on the atlas body depth tiles;
//  - cloud alpha multiplies the cull, and the glow terms are zeroed for
//    unsupported anchors.
// Blur edits: the atmosphere bindings are stripped, the UI coverage set is
// remapped to 5, allBloomAndFlare early-returns when !ksarsParams.info.z, and
// the clamp argument order is corrected.
// Merge edits: the push constants are injected and the additive bloom write is
// scaled by glareScale.y and bounded.
// MAIN_COLOR_FORMAT is read back from the merge shader as metadata.
internal sealed class SolarGlowShaderSources
{
    /// <summary>
    /// Load joins the first three names under root/PostProcess. ExpandFile compares IntersectFile
    /// and BlurFile with each expanded file's name, case-sensitively, to pick a per-file edit, so
    /// those edits apply wherever the files are reached in the include tree.
    /// </summary>
    private const string FragmentFile = "sunbloom.frag";
    private const string BlurFile = "sunbloom_blur.comp";
    private const string MergeFile = "sunbloom_merge.comp";
    private const string IntersectFile = "sunbloom_intersect.glsl";

    // Injected ahead of the intersect include guard: atlas bindings, push
    // constants and the replacement insideSun helper.
    private const string IntersectInjection = """
        struct KsarsAtlasBody
        {
            vec4 rightTan;
            vec4 upNear;
            vec4 fwdFar;
            vec4 sourceInfo;
        };
        layout (std140, set = 4, binding = 0) uniform KsarsAtlasBodies
        {
            KsarsAtlasBody bodies[3];
        } ksarsAtlas;
        layout (set = 4, binding = 2) uniform sampler2D ksarsDepthTiles[3];

        layout (push_constant) uniform KsarsGlareParams
        {
            vec4 observerUq;
            vec4 solarRest;
            ivec4 info;
            vec4 glareScale;
        } ksarsParams;

        vec3 ksarsInverseRest(vec3 nObs)
        {
            vec3 u = ksarsParams.observerUq.xyz;
            float q = ksarsParams.observerUq.w;
            float qq = q * q;
            float a = 0.5 * dot(nObs - u, nObs - u);
            float b = 0.5 * dot(nObs + u, nObs + u);
            vec3 nPerp = nObs - dot(nObs, u) * u;
            return normalize(u * (qq * b - a) + nPerp * (2.0 * q));
        }

        bool insideSun(vec2 pixelUV)
        {
            if (ksarsParams.info.z == 0)
            {
                return false;
            }

            if (ksarsParams.observerUq.w == 1.0)
            {
                return ksarsStockInsideSun(pixelUV);
            }

            // pixelUV arrives centered [-0.5, 0.5] like the stock helper; ndc = uv * 2.
            vec2 ndc = pixelUV * 2.;
            vec4 clipFar = vec4(ndc, 1.0, 1.0);
            vec4 viewFar = global.camera.inverseProjection * clipFar;
            vec3 nObs = normalize(mat3(global.camera.inverseView) * viewFar.xyz);
            vec3 nRest = ksarsInverseRest(nObs);
            // The stock ray test uses a sphere of radius 2 * sunRadius (the
            // RaySphereIntersection argument is a radius), so the transformed
            // inside test also measures against 2R / distance.
            float fwdZ = dot(nRest, normalize(ksarsParams.solarRest.xyz));
            if (fwdZ <= 0.0)
            {
                return false;
            }

            float radiusRatio = ksarsParams.solarRest.w * 2.0;
            return 1.0 - fwdZ * fwdZ <= radiusRatio * radiusRatio;
        }

        """;

    /// <summary>
    /// Inserted before the outerSun definition, these helpers read ksarsParams, ksarsAtlas and
    /// ksarsInverseRest from the intersect injection. ksarsBodyOccludes turns a tile depth back
    /// into view z with b / (depth + a), where ratio = near / far. With near 1 and far 3, a = 0.5
    /// and b = 1.5, so depth 1 gives z 1 (near) and depth 0 gives z 3 (far). Tiles with depth 0 are
    /// skipped. Returning 0 culls the pixel: off screen, when the scene-depth test fails, or when a
    /// non-solar body tile holds a surface nearer than the solar disc front.
    /// </summary>
    private const string FragmentHelpers = """
        vec3 ksarsRestDirection(vec2 uv)
        {
            vec4 clipFar = vec4(uv * 2.0 - 1.0, 1.0, 1.0);
            vec4 viewFar = global.camera.inverseProjection * clipFar;
            vec3 nObs = normalize(mat3(global.camera.inverseView) * viewFar.xyz);
            if (ksarsParams.observerUq.w == 1.0)
            {
                return nObs;
            }

            return ksarsInverseRest(nObs);
        }

        float ksarsSolarFront(vec3 nRest)
        {
            KsarsAtlasBody solarBody = ksarsAtlas.bodies[ksarsParams.info.y];
            float z = dot(nRest, solarBody.fwdFar.xyz);
            vec2 t = vec2(dot(nRest, solarBody.rightTan.xyz), dot(nRest, solarBody.upNear.xyz));
            float radiusRatio = ksarsParams.solarRest.w;
            float disc = radiusRatio * radiusRatio - dot(t, t);
            if (z <= 0.0 || disc < 0.0)
            {
                return solarBody.sourceInfo.y;
            }

            return solarBody.sourceInfo.y * (z - sqrt(disc));
        }

        float ksarsBodyOccludes(vec3 nRest)
        {
            float solarFront = ksarsSolarFront(nRest);
            for (int i = 0; i < ksarsParams.info.x; i++)
            {
                if (i == ksarsParams.info.y)
                {
                    continue;
                }

                KsarsAtlasBody body = ksarsAtlas.bodies[i];
                float z = dot(nRest, body.fwdFar.xyz);
                if (!(z > 0.0))
                {
                    continue;
                }

                float inv = 1.0 / (z * body.rightTan.w);
                vec2 bodyUv = vec2(0.5 * (1.0 + dot(nRest, body.rightTan.xyz) * inv),
                    0.5 * (1.0 - dot(nRest, body.upNear.xyz) * inv));
                if (any(lessThan(bodyUv, vec2(0.0))) || any(greaterThan(bodyUv, vec2(1.0))))
                {
                    continue;
                }

                ivec2 tileSize = textureSize(ksarsDepthTiles[i], 0);
                ivec2 coord = clamp(ivec2(bodyUv * vec2(tileSize)), ivec2(0), tileSize - 1);
                float depth = texelFetch(ksarsDepthTiles[i], coord, 0).r;
                if (depth <= 0.0 || depth > 1.0)
                {
                    continue;
                }

                float ratio = body.upNear.w / body.fwdFar.w;
                float a = ratio / (1.0 - ratio);
                float b = body.upNear.w / (1.0 - ratio);
                float sourceZ = b / (depth + a);
                vec2 rayXY = (2.0 * bodyUv - 1.0) * body.rightTan.w;
                float radial = sourceZ * sqrt(1.0 + dot(rayXY, rayXY));
                if (radial > 0.0 && radial < solarFront)
                {
                    return 1.0;
                }
            }

            return 0.0;
        }

        float ksarsVisibility(vec2 uv, float sunDepth)
        {
            if (any(lessThan(uv, vec2(0.0))) || any(greaterThan(uv, vec2(1.0))))
            {
                return 0.0;
            }

            float sceneDepth = textureLod(inputDepth, uv, 0).r;
            float flareSunDepth = ksarsParams.observerUq.w == 1.0 ? sunDepth : 0.0;
            float vis = flareSunDepth < sceneDepth ? 0.0f : 1.0f;
            if (vis < 0.5 || ksarsParams.info.x <= 1)
            {
                return vis;
            }

            return ksarsBodyOccludes(ksarsRestDirection(uv)) > 0.5 ? 0.0 : 1.0;
        }

        """;

    /// <summary>
    /// Same four 16-byte rows as the KsarsGlareParams block in the intersect injection, 64 bytes in
    /// all, matching GlarePushByteCount. It is placed before void main() so the merge write can
    /// read glareScale.y.
    /// </summary>
    private const string MergePushInjection = """
        layout (push_constant) uniform KsarsGlareParams
        {
            vec4 observerUq;
            vec4 solarRest;
            ivec4 info;
            vec4 glareScale;
        } ksarsParams;

        """;

    /// <summary>
    /// Used without Multiline on each split line, so ^ is the line start. Only quoted includes are
    /// captured; angle-bracket includes pass through unchanged. Anything after the closing quote on
    /// a matched line is dropped together with the directive.
    /// </summary>
    private static readonly Regex IncludePattern = new(
        @"^[ \t]*#include[ \t]+""([^""]+)""",
        RegexOptions.Compiled);

    /// <summary>
    /// Multiline lets ^ match after any newline in the whole merge text. Only the first define
    /// counts, and only its \w+ token is kept, so "#  define MAIN_COLOR_FORMAT foo // x" yields
    /// "foo".
    /// </summary>
    private static readonly Regex MainColorFormatPattern = new(
        @"^[ \t]*#[ \t]*define[ \t]+MAIN_COLOR_FORMAT[ \t]+(\w+)",
        RegexOptions.Compiled | RegexOptions.Multiline);

    // GLSL vertex half: the standard fullscreen triangle (gl_VertexIndex 0/1/2).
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

    // Four vec4 push-constant rows: 64 bytes.
    internal const int GlarePushByteCount = 64;

    /// <summary>
    /// Only Load calls this, and only after every edit and the format lookup have succeeded, so an
    /// instance never holds a partly patched set.
    /// </summary>
    private SolarGlowShaderSources(
        string fragmentSource,
        string blurSource,
        string mergeSource,
        string mainColorFormatGlsl)
    {
        FragmentSource = fragmentSource;
        BlurSource = blurSource;
        MergeSource = mergeSource;
        MainColorFormatGlsl = mainColorFormatGlsl;
    }

    internal string FragmentSource { get; }
    internal string BlurSource { get; }
    internal string MergeSource { get; }
    internal string MainColorFormatGlsl { get; }

    internal static string ResolveShaderRoot(string assemblyLocation)
    {
        // GetDirectoryName returns null for a root path such as "C:\". Otherwise
        // "/opt/game/Game.dll" maps to "/opt/game/Content/Core/Shaders".
        string? directory = Path.GetDirectoryName(assemblyLocation);
        return directory is null
            ? throw new InvalidOperationException(
                "solar glare shader sources unsupported: KSA assembly directory unresolved")
            : Path.Combine(directory, "Content", "Core", "Shaders");
    }

    internal static SolarGlowShaderSources LoadInstalled()
    {
        // Takes the directory of the assembly that defines KSA.Program as the install directory.
        return Load(ResolveShaderRoot(typeof(KSA.Program).Assembly.Location));
    }

    internal static SolarGlowShaderSources Load(string shaderRoot)
    {
        // Normalized once so the prefix test in ExpandFile compares it with include paths that
        // also went through GetFullPath.
        string root = Path.GetFullPath(shaderRoot);
        string fragmentPath = Path.Combine(root, "PostProcess", FragmentFile);
        string blurPath = Path.Combine(root, "PostProcess", BlurFile);
        string mergePath = Path.Combine(root, "PostProcess", MergeFile);

        // Each top-level file gets a fresh include stack. A header may therefore appear in all
        // three outputs, and only recursion within one file's tree counts as a cycle. Expansion
        // runs before adaptation so that seams living in included headers can be found.
        string rawFragment = ExpandFile(root, fragmentPath, new HashSet<string>());
        string fragment = AdaptFragment(rawFragment);
        // Only the blur expansion asks for stripping. The strip runs on the blur file's own text
        // before its includes are scanned, so the deleted atmosphere #include lines are never
        // followed.
        string rawBlur = ExpandFile(
            root,
            blurPath,
            new HashSet<string>(),
            stripAtmosphereBindings: true);
        string blur = AdaptBlur(rawBlur);
        string rawMerge = ExpandFile(root, mergePath, new HashSet<string>());
        string merge = AdaptMerge(rawMerge);
        // Read after AdaptMerge; neither merge edit touches this define.
        Match m = MainColorFormatPattern.Match(merge);
        if (!m.Success)
        {
            throw new InvalidOperationException(
                "solar glare shader sources unsupported: " +
                "MAIN_COLOR_FORMAT define missing from merge shader");
        }

        return new SolarGlowShaderSources(fragment, blur, merge, m.Groups[1].Value);
    }

    private static string ReadNormalized(string path)
    {
        if (!File.Exists(path))
        {
            throw new InvalidOperationException(
                $"solar glare shader sources unsupported: missing '{path}'");
        }

        string text = File.ReadAllText(path);
        // Line endings are folded to \n so that seams written with \n in this class also match
        // files saved with CRLF or lone CR.
        return text.Replace("\r\n", "\n").Replace("\r", "\n");
    }

    /// <summary>
    /// Returns the file text with each matching include line replaced by the recursive expansion of
    /// its target, resolved relative to the including file's directory. stack holds the full paths
    /// currently being expanded, and meeting one again throws as a cycle. The finally removes the
    /// path on the way out, so a header included from two sibling branches is inlined twice rather
    /// than rejected.
    /// </summary>
    private static string ExpandFile(
        string root,
        string path,
        HashSet<string> stack,
        bool stripAtmosphereBindings = false)
    {
        string full = Path.GetFullPath(path);
        if (!stack.Add(full))
        {
            throw new InvalidOperationException(
                $"solar glare shader sources unsupported: include cycle at '{full}'");
        }

        try
        {
            string text = ReadNormalized(full);
            // Each inlined copy of the intersect header is edited on its own, before its lines are
            // scanned. The injection lands before the guard's closing #endif, so it stays inside
            // the guarded region.
            if (Path.GetFileName(full) == IntersectFile)
            {
                text = AdaptIntersectHeader(text);
            }
            else if (stripAtmosphereBindings && Path.GetFileName(full) == BlurFile)
            {
                text = StripBlurAtmosphereBindings(text);
            }

            var sb = new StringBuilder(text.Length);
            string? directory = Path.GetDirectoryName(full);
            // A file ending in \n splits into a final empty element, so every expanded file gains
            // one extra trailing newline.
            string[] lines = text.Split('\n');
            foreach (string line in lines)
            {
                Match m = IncludePattern.Match(line);
                if (!m.Success)
                {
                    sb.Append(line).Append('\n');
                    continue;
                }

                // "../Atmosphere/X.glsl" from root/PostProcess resolves to root/Atmosphere/X.glsl.
                // The check appends a separator to root, so a sibling directory such as rootOther
                // is rejected, with case ignored.
                string child = Path.GetFullPath(Path.Combine(directory!, m.Groups[1].Value));
                if (!child.StartsWith(root + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"solar glare shader sources unsupported: include '{m.Groups[1].Value}' in '{full}' escapes the shader root");
                }

                // The flag passes down, but only a file with the blur file's name is actually
                // stripped.
                sb.Append(ExpandFile(root, child, stack, stripAtmosphereBindings));
            }

            return sb.ToString();
        }
        finally
        {
            stack.Remove(full);
        }
    }

    /// <summary>
    /// pass only labels the exception message. The duplicate search starts just past the first
    /// match, so overlapping occurrences do not count: seam "aa" in "aaa" is accepted.
    /// </summary>
    private static string ReplaceOnce(string text, string seam, string replacement, string pass)
    {
        int first = text.IndexOf(seam, StringComparison.Ordinal);
        if (first < 0)
        {
            throw new InvalidOperationException(
                $"solar glare shader sources unsupported: {pass} seam missing");
        }

        if (text.IndexOf(seam, first + seam.Length, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidOperationException(
                $"solar glare shader sources unsupported: {pass} seam duplicated");
        }

        // An empty replacement deletes the seam but keeps the newline around it.
        return text[..first] + replacement + text[(first + seam.Length)..];
    }

    private static string InsertBeforeOnce(string text, string marker, string injection, string pass)
    {
        int first = text.IndexOf(marker, StringComparison.Ordinal);
        if (first < 0)
        {
            throw new InvalidOperationException(
                $"solar glare shader sources unsupported: {pass} insertion marker missing");
        }

        if (text.IndexOf(marker, first + marker.Length, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidOperationException(
                $"solar glare shader sources unsupported: {pass} insertion marker duplicated");
        }

        // Unlike ReplaceOnce, this keeps the marker, now directly after the injected text.
        return text[..first] + injection + text[first..];
    }

    /// <summary>
    /// The rename must run first. The injection defines a new "bool insideSun(vec2 pixelUV)" that
    /// calls ksarsStockInsideSun, so renaming after inserting would find two signatures and throw
    /// as duplicated.
    /// </summary>
    private static string AdaptIntersectHeader(string text)
    {
        text = ReplaceOnce(
            text,
            "bool insideSun(vec2 pixelUV)",
            "bool ksarsStockInsideSun(vec2 pixelUV)",
            "intersect stock helper rename");
        // The marker has no space after #endif and must match the installed header byte for byte.
        return InsertBeforeOnce(text, "#endif// SUNBLOOM_INTERSECT_INCLUDED",
            IntersectInjection, "intersect helper injection");
    }

    /// <summary>
    /// Every seam is matched verbatim, spaces included. The multi-line raw strings keep four
    /// leading spaces per line, measured against the indentation of their closing quotes, so the
    /// stock text must use that same indentation.
    /// </summary>
    private static string AdaptFragment(string text)
    {
        text = InsertBeforeOnce(text,
            "float outerSun(vec2 uv, vec2 ssSunPos, float sunRadius, float sunRadiusFactor) {",
            FragmentHelpers, "fragment helper injection");
        // ksarsVisibility keeps the stock depth comparison only when observerUq.w is 1, adds the
        // atlas-tile test, and takes inUV because it samples inputDepth in 0..1 coordinates.
        text = ReplaceOnce(text,
            "float depthCull = (sunData.sunDepth) < depth  ? 0.0f : 1.0f;",
            "float depthCull = ksarsVisibility(inUV, sunData.sunDepth);",
            "fragment depth cull");
        // Multiplying instead of assigning keeps a depth-culled pixel at 0 under clouds. The clamp
        // holds the alpha factor in [0, 1].
        text = ReplaceOnce(text,
            "depthCull = textureLod(mainColor, inUV, 0.0).a;",
            "depthCull *= clamp(textureLod(mainColor, inUV, 0.0).a, 0.0, 1.0);",
            "fragment cloud alpha");
        // With info.z equal to 0, the && short-circuits and the near-surface anchor branch is
        // skipped.
        text = ReplaceOnce(text,
            """
                if (sunWorldDist < showSurfDist * 0.78)
                {
                    vec2 sunPosNoDivide = sunData.screenspaceSunPosition - halfUV;
            """,
            """
                if (ksarsParams.info.z != 0 && sunWorldDist < showSurfDist * 0.78)
                {
                    vec2 sunPosNoDivide = sunData.screenspaceSunPosition - halfUV;
            """,
            "fragment near-surface anchor adjustment");
        // This edit and the next one zero the inner and outer glow terms when info.z is 0, the
        // same flag that makes the injected insideSun return false.
        text = ReplaceOnce(text,
            """
                innerSunTemp = innerSun(
                    pixelUV,
                    sunPos,
                    sunRadius * sunData.sunGlowRadiusMultiplier * sunData.innerGlowRadiusScalar * occScale
                    );
            """,
            """
                innerSunTemp = ksarsParams.info.z != 0 ? innerSun(
                    pixelUV,
                    sunPos,
                    sunRadius * sunData.sunGlowRadiusMultiplier * sunData.innerGlowRadiusScalar * occScale
                    ) : 0.0;
            """,
            "fragment inner sun anchor fallback");
        text = ReplaceOnce(text,
            "float outerSun = outerSunGlowNoDither(pixelUV, sunPos, sunRadius, sunGlowRadius*occScale);",
            "float outerSun = ksarsParams.info.z != 0 ? outerSunGlowNoDither(pixelUV, sunPos, sunRadius, sunGlowRadius*occScale) : 0.0;",
            "fragment outer glow anchor fallback");
        return text;
    }

    /// <summary>
    /// Runs on the blur file's own text before its includes are expanded. Each of the five seams
    /// must appear exactly once. The edits delete the set-5 atmosphere define, both atmosphere
    /// includes and the five set-4 LUT samplers, then move the UI coverage set from 6 to 5.
    /// </summary>
    private static string StripBlurAtmosphereBindings(string text)
    {
        text = ReplaceOnce(
            text,
            "#define ATMOSPHERE_DATA_SET 5",
            "",
            "blur atmosphere data set");
        text = ReplaceOnce(
            text,
            """
            #include "../Atmosphere/AtmosphereDataUbo.glsl"
            """,
            "",
            "blur atmosphere data include");
        text = ReplaceOnce(
            text,
            """
            #include "../Atmosphere/AtmosphereFunctions.glsl"
            """,
            "",
            "blur atmosphere functions include");
        text = ReplaceOnce(
            text,
            """
            layout (set = 4, binding = 0) uniform sampler2DArray transmittanceLut;
            layout (set = 4, binding = 1) uniform sampler3D aerialPerspectiveColorRGBTransmittanceRLut;
            layout (set = 4, binding = 2) uniform sampler3D aerialPerspectiveTransmittanceGBLut;
            layout (set = 4, binding = 3) uniform sampler2D aerialRangeLut;
            layout (set = 4, binding = 4) uniform sampler2DArray multipleScatteringLut;
            """,
            "",
            "blur atmosphere lut bindings");
        text = ReplaceOnce(
            text,
            "#define UI_COVERAGE_MASK_SET 6",
            "#define UI_COVERAGE_MASK_SET 5",
            "blur ui coverage set remap");
        return text;
    }

    /// <summary>
    /// Runs on expanded text, so these seams may sit in an included file. The early return makes
    /// allBloomAndFlare give black when info.z is 0. GLSL clamp takes (value, min, max):
    /// screenspaceSunRadius 0.5 gives 10, capped at 5, and 50 gives 0.1, raised to 0.3.
    /// </summary>
    private static string AdaptBlur(string text)
    {
        text = ReplaceOnce(text,
            "vec3 allBloomAndFlare(vec2 uv, vec2 sunPos, vec2 _) {",
            "vec3 allBloomAndFlare(vec2 uv, vec2 sunPos, vec2 _) {\n    if (ksarsParams.info.z == 0) { return vec3(0.0); }",
            "blur unsupported-anchor early return");
        return ReplaceOnce(text,
            "float distScale = clamp(0.3, 5.0, 5.0 / sunData.screenspaceSunRadius);",
            "float distScale = clamp(5.0 / sunData.screenspaceSunRadius, 0.3, 5.0);",
            "blur distScale undefined-clamp fix");
    }

    /// <summary>
    /// The push block goes before the single "void main()". The additive write scales bloom by
    /// glareScale.y, floors each channel at 0 and caps it at 65504, so bloom 2.0 with scale 0.5
    /// adds 1.0. The seam includes its four leading spaces.
    /// </summary>
    private static string AdaptMerge(string text)
    {
        text = InsertBeforeOnce(text, "void main()", MergePushInjection,
            "merge push injection");
        return ReplaceOnce(text,
            "    vec4 finalColor = screenCol + vec4(bloom.rgb, 0.0);",
            "    vec4 finalColor = screenCol + vec4(min(max(bloom.rgb * ksarsParams.glareScale.y, vec3(0.0)), vec3(65504.0)), 0.0);",
            "merge bounded doppler-scaled additive write");
    }
}
