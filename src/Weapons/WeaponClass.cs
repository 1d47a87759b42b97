/*
 * Twelve weapon identifiers; implicit values run Pistol 0 to DoubleShotgun 11.
 */
namespace FPS2.Weapons;

/// <summary>Numeric weapon identifier.</summary>
public enum WeaponClass
{
    Pistol, SMG, Shotgun, Rifle,
    Plasma, Cannon, Grenade, Missile, BFG,
    Railgun, Chaingun, DoubleShotgun,
}
