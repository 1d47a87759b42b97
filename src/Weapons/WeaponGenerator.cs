/*
 * Builds a procedural weapon from an integer seed. A single seeded Random picks the class unless
 * one is forced, then the metal and accent colours, the name, the class's stats and every mesh
 * dimension, so the same seed and forced class give the same weapon. The order of draws is part of
 * the result: adding, removing or reordering any draw changes every later value for that seed.
 * BuildMesh also writes MuzzleLocal into the spec before the Weapon is built. For the chaingun
 * only, BuildChaingunBarrels returns a second mesh of spinning barrels through a ref parameter.
 */
using System;
using OpenTK.Mathematics;
using FPS2.Combat;
using FPS2.Engine;

namespace FPS2.Weapons;

/// <summary>One spec -- one weapon, seeded. Replayable by design.</summary>
public sealed class WeaponSpec
{
    public WeaponClass Class;
    public string Name = "";
    /// <summary>
    /// Stored so the weapon can be rebuilt with Create; the rebuild only matches if the same
    /// forceClass is passed as well.
    /// </summary>
    public int Seed;
    public float Damage;
    public float FireRate;      // rounds per second
    public float Spread;        // radians, cone half-angle
    public int MagSize;
    /// <summary>
    /// Stays 1 unless the class is Shotgun or DoubleShotgun, which draw 7 to 10 pellets.
    /// </summary>
    public int Pellets = 1;
    /// <summary>
    /// Default reach. Rifle overrides it to 200, BFG to 45 and Railgun to 220.
    /// </summary>
    public float Range = 120f;
    /// <summary>
    /// Projectile is set for Plasma, Cannon, Grenade and Missile; NoRecoil is set only for
    /// Chaingun.
    /// </summary>
    public bool Projectile, NoRecoil;
    /// <summary>
    /// SplashRadius stays 0 for Plasma and for every hitscan class, so only Cannon, Grenade and
    /// Missile get an explosion radius.
    /// </summary>
    public float ProjectileSpeed, SplashRadius;
    /// <summary>
    /// Only the BFG case assigns this (10); every other class leaves it at 0.
    /// </summary>
    public int MaxAmmo;
    /// <summary>
    /// Only Grenade and Missile set this; all other classes keep the enum's default value.
    /// </summary>
    public ProjectileKind ProjKind;
    // muzzle location in weapon-local space, for the held model + effects
    public Vector3 MuzzleLocal, AccentColor, MetalColor, ProjectileColor;
}

/// <summary>
/// Per-class switches turn one Random stream into both stats and geometry, and the same stream is
/// shared by Create and BuildMesh.
/// </summary>
public static class WeaponGenerator
{
    // per-class stat ranges -- the RNG jitters within these, no weapon is identical
    public static Weapon Create(int seed, WeaponClass? forceClass = null)
    {
        var rng = new Random(seed);
        // Next(0, 6) returns 0 to 5 inclusive, so an unforced weapon is always one of the enum's
        // first six values. A forced class skips this draw, which shifts every later value for the
        // same seed.
        var cls = forceClass ?? (WeaponClass)rng.Next(0, 6); // first six classes
        var s = new WeaponSpec { Class = cls, Seed = seed };
        // Maps one uniform draw u in [0,1) onto [a,b). For example, Range(14, 20) with u = 0.5
        // gives 17. It captures rng, so every call advances the shared stream.
        float Range(float a, float b) => a + (b - a) * rng.NextSingle();

        s.MetalColor = new Vector3(Range(0.09f, 0.16f), Range(0.09f, 0.15f), Range(0.10f, 0.17f));
        s.AccentColor = Accents[rng.Next(Accents.Length)];
        // The projectile tint follows the accent by default. The BFG and Railgun cases replace
        // both colours with fixed values.
        s.ProjectileColor = s.AccentColor;
        // Takes two draws, one for the root and one for the suffix, from 12 roots and 8 suffixes,
        // giving 96 possible names.
        s.Name = Roots[rng.Next(Roots.Length)] + " " + Suffix[rng.Next(Suffix.Length)];

        switch (cls)
        {
            case WeaponClass.Pistol:
                // Casting truncates, and Range never reaches its upper bound, so (int)Range(10,
                // 16) yields a magazine of 10 to 15.
                s.Damage = Range(14, 20); s.FireRate = Range(2.5f, 4f); s.Spread = Range(0.005f, 0.02f); s.MagSize = (int)Range(10, 16); break;
            case WeaponClass.SMG:
                s.Damage = Range(9, 13); s.FireRate = Range(9f, 14f); s.Spread = Range(0.030f, 0.06f); s.MagSize = (int)Range(28, 40); break;
            case WeaponClass.Shotgun:
                s.Damage = Range(10, 15); s.FireRate = Range(1.0f, 1.6f); s.Spread = Range(0.07f, 0.12f); s.Pellets = (int)Range(7, 11); s.MagSize = (int)Range(6, 10); break;
            case WeaponClass.DoubleShotgun:
                s.Damage = Range(20, 30); s.FireRate = Range(1.0f, 1.6f); s.Spread = Range(0.07f, 0.12f); s.Pellets = (int)Range(7, 11); s.MagSize = (int)Range(6, 10); break;
            case WeaponClass.Rifle:
                s.Damage = Range(52, 74); s.FireRate = Range(1.2f, 2.2f); s.Spread = Range(0.002f, 0.008f); s.MagSize = (int)Range(15, 25); s.Range = 200; break;
            case WeaponClass.Plasma:
                s.Damage = Range(16, 24); s.FireRate = Range(5f, 8f); s.Spread = Range(0.01f, 0.03f); s.MagSize = (int)Range(35, 55);
                s.Projectile = true; s.ProjectileSpeed = Range(40, 65); break;
            case WeaponClass.Cannon:
                s.Damage = Range(70, 110); s.FireRate = Range(0.7f, 1.1f); s.Spread = Range(0.01f, 0.02f); s.MagSize = (int)Range(4, 8);
                s.Projectile = true; s.ProjectileSpeed = Range(22, 35); s.SplashRadius = Range(3.5f, 5.5f); break;
            case WeaponClass.Grenade:
                s.Damage = Range(55, 85); s.FireRate = Range(1.0f, 1.5f); s.Spread = Range(0.01f, 0.03f); s.MagSize = (int)Range(5, 9);
                s.Projectile = true; s.ProjectileSpeed = Range(16, 24); s.SplashRadius = Range(4f, 5.5f); s.ProjKind = ProjectileKind.Grenade; break;
            case WeaponClass.Missile:
                s.Damage = Range(80, 120); s.FireRate = Range(0.8f, 1.2f); s.Spread = Range(0.004f, 0.012f); s.MagSize = (int)Range(4, 7);
                s.Projectile = true; s.ProjectileSpeed = Range(34, 46); s.SplashRadius = Range(3.5f, 4.8f); s.ProjKind = ProjectileKind.Missile; break;
            case WeaponClass.BFG:
                // Damage, fire rate and spread are fixed here, but MagSize still consumes one
                // draw, so the mesh draws that follow stay in step with the stream.
                s.Damage = 999f; s.FireRate = 0.6f; s.Spread = 0f; s.MagSize = (int)Range(3, 5); s.Range = 45; s.MaxAmmo = 10;
                s.AccentColor = new Vector3(0.4f, 1f, 0.3f); // the unholy green instrument
                s.ProjectileColor = s.AccentColor; break;
            case WeaponClass.Railgun:
                s.Damage = 999f; s.FireRate = Range(0.8f, 1.1f); s.Spread = 0f; s.MagSize = (int)Range(4, 7); s.Range = 220;
                s.AccentColor = new Vector3(0.3f, 0.85f, 1f); // railgun blue
                s.ProjectileColor = s.AccentColor; break;
            case WeaponClass.Chaingun:
                s.Damage = Range(8, 12); s.FireRate = Range(13f, 18f); s.Spread = Range(0.002f, 0.01f); s.MagSize = (int)Range(70, 120); s.NoRecoil = true;
                break;
        }

        // build the model: distinct silhouette per class, jittered per seed
        Mesh? spin = null;
        // The same rng and Range closure are passed on, so the mesh continues the stat draw
        // sequence. spin stays null unless the class is Chaingun.
        var mesh = BuildMesh(s, rng, Range, out spin);
        return new Weapon(s, mesh, spin);
    }

    // local axes: -Z is the muzzle direction, +Y up, origin at the grip.
    //
    // Pattern per class:
    //   body slab (grip + receiver) + barrels
    //   + class-specific furniture (mag, stock, rings, sights).
    private static Mesh BuildMesh(WeaponSpec spec, Random rng, Func<float, float, float> F, out Mesh? spinMesh)
    {
        // An out parameter must be assigned on every path; it stays null here for everything
        // except the chaingun branch.
        spinMesh = null;
        var mb = new MeshBuilder();
        Vector3 metal = spec.MetalColor, accent = spec.AccentColor;

        // These three size draws happen for every class, before any class scaling. For example, w
        // = 0.12 becomes 0.18 for a shotgun.
        float w = F(0.10f, 0.15f), h = F(0.12f, 0.17f), len = F(0.28f, 0.42f);
        if (spec.Class is WeaponClass.Shotgun or WeaponClass.DoubleShotgun or WeaponClass.Grenade
            or WeaponClass.Missile or WeaponClass.Chaingun)
        { w *= 1.5f; h *= 1.4f; len *= 1.1f; } // these get a beefier body
        if (spec.Class == WeaponClass.BFG) { w *= 2f; h *= 1.8f; len *= 1.2f; }

        // body slab -- the main receiver
        mb.AddBox(new Vector3(-w / 2, -h / 2, -len), new Vector3(w / 2, h / 2, 0.03f), metal);
        // accent strip along the side: color pops against the dark body
        mb.AddBox(new Vector3(-w / 2 - 0.005f, h * 0.2f, -len * 0.9f),
                  new Vector3(w / 2 + 0.005f, h * 0.35f, -0.05f), accent);

        float barLen, barR;
        // Vertical offset of the barrel axis, shared by the barrels, the muzzle furniture and
        // MuzzleLocal.
        float barC = F(-0.01f, 0.03f);
        switch (spec.Class)
        {
            case WeaponClass.Rifle:       { barLen = F(0.45f, 0.65f); barR = F(0.018f, 0.026f); } break;
            case WeaponClass.Shotgun:     { barLen = F(0.35f, 0.50f); barR = F(0.030f, 0.045f); } break;
            case WeaponClass.DoubleShotgun:{ barLen = F(0.32f, 0.46f); barR = F(0.032f, 0.046f); } break;
            case WeaponClass.Cannon:      { barLen = F(0.18f, 0.28f); barR = F(0.060f, 0.090f); } break;
            case WeaponClass.Plasma:      { barLen = F(0.12f, 0.20f); barR = F(0.050f, 0.070f); } break;
            case WeaponClass.BFG:         { barLen = F(0.16f, 0.24f); barR = F(0.110f, 0.150f); } break;
            case WeaponClass.Grenade:     { barLen = F(0.20f, 0.30f); barR = F(0.055f, 0.085f); } break;
            case WeaponClass.Missile:     { barLen = F(0.34f, 0.50f); barR = F(0.050f, 0.075f); } break;
            case WeaponClass.SMG:         { barLen = F(0.20f, 0.32f); barR = F(0.020f, 0.030f); } break;
            case WeaponClass.Railgun:     { barLen = F(0.60f, 0.80f); barR = F(0.022f, 0.032f); } break;
            case WeaponClass.Chaingun:    { barLen = F(0.36f, 0.48f); barR = F(0.050f, 0.070f); } break;
            default:                      { barLen = F(0.15f, 0.25f); barR = F(0.020f, 0.030f); } break;
        }

        // The barrel's back end sits 0.02 inside the body's front face at -len, so the two boxes
        // overlap instead of leaving a gap.
        float barZback = -len + 0.02f;
        // Barrels run toward -Z. For example, len 0.35 and barLen 0.5 give back -0.33 and front
        // -0.83.
        float barZfront = barZback - barLen;
        // Placed on the centreline, 0.01 past the barrel tip (-0.84 in the example above). Later
        // furniture such as the launcher tip does not move it.
        spec.MuzzleLocal = new Vector3(0, barC, barZfront - 0.01f);

        // barrels: single, double-tube, or the chaingun's six-pack (spinning as a set)
        if (spec.Class == WeaponClass.Chaingun)
        {
            // barZfront becomes the muzzle plane and barZback the mounting plane for the
            // six-barrel set.
            BuildChaingunBarrels(mb, ref spinMesh, barR, barC, barZfront, barZback, metal, accent);
        }
        else if (spec.Class == WeaponClass.DoubleShotgun)
        {
            // Two barrels, each 2*barR wide, sit either side of x = 0, so the pair spans 4*barR in
            // width.
            mb.AddBox(new Vector3(-2 * barR, barC - barR, barZfront),
                      new Vector3(0, barC + barR, barZback), metal);
            mb.AddBox(new Vector3(0, barC - barR, barZfront),
                      new Vector3(2 * barR, barC + barR, barZback), metal);
            // rib under the pair so they read as one
            mb.AddBox(new Vector3(-2 * barR, barC - barR, barZfront),
                      new Vector3(2 * barR, barC - barR * 0.55f, barZfront + 0.03f), accent);
        }
        else
        {
            mb.AddBox(new Vector3(-barR, barC - barR, barZfront),
                      new Vector3(barR, barC + barR, barZback), metal);
        }

        // per-class furniture on top of the barrels
        if (spec.Class is WeaponClass.DoubleShotgun or WeaponClass.Shotgun)
            mb.AddBox(new Vector3(-barR * 1.4f, barC - barR * 1.4f, barZfront),
                      new Vector3(barR * 1.4f, barC + barR * 1.4f, barZfront + 0.03f), accent); // muzzle band
        // Outer ring at 1.5*barR in a dimmed accent. The 0.8*barR core sticks out further forward
        // (-0.05 versus -0.02) so it shows in front of the ring.
        if (spec.Class == WeaponClass.BFG)
        {
            // emitter ring + inner core
            mb.AddBox(new Vector3(-barR * 1.5f, barC - barR * 1.5f, barZfront - 0.02f),
                      new Vector3(barR * 1.5f, barC + barR * 1.5f, barZfront + 0.05f), accent * 0.6f);
            mb.AddBox(new Vector3(-barR * 0.8f, barC - barR * 0.8f, barZfront - 0.05f),
                      new Vector3(barR * 0.8f, barC + barR * 0.8f, barZfront + 0.02f), accent);
        }
        if (spec.Class == WeaponClass.Railgun)
        {
            // three coil rings along the barrel: the rail's tell
            for (int k = 0; k < 3; k++)
            {
                // For k = 0, 1, 2 the rings sit at 25%, 50% and 75% of the barrel length from its
                // back end. For example, barLen 0.7 puts them 0.175, 0.35 and 0.525 ahead of
                // barZback.
                float z = barZback - barLen * (0.25f + 0.25f * k);
                mb.AddBox(new Vector3(-barR * 1.6f, barC - barR * 1.6f, z - 0.015f),
                          new Vector3(barR * 1.6f, barC + barR * 1.6f, z + 0.015f), accent);
            }
            mb.AddBox(new Vector3(-barR * 1.3f, barC - barR * 1.3f, barZfront),
                      new Vector3(barR * 1.3f, barC + barR * 1.3f, barZfront + 0.03f), accent); // muzzle cap
        }
        if (spec.Class is WeaponClass.Grenade or WeaponClass.Missile)
        {
            // launcher tip past the muzzle; longer on missile
            float rr = barR * 0.8f;
            // The tip extends past barZfront by 0.14 for a missile and 0.07 for a grenade
            // launcher, at 0.8 of the barrel radius.
            float tip = spec.Class == WeaponClass.Missile ? 0.14f : 0.07f;
            mb.AddBox(new Vector3(-rr, barC - rr, barZfront - tip),
                      new Vector3(rr, barC + rr, barZfront), accent);
        }

        // The && short-circuits, so this extra draw is consumed only by shotguns and the stream
        // for other classes is unaffected.
        if (spec.Class == WeaponClass.Shotgun && rng.Next(2) == 0)
            mb.AddBox(new Vector3(-barR, barC - barR * 2.4f, barZfront), new Vector3(barR, barC - barR * 0.4f, barZback), metal); // under-barrel tube

        // grip + magazine -- the grip is tilted back
        Matrix4 g = Matrix4.CreateRotationX(0.35f) * Matrix4.CreateTranslation(0, -h / 2 - 0.09f, 0);
        // With OpenTK's row-vector convention, the 0.35 rad tilt is applied before the
        // translation. The box therefore leans about its own centre and then moves 0.09 below the
        // body's underside.
        mb.AddTransformedBox(new Vector3(0.03f, 0.10f, 0.045f), g, metal * 1.3f);
        // The ternary evaluates only one F call, so this is exactly one draw for every class.
        float magDepth = spec.Class is WeaponClass.SMG or WeaponClass.Rifle ? F(0.14f, 0.20f) : F(0.08f, 0.12f);
        // The magazine is 0.06 long, centred at 55% of body length, and its top pokes 0.02 into
        // the body.
        mb.AddBox(new Vector3(-0.03f, -h / 2 - magDepth, -len * 0.55f - 0.03f),
                  new Vector3(0.03f, -h / 2 + 0.02f, -len * 0.55f + 0.03f), metal * 1.15f);

        // sights: rail + scope on the rifle, a small post otherwise
        if (spec.Class == WeaponClass.Rifle)
        {
            // A rail on top of the body, spanning 30% to 60% of body length.
            mb.AddBox(new Vector3(-0.02f, h / 2 + 0.02f, -len * 0.6f), new Vector3(0.02f, h / 2 + 0.06f, -len * 0.3f), metal);
            // The scope overlaps the rail by 0.01 in height and is drawn slightly darker than the
            // metal.
            mb.AddBox(new Vector3(-0.03f, h / 2 + 0.05f, -len * 0.55f), new Vector3(0.03f, h / 2 + 0.09f, -len * 0.35f), metal * 0.8f);
        }
        else
        {
            // A small accent-coloured post centred between 40% and 50% of body length.
            mb.AddBox(new Vector3(-0.01f, h / 2, -len * 0.5f), new Vector3(0.01f, h / 2 + 0.03f, -len * 0.4f), accent);
        }

        // stock on the shoulder weapons
        if (spec.Class is WeaponClass.SMG or WeaponClass.Rifle or WeaponClass.Cannon
            or WeaponClass.Grenade or WeaponClass.Missile or WeaponClass.BFG
            or WeaponClass.Railgun or WeaponClass.Chaingun)
        {
            // Starts at z = 0.03, the body's back face, and extends 0.10 to 0.20 toward +Z, behind
            // the grip origin.
            mb.AddBox(new Vector3(-0.03f, -h / 2, 0.03f),
                      new Vector3(0.03f, h / 2 - 0.02f, F(0.10f, 0.20f)), metal * 1.2f);
        }

        // Every box added above, including the furniture and excluding the spinning chaingun set,
        // ends up in this single mesh.
        return mb.Build();
    }
    // six-barrel chaingun: the six tubes and the hub form the spinning mesh.
    // The carrier collar and muzzle plate stay in the main mesh and do not spin.
    private static void BuildChaingunBarrels(MeshBuilder mb, ref Mesh? spinMesh,
        float barR, float barY, float muzzleZ, float barrelBackZ, Vector3 metal, Vector3 accent)
    {
        // A separate builder, so the tubes and hub become their own mesh that can be rotated apart
        // from the body.
        var spin = new MeshBuilder();
        // For example, barR 0.06 gives a tube ring radius of 0.0396 and a tube half-width of
        // 0.0132.
        float ringR = barR * 0.66f, tubeR = barR * 0.22f;
        // Tubes stop 0.03 behind the muzzle plane so the fixed muzzle frame can sit in front of
        // them.
        float barrelFrontZ = muzzleZ + 0.03f;
        for (int i = 0; i < 6; i++)
        {
            // Angles step by a sixth of a turn (60 degrees), placing the tubes evenly on a circle
            // around x = 0, y = barY.
            float a = i * MathF.Tau / 6f;
            float bx = MathF.Cos(a) * ringR, by = barY + MathF.Sin(a) * ringR;
            spin.AddBox(new Vector3(bx - tubeR, by - tubeR, barrelFrontZ),
                        new Vector3(bx + tubeR, by + tubeR, barrelBackZ), metal * 1.4f);
        }
        // hub so spun angle reads as rotation, and so the set reads as a unit
        spin.AddBox(new Vector3(-tubeR, barY - tubeR, muzzleZ),
                    new Vector3(tubeR, barY + tubeR, barrelBackZ), metal * 0.7f);
        // Assigning through ref hands the spinning mesh back up through BuildMesh's out parameter
        // to Create.
        spinMesh = spin.Build();

        // fixed carrier collar behind the spun barrels, so the set mounts to the body
        mb.AddBox(new Vector3(-barR, barY - barR, barrelBackZ - 0.07f),
                  new Vector3(barR, barY + barR, barrelBackZ), metal * 1.2f);
        // square muzzle frame, centered on the barrel axis
        float px = 0f;
        // The frame's outer half-size equals barR, and each side bar is 0.22*barR thick.
        float rr = barR, pt = barR * 0.22f;
        // The frame's depth, from muzzleZ + 0.01 to + 0.035, sits just in front of where the tubes
        // end (muzzleZ + 0.03).
        float pz0 = muzzleZ + 0.01f, pz1 = muzzleZ + 0.035f;
        // The top bar; the next three lines add the bottom, left and right bars to close the
        // square.
        mb.AddBox(new Vector3(px - rr, barY + rr - pt, pz0), new Vector3(px + rr, barY + rr, pz1), metal * 1.2f);
        mb.AddBox(new Vector3(px - rr, barY - rr, pz0), new Vector3(px + rr, barY - rr + pt, pz1), metal * 1.2f);
        mb.AddBox(new Vector3(px - rr, barY - rr, pz0), new Vector3(px - rr + pt, barY + rr, pz1), metal * 1.2f);
        mb.AddBox(new Vector3(px + rr - pt, barY - rr, pz0), new Vector3(px + rr, barY + rr, pz1), metal * 1.2f);
        // A thin accent strip on the top bar, starting 0.004 further forward than the frame so it
        // shows on the front face.
        mb.AddBox(new Vector3(px - rr, barY + rr - pt, pz0 - 0.004f), new Vector3(px + rr, barY + rr, pz0 + 0.002f), accent);
    }

    /// <summary>
    /// Combined with the Suffix table, 12 roots give 96 possible names.
    /// </summary>
    private static readonly string[] Roots = { "Rift", "Vortex", "Havoc", "Saber", "Wraith", "Cinder", "Talon", "Onyx", "Hydra", "Zephyr", "Grimm", "Nova" };
    private static readonly string[] Suffix = { "MK II", "X", "-9", "Prime", "R", "V3", "Custom", "Elite" };
    // dark metal + ONE loud accent
    private static readonly Vector3[] Accents = {
        new(1.0f, 0.55f, 0.1f),
        new(0.15f, 0.8f, 1.0f), new(0.9f, 0.15f, 0.3f), new(0.5f, 1.0f, 0.3f),
        new(0.8f, 0.3f, 1.0f), new(1.0f, 0.85f, 0.2f) };
}
