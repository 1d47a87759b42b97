namespace FPS2.World;

/// <summary>Grid cell: walkable floor or an outer wall.</summary>
public enum Tile : byte { Solid, Floor }
