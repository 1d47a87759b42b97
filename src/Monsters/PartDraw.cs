using OpenTK.Mathematics;

namespace FPS2.Monsters;

/// <summary>One primitive-part draw: model matrix + colour + emissive flag, ready for the renderer batch.</summary>
public struct PartDraw
{
    public Matrix4 Model;
    public Vector3 Color;
    /// <summary>
    /// Float flag; the world shader reads above 0.5 as self-lit.
    /// </summary>
    public float Emissive;
}
