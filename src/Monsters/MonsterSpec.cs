using OpenTK.Mathematics;

namespace FPS2.Monsters;

// Every monster is one BodyPlan plus the numbers below, varied independently.
public sealed class MonsterSpec
{
    public BodyPlan Plan;
    public int Seed;

    // Stats
    public float MaxHealth;
    public float MoveSpeed;
    public float SightRange;
    public float AttackDamage;
    public float AttackRange;
    public float AttackCooldown;

    // Behavior
    public bool Ranged;        // throws projectiles instead of melee
    public float ProjectileSpeed;
    public bool BeamAttack;    // fires a telegraphed laser instead
    public bool RapidFire;     // ranged, but burst-fires several fast shots
    public bool Charger;       // builds speed then commits to the strike
    public bool Lobber;        // projectile that splashes an area where it lands
    public bool Kamikaze;      // rushes the player, detonates close
    public bool Summoner;      // calls up lesser demons, bounded
    public float SplashRadius; // AoE about the point of impact; 0 for none
    public bool IsBoss;        // boss presentation: boss bar, staged flow, reward
    /// <summary>
    /// Set only by CreateBoss, from the level's position in the four-boss rotation.
    /// </summary>
    public int BossTier;       // 0..3
    public int SpawnDifficulty; // difficulty or level the monster was created for

    // Visual (all lengths are multiplied by Scale in Finalize)
    public float StandHeight;   // hip height in rest pose
    public float TorsoW;
    public float TorsoH;
    public float TorsoD;
    public float HeadSize;
    public float LimbLength;
    public float LimbThick;
    public float HipWidth;
    public float ShoulderWidth;

    /// <summary>
    /// Starts empty rather than null; every generator path assigns a name.
    /// </summary>
    public string Name = "";
    /// <summary>
    /// These defaults apply only when a builder leaves them unset, such as SummonCount for a spec
    /// with Summoner false.
    /// </summary>
    public float BeamWindup = 0.9f; // telegraph length before a beam lands
    public int BurstCount = 1;      // rounds per volley
    public float BurstInterval = 0.12f;
    public int BeamCount = 1;       // simultaneous beams per volley
    public int SummonCount = 3;     // enemies per summon call
    public float SummonCooldown = 6f;
    public int SummonBudget = 12;   // total summons over the encounter
    public Vector3 BodyColor;
    public Vector3 AccentColor;
    public Vector3 EyeColor;
    public Vector3 ProjectileColor;

    public float Scale = 1f;    // whole-body size multiplier
    public int LegPairs = 1;    // number of leg pairs

    // Bounding radius in world units.
    public float BodyRadius;
}
