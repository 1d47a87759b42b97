/*
 * Draws the HUD in screen pixels by stretching one unit quad, stored once in a VAO, over each
 * requested rectangle through the uRect and uScreen uniforms. Text and numbers are built from 8×10
 * bitmap glyphs, where every '1' cell becomes its own rectangle draw. Begin must be called first
 * because it sets uScreen, makes the shader current, binds the VAO and turns off depth testing and
 * culling. Rect, Number and Text then draw with that state. End switches blending off and turns
 * depth testing and culling back on.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace FPS2.Engine;

/// <summary>
/// Immediate-mode 2D renderer for the HUD (colored rectangles) and the blocky bitmap
/// digits/letters/symbols used for counters. Pixel coordinates with the origin at the top-left.
/// Usage: Begin(w, h), Rect/Number/Text..., End().
/// </summary>
public sealed class Hud : IDisposable
{
    /// <summary>
    /// Places the unit-quad vertex aPos inside the pixel rectangle uRect, then converts it to NDC
    /// with y flipped so pixel y grows downward; on an 800×600 screen, pixel (0,0) lands at (-1,1)
    /// and pixel (800,600) at (1,-1).
    /// </summary>
    const string VertSrc = @"#version 410 core
layout(location=0) in vec2 aPos;
uniform vec4 uRect;   // x,y,w,h in pixels
uniform vec2 uScreen;
void main(){
    vec2 px = uRect.xy + aPos * uRect.zw;
    vec2 ndc = vec2(px.x / uScreen.x * 2.0 - 1.0, 1.0 - px.y / uScreen.y * 2.0);
    gl_Position = vec4(ndc, 0.0, 1.0);
}";

    /// <summary>
    /// Fills every fragment with the flat uColor; its alpha is what the blend function set in Begin
    /// uses to mix with the scene.
    /// </summary>
    const string FragSrc = @"#version 410 core
uniform vec4 uColor;
out vec4 FragColor;
void main(){ FragColor = uColor; }";

    readonly Shader _shader;
    /// <summary>
    /// One VAO/VBO pair holds the shared unit quad, which every Rect call reuses and Dispose frees.
    /// </summary>
    readonly int _vao, _vbo;
    /// <summary>
    /// Screen size in pixels from the latest Begin call, uploaded as uScreen.
    /// </summary>
    Vector2 _screen;

    public Hud()
    {
        _shader = new Shader(VertSrc, FragSrc);
        // Two triangles, (0,0)-(1,0)-(1,1) and (0,0)-(1,1)-(0,1), cover the unit square, which the
        // vertex shader scales by uRect.zw and offsets by uRect.xy.
        float[] quad = { 0, 0, 1, 0, 1, 1, 0, 0, 1, 1, 0, 1 };
        _vao = GL.GenVertexArray();
        GL.BindVertexArray(_vao);
        _vbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, quad.Length * sizeof(float), quad, BufferUsageHint.StaticDraw);
        GL.EnableVertexAttribArray(0);
        // Attribute 0 is the two-float aPos, tightly packed with an 8-byte stride.
        GL.VertexAttribPointer(0, 2, VertexAttribPointerType.Float, false, 2 * sizeof(float), 0);
        GL.BindVertexArray(0);
    }

    /// <summary>Bitmap glyph size in cells (8 wide, 10 tall).</summary>
    const int GW = 8, GH = 10;
    /// <summary>
    /// Each character advances 9 cells although glyphs are 8 cells wide, which leaves one empty
    /// cell between characters.
    /// </summary>
    const float AdvanceCells = 9f; // glyph width + gap, in cells

    // 8x10 bitmaps, '1' = block. Renders into an impact-font-like blocky style.
    static readonly string[][] Digits = {
        new[] { "01111110","11111111","11000011","11000011","11000011","11000011","11000011","11000011","11111111","01111110" }, // 0
        new[] { "00011000","00111000","01111000","00011000","00011000","00011000","00011000","00011000","01111110","01111110" }, // 1
        new[] { "01111110","11111111","11000011","00000011","00000110","00011100","00110000","11000000","11111111","11111111" }, // 2
        new[] { "01111110","11111111","00000011","00000011","00111110","00111110","00000011","00000011","11111111","01111110" }, // 3
        new[] { "00001110","00011110","00110110","01100110","11000110","11111111","11111111","00000110","00000110","00000110" }, // 4
        new[] { "11111111","11111111","11000000","11000000","11111110","11111111","00000011","00000011","11111111","11111110" }, // 5
        new[] { "00111110","01111111","11000000","11000000","11111110","11111111","11000011","11000011","11111111","01111110" }, // 6
        new[] { "11111111","11111111","00000011","00000110","00001100","00011000","00110000","00110000","00110000","00110000" }, // 7
        new[] { "01111110","11111111","11000011","11000011","01111110","01111110","11000011","11000011","11111111","01111110" }, // 8
        new[] { "01111110","11111111","11000011","11000011","11111111","01111111","00000011","00000011","11111110","01111100" }, // 9
    };
    /// <summary>
    /// Glyph indexes this table by ch - 'A', so the 26 entries must stay in alphabetical order,
    /// just as Digits is indexed by ch - '0'.
    /// </summary>
    static readonly string[][] Letters = {
        new[] { "00111100","01111110","11000011","11000011","11000011","11111111","11111111","11000011","11000011","11000011" }, // A
        new[] { "11111110","11111111","11000011","11000011","11111110","11111110","11000011","11000011","11111111","11111110" }, // B
        new[] { "00111110","01111111","11000011","11000000","11000000","11000000","11000000","11000011","01111111","00111110" }, // C
        new[] { "11111100","11111110","11000111","11000011","11000011","11000011","11000011","11000111","11111110","11111100" }, // D
        new[] { "11111111","11111111","11000000","11000000","11111110","11111110","11000000","11000000","11111111","11111111" }, // E
        new[] { "11111111","11111111","11000000","11000000","11111110","11111110","11000000","11000000","11000000","11000000" }, // F
        new[] { "00111110","01111111","11000011","11000000","11000000","11001111","11001111","11000011","01111111","00111111" }, // G
        new[] { "11000011","11000011","11000011","11000011","11111111","11111111","11000011","11000011","11000011","11000011" }, // H
        new[] { "01111110","01111110","00011000","00011000","00011000","00011000","00011000","00011000","01111110","01111110" }, // I
        new[] { "00001111","00001111","00000011","00000011","00000011","00000011","11000011","11000011","11111110","01111100" }, // J
        new[] { "11000110","11001100","11011000","11110000","11100000","11110000","11011000","11001100","11000110","11000011" }, // K
        new[] { "11000000","11000000","11000000","11000000","11000000","11000000","11000000","11000000","11111111","11111111" }, // L
        new[] { "11000011","11100111","11111111","11111111","11011011","11000011","11000011","11000011","11000011","11000011" }, // M
        new[] { "11000011","11100011","11110011","11111011","11011111","11001111","11000111","11000011","11000011","11000011" }, // N
        new[] { "00111100","01111110","11000011","11000011","11000011","11000011","11000011","11000011","01111110","00111100" }, // O
        new[] { "11111110","11111111","11000011","11000011","11111111","11111110","11000000","11000000","11000000","11000000" }, // P
        new[] { "00111100","01111110","11000011","11000011","11000011","11000011","11011011","11001110","01111111","00111101" }, // Q
        new[] { "11111110","11111111","11000011","11000011","11111110","11111100","11011000","11001100","11000110","11000011" }, // R
        new[] { "01111110","11111111","11000000","11000000","11111110","01111111","00000011","00000011","11111111","01111110" }, // S
        new[] { "11111111","11111111","00011000","00011000","00011000","00011000","00011000","00011000","00011000","00011000" }, // T
        new[] { "11000011","11000011","11000011","11000011","11000011","11000011","11000011","11000011","11111111","01111110" }, // U
        new[] { "11000011","11000011","11000011","11000011","01100110","01100110","00111100","00111100","00011000","00011000" }, // V
        new[] { "11000011","11000011","11000011","11000011","11011011","11011011","11111111","11111111","01100110","01100110" }, // W
        new[] { "11000011","11100111","01100110","00111100","00011000","00011000","00111100","01100110","11100111","11000011" }, // X
        new[] { "11000011","11000011","01100110","01100110","00111100","00011000","00011000","00011000","00011000","00011000" }, // Y
        new[] { "11111111","11111111","00000110","00001100","00011000","00110000","01100000","11000000","11111111","11111111" }, // Z
    };
    static readonly string[] Dash = { "00000000","00000000","00000000","00000000","11111110","11111110","00000000","00000000","00000000","00000000" };
    static readonly string[] Colon = { "00000000","00011000","00011000","00000000","00000000","00000000","00011000","00011000","00000000","00000000" };
    static readonly string[] Slash = { "00000011","00000011","00000110","00001100","00011000","00110000","01100000","11000000","11000000","00000000" };
    static readonly string[] Percent = { "11000011","11000110","00001100","00011000","00011000","00110000","01100000","11000011","10000011","00000000" };
    static readonly string[] Dot = { "00000000","00000000","00000000","00000000","00000000","00000000","00000000","00011000","00011000","00000000" };

    /// <summary>
    /// Maps a character to its bitmap. Only A–Z, 0–9 and the five symbols have one; any other
    /// character, such as a space or a lowercase letter, gives null.
    /// </summary>
    static string[]? Glyph(char ch) => ch switch
    {
        >= '0' and <= '9' => Digits[ch - '0'],
        >= 'A' and <= 'Z' => Letters[ch - 'A'],
        ':' => Colon,
        '-' => Dash,
        '/' => Slash,
        '.' => Dot,
        '%' => Percent,
        _ => null,
    };

    public void Begin(int screenW, int screenH)
    {
        _screen = new Vector2(screenW, screenH);
        // Depth testing is off so HUD quads draw over the 3D scene. Culling is off because the y
        // flip in the vertex shader reverses the quad's winding on screen.
        GL.Disable(EnableCap.DepthTest);
        GL.Disable(EnableCap.CullFace);
        GL.Enable(EnableCap.Blend);
        // Standard alpha blending, so a color whose W is below 1 lets the scene show through.
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _shader.Use();
        _shader.Set("uScreen", _screen);
        // The VAO stays bound until End; Rect relies on it and on the shader made current here.
        GL.BindVertexArray(_vao);
    }

    /// <summary>
    /// Draws one solid w×h rectangle with its top-left corner at pixel (x,y), using the shader, VAO
    /// and uScreen set by Begin.
    /// </summary>
    public void Rect(float x, float y, float w, float h, Vector4 color)
    {
        _shader.Set("uRect", new Vector4(x, y, w, h));
        _shader.Set("uColor", color);
        GL.DrawArrays(PrimitiveType.Triangles, 0, 6);
    }

    /// <summary>Size in pixels of one glyph cell for a text size 'px'.</summary>
    static float CellSize(float px) => px * 0.5f;

    /// <summary>
    /// Draws a glyph cell by cell with cell size u, so it covers 8u×10u pixels and issues one draw
    /// call for each '1' cell.
    /// </summary>
    void DrawGlyph(string[] g, float x, float y, float u, Vector4 color)
    {
        for (int row = 0; row < GH; row++)
        {
            string bits = g[row];
            for (int col = 0; col < GW; col++)
                if (bits[col] == '1') Rect(x + col * u, y + row * u, u, u, color);
        }
    }

    /// <summary>Draws an integer starting at (x,y) and returns the drawn width. px = text size.</summary>
    public float Number(float x, float y, int value, float px, Vector4 color)
    {
        // A cell is half of px, so px = 20 gives 10-pixel cells, an 80×100-pixel glyph and a
        // 90-pixel advance.
        float u = CellSize(px);
        float cx = x;
        // Negative values keep their minus sign, which Glyph maps to the Dash bitmap.
        string s = value.ToString();
        for (int i = 0; i < s.Length; i++)
        {
            var g = Glyph(s[i]);
            if (g != null) DrawGlyph(g, cx, y, u, color);
            cx += AdvanceCells * u;
        }
        // The returned width includes the trailing one-cell gap; for value 42 at px = 20 it is 2 ×
        // 90 = 180.
        return cx - x;
    }

    public float Text(float x, float y, string str, float px, Vector4 color)
    {
        float u = CellSize(px);
        float cx = x;
        foreach (char c in str)
        {
            // Lowercase input is drawn with the uppercase bitmaps.
            var g = Glyph(char.ToUpperInvariant(c));
            if (g != null) DrawGlyph(g, cx, y, u, color);
            // The cursor advances even when Glyph returned null, so unsupported characters such as
            // spaces leave a blank gap one character wide.
            cx += AdvanceCells * u;
        }
        return cx - x;
    }

    /// <summary>
    /// Equals what Text returns for the same string and size, because every character advances the
    /// same 9 cells whether or not it has a glyph. This lets callers right-align or center text
    /// before drawing it.
    /// </summary>
    public static float TextWidth(string str, float px) => str.Length * AdvanceCells * CellSize(px);

    /// <summary>
    /// Unbinds the VAO, turns blending off and turns culling and depth testing on. These states are
    /// set this way whatever they were before Begin.
    /// </summary>
    public void End()
    {
        GL.BindVertexArray(0);
        GL.Disable(EnableCap.Blend);
        GL.Enable(EnableCap.CullFace);
        GL.Enable(EnableCap.DepthTest);
    }

    /// <summary>
    /// Frees the quad's GL objects and the shader; the GL context that created them must still be
    /// current.
    /// </summary>
    public void Dispose()
    {
        GL.DeleteVertexArray(_vao);
        GL.DeleteBuffer(_vbo);
        _shader.Dispose();
    }
}
