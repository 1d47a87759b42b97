/*
 * Simulates one monster per instance: Update runs each frame, applies timers and aggro checks,
 * then hands control to CombatUpdate when aggroed or IdleUpdate when not. Combat splits into
 * kamikaze, ranged (beam, rapid burst, lob or plain shots) and melee branches, all of which move
 * through MoveTowardGoal, which walks straight on clear sight or else follows a grid path. Beam
 * attacks run in stages across frames: a windup in BeamCombat, FireBeam recording origin,
 * direction and length, then a delayed damage check back in Update. Damage to the player goes out
 * only through the damagePlayer callback, and hits on other monsters go through their TakeDamage.
 */
using FPS2.Combat;
using FPS2.World;
using OpenTK.Mathematics;

namespace FPS2.Monsters;

public sealed class Monster
{
    /// <summary>
    /// Drives every stat, range and attack-kind flag read below; read-only after construction.
    /// </summary>
    public readonly MonsterSpec Spec;

    public Vector3 Position;
    public float Yaw;
    public float Health;
    /// <summary>
    /// Also seeds the patrol-wait and repath-delay offsets; the default -1 masks to the largest
    /// offset (-1 &amp; 3 = 3, -1 &amp; 7 = 7).
    /// </summary>
    public int SpawnId = -1;

    public bool Alive = true;
    public bool Aggro;
    public bool Patrolling;
    public List<Vector3>? PatrolPoints;
    public Vector3 InvestigateTarget;

    /// <summary>
    /// Moving is 1 only on frames where MoveToward actually changed the position, and it speeds up
    /// WalkPhase.
    /// </summary>
    public float AnimTime, WalkPhase, Moving;
    public float AttackAnim, HurtFlash, DeathTime;
    /// <summary>
    /// Both per-frame flags are cleared at the start of each Update and set by whichever attack
    /// step triggers that frame.
    /// </summary>
    public bool AttackedThisFrame;
    public float EyeCharge;
    public bool Charging;
    public bool BeamFiredThisFrame;

    float _attackTimer;
    bool _pendingStrike;
    float _lungeTimer, _lungeCooldown;
    float _chargeTimer;
    /// <summary>
    /// -1 means no beam damage is pending; a value of 0 or more counts down to the delayed player
    /// hit check.
    /// </summary>
    float _beamDamageTimer = -1f;
    int _burstRemaining;
    float _burstTimer;
    float _summonTimer;
    int _summonBudgetLeft;
    readonly Random _rng;
    AiState _state;
    float _investigateTimer;
    int _patrolIndex;
    float _patrolWait;
    List<Vector2i>? _path;
    int _pathNode;
    float _repathTimer;

    enum AiState { Idle, Patrol, Investigate }

    public Monster(MonsterSpec spec, Vector3 pos)
    {
        Spec = spec;
        Position = pos;
        Health = spec.MaxHealth;
        // Seeded from the spec, so summon spots, minion seeds and shot spread repeat for the same
        // spec.
        _rng = new Random(spec.Seed ^ 0x2B1D);
        _summonBudgetLeft = spec.SummonBudget;
        // Holds off the first summon for 2 seconds after creation.
        _summonTimer = 2f;
    }

    public float TopHeight => Spec.StandHeight + Spec.TorsoH * 0.5f + Spec.HeadSize;
    /// <summary>
    /// Floaters see from StandHeight; other plans use the middle of the head, which sits on top of
    /// the torso half-height.
    /// </summary>
    public Vector3 EyePos => Position + Vector3.UnitY *
        (Spec.Plan == BodyPlan.Floater ? Spec.StandHeight : Spec.StandHeight + Spec.TorsoH * 0.5f + Spec.HeadSize * 0.5f);

    public void TakeDamage(float amount)
    {
        // Hits on a dead monster are ignored, so death-state values are set only once.
        if (!Alive) return;
        Health -= amount;
        HurtFlash = 1f;
        // Any hit makes the monster hostile even if it never saw the player.
        Aggro = true;
        if (Health <= 0)
        {
            Alive = false;
            DeathTime = 0f;
            Charging = false;
            EyeCharge = 0f;
        }
    }

    public void Hear(Vector3 pos)
    {
        // Sounds only matter before aggro; once hostile, CombatUpdate ignores InvestigateTarget.
        if (!Alive || Aggro) return;
        InvestigateTarget = pos;
        _investigateTimer = 6f;
        _state = AiState.Investigate;
        // Dropping the path forces FollowPath to plan a fresh route to the new target.
        _path = null;
    }

    public void Update(float dt, Vector3 playerPos, Level level, Effects fx, Action<float> damagePlayer)
    {
        AnimTime += dt;
        AttackedThisFrame = false;
        BeamFiredThisFrame = false;
        HurtFlash = MathF.Max(0f, HurtFlash - dt * 4f);
        AttackAnim = MathF.Max(0f, AttackAnim - dt * 2.5f);
        // While charging, BeamCombat sets EyeCharge itself; otherwise it fades at 4 per second.
        if (!Charging) EyeCharge = MathF.Max(0f, EyeCharge - dt * 4f);

        // Runs before the death check, so a beam fired just before dying still resolves its
        // damage.
        if (_beamDamageTimer >= 0f)
        {
            _beamDamageTimer -= dt;
            if (_beamDamageTimer <= 0f)
            {
                _beamDamageTimer = -1f;
                // Only the main beam is tested against the player, using the player position at
                // resolve time rather than at fire time.
                if (BeamHits(playerPos)) damagePlayer(_pendingBeamDamage);
                BeamFriendlyFire(level, _beamDir, _beamLen);
            }
        }

        if (!Alive)
        {
            DeathTime += dt;
            return;
        }

        _attackTimer -= dt;
        Moving = 0f;

        // Distances here are horizontal only; height differences are ignored.
        Vector3 toP = playerPos - Position; toP.Y = 0;
        float dist = toP.Length;

        // Aggro needs sight range, an unblocked ray and a visible player; once set, nothing in
        // this code clears it.
        if (!Aggro && !level.PlayerInvisible && dist < Spec.SightRange &&
            HasLineOfSight(level, playerPos, dist))
            Aggro = true;

        // At near-zero distance the monster skips combat for that frame.
        if (Aggro && dist > 0.001f)
            CombatUpdate(dt, playerPos, toP, dist, level, fx, damagePlayer);
        else if (!Aggro)
            IdleUpdate(dt, level);

        WalkPhase += dt * (2.5f + Moving * Spec.MoveSpeed * 2.2f);
    }

    const float BeamDamageDelay = 0.25f;

    void CombatUpdate(float dt, Vector3 playerPos, Vector3 to, float dist, Level level, Effects fx, Action<float> damagePlayer)
    {
        if (Spec.Summoner) SummonUpdate(dt, dist, level);

        // Facing freezes during the windup and damage delay, so the beam keeps the direction
        // chosen when charging began.
        if (!BeamBusy)
        {
            // Yaw 0 faces -Z; for a player straight along -Z, to is (0,0,-d) and Atan2(0, d) gives
            // 0.
            float targetYaw = MathF.Atan2(-to.X, -to.Z);
            Yaw = AngleLerp(Yaw, targetYaw, dt * 6f);
        }

        if (Spec.Kamikaze)
        {
            KamikazeUpdate(dt, playerPos, dist, level, fx, damagePlayer);
            return;
        }

        if (Spec.Ranged)
        {
            // Ranged monsters close in until within 75% of attack range, e.g. 6 units for a range
            // of 8.
            if (!BeamBusy && dist > Spec.AttackRange * 0.75f)
                MoveTowardGoal(playerPos, level, dt, 1f);

            if (Spec.BeamAttack)
                BeamCombat(dt, playerPos, dist, level, fx);
            else if (Spec.RapidFire)
                RapidCombat(dt, playerPos, dist, level, fx);
            else if (Spec.Lobber)
                LobCombat(dt, playerPos, dist, level, fx);
            else
                PlainRangedCombat(dt, playerPos, dist, level, fx);
            return;
        }

        float speedMul = 1f;
        if (Spec.Charger)
        {
            _lungeTimer -= dt; _lungeCooldown -= dt;
            // A lunge lasts 0.5 s at 2.6x speed and can restart only after the 2.6 s cooldown, and
            // only when 'AttackRange' < dist < 14.
            if (_lungeTimer <= 0 && _lungeCooldown <= 0 && dist > Spec.AttackRange && dist < 14f)
            {
                _lungeTimer = 0.5f; _lungeCooldown = 2.6f;
            }
            if (_lungeTimer > 0) speedMul = 2.6f;
        }

        if (dist > Spec.AttackRange)
        {
            MoveTowardGoal(playerPos, level, dt, speedMul);
        }
        else if (_attackTimer <= 0)
        {
            _attackTimer = Spec.AttackCooldown;
            AttackAnim = 1f;
            // The strike is deferred: damage lands on a later call once AttackAnim decays from 1
            // to 0.6, about 0.16 s at 2.5 per second.
            _pendingStrike = true;
            AttackedThisFrame = true;
        }

        if (_pendingStrike && AttackAnim <= 0.6f)
        {
            // Extra 0.4 units of reach lets the player be hit while backing away during the
            // windup.
            if (dist <= Spec.AttackRange + 0.4f) damagePlayer(Spec.AttackDamage);
            _pendingStrike = false;
        }
    }

    void BeamCombat(float dt, Vector3 playerPos, float dist, Level level, Effects fx)
    {
        if (Charging)
        {
            _chargeTimer -= dt;
            // EyeCharge rises from 0 to 1 over the windup; with a windup of 1 s and 0.25 s left it
            // reads 0.75.
            EyeCharge = MathHelper.Clamp(1f - _chargeTimer / Spec.BeamWindup, 0f, 1f);
            AttackAnim = 1f;
            if (_chargeTimer <= 0)
            {
                FireBeam(fx, level);
                Charging = false;
                // Cooldown starts only after firing, so the full gap between beams is windup plus
                // cooldown.
                _attackTimer = Spec.AttackCooldown;
                BeamFiredThisFrame = true;
            }
        }
        else if (dist < Spec.AttackRange && _attackTimer <= 0 && HasLineOfSight(level, playerPos, dist))
        {
            Charging = true;
            _chargeTimer = Spec.BeamWindup;
            // Aim is fixed at charge start; a player who moves during the windup can leave the
            // line.
            _beamDir = Vector3.Normalize(playerPos - EyePos);
            Yaw = MathF.Atan2(-_beamDir.X, -_beamDir.Z);
            AttackedThisFrame = true;
        }
    }

    void RapidCombat(float dt, Vector3 playerPos, float dist, Level level, Effects fx)
    {
        if (_burstRemaining > 0)
        {
            _burstTimer -= dt;
            if (_burstTimer <= 0)
            {
                // Flags the attack only on the burst's first shot, when none have been spent yet.
                if (_burstRemaining == Spec.BurstCount) AttackedThisFrame = true;
                FireProjectile(fx, playerPos, spread: 0.07f);
                AttackAnim = 1f;
                _burstRemaining--;
                _burstTimer = Spec.BurstInterval;
            }
        }
        else if (dist < Spec.AttackRange && _attackTimer <= 0 && HasLineOfSight(level, playerPos, dist))
        {
            _burstRemaining = Spec.BurstCount;
            // Zero delay makes the first shot fire on the next call.
            _burstTimer = 0f;
            // Cooldown covers the burst length too; e.g. 3 shots at 0.2 s with cooldown 1.5 gives
            // 2.1 s until the next burst may start.
            _attackTimer = Spec.AttackCooldown + Spec.BurstCount * Spec.BurstInterval;
        }
    }

    void LobCombat(float dt, Vector3 playerPos, float dist, Level level, Effects fx)
    {
        if (dist < Spec.AttackRange && _attackTimer <= 0 && HasLineOfSight(level, playerPos, dist))
        {
            FireLob(fx, playerPos);
            _attackTimer = Spec.AttackCooldown;
            AttackAnim = 1f;
            AttackedThisFrame = true;
        }
    }

    void PlainRangedCombat(float dt, Vector3 playerPos, float dist, Level level, Effects fx)
    {
        if (dist < Spec.AttackRange && _attackTimer <= 0 && HasLineOfSight(level, playerPos, dist))
        {
            FireProjectile(fx, playerPos);
            _attackTimer = Spec.AttackCooldown;
            AttackAnim = 1f;
            AttackedThisFrame = true;
        }
    }

    void KamikazeUpdate(float dt, Vector3 playerPos, float dist, Level level, Effects fx, Action<float> damagePlayer)
    {
        AttackAnim = MathF.Min(1f, AttackAnim + dt * 2.0f);

        // Detonates when the gap is within attack range plus own body radius.
        if (dist <= Spec.AttackRange + Spec.BodyRadius)
        {
            Explode(playerPos, fx, level, damagePlayer);
            return;
        }
        MoveTowardGoal(playerPos, level, dt, 1.5f);
    }

    void Explode(Vector3 playerPos, Effects fx, Level level, Action<float> damagePlayer)
    {
        Vector3 at = Position + Vector3.UnitY * (Spec.StandHeight * 0.5f);
        fx.SpawnImpact(at, Spec.EyeColor, 26);

        float r = Spec.SplashRadius;
        Vector3 toP = playerPos - Position; toP.Y = 0;
        float dp = toP.Length;
        // Damage falls off linearly with a 30% floor: radius 4 at distance 2 gives half damage,
        // and at 3.5 gives 0.3 instead of 0.125.
        if (dp < r) damagePlayer(Spec.AttackDamage * MathF.Max(0.3f, 1f - dp / r));

        foreach (var other in level.Monsters)
        {
            if (ReferenceEquals(other, this) || !other.Alive) continue;
            Vector3 to = other.Position - Position; to.Y = 0;
            // Distance is measured to the other monster's body edge, so large monsters are caught
            // sooner.
            float d = MathF.Max(0f, to.Length - other.Spec.BodyRadius);
            if (d < r) other.TakeDamage(Spec.AttackDamage * MathF.Max(0.3f, 1f - d / r));
        }

        Alive = false;
        DeathTime = 0f;
        Charging = false;
        BeamFiredThisFrame = true;
    }

    void SummonUpdate(float dt, float dist, Level level)
    {
        _summonTimer -= dt;
        // Spends nothing when the budget is empty; the timer keeps running below zero until then.
        if (_summonTimer > 0 || _summonBudgetLeft <= 0) return;
        if (dist > Spec.SightRange) return;

        _summonTimer = Spec.SummonCooldown;
        // Caps the wave by what is left; with count 3 and budget 2, two spawn and the budget
        // reaches 0.
        int n = Math.Min(Spec.SummonCount, _summonBudgetLeft);
        for (int i = 0; i < n; i++)
        {
            Vector3 spot = SummonSpot(level);
            MonsterSpec spec = MonsterGenerator.CreateMinion(_rng.Next(), Spec.SpawnDifficulty);
            // Minions start hostile and face the same way as their summoner.
            var m = new Monster(spec, spot) { Aggro = true, Yaw = Yaw };
            // Spawns are requested from the level instead of added directly, since level.Monsters
            // may be being iterated.
            level.RequestSpawn(m);
        }
        _summonBudgetLeft -= n;
        AttackAnim = 1f;
        AttackedThisFrame = true;
    }

    Vector3 SummonSpot(Level level)
    {
        Vector2i t = level.TileOf(Position);
        for (int tries = 0; tries < 6; tries++)
        {
            // Tries up to six random tiles in the 5x5 block around the summoner; if none is open
            // floor, the minion appears at the summoner's position.
            int ox = _rng.Next(-2, 3), oz = _rng.Next(-2, 3);
            int x = t.X + ox, z = t.Y + oz;
            if (level[x, z] != Tile.Floor) continue;
            if (level.DoorAt(x, z) is { } d && d.IsBlocking) continue;
            return level.TileCenter(x, z);
        }
        return Position;
    }

    void IdleUpdate(float dt, Level level)
    {
        if (_state == AiState.Investigate && _investigateTimer > 0)
        {
            _investigateTimer -= dt;
            Vector3 to = InvestigateTarget - Position; to.Y = 0;
            // Investigation ends on arrival within 1.6 units or after the 6 seconds set by Hear.
            if (to.Length < 1.6f || _investigateTimer <= 0)
            {
                _state = Patrolling ? AiState.Patrol : AiState.Idle;
                return;
            }
            // Skips the straight-line shortcut, so investigation always follows a grid path.
            MoveTowardGoal(InvestigateTarget, level, dt, 0.85f, useLineOfSight: false);
            return;
        }

        if (Patrolling && PatrolPoints is { Count: > 0 } pts)
        {
            // Modulo keeps cycling the points without bounds checks as _patrolIndex grows.
            Vector3 target = pts[_patrolIndex % pts.Count];
            Vector3 to = target - Position; to.Y = 0;
            if (to.Length < 1.1f)
            {
                _patrolWait -= dt;
                if (_patrolWait <= 0)
                {
                    _patrolIndex++;
                    // Waits 1.5 to 2.7 s, staggered by SpawnId so patrollers don't move in step.
                    _patrolWait = 1.5f + (SpawnId & 3) * 0.4f;
                }
            }
            else MoveTowardGoal(target, level, dt, 0.45f);
        }
    }

    void MoveTowardGoal(Vector3 goal, Level level, float dt, float speedMul,
        bool useLineOfSight = true)
    {
        Vector3 to = goal - Position; to.Y = 0;
        float dist = to.Length;
        if (dist < 1e-4f) return;

        // With a clear ray it walks straight at the goal; otherwise it falls back to the grid
        // path.
        if (useLineOfSight && HasLineOfSight(level, goal, dist))
        {
            MoveToward(to / dist, level, dt, speedMul);
            return;
        }
        FollowPath(goal, level, dt, speedMul);
    }

    void FollowPath(Vector3 goal, Level level, float dt, float speedMul)
    {
        Vector2i gt = level.TileOf(goal);
        _repathTimer -= dt;
        // Replans when no path exists, it is used up or empty, the timer expires, or the goal has
        // moved to another tile.
        bool needNew = _path == null || _pathNode >= _path.Count || _repathTimer <= 0 || _path.Count == 0 ||
                       _path[^1] != gt;
        if (needNew)
        {
            _path = Pathfinder.FindPath(level, level.TileOf(Position), gt, 600);
            _pathNode = 0;
            // Replan interval of 0.45 to 0.59 s, staggered by SpawnId to spread pathfinding across
            // frames.
            _repathTimer = 0.45f + (SpawnId & 7) * 0.02f;
        }
        if (_path == null || _pathNode >= _path.Count) return;

        Vector3 node = level.TileCenter(_path[_pathNode].X, _path[_pathNode].Y);
        Vector3 to = node - Position; to.Y = 0;
        // A node counts as reached within 0.55 units, and movement resumes toward the next node on
        // the following call.
        if (to.Length < 0.55f) { _pathNode++; return; }
        MoveToward(to / to.Length, level, dt, speedMul);
    }

    void MoveToward(Vector3 dir, Level level, float dt, float speedMul = 1f)
    {
        Vector3 before = Position;
        Position = level.MoveWithCollision(Position, dir * Spec.MoveSpeed * speedMul * dt, Spec.BodyRadius);
        // Snaps height to the floor, since movement is planned on the horizontal plane.
        Position.Y = level.FloorAt(Position.X, Position.Z);
        // Blocked moves leave Moving at 0, so the walk cycle slows when pressing into a wall.
        if ((Position - before).LengthSquared > 1e-6f) Moving = 1f;
    }

    void FireProjectile(Effects fx, Vector3 playerPos, float spread = 0f)
    {
        Vector3 from = Position + Vector3.UnitY * Spec.StandHeight;
        Vector3 dir = Vector3.Normalize(playerPos - from);
        if (spread > 0f)
        {
            var offset = new Vector3(
                (float)(_rng.NextDouble() * 2 - 1),
                (float)(_rng.NextDouble() * 2 - 1) * 0.5f,
                (float)(_rng.NextDouble() * 2 - 1)) * spread;
            dir = Vector3.Normalize(dir + offset);
        }
        fx.SpawnProjectile(from, dir * Spec.ProjectileSpeed, Spec.ProjectileColor,
            Spec.AttackDamage, 0f, true, ProjectileKind.Bolt, owner: this);
    }

    void FireLob(Effects fx, Vector3 playerPos)
    {
        Vector3 from = Position + Vector3.UnitY * Spec.StandHeight;
        Vector3 to = playerPos - from; to.Y = 0;
        float d = to.Length;
        Vector3 dir = d > 0.001f ? to / d : Vector3.UnitX;
        // Adds upward speed that grows with distance, e.g. 5.4 units/s for a target 10 units away,
        // to arc under the 14 gravity.
        Vector3 vel = dir * Spec.ProjectileSpeed + Vector3.UnitY * (d * 0.32f + 2.2f);
        fx.SpawnProjectile(from, vel, Spec.ProjectileColor, Spec.AttackDamage,
            Spec.SplashRadius, true, ProjectileKind.Bolt, gravity: 14f, owner: this);
    }

    Vector3 _beamDir, _beamOrigin;
    float _beamLen, _pendingBeamDamage;

    void FireBeam(Effects fx, Level level)
    {
        _beamOrigin = EyePos;
        // The beam reaches 1.6 times the attack range, or stops at the first wall.
        float maxLen = Spec.AttackRange * 1.6f;
        Vector3 end = level.Raycast(_beamOrigin, _beamDir, maxLen, out bool hit);
        _beamLen = hit ? (end - _beamOrigin).Length : maxLen;

        fx.SpawnBeam(_beamOrigin, _beamOrigin + _beamDir * _beamLen, Spec.EyeColor, 0.09f, BeamDamageDelay);
        _pendingBeamDamage = Spec.AttackDamage;
        _beamDamageTimer = BeamDamageDelay;

        // Side beams alternate around the main one at widening angles: -0.14, +0.14, -0.28, +0.28
        // radians and so on.
        for (int b = 1; b < Spec.BeamCount; b++)
        {
            float ang = (b % 2 == 0 ? 1f : -1f) * 0.14f * ((b + 1) / 2);
            Vector3 d = RotateY(_beamDir, ang);
            Vector3 e2 = level.Raycast(_beamOrigin, d, maxLen, out bool h2);
            float l2 = h2 ? (e2 - _beamOrigin).Length : maxLen;
            fx.SpawnBeam(_beamOrigin, _beamOrigin + d * l2, Spec.EyeColor, 0.09f, BeamDamageDelay);
            // Side beams hurt other monsters at once, while the main beam's friendly fire waits
            // for the delayed resolve in Update.
            BeamFriendlyFire(level, d, l2);
        }
    }

    void BeamFriendlyFire(Level level, Vector3 dir, float len)
    {
        foreach (var other in level.Monsters)
        {
            if (ReferenceEquals(other, this) || !other.Alive) continue;
            Vector3 c = other.Position + Vector3.UnitY * (other.TopHeight * 0.5f);
            float along = Vector3.Dot(c - _beamOrigin, dir);
            if (along < 0 || along > len) continue;
            // Other monsters are hit if the beam passes within 1.9 units of their centre at half
            // their top height.
            if ((c - (_beamOrigin + dir * along)).Length <= 1.9f)
                other.TakeDamage(_pendingBeamDamage);
        }
    }

    bool BeamHits(Vector3 playerPos)
    {
        Vector3 to = playerPos - _beamOrigin;
        float along = Vector3.Dot(to, _beamDir);
        // Points behind the origin or past the beam's end are misses.
        if (along < 0 || along > _beamLen) return false;
        Vector3 onLine = _beamOrigin + _beamDir * along;
        return (playerPos - onLine).Length <= BeamHitRadius;
    }

    const float BeamHitRadius = 1.3f;

    bool HasLineOfSight(Level level, Vector3 target, float dist)
    {
        Vector3 from = Position + Vector3.UnitY * Spec.StandHeight;
        Vector3 dir = Vector3.Normalize(target - from);
        level.Raycast(from, dir, dist, out bool hit);
        // Clear if the ray hits nothing, or if the hit is within 0.4 units of the target distance.
        if (!hit) return true;
        Vector3 p = level.Raycast(from, dir, dist, out _);
        return (p - from).Length >= dist - 0.4f;
    }

    /// <summary>
    /// True from the start of the windup until the delayed damage resolves.
    /// </summary>
    bool BeamBusy => Charging || _beamDamageTimer >= 0f;

    static Vector3 RotateY(Vector3 v, float a)
    {
        float c = MathF.Cos(a), s = MathF.Sin(a);
        return new Vector3(v.X * c - v.Z * s, v.Y, v.X * s + v.Z * c);
    }

    static float AngleLerp(float a, float b, float t)
    {
        // Takes the shortest way around the circle: from 3.0 to -3.0 the remainder is about +0.28,
        // not -6.
        float d = MathF.IEEERemainder(b - a, MathF.PI * 2f);
        return a + d * MathHelper.Clamp(t, 0f, 1f);
    }
}
