/*
 * Builds monster descriptions from a seed: Create for regular enemies, CreateBoss for bosses
 * chosen by level, and CreateMinion for summoned fodder. Each method seeds its own Random, fills a
 * MonsterSpec field by field with fixed or ranged values, and passes it to Finalize. Finalize
 * turns the scale-1 body lengths into world size, caps the total height and derives BodyRadius.
 * Create first picks an archetype by a weighted roll among those unlocked at the difficulty, and
 * the kind string then selects its stat block. Every value comes from one sequence of draws, so
 * the same seed and difficulty give the same monster, and reordering or adding draws changes the
 * result for every seed.
 */
using OpenTK.Mathematics;

namespace FPS2.Monsters;

// Archetype descriptors. Weight controls how often it appears among generated
// enemies; UnlockLevel gates when it can first show up.
//
// A boss tier chosen for level L: ((L/5 - 1) mod 4), so level 5 is the Maw and
// the cycle repeats Maw → Gunlord → Eye Tyrant → Broodmother. Each full cycle
// multiplies boss health and damage again.
public static class MonsterGenerator
{
    /// <summary>
    /// Weight is relative: an archetype's chance is its Weight divided by the sum of the Weights of
    /// all archetypes unlocked at the current difficulty.
    /// </summary>
    private readonly record struct Archetype(string Kind, BodyPlan Plan, int UnlockLevel, int Weight);

    /// <summary>
    /// The roll takes two passes: the first sums the unlocked weights, and the second walks the
    /// same entries, subtracting weights until the roll falls inside one. At difficulty 2 the total
    /// is 26+13+8 = 47, and a roll of 30 passes grunt (30 ≥ 26, leaving 4) and lands on hound (4
    /// &lt; 13).
    /// </summary>
    private static (BodyPlan Plan, string Kind) PickArchetype(Random rng, int difficulty)
    {
        int total = 0;
        foreach (var e in Archetypes)
            if (e.UnlockLevel <= difficulty) total += e.Weight;
        // A difficulty below 1 unlocks nothing and gives a total of 0, so grunt is returned before
        // any roll is drawn.
        if (total <= 0) return (BodyPlan.Biped, "grunt"); // safety net

        int roll = rng.Next(total);
        foreach (var e in Archetypes)
        {
            // Both passes must apply the same unlock filter, or the roll could run past the last
            // entry or land on a locked one.
            if (e.UnlockLevel > difficulty) continue;
            if (roll < e.Weight) return (e.Plan, e.Kind);
            roll -= e.Weight;
        }
        // Reached only if the passes disagree; with matching filters the roll is always below the
        // remaining weight by the last unlocked entry.
        return (BodyPlan.Biped, "grunt");
    }

    /// <summary>
    /// A name is one Prefix plus one Root, giving 100 combinations, so different monsters can share
    /// a name.
    /// </summary>
    private static readonly string[] Prefix =
    {
        "Gore", "Vile", "Rot", "Skorn", "Blight", "Mor", "Grim", "Ash", "Dread", "Vex"
    };

    private static readonly string[] Root =
    {
        "spawn", "fiend", "hulk", "crawler", "wraith", "maw", "husk", "stalker", "brute", "shade"
    };

    // Roles unlock over the first several levels; base weights favor the early
    // roles so a fresh level is familiar before it gets strange.
    private static readonly Archetype[] Archetypes =
    {
        new("grunt",    BodyPlan.Biped,     1, 26),
        new("hound",    BodyPlan.Quadruped, 2, 13),
        new("drone",    BodyPlan.Floater,   2,  8),
        new("charger",  BodyPlan.Quadruped, 3, 11),
        new("spitter",  BodyPlan.Biped,     3,  9),
        new("brute",    BodyPlan.Biped,     4, 15),
        new("sentinel", BodyPlan.Biped,     4,  8),
        new("kamikaze", BodyPlan.Floater,   5,  6),
        new("summoner", BodyPlan.Floater,   5,  4),
    };

    /// <summary>
    /// Eye color is drawn from this table and is also reused as the projectile color.
    /// </summary>
    private static readonly Vector3[] EyeColors =
    {
        new(1.0f, 0.15f, 0.1f),
        new(1.0f, 0.6f, 0.05f),
        new(0.4f, 1.0f, 0.2f),
        new(0.7f, 0.2f, 1.0f),
    };

    /// <summary>
    /// Stats are multiplied by power = 1 + 0.12·difficulty. At difficulty 5 power is 1.6, so a
    /// grunt has 35·1.6 = 56 health and 8·1.6 = 12.8 damage. Speeds, ranges and cooldowns do not
    /// scale.
    /// </summary>
    public static MonsterSpec Create(int seed, int difficulty)
    {
        var rng = new Random(seed);
        // R(a, b) returns a value in [a, b), and each call uses one draw from rng.
        float R(float a, float b) => a + (b - a) * rng.NextSingle();
        // Health and damage grow with difficulty.
        float power = 1f + difficulty * 0.12f;

        // The archetype roll is the first draw from rng, so every later random value depends on
        // it.
        var (plan, kind) = PickArchetype(rng, difficulty);

        var s = new MonsterSpec { Plan = plan, Seed = seed, SpawnDifficulty = difficulty };
        s.Name = Prefix[rng.Next(Prefix.Length)] + Root[rng.Next(Root.Length)];

        // Demons are stony and cool-toned; only the eyes carry strong color.
        s.BodyColor = new Vector3(R(0.15f, 0.5f), R(0.12f, 0.4f), R(0.12f, 0.45f));
        s.AccentColor = new Vector3(R(0.3f, 0.8f), R(0.1f, 0.4f), R(0.1f, 0.4f));
        // The kamikaze case replaces this color later, but the draw still happens, so the draws
        // before the switch are the same for every kind.
        s.EyeColor = EyeColors[rng.Next(EyeColors.Length)];
        s.ProjectileColor = s.EyeColor;

        // Each case sets its own proportions, and fields it skips keep the MonsterSpec defaults,
        // such as LegPairs 1 or a HipWidth of 0.
        switch (kind)
        {
            case "grunt": // baseline melee biped
                s.Scale = R(0.9f, 1.1f);
                s.MaxHealth = 35f * power;
                s.MoveSpeed = R(2.4f, 3.2f);
                s.AttackDamage = 8f * power;
                s.AttackRange = 1.7f; s.AttackCooldown = 1.1f; s.SightRange = 26f;
                s.StandHeight = 1.5f; s.TorsoW = 0.55f; s.TorsoH = 0.7f; s.TorsoD = 0.35f;
                s.HeadSize = 0.32f; s.LimbLength = 0.75f; s.LimbThick = 0.14f;
                s.HipWidth = 0.18f; s.ShoulderWidth = 0.32f;
                break;

            case "brute": // tough, hits hard; may fire rapid bursts
                s.Scale = R(1.4f, 1.8f);
                s.MaxHealth = 130f * power;
                s.MoveSpeed = R(1.7f, 2.2f);
                s.SightRange = 30f;
                s.AttackDamage = 22f * power;
                s.AttackRange = 2.3f; s.AttackCooldown = 1.6f;
                // With a 40% chance the brute becomes a burst shooter. This block overwrites the
                // melee damage, range and cooldown set just above, so it must stay after them.
                if (rng.NextSingle() < 0.4f)
                {
                    s.Ranged = true; s.RapidFire = true;
                    s.ProjectileSpeed = R(24f, 30f);
                    s.AttackDamage = 7f * power;
                    s.AttackRange = 20f; s.AttackCooldown = R(1.8f, 2.6f);
                    // rng.Next(5, 9) excludes its upper bound, giving 5 to 8 rounds per burst.
                    s.BurstCount = rng.Next(5, 9);
                    s.BurstInterval = R(0.09f, 0.14f);
                }
                s.StandHeight = 1.7f; s.TorsoW = 0.8f; s.TorsoH = 0.9f; s.TorsoD = 0.5f;
                s.HeadSize = 0.4f; s.LimbLength = 0.9f; s.LimbThick = 0.22f;
                s.HipWidth = 0.26f; s.ShoulderWidth = 0.45f;
                break;

            case "hound": // fast quadruped melee
                s.Scale = R(0.9f, 1.2f);
                s.MaxHealth = 50f * power;
                s.MoveSpeed = R(3.8f, 5f);
                s.AttackDamage = 12f * power;
                s.AttackRange = 1.8f; s.AttackCooldown = 1.0f; s.SightRange = 28f;
                s.StandHeight = 0.7f; s.TorsoW = 0.4f; s.TorsoH = 0.4f; s.TorsoD = 1.0f;
                s.HeadSize = 0.34f; s.LimbLength = 0.6f; s.LimbThick = 0.11f;
                s.LegPairs = 2;
                break;

            case "sentinel": // holds ground and fires a telegraphed beam
                s.Scale = R(1.1f, 1.4f);
                s.MaxHealth = 70f * power;
                s.MoveSpeed = R(1.8f, 2.4f);
                s.AttackDamage = 16f * power;
                s.AttackRange = 24f; s.AttackCooldown = R(2.2f, 3f); s.SightRange = 34f;
                s.Ranged = true; s.BeamAttack = true; s.BeamWindup = R(0.8f, 1.1f);
                s.StandHeight = 1.75f; s.TorsoW = 0.6f; s.TorsoH = 0.85f; s.TorsoD = 0.4f;
                s.HeadSize = 0.42f; s.LimbLength = 0.9f; s.LimbThick = 0.13f;
                s.HipWidth = 0.2f; s.ShoulderWidth = 0.36f;
                break;

            case "charger": // builds speed, then strikes up close
                s.Scale = R(0.95f, 1.2f);
                s.MaxHealth = 45f * power;
                s.MoveSpeed = R(3.4f, 4.2f);
                s.AttackDamage = 15f * power;
                s.AttackRange = 1.9f; s.AttackCooldown = 1.2f; s.SightRange = 30f;
                s.Charger = true;
                s.StandHeight = 0.75f; s.TorsoW = 0.45f; s.TorsoH = 0.42f; s.TorsoD = 1.1f;
                s.HeadSize = 0.36f; s.LimbLength = 0.62f; s.LimbThick = 0.13f;
                s.LegPairs = 2;
                break;

            case "spitter": // lobs gobbets that splash where they land
                s.Scale = R(0.95f, 1.15f);
                s.MaxHealth = 40f * power;
                s.MoveSpeed = R(2f, 2.6f);
                s.SightRange = 30f;
                s.Ranged = true; s.Lobber = true;
                s.ProjectileSpeed = R(13f, 17f);
                s.AttackDamage = 12f * power;
                // Among regular kinds, only spitters and kamikazes get a nonzero SplashRadius;
                // every other case leaves it at 0.
                s.SplashRadius = R(2f, 2.6f);
                s.AttackRange = 22f; s.AttackCooldown = R(1.9f, 2.6f);
                s.StandHeight = 1.45f; s.TorsoW = 0.6f; s.TorsoH = 0.75f; s.TorsoD = 0.45f;
                s.HeadSize = 0.4f; s.LimbLength = 0.7f; s.LimbThick = 0.15f;
                s.HipWidth = 0.2f; s.ShoulderWidth = 0.34f;
                break;

            case "kamikaze": // fast, fragile, cashes out in a blast
                s.Scale = R(0.7f, 0.9f);
                s.MaxHealth = 18f * power;
                s.MoveSpeed = R(4.2f, 5.2f);
                s.SightRange = 30f;
                s.Kamikaze = true;
                s.AttackDamage = 30f * power;
                s.SplashRadius = R(2.4f, 3f);
                s.AttackRange = 1.4f; s.AttackCooldown = 1f;
                s.StandHeight = 1.3f; s.TorsoW = 0.5f; s.TorsoH = 0.5f; s.TorsoD = 0.5f;
                s.HeadSize = 0.42f; s.LimbLength = 0.4f; s.LimbThick = 0.07f;
                // The fixed orange replaces the drawn color, and ProjectileColor is set again
                // because it was copied from the old value.
                s.EyeColor = new Vector3(1f, 0.55f, 0.05f);
                s.ProjectileColor = s.EyeColor;
                break;

            case "summoner": // stays back and shoots, screens itself with lesser demons
                s.Scale = R(1.1f, 1.35f);
                s.MaxHealth = 95f * power;
                s.MoveSpeed = R(1.8f, 2.3f);
                s.SightRange = 34f;
                s.Ranged = true; s.ProjectileSpeed = 18f;
                s.AttackDamage = 8f * power; s.AttackRange = 26f; s.AttackCooldown = R(2.2f, 3f);
                s.Summoner = true;
                // Each call brings 2 or 3 summons (the upper bound is exclusive), with a total
                // budget of 9 to 14.
                s.SummonCount = rng.Next(2, 4);
                s.SummonCooldown = R(5f, 8f);
                s.SummonBudget = rng.Next(9, 15);
                s.StandHeight = 1.5f; s.TorsoW = 0.7f; s.TorsoH = 0.7f; s.TorsoD = 0.7f;
                s.HeadSize = 0.55f; s.LimbLength = 0.5f; s.LimbThick = 0.09f;
                break;

            // Default handles "drone", the only kind in Archetypes without its own case; any
            // unmatched kind would also land here.
            default: // drone: ranged shooter
                s.Scale = R(0.8f, 1.1f);
                s.MaxHealth = 28f * power;
                s.MoveSpeed = R(2.6f, 3.4f);
                s.AttackDamage = 10f * power;
                s.AttackRange = 18f; s.AttackCooldown = 1.8f; s.SightRange = 30f;
                s.Ranged = true; s.ProjectileSpeed = 20f;
                s.StandHeight = 1.4f; s.TorsoW = 0.6f; s.TorsoH = 0.6f; s.TorsoD = 0.6f;
                s.HeadSize = 0.5f; s.LimbLength = 0.5f; s.LimbThick = 0.08f;
                // The beam variant keeps Ranged and ProjectileSpeed from the plain drone and
                // changes only range, cooldown and windup.
                if (rng.NextSingle() < 0.4f)
                {
                    s.BeamAttack = true; // drone beam variant
                    s.AttackRange = 22f; s.AttackCooldown = R(2f, 2.6f);
                    s.BeamWindup = R(0.7f, 1f);
                }
                break;
        }

        // Finalize multiplies lengths by Scale in place, so a second call on the same spec would
        // scale them again.
        return Finalize(s);
    }

    // Bosses are fixed and set apart: far more health, unmistakable palette,
    // never drawn from the archetype pool. The rotation advances every five
    // levels and health and damage are multiplied again after each full cycle.
    public static MonsterSpec CreateBoss(int seed, int levelNumber)
    {
        // Only a few boss values are random (speeds, cooldowns, windups and burst size); names,
        // colors and proportions are fixed per tier.
        var rng = new Random(seed);
        float R(float a, float b) => a + (b - a) * rng.NextSingle();
        // Levels below 5 give cycle −1, and the double modulo turns −1 into tier 3, the
        // Broodmother, because C# % keeps the sign of the dividend.
        int cycle = levelNumber / 5 - 1;
        int tier = ((cycle % 4) + 4) % 4;
        // tierCycles counts completed four-tier rotations: levels 5–24 give 0 and levels 25–44
        // give 1. Integer division truncates toward zero, so cycle −1 also gives 0.
        int tierCycles = Math.Max(0, cycle / 4);
        // Scales with the level number; each completed cycle adds on top.
        float hp = (1f + levelNumber * 0.12f) * (1f + tierCycles * 0.6f);

        // Here SpawnDifficulty records the level number.
        var s = new MonsterSpec { Seed = seed, IsBoss = true, BossTier = tier, SpawnDifficulty = levelNumber };
        s.EyeColor = new Vector3(1f, 0.2f, 0.15f);
        s.ProjectileColor = s.EyeColor;

        // Level 25 gives cycle 4, tier 0 and tierCycles 1, so hp = (1 + 3)·1.6 = 6.4 and the Maw
        // has 900·6.4 = 5760 health and 34·6.4 = 217.6 damage. Level 10 gives the Gunlord with hp
        // 2.2 and 1804 health.
        switch (tier)
        {
            case 0: // The Maw: armored charging crusher
                s.Name = "THE MAW";
                s.Plan = BodyPlan.Quadruped;
                s.MaxHealth = 900f * hp;
                s.MoveSpeed = R(3.0f, 3.6f);
                s.AttackDamage = 34f * hp;
                s.AttackRange = 3f; s.AttackCooldown = 1.3f; s.SightRange = 60f;
                s.Charger = true;
                s.BodyColor = new Vector3(0.35f, 0.08f, 0.08f);
                s.AccentColor = new Vector3(0.9f, 0.25f, 0.15f);
                s.Scale = 2.6f;
                s.StandHeight = 1.0f; s.TorsoW = 1.1f; s.TorsoH = 0.9f; s.TorsoD = 1.8f;
                s.HeadSize = 0.7f; s.LimbLength = 0.9f; s.LimbThick = 0.28f;
                s.LegPairs = 2;
                break;

            case 1: // Gunlord: a blue armored fighter with a wall of bullets
                s.Name = "GUNLORD";
                s.Plan = BodyPlan.Biped;
                s.MaxHealth = 820f * hp;
                s.MoveSpeed = R(1.8f, 2.3f);
                s.SightRange = 60f;
                s.Ranged = true; s.RapidFire = true;
                s.ProjectileSpeed = 34f;
                s.AttackDamage = 8f * hp;
                s.AttackRange = 40f; s.AttackCooldown = R(1.2f, 1.8f);
                // Ten to fifteen rounds per burst, 0.07 s apart.
                s.BurstCount = rng.Next(10, 16);
                s.BurstInterval = 0.07f;
                s.BodyColor = new Vector3(0.12f, 0.14f, 0.3f);
                s.AccentColor = new Vector3(0.3f, 0.6f, 1.0f);
                s.EyeColor = new Vector3(0.4f, 0.7f, 1.0f);
                s.ProjectileColor = s.EyeColor;
                s.Scale = 2.2f;
                s.StandHeight = 1.6f; s.TorsoW = 1.0f; s.TorsoH = 1.0f; s.TorsoD = 0.7f;
                s.HeadSize = 0.5f; s.LimbLength = 1f; s.LimbThick = 0.3f;
                s.HipWidth = 0.35f; s.ShoulderWidth = 0.6f;
                break;

            case 2: // Eye Tyrant: three beams per volley, ranged pressure
                s.Name = "EYE TYRANT";
                s.Plan = BodyPlan.Floater;
                s.MaxHealth = 860f * hp;
                s.MoveSpeed = R(1.6f, 2.1f);
                s.SightRange = 60f;
                s.Ranged = true; s.BeamAttack = true;
                // Only this tier sets BeamCount; every other spec keeps the default of 1.
                s.BeamCount = 3;
                s.BeamWindup = R(0.7f, 0.95f);
                s.AttackDamage = 20f * hp;
                s.AttackRange = 42f; s.AttackCooldown = R(1.6f, 2.2f);
                s.BodyColor = new Vector3(0.2f, 0.08f, 0.28f);
                s.AccentColor = new Vector3(0.7f, 0.25f, 1.0f);
                s.EyeColor = new Vector3(0.8f, 0.3f, 1.0f);
                s.ProjectileColor = s.EyeColor;
                s.Scale = 2.3f;
                s.StandHeight = 1.7f; s.TorsoW = 1.1f; s.TorsoH = 1.1f; s.TorsoD = 1.1f;
                s.HeadSize = 0.9f; s.LimbLength = 0.6f; s.LimbThick = 0.12f;
                break;

            default: // Broodmother: spawns its own fodder until the arena is busy
                s.Name = "BROODMOTHER";
                s.Plan = BodyPlan.Floater;
                s.MaxHealth = 1000f * hp;
                s.MoveSpeed = R(1.5f, 2.0f);
                s.SightRange = 60f;
                s.Ranged = true; s.ProjectileSpeed = 20f;
                s.AttackDamage = 10f * hp;
                s.AttackRange = 34f; s.AttackCooldown = R(1.8f, 2.4f);
                s.Summoner = true;
                // Four summons per call, every 4 to 6 seconds.
                s.SummonCount = 4;
                s.SummonCooldown = R(4f, 6f);
                s.SummonBudget = 999; // effectively unlimited
                s.BodyColor = new Vector3(0.1f, 0.25f, 0.12f);
                s.AccentColor = new Vector3(0.35f, 1.0f, 0.4f);
                s.EyeColor = new Vector3(0.5f, 1f, 0.4f);
                s.ProjectileColor = s.EyeColor;
                s.Scale = 2.4f;
                s.StandHeight = 1.6f; s.TorsoW = 1.2f; s.TorsoH = 1.2f; s.TorsoD = 1.2f;
                s.HeadSize = 0.8f; s.LimbLength = 0.6f; s.LimbThick = 0.12f;
                break;
        }

        return Finalize(s);
    }

    // Minions are what summoners call up: small, weak, ground-bound quadrupeds.
    public static MonsterSpec CreateMinion(int seed, int difficulty)
    {
        // The seed varies only MoveSpeed, which lies in [4, 5); every other minion value is fixed
        // apart from power scaling.
        var rng = new Random(seed);
        // Uses the same power curve as Create, so a minion at difficulty 5 has 14·1.6 = 22.4
        // health.
        float power = 1f + difficulty * 0.12f;
        var s = new MonsterSpec
        {
            Plan = BodyPlan.Quadruped,
            Seed = seed,
            Name = "Spawnling",
            BodyColor = new Vector3(0.28f, 0.12f, 0.3f),
            AccentColor = new Vector3(0.6f, 0.2f, 0.7f),
            EyeColor = new Vector3(0.85f, 0.3f, 1f),
        };
        s.ProjectileColor = s.EyeColor;
        s.MaxHealth = 14f * power;
        s.MoveSpeed = 4f + rng.NextSingle();
        s.AttackDamage = 7f * power;
        s.AttackRange = 1.6f;
        s.AttackCooldown = 1f;
        s.SightRange = 30f;
        s.Scale = 0.8f;
        s.StandHeight = 0.6f;
        s.TorsoW = 0.35f; s.TorsoH = 0.32f; s.TorsoD = 0.8f;
        s.HeadSize = 0.3f; s.LimbLength = 0.5f; s.LimbThick = 0.1f;
        s.LegPairs = 2;
        return Finalize(s);
    }

    // All distances are authored at scale 1; Scale multiplies the final size.
    private static MonsterSpec Finalize(MonsterSpec s)
    {
        // Only lengths are scaled here; health, speed, ranges and other stats are unaffected by
        // Scale.
        s.StandHeight *= s.Scale;
        s.TorsoW *= s.Scale; s.TorsoH *= s.Scale; s.TorsoD *= s.Scale;
        s.HeadSize *= s.Scale;
        s.LimbLength *= s.Scale; s.LimbThick *= s.Scale;
        s.HipWidth *= s.Scale; s.ShoulderWidth *= s.Scale;

        // Shrink the whole body uniformly when its top would exceed the height limit.
        float TopOf() => s.StandHeight + s.TorsoH * 0.5f + s.HeadSize;
        // TopOf is hip height plus half the torso plus the head. A grunt at scale 1 tops out at
        // 1.5 + 0.35 + 0.32 = 2.17, under the limit.
        const float HeightLimit = 3.85f;
        float top = TopOf();
        if (top > HeightLimit)
        {
            // k rescales Scale and every length together, so proportions hold. The Maw at scale
            // 2.6 has a top of 2.6 + 1.17 + 1.82 = 5.59, giving k ≈ 0.689 and a final Scale near
            // 1.79.
            float k = HeightLimit / top;
            s.Scale *= k;
            s.StandHeight *= k;
            s.TorsoW *= k; s.TorsoH *= k; s.TorsoD *= k;
            s.HeadSize *= k;
            s.LimbLength *= k; s.LimbThick *= k;
            s.HipWidth *= k; s.ShoulderWidth *= k;
        }

        // BodyRadius uses the larger horizontal torso extent after both scalings and is capped at
        // 1.6. A grunt gets 0.55·0.6 + 0.1 = 0.43, while the shrunken Maw's depth of 3.22 would
        // give 2.03, so it is capped.
        s.BodyRadius = MathF.Min(MathF.Max(s.TorsoW, s.TorsoD) * 0.6f + 0.1f, 1.6f);
        return s;
    }
}
