using System;
using System.Linq;
using OpenTK.Mathematics;
using FPS2.Monsters;

namespace FPS2.World;

/// <summary>
/// A door in a wall between two tiles. A negative <see cref="KeyId"/> marks
/// a keyless door.
/// </summary>
public sealed class Door
{
    /// <summary>
    /// Tile coordinates of the door; the world position is derived from these elsewhere.
    /// </summary>
    public int TileX, TileZ;
    public int KeyId;                 // -1 keyless
    public Vector3 Color;
    public bool AlongX;               // wall runs along X
    /// <summary>
    /// Open fraction, with 0 closed; movement is blocked until it reaches 0.85.
    /// </summary>
    public float Open;
    public bool Opening;
    /// <summary>Leads to a secret room.</summary>
    public bool Secret;

    /// <summary>
    /// Any negative KeyId counts as keyless, not only -1.
    /// </summary>
    public bool Keyless => KeyId < 0;
    /// <summary>Whether it stops movement: until it is 85% open.</summary>
    public bool IsBlocking => Open < 0.85f;
}

public sealed class Pickup
{
    public Vector3 Position;
    public PickupKind Kind;
    public float Amount;
    public bool Taken;
    public float Bob;
    /// <summary>
    /// Only meaningful for the Weapon kind; the save test expects slots 1..8 to appear once each
    /// per level.
    /// </summary>
    public int WeaponSlot;   // for Weapon kind: the weapon it holds
    public int Tier;         // the weapon tier it holds
}

/// <summary>A key lying in the level.</summary>
public sealed class KeyPickup
{
    public Vector3 Position;
    public int KeyId;
    public Vector3 Color;
    public bool Taken;
    public float Bob;
}

/// <summary>
/// A lift between two floor heights. Pos is how far along it travels:
/// 0 is at Y0 and 1 at Y1.
/// </summary>
public sealed class Elevator
{
    /// <summary>The tile holding the car.</summary>
    public int TileX, TileZ;
    /// <summary>
    /// A pair of tile coordinates whose role the shown code does not set.
    /// </summary>
    public int RoomLX, RoomLZ;
    public int FarLX, FarLZ;
    public float Y0, Y1;         // floor height of each deck
    public float Pos;            // 0 .. 1
    /// <summary>
    /// Pos is expected to move toward this value, which is also in the 0..1 range.
    /// </summary>
    public float Target;
    public bool PlayerWasOn;

    /// <summary>
    /// Y0 may be above or below Y1, so these give the true bounds.
    /// </summary>
    public float MinY => MathF.Min(Y0, Y1);
    public float MaxY => MathF.Max(Y0, Y1);
    /// <summary>
    /// Linear interpolation: with Y0 = 0, Y1 = 4 and Pos = 0.25, the car sits at height 1.
    /// </summary>
    public float CurrentY => Y0 + (Y1 - Y0) * Pos;
}
