#version 450
// Stand-in for the game's sunbloom fragment pass: sun disk and glow (output 0) and sun visibility (output 1).
layout (location = 0) in vec2 inUV;
layout (location = 0) out vec4 outGlow;
layout (location = 1) out vec4 outOcclusion;
layout (set = 2, binding = 0) uniform sampler2D inputDepth;
layout (set = 2, binding = 2) uniform sampler2D mainColor;
#define SUN_DATA_SET 2
#define SUN_DATA_BINDING 1
#include "sunbloom_common.glsl"
#include "sunbloom_intersect.glsl"

float innerSun(vec2 uv, vec2 ssSunPos, float radius)
{
    return clamp(1.0 - length(uv - ssSunPos) / max(radius, 1e-6), 0.0, 1.0);
}

float outerSunGlowNoDither(vec2 uv, vec2 ssSunPos, float sunRadius, float glowRadius)
{
    return exp(-max(length(uv - ssSunPos) - sunRadius, 0.0) / max(glowRadius, 1e-6));
}

float outerSun(vec2 uv, vec2 ssSunPos, float sunRadius, float sunRadiusFactor) {
    return outerSunGlowNoDither(uv, ssSunPos, sunRadius, sunRadius * sunRadiusFactor);
}

void main()
{
    vec2 halfUV = vec2(0.5);
    vec2 pixelUV = inUV - halfUV;
    vec2 sunPos = (sunData.screenspaceSunPosition - halfUV) / max(sunData.sunDot, 1e-3);
    float sunRadius = sunData.screenspaceSunRadius / float(sunData.screenHeight);
    float sunGlowRadius = sunData.screenspaceGlowRadius / float(sunData.screenHeight);
    float depth = textureLod(inputDepth, inUV, 0.0).r;
    float depthCull = (sunData.sunDepth) < depth  ? 0.0f : 1.0f;
    if (insideSun(pixelUV))
    {
        depthCull = textureLod(mainColor, inUV, 0.0).a;
    }
    // Near the sun's surface (the native mesh shows within 88 radii) the glow follows the undivided position and shrinks.
    float sunWorldDist = length(global.lighting.sunPositionRadius.xyz);
    float showSurfDist = 88.0 * global.lighting.sunPositionRadius.w;
    float occScale = 1.0;
    if (sunWorldDist < showSurfDist * 0.78)
    {
        vec2 sunPosNoDivide = sunData.screenspaceSunPosition - halfUV;
        sunPos = sunPosNoDivide;
        occScale = max(sunWorldDist / (showSurfDist * 0.78), 0.1);
    }
    float innerSunTemp = 0.0;
    innerSunTemp = innerSun(
        pixelUV,
        sunPos,
        sunRadius * sunData.sunGlowRadiusMultiplier * sunData.innerGlowRadiusScalar * occScale
        );
    float outerSun = outerSunGlowNoDither(pixelUV, sunPos, sunRadius, sunGlowRadius*occScale);
    outGlow = vec4(sunData.sunColor * (innerSunTemp + outerSun) * depthCull, 1.0);
    outOcclusion = vec4(depthCull);
}
