/*
 * Holds the GLSL 450 source of a star-sprite pipeline as two string constants for the host to
 * compile. The vertex stage expects six vertices per catalog instance. It reads the camera
 * uniform, the thermal table and star catalog storage buffers in set 1, and an observer push
 * constant. It then moves each star by aberration, re-colours and re-weights it by its Doppler
 * factor, and places a screen-space quad. The fragment stage shades that quad with a glow profile
 * and a luminance cap. Both stages share flat varyings at locations 0 to 4, so their types and
 * order must stay in step.
 */
namespace KSARS.Visuals
{
    /// <summary>
    /// The layouts declared in these sources must match the buffers bound from C#, because GLSL
    /// reads them by offset, not by name. That covers the Camera member order, the std430
    /// ThermalTable of 1024 plus 3 vec4s, the four-vec4 Star record and the single vec4 push
    /// constant.
    /// </summary>
    internal static class RelativisticStarShaders
    {
        /// <summary>
        /// Any rejected star leaves gl_Position at (2,2,1,1), outside clip space, so its six
        /// corners coincide and nothing rasterizes. With q = observer.uq.w, a star along u gets
        /// doppler 1/q and one opposite gets q: q=0.5 gives D=2 ahead and 0.5 behind. spectrum
        /// indexes by ln T scaled by 1023/ln(1e8): T=e^9 gives p≈499.8, mixing samples 499 and 500.
        /// displayRgb maps XYZ to linear sRGB, mixes toward grey Y just enough to lift the most
        /// negative channel to zero (r=-0.1, Y=1 gives t≈0.091), then divides by Y. restPixelSide 5
        /// with D=10 gives sizeFactor 0.25, pixelSide 1.25 and logFlux +ln16.
        /// </summary>
        internal const string Vertex =
            "#version 450\n" +
            "struct Camera {\n" +
            "    mat4 viewProjection; mat4 view; mat4 projection;\n" +
            "    mat4 inverseView; mat4 inverseProjection; vec4 cameraPosition;\n" +
            "    float nearPlane; float farPlane; float aspectRatio; int screenWidth;\n" +
            "    int screenHeight; float pbrExposure; float time; float simSpeed;\n" +
            "    int frame; int sdfResolution; float deltaTime; int pad0; mat4 galacticPlane;\n" +
            "};\n" +
            "layout(set=0,binding=0) uniform GlobalUbo { Camera camera; } globalData;\n" +
            "layout(std430,set=1,binding=0) readonly buffer ThermalTable {\n" +
            "    vec4 samples[1024]; vec4 hot[3];\n" +
            "} thermal;\n" +
            "struct Star { vec4 directionTemperature; vec4 colorFlux; vec4 restThermal; vec4 aux; };\n" +
            "layout(std430,set=1,binding=1) readonly buffer Catalog { Star stars[]; } catalog;\n" +
            "layout(push_constant) uniform Observer { vec4 uq; } observer;\n" +
            "layout(location=0) flat out vec3 outRgbPerY;\n" +
            "layout(location=1) flat out vec2 outCenter;\n" +
            "layout(location=2) flat out float outLogFlux;\n" +
            "// maxTheta, sprite half-side in px, and the native resolution factor\n" +
            "// max(screenW,screenH)/1920 applied inside psf_glow.\n" +
            "layout(location=3) flat out vec3 outProfile;\n" +
            "// Per-pixel luminance bound: the star's shifted photosphere\n" +
            "// (beaming-free resolved luminance) in restY units, or the\n" +
            "// prior-flux ceiling for unfitted colors.\n" +
            "layout(location=4) flat out float outCapLum;\n" +
            "\n" +
            "vec4 spectrum(float temperature) {\n" +
            "    if (temperature > 1e8) {\n" +
            "        float r = 1e8 / temperature;\n" +
            "        // hot[i] holds channel i's continuation coefficients\n" +
            "        // (constant, linear, quadratic) packed by WriteGpuTable.\n" +
            "        vec3 xyz = vec3(\n" +
            "            thermal.hot[0].x + r * (thermal.hot[0].y + r * thermal.hot[0].z),\n" +
            "            thermal.hot[1].x + r * (thermal.hot[1].y + r * thermal.hot[1].z),\n" +
            "            thermal.hot[2].x + r * (thermal.hot[2].y + r * thermal.hot[2].z));\n" +
            "        return vec4(xyz / (xyz.x + xyz.y + xyz.z), log(xyz.y) + log(temperature) - 18.420680744);\n" +
            "    }\n" +
            "    float p = clamp(log(temperature) * (1023.0 / 18.420680744), 0.0, 1023.0);\n" +
            "    int i = min(int(floor(p)), 1022);\n" +
            "    return mix(thermal.samples[i], thermal.samples[i+1], clamp(p-float(i),0.0,1.0));\n" +
            "}\n" +
            "vec3 displayRgb(vec3 xyz) {\n" +
            "    vec3 rgb = vec3(\n" +
            "        dot(vec3(3.240969942,-1.537383178,-0.498610760),xyz),\n" +
            "        dot(vec3(-0.969243636,1.875967502,0.041555057),xyz),\n" +
            "        dot(vec3(0.055630080,-0.203976959,1.056971514),xyz));\n" +
            "    float t = 0.0;\n" +
            "    if (rgb.r < 0.0) t = max(t,-rgb.r/(xyz.y-rgb.r));\n" +
            "    if (rgb.g < 0.0) t = max(t,-rgb.g/(xyz.y-rgb.g));\n" +
            "    if (rgb.b < 0.0) t = max(t,-rgb.b/(xyz.y-rgb.b));\n" +
            "    return max(mix(rgb,vec3(xyz.y),t),vec3(0.0)) / xyz.y;\n" +
            "}\n" +
            "void main() {\n" +
            "    outRgbPerY = vec3(0.0); outCenter = vec2(0.0); outLogFlux = -1e30;\n" +
            "    outProfile = vec3(0.0);\n" +
            "    gl_Position = vec4(2.0,2.0,1.0,1.0);\n" +
            "    Star star = catalog.stars[gl_InstanceIndex];\n" +
            "    vec3 rest = normalize(star.directionTemperature.xyz);\n" +
            "    vec3 observed = rest;\n" +
            "    float doppler = 1.0;\n" +
            "    float q = observer.uq.w;\n" +
            "    if (q != 1.0) {\n" +
            "        vec3 u = normalize(observer.uq.xyz);\n" +
            "        float a = 0.5 * dot(rest+u,rest+u);\n" +
            "        float b = 0.5 * dot(rest-u,rest-u);\n" +
            "        float denominator = a + q*q*b;\n" +
            "        vec3 perpendicular = rest-dot(rest,u)*u;\n" +
            "        observed = normalize(u*(a-q*q*b)+perpendicular*(2.0*q));\n" +
            "        doppler = denominator/(2.0*q);\n" +
            "    }\n" +
            "    vec3 raw = star.colorFlux.rgb;\n" +
            "    float restY = dot(raw,vec3(0.212639006,0.715168679,0.072192315));\n" +
            "    if (!(restY > 0.0) || !(doppler > 0.0)) return;\n" +
            "    vec3 viewDirection = mat3(globalData.camera.view) * observed;\n" +
            "    // Project a point at the native star distance (19.5 view units,\n" +
            "    // native AddInstance Position=Normalize(forward)*distance).\n" +
            "    vec4 clip = globalData.camera.projection * vec4(viewDirection*19.5,1.0);\n" +
            "    if (!(clip.w > 0.0)) return;\n" +
            "    vec2 size = vec2(globalData.camera.screenWidth,globalData.camera.screenHeight);\n" +
            "    if (any(lessThanEqual(size,vec2(0.0)))) return;\n" +
            "    float radius = star.aux.x;\n" +
            "    if (!(radius > 0.0)) return;\n" +
            "    // Native sprite: clip-space half extent 0.5*scale01 divided by\n" +
            "    // w=19.5 gives half-side scale01*W/(4*19.5) px.\n" +
            "    float restPixelSide = radius * size.x / 78.0;\n" +
            "    // The billboard is a small angular feature about the star\n" +
            "    // direction, so aberration scales its observed angular radius\n" +
            "    // by 1/D. The cap at 1.0 keeps rear stars (D<1) at their rest\n" +
            "    // glyph - unbounded growth would fill the rear sky with giant\n" +
            "    // dim ghosts - and the ~1.25px floor keeps extreme-D sprites\n" +
            "    // covering at least one raster sample (below ~1px a quad\n" +
            "    // hit-tests pixel centers and flickers on tiny camera moves).\n" +
            "    // Per-pixel emission is compensated by 1/sizeFactor^2 below so\n" +
            "    // each star's integrated observed flux is unchanged.\n" +
            "    float sizeFactor = min(max(1.0 / doppler, 1.25 / restPixelSide), 1.0);\n" +
            "    float pixelSide = restPixelSide * sizeFactor;\n" +
            "    // Native profile scale: MaxIrr = (0.01*512/0.123)^2/(2*pi).\n" +
            "    float maxTheta = 0.123 * sqrt(atan(radius / 275.7619) * 275.7619);\n" +
            "    vec2 center = (clip.xy/clip.w*0.5+0.5)*size;\n" +
            "    if (any(lessThan(center,vec2(-pixelSide-2.0))) || any(greaterThan(center,size+vec2(pixelSide+2.0)))) return;\n" +
            "    // Emission reuses the native color*B profile; logFlux carries\n" +
            "    // the observed/rest visible-luminance ratio only, so output is\n" +
            "    // pixel-identical to the stock sprite at D=1.\n" +
            "    float logFlux = log(restY);\n" +
            "    vec3 rgbPerY = raw/restY;\n" +
            "    // Per-pixel luminance bound (fragment applies it as a hard\n" +
            "    // clamp on the emitted luma): a point source cannot out-shine\n" +
            "    // its own shifted photosphere. Unfitted colors have no\n" +
            "    // shifted spectrum, so their ceiling is exactly the prior\n" +
            "    // flux spread over the shrunken sprite (never binds).\n" +
            "    float capLum = restY/(sizeFactor*sizeFactor);\n" +
            "    // Fitted temperatures are positive; <=0 marks an unfitted catalog\n" +
            "    // color, which keeps its raw color and flux prior at all D.\n" +
            "    if (star.directionTemperature.w > 0.0 && doppler != 1.0) {\n" +
            "        float temperature = star.directionTemperature.w * doppler;\n" +
            "        if (!(temperature >= 1.0) || isinf(temperature) || isnan(temperature)) return;\n" +
            "        vec4 shifted = spectrum(temperature);\n" +
            "        // Resolved-source luminance bound: the shifted thermal\n" +
            "        // luminance ratio (beaming-free) times the rest peak.\n" +
            "        capLum = restY*exp(min(shifted.w-star.restThermal.w,20.0));\n" +
            "        vec3 originalXyz = vec3(\n" +
            "            dot(raw,vec3(0.412390799,0.357584339,0.180480788)),\n" +
            "            restY,\n" +
            "            dot(raw,vec3(0.019330819,0.119194780,0.950532152)));\n" +
            "        originalXyz /= originalXyz.x+originalXyz.y+originalXyz.z;\n" +
            "        float logD = log(doppler);\n" +
            "        float weight = exp(-logD*logD);\n" +
            "        vec3 gain = mix(vec3(1.0),originalXyz/star.restThermal.xyz,weight);\n" +
            "        vec3 xyz = shifted.xyz*gain;\n" +
            "        xyz /= xyz.x+xyz.y+xyz.z;\n" +
            "        if (!(xyz.y > 0.0)) return;\n" +
            "        rgbPerY = displayRgb(xyz);\n" +
            "        // Point-source beaming: bolometric flux scales as D^2\n" +
            "        // (photon energy and arrival rate each scale by D).\n" +
            "        logFlux += shifted.w-star.restThermal.w+2.0*logD;\n" +
            "    }\n" +
            "    // Crowding bound: once compressed stars overlap roughly one\n" +
            "    // per pixel, the packed field's surface brightness tends to\n" +
            "    // the mean photosphere, not the sum - dim each star's cap by\n" +
            "    // ~(Dref/D)^2 above the ~1-star/px onset. Dref~32 is the\n" +
            "    // order-of-magnitude onset for this catalog density and\n" +
            "    // sprite footprint; rear stars (D<32) are untouched.\n" +
            "    capLum *= min(1.0, (32.0/doppler)*(32.0/doppler));\n" +
            "    // Flux conservation for the resized sprite: emission per\n" +
            "    // pixel scales by the inverse area factor, so the star's\n" +
            "    // integrated observed flux is unchanged - a forward star\n" +
            "    // (sizeFactor=1/D) concentrates its D^2 flux into the\n" +
            "    // D^-2-area cap for a D^4 surface-brightness peak.\n" +
            "    logFlux -= 2.0*log(sizeFactor);\n" +
            "    if (any(isnan(rgbPerY)) || any(isinf(rgbPerY)) || isnan(logFlux) || isinf(logFlux)) return;\n" +
            "    vec2 corners[6] = vec2[6](vec2(-1,-1),vec2(1,-1),vec2(1,1),\n" +
            "        vec2(-1,-1),vec2(1,1),vec2(-1,1));\n" +
            "    vec2 offset = corners[gl_VertexIndex]*pixelSide;\n" +
            "    // Native adds 1.0 clip-z so sprites bias slightly closer and\n" +
            "    // overlay background (Milky Way) depth while still failing\n" +
            "    // behind opaque geometry.\n" +
            "    gl_Position = vec4(clip.xy+offset*(2.0/size)*clip.w,clip.z+1.0,clip.w);\n" +
            "    outCenter = center;\n" +
            "    outRgbPerY = rgbPerY;\n" +
            "    outLogFlux = logFlux;\n" +
            "    outCapLum = capLum;\n" +
            "    outProfile = vec3(maxTheta, pixelSide, max(size.x,size.y)/1920.0);\n" +
            "}";

        /// <summary>
        /// The quad is cut to an octagon: limit is 1 at phi 0 and 45 degrees and falls to about
        /// 0.924 between, repeating every 45 degrees. At the centre theta is 0, so centerMix is 1
        /// and profile is 1.5*(1-offset), giving the 1.5 peak. Each channel is
        /// exp(log(rgbPerY)+logFlux) times profile, with the exponent capped. Channels at or below
        /// 0 stay 0, since their log is undefined. Clamp example: capLum 2 sets cap 3, so a pixel
        /// of luminance 6 has its rgb halved and its hue kept.
        /// </summary>
        internal const string Fragment =
            "#version 450\n" +
            "layout(location=0) flat in vec3 inRgbPerY;\n" +
            "layout(location=1) flat in vec2 inCenter;\n" +
            "layout(location=2) flat in float inLogFlux;\n" +
            "layout(location=3) flat in vec3 inProfile;\n" +
            "layout(location=4) flat in float inCapLum;\n" +
            "layout(location=0) out vec4 outColor;\n" +
            "void main() {\n" +
            "    vec2 d=gl_FragCoord.xy-inCenter;\n" +
            "    float offset=length(d)/inProfile.y;\n" +
            "    // Octagon edge: limit(phi) >= 0.924, so fragments inside 0.9\n" +
            "    // skip the boundary test (also avoids atan(0,0) at the core).\n" +
            "    if (offset > 0.9) {\n" +
            "        float phi=mod(atan(d.y,d.x),0.7853981634);\n" +
            "        float limit=0.708/(0.708*cos(phi)+0.292*sin(phi));\n" +
            "        if (!(offset <= limit)) discard;\n" +
            "    }\n" +
            "    // Native psf_glow: theta scales by max(W,H)/1920.\n" +
            "    float theta=offset*0.01*inProfile.z;\n" +
            "    float ratio=inProfile.x/max(theta,1e-5)-1.0;\n" +
            "    float wing=0.0016*ratio*ratio*(1.0-smoothstep(inProfile.x*0.7,inProfile.x,theta));\n" +
            "    float centerMix=1.0-smoothstep(0.0,0.005,theta);\n" +
            "    float profile=min(1.5,(wing+(1.5-wing)*centerMix)*(1.0-offset));\n" +
            "    vec3 rgb=vec3(0.0);\n" +
            "    for (int i=0;i<3;i++) {\n" +
            "        if (inRgbPerY[i] > 0.0)\n" +
            "            rgb[i]=exp(min(log(inRgbPerY[i])+inLogFlux,11.089866488))*profile;\n" +
            "    }\n" +
            "    // A point source cannot out-shine its own shifted\n" +
            "    // photosphere: bound per-pixel luminance at the resolved\n" +
            "    // (beaming-free) surface emission. inCapLum*1.5 is the cap in\n" +
            "    // emitted-rgb luminance (profile peaks at 1.5). Hard clamp -\n" +
            "    // a soft knee would dim the rest peak and break\n" +
            "    // pixel-parity at D=1. Preserves chromaticity.\n" +
            "    float lum=dot(rgb,vec3(0.212639006,0.715168679,0.072192315));\n" +
            "    float cap=inCapLum*1.5;\n" +
            "    if (lum > cap) rgb*=cap/lum;\n" +
            "    if (any(isnan(rgb)) || any(isinf(rgb))) discard;\n" +
            "    // Native writes alpha=1 into the additive target; match so\n" +
            "    // downstream alpha consumers see identical accumulation.\n" +
            "    outColor=vec4(clamp(rgb,vec3(-65504.0),vec3(65504.0)),1.0);\n" +
            "}";
    }
}
