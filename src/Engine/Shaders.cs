/*
 * Holds the renderer's GLSL 4.10 programs as string constants. WorldFrag and ShaftFrag write to a
 * target with two outputs. The first is HDR colour, whose alpha carries a surface mask (1 world,
 * 0.5 emissive world, 0 viewmodel); the second, at location 1, is a view-space normal. PostVert
 * builds a fullscreen triangle from gl_VertexID alone (IDs 0, 1, 2 give UVs (0,0), (2,0), (0,2))
 * for each post pass. BrightFrag feeds BlurFrag for bloom, SsaoFrag turns depth and those normals
 * into occlusion, and SsaoBlurFrag averages it. CompositeFrag comes last because it samples scene,
 * bloom, AO and depth together, and it reads the alpha mask to choose where AO and fog apply.
 */
using OpenTK.Mathematics;

namespace FPS2.Engine;

/// <summary>Central GLSL sources for the renderer and post-processing pipeline.</summary>
public static class Shaders
{
    // -------------------------------------------------------------------------
    // HDR scene pass: lit world / hitscan / particle geometry.
    // -------------------------------------------------------------------------
    public const string WorldVert = @"#version 410 core
layout(location=0) in vec3 aPos;
layout(location=1) in vec3 aNormal;
layout(location=2) in vec2 aUv;
layout(location=3) in vec3 aColor;

uniform mat4 uModel;
uniform mat4 uView;
uniform mat4 uProj;

out vec3 vWorldPos;
out vec3 vNormal;
out vec2 vUv;
out vec3 vColor;

void main()
{
    vec4 world = uModel * vec4(aPos, 1.0);
    vWorldPos = world.xyz;
    vNormal = mat3(uModel) * aNormal;
    vUv = aUv;
    vColor = aColor;
    gl_Position = uProj * uView * world;
}";

    /// <summary>
    /// Shades world, pickup and viewmodel surfaces. Grime scales the albedo, and when uTextured is
    /// 1 a pattern on walls and downward faces scales it too. The pattern's slope over a 0.03 m
    /// step then tilts N along the matching world axes, and N is written to the normal target
    /// before either exit. Emissive surfaces return early with alpha uAoMask*0.5. Other surfaces
    /// sum ambient light plus Blinn-Phong lights with squared falloff: dist 5 and range 10 give
    /// 0.5^2 = 0.25. A uLightDir longer than 0.5 makes a cone ramping over theta 0.40..0.78, so
    /// theta 0.59 scales by another 0.25. uLightCount must stay at or below 24.
    /// </summary>
    public const string WorldFrag = @"#version 410 core
in vec3 vWorldPos;
in vec3 vNormal;
in vec2 vUv;
in vec3 vColor;

layout(location=0) out vec4 FragColor;
// View-space geometric normal for the SSAO G-buffer. Sampled only at world-geometry pixels
// (which the alpha mask marks); the viewmodel and shafts write it too but AO discards those.
layout(location=1) out vec3 NormalOut;

uniform mat4 uView;   // shared with the vertex stage; rotates the world normal into view space

#define MAX_LIGHTS 24
uniform int  uLightCount;
uniform vec3 uLightPos[MAX_LIGHTS];
uniform vec3 uLightColor[MAX_LIGHTS];
uniform float uLightRange[MAX_LIGHTS];
uniform vec3 uLightDir[MAX_LIGHTS];   // zero = omni point light; else spotlight cone axis

uniform vec3 uCamPos;
uniform vec3 uAmbient;
uniform float uEmissive;   // 0 = normal, 1 = fullbright self-lit (pickups)
uniform vec3 uTint;        // per-instance colour multiplier
// Surface mask, written to the HDR target's alpha for the post pass. 1 = ordinary world
// geometry (takes SSAO and fog), 0 = viewmodel (takes neither: it's drawn in its own projection,
// so world-space depth reconstruction is meaningless there). Emissive world surfaces land on 0.5
// below: self-lit, so no SSAO, but still fogged by distance.
uniform float uAoMask;
uniform int  uTextured;    // 1 = apply the level's procedural wall/ceiling texture
uniform int  uWallStyle;   // per-level pattern index for vertical surfaces
uniform int  uCeilStyle;   // per-level pattern index for the ceiling
uniform float uBumpScale;  // how strongly the pattern's slope perturbs the surface normal

// Player flashlight (a spotlight cone from the camera).
uniform int   uFlashOn;
uniform vec3  uFlashPos;
uniform vec3  uFlashDir;    // normalized cone axis (camera forward)
uniform vec3  uFlashColor;
uniform float uFlashRange;
uniform float uFlashInner;  // cos of the inner (full-bright) cone angle
uniform float uFlashOuter;  // cos of the outer (falloff edge) cone angle

// Cheap procedural surface detail so flat walls read as textured.
float hash(vec2 p){ return fract(sin(dot(p, vec2(41.3,289.1))) * 43758.5453); }
float noise(vec2 p){
    vec2 i = floor(p); vec2 f = fract(p);
    float a=hash(i), b=hash(i+vec2(1,0)), c=hash(i+vec2(0,1)), d=hash(i+vec2(1,1));
    vec2 u=f*f*(3.0-2.0*f);
    return mix(mix(a,b,u.x), mix(c,d,u.x), u.y);
}

// Per-level procedural surface patterns (a shade multiplier over the base colour). p is in metres.
float pat_brick(vec2 p){
    p *= vec2(0.7, 1.4);                 // ~1.4m x 0.7m bricks
    float row = floor(p.y);
    p.x += 0.5 * mod(row, 2.0);          // offset alternate courses
    vec2 f = fract(p);
    vec2 e = smoothstep(0.0,0.05,f) * smoothstep(0.0,0.05,1.0-f);
    return mix(0.5, 1.0, min(e.x, e.y)) + noise(p*3.0)*0.06;
}
float pat_panels(vec2 p){
    p *= 0.45;                           // large metal panels
    vec2 f = abs(fract(p) - 0.5);
    float seam = smoothstep(0.42, 0.5, max(f.x, f.y));
    return (1.0 - seam*0.45) + noise(p*6.0)*0.04;
}
float pat_tiles(vec2 p){
    p *= 1.1;
    vec2 f = abs(fract(p) - 0.5);
    float grout = smoothstep(0.4, 0.5, max(f.x, f.y));
    return 1.0 - grout*0.5;
}
float pat_stripes(vec2 p){
    float s = fract((p.x + p.y) * 0.55);
    return mix(0.72, 1.0, smoothstep(0.45,0.5,s) * (1.0 - smoothstep(0.95,1.0,s)));
}
float pat_grate(vec2 p){
    p *= 1.3;
    vec2 f = abs(fract(p) - 0.5);
    float bar = max(step(0.36, f.x), step(0.36, f.y));   // grid bars, dark holes between
    return mix(0.4, 1.0, bar);
}
float pat_concrete(vec2 p){
    return 0.82 + noise(p*1.3)*0.28 + noise(p*5.0)*0.08;
}
float surfacePattern(int style, vec2 p){
    if (style == 0) return pat_brick(p);
    if (style == 1) return pat_panels(p);
    if (style == 2) return pat_tiles(p);
    if (style == 3) return pat_stripes(p);
    if (style == 4) return pat_grate(p);
    return pat_concrete(p);
}

void main()
{
    vec3 N = normalize(vNormal);
    vec3 V = normalize(uCamPos - vWorldPos);

    // Procedural detail: subtle grime + panel lines.
    float grime = noise(vUv * 8.0) * 0.15 + noise(vUv * 32.0) * 0.08;
    vec3 albedo = vColor * uTint * (1.0 - grime);

    // Per-level wall/ceiling texture, chosen by surface orientation (world geometry only).
    if (uTextured == 1) {
        vec3 an = abs(N);
        bool paint = true;
        int style; vec2 sp; vec3 T, B;   // T/B are the world axes that sp runs along
        if (an.y > 0.5) {
            paint = N.y < 0.0;           // ceiling faces down; floors stay plain
            style = uCeilStyle; sp = vWorldPos.xz;
            T = vec3(1.0, 0.0, 0.0); B = vec3(0.0, 0.0, 1.0);
        } else if (an.x > an.z) {
            style = uWallStyle; sp = vec2(vWorldPos.z, vWorldPos.y);
            T = vec3(0.0, 0.0, 1.0); B = vec3(0.0, 1.0, 0.0);
        } else {
            style = uWallStyle; sp = vec2(vWorldPos.x, vWorldPos.y);
            T = vec3(1.0, 0.0, 0.0); B = vec3(0.0, 1.0, 0.0);
        }

        if (paint) {
            float h = surfacePattern(style, sp);
            albedo *= h;

            // The pattern doubles as a height field: mortar lines, panel seams and grate holes
            // all sit below the face, so its slope gives a normal map for free. Two extra taps
            // and a finite difference, no texture memory involved. Skipped when the player has
            // turned normal maps off (uBumpScale == 0), so those taps aren't paid for.
            if (uBumpScale > 0.0) {
                float e = 0.03;
                float hx = surfacePattern(style, sp + vec2(e, 0.0));
                float hy = surfacePattern(style, sp + vec2(0.0, e));
                vec2 grad = vec2(hx - h, hy - h) / e;
                N = normalize(N - (grad.x * T + grad.y * B) * uBumpScale);
            }
        }
    }

    // N is now final (bump perturbation included). Emit it in view space for SSAO, before either
    // return path below.
    NormalOut = normalize(mat3(uView) * N);

    if (uEmissive > 0.5) {
        // Self-lit: bright, with a soft rim for readability.
        float rim = pow(1.0 - max(dot(N, V), 0.0), 2.0);
        FragColor = vec4(albedo * (1.3 + rim), uAoMask * 0.5);
        return;
    }

    vec3 lit = uAmbient * albedo;
    for (int i = 0; i < uLightCount; i++) {
        vec3 L = uLightPos[i] - vWorldPos;
        float dist = length(L);
        L /= max(dist, 0.0001);
        float atten = clamp(1.0 - dist / uLightRange[i], 0.0, 1.0);
        atten *= atten;
        // Directional lights (e.g. ceiling lamps) become a cone shining along uLightDir, so
        // the pool of light falls below the fixture instead of glowing on the ceiling above it.
        vec3 sd = uLightDir[i];
        if (dot(sd, sd) > 0.25) {
            float theta = dot(-L, normalize(sd));                 // alignment with the cone axis
            float cone = clamp((theta - 0.40) / (0.78 - 0.40), 0.0, 1.0);
            atten *= cone * cone;
        }
        float diff = max(dot(N, L), 0.0);
        vec3 H = normalize(L + V);
        float spec = pow(max(dot(N, H), 0.0), 32.0) * 0.4;
        lit += (albedo * diff + spec) * uLightColor[i] * atten;
    }

    // Player flashlight: a bright cone that follows the aim.
    if (uFlashOn == 1) {
        vec3 L = uFlashPos - vWorldPos;
        float dist = length(L);
        L /= max(dist, 0.0001);
        float atten = clamp(1.0 - dist / uFlashRange, 0.0, 1.0);
        atten *= atten;
        // Cone falloff: theta = alignment of the light->fragment ray with the cone axis.
        float theta = dot(-L, uFlashDir);
        float cone = clamp((theta - uFlashOuter) / max(uFlashInner - uFlashOuter, 0.0001), 0.0, 1.0);
        atten *= cone * cone;
        float diff = max(dot(N, L), 0.0);
        vec3 H = normalize(L + V);
        float spec = pow(max(dot(N, H), 0.0), 32.0) * 0.5;
        lit += (albedo * diff + spec) * uFlashColor * atten;
    }

    // Fog is applied in the post pass now: it reconstructs world position from depth, so it can
    // add height falloff and drifting haze that a per-fragment version here can't.
    FragColor = vec4(lit, uAoMask);
}";

    // -------------------------------------------------------------------------
    // Volumetric light shafts. A camera-facing quad hangs from the lamp straight
    // down, and the fragment stage shapes it into a cone that widens toward the
    // floor, so the pool of light is wider there than where it leaves the lamp.
    // The smooth height gradient gives the cone its 3D form under additive blending.
    // -------------------------------------------------------------------------
    public const string ShaftVert = @"#version 410 core
layout(location=0) in vec3 aPos;   // x in [-1,1] across, y in [0,1] lamp->floor

uniform mat4 uView;
uniform mat4 uProj;
uniform vec3 uLampPos;
uniform vec3 uCamPos;
uniform float uHalfWidth;
uniform float uHeight;

out vec2 vCoord;   // x:[-1,1] across, y:[0,1] top->bottom

void main()
{
    vec3 toCam = uCamPos - uLampPos; toCam.y = 0.0;
    toCam = length(toCam) > 1e-4 ? normalize(toCam) : vec3(0.0, 0.0, 1.0);
    vec3 right = normalize(cross(vec3(0.0, 1.0, 0.0), toCam));
    vec3 world = uLampPos + right * (aPos.x * uHalfWidth) - vec3(0.0, 1.0, 0.0) * (aPos.y * uHeight);
    vCoord = aPos.xy;
    gl_Position = uProj * uView * vec4(world, 1.0);
}";

    /// <summary>
    /// Shapes the lamp-to-floor quad into a soft cone whose colour is premultiplied by the same
    /// factor written to alpha. Across the quad, the half-width grows from 0.16 at the lamp (v=0)
    /// to 1 at the floor. At v=0.5 it is 0.58, so a fragment at x=0.29 sits at dist 0.5, where
    /// horiz is 0.5 and squares to 0.25. Vertically the beam is zero at both ends, fades in over
    /// the first 22% and fades out over the lower half. At v=0.5 both envelope terms are 1, so that
    /// row gets full intensity.
    /// </summary>
    public const string ShaftFrag = @"#version 410 core
in vec2 vCoord;
uniform vec3 uColor;
uniform float uIntensity;
layout(location=0) out vec4 FragColor;
// The HDR FBO has a second draw buffer (the SSAO normal G-buffer). Shafts blend additively, so
// writing zero here leaves the world normals underneath untouched.
layout(location=1) out vec3 NormalOut;

void main()
{
    NormalOut = vec3(0.0);
    float v = clamp(vCoord.y, 0.0, 1.0);          // 0 lamp .. 1 floor
    // Cone half-width grows from narrow (top) to full (bottom); never a point.
    float halfW = mix(0.16, 1.0, v);
    float dist = abs(vCoord.x) / halfW;           // 0 centre .. 1 cone edge
    float horiz = 1.0 - smoothstep(0.0, 1.0, dist);
    // Vertical envelope: soft fade-in below the lamp, soft fade-out toward the floor.
    float vert = smoothstep(0.0, 0.22, v) * (1.0 - smoothstep(0.5, 1.0, v));
    float a = horiz * horiz * vert * uIntensity;
    FragColor = vec4(uColor * a, a);
}";

    // -------------------------------------------------------------------------
    // Post-processing: fullscreen triangle, bright-pass extraction, separable Gaussian.
    // -------------------------------------------------------------------------
    public const string PostVert = @"#version 410 core
out vec2 vUv;
void main()
{
    vUv = vec2((gl_VertexID << 1) & 2, gl_VertexID & 2);
    gl_Position = vec4(vUv * 2.0 - 1.0, 0.0, 1.0);
}";

    /// <summary>
    /// Extracts the bloom source by scaling each pixel's colour by a factor built from its
    /// brightest channel, so hue is kept. With threshold 1 and knee 0.5, lum 1 gives soft 0.5^2/2 =
    /// 0.125, so the pixel keeps 12.5%. At lum 1.5 the quadratic and linear terms both give 0.5, so
    /// the curve joins without a step. At lum 2, soft caps at 0.5 while lum - threshold = 1 wins,
    /// so contrib = 1/2. A knee of 0 clamps soft to 0, leaving a hard cutoff. The small constants
    /// keep knee 0 or black pixels from dividing by zero.
    /// </summary>
    public const string BrightFrag = @"#version 410 core
in vec2 vUv;
uniform sampler2D uScene;
uniform float uThreshold;
uniform float uKnee;       // soft-knee width below the threshold
out vec4 FragColor;

void main()
{
    vec3 c = texture(uScene, vUv).rgb;
    float lum = max(c.r, max(c.g, c.b));
    // Quadratic soft knee (Karis): 0 below threshold-knee, ramps to full at threshold+knee.
    float soft = clamp(lum - uThreshold + uKnee, 0.0, 2.0 * uKnee);
    soft = soft * soft / (4.0 * uKnee + 0.0001);
    float contrib = max(soft, lum - uThreshold) / max(lum, 0.0001);
    FragColor = vec4(c * contrib, 1.0);
}";

    /// <summary>
    /// Runs one direction of a separable Gaussian, so a 2D blur needs one pass per uDir axis. The
    /// weights sum to 1 (0.2270 + 2*0.3162 + 2*0.0703 = 1.0000), so overall brightness is
    /// preserved. Each off-centre offset falls between two texels, letting bilinear filtering blend
    /// a texel pair in one fetch: 1.3846 texels out mixes texels 1 and 2, and 3.2308 mixes texels 3
    /// and 4. This depends on the sampled texture using linear filtering, since nearest filtering
    /// would snap those offsets to single texels and change the kernel.
    /// </summary>
    public const string BlurFrag = @"#version 410 core
in vec2 vUv;
uniform sampler2D uScene;
uniform vec2 uDir;         // (texelWidth, 0) or (0, texelHeight)
out vec4 FragColor;

void main()
{
    // 5 taps using linear-filtered offsets: equivalent to a 9-tap Gaussian.
    const float w[3] = float[](0.2270270270, 0.3162162162, 0.0702702703);
    const float o[3] = float[](0.0, 1.3846153846, 3.2307692308);
    vec3 c = texture(uScene, vUv).rgb * w[0];
    for (int i = 1; i < 3; i++)
    {
        c += texture(uScene, vUv + uDir * o[i]).rgb * w[i];
        c += texture(uScene, vUv - uDir * o[i]).rgb * w[i];
    }
    FragColor = vec4(c, 1.0);
}";

    // -------------------------------------------------------------------------
    // Screen-space ambient occlusion.
    //
    // Reconstructs view position from depth, samples a 16-tap hemisphere kernel around
    // the G-buffer normal, and darkens creases; walls and the floor meet a darkened seam,
    // which is most of what makes the scene read as real. A range check keeps it from
    // halo-ing across silhouette edges.
    // -------------------------------------------------------------------------
    public const string SsaoFrag = @"#version 410 core
in vec2 vUv;
uniform sampler2D uDepth;
uniform sampler2D uNormal;   // view-space geometric normals from the world pass
uniform mat4 uProj;
uniform mat4 uInvProj;
uniform vec3 uKernel[16];
uniform float uRadius;
uniform float uBias;
uniform float uStrength;
uniform vec2 uNoiseScale;   // target size / 4: how fast the per-pixel rotation cycles
out vec4 FragColor;

vec3 viewPos(vec2 uv, float depth)
{
    vec4 clip = vec4(uv * 2.0 - 1.0, depth * 2.0 - 1.0, 1.0);
    vec4 v = uInvProj * clip;
    return v.xyz / v.w;
}

float hash(vec2 p){ return fract(sin(dot(p, vec2(41.3, 289.1))) * 43758.5453); }

void main()
{
    float d = texture(uDepth, vUv).r;
    if (d >= 0.9999) { FragColor = vec4(1.0); return; }   // background: no occlusion

    vec3 p = viewPos(vUv, d);
    // True geometric normal from the G-buffer. The old depth-derivative reconstruction went noisy
    // at grazing angles and striped flat floors; this is exact per face.
    vec3 n = normalize(texture(uNormal, vUv).xyz);

    // Random per-pixel rotation of the kernel, tiled every 4 pixels; the blur pass cleans up
    // the resulting noise.
    float ang = hash(floor(fract(vUv * uNoiseScale) * 4.0)) * 6.2831853;
    vec3 rvec = vec3(cos(ang), sin(ang), 0.0);
    vec3 t = normalize(rvec - n * dot(rvec, n));
    mat3 tbn = mat3(t, cross(n, t), n);

    // Depth-scaled bias. Distant floors seen at a grazing angle have noisy depth derivatives, so
    // a constant bias leaves them striped with self-occlusion; widening it with distance clears
    // that up without softening contact shadows close to the camera.
    float bias = uBias * (1.0 + abs(p.z) * 0.05);

    float occ = 0.0;
    for (int i = 0; i < 16; i++)
    {
        vec3 sp = p + tbn * uKernel[i] * uRadius;
        vec4 clip = uProj * vec4(sp, 1.0);
        vec3 ndc = clip.xyz / clip.w;
        vec2 suv = ndc.xy * 0.5 + 0.5;

        float sd = texture(uDepth, suv).r;
        float sceneZ = viewPos(suv, sd).z;

        // Ignore occluders far outside the sample radius, so a near wall can't shadow the
        // distant floor behind it.
        float range = smoothstep(0.0, 1.0, uRadius / max(abs(p.z - sceneZ), 0.0001));
        occ += (sceneZ >= sp.z + bias ? 1.0 : 0.0) * range;
    }

    float ao = clamp(1.0 - (occ / 16.0) * uStrength, 0.0, 1.0);
    FragColor = vec4(ao);
}";

    /// <summary>
    /// Averages a 4x4 block of the red channel to smooth the per-pixel noise that SsaoFrag's
    /// 4-pixel rotation tiling leaves behind. Both loops run from -2 to 1, so on each axis the
    /// window spans two texels before the current one and one after. Sixteen samples match the
    /// divisor, so a uniform input of 0.6 stays 0.6. uTexel must be one texel in UV units (1/width,
    /// 1/height) for the window to line up with that tiling. The result is copied to all four
    /// channels.
    /// </summary>
    public const string SsaoBlurFrag = @"#version 410 core
in vec2 vUv;
uniform sampler2D uScene;
uniform vec2 uTexel;
out vec4 FragColor;

void main()
{
    float sum = 0.0;
    for (int x = -2; x < 2; x++)
        for (int y = -2; y < 2; y++)
            sum += texture(uScene, vUv + vec2(x, y) * uTexel).r;
    FragColor = vec4(sum / 16.0);
}";

    // -------------------------------------------------------------------------
    // Combine bloom + tonemap.
    // -------------------------------------------------------------------------
    public const string CompositeFrag = @"#version 410 core
in vec2 vUv;
uniform sampler2D uScene;
uniform sampler2D uBloom;
uniform sampler2D uAo;
uniform float uExposure;
uniform float uBloomStrength;
uniform float uHuePreserve;   // 0 = plain per-channel ACES, 1 = fully hue-preserving
uniform float uAberration;    // RGB split at the screen edge, in UV units
uniform float uVignette;      // how far the corners are darkened
uniform float uHurt;          // 0..1 red edge wash (damage taken / low health)
uniform vec3  uFlashColor;    // additive full-screen punch (BFG discharge)
uniform float uFlashAmount;
uniform vec3  uGradeGain;     // per-level colour grade: highlight multiplier
uniform vec3  uGradeLift;     // per-level colour grade: shadow tint
uniform float uGradeSat;      // per-level colour grade: saturation
uniform float uGrainAmount;   // film grain strength
uniform float uTime;          // animates the grain and the fog drift

uniform sampler2D uDepth;
uniform mat4  uInvViewProj;   // clip -> world, for reconstructing position from depth
uniform vec3  uCamPos;
uniform vec3  uFogColor;
uniform float uFogDensity;
uniform float uFogTop;        // world Y where the haze has thinned out
uniform float uFogBottom;     // world Y where it's thickest
out vec4 FragColor;

float gHash(vec2 p){ return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453); }

// Value noise over the world plane, for slow drifting variation in the haze.
float gNoise(vec2 p)
{
    vec2 i = floor(p), f = fract(p);
    float a = gHash(i), b = gHash(i + vec2(1, 0)), c = gHash(i + vec2(0, 1)), d = gHash(i + vec2(1, 1));
    vec2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(a, b, u.x), mix(c, d, u.x), u.y);
}

// Narkowicz's fitted ACES filmic curve. Rolls highlights off smoothly instead of clipping to
// white, and outputs roughly display-ready values (the sRGB transfer is baked into the fit).
float aces(float x)
{
    const float a = 2.51, b = 0.03, c = 2.43, d = 0.59, e = 0.14;
    return clamp((x * (a * x + b)) / (x * (c * x + d) + e), 0.0, 1.0);
}
vec3 aces(vec3 x) { return vec3(aces(x.r), aces(x.g), aces(x.b)); }

void main()
{
    vec2 d = vUv - 0.5;
    float rd = clamp(length(d) * 1.4142, 0.0, 1.0);   // 0 at centre, 1 at the corners

    // Chromatic aberration: split the channels along the radial axis, scaled by r^2 so the
    // centre of the screen stays sharp and only the periphery smears.
    vec4 scene = texture(uScene, vUv);
    vec3 color;
    if (uAberration > 0.0)
    {
        vec2 off = d * uAberration * rd * rd;
        color = vec3(texture(uScene, vUv + off).r,
                     scene.g,
                     texture(uScene, vUv - off).b);
    }
    else
    {
        color = scene.rgb;
    }

    // Surface mask from alpha: 1 world, 0.5 emissive world, 0 viewmodel.
    float aoW = step(0.75, scene.a);    // lit world geometry only
    // Emissive pickups are meant to read as beacons from across a room, so they take only a
    // fraction of the fog rather than hazing out like the walls behind them.
    float fogW = step(0.25, scene.a) * mix(0.45, 1.0, step(0.75, scene.a));

    // Ambient occlusion. Applied before bloom so the glow itself isn't dimmed.
    color *= mix(1.0, texture(uAo, vUv).r, aoW);

    // Volumetric-ish fog. Reconstructs world position from depth, so the haze can pool toward the
    // floor and drift, rather than being a flat function of distance.
    float depth = texture(uDepth, vUv).r;
    vec4 wp = uInvViewProj * vec4(vUv * 2.0 - 1.0, depth * 2.0 - 1.0, 1.0);
    vec3 world = wp.xyz / wp.w;
    float dist = length(world - uCamPos);

    float height = clamp((uFogTop - world.y) / max(uFogTop - uFogBottom, 0.001), 0.0, 1.0);
    float density = uFogDensity * mix(0.3, 1.0, height);
    density *= 0.75 + 0.5 * gNoise(world.xz * 0.14 + vec2(uTime * 0.02, uTime * 0.013));

    float fog = (1.0 - exp(-density * dist)) * fogW;
    color = mix(color, uFogColor, clamp(fog, 0.0, 1.0));

    color += texture(uBloom, vUv).rgb * uBloomStrength;
    // Additive before the tonemap, so a big hit genuinely blows out and rolls back off the
    // filmic shoulder instead of just being an alpha wash over the frame.
    color += uFlashColor * uFlashAmount;
    color *= uExposure;

    // Per-channel ACES desaturates bright colours toward white, which mutes this game's neon
    // emissives (a saturated green pickup goes mint). Blending in a variant that tonemaps only
    // the luminance and rescales RGB keeps the hue and saturation, while the per-channel half
    // still supplies the highlight rolloff.
    vec3 perChannel = aces(color);
    float lum = max(dot(color, vec3(0.2126, 0.7152, 0.0722)), 0.0001);
    vec3 hueSafe = clamp(color * (aces(lum) / lum), 0.0, 1.0);

    vec3 mapped = mix(perChannel, hueSafe, uHuePreserve);

    // Per-level colour grade. Saturation first, then a highlight gain and a shadow lift: the lift
    // is weighted by (1 - colour) so it tints the darks without washing out the bright areas.
    float glum = dot(mapped, vec3(0.2126, 0.7152, 0.0722));
    mapped = mix(vec3(glum), mapped, uGradeSat);
    mapped *= uGradeGain;
    mapped += uGradeLift * (1.0 - mapped);

    // Vignette, then the damage wash on top of it. Both are weighted to the edges so the middle of
    // the screen (where you're aiming) stays readable even at 5 health.
    mapped *= 1.0 - uVignette * smoothstep(0.35, 1.0, rd);
    mapped = mix(mapped, vec3(0.55, 0.0, 0.0), uHurt * smoothstep(0.3, 1.0, rd));

    // Film grain, in screen pixels so it doesn't swim when the camera moves. Weighted toward the
    // shadows the way real film grain is, which also keeps it off the bright HUD-adjacent areas.
    float noise = gHash(gl_FragCoord.xy + vec2(uTime, uTime * 1.7)) - 0.5;
    float shadowW = 0.35 + 0.65 * (1.0 - clamp(glum, 0.0, 1.0));
    mapped += noise * uGrainAmount * shadowW;

    FragColor = vec4(clamp(mapped, 0.0, 1.0), 1.0);
}";
}
