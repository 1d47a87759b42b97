using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace FPS2.Engine;

/// <summary>
/// HDR render target + bloom + tonemap. The world and viewmodel passes render into a linear RGBA16F
/// buffer; Resolve() extracts bright pixels, blurs them (ping-ponged Gaussian, half-res), then
/// composites scene+bloom through an ACES filmic tonemap.
/// </summary>
public sealed class PostFx : IDisposable
{
    /// <summary>
    /// Divides each axis by this value. The AO buffers also use the resulting size.
    /// </summary>
    private const int BloomDiv = 2;        // bloom chain runs at half resolution
    private const int BlurPasses = 5;      // 10 directional passes total

    private readonly Shader _bright, _blur, _composite;
    private readonly Shader _ssao, _ssaoBlur;
    private readonly int _emptyVao;
    private readonly Vector3[] _kernel;
    /// <summary>
    /// These stay 0 until the first Begin. Calling ComputeAo or Resolve before then uses handle 0
    /// and a 0-sized viewport.
    /// </summary>
    private int _w, _h;
    /// <summary>
    /// All four are recreated together on resize. _hdrDepth and _hdrNormal are sampled by the SSAO
    /// and composite passes, not only rendered into.
    /// </summary>
    private int _hdrFbo, _hdrColor, _hdrDepth, _hdrNormal;
    private int _bloomW, _bloomH;
    private readonly int[] _pingFbo = new int[2], _pingTex = new int[2];
    private int _aoFbo, _aoTex, _aoBlurFbo, _aoBlurTex;

    /// <summary>Exposure multiplier applied before the tonemap. 1.0 keeps midtones roughly unchanged.</summary>
    public float Exposure { get; set; } = 1.15f;
    public bool BloomEnabled { get; set; } = true;
    /// <summary>Bloom additive strength before tonemapping; 0 effectively disables it visually.</summary>
    public float BloomStrength { get; set; } = 0.55f;
    public float BloomThreshold { get; set; } = 1.0f;
    /// <summary>
    /// How much of the tonemap's output to take from a luminance-based mapping instead of the
    /// classic per-channel one. Per-channel ACES desaturates everything bright toward white,
    /// which mutes this game's neon emissives (a saturated green pickup renders as mint). The
    /// luminance variant keeps the same highlight rolloff shape but preserves hue and
    /// saturation. 0 = plain per-channel ACES (comparison), 1 = fully hue-preserving.
    /// </summary>
    public float HuePreserve { get; set; } = 0.5f;
    /// <summary>
    /// Outer-screen darkening, 0 = none, 1 = strong. Steers the eye toward the center and sells
    /// the micromosh's claustrophobia without blacking anything out.
    /// </summary>
    public float Vignette { get; set; } = 0.30f;
    /// <summary>Current frame's camera view-projection, for reconstructing world position from depth.</summary>
    public Matrix4 ViewProjection { get; set; } = Matrix4.Identity;
    public Vector3 FogColor { get; set; } = new(0.04f, 0.05f, 0.07f);
    /// <summary>Exponential distance fog density. 0 disables.</summary>
    public float FogDensity { get; set; } = 0.012f;
    /// <summary>World height where the ground haze is thickest.</summary>
    public float FogBottom { get; set; }
    /// <summary>Where it has thinned out to nothing. Below <see cref="FogBottom"/> is thickest.</summary>
    public float FogTop { get; set; } = 4f;
    public Vector3 CameraPos { get; set; }
    /// <summary>Animation clock for the fog drift and film grain.</summary>
    public float Time { get; set; }
    /// <summary>Per-level grade: a multiplier on the highlights.</summary>
    public Vector3 GradeGain { get; set; } = Vector3.One;
    /// <summary>Per-level grade: a tint that's strongest in the shadows.</summary>
    public Vector3 GradeLift { get; set; } = Vector3.Zero;
    public float GradeSaturation { get; set; } = 1f;
    /// <summary>Film grain strength. Sells the "real footage" grit Eschaton leans on.</summary>
    public float GrainAmount { get; set; } = 0.035f;
    /// <summary>
    /// Red wash around the screen edge. 0 = none, 1 = fully red. Driven by damage taken and by
    /// low health, the way Doom's palette tints when you're hurt - but without changing the
    /// rest of the colour, so it still reads as "blood" rather than a whole-screen red flash.
    /// </summary>
    public float Hurt { get; set; }
    /// <summary>
    /// RGB separation applied toward the screen edge, in fractions of the screen. 0 = none.
    /// Gating this on <see cref="World.Discharging"/> is what lets it act as the beam's signifier:
    /// the split only exists while the BFG is live.
    /// </summary>
    public float Aberration { get; set; }
    /// <summary>
    /// Additive full-screen flash colour. Black (and a zero <see cref="FlashAmount"/>) is a no-op.
    /// Added to the HDR scene ahead of the tonemap, so a big hit blows out and rolls back off the
    /// ACES shoulder instead of just being painted over the top.
    /// </summary>
    public Vector3 FlashColor { get; set; } = Vector3.Zero;
    public float FlashAmount { get; set; }

    /// <summary>Enable viewspace SSAO. Disabling is useful A/B-ing it in the wild.</summary>
    public bool AoEnabled { get; set; } = true;
    public float AoRadius { get; set; } = 0.5f;
    public float AoStrength { get; set; } = 0.6f;
    public float AoBias { get; set; } = 0.12f;

    #region shaders

    /// <summary>
    /// Single-triangle fullscreen pass with no vertex buffer: IDs 0,1,2 give UVs (0,0), (2,0),
    /// (0,2), a triangle that covers the whole screen once clipped. It needs exactly 3 vertices and
    /// any bound VAO, which is why _emptyVao exists.
    /// </summary>
    private const string FsVert = @"#version 410 core
out vec2 vUv;
void main()
{
    vUv = vec2((gl_VertexID << 1) & 2, gl_VertexID & 2);
    gl_Position = vec4(vUv * 2.0 - 1.0, 0.0, 1.0);
}";

    // Isolates pixels above the threshold into the bloom chain.
    private const string BrightFrag = @"#version 410 core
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

    // Separable 9-tap Gaussian, run twice per pass (horizontal, vertical) via uniform.
    private const string BlurFrag = @"#version 410 core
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

    /// <summary>
    /// Scene alpha is read as a surface mask here: at or above 0.75 gets AO and full fog, 0.25 to
    /// 0.75 gets 45% of the fog and no AO, and below 0.25 gets neither. The world and viewmodel
    /// passes must write alpha to match these cutoffs.
    /// </summary>
    private const string CompositeFrag = @"#version 410 core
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

    // Viewspace SSAO. Position is reconstructed from depth; normals come from the world pass's
    // normal attachment.
    private const string SsaoFrag = @"#version 410 core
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

    // 4x4 box blur to hide the noise the per-pixel-rotation trick leaves behind.
    private const string SsaoBlurFrag = @"#version 410 core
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

    #endregion

    public PostFx()
    {
        _bright = new Shader(FsVert, BrightFrag);
        _blur = new Shader(FsVert, BlurFrag);
        _composite = new Shader(FsVert, CompositeFrag);
        _ssao = new Shader(FsVert, SsaoFrag);
        _ssaoBlur = new Shader(FsVert, SsaoBlurFrag);
        _emptyVao = GL.GenVertexArray();
        _kernel = BuildKernel(16);

        // Unset or unparsable variables fail TryParse and leave the defaults in place. Parsing
        // follows the current culture, so a decimal comma may be needed on some locales.
        if (float.TryParse(Environment.GetEnvironmentVariable("FPS2_EXPOSURE"), out float e)) Exposure = e;
        if (float.TryParse(Environment.GetEnvironmentVariable("FPS2_BLOOM"), out float b)) BloomStrength = b;
        if (float.TryParse(Environment.GetEnvironmentVariable("FPS2_AO"), out float ao))
        {
            AoEnabled = ao > 0f;
            // A value of exactly 1 only switches AO on and keeps the default strength, so
            // FPS2_AO=1 means "on", not "strength 1". Zero or a negative value switches it off.
            // Any other positive value turns it on and sets AoStrength to that value.
            if (ao > 0f && MathF.Abs(ao - 1f) > 0.001f) AoStrength = ao;
        }
        if (float.TryParse(Environment.GetEnvironmentVariable("FPS2_AO_BIAS"), out float ab)) AoBias = ab;
        if (float.TryParse(Environment.GetEnvironmentVariable("FPS2_AO_RADIUS"), out float ar)) AoRadius = ar;
    }

    /// <summary>Hemisphere around +Z, concentrated toward the origin (McGuire's scheme).</summary>
    private static Vector3[] BuildKernel(int count)
    {
        // The fixed seed gives the same kernel on every run, so the AO pattern stays stable
        // between sessions.
        var rng = new Random(1440);
        var k = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            var v = new Vector3((float)rng.NextDouble() * 2f - 1f,
                                (float)rng.NextDouble() * 2f - 1f,
                                (float)rng.NextDouble());
            // A zero vector would normalize to NaN. That needs all three draws to be exactly 0,
            // which is practically impossible.
            v.Normalize();
            // Scale goes from 0.1 up to about 0.94 (i=15: 15/16 squared is about 0.88, and lerp
            // gives 0.89). Samples cluster near the origin, which weights close occluders more
            // heavily.
            float scale = (float)i / count;
            scale = MathHelper.Lerp(0.1f, 1f, scale * scale);
            k[i] = v * scale;
        }
        return k;
    }

    /// <summary>Bind the HDR target for the scene pass, clearing it first.</summary>
    public void Begin(int width, int height, Vector3 clearColor)
    {
        // Reallocates only when the size changes. A 0x0 request (for example a minimised window)
        // still differs from the stored 1x1, so it reallocates every frame until the size changes.
        if (width != _w || height != _h) Allocate(width, height);

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _hdrFbo);
        GL.Viewport(0, 0, _w, _h);
        GL.ClearColor(clearColor.X, clearColor.Y, clearColor.Z, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
    }

    /// <summary>Compute the AO term into its own buffer. Call after the world geometry is drawn.</summary>
    public void ComputeAo(Matrix4 projection)
    {
        // Composite still samples _aoBlurTex when AO is off, so it is cleared to white (no
        // occlusion) rather than left holding the last computed AO.
        if (!AoEnabled)
        {
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _aoBlurFbo);
            GL.ClearColor(1f, 1f, 1f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _hdrFbo);
            return;
        }

        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.CullFace);
        GL.Disable(EnableCap.Blend);
        GL.BindVertexArray(_emptyVao);

        // Runs at the bloom chain's half resolution per axis: roughly 4x cheaper, and the blur
        // masks the noise.
        GL.Viewport(0, 0, _bloomW, _bloomH);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _aoFbo);
        _ssao.Use();
        _ssao.Set("uProj", projection);
        // Inverting the projection matrix is needed because the SSAO shader rebuilds view-space
        // position from the depth texture.
        _ssao.Set("uInvProj", Matrix4.Invert(projection));
        _ssao.Set("uRadius", AoRadius);
        _ssao.Set("uBias", AoBias);
        _ssao.Set("uStrength", AoStrength);
        // At 1920x1080 the AO target is 960x540, so uNoiseScale is (240, 135). The kernel rotation
        // repeats every 4 AO texels.
        _ssao.Set("uNoiseScale", new Vector2(_bloomW / 4f, _bloomH / 4f));
        // Sets 16 uniforms by name every frame. The shader declares uKernel[16], so the kernel
        // must be built with exactly 16 entries.
        for (int i = 0; i < _kernel.Length; i++) _ssao.Set($"uKernel[{i}]", _kernel[i]);
        BindTexture(TextureUnit.Texture0, _hdrDepth, _ssao, "uDepth", 0);
        BindTexture(TextureUnit.Texture1, _hdrNormal, _ssao, "uNormal", 1);
        DrawFullscreen();

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _aoBlurFbo);
        _ssaoBlur.Use();
        _ssaoBlur.Set("uTexel", new Vector2(1f / _bloomW, 1f / _bloomH));
        BindTexture(TextureUnit.Texture0, _aoTex, _ssaoBlur, "uScene", 0);
        DrawFullscreen();
        // Unbinds units 1 then 0, the units this method bound.
        UnbindTextures(2);   // _hdrDepth is read by Resolve too, so don't leave dangling bindings

        // Rebinds the HDR target at full size so the viewmodel pass can keep drawing into it after
        // AO.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _hdrFbo);
        GL.Viewport(0, 0, _w, _h);
        GL.BindVertexArray(0);
        GL.Enable(EnableCap.CullFace);
        GL.Enable(EnableCap.DepthTest);
    }

    private static void UnbindTextures(int count)
    {
        for (int i = count - 1; i >= 0; i--)
        {
            GL.ActiveTexture(TextureUnit.Texture0 + i);
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }
    }

    /// <summary>
    /// Bright-extract → blur passes → tonemap composite, all into the default framebuffer.
    /// Restores a clean full-viewport default-framebuffer state so the HUD pass can draw normally.
    /// </summary>
    public void Resolve()
    {
        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.CullFace);
        GL.Disable(EnableCap.Blend);
        GL.BindVertexArray(_emptyVao);

        int src = 0;
        if (BloomEnabled)
        {
            // Bright extract at half resolution.
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _pingFbo[0]);
            GL.Viewport(0, 0, _bloomW, _bloomH);
            _bright.Use();
            _bright.Set("uThreshold", BloomThreshold);
            _bright.Set("uKnee", 0.5f);
            BindTexture(TextureUnit.Texture0, _hdrColor, _bright, "uScene", 0);
            DrawFullscreen();

            // Separable Gaussian, ping-ponging between the two bloom buffers.
            _blur.Use();
            float texW = 1f / _bloomW, texH = 1f / _bloomH;
            // The count is even (10), so the final blur always lands back in _pingTex[0]. Passes
            // alternate horizontal and vertical. Pass 0 reads _pingTex[0], which is the
            // bright-extract output.
            for (int i = 0; i < BlurPasses * 2; i++)
            {
                int dst = 1 - src;
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, _pingFbo[dst]);
                _blur.Set("uDir", (i & 1) == 0 ? new Vector2(texW, 0f) : new Vector2(0f, texH));
                BindTexture(TextureUnit.Texture0, _pingTex[src], _blur, "uScene", 0);
                DrawFullscreen();
                src = dst;
            }
        }

        // Composite to the default framebuffer.
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        GL.Viewport(0, 0, _w, _h);
        _composite.Use();
        _composite.Set("uExposure", Exposure);
        // Bloom is switched off by zeroing its strength rather than by a shader branch, so the
        // bloom texture is still bound and sampled.
        _composite.Set("uBloomStrength", BloomEnabled ? BloomStrength : 0f);
        _composite.Set("uHuePreserve", HuePreserve);
        _composite.Set("uAberration", Aberration);
        _composite.Set("uVignette", Vignette);
        _composite.Set("uHurt", Hurt);
        _composite.Set("uFlashColor", FlashColor);
        _composite.Set("uFlashAmount", FlashAmount);
        _composite.Set("uGradeGain", GradeGain);
        _composite.Set("uGradeLift", GradeLift);
        _composite.Set("uGradeSat", GradeSaturation);
        _composite.Set("uGrainAmount", GrainAmount);
        _composite.Set("uTime", Time);
        // If ViewProjection is left at Identity, the inverse is also Identity and fog distances
        // are measured in NDC rather than world units.
        _composite.Set("uInvViewProj", Matrix4.Invert(ViewProjection));
        _composite.Set("uCamPos", CameraPos);
        _composite.Set("uFogColor", FogColor);
        _composite.Set("uFogDensity", FogDensity);
        _composite.Set("uFogTop", FogTop);
        _composite.Set("uFogBottom", FogBottom);
        BindTexture(TextureUnit.Texture0, _hdrColor, _composite, "uScene", 0);
        // With bloom off, src stays 0, so _pingTex[0] is still bound. It holds last frame's data
        // or the contents from allocation, but uBloomStrength is set to 0, so it adds nothing.
        BindTexture(TextureUnit.Texture1, _pingTex[src], _composite, "uBloom", 1);
        BindTexture(TextureUnit.Texture2, _aoBlurTex, _composite, "uAo", 2);
        BindTexture(TextureUnit.Texture3, _hdrDepth, _composite, "uDepth", 3);
        DrawFullscreen();

        GL.BindVertexArray(0);
        // Composite bound units 0 to 3. Clearing them all stops the HUD pass from inheriting stale
        // HDR, depth or AO textures.
        UnbindTextures(4);
        GL.Enable(EnableCap.CullFace);
        GL.Enable(EnableCap.DepthTest);
    }

    private static void BindTexture(TextureUnit unit, int tex, Shader s, string name, int slot)
    {
        GL.ActiveTexture(unit);
        GL.BindTexture(TextureTarget.Texture2D, tex);
        // The sampler uniform is set to the slot index, so the slot number must match the
        // TextureUnit passed in.
        s.Set(name, slot);
    }

    private static void DrawFullscreen() => GL.DrawArrays(PrimitiveType.Triangles, 0, 3);

    private void Allocate(int width, int height)
    {
        // Frees every target first. Each handle is zeroed after deletion, so calling Free twice,
        // or before the first Allocate, does no harm.
        Free();
        // The clamp to 1 keeps TexImage2D from receiving a zero size. The bloom size clamps the
        // same way, so a 1-pixel-wide window gives a 1-wide bloom target rather than 0.
        _w = Math.Max(1, width);
        _h = Math.Max(1, height);
        // Integer division: a 1921-wide window gives 960, so bloom and AO UVs cover slightly less
        // than the full image.
        _bloomW = Math.Max(1, _w / BloomDiv);
        _bloomH = Math.Max(1, _h / BloomDiv);

        // HDR color first...
        _hdrColor = NewColorTarget(_w, _h);
        _hdrDepth = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _hdrDepth);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.DepthComponent32f, _w, _h, 0,
            PixelFormat.DepthComponent, PixelType.Float, IntPtr.Zero);
        // Depth is sampled with nearest filtering. Linear filtering would blend depths across
        // silhouettes and produce false world positions in the fog and AO.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        _hdrNormal = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _hdrNormal);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, _w, _h, 0,
            PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
        // Normals are also sampled nearest, so edge texels are not averaged into non-unit vectors
        // from two different faces.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Nearest);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);

        _hdrFbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _hdrFbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _hdrColor, 0);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment1,
            TextureTarget.Texture2D, _hdrNormal, 0);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment,
            TextureTarget.Texture2D, _hdrDepth, 0);
        // Both attachments must be enabled for drawing, or the world pass's normal output never
        // reaches _hdrNormal and SSAO reads garbage.
        GL.DrawBuffers(2, new[] { DrawBuffersEnum.ColorAttachment0, DrawBuffersEnum.ColorAttachment1 });
        CheckComplete("HDR");

        // AO term plus its blur target.
        _aoTex = NewColorTarget(_bloomW, _bloomH);
        _aoFbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _aoFbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _aoTex, 0);
        CheckComplete("ssao");

        _aoBlurTex = NewColorTarget(_bloomW, _bloomH);
        _aoBlurFbo = GL.GenFramebuffer();
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, _aoBlurFbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
            TextureTarget.Texture2D, _aoBlurTex, 0);
        CheckComplete("ssao-blur");

        // Clear to white so composite (mix-based) leaves non-world pixels at full brightness.
        GL.ClearColor(1f, 1f, 1f, 1f);
        GL.Clear(ClearBufferMask.ColorBufferBit);

        // ...then the half-res ping-pong chain.
        for (int i = 0; i < 2; i++)
        {
            _pingTex[i] = NewColorTarget(_bloomW, _bloomH);
            _pingFbo[i] = GL.GenFramebuffer();
            GL.BindFramebuffer(FramebufferTarget.Framebuffer, _pingFbo[i]);
            GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0,
                TextureTarget.Texture2D, _pingTex[i], 0);
            CheckComplete($"bloom{i}");
        }

        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
    }

    private static int NewColorTarget(int w, int h)
    {
        int t = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, t);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, w, h, 0,
            PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
        // Bloom relies on linear filtering: the blur's fractional tap offsets only equal a 9-tap
        // Gaussian when the hardware interpolates between texels.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        return t;
    }

    private static void CheckComplete(string what)
    {
        var status = GL.CheckFramebufferStatus(FramebufferTarget.Framebuffer);
        // An incomplete target throws during Allocate. That happens inside Begin, so it surfaces
        // on the first frame at a new size.
        if (status != FramebufferErrorCode.FramebufferComplete)
            throw new Exception($"PostFx {what} framebuffer incomplete: {status}");
    }

    private void Free()
    {
        if (_hdrFbo != 0) { GL.DeleteFramebuffer(_hdrFbo); _hdrFbo = 0; }
        if (_hdrColor != 0) { GL.DeleteTexture(_hdrColor); _hdrColor = 0; }
        if (_hdrDepth != 0) { GL.DeleteTexture(_hdrDepth); _hdrDepth = 0; }
        if (_hdrNormal != 0) { GL.DeleteTexture(_hdrNormal); _hdrNormal = 0; }
        if (_aoFbo != 0) { GL.DeleteFramebuffer(_aoFbo); _aoFbo = 0; }
        if (_aoTex != 0) { GL.DeleteTexture(_aoTex); _aoTex = 0; }
        if (_aoBlurFbo != 0) { GL.DeleteFramebuffer(_aoBlurFbo); _aoBlurFbo = 0; }
        if (_aoBlurTex != 0) { GL.DeleteTexture(_aoBlurTex); _aoBlurTex = 0; }
        for (int i = 0; i < 2; i++)
        {
            if (_pingFbo[i] != 0) { GL.DeleteFramebuffer(_pingFbo[i]); _pingFbo[i] = 0; }
            if (_pingTex[i] != 0) { GL.DeleteTexture(_pingTex[i]); _pingTex[i] = 0; }
        }
    }

    public void Dispose()
    {
        Free();
        // The VAO is created once in the constructor and not by Allocate, so it is deleted only
        // here.
        GL.DeleteVertexArray(_emptyVao);
        _bright.Dispose();
        _blur.Dispose();
        _composite.Dispose();
        _ssao.Dispose();
        _ssaoBlur.Dispose();
    }
}
