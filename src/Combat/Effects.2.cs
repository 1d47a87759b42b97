using OpenTK.Mathematics;

namespace FPS2.Combat;

public enum ProjectileKind { Bolt, Grenade, Missile }

/// <summary>
/// Life counts down against MaxLife, whose ratio can fade the effect.
/// </summary>
public struct Beam { public Vector3 A, B; public float Life, MaxLife; public Vector3 Color; public float Width; }
public struct Spark { public Vector3 Pos, Vel; public float Life, MaxLife; public Vector3 Color; }
public struct Tracer { public Vector3 A, B; public float Life, MaxLife; public Vector3 Color; }
