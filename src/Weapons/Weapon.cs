/*
 * Holds one weapon's ammo, fire cooldown and view-model animation state. The constructor fills the
 * magazine and a reserve of five magazines, then trims both to the weapon's total cap. Update is
 * called every frame to decay the cooldown, recoil, muzzle-flash and spin timers and to advance
 * the bob phase. OnFired resets those timers to full and spends a round, and ViewModelMatrix reads
 * the recoil and bob phase to place the model relative to the camera.
 */
using FPS2.Engine;
using OpenTK.Mathematics;

namespace FPS2.Weapons;

public sealed class Weapon : IDisposable
{
    public readonly WeaponSpec Spec;
    public readonly Mesh Mesh;
    public readonly Mesh? SpinMesh;
    public int Ammo;
    public int Reserve;
    float _cooldown;
    float _recoil;
    float _bobPhase;
    float _muzzleFlash;
    float _spin;

    public Weapon(WeaponSpec spec, Mesh mesh, Mesh? spinMesh = null)
    {
        Spec = spec; Mesh = mesh; SpinMesh = spinMesh;
        Ammo = spec.MagSize;
        // For example, MagSize 30 gives a reserve of 150 before ClampAmmo trims it.
        Reserve = spec.MagSize * 5;
        ClampAmmo();
    }

    /// <summary>
    /// Enforce per-weapon total-ammo cap (carried + reserve).
    /// </summary>
    public void ClampAmmo()
    {
        // A MaxAmmo of zero or less means no cap. Otherwise the magazine is trimmed first and the
        // reserve gets what is left: MaxAmmo 100 and Ammo 30 leave room for 70, so a reserve of
        // 150 drops to 70.
        if (Spec.MaxAmmo <= 0) return;
        if (Ammo > Spec.MaxAmmo) Ammo = Spec.MaxAmmo;
        int room = Spec.MaxAmmo - Ammo;
        if (Reserve > room) Reserve = room;
    }

    // Barrel rotation angle (radians), advanced while the barrel spins.
    public float BarrelAngle;

    public float MuzzleFlash => _muzzleFlash;
    public bool CanFire => _cooldown <= 0 && Ammo > 0;

    public bool Reload() // true if actually filled
    {
        int need = Spec.MagSize - Ammo;
        int take = Math.Min(need, Reserve);
        // Returns false when the magazine is already full, the reserve is empty, or Ammo exceeds
        // MagSize (need is negative).
        if (take <= 0) return false;
        Ammo += take;
        Reserve -= take;
        return true;
    }

    public void Update(float dt, float moveSpeed01)
    {
        // Each timer is floored at zero. Recoil falls from 1 to 0 in about 1/6 s, and the flash in
        // about 1/12 s.
        _cooldown = MathF.Max(0, _cooldown - dt);
        _recoil = MathF.Max(0, _recoil - dt * 6f);
        _muzzleFlash = MathF.Max(0, _muzzleFlash - dt * 12f);
        // The bob speed runs from 6 rad/s when still to 14 rad/s at full movement speed.
        _bobPhase += dt * (6f + moveSpeed01 * 8f);
        if (SpinMesh != null)
        {
            _spin = MathF.Max(0, _spin - dt * 1.6f);   // ~0.6s spin-down after stop-firing
            BarrelAngle += _spin * 30f * dt;            // ~30 rad/s at full spin
        }
    }

    public void OnFired()
    {
        // FireRate is in shots per second, so a FireRate of 10 gives a 0.1 s cooldown.
        _cooldown = 1f / Spec.FireRate;
        if (!Spec.NoRecoil) _recoil = 1f;
        _muzzleFlash = 1f;
        _spin = 1f; // reset spin-down timer; weapon keeps rotating while held
        Ammo--;
    }

    /// <summary>View-model local transform relative to camera.</summary>
    public Matrix4 ViewModelMatrix(float moveSpeed01)
    {
        // The bob amplitude grows from 0.0036 when still to 0.0156 at full speed. The vertical bob
        // uses the absolute value of a double-frequency sine, so it only ever dips downward.
        float bob = MathF.Sin(_bobPhase) * 0.012f * (0.3f + moveSpeed01);
        float bobY = MathF.Abs(MathF.Sin(_bobPhase * 2f)) * -0.012f * (0.3f + moveSpeed01);
        // At full recoil the model moves 0.1 toward the camera and pitches up by an extra 0.28
        // rad.
        var pos = new Vector3(0.28f + bob, -0.30f + bobY, -0.62f + _recoil * 0.1f);
        var rot = Matrix4.CreateRotationX(-0.04f - _recoil * 0.28f) * Matrix4.CreateRotationY(0.05f);
        return rot * Matrix4.CreateTranslation(pos);
    }

    /// <summary>
    /// The weapon owns both meshes and releases them here.
    /// </summary>
    public void Dispose() { Mesh.Dispose(); SpinMesh?.Dispose(); }
}
