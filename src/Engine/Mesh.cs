/*
 * Turns procedurally built geometry into GPU meshes that can be drawn. MeshBuilder collects Vertex
 * values and uint triangle indices from quads, boxes, triangles and spheres, and works out face
 * normals from the order of the corners. Build hands the lists to a new Mesh. The Mesh interleaves
 * each vertex into 11 floats, uploads them with the indices to a VAO/VBO/EBO, and later draws them
 * as indexed triangles. Vertex field order must match the attribute layout set in the Mesh
 * constructor.
 */
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;

namespace FPS2.Engine;

/// <summary>Vertex of a static mesh: position, normal, UV, and base color (procedural colors without textures).</summary>
public struct Vertex
{
    public Vector3 Position;
    public Vector3 Normal;
    public Vector2 Uv;
    public Vector3 Color;
    public Vertex(Vector3 pos, Vector3 normal, Vector2 uv, Vector3 color)
    { Position = pos; Normal = normal; Uv = uv; Color = color; }
}

/// <summary>Mesh uploaded to the GPU (VAO/VBO/EBO) ready to draw.</summary>
public sealed class Mesh : IDisposable
{
    readonly int _vao, _vbo, _ebo;
    readonly int _indexCount;
    /// <summary>
    /// Position 3 + normal 3 + UV 2 + color 3 = 11 floats, which gives a 44-byte stride.
    /// </summary>
    public const int FloatsPerVertex = 3 + 3 + 2 + 3;

    public Mesh(IReadOnlyList<Vertex> vertices, IReadOnlyList<uint> indices)
    {
        _indexCount = indices.Count;
        // Interleaved in the same field order as Vertex; vertex i starts at float i × 11.
        var data = new float[vertices.Count * FloatsPerVertex];
        for (int i = 0; i < vertices.Count; i++)
        {
            var v = vertices[i];
            int o = i * FloatsPerVertex;
            data[o + 0] = v.Position.X; data[o + 1] = v.Position.Y; data[o + 2] = v.Position.Z;
            data[o + 3] = v.Normal.X;   data[o + 4] = v.Normal.Y;   data[o + 5] = v.Normal.Z;
            data[o + 6] = v.Uv.X;       data[o + 7] = v.Uv.Y;
            data[o + 8] = v.Color.X;    data[o + 9] = v.Color.Y;    data[o + 10] = v.Color.Z;
        }

        _vao = GL.GenVertexArray();
        GL.BindVertexArray(_vao);

        _vbo = GL.GenBuffer();
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, data.Length * sizeof(float), data, BufferUsageHint.StaticDraw);

        _ebo = GL.GenBuffer();
        // The element buffer is bound while the VAO is bound, so the VAO records it and Draw needs
        // no separate EBO bind.
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, _ebo);
        // A uint[] is uploaded as it is; any other list, such as the List<uint> passed by
        // MeshBuilder.Build, is copied to an array first.
        var idx = indices as uint[] ?? indices.ToArray();
        GL.BufferData(BufferTarget.ElementArrayBuffer, idx.Length * sizeof(uint), idx, BufferUsageHint.StaticDraw);

        int stride = FloatsPerVertex * sizeof(float);
        GL.EnableVertexAttribArray(0);
        // Locations 0–3 are position, normal, UV and color at float offsets 0, 3, 6 and 8; the
        // mesh shader's inputs must use these locations.
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, 0);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, 3 * sizeof(float));
        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 2, VertexAttribPointerType.Float, false, stride, 6 * sizeof(float));
        GL.EnableVertexAttribArray(3);
        GL.VertexAttribPointer(3, 3, VertexAttribPointerType.Float, false, stride, 8 * sizeof(float));

        // Unbinding the VAO here keeps later ElementArrayBuffer binds elsewhere from replacing
        // this mesh's EBO.
        GL.BindVertexArray(0);
    }

    public void Draw()
    {
        GL.BindVertexArray(_vao);
        // Draws all indices as triangles and leaves this VAO bound afterwards.
        GL.DrawElements(PrimitiveType.Triangles, _indexCount, DrawElementsType.UnsignedInt, 0);
    }

    public void Dispose()
    {
        GL.DeleteVertexArray(_vao);
        GL.DeleteBuffer(_vbo);
        GL.DeleteBuffer(_ebo);
    }
}

/// <summary>Helper for building static meshes procedurally (used for the maze).</summary>
public sealed class MeshBuilder
{
    readonly List<Vertex> _verts = new();
    readonly List<uint> _indices = new();

    /// <summary>
    /// Number of vertices added so far; each new primitive's indices are offsets from this count.
    /// </summary>
    public int VertexCount => _verts.Count;

    /// <param name="color">Base color baked into vertices — built without textures.</param>
    public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 color, float uvScale = 1f)
    {
        // The normal is (b−a)×(d−a), so corners listed counter-clockwise as seen from the front
        // give a normal pointing toward the viewer. If those two edges are collinear, the cross
        // product is zero and cannot be normalized to unit length.
        var normal = Vector3.Normalize(Vector3.Cross(b - a, d - a));
        uint i0 = (uint)_verts.Count;
        _verts.Add(new Vertex(a, normal, new Vector2(0, 0), color));
        _verts.Add(new Vertex(b, normal, new Vector2(uvScale, 0), color));
        _verts.Add(new Vertex(c, normal, new Vector2(uvScale, uvScale), color));
        _verts.Add(new Vertex(d, normal, new Vector2(0, uvScale), color));
        // Splits quad a-b-c-d into triangles a-b-c and a-c-d. Each quad adds its own four vertices
        // and shares none with other quads.
        _indices.Add(i0); _indices.Add(i0 + 1); _indices.Add(i0 + 2);
        _indices.Add(i0); _indices.Add(i0 + 2); _indices.Add(i0 + 3);
    }

    /// Like AddQuad, but flips orientation if needed so the normal points toward 'inside'.
    /// Keeps normals correct even if the face corners are listed in the wrong winding order.
    public void AddQuadFacing(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside, Vector3 color, float uvScale = 1f)
    {
        var normal = Vector3.Cross(b - a, d - a);
        var center = (a + b + c + d) * 0.25f;
        // Swapping b and d reverses the cross product, so a quad whose raw normal points away from
        // inside gets the opposite winding. For example, a floor quad at y = 0 with a downward
        // normal and inside above it is flipped to face up.
        if (Vector3.Dot(normal, inside - center) < 0f)
            AddQuad(a, d, c, b, color, uvScale); // flip to make the normal point inside
        else
            AddQuad(a, b, c, d, color, uvScale);
    }

    /// <summary>Adds a triangle with smooth per-vertex normals (used by the sphere).</summary>
    public void AddTri(Vertex a, Vertex b, Vertex c)
    {
        // Vertices are appended as given, keeping their own normals, and are not shared with other
        // triangles.
        uint i0 = (uint)_verts.Count;
        _verts.Add(a); _verts.Add(b); _verts.Add(c);
        _indices.Add(i0); _indices.Add(i0 + 1); _indices.Add(i0 + 2);
    }

    public void AddBox(Vector3 min, Vector3 max, Vector3 color, float uvScale = 1f)
    {
        float X0 = min.X, Y0 = min.Y, Z0 = min.Z, X1 = max.X, Y1 = max.Y, Z1 = max.Z;
        var p000 = new Vector3(X0, Y0, Z0); var p100 = new Vector3(X1, Y0, Z0);
        var p110 = new Vector3(X1, Y1, Z0); var p010 = new Vector3(X0, Y1, Z0);
        var p001 = new Vector3(X0, Y0, Z1); var p101 = new Vector3(X1, Y0, Z1);
        var p111 = new Vector3(X1, Y1, Z1); var p011 = new Vector3(X0, Y1, Z1);
        // Each face lists its corners counter-clockwise as seen from outside, so (b−a)×(d−a)
        // points outward; for the front face, +X × +Y = +Z.
        AddQuad(p001, p101, p111, p011, color, uvScale); // Front  (+Z)
        AddQuad(p100, p000, p010, p110, color, uvScale); // Back   (-Z)
        AddQuad(p000, p001, p011, p010, color, uvScale); // Left   (-X)
        AddQuad(p101, p100, p110, p111, color, uvScale); // Right  (+X)
        AddQuad(p010, p011, p111, p110, color, uvScale); // Top    (+Y)
        AddQuad(p000, p100, p101, p001, color, uvScale); // Bottom (-Y)
    }

    /// <summary>UV sphere (used for the artifact on the pedestal).</summary>
    public void AddSphere(Vector3 c, float r, int rings, int segs, Vector3 color)
    {
        // Per-vertex normal makes the sphere look smooth; UV from the angles
        Vertex V(float phi, float th)
        {
            // phi is the polar angle measured from +Y (0 to π) and th is the azimuth. p is already
            // unit length, so it also serves as the normal.
            var p = new Vector3(MathF.Sin(phi) * MathF.Cos(th), MathF.Cos(phi), MathF.Sin(phi) * MathF.Sin(th));
            // UV maps th to u in [0,1] and phi to v in [0,1].
            return new Vertex(c + p * r, p, new Vector2(th / MathHelper.TwoPi, phi / MathHelper.Pi), color);
        }
        for (int i = 0; i < rings; i++)
        {
            float phi0 = MathHelper.Pi * i / rings;
            float phi1 = MathHelper.Pi * (i + 1) / rings;
            for (int j = 0; j < segs; j++)
            {
                float th0 = MathHelper.TwoPi * j / segs;
                float th1 = MathHelper.TwoPi * (j + 1) / segs;
                // Each cell between two rings and two segments becomes two triangles with six new
                // vertices, so the sphere adds rings × segs × 6 vertices.
                var a = V(phi0, th0); var b = V(phi1, th0); var d = V(phi1, th1); var e = V(phi0, th1);
                AddTri(a, b, d); AddTri(a, d, e);
            }
        }
    }

    /// <summary>Adds a local-space box transformed without extra draw calls (boss statue).</summary>
    public void AddTransformedBox(Vector3 halfExtents, Matrix4 model, Vector3 color)
    {
        // Index of the first vertex AddBox will append; only vertices from this index on are
        // transformed.
        int first = _verts.Count;
        AddBox(-halfExtents, halfExtents, color);
        // Upper-left 3×3 of model, so translation does not move the normals.
        var normalMatrix = new Matrix3(model);
        for (int i = first; i < _verts.Count; i++)
        {
            var v = _verts[i];
            // OpenTK uses row vectors, so the point sits on the left of the multiplication by
            // model.
            v.Position = (new Vector4(v.Position, 1f) * model).Xyz;
            v.Normal = Vector3.Normalize(v.Normal * normalMatrix);
            // Vertex is a struct and the list indexer returns a copy, so the changed copy must be
            // written back.
            _verts[i] = v;
        }
    }

    /// <summary>
    /// Each call creates a new Mesh from the current lists without clearing them; call Clear to
    /// start building another mesh.
    /// </summary>
    public Mesh Build() => new(_verts, _indices);
    public void Clear() { _verts.Clear(); _indices.Clear(); }
}
