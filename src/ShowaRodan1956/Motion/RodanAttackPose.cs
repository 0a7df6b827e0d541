/*
 * Layers procedural attack poses onto the rig bones. Callers set the public state fields, then
 * call ApplyGale and Apply. These either nudge bones additively with Delta or slerp them toward
 * rest-relative targets with Set. Every rotation is conjugated by the bone's basis quaternion, so
 * angles are given in one shared model frame. The constructor resolves the wing chains into
 * galeJoints, so the wing loops use indices instead of name lookups. Inside Apply the order of
 * steps matters: later Set calls slerp from whatever earlier steps left, and WorldPitch reads the
 * transforms those steps have just written.
 */
using System.Collections.Generic;
using ShowaRodan1956.Rigging;
using UnityEngine;

namespace ShowaRodan1956.Motion {
    public sealed class RodanAttackPose {
        public const float GaleBeat = 1.50f;
        public const float GaleDownstroke = 0.69f;
        private static readonly string[] Sides = new[] { "L", "R" };
        private static readonly string[] WingNames = { "WingRoot", "WingUpper", "WingForearm", "WingMain", "WingTip" };
        /// <summary>
        /// Share of the accumulated wing flap that each membrane A joint rolls back, from root to
        /// tip. The tip gets 0, so its membrane keeps only the fixed pitch.
        /// </summary>
        private static readonly float[] Counters = { 1.15f, 0.85f, 0.50f, 0.25f, 0.0f };
        private static readonly string[] WingSuffixes = { "01", "02", "03", "04", "05" };
        /// <summary>
        /// Fixed per-segment sweep and flap angles in degrees, in WingNames order, used only by
        /// Streamline.
        /// </summary>
        private static readonly float[] SweepAngles = { 21.0f, 5.0f, 10.0f, 7.0f, 3.0f };
        private static readonly float[] TuckFlaps = { -6.0f, 2.0f, -2.0f, 3.0f, -2.0f };
        private readonly RodanLoadedRig rig;
        private readonly Quaternion[] basis;
        private readonly Dictionary<string, int> ids;
        /// <summary>
        /// Three slots per wing segment at (side * 5 + segment) * 3, holding the wing bone, then
        /// its membrane A and membrane B joints. Two sides × five segments × three gives 30
        /// entries.
        /// </summary>
        private readonly int[] galeJoints = new int[10 * 3];
        public RodanAttackKind Kind;
        public float Age;
        public float AimPitch;
        public bool Ground;
        public float GaleWeight, GaleTime;
        public bool GaleOnGround;
        public float HeatwaveWeight, HeatwavePitch;
        internal float SonicTuck;

        /// <summary>
        /// For side L and segment 0 this looks up "WingRoot.L", "Membrane_01_A.L" and
        /// "Membrane_01_B.L". Any name missing from the dictionary throws, so all 30 bones must be
        /// present.
        /// </summary>
        public RodanAttackPose(RodanLoadedRig a, Quaternion[] rest, Dictionary<string, int> names) {
            rig = a; basis = rest; ids = names;
            for (int s = 0; s < Sides.Length; s++) {
                for (int k = 0; k < WingNames.Length; k++) {
                    string sx = "." + Sides[s];
                    int i = (s * 5 + k) * 3;
                    galeJoints[i] = ids[WingNames[k] + sx];
                    galeJoints[i + 1] = ids["Membrane_" + WingSuffixes[k] + "_A" + sx];
                    galeJoints[i + 2] = ids["Membrane_" + WingSuffixes[k] + "_B" + sx];
                }
            }
        }

        /// <summary>
        /// Attack length in seconds; any kind not listed yields 0.
        /// </summary>
        public static float Duration(RodanAttackKind kind) {
            return kind == RodanAttackKind.Wing ? 2.80f
                : kind == RodanAttackKind.Claw ? 4.20f
                : kind == RodanAttackKind.Beak ? 3.20f
                : kind == RodanAttackKind.Flyby ? 5.0f : 0.0f;
        }
        /// <summary>
        /// Both windows are inclusive at each end. Wing and Beak never report contact.
        /// </summary>
        public static bool Contact(RodanAttackKind kind, float age) {
            return (kind == RodanAttackKind.Claw && age >= 1.12f && age <= 2.72f)
                || (kind == RodanAttackKind.Flyby && age >= 0.65f && age <= 4.35f);
        }
        /// <summary>
        /// Quintic smootherstep (6x⁵ − 15x⁴ + 10x³) of t, mapped from [a, b] and clamped. It is 0
        /// before a and 1 after b, with zero slope at both ends.
        /// </summary>
        private static float Smooth(float a, float b, float t) {
            float x = Mathf.Clamp01((t - a) / (b - a));
            return x * x * x * (10.0f + x * (-15.0f + x * 6.0f));
        }
        /// <summary>
        /// Rises 0→1 over [a, b] and falls back over [c, d]. For example, Pulse(t, 0.25, 1.25,
        /// 2.40, 3.90) is 1 from 1.25 to 2.40 and is 0 past 3.90.
        /// </summary>
        private static float Pulse(float t, float a, float b, float c, float d) {
            return Smooth(a, b, t) * (1.0f - Smooth(c, d, t));
        }
        /// <summary>
        /// Post-multiplies the current local rotation, so repeated calls on one bone stack rather
        /// than replace each other.
        /// </summary>
        private void Delta(string name, float pitch) {
            int i = ids[name];
            rig.Bones[i].localRotation *= Quaternion.Inverse(basis[i])
                * Quaternion.AngleAxis(pitch, Vector3.right) * basis[i];
        }
        private void Set(string name, Quaternion model, float blend) {
            Set(ids[name], model, blend);
        }
        /// <summary>
        /// Target is the rest rotation plus the model-frame offset. Blend 1 replaces the current
        /// pose outright; 0 leaves it untouched.
        /// </summary>
        private void Set(int i, Quaternion model, float blend) {
            Quaternion full = rig.Rest[i].rotation * Quaternion.Inverse(basis[i]) * model * basis[i];
            rig.Bones[i].localRotation = Quaternion.Slerp(rig.Bones[i].localRotation, full, blend);
        }
        /// <summary>
        /// Pitch in degrees of the bone's model up axis, expressed in Root's model frame via
        /// atan2(z, y). Up along Root's Y gives 0; up along Root's Z gives 90.
        /// </summary>
        private float WorldPitch(string name) {
            int i = ids[name];
            int rootId = ids["Root"];
            Quaternion rootModel = rig.Bones[rootId].rotation * Quaternion.Inverse(basis[rootId]);
            Vector3 local = Quaternion.Inverse(rootModel) * (rig.Bones[i].rotation * (Quaternion.Inverse(basis[i]) * Vector3.up));
            return Mathf.Atan2(local.z, local.y) * Mathf.Rad2Deg;
        }
        /// <summary>
        /// One cycle of GaleBeat seconds: rises 0→1 by 0.53 s, swings 1→−1 until 0.82 s, then
        /// returns to 0 by 1.5 s. At 0.675 s the swing is halfway and gives 0. Non-positive time
        /// returns 0, so the lagged samples stay still until their delay has passed.
        /// </summary>
        private static float GaleStroke(float time) {
            if (time <= 0.0f) return 0.0f;
            float a = Mathf.Repeat(time, GaleBeat);
            if (a < 0.53f) return Smooth(0.0f, 0.53f, a);
            if (a < 0.82f) return Mathf.Lerp(1.0f, -1.0f, Smooth(0.53f, 0.82f, a));
            return -1.0f + Smooth(0.82f, GaleBeat, a);
        }
        public void ApplyGale() {
            if (GaleWeight <= 0.0f) return;
            float j = GaleStroke(GaleTime);
            // p and r sample the stroke 0.075 s and 0.13 s behind j, so the outer segments trail
            // the root.
            float p = GaleStroke(GaleTime - 0.075f);
            float r = GaleStroke(GaleTime - 0.13f);
            // Upstroke gain is 18. Downstroke gain is 23 in the air but 11 on the ground, so j =
            // −1 gives −19 airborne versus −7 grounded, and j = 1 gives 22.
            float arc = 4.0f + j * (j > 0.0f ? 18 : GaleOnGround ? 11 : 23);
            // Only the downstroke (j < 0) compresses the torso, pitching spine and chest one way
            // and neck, head and tail the other.
            float compression = Mathf.Max(0.0f, -j) * GaleWeight;
            Delta("Spine_01", 2.2f * compression);
            Delta("Chest", 3.1f * compression);
            Delta("Neck_01", -2.0f * compression);
            Delta("Head", -1.6f * compression);
            Delta("Tail_01", -3.0f * compression);
            for (int s = 0; s < Sides.Length; s++) {
                // The left side uses −1 so both wings mirror the same angles.
                float sign = s == 0 ? -1.0f : 1.0f;
                float sum = 0.0f;
                for (int k = 0; k < WingNames.Length; k++) {
                    float step = k == 1 ? p * 4.0f : k == 4 ? r * 3.3f
                        : k == 2 ? r * 2.1f : k == 0 ? arc : r;
                    float sweep = k == 2 ? 4.0f : k == 1 ? 1.0f
                        : k == 0 ? -2.0f : 2.0f;
                    int i = (s * 5 + k) * 3;
                    Set(galeJoints[i], Quaternion.AngleAxis(sign * step, Vector3.forward)
                        * Quaternion.AngleAxis(sign * sweep, Vector3.up), GaleWeight);
                    // Running sum of the flap from the root down to this segment; membrane A rolls
                    // back Counters[k] of it.
                    sum += step;
                    Set(galeJoints[i + 1], Quaternion.AngleAxis(-1.2f, Vector3.right)
                        * Quaternion.AngleAxis(-sign * sum * Counters[k], Vector3.forward), GaleWeight);
                    Set(galeJoints[i + 2], Quaternion.AngleAxis(-2.5f - r * 1.25f, Vector3.right), GaleWeight);
                }
            }
        }
        public void Apply() {
            if (HeatwaveWeight > 0.0f) {
                // Clamped to −50..36 and negated, then split 0.23/0.32/0.45, which adds up to the
                // whole angle. A pitch of 40 at full weight clamps to 36 and gives −8.28, −11.52
                // and −16.2.
                float pitch = -Mathf.Clamp(HeatwavePitch, -50.0f, 36.0f) * HeatwaveWeight;
                Delta("Chest", 2.5f * HeatwaveWeight);
                Delta("Neck_01", pitch * 0.23f);
                Delta("Neck_02", pitch * 0.32f);
                Delta("Head", pitch * 0.45f);
                Delta("Jaw", 24.0f * HeatwaveWeight);
            }
            if (SonicTuck > 0.0f)
                Streamline(SonicTuck, false);
            if (Kind == RodanAttackKind.Claw) {
                float ready = Pulse(Age, 0.25f, 1.25f, 2.40f, 3.90f);
                // strike peaks from 1.55 to 2.32 s, inside the Claw contact window, while ready
                // brackets the whole swing.
                float strike = Pulse(Age, 0.87f, 1.55f, 2.32f, 3.16f);
                Delta("Spine_01", -4.0f * ready);
                Delta("Chest", -3.0f * ready);
                foreach (string sx in Sides) {
                    // Each segment subtracts its parent's current WorldPitch, which holds the
                    // target angle against Root. That is why thigh, shin and foot are set in this
                    // order: each read sees the segment above already moved.
                    Set("Thigh." + sx, Quaternion.AngleAxis(-12.0f - WorldPitch("Pelvis"), Vector3.right), ready);
                    Set("Shin." + sx, Quaternion.AngleAxis(18.0f + 16.0f * strike
                        - WorldPitch("Thigh." + sx), Vector3.right), ready);
                    Set("Foot." + sx, Quaternion.AngleAxis(15.0f + 18.0f * strike
                        - WorldPitch("Shin." + sx), Vector3.right), ready);
                    for (int j = 1; j <= 3; j++) {
                        // "D2" yields toe indices 01, 02 and 03.
                        string fx = j.ToString("D2") + "." + sx;
                        Delta("Toe_" + fx, -14.0f * ready - 49.0f * strike);
                        Delta("ToeClaw_" + fx, -19.0f * strike);
                    }
                }
            } else if (Kind == RodanAttackKind.Flyby) {
                // With Ground set, Streamline also turns the feet, and the landing carriage below
                // then slerps the legs again from that result.
                Streamline(Pulse(Age, 0.08f, 0.64f, 3.28f, 4.92f), Ground);
                if (Ground) {
                    float landingCarriage = Pulse(Age, 0.47f, 1.24f, 3.25f, 4.45f);
                    foreach (string sx in Sides) {
                        string leg = "." + sx;
                        Set("Thigh" + leg, Quaternion.AngleAxis(-12.0f - WorldPitch("Pelvis"),
                            Vector3.right), landingCarriage);
                        Set("Shin" + leg, Quaternion.AngleAxis(18.0f - WorldPitch("Thigh" + leg),
                            Vector3.right), landingCarriage);
                        Set("Foot" + leg, Quaternion.AngleAxis(15.0f - WorldPitch("Shin" + leg),
                            Vector3.right), landingCarriage);
                    }
                }
            }
        }
        /// <summary>
        /// Holds a fixed wing tuck from the TuckFlaps and SweepAngles tables, using the same joint
        /// layout and membrane roll-back as ApplyGale.
        /// </summary>
        private void Streamline(float weight, bool ground) {
            if (weight <= 0.0f) return;
            Delta("Spine_01", 4.0f * weight);
            Delta("Chest", 3.0f * weight);
            Delta("Tail_01", 6.0f * weight);
            for (int s = 0; s < Sides.Length; s++) {
                float sign = s == 0 ? -1.0f : 1.0f;
                float sum = 0.0f;
                string leg = "." + Sides[s];
                for (int k = 0; k < WingNames.Length; k++) {
                    float fold = TuckFlaps[k];
                    int i = (s * 5 + k) * 3;
                    Set(galeJoints[i], Quaternion.AngleAxis(sign * fold, Vector3.forward)
                        * Quaternion.AngleAxis(sign * SweepAngles[k], Vector3.up), weight);
                    // Running sums of TuckFlaps are −6, −4, −6, −3 and −5. The right root membrane
                    // A therefore turns by 6 × 1.15 = 6.9 degrees.
                    sum += fold;
                    Set(galeJoints[i + 1], Quaternion.AngleAxis(-1.4f, Vector3.right)
                        * Quaternion.AngleAxis(-sign * sum * Counters[k], Vector3.forward), weight);
                    Set(galeJoints[i + 2], Quaternion.AngleAxis(-3.6f, Vector3.right), weight);
                }
                // Grounded, only the foot is set, at 65% of the weight. Airborne, thigh and shin
                // fold up additively.
                if (ground) Set("Foot" + leg, Quaternion.AngleAxis(26.0f - WorldPitch("Shin" + leg),
                    Vector3.right), weight * 0.65f);
                else {
                    Delta("Thigh" + leg, 16.0f * weight);
                    Delta("Shin" + leg, 17.0f * weight);
                }
            }
        }
    }
}
