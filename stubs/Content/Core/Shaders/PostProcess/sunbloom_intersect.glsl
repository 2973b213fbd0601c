// Stand-in for the game's sun disk test: a centred pixel is inside the sun within twice its screen radius.
#ifndef SUNBLOOM_INTERSECT_INCLUDED
#define SUNBLOOM_INTERSECT_INCLUDED
bool insideSun(vec2 pixelUV)
{
    vec2 toSun = (pixelUV - (sunData.screenspaceSunPosition - 0.5)) * vec2(sunData.aspectRatio, 1.0);
    return length(toSun) < 2.0 * sunData.screenspaceSunRadius / float(sunData.screenHeight);
}
#endif// SUNBLOOM_INTERSECT_INCLUDED
