// Stand-in for OpenTK.Mathematics (OpenTK 4 is not served here): the vector, matrix and quaternion
// members that src/ calls, with OpenTK's conventions: row vectors (v * M), A * B applies A first,
// the translation in Row3, right-handed LookAt and a perspective that maps depth to GL's [-1, 1].
// System.Numerics uses the same row-vector layout, so products, rotations and inverses go through it.
using Num = System.Numerics;

namespace OpenTK.Mathematics;

/// <summary>Constants and scalar helpers.</summary>
public static class MathHelper
{
    /// <summary>π.</summary>
    public const float Pi = MathF.PI;
    /// <summary>π / 2.</summary>
    public const float PiOver2 = MathF.PI / 2f;
    /// <summary>2π.</summary>
    public const float TwoPi = MathF.PI * 2f;

    /// <summary>Degrees to radians.</summary>
    public static float DegreesToRadians(float degrees) => degrees * (MathF.PI / 180f);
    /// <summary>Clamps n into [min, max].</summary>
    public static float Clamp(float n, float min, float max) => MathF.Max(min, MathF.Min(max, n));
    /// <summary>The larger of two integers.</summary>
    public static int Max(int a, int b) => Math.Max(a, b);
    /// <summary>a + (b - a) * t.</summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
}

/// <summary>Two floats.</summary>
public struct Vector2
{
    /// <summary>Components.</summary>
    public float X, Y;
    /// <summary>(0, 0).</summary>
    public static readonly Vector2 Zero = new(0, 0);

    /// <summary>Makes (x, y).</summary>
    public Vector2(float x, float y) { X = x; Y = y; }

    /// <summary>Euclidean length.</summary>
    public readonly float Length => MathF.Sqrt(X * X + Y * Y);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
}

/// <summary>Two integers; tile coordinates and window sizes.</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    /// <summary>Components.</summary>
    public int X, Y;

    /// <summary>Makes (x, y).</summary>
    public Vector2i(int x, int y) { X = x; Y = y; }

    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);

    /// <inheritdoc/>
    public readonly bool Equals(Vector2i o) => X == o.X && Y == o.Y;
    /// <inheritdoc/>
    public override readonly bool Equals(object? obj) => obj is Vector2i v && Equals(v);
    /// <inheritdoc/>
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
}

/// <summary>Three floats; settable fields, so <c>v with { Y = 0 }</c> works.</summary>
public struct Vector3
{
    /// <summary>Components.</summary>
    public float X, Y, Z;
    /// <summary>(0, 0, 0).</summary>
    public static readonly Vector3 Zero = new(0, 0, 0);
    /// <summary>(1, 1, 1).</summary>
    public static readonly Vector3 One = new(1, 1, 1);
    /// <summary>(1, 0, 0).</summary>
    public static readonly Vector3 UnitX = new(1, 0, 0);
    /// <summary>(0, 1, 0).</summary>
    public static readonly Vector3 UnitY = new(0, 1, 0);
    /// <summary>(0, 0, 1).</summary>
    public static readonly Vector3 UnitZ = new(0, 0, 1);

    /// <summary>Makes (x, y, z).</summary>
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    /// <summary>Makes (v, v, v).</summary>
    public Vector3(float v) { X = Y = Z = v; }

    /// <summary>Euclidean length.</summary>
    public readonly float Length => MathF.Sqrt(LengthSquared);
    /// <summary>Squared length.</summary>
    public readonly float LengthSquared => X * X + Y * Y + Z * Z;

    /// <summary>Scales this vector to unit length in place.</summary>
    public void Normalize() => this = Normalize(this);
    /// <summary>The vector scaled to unit length.</summary>
    public static Vector3 Normalize(Vector3 v) => v * (1f / v.Length);
    /// <summary>Cross product a × b.</summary>
    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    /// <summary>Dot product.</summary>
    public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>a + (b - a) * t.</summary>
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * t;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    /// <summary>Row vector times matrix.</summary>
    public static Vector3 operator *(Vector3 v, Matrix3 m) => new(
        v.X * m.Row0.X + v.Y * m.Row1.X + v.Z * m.Row2.X,
        v.X * m.Row0.Y + v.Y * m.Row1.Y + v.Z * m.Row2.Y,
        v.X * m.Row0.Z + v.Y * m.Row1.Z + v.Z * m.Row2.Z);
}

/// <summary>Four floats; colours and homogeneous points.</summary>
public struct Vector4
{
    /// <summary>Components.</summary>
    public float X, Y, Z, W;

    /// <summary>Makes (x, y, z, w).</summary>
    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    /// <summary>Makes (v.X, v.Y, v.Z, w).</summary>
    public Vector4(Vector3 v, float w) : this(v.X, v.Y, v.Z, w) { }

    /// <summary>The first three components.</summary>
    public readonly Vector3 Xyz => new(X, Y, Z);

    /// <summary>a + (b - a) * t.</summary>
    public static Vector4 Lerp(Vector4 a, Vector4 b, float t) => a + (b - a) * t;

    public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
    public static Vector4 operator -(Vector4 a, Vector4 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
    public static Vector4 operator *(Vector4 a, float s) => new(a.X * s, a.Y * s, a.Z * s, a.W * s);
    /// <summary>Row vector times matrix.</summary>
    public static Vector4 operator *(Vector4 v, Matrix4 m) => Matrix4.From(Num.Vector4.Transform(v.ToNum(), m.ToNum()));

    internal readonly Num.Vector4 ToNum() => new(X, Y, Z, W);
}

/// <summary>Rotation as a unit quaternion.</summary>
public struct Quaternion
{
    /// <summary>Components.</summary>
    public float X, Y, Z, W;
    /// <summary>No rotation.</summary>
    public static readonly Quaternion Identity = new() { W = 1 };

    /// <summary>Rotation by angle radians about axis (normalised here).</summary>
    public static Quaternion FromAxisAngle(Vector3 axis, float angle)
    {
        var a = Vector3.Normalize(axis);
        var q = Num.Quaternion.CreateFromAxisAngle(new Num.Vector3(a.X, a.Y, a.Z), angle);
        return new Quaternion { X = q.X, Y = q.Y, Z = q.Z, W = q.W };
    }
}

/// <summary>3x3 matrix of rows; the rotation and scale part of a Matrix4.</summary>
public struct Matrix3
{
    /// <summary>Rows.</summary>
    public Vector3 Row0, Row1, Row2;

    /// <summary>The upper-left 3x3 of m.</summary>
    public Matrix3(Matrix4 m)
    {
        Row0 = m.Row0.Xyz; Row1 = m.Row1.Xyz; Row2 = m.Row2.Xyz;
    }
}

/// <summary>4x4 matrix of rows; translation in Row3. Its 16 floats go to GL row after row.</summary>
public struct Matrix4
{
    /// <summary>Rows.</summary>
    public Vector4 Row0, Row1, Row2, Row3;
    /// <summary>The identity.</summary>
    public static readonly Matrix4 Identity = From(Num.Matrix4x4.Identity);

    /// <summary>A * B applies A first, as vectors multiply on the left.</summary>
    public static Matrix4 operator *(Matrix4 a, Matrix4 b) => From(a.ToNum() * b.ToNum());

    /// <summary>Scale along each axis.</summary>
    public static Matrix4 CreateScale(float x, float y, float z) => From(Num.Matrix4x4.CreateScale(x, y, z));
    /// <summary>Uniform scale.</summary>
    public static Matrix4 CreateScale(float s) => CreateScale(s, s, s);
    /// <summary>Scale along each axis.</summary>
    public static Matrix4 CreateScale(Vector3 s) => CreateScale(s.X, s.Y, s.Z);
    /// <summary>Translation.</summary>
    public static Matrix4 CreateTranslation(float x, float y, float z) => From(Num.Matrix4x4.CreateTranslation(x, y, z));
    /// <summary>Translation.</summary>
    public static Matrix4 CreateTranslation(Vector3 v) => CreateTranslation(v.X, v.Y, v.Z);
    /// <summary>Rotation about X, counter-clockwise looking down the axis.</summary>
    public static Matrix4 CreateRotationX(float angle) => From(Num.Matrix4x4.CreateRotationX(angle));
    /// <summary>Rotation about Y.</summary>
    public static Matrix4 CreateRotationY(float angle) => From(Num.Matrix4x4.CreateRotationY(angle));
    /// <summary>Rotation about Z.</summary>
    public static Matrix4 CreateRotationZ(float angle) => From(Num.Matrix4x4.CreateRotationZ(angle));
    /// <summary>Rotation of a quaternion.</summary>
    public static Matrix4 CreateFromQuaternion(Quaternion q) =>
        From(Num.Matrix4x4.CreateFromQuaternion(new Num.Quaternion(q.X, q.Y, q.Z, q.W)));

    /// <summary>The inverse; throws for a singular matrix.</summary>
    public static Matrix4 Invert(Matrix4 m)
    {
        if (!Num.Matrix4x4.Invert(m.ToNum(), out var inv))
            throw new InvalidOperationException("Matrix is singular and cannot be inverted.");
        return From(inv);
    }

    /// <summary>Right-handed view matrix: the camera at eye looks down its -Z toward target.</summary>
    public static Matrix4 LookAt(Vector3 eye, Vector3 target, Vector3 up)
    {
        var z = Vector3.Normalize(eye - target);
        var x = Vector3.Normalize(Vector3.Cross(up, z));
        var y = Vector3.Normalize(Vector3.Cross(z, x));
        return new Matrix4
        {
            Row0 = new Vector4(x.X, y.X, z.X, 0),
            Row1 = new Vector4(x.Y, y.Y, z.Y, 0),
            Row2 = new Vector4(x.Z, y.Z, z.Z, 0),
            Row3 = new Vector4(-Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1),
        };
    }

    /// <summary>
    /// Perspective projection mapping depth near..far to GL's clip range [-1, 1]; System.Numerics'
    /// own version maps it to [0, 1], so it is written out here.
    /// </summary>
    public static Matrix4 CreatePerspectiveFieldOfView(float fovy, float aspect, float near, float far)
    {
        float y = 1f / MathF.Tan(fovy * 0.5f);
        float x = y / aspect;
        return new Matrix4
        {
            Row0 = new Vector4(x, 0, 0, 0),
            Row1 = new Vector4(0, y, 0, 0),
            Row2 = new Vector4(0, 0, -(far + near) / (far - near), -1),
            Row3 = new Vector4(0, 0, -2f * far * near / (far - near), 0),
        };
    }

    internal readonly Num.Matrix4x4 ToNum() => new(
        Row0.X, Row0.Y, Row0.Z, Row0.W,
        Row1.X, Row1.Y, Row1.Z, Row1.W,
        Row2.X, Row2.Y, Row2.Z, Row2.W,
        Row3.X, Row3.Y, Row3.Z, Row3.W);

    internal static Matrix4 From(Num.Matrix4x4 m) => new()
    {
        Row0 = new Vector4(m.M11, m.M12, m.M13, m.M14),
        Row1 = new Vector4(m.M21, m.M22, m.M23, m.M24),
        Row2 = new Vector4(m.M31, m.M32, m.M33, m.M34),
        Row3 = new Vector4(m.M41, m.M42, m.M43, m.M44),
    };

    internal static Vector4 From(Num.Vector4 v) => new(v.X, v.Y, v.Z, v.W);
}
