// Stand-in for the game's sunbloom shared declarations: the global camera and lighting block (set 0) and the
// sun flare data block at SUN_DATA_SET/SUN_DATA_BINDING (KSA.SunFlareData, std140).
#ifndef SUNBLOOM_COMMON_INCLUDED
#define SUNBLOOM_COMMON_INCLUDED
struct CameraData
{
    mat4 viewProjection, view, projection, inverseView, inverseProjection;
    vec4 cameraPosition;
    float nearPlane, farPlane, aspectRatio;
    int screenWidth, screenHeight;
};
struct LightingData { vec4 sunPositionRadius; };
layout (std140, set = 0, binding = 0) uniform GlobalUbo { CameraData camera; layout (offset = 448) LightingData lighting; } global;

layout (std140, set = SUN_DATA_SET, binding = SUN_DATA_BINDING) uniform SunFlareUbo
{
    vec2 screenspaceSunPosition;
    float screenspaceSunRadius, screenspaceGlowRadius, sunDot, sunDepth, sunGlowRadiusMultiplier, innerGlowRadiusScalar;
    vec3 sunColor;
    float aspectRatio;
    int screenWidth, screenHeight, showFlare;
    float flareIntensity;
    int lensOrbFlags;
    float ghostOrbMultiplier, bentOrbMultiplier, allFlareColorScalar, orbSizeModifier;
} sunData;
#endif// SUNBLOOM_COMMON_INCLUDED
