/*
 * Turns a monster's current state into a list of posed, colored boxes for drawing. Build picks a
 * tint, with a white flash while hurt, and a root matrix from yaw and position, plus tip-over and
 * sinking once dead. It then hands off to one of three builders according to the body plan. Each
 * builder chains joint matrices outward from a torso or core, and because OpenTK multiplies row
 * vectors, the leftmost factor applies first, so a part's own scale and offset come before its
 * parents' transforms. No state is kept between calls, and parts are appended to the caller's list
 * without clearing it.
 */
using System;
using System.Collections.Generic;
using OpenTK.Mathematics;

namespace FPS2.Monsters
{
    /// <summary>
    /// Builds a monster's posed, ready-to-draw cuboid parts from its current state, using
    /// hierarchical joint transforms (torso -> head/limbs) and simple procedural animation:
    /// a walk cycle blended by movement speed, an attack pose blended by the attack timer, and a
    /// collapse when dead. All shapes are boxes composed per body plan.
    /// </summary>
    public static class MonsterAnimator
    {
        /// <summary>
        /// Appends to outParts, so the caller must clear the list between frames or parts will
        /// accumulate.
        /// </summary>
        public static void Build(Monster m, List<PartDraw> outParts)
        {
            var s = m.Spec;
            // The flash blends toward white by 0.6 × HurtFlash, so HurtFlash 1 gives 60% white and
            // 0.5 gives 30%.
            Vector3 color = m.HurtFlash > 0f ? Vector3.Lerp(s.BodyColor, Vector3.One, 0.6f * m.HurtFlash) : s.BodyColor;

            // Death: tip over and sink.
            float tipAngle = m.Alive ? 0f : MathF.Min(m.DeathTime * 3f, MathF.PI / 2f);
            // Both values are capped: the tip reaches π/2 (lying flat) at DeathTime ≈ 0.52, and
            // the sink stops at 0.4 once DeathTime reaches 0.8.
            float sink = m.Alive ? 0f : MathF.Min(m.DeathTime * 0.5f, 0.4f);
            // The tip about X is applied before the yaw, so the body falls along its own facing
            // direction rather than a fixed world axis.
            Matrix4 rootXf = Matrix4.CreateRotationX(tipAngle) * Matrix4.CreateRotationY(m.Yaw)
                           * Matrix4.CreateTranslation(m.Position - Vector3.UnitY * sink);

            switch (s.Plan)
            {
                case BodyPlan.Biped: BuildBiped(m, color, rootXf, outParts); break;
                case BodyPlan.Quadruped: BuildQuadruped(m, color, rootXf, outParts); break;
                // Any plan other than Biped or Quadruped is drawn as a floater.
                default: BuildFloater(m, color, rootXf, outParts); break;
            }
        }

        /// <summary>
        /// The monster's eye color/size for the current state — an eye-charge flickers and swells
        /// before a special attack so the gaze itself warns the player.
        /// </summary>
        private static (Vector3 color, float size) EyeLook(Monster m, float baseSize)
        {
            float c = m.EyeCharge;
            // A zero or negative charge returns the spec's eye unchanged, with no flicker.
            if (c <= 0f) return (m.Spec.EyeColor, baseSize);
            // The flicker stays between 0.35 and 1, and its rate climbs from 16 at no charge to 50
            // at charge 1.
            float flicker = 0.35f + 0.65f * MathF.Abs(MathF.Sin(m.AnimTime * (16f + c * 34f)));
            // At charge 1 the color is 60% white, then scaled by 3.5 and by the flicker, so it can
            // exceed 1. The size grows by a factor of 1.85.
            return (Vector3.Lerp(m.Spec.EyeColor, Vector3.One, c * 0.6f) * (1f + c * 2.5f) * flicker,
                    baseSize * (1f + c * 0.85f));
        }

        private static void Add(List<PartDraw> outp, Vector3 fullSize, Vector3 centerLocal, Matrix4 joint, Vector3 color, float emissive = 0f)
        {
            // The box is scaled first, then moved by centerLocal inside the joint's space, then
            // carried by the joint, so an offset of -len/2 in Y makes a limb hang from its pivot.
            Matrix4 model = Matrix4.CreateScale(fullSize) * Matrix4.CreateTranslation(centerLocal) * joint;
            outp.Add(new PartDraw { Model = model, Color = color, Emissive = emissive });
        }

        private static Matrix4 Joint(float rotX, Vector3 offset, Matrix4 parent)
        {
            // The rotation happens at the child's own origin, which is then placed at offset in
            // the parent's space, so a limb pivots about its hip or shoulder.
            return Matrix4.CreateRotationX(rotX) * Matrix4.CreateTranslation(offset) * parent;
        }

        private static void BuildBiped(Monster m, Vector3 body, Matrix4 root, List<PartDraw> outp)
        {
            var s = m.Spec;
            // Swing amplitude runs from 0.2 rad when idle to 0.8 rad at Moving 1.
            float walk = MathF.Sin(m.WalkPhase) * (0.2f + m.Moving * 0.6f);
            // The bob peaks twice per stride, with a height from 0.01 when idle to 0.06 at Moving
            // 1.
            float bob = MathF.Abs(MathF.Sin(m.WalkPhase * 2f)) * 0.05f * (0.2f + m.Moving);
            float attack = m.AttackAnim;

            // The torso origin is its center, so the limbs hang from ±TorsoH/2 and the head sits
            // on top.
            Matrix4 torso = Matrix4.CreateTranslation(0f, s.StandHeight + bob, 0f) * root;
            Add(outp, new Vector3(s.TorsoW, s.TorsoH, s.TorsoD), Vector3.Zero, torso, body);

            // Head.
            Matrix4 head = Matrix4.CreateTranslation(0f, s.TorsoH * 0.5f + s.HeadSize * 0.5f, -0.02f) * torso;
            Add(outp, new Vector3(s.HeadSize), Vector3.Zero, head, body * 1.1f);
            // Eyes — glowing fiercely just before a special attack.
            float eyeX = s.HeadSize * 0.22f;
            var (eyeColor, eyeSize) = EyeLook(m, s.HeadSize * 0.18f);
            // The eyes sit on the head's -Z face, which serves as the front for every plan.
            Add(outp, new Vector3(eyeSize), new Vector3(eyeX, 0.02f, -s.HeadSize * 0.5f), head, eyeColor, 1f);
            Add(outp, new Vector3(eyeSize), new Vector3(-eyeX, 0.02f, -s.HeadSize * 0.5f), head, eyeColor, 1f);

            // Legs.
            BuildLeg(outp, s, torso, s.HipWidth, walk, body);
            // The second leg swings with the opposite sign, so the legs alternate.
            BuildLeg(outp, s, torso, -s.HipWidth, -walk, body);

            // Arms: rest hanging; attack raises and thrusts the weapon arm.
            float raise = -attack * 1.3f;
            // Each arm takes the opposite swing of the leg on its side. Full attack adds -1.3 rad
            // to both arms.
            BuildArm(outp, s, torso, s.ShoulderWidth, raise - walk, body);
            BuildArm(outp, s, torso, -s.ShoulderWidth, raise + walk, body);
        }

        private static void BuildLeg(List<PartDraw> outp, MonsterSpec s, Matrix4 torso, float xoff, float swing, Vector3 body)
        {
            float upper = s.LimbLength * 0.55f;
            // The two leg segments total 1.1 × LimbLength, while the arm segments total exactly
            // LimbLength.
            float lower = s.LimbLength * 0.55f;
            Matrix4 hip = Joint(swing, new Vector3(xoff, -s.TorsoH * 0.5f, 0f), torso);
            Add(outp, new Vector3(s.LimbThick, upper, s.LimbThick), new Vector3(0f, -upper * 0.5f, 0f), hip, body);
            // Knee bends ahead while the leg is swinging forward.
            Matrix4 knee = Joint(0.25f + MathF.Max(0f, swing) * 0.8f, new Vector3(0f, -upper, 0f), hip);
            Add(outp, new Vector3(s.LimbThick * 0.9f, lower, s.LimbThick * 0.9f), new Vector3(0f, -lower * 0.5f, 0f), knee, body * 0.9f);
            // Foot.
            Matrix4 foot = Matrix4.CreateTranslation(0f, -lower, -s.LimbThick * 0.3f) * knee;
            // The foot is flattened and lengthened along Z, and shifted slightly forward from the
            // shin end.
            Add(outp, new Vector3(s.LimbThick, s.LimbThick * 0.5f, s.LimbThick * 1.8f), Vector3.Zero, foot, body * 0.8f);
        }

        private static void BuildArm(List<PartDraw> outp, MonsterSpec s, Matrix4 torso, float xoff, float pitch, Vector3 body)
        {
            float upper = s.LimbLength * 0.5f;
            float lower = s.LimbLength * 0.5f;
            Matrix4 shoulder = Joint(pitch, new Vector3(xoff, s.TorsoH * 0.3f, 0f), torso);
            Add(outp, new Vector3(s.LimbThick * 0.9f, upper, s.LimbThick * 0.9f), new Vector3(0f, -upper * 0.5f, 0f), shoulder, body);
            // The elbow holds a fixed 0.4 rad bend and does not animate.
            Matrix4 elbow = Joint(0.4f, new Vector3(0f, -upper, 0f), shoulder);
            Add(outp, new Vector3(s.LimbThick * 0.8f, lower, s.LimbThick * 0.8f), new Vector3(0f, -lower * 0.5f, 0f), elbow, body * 0.9f);
            // Weapon-hand nub, accented.
            Matrix4 hand = Matrix4.CreateTranslation(0f, -lower, 0f) * elbow;
            // The nub is pushed one LimbThick forward and drawn in the accent color with slight
            // emissive.
            Add(outp, new Vector3(s.LimbThick, s.LimbThick, s.LimbThick * 1.4f), new Vector3(0f, 0f, -s.LimbThick), hand, s.AccentColor, 0.3f);
        }

        private static void BuildQuadruped(Monster m, Vector3 body, Matrix4 root, List<PartDraw> outp)
        {
            var s = m.Spec;
            // Gallop amplitude spans 0.15 rad when idle to 0.85 rad at Moving 1.
            float gallop = MathF.Sin(m.WalkPhase) * (0.15f + m.Moving * 0.7f);

            Matrix4 torso = Matrix4.CreateTranslation(0f, s.StandHeight, 0f) * root;
            Add(outp, new Vector3(s.TorsoW, s.TorsoH, s.TorsoD), Vector3.Zero, torso, body);

            // Head at the front of the body, raised and lunging on attack.
            Matrix4 neck = Joint(-m.AttackAnim * 0.5f, new Vector3(0f, -s.TorsoH * 0.1f, -s.TorsoD * 0.5f), torso);
            // The head is pushed forward by half its size, so its back face meets the neck pivot
            // at the torso's front.
            Matrix4 head = Matrix4.CreateTranslation(0f, 0f, -s.HeadSize * 0.5f) * neck;
            Add(outp, new Vector3(s.HeadSize, s.HeadSize * 0.85f, s.HeadSize * 1.2f), Vector3.Zero, head, body * 1.1f);
            float eyeX = s.HeadSize * 0.25f;
            Add(outp, new Vector3(s.HeadSize * 0.16f), new Vector3(eyeX, s.HeadSize * 0.15f, -s.HeadSize * 0.6f), head, s.EyeColor, 1f);
            Add(outp, new Vector3(s.HeadSize * 0.16f), new Vector3(-eyeX, s.HeadSize * 0.15f, -s.HeadSize * 0.6f), head, s.EyeColor, 1f);

            // Four legs at the corners, alternating swing (diagonal pairs in phase).
            float fore = s.TorsoD * 0.35f, side = s.TorsoW * 0.5f;
            // The front-right and back-left legs share +gallop while the other diagonal uses
            // -gallop.
            BuildQuadLeg(outp, s, torso, side, -fore, gallop, body);
            BuildQuadLeg(outp, s, torso, -side, -fore, -gallop, body);
            BuildQuadLeg(outp, s, torso, side, fore, -gallop, body);
            BuildQuadLeg(outp, s, torso, -side, fore, gallop, body);

            // A tail thrusting up behind.
            Matrix4 tail = Joint(0.4f + gallop * 0.3f, new Vector3(0f, s.TorsoH * 0.2f, s.TorsoD * 0.5f), torso);
            // The tail box is centered 0.3 × TorsoD past its pivot, so it trails behind the body,
            // tilted up by 0.4 rad plus a little gallop.
            Add(outp, new Vector3(s.LimbThick, s.LimbThick, s.TorsoD * 0.6f), new Vector3(0f, 0f, s.TorsoD * 0.3f), tail, body * 0.9f);
        }

        private static void BuildQuadLeg(List<PartDraw> outp, MonsterSpec s, Matrix4 torso, float xoff, float zoff, float swing, Vector3 body)
        {
            Matrix4 leg = Joint(swing, new Vector3(xoff, -s.TorsoH * 0.4f, zoff), torso);
            // Leg length is StandHeight minus 0.05, measured from a hip placed 0.4 × TorsoH below
            // the torso center.
            float len = s.StandHeight - 0.05f;
            Add(outp, new Vector3(s.LimbThick, len, s.LimbThick), new Vector3(0f, -len * 0.5f, 0f), leg, body * 0.95f);
        }

        private static void BuildFloater(Monster m, Vector3 body, Matrix4 root, List<PartDraw> outp)
        {
            var s = m.Spec;
            // The hover oscillates ±0.12 around StandHeight.
            float hover = MathF.Sin(m.AnimTime * 2f) * 0.12f;

            // The core spins about its own Y axis before it is lifted, so the eye and spikes built
            // on it turn with it.
            Matrix4 core = Matrix4.CreateRotationY(m.AnimTime * 0.6f) * Matrix4.CreateTranslation(0f, s.StandHeight + hover, 0f) * root;
            Add(outp, new Vector3(s.TorsoW, s.TorsoH, s.TorsoD), Vector3.Zero, core, body);

            // The eye glows hard against its frame, swelling and brightening with an eye-charge.
            float pulse = 0.6f + 0.4f * MathF.Sin(m.AnimTime * 5f) + m.AttackAnim;
            var (eyeColor, eyeSize) = EyeLook(m, s.HeadSize);
            // The pulse runs from 0.2 to 1.0, raised further by AttackAnim, and multiplies the
            // charged eye color.
            Add(outp, new Vector3(eyeSize), new Vector3(0f, 0f, -s.TorsoD * 0.55f), core, eyeColor * pulse, 1f);

            // Orbiting feeler spikes.
            int spikes = 4;
            for (int i = 0; i < spikes; i++)
            {
                // The four spikes sit 90° apart and orbit together at 1.5 rad per unit of
                // AnimTime.
                float ang = m.AnimTime * 1.5f + i * MathF.PI * 2f / spikes;
                float rad = s.TorsoW * 0.7f;
                Matrix4 spin = Matrix4.CreateRotationZ(ang) *
                               Matrix4.CreateTranslation(MathF.Cos(ang) * rad, MathF.Sin(ang) * rad, 0f) * core;
                // Rotating each spike by its own orbit angle keeps its long Y axis tangent to the
                // circle. For example, at angle 0 it sits on +X and points along Y.
                Add(outp, new Vector3(s.LimbThick, s.LimbLength, s.LimbThick), Vector3.Zero, spin, s.AccentColor, 0.4f);
            }
        }
    }
}
