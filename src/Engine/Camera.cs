/*
 * Keeps a first-person camera as a position plus yaw and pitch angles. It works out the direction
 * vectors and the view and projection matrices again on every read.
 */
using OpenTK.Mathematics;

namespace FPS2.Engine;

public sealed class Camera
{
    public Vector3 Position;
    public float Yaw = -MathHelper.PiOver2; // facing -Z
    public float Pitch;                     // looking horizontally
    private const float MaxPitch = MathHelper.PiOver2 - 0.01f;
    public float Fov = MathHelper.DegreesToRadians(75f);
    public float AspectRatio = 16f / 9f;

    public Vector3 Front => Vector3.Normalize(new Vector3(
        MathF.Cos(Yaw) * MathF.Cos(Pitch),
        MathF.Sin(Pitch),
        MathF.Sin(Yaw) * MathF.Cos(Pitch)));

    public Vector3 FlatFront => Vector3.Normalize(new Vector3(MathF.Cos(Yaw), 0, MathF.Sin(Yaw)));

    public Vector3 Right => Vector3.Normalize(Vector3.Cross(Front, Vector3.UnitY));
    public Vector3 Up => Vector3.Normalize(Vector3.Cross(Right, Front));

    public void AddLook(float deltaYaw, float deltaPitch)
    {
        Yaw += deltaYaw;
        // Pitch stops just short of ±90°, so Front never lines up with UnitY. If it did, the cross
        // product in Right would be zero, so normalizing it and building the LookAt view would
        // break.
        Pitch = MathHelper.Clamp(Pitch + deltaPitch, -MaxPitch, MaxPitch);
    }

    public Matrix4 View => Matrix4.LookAt(Position, Position + Front, Vector3.UnitY);
    public Matrix4 Projection => Matrix4.CreatePerspectiveFieldOfView(Fov, AspectRatio, 0.05f, 500f);
}
