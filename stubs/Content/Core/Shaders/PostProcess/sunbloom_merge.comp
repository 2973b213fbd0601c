#version 450
// Stand-in for the game's sunbloom merge pass: adds the blurred bloom to the scene colour in place, except under the UI.
#define MAIN_COLOR_FORMAT r11f_g11f_b10f
layout (local_size_x = 8, local_size_y = 8) in;
layout (set = 2, binding = 0, MAIN_COLOR_FORMAT) uniform image2D sceneColor;
layout (set = 2, binding = 2) uniform sampler2D bloomImage;
layout (set = 3, binding = 0) uniform sampler2D uiCoverageMask;

void main()
{
    ivec2 pixel = ivec2(gl_GlobalInvocationID.xy), size = imageSize(sceneColor);
    if (any(greaterThanEqual(pixel, size))) return;
    vec2 uv = (vec2(pixel) + 0.5) / vec2(size);
    vec4 screenCol = imageLoad(sceneColor, pixel);
    vec4 bloom = textureLod(bloomImage, uv, 0.0) * (1.0 - textureLod(uiCoverageMask, uv, 0.0).r);
    vec4 finalColor = screenCol + vec4(bloom.rgb, 0.0);
    imageStore(sceneColor, pixel, finalColor);
}
