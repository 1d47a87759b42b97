/*
 * Keeps lists of short-lived visuals and projectiles and advances them all in Update, once per
 * frame with the frame time and the level. Sparks fall under gravity, tracers and beams only count
 * down their life, and projectiles move against the level's floors, ceilings and sight-blocking
 * walls. Hits are decided through delegates the owner assigns: MonsterHitTest,
 * HostileMonsterHitTest, and DamagePlayer together with PlayerPos, which must be kept current for
 * hostile shots to find the player. A projectile that ends by a hit, by timeout or through its
 * Dead flag raises OnProjectileImpact and leaves a burst of sparks.
 */
using OpenTK.Mathematics;

namespace FPS2.Combat;

/// <summary>Short-lived visuals: sparks, trails, hitscan tracers.</summary>
/// <summary>
/// Life counts down against MaxLife, whose ratio can fade the effect.
/// </summary>
public struct Spark { public Vector3 Pos, Vel; public float Life, MaxLife; public Vector3 Color; }
public struct Tracer { public Vector3 A, B; public float Life, MaxLife; public Vector3 Color; }
public struct Beam { public Vector3 A, B; public float Life, MaxLife, Width; public Vector3 Color; }

public enum ProjectileKind { Bolt, Missile, Grenade }

/// <summary>Projectile with world/target collision.</summary>
public sealed class Projectile
{
    public Vector3 Pos, Vel;
    /// <summary>
    /// Seconds before a projectile is removed even if it hits nothing; expiry still raises
    /// OnProjectileImpact.
    /// </summary>
    public float Life = 4.0f;
    public Vector3 Color;
    public float Damage;
    public float SplashRadius;
    public bool Hostile;
    /// <summary>
    /// Checked in Update: a projectile with Dead set is removed, and raises its impact, on the next
    /// update.
    /// </summary>
    public bool Dead;
    public ProjectileKind Kind;
    /// <summary>
    /// Seconds until a grenade goes off; only the Grenade kind counts it down.
    /// </summary>
    public float Fuse;
    /// <summary>
    /// Downward acceleration for non-grenade kinds. Any value above zero also makes the shot obey
    /// floor and ceiling, as a missile does. Grenades use their own fixed gravity instead.
    /// </summary>
    public float Gravity;
    public object? Owner;
}

public sealed class Effects
{
    public readonly List<Spark> Sparks = new();
    public readonly List<Tracer> Tracers = new();
    public readonly List<Beam> Beams = new();
    public readonly List<Projectile> Projectiles = new();
    /// <summary>
    /// A fixed seed makes the spark scatter repeat the same sequence on every run.
    /// </summary>
    private readonly Random _rng = new(20260712);
    public Action<Vector3, Projectile>? OnProjectileImpact;

    /// <summary>Hit test for non-hostile projectiles and grenades.</summary>
    public Func<Projectile, Vector3, bool>? MonsterHitTest;
    /// <summary>Hit test for hostile projectiles that missed the player.</summary>
    public Func<Projectile, Vector3, bool>? HostileMonsterHitTest;
    public Vector3 PlayerPos;
    public Action<float>? DamagePlayer;

    public void SpawnTracer(Vector3 a, Vector3 b, Vector3 color) =>
        Tracers.Add(new Tracer { A = a, B = b, Life = 0.06f, MaxLife = 0.06f, Color = color });

    public void SpawnBeam(Vector3 a, Vector3 b, Vector3 color, float width = 0.09f, float life = 0.14f) =>
        Beams.Add(new Beam { A = a, B = b, Life = life, MaxLife = life, Color = color, Width = width });

    public void SpawnImpact(Vector3 at, Vector3 color, int count = 8)
    {
        for (int i = 0; i < count; i++)
        {
            // X and Z span -1 to 1 while Y spans 0 to 1.5, so sparks leave upward or level, never
            // downward. The speed factor then ranges from 2 to 6.
            var dir = new Vector3((float)_rng.NextDouble() * 2 - 1, (float)_rng.NextDouble() * 1.5f, (float)_rng.NextDouble() * 2 - 1);
            Sparks.Add(new Spark { Pos = at, Vel = dir * (2f + (float)_rng.NextDouble() * 4f),
                                   Life = 0.4f, MaxLife = 0.4f, Color = color });
        }
    }

    public void SpawnProjectile(Vector3 pos, Vector3 vel, Vector3 color, float damage,
                                 float splash, bool hostile = false,
                                 ProjectileKind kind = ProjectileKind.Bolt,
                                 float fuse = 0f, float gravity = 0f, object? owner = null) =>
        Projectiles.Add(new Projectile { Pos = pos, Vel = vel, Color = color,
                                          Damage = damage, SplashRadius = splash, Hostile = hostile,
                                          Kind = kind, Fuse = fuse, Gravity = gravity, Owner = owner });

    public void Update(float dt, World.Level level)
    {
        // Each list is walked backwards so RemoveAt does not shift entries still to be visited.
        // The structs are copies, so an updated one must be written back into the list.
        for (int i = Sparks.Count - 1; i >= 0; i--)
        {
            var s = Sparks[i];
            s.Life -= dt;
            s.Vel.Y -= 9.8f * dt;
            s.Pos += s.Vel * dt;
            if (s.Life <= 0) Sparks.RemoveAt(i); else Sparks[i] = s;
        }
        for (int i = Tracers.Count - 1; i >= 0; i--)
        {
            var t = Tracers[i];
            t.Life -= dt;
            if (t.Life <= 0) Tracers.RemoveAt(i); else Tracers[i] = t;
        }
        for (int i = Beams.Count - 1; i >= 0; i--)
        {
            var b = Beams[i];
            b.Life -= dt;
            if (b.Life <= 0) Beams.RemoveAt(i); else Beams[i] = b;
        }

        for (int i = Projectiles.Count - 1; i >= 0; i--)
        {
            var p = Projectiles[i];
            p.Life -= dt;
            bool destroy = false;
            Vector3 next;

            if (p.Kind == ProjectileKind.Grenade)
            {
                // Grenades fall at a fixed 16 units per second squared. Landing on the floor keeps
                // 70 % of horizontal speed and reflects 42 % of vertical speed: a grenade falling
                // at 10 bounces back up at 4.2.
                p.Vel.Y -= 16f * dt;
                next = p.Pos + p.Vel * dt;
                float gFloor = level.FloorAt(next.X, next.Z) + 0.12f;
                if (next.Y < gFloor) { next.Y = gFloor; p.Vel = new Vector3(p.Vel.X * 0.7f, MathF.Abs(p.Vel.Y) * 0.42f, p.Vel.Z * 0.7f); }
                // The ceiling is taken as 4.2 above the floor at the new spot, less the same 0.12
                // margin used at the floor.
                float gCeil = level.FloorAt(next.X, next.Z) + 4.2f - 0.12f;
                if (next.Y > gCeil) { next.Y = gCeil; p.Vel.Y = -MathF.Abs(p.Vel.Y) * 0.4f; }
                // Walls are tested per axis, X with the old Z and then Z with the old X. A grenade
                // striking a wall at an angle keeps moving along it, while the blocked component
                // reverses at half speed.
                if (level.BlocksSight(p.Pos.X, p.Pos.Z, next.X, p.Pos.Z)) { p.Vel.X = -p.Vel.X * 0.5f; next.X = p.Pos.X; }
                if (level.BlocksSight(p.Pos.X, p.Pos.Z, p.Pos.X, next.Z)) { p.Vel.Z = -p.Vel.Z * 0.5f; next.Z = p.Pos.Z; }
                // Grenades end only when the fuse runs out or when they touch a monster, whether
                // hostile or not; a bounce never ends them.
                p.Fuse -= dt;
                if (p.Fuse <= 0) destroy = true;
                else if (MonsterHitTest?.Invoke(p, next) == true) destroy = true;
            }
            else
            {
                if (p.Gravity > 0f) p.Vel.Y -= p.Gravity * dt;
                next = p.Pos + p.Vel * dt;
                // Only the horizontal path is tested against walls here.
                bool blocked = level.BlocksSight(p.Pos.X, p.Pos.Z, next.X, next.Z);
                // Missiles and arcing shots respect floors/ceilings; plain bolts
                // keep flying at their own height.
                if (!blocked && (p.Kind == ProjectileKind.Missile || p.Gravity > 0f))
                {
                    float f = level.FloorAt(next.X, next.Z);
                    if (next.Y < f || next.Y > f + 4.2f) blocked = true;
                }
                if (blocked) destroy = true;
                else if (p.Hostile)
                {
                    // A hostile shot hits the player within 0.6 units of PlayerPos and deals its
                    // Damage here through DamagePlayer. Otherwise it can still hit monsters
                    // through the hostile test.
                    if ((next - PlayerPos).Length < 0.6f)
                    {
                        DamagePlayer?.Invoke(p.Damage);
                        destroy = true;
                    }
                    else if (HostileMonsterHitTest?.Invoke(p, next) == true)
                    {
                        destroy = true;
                    }
                }
                else if (MonsterHitTest?.Invoke(p, next) == true)
                {
                    destroy = true;
                }

                // Each frame, missiles drop a small rising spark at their pre-move position, which
                // draws the trail.
                if (p.Kind == ProjectileKind.Missile && !destroy)
                    Sparks.Add(new Spark { Pos = p.Pos, Vel = new Vector3(0, 0.3f, 0), Life = 0.25f, MaxLife = 0.25f,
                                            Color = new Vector3(1.0f, 0.6f, 0.25f) });
            }

            if (destroy || p.Life <= 0 || p.Dead)
            {
                // The impact is reported at the position before this frame's step, not at next.
                // Splash projectiles get 24 sparks and others get 10.
                OnProjectileImpact?.Invoke(p.Pos, p);
                SpawnImpact(p.Pos, p.Color, p.SplashRadius > 0 ? 24 : 10);
                Projectiles.RemoveAt(i);
            }
            else
            {
                // Position only advances for projectiles that survive the frame.
                p.Pos = next;
            }
        }
    }

    public void Clear()
    {
        // Drops every effect and projectile without raising any impacts.
        Sparks.Clear(); Tracers.Clear(); Beams.Clear(); Projectiles.Clear();
    }
}
