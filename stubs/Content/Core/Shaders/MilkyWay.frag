// Stand-in for the game's Milky Way background fragment shader: the sky texture along each view ray.
#version 450
layout(constant_id = 0) const int MW_QUALITY = 1;
struct CameraData
{
    mat4 viewProjection, view, projection, inverseView, inverseProjection;
    vec4 cameraPosition;
    float nearPlane, farPlane, aspectRatio;
    int screenWidth, screenHeight;
    float pbrExposure, time, simSpeed;
    int frame, sdfResolution;
    float deltaTime;
    int pad0;
    mat4 galacticPlane;
};
layout(set = 0, binding = 0) uniform GlobalUbo { CameraData camera; } global;
layout(set = 1, binding = 0) uniform sampler2D milkyWayTexture;
layout(location = 0) in vec2 inUv;
layout(location = 0) out vec4 outColor;

void main()
{
    vec4 ray = global.camera.inverseProjection * vec4(inUv * 2.0 - 1.0, 0.0, 1.0);
    vec3 sampleDir = normalize((global.camera.inverseView * vec4(ray.xyz, 0.0)).xyz);
    sampleDir   = (global.camera.galacticPlane * vec4(sampleDir, 0.0)).xyz;
    vec2 uv = vec2(atan(sampleDir.y, sampleDir.x) * 0.15915494 + 0.5, acos(clamp(sampleDir.z, -1.0, 1.0)) * 0.31830989);
    vec3 result = textureLod(milkyWayTexture, uv, float(MW_QUALITY - 1)).rgb;
    outColor = vec4(result, 1.0);
}
