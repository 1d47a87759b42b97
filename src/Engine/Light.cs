using OpenTK.Mathematics;

namespace FPS2.Engine;

/// <summary>
/// A light source (point or spot) for the shader's accumulation lighting.
/// Dir == Vector3.Zero = omnidirectional point light; otherwise a spot whose cone opens
/// toward Dir. Color alone carries intensity.
/// </summary>
public struct Light
{
    /// <summary>
    /// Plain mutable struct, so copies are independent values.
    /// </summary>
    public Vector3 Position;
    public Vector3 Color;
    public float Range;
    /// <summary>
    /// This direction is not normalized here. Zero is what marks a point light.
    /// </summary>
    public Vector3 Dir; // direction of the cone axis; Zero = point light

    public Light(Vector3 position, Vector3 color, float range, Vector3 dir = default)
    {
        Position = position;
        Color = color;
        Range = range;
        Dir = dir;
    }
}
