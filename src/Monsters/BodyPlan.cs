namespace FPS2.Monsters;

/// <summary>Which part-graph skeleton a monster uses.</summary>
public enum BodyPlan { Biped, Quadruped, Floater }
