/*
 * Loads and drives the animation and combat data for the Anguirus unit. A binary motion file
 * becomes an animation bank of per-frame bone poses and blend-shape weights. An embedded attack
 * resource becomes attack profiles plus balance numbers. A player samples the bank onto a rig's
 * bone transforms and skinned meshes. The bank must be loaded against the rig's bone name list
 * before a player or attack profiles are built, because profiles look clips up by name and the
 * player resolves each shape track against the rig's renderers. The loaders check values as they
 * read and throw InvalidDataException, so a malformed asset fails at load time rather than during
 * play.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;

namespace ShowaAnguirus1955
{
    /// <summary>
    /// Damage target that forwards every hit it receives to its owning unit's health handler.
    /// </summary>
    public sealed class AnguirusDamageRelay : Damagable
    {
        public Unit Owner;

        public override void TakeDamage(float amount, Vector3 direction, Unit source, DamageType type)
        {
            // Hits are dropped when no owner is set or the owner is already dead, so a dying unit
            // is not damaged twice through this relay.
            if (Owner != null && !Owner.dead && !Owner.data.Dead) Owner.data.healthHandler.TakeDamage(amount, direction, source, type);
        }
    }

    /// <summary>
    /// One sampled clip whose pose and shape data are flattened frame-major so that a single
    /// frame's values sit next to each other.
    /// </summary>
    public sealed class AnguirusClip
    {
        public readonly string Name;
        public readonly float Duration;
        public readonly bool Loop;
        public readonly int Frames;
        /// <summary>
        /// Index for bone b at frame f is f * bones + b; Rotations uses the same layout.
        /// </summary>
        internal readonly Vector3[] Positions;
        internal readonly Quaternion[] Rotations;
        /// <summary>
        /// Index for shape track s at frame f is f * shapeTracks + s; values are stored already
        /// scaled to 0–100.
        /// </summary>
        internal readonly float[] Shapes;
        internal AnguirusClip(string name, float duration, bool loop, int frames, int bones, int shapeTracks)
        { Name = name; Duration = duration; Loop = loop; Frames = frames; Positions = new Vector3[bones * frames]; Rotations = new Quaternion[bones * frames]; Shapes = new float[shapeTracks * frames]; }
    }

    public sealed class AnguirusAnimationBank
    {
        /// <summary>
        /// Pairs a renderer name with a blend-shape name on that renderer's mesh; the player
        /// resolves both when it is built.
        /// </summary>
        public sealed class Track { public readonly string Mesh; public readonly string Shape; internal Track(string mesh, string shape) { Mesh = mesh; Shape = shape; } }
        private readonly Dictionary<string, AnguirusClip> byName = new Dictionary<string, AnguirusClip>(StringComparer.Ordinal);
        public Track[] Tracks { get; private set; }
        public AnguirusClip[] Clips { get; private set; }
        /// <summary>
        /// Throws KeyNotFoundException for an unknown clip name instead of returning null.
        /// </summary>
        public AnguirusClip Clip(string name) { return byName[name]; }

        /// <summary>
        /// Reads the motion file in a fixed order: header, bone count, track and clip counts, bone
        /// names, track names, then each clip's frames.
        /// </summary>
        internal static AnguirusAnimationBank Load(string file, string[] bones)
        {
            AnguirusAnimationBank bank = new AnguirusAnimationBank();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                // The bone count and, on the next lines, the bone order must match the rig
                // exactly, because poses are stored by bone index with no names per frame.
                AssetReader.Header(reader, "ANGANM01"); if (reader.ReadInt32() != bones.Length) throw new InvalidDataException("Anguirus motion and rig bone counts differ");
                int trackCount = AssetReader.Count(reader, 0, 40), clipCount = AssetReader.Count(reader, 1, 128);
                foreach (string bone in bones) if (AssetReader.Name(reader) != bone) throw new InvalidDataException("Anguirus motion and rig bone order differs");
                bank.Tracks = new Track[trackCount]; for (int i = 0; i < trackCount; i++) bank.Tracks[i] = new Track(AssetReader.Name(reader), AssetReader.Name(reader));
                bank.Clips = new AnguirusClip[clipCount]; for (int clipIndex = 0; clipIndex < clipCount; clipIndex++)
                {
                    string name = AssetReader.Name(reader); float duration = reader.ReadSingle(); bool loop = AssetReader.Count(reader, 0, 1) == 1;
                    // Clips are sampled at 60 frames per second, so duration must equal (frames −
                    // 1) / 60; for example 61 frames must give 1.0 s within 0.0002. The IsNaN test
                    // is there because NaN fails every comparison and would otherwise slip past.
                    int frames = AssetReader.Count(reader, 2, 4096); if (float.IsNaN(duration) || Mathf.Abs(duration - (frames - 1) / 60f) > 0.0002f) throw new InvalidDataException("Anguirus clip duration mismatch: " + name);
                    AnguirusClip clip = bank.Clips[clipIndex] = new AnguirusClip(name, duration, loop, frames, bones.Length, trackCount);
                    for (int frame = 0; frame < frames; frame++)
                    {
                        for (int bone = 0; bone < bones.Length; bone++) { int k = frame * bones.Length + bone; clip.Positions[k] = AssetReader.Position(reader); clip.Rotations[k] = AssetReader.Rotation(reader); }
                        // Weights are read as fractions and rejected outside −0.001…1.001, which
                        // allows for rounding. They are then multiplied by 100 to match Unity's
                        // blend-shape weight range, so 0.5 is stored as 50.
                        for (int track = 0; track < trackCount; track++) { float value = reader.ReadSingle(); if (float.IsNaN(value) || value < -0.001f || value > 1.001f) throw new InvalidDataException("Invalid Anguirus blend-shape weight: " + name); clip.Shapes[frame * trackCount + track] = value * 100f; }
                    }
                    // Dictionary.Add throws on a repeated clip name, so duplicate clips make the
                    // load fail.
                    bank.byName.Add(name, clip);
                }
                // Looking up Idle and Death here makes a file that lacks either clip fail at load
                // time instead of the first time the clip is played.
                AssetReader.End(reader); bank.Clip("Idle"); bank.Clip("Death");
            }
            return bank;
        }
    }

    /// <summary>
    /// Samples one current clip onto the rig. It can optionally cross-fade from a snapshot of the
    /// pose that was showing when the blend began.
    /// </summary>
    public sealed class AnguirusPlayer
    {
        private readonly AnguirusRig rig; private readonly AnguirusAnimationBank bank;
        private readonly SkinnedMeshRenderer[] shapeMeshes; private readonly int[] shapeIndices;
        private readonly Vector3[] blendPositions; private readonly Quaternion[] blendRotations; private readonly float[] blendShapes;
        private float blendElapsed, blendDuration;
        public AnguirusClip Current { get; private set; }
        public float TimeInClip { get; private set; }
        public bool Playing { get; private set; }

        internal AnguirusPlayer(AnguirusRig rig, AnguirusAnimationBank bank)
        {
            // ToDictionary throws if two renderers share a name, and the indexer below throws if a
            // track names a renderer the rig lacks.
            this.rig = rig; this.bank = bank; Dictionary<string, SkinnedMeshRenderer> byName = rig.Renderers.ToDictionary(r => r.name, r => r);
            shapeMeshes = new SkinnedMeshRenderer[bank.Tracks.Length]; shapeIndices = new int[bank.Tracks.Length];
            blendPositions = new Vector3[rig.Bones.Length]; blendRotations = new Quaternion[rig.Bones.Length]; blendShapes = new float[bank.Tracks.Length];
            for (int i = 0; i < bank.Tracks.Length; i++)
            {
                AnguirusAnimationBank.Track t = bank.Tracks[i]; shapeMeshes[i] = byName[t.Mesh]; shapeIndices[i] = shapeMeshes[i].sharedMesh.GetBlendShapeIndex(t.Shape);
                // GetBlendShapeIndex returns −1 for an unknown shape name, so this rejects tracks
                // whose shape is missing from the mesh.
                if (shapeIndices[i] < 0) throw new InvalidDataException("Missing Anguirus shape " + t.Shape);
            }
        }
        /// <summary>
        /// Seek sets the blend duration to zero, so Play always cancels any cross-fade in progress
        /// and snaps straight to the clip's first frame.
        /// </summary>
        public void Play(string name) { Current = bank.Clip(name); Playing = true; Seek(0f); }
        /// <summary>
        /// Captures the current bone transforms and shape weights as the blend source, then applies
        /// the new clip at alpha 0. The visible pose is therefore unchanged until Drive advances
        /// the blend.
        /// </summary>
        internal void BlendTo(string name, float start, float duration)
        {
            for (int i = 0; i < blendPositions.Length; i++) { blendPositions[i] = rig.Bones[i].localPosition; blendRotations[i] = rig.Bones[i].localRotation; }
            for (int i = 0; i < blendShapes.Length; i++) blendShapes[i] = shapeMeshes[i].GetBlendShapeWeight(shapeIndices[i]);
            blendElapsed = 0f; blendDuration = duration; Current = bank.Clip(name); Playing = true; Apply(start, 0f);
        }
        public void Pause() { Playing = false; }
        /// <summary>
        /// A non-looping clip stops once its clamped time reaches the end, leaving the last frame
        /// on screen; a looping clip keeps wrapping.
        /// </summary>
        public void Tick(float deltaTime) { if (!Playing) return; Drive(TimeInClip + deltaTime, deltaTime); if (!Current.Loop && TimeInClip >= Current.Duration) Playing = false; }
        public void Seek(float seconds) { blendDuration = 0f; Apply(seconds, 1f); }
        /// <summary>
        /// The blend weight eases from 0 to 1 over blendDuration through SmoothStep, which clamps,
        /// so after the blend ends alpha stays at 1. With blendDuration 0 the clip is applied
        /// directly.
        /// </summary>
        internal void Drive(float seconds, float deltaTime) { blendElapsed += deltaTime; float alpha = blendDuration == 0f ? 1f : Mathf.SmoothStep(0f, 1f, blendElapsed / blendDuration); Apply(seconds, alpha); }
        private void Apply(float seconds, float alpha)
        {
            // A looping clip wraps time with Repeat; any other clip clamps time to 0…Duration.
            AnguirusClip clip = Current; TimeInClip = clip.Loop ? Mathf.Repeat(seconds, clip.Duration) : Mathf.Clamp(seconds, 0f, clip.Duration);
            // Maps time to a fractional frame. With Duration 1 s and 61 frames, 0.505 s gives
            // ideal 30.3, so frames 30 and 31 are mixed at t = 0.3. At the very end both indices
            // are capped to the last frame.
            float ideal = TimeInClip / clip.Duration * (clip.Frames - 1); int first = Mathf.Min((int)ideal, clip.Frames - 1), second = Mathf.Min(first + 1, clip.Frames - 1); float t = ideal - first;
            // Positions are lerped and rotations slerped between the two frames. When alpha is not
            // exactly 1, the result is then mixed with the snapshot taken by BlendTo.
            int pose = rig.Bones.Length; for (int bone = 0; bone < pose; bone++) { int a = first * pose + bone, b = second * pose + bone; Vector3 p = Vector3.LerpUnclamped(clip.Positions[a], clip.Positions[b], t); Quaternion q = Quaternion.SlerpUnclamped(clip.Rotations[a], clip.Rotations[b], t); rig.Bones[bone].localPosition = alpha == 1f ? p : Vector3.LerpUnclamped(blendPositions[bone], p, alpha); rig.Bones[bone].localRotation = alpha == 1f ? q : Quaternion.SlerpUnclamped(blendRotations[bone], q, alpha); }
            // Shape weights always go through the alpha mix; at alpha 1 this yields the clip value
            // itself.
            int tracks = shapeMeshes.Length; for (int track = 0; track < tracks; track++) { float value = Mathf.LerpUnclamped(clip.Shapes[first * tracks + track], clip.Shapes[second * tracks + track], t); shapeMeshes[track].SetBlendShapeWeight(shapeIndices[track], Mathf.LerpUnclamped(blendShapes[track], value, alpha)); }
        }
    }

    /// <summary>
    /// One attack read from the attack resource: its clip, timing markers, damage and push limits,
    /// contact bones with rest points, and either planning points (basic attacks) or a root-motion
    /// track with contact bounds (special attacks).
    /// </summary>
    internal sealed class AnguirusAttackProfile
    {
        internal readonly AnguirusClip Clip; internal readonly float Cooldown, Radius;
        /// <summary>
        /// Rolling behaviour is tied to the clip named RollAttack, not to a stored flag.
        /// </summary>
        internal bool Rolls { get { return Clip.Name == "RollAttack"; } }
        internal readonly float AimTolerance, PushAtEqualMass, MaximumPush, ForwardSpeedCap;
        internal readonly float Rate, MinimumDamage, MaximumDamage, Ready, ContactStart, Impact, ContactEnd, Recovery;
        internal readonly bool ClosesOnce;
        internal readonly string[] Bones; internal readonly Vector3[] RestPoints, PlanningPoints;
        internal readonly MotionKey[] Motion;
        internal readonly Bounds ContactBounds;
        internal readonly float StartRange, MinLateralToForwardRatio;
        internal readonly int MinimumEnemies, MaximumVictims;

        /// <summary>
        /// Fields are read strictly in declaration order, so the file layout must follow this
        /// sequence.
        /// </summary>
        private AnguirusAttackProfile(BinaryReader reader, AnguirusAssets assets, bool special)
        {
            Clip = assets.Animation.Clip(reader.ReadString()); Cooldown = reader.ReadSingle(); Radius = reader.ReadSingle();
            AimTolerance = reader.ReadSingle(); PushAtEqualMass = reader.ReadSingle(); MaximumPush = reader.ReadSingle(); ForwardSpeedCap = reader.ReadSingle();
            Rate = reader.ReadSingle(); MinimumDamage = reader.ReadSingle(); MaximumDamage = reader.ReadSingle(); Ready = reader.ReadSingle();
            ContactStart = reader.ReadSingle(); Impact = reader.ReadSingle(); ContactEnd = reader.ReadSingle(); Recovery = reader.ReadSingle(); ClosesOnce = reader.ReadBoolean();
            // Timing markers must be strictly ordered inside a non-looping clip: 0 ≤ Ready <
            // ContactStart ≤ Impact ≤ ContactEnd < Recovery < Duration. The negated comparisons
            // also reject NaN. AimTolerance is only required for basic attacks.
            if (Clip.Loop || !(0 <= Ready && Ready < ContactStart && ContactStart <= Impact && Impact <= ContactEnd && ContactEnd < Recovery && Recovery < Clip.Duration) || !(Cooldown > 0f) || !(Radius > 0f) || (!special && !(AimTolerance > 0f)) || !(Rate > 0f) || !(MinimumDamage > 0f) || !(MaximumDamage >= MinimumDamage) || !(PushAtEqualMass >= 0f) || !(MaximumPush >= PushAtEqualMass) || !(ForwardSpeedCap >= MaximumPush)) throw new InvalidDataException("Anguirus attack parameters do not match " + Clip.Name);
            // The bounds passed for the contact point count are 2–3 for specials, exactly 2 for
            // one-time closing attacks, and exactly 1 otherwise.
            int pointCount = AssetReader.Count(reader, special || ClosesOnce ? 2 : 1, special ? 3 : ClosesOnce ? 2 : 1);
            Bones = new string[pointCount]; RestPoints = new Vector3[pointCount];
            for (int i = 0; i < pointCount; i++) { Bones[i] = reader.ReadString(); if (Array.IndexOf(assets.BoneNames, Bones[i]) < 0) throw new InvalidDataException("Missing contact bone " + Bones[i] + " for " + Clip.Name); RestPoints[i] = AssetReader.Position(reader); }
            if (!special)
            {
                Vector3 start = AssetReader.Position(reader);
                if (ClosesOnce)
                {
                    Vector3 finish = AssetReader.Position(reader);
                    // A closing attack plans from the midpoint of its start and finish points
                    // first, followed by the two endpoints.
                    PlanningPoints = new[] { (start + finish) * .5f, start, finish };
                }
                else
                {
                    // Other basic attacks plan along the start point followed by a path of
                    // positions read from the file.
                    int pathCount = AssetReader.Count(reader, 1, 120); PlanningPoints = new Vector3[pathCount + 1]; PlanningPoints[0] = start;
                    for (int i = 1; i < PlanningPoints.Length; i++) PlanningPoints[i] = AssetReader.Position(reader);
                }
                // Basic attacks stop reading here; the special-only fields keep their default zero
                // values.
                return;
            }
            // The bounds passed for MaximumVictims start at MinimumEnemies, so a special attack's
            // victim cap is meant to be at least its enemy minimum.
            MinimumEnemies = AssetReader.Count(reader, 1, 2); MaximumVictims = AssetReader.Count(reader, MinimumEnemies, 16);
            StartRange = reader.ReadSingle(); MinLateralToForwardRatio = reader.ReadSingle();
            if (!(StartRange > 0f && StartRange <= 20f && MinLateralToForwardRatio >= 0f && MinLateralToForwardRatio < float.MaxValue)) throw new InvalidDataException("Invalid special start range or bearing");
            // The drive window begins at index 1 or later and spans at least two keys, with bounds
            // that keep it inside the key range.
            int keyCount = AssetReader.Count(reader, 2, 2000), driveFirst = AssetReader.Count(reader, 1, keyCount - 2), driveCount = AssetReader.Count(reader, 2, keyCount - driveFirst);
            float frameTime = Clip.Duration / (keyCount - 1);
            // Keys are spread evenly over the clip. With Duration 2 s and 121 keys, frameTime is
            // 1/60 s, so a ContactStart of 0.5 s requires driveFirst 30 and the window's last key
            // must land on ContactEnd.
            if (Mathf.Abs(frameTime * driveFirst - ContactStart) > 0.0005f || Mathf.Abs(frameTime * (driveFirst + driveCount - 1) - ContactEnd) > 0.0005f) throw new InvalidDataException("Special motion does not match the contact marker times");
            Motion = new MotionKey[keyCount]; Bounds bounds = new Bounds();
            for (int key = 0; key < keyCount; key++)
            {
                // A raw key packs horizontal displacement into x and y and yaw in degrees into z;
                // the displacement is rebuilt on the ground plane with y = 0.
                Vector3 raw = AssetReader.Position(reader); Motion[key] = new MotionKey { Displacement = new Vector3(raw.x, 0f, raw.y), Yaw = raw.z };
                if (key == 0 && raw.sqrMagnitude > 0.000001f) throw new InvalidDataException("Special motion must begin at the current pose");
                if (key >= driveFirst && key < driveFirst + driveCount)
                {
                    Quaternion yaw = Quaternion.Euler(0f, raw.z, 0f);
                    // Each drive key carries one local offset per contact point, rotated by that
                    // key's yaw and moved by its displacement. The first point of the first drive
                    // key seeds the bounds and every later point enlarges them.
                    for (int point = 0; point < pointCount; point++) { Vector3 p = Motion[key].Displacement + yaw * AssetReader.Position(reader); if (key == driveFirst && point == 0) bounds = new Bounds(p, Vector3.zero); else bounds.Encapsulate(p); }
                }
            }
            // Bounds.Expand grows the total size, so adding 2 × Radius widens each side by Radius,
            // enough to cover a contact sphere around every sampled point.
            bounds.Expand(Radius * 2f); ContactBounds = bounds;
        }
        internal MotionKey MotionAt(float time)
        {
            // first is capped at Length − 2 so first + 1 is always valid; at or past the clip's
            // end, amount becomes 1 and the last key is returned.
            float ideal = Mathf.Clamp01(time / Clip.Duration) * (Motion.Length - 1); int first = Mathf.Min((int)ideal, Motion.Length - 2); float amount = ideal - first;
            return new MotionKey { Displacement = Vector3.LerpUnclamped(Motion[first].Displacement, Motion[first + 1].Displacement, amount), Yaw = Mathf.LerpUnclamped(Motion[first].Yaw, Motion[first + 1].Yaw, amount) };
        }

        /// <summary>
        /// Reads the embedded attack resource: balance values first, then the basic and special
        /// counts, then all basic profiles before all special ones.
        /// </summary>
        internal static void Load(AnguirusAssets assets, out AnguirusAttackProfile[] basics, out AnguirusAttackProfile[] specials, out AnguirusBalance balance)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ShowaAnguirus1955.Attacks"))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                AssetReader.Header(reader, "ANGATK06"); balance = new AnguirusBalance(reader);
                // The count bounds pin the attack set to exactly three basic and two special
                // attacks.
                basics = new AnguirusAttackProfile[AssetReader.Count(reader, 3, 3)]; specials = new AnguirusAttackProfile[AssetReader.Count(reader, 2, 2)];
                for (int i = 0; i < basics.Length; i++) basics[i] = new AnguirusAttackProfile(reader, assets, false);
                for (int i = 0; i < specials.Length; i++) specials[i] = new AnguirusAttackProfile(reader, assets, true);
                AssetReader.End(reader);
            }
        }
        internal struct MotionKey { internal Vector3 Displacement; internal float Yaw; }
    }

    /// <summary>
    /// Tuning values for the Anguirus unit, read in this exact order from the attack resource, each
    /// checked against its own range as it is read.
    /// </summary>
    internal sealed class AnguirusBalance
    {
        internal readonly float MaxHealth, BaseAttack, GodzillaMassRatio, ReferenceGodzillaMass;
        internal readonly float LinearDrag;
        internal readonly float AngularDrag;
        internal readonly float MaxDepenetration;
        internal readonly bool SuperArmor;
        internal readonly float WalkRate, RunRate, TurnRate, TurnRateAtRun, SettleSeconds;
        internal readonly float LightStagger, HeavyStagger, Knockdown, HitGate, PostReactionGate;
        internal readonly float SpecialInterruptBrake;
        internal readonly bool InterruptCommittedAttackOnLightHit;
        internal readonly float TargetSearch, TargetSearchJitter, FallbackSearch;
        internal readonly float TargetLock, BlockedTargetRetry, RetainTargetScore;
        internal readonly float BasicPlan, AttackStartPadding, BasicCooldownPlanningGrace;
        internal readonly float UnproductiveStance;
        internal readonly float SpecialSearch, SpecialSearchJitter;
        internal readonly float BellyRollScan, BellyRollMaxTargetMass, BellyRollTravel, BellyRollClearSpeed;

        internal AnguirusBalance(BinaryReader reader)
        {
            MaxHealth = Read(reader, "maxHealth", 1f); BaseAttack = Read(reader, "baseAttack", float.Epsilon, float.MaxValue);
            GodzillaMassRatio = Read(reader, "godzillaMassRatio", float.Epsilon, float.MaxValue); ReferenceGodzillaMass = Read(reader, "referenceGodzillaMass", float.Epsilon, float.MaxValue);
            LinearDrag = Read(reader, "linearDrag", 0f); AngularDrag = Read(reader, "angularDrag", 0f); MaxDepenetration = Read(reader, "maxDepenetrationMps", float.Epsilon, float.MaxValue);
            // Boolean flags are read unvalidated between the float parameters, so they still
            // occupy their place in the read order.
            SuperArmor = reader.ReadBoolean();
            WalkRate = Read(reader, "walkRateMultiplier", float.Epsilon); RunRate = Read(reader, "runRateMultiplier", float.Epsilon); TurnRate = Read(reader, "turnRateMultiplier", float.Epsilon);
            TurnRateAtRun = Read(reader, "turnRateAtRunFraction", float.Epsilon, 1f); SettleSeconds = Read(reader, "settleSeconds", 0f);
            LightStagger = Read(reader, "lightStaggerHealthFraction", 0f, 1f); HeavyStagger = Read(reader, "heavyStaggerHealthFraction", float.Epsilon, 1f); Knockdown = Read(reader, "knockdownHealthFraction", float.Epsilon, 1f);
            // The health fractions must rise strictly from light stagger to heavy stagger to
            // knockdown, which also rules out equal thresholds.
            if (!(LightStagger < HeavyStagger && HeavyStagger < Knockdown)) throw new InvalidDataException("Stagger and knockdown thresholds must be in increasing order.");
            HitGate = Read(reader, "hitGateSeconds", 0f); PostReactionGate = Read(reader, "postReactionGateSeconds", 0f); SpecialInterruptBrake = Read(reader, "specialInterruptBrakeSeconds", 0f); InterruptCommittedAttackOnLightHit = reader.ReadBoolean();
            TargetSearch = Read(reader, "targetSearchSeconds", float.Epsilon); TargetSearchJitter = Read(reader, "targetSearchJitterSeconds", 0f); FallbackSearch = Read(reader, "fallbackSearchSeconds", float.Epsilon);
            TargetLock = Read(reader, "targetLockSeconds", 0f); BlockedTargetRetry = Read(reader, "blockedTargetRetrySeconds", float.Epsilon); RetainTargetScore = Read(reader, "retainTargetScoreMultiplier", float.Epsilon, 1f);
            BasicPlan = Read(reader, "basicPlanSeconds", float.Epsilon); AttackStartPadding = Read(reader, "attackStartHorizontalPaddingModelUnits", 0f, 2f); BasicCooldownPlanningGrace = Read(reader, "basicCooldownPlanningGraceSeconds", 0f);
            UnproductiveStance = Read(reader, "unproductiveStanceSeconds", float.Epsilon);
            SpecialSearch = Read(reader, "specialSearchSeconds", float.Epsilon); SpecialSearchJitter = Read(reader, "specialSearchJitterSeconds", 0f);
            BellyRollScan = Read(reader, "bellyRollScanSeconds", float.Epsilon, 1f); BellyRollMaxTargetMass = Read(reader, "bellyRollMaxTargetMassFraction", float.Epsilon, 1f); BellyRollTravel = Read(reader, "bellyRollTravelFraction", float.Epsilon, 1f); BellyRollClearSpeed = Read(reader, "bellyRollClearModelUnitsPerSecond", 0f, 3f);
        }

        /// <summary>
        /// Both limits are inclusive, and the negated test rejects NaN. With the default maximum of
        /// float.MaxValue, positive infinity is rejected as well.
        /// </summary>
        private static float Read(BinaryReader reader, string name, float minimum = 0f, float maximum = float.MaxValue)
        {
            float value = reader.ReadSingle(); if (!(value >= minimum && value <= maximum)) throw new InvalidDataException("Invalid combat parameter " + name); return value;
        }
    }
}
