#version 450
// Stand-in for the game's sunbloom blur pass: a box blur of the glow plus the lens flare, dimmed by sun visibility and UI coverage.
layout (local_size_x = 8, local_size_y = 8) in;
#define ATMOSPHERE_DATA_SET 5
#define UI_COVERAGE_MASK_SET 6
layout (set = 4, binding = 0) uniform sampler2DArray transmittanceLut;
layout (set = 4, binding = 1) uniform sampler3D aerialPerspectiveColorRGBTransmittanceRLut;
layout (set = 4, binding = 2) uniform sampler3D aerialPerspectiveTransmittanceGBLut;
layout (set = 4, binding = 3) uniform sampler2D aerialRangeLut;
layout (set = 4, binding = 4) uniform sampler2DArray multipleScatteringLut;
#include "../Atmosphere/AtmosphereDataUbo.glsl"
#include "../Atmosphere/AtmosphereFunctions.glsl"
layout (set = 2, binding = 0, rgba16f) uniform writeonly image2D blurImage;
layout (set = 2, binding = 2) uniform sampler2D glowImage;
layout (set = 2, binding = 3) uniform sampler2D occlusionImage;
layout (set = UI_COVERAGE_MASK_SET, binding = 0) uniform sampler2D uiCoverageMask;
#define SUN_DATA_SET 3
#define SUN_DATA_BINDING 0
#include "sunbloom_common.glsl"
#include "sunbloom_intersect.glsl"

vec3 allBloomAndFlare(vec2 uv, vec2 sunPos, vec2 _) {
    float distScale = clamp(0.3, 5.0, 5.0 / sunData.screenspaceSunRadius);
    float flare = sunData.flareIntensity * float(sunData.showFlare) * exp(-8.0 * length(sunPos - uv) / distScale);
    return sunData.sunColor * flare * sunData.allFlareColorScalar;
}

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy), size = imageSize(blurImage);
    if (any(greaterThanEqual(pixel, size))) return;
    vec2 uv = (vec2(pixel) + 0.5) / vec2(size);
    vec3 glow = vec3(0.0);
    for (int i = -2; i <= 2; i++)
        for (int j = -2; j <= 2; j++)
            glow += textureLod(glowImage, uv + vec2(i, j) / vec2(size), 0.0).rgb / 25.0;
    float visible = textureLod(occlusionImage, sunData.screenspaceSunPosition, 0.0).r * (1.0 - textureLod(uiCoverageMask, uv, 0.0).r);
    vec3 flare = insideSun(uv - 0.5) ? vec3(0.0) : allBloomAndFlare(uv, sunData.screenspaceSunPosition, vec2(0.0));
    imageStore(blurImage, pixel, vec4(glow + flare * visible, 1.0));
}
