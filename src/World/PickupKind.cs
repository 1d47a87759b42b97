namespace FPS2.World;

/// <summary>What a pickup gives the player.</summary>
public enum PickupKind { Health, Ammo, Weapon, Invuln, SuperHealth, Quad, Invis, Armor }
