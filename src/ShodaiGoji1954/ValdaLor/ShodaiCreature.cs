/*
 * Replaces a unit's native rig with one kinematic-or-driven Rigidbody plus bone-parented box
 * colliders, then runs the creature's whole battle behaviour from FixedUpdate: an opening roar,
 * walking toward a chosen enemy, a five-step ground chain (stomp, tail, stomp, tail, bite) against
 * units found by the feet, a claws-then-bite air chain against flying units, and a long white heat
 * beam once enough rounds or low health are reached. Every pose is written procedurally from the
 * shared restPose table each step. RestorePose runs first, then one Apply*Pose, then hit queries,
 * then SyncNative copies bones onto the unit's data transforms. FixedUpdate gives priority in this
 * order: death, roar, white heat, air or ground attack, then walking. On death the colliders are
 * swapped for a jointed PhysX ragdoll that LateUpdate mirrors back onto the bones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Landfall.TABS;
using Landfall.TABS.GameState;
using SLMA;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor;

public sealed class ShodaiCreature : MonoBehaviour
{

    /// <summary>
    /// Flying units closer than this many units outrank ground units in SelectCombatEnemy; flying
    /// units farther away rank below them.
    /// </summary>
    public const float AirPriorityRange = 100f;
    /// <summary>
    /// Walking speed multiplier applied by DriveBody while the current enemy is a flying unit.
    /// </summary>
    public const float AirChaseSpeedMultiplier = 1.75f;
    /// <summary>
    /// Largest yaw error, in degrees, at which an air attack may start; above it UpdateAirCombat
    /// only turns.
    /// </summary>
    public const float AirAttackFacingAngle = 8f;
    /// <summary>
    /// Air timings are on the attack clock, which advances at AttackAnimationRate times the fixed
    /// step. The throw happens at AirThrowTime, inside the air bite's duration.
    /// </summary>
    private const float AirClawDuration = 4.8f;
    private const float AirBiteDuration = 5.8f;
    private const float AirThrowTime = 3.65f;
    /// <summary>
    /// The tail deals damage only while the attack clock is between TailStrikeStart and
    /// TailStrikeEnd.
    /// </summary>
    private const float TailStrikeStart = 1.45f;
    private const float TailStrikeEnd = 2.12f;
    private const float TailDuration = 3.65f;
    private const float RoarDuration = 12f;
    /// <summary>
    /// StompImpactTime is the attack-clock moment when ImpactStomp fires, once, on the frame that
    /// crosses it.
    /// </summary>
    private const float StompImpactTime = 2.2f;
    private const float StompDuration = 3.4f;
    /// <summary>
    /// The roar sound, the air wave and the roar screen shake all begin this many seconds into the
    /// roar.
    /// </summary>
    private const float RoarSoundStart = 3.5f;
    /// <summary>
    /// White heat times are on the clock returned by WhiteHeatPhaseTime. The beam starts at
    /// WhiteHeatStart. Aim tracking and WhiteHeatProtected last until WhiteHeatEmissionEnd, and the
    /// action ends at WhiteHeatDuration.
    /// </summary>
    public const float WhiteHeatWarmup = 6f;
    public const float WhiteHeatCharge = 8f;
    public const float WhiteHeatOutput = 30f;
    public const float WhiteHeatRecovery = 6f;
    public const float WhiteHeatStart = 14f;
    public const float WhiteHeatEnd = 45f;
    public const float WhiteHeatDuration = 51f;
    public const float WhiteHeatRange = 10000f;
    /// <summary>
    /// Beam damage is full within WhiteHeatCoreRadius of the beam line and falls to zero at
    /// WhiteHeatOuterRadius; see WhiteHeatDamageFactor.
    /// </summary>
    public const float WhiteHeatCoreRadius = 9f;
    public const float WhiteHeatOuterRadius = 19f;
    /// <summary>
    /// One damage pulse is applied per WhiteHeatTickSeconds of beam time, so ten pulses for each
    /// second of sustain.
    /// </summary>
    public const float WhiteHeatTickSeconds = 0.1f;
    public const float WhiteHeatEmissionEnd = 47.5f;
    private enum AirAction { None, Claws, Bite }
    /// <summary>
    /// None means no air action is running; FightingAir and FixedUpdate's routing both read it.
    /// </summary>
    private AirAction airAction;
    private Unit airTarget, airProbeTarget, airApproachTarget;
    /// <summary>
    /// Best planar distance reached toward airApproachTarget, and the time it last improved by more
    /// than 0.1. UpdateAirCombat uses these to give up on an approach that has stalled for two
    /// seconds.
    /// </summary>
    private float airApproachBest = float.MaxValue;
    private float airApproachProgressAt;
    /// <summary>
    /// airProbeAt is the time after which ProbeAirReach must be redone; airDesiredCrouch is the
    /// crouch chosen by the last probe.
    /// </summary>
    private float airTime, airProbeAt, airDesiredCrouch;
    /// <summary>
    /// Reach results of the last probe. The bite can reach from here, an arm can reach from here,
    /// or the target is at a height the arms could reach after walking closer.
    /// </summary>
    private bool airCanClaw, airCanBite, airClawApproachable;
    /// <summary>
    /// True only while the running bite is an air bite; it lowers bite damage and makes a hit call
    /// OnAirBiteContact.
    /// </summary>
    private bool aerialBite;
    public int AirClawCount { get; private set; }
    public int AirClawHitEvents { get; private set; }
    public int AirBiteCount { get; private set; }
    public int AirGrabCount { get; private set; }
    public int AirThrowCount { get; private set; }
    public float LastAirClawDamage { get; private set; }
    public float LastAirBiteDamage { get; private set; }
    public bool FightingAir => airAction != AirAction.None;
    public Unit CombatTarget => enemy;
    /// <summary>
    /// True only while a battle runs, both units are alive and the enemy flies; DriveBody
    /// multiplies its top speed by this value.
    /// </summary>
    public float ChaseSpeedMultiplier => Battle && Alive(Unit) && Alive(enemy) && AirTargets.IsFlying(enemy)
        ? AirChaseSpeedMultiplier : 1f;
    private int airSequence;
    private Vector3 airMouthLocal;
    /// <summary>
    /// Bone local poses captured when an air action starts, blended out over the first 0.65 attack
    /// seconds so the attack does not snap from the previous pose.
    /// </summary>
    private Dictionary<Transform, Pose> airEntry;
    private List<Collider> airColliders;
    /// <summary>
    /// One victim set per arm (0 left, 1 right), so each stroke damages a unit at most once.
    /// </summary>
    private readonly HashSet<Unit>[] airClawVictims = { new(), new() };
    /// <summary>
    /// Palm and fingertip points for each arm, stored in that hand bone's local space so they
    /// follow the posed hand.
    /// </summary>
    private Vector3[] airPalmLocal, airTipLocal;
    /// <summary>
    /// Positions from the previous step, used to build swept queries; airClawSweep marks which arms
    /// already have one recorded.
    /// </summary>
    private readonly Vector3[] previousAirPalm = new Vector3[2], previousAirTip = new Vector3[2];
    private readonly bool[] airClawSweep = new bool[2];
    /// <summary>
    /// Scratch output of SolveBite during ProbeAirReach, kept apart from the live bite rotations.
    /// </summary>
    private readonly Quaternion[] airDesiredRotations = new Quaternion[BiteChain.Length];
    /// <summary>
    /// Grip component placed on a caught flyer; non-null means a target is being held and must be
    /// thrown or dropped.
    /// </summary>
    private KaijuAirGrip airGrip;
    public int BiteCount { get; private set; }
    public float LastBiteDamage { get; private set; }
    /// <summary>
    /// Bones that SolveBite pitches, from the root of the chain to the head. MaxBitePitch and
    /// MinBitePitch give each bone's clamp in degrees at the same index.
    /// </summary>
    private static readonly string[] BiteChain = { "Spine", "Chest", "Neck", "Head" };
    private static readonly float[] MaxBitePitch = { 108f, 70f, 67f, 52f };
    private static readonly float[] MinBitePitch = { 0f, -20f, -30f, -38f };
    /// <summary>
    /// Bite timings on the attack clock. Damage can land only between BiteDamageStart and
    /// BiteDamageEnd, and the whole bite lasts BiteDuration.
    /// </summary>
    private const float BiteDuration = 5.1f, BiteDamageStart = 2.4f, BiteDamageEnd = 3.03f;
    /// <summary>
    /// Every attack clock (ground, air) advances by this times the fixed step. A 3.65 second tail
    /// sweep therefore takes about 2.8 real seconds.
    /// </summary>
    public const float AttackAnimationRate = 1.3f;
    /// <summary>
    /// Mouth, upper jaw, lower jaw and the facing axes, captured in head or jaw space by BeginBite
    /// so they ride with the posed head.
    /// </summary>
    private Vector3 biteMouthLocal, biteUpperLocal, biteLowerLocal, biteForwardLocal, biteRightLocal;
    private Vector3 previousBiteCenter;
    private Quaternion previousBiteRotation;
    /// <summary>
    /// nextBiteRetarget is the attack time of the next aim refresh. biteCrouch eases toward
    /// biteDesiredCrouch.
    /// </summary>
    private float nextBiteRetarget, biteCrouch, biteDesiredCrouch;
    /// <summary>
    /// biteHit stops a second hit in the same bite; haveBiteSweep says previousBiteCenter holds a
    /// valid sample for the swept query.
    /// </summary>
    private bool biteHit, haveBiteSweep;
    /// <summary>
    /// biteRotations are the bite chain's current local rotations, turned each step toward
    /// biteDesiredRotations.
    /// </summary>
    private readonly Quaternion[] biteRotations = new Quaternion[BiteChain.Length];
    private readonly Quaternion[] biteDesiredRotations = new Quaternion[BiteChain.Length];

    public Rigidbody Body;
    public Unit Unit;
    public GameObject Visual;
    public int RecoveryCount;
    public int Footfalls;
    public int DamageEvents;
    public bool Walking;
    public bool HoldMovement;
    public float WalkClock;
    /// <summary>
    /// Low-friction material shared by every collision box built in BuildBoxes and destroyed in
    /// OnDestroy.
    /// </summary>
    private PhysicMaterial surface;
    /// <summary>
    /// The unit's original rigidbodies and colliders. FixedUpdate keeps them kinematic and disabled
    /// every step.
    /// </summary>
    private Rigidbody[] oldRigs;
    private Collider[] oldColliders;
    private Animation walk;
    /// <summary>
    /// support is the height from the root down to the feet's lowest point. ground is the last
    /// terrain height found under the body. scan counts down to the next enemy search.
    /// </summary>
    private float support, ground, scan;
    /// <summary>
    /// Horizontal velocity the creature drives itself with; DriveBody eases it toward the wanted
    /// speed.
    /// </summary>
    private Vector3 motorVelocity;
    /// <summary>
    /// heading is the yaw in degrees that the body is turned to, and turnSpeed is its current rate.
    /// leanPitch and leanRoll are small body tilts.
    /// </summary>
    private float heading, turnSpeed, leanPitch, leanRoll;
    private Unit enemy;
    private bool ready, wasDead, grounded;
    private KaijuProject.KaijuGroundGravity gravity;
    /// <summary>
    /// Index of the next ground attack in the five-step cycle. Steps 1 and 3 are tail sweeps, 4 is
    /// a bite, the rest are stomps.
    /// </summary>
    private int attackSequence;
    private bool tailAttack, biteAttack;
    private BodyPart[] tailParts;
    private Vector3[] previousTailCenters;
    private Quaternion[] previousTailRotations;
    private bool tailPoseSampled;
    private Unit attackTarget;
    /// <summary>
    /// Foot box that found the blocker; non-null means a ground attack is running. Air attacks also
    /// clear it when they finish.
    /// </summary>
    private BodyPart attackFoot;
    private float attackTime;
    private Dictionary<Transform, Pose> roarEntry;
    /// <summary>
    /// Seconds of roar left; Roaring is true while this is above zero.
    /// </summary>
    private float roarRemaining;
    /// <summary>
    /// wasInBattle detects the first battle step so the opening roar plays once. blockRoared makes
    /// the first blocker of each battle cause a roar instead of an attack.
    /// </summary>
    private bool wasInBattle, blockRoared;
    /// <summary>
    /// Every transform under the visual, by name. Bone lookups such as "Head", "Hand.L" or
    /// "Tail.00" throw if the name is absent.
    /// </summary>
    private Dictionary<string, Transform> roarBones;
    /// <summary>
    /// Local pose of every visual transform, captured once in BuildBoxes. All procedural poses are
    /// written relative to it, and RestorePose returns to it.
    /// </summary>
    private Dictionary<Transform, Pose> restPose;
    private Transform[] deathBones;
    private GameObject corpseRoot;
    private PhysicMaterial corpseSurface;
    private SkinnedMeshRenderer[] corpseRenderers;
    private ShodaiDorsalCharge dorsalCharge;
    private AudioSource roarAudio;
    private bool roarAudioPlayed;
    private int roarTicks;
    private bool airPulseEmitted;
    private float nextRoarShake;
    private RoarAirWave airWave;
    private Unit whiteTarget;
    private float whiteYaw, whitePitch, whiteScan;
    private double whiteElapsed;
    private Vector3 whiteMouthLocal;
    private Dictionary<Transform, Pose> whiteEntry;
    private WhiteHeatVfx whiteVfx;
    /// <summary>
    /// Progress through the current ground chain (0 to 4) and air chain (0 to 1); completing a
    /// chain counts a round.
    /// </summary>
    private int groundChainStep, airChainStep;
    private AudioSource whiteBreath, whiteJet;
    private Vector3 whiteForwardLocal;
    private int whiteTicks;
    /// <summary>
    /// Physics query helper. Each call returns a hit count, and the results are read from its Hits,
    /// Swept or Rays buffers before the next call of the same kind.
    /// </summary>
    private readonly ShodaiCombatQueries combatQueries = new();
    public readonly List<Rigidbody> DeathBodies = new();
    public readonly List<ConfigurableJoint> DeathJoints = new();
    /// <summary>
    /// Maps each skeleton bone to the ragdoll body that drives it after death.
    /// </summary>
    private readonly Dictionary<Transform, Rigidbody> deathLinks = new();
    private readonly Dictionary<string, AudioSource> stepAudio = new();
    /// <summary>
    /// Closest beam contact per unit for the current white heat pulse, cleared at the start of each
    /// pulse.
    /// </summary>
    private readonly Dictionary<Unit, WhiteContact> whiteContacts = new();
    /// <summary>
    /// Shared by all instances; the last time any creature planted a foot or stomped.
    /// </summary>
    public static float LastFootfallTime = -1000f;
    /// <summary>
    /// Standing height measured once per blueprint and shared across instances; see StandingHeight.
    /// </summary>
    private static readonly Dictionary<UnitBlueprint, float> heights = new();

    private struct WhiteContact
    {
        /// <summary>
        /// Point on the unit's collider nearest the beam, and its distance from the beam line,
        /// which sets the damage factor.
        /// </summary>
        public Vector3 Point;
        public float Radius;
    }

    /// <summary>
    /// Stops a running ground attack so another action can take over. The pose is restored only
    /// when an attack was actually in progress.
    /// </summary>
    private void CancelGroundAttackForAir()
    {
        if (attackFoot != null || attackTarget != null)
        {
            RestorePose();
            attackFoot = null;
            attackTarget = null;
            tailAttack = biteAttack = false;
        }
    }

    /// <summary>
    /// Fully resets air combat state. A held flyer is dropped, not thrown, and an unfinished action
    /// does not count toward the air chain.
    /// </summary>
    private void CancelAirCombat()
    {
        if (airGrip != null)
        {
            airGrip.Drop();
            airGrip = null;
        }
        if (airAction != AirAction.None)
            RestorePose();
        airAction = AirAction.None;
        airTarget = airProbeTarget = null;
        airColliders = null;
        aerialBite = false;
        airTime = 0f;
        airProbeAt = 0f;
        airApproachTarget = null;
        airApproachBest = float.MaxValue;
    }

    /// <summary>
    /// Aim point on the target's live surface, inset by 0.08 of the visual scale, with a lead
    /// factor of 0.1.
    /// </summary>
    private Vector3 AirAim(Unit target, Vector3 from) =>
        LiveContact(target, from, Visual.transform.lossyScale.x * .08f, .1f);

    /// <summary>
    /// Returns the smallest distance from point to any solid collider cached by ProbeAirReach. With
    /// no colliders the result stays float.MaxValue, so every reach check fails.
    /// </summary>
    private float AirSurfaceDistance(Vector3 point)
    {
        float distance = float.MaxValue;
        if (airColliders != null)
            foreach (var collider in airColliders)
                if (ShodaiCombatTargets.Solid(collider))
                    distance = Mathf.Min(distance, Vector3.Distance(point, ShodaiCombatTargets.Closest(collider, point)));
        return distance;
    }

    /// <summary>
    /// Tests reach by actually posing the skeleton. The bite is solved toward the target, the pose
    /// is sampled at attack time 2.95 (full reach, jaw closed), and the mouth is measured. Arm
    /// reach is then measured from the rest pose. The bone pose found on entry is put back
    /// afterwards, so a running walk or turn pose is unaffected.
    /// </summary>
    private void ProbeAirReach(Unit target)
    {
        airProbeTarget = target;
        var info = ShodaiCombatTargets.Info(target);
        airColliders = info.Shapes;
        var visual = Visual.transform;
        var head = roarBones["Head"];
        // Snapshot of the current bone pose; RestorePose below would otherwise lose it.
        var originalPose = restPose.Keys.ToDictionary(transform => transform, transform => new Pose(transform.localPosition, transform.localRotation));
        RestorePose();
        airMouthLocal = head.InverseTransformPoint(visual.TransformPoint(new Vector3(0, 5.64f, .97f)));
        var aim = AirAim(target, head.TransformPoint(airMouthLocal));
        airDesiredCrouch = BiteCrouchAmount(visual, aim);
        SolveBite(visual, roarBones, restPose, airMouthLocal, aim, airDesiredRotations, airDesiredCrouch);
        // At 2.95 ApplyBitePose has the chain fully applied: its weight reaches 1 at 2.48 and
        // holds until 3.03.
        ApplyBitePose(visual, roarBones, restPose, airDesiredRotations, 2.95f, airDesiredCrouch);
        float scale = visual.lossyScale.x;
        // The bite reaches when the posed mouth is within 0.21 × scale of the target's solid
        // surface, the depth the bite's contact box reaches ahead of the closed mouth.
        airCanBite = AirSurfaceDistance(head.TransformPoint(airMouthLocal)) <= .21f * scale;
        RestorePose();
        airCanClaw = airClawApproachable = false;
        foreach (var side in new[] { ".L", ".R" })
        {
            var upper = roarBones["UpperArm" + side];
            var lower = roarBones["Forearm" + side];
            var palm = roarBones["Hand" + side];
            // Arm length is shoulder-to-elbow plus elbow-to-hand plus 0.4 of the scale for palm
            // and claws.
            float armLength = Vector3.Distance(upper.position, lower.position) + Vector3.Distance(lower.position, palm.position) + .4f * scale;
            if (AirSurfaceDistance(upper.position) <= armLength)
                airCanClaw = true;
            foreach (var collider in airColliders)
                if (ShodaiCombatTargets.Solid(collider))
                {
                    // Vertical gap is zero when the shoulder's height lies within the collider's
                    // vertical extent, otherwise the distance to its nearer top or bottom.
                    float verticalGap = Mathf.Max(collider.bounds.min.y - upper.position.y, upper.position.y - collider.bounds.max.y, 0f);
                    // A gap smaller than the arm minus a margin means only horizontal distance is
                    // stopping the claws, so walking closer could make them reach.
                    if (verticalGap < armLength - .15f * scale)
                        airClawApproachable = true;
                }
        }
        foreach (var entry in originalPose)
        {
            entry.Key.localPosition = entry.Value.position;
            entry.Key.localRotation = entry.Value.rotation;
        }
        // Reach is re-probed at most every 0.2 seconds, or at once when the target changes.
        airProbeAt = Time.time + .2f;
    }

    /// <summary>
    /// Runs one step of air combat and returns true when it used this step. False sends FixedUpdate
    /// on to DriveBody, which is how the creature walks toward a flyer it cannot yet reach. While
    /// idle it turns first, then probes, then picks claws or bite and starts the action. While an
    /// action runs it advances the pose, hits and throw.
    /// </summary>
    private bool UpdateAirCombat()
    {
        if (airAction == AirAction.None)
        {
            // No hostile flying enemy: let the ground logic handle this step.
            if (!Hostile(enemy) || !AirTargets.IsFlying(enemy))
                return false;
            float facingError = AirFacingError(enemy);
            // Within 8 degrees the attack may start; otherwise the step is spent turning.
            if (facingError > AirAttackFacingAngle)
            {
                TurnToAirTarget(enemy);
                return true;
            }
            if (airProbeTarget != enemy || Time.time >= airProbeAt)
                ProbeAirReach(enemy);
            // After claws complete, airChainStep is 1, so the chain asks for the bite next. A bite
            // is preferred only if the probe found it can reach.
            bool preferBite = airChainStep == 1;
            if (preferBite && !airCanBite)
                preferBite = false;
            // Neither the preferred bite nor a claw can reach, so decide whether to walk closer or
            // give up and attack anyway.
            if (!preferBite && !airCanClaw)
            {
                var targetPoint = AirAim(enemy, roarBones["Chest"].position);
                var toTarget = Vector3.ProjectOnPlane(targetPoint - Body.position, Vector3.up);
                float distance = toTarget.magnitude;
                if (airApproachTarget != enemy)
                {
                    airApproachTarget = enemy;
                    airApproachBest = distance;
                    airApproachProgressAt = Time.time;
                }
                // Progress counts only when the best distance improves by more than 0.1, so jitter
                // does not reset the two-second stall timer.
                if (distance < airApproachBest - .1f)
                {
                    airApproachBest = distance;
                    airApproachProgressAt = Time.time;
                }
                // With scale 2, allowedDistance is 6. At 5 units, with the path blocked or no
                // progress for 2 seconds, the approach is given up. At 8 units it is never given
                // up and walking continues.
                bool moveAllowed = distance > 2f && CanAdvance(toTarget.normalized);
                float allowedDistance = Mathf.Max(2f, Visual.transform.lossyScale.x * 3f);
                bool givenUp = distance <= 2f || (distance <= allowedDistance &&
                    (!moveAllowed || Time.time - airApproachProgressAt >= 2f));
                // Claws could reach after walking closer and walking is possible: return false so
                // DriveBody advances.
                if (airClawApproachable && moveAllowed && !givenUp)
                    return false;
                // A reachable bite is used when walking can't help. After giving up, the chain
                // step decides even if claws cannot reach.
                if (airCanBite)
                    preferBite = givenUp ? airChainStep == 1 : true;
                else if (!givenUp)
                    return false;
                else preferBite = airChainStep == 1;
            }
            StartAirAction(enemy, preferBite);
        }
        // A dead target ends the action, unless a held flyer still needs throwing or an air bite
        // has passed its throw time and is only finishing its recovery pose.
        if (!Alive(airTarget) && airGrip == null && (airAction != AirAction.Bite || airTime < AirThrowTime))
        {
            FinishAirAction();
            return false;
        }
        // The body keeps turning toward the target only until the strikes are over: the second
        // claw window ends at 3.43, and bite damage ends at BiteDamageEnd.
        if (airGrip == null && Hostile(airTarget) && airTime < (airAction == AirAction.Claws ? 3.43f : BiteDamageEnd))
        {
            TurnToward(AirAim(airTarget!, roarBones["Chest"].position), 15.6f);
        }
        float previousTime = airTime;
        // RestorePose runs before posing, so every pose function below starts from rest instead of
        // adding to last step's pose.
        RestorePose();
        airTime += Time.fixedDeltaTime * AttackAnimationRate;
        if (airAction == AirAction.Claws)
            UpdateAirClaws();
        else
        {
            // The air bite reuses the ground bite code, which reads attackTarget and attackTime.
            attackTarget = airTarget;
            attackTime = airTime;
            UpdateBite();
            // The throw head motion is added on top of the bite pose.
            ApplyAirThrowPose(Visual.transform, roarBones, restPose, airTime);
            MotionStatus = airGrip != null ? "air bite holding" : "air bite";
            if (airTime >= AirThrowTime && airGrip != null)
            {
                var visual = Visual.transform;
                // Throw velocity is 36 units horizontally (forward angled 0.65 toward the right)
                // plus 15 up: sqrt(36² + 15²) = 39, the speed in the log line.
                var away = Vector3.ProjectOnPlane(visual.forward + visual.right * .65f, Vector3.up).normalized;
                airGrip.Throw(away * 36f + Vector3.up * 15f);
                airGrip = null;
                AirThrowCount++;
                ShodaiPlugin.Log.LogInfo("AIR_THROW speed=39 target=" + airTarget!.GetInstanceID());
            }
        }
        // Blend from the captured entry pose into the attack pose over the first 0.65 attack
        // seconds, with eased weight.
        if (airTime < .65f && airEntry != null)
        {
            float t = Ease(airTime, 0f, .65f);
            foreach (var entry in airEntry)
            {
                entry.Key.localPosition = Vector3.Lerp(entry.Value.position, entry.Key.localPosition, t);
                entry.Key.localRotation = Quaternion.Slerp(entry.Value.rotation, entry.Key.localRotation, t);
            }
        }
        // previousTime lets the contact test include the step that crosses the end of the damage
        // window.
        if (airAction == AirAction.Bite)
            ResolveBiteContact(previousTime);
        FootContacts(false);
        SyncNative();
        // Reaching full duration counts as completed even if nothing was hit.
        if (airTime >= (airAction == AirAction.Claws ? AirClawDuration : AirBiteDuration))
            FinishAirAction(completed: true);
        return true;
    }

    /// <summary>
    /// Returns the absolute yaw difference in degrees between the body's facing and the flat
    /// direction to the aim point. A target almost straight above gives 0, so the attack is not
    /// held back by turning.
    /// </summary>
    private float AirFacingError(Unit target)
    {
        var direction = Vector3.ProjectOnPlane(
            AirAim(target, roarBones["Chest"].position) - Body.position, Vector3.up);
        if (direction.sqrMagnitude < .0001f)
            return 0f;
        var facing = Body.rotation.eulerAngles.y;
        return Mathf.Abs(Mathf.DeltaAngle(facing, Quaternion.LookRotation(direction).eulerAngles.y));
    }

    /// <summary>
    /// Spends one step turning toward a flyer while standing still. Clearing airProbeAt forces a
    /// fresh reach probe once the turn is done, since reach depends on facing.
    /// </summary>
    private void TurnToAirTarget(Unit target)
    {
        motorVelocity = Vector3.zero;
        Walking = false;
        walk.Stop();
        RestorePose();
        TurnToward(AirAim(target, roarBones["Chest"].position), 12f);
        MotionStatus = "turning to air target";
        airProbeAt = 0f;
        FootContacts(false);
        SyncNative();
    }

    /// <summary>
    /// Starts claws or bite. The entry pose is captured before RestorePose so the attack can blend
    /// in from it.
    /// </summary>
    private void StartAirAction(Unit target, bool bite)
    {
        airApproachTarget = null;
        airApproachBest = float.MaxValue;
        airEntry = restPose.Keys.ToDictionary(transform => transform, transform => new Pose(transform.localPosition, transform.localRotation));
        airTarget = target;
        airAction = bite ? AirAction.Bite : AirAction.Claws;
        airTime = 0f;
        airSequence++;
        AirAttacks++;
        motorVelocity = Vector3.zero;
        turnSpeed = 0f;
        Walking = false;
        walk.Stop();
        RestorePose();
        if (bite)
        {
            attackTarget = target;
            BeginBite();
            // BeginBite counts every bite, so the air bite takes its count back and is tallied in
            // AirBiteCount.
            BiteCount--; // the air bite is counted separately
            aerialBite = true;
            AirBiteCount++;
            // The damage fields record per-action totals and are reset at each start.
            LastAirBiteDamage = 0;
        }
        else
        {
            AirClawCount++;
            LastAirClawDamage = 0;
            airPalmLocal = new Vector3[2];
            airTipLocal = new Vector3[2];
            for (int side = 0; side < 2; side++)
            {
                var hand = roarBones[side == 0 ? "Hand.L" : "Hand.R"];
                float x = side == 0 ? -1 : 1;
                // Palm and fingertip points are converted into hand space while the skeleton is at
                // rest, so they keep their place on the hand as the arm is posed.
                airPalmLocal[side] = hand.InverseTransformPoint(Visual.transform.TransformPoint(new Vector3(x * 1.18f, 3.78f, .73f)));
                airTipLocal[side] = hand.InverseTransformPoint(Visual.transform.TransformPoint(new Vector3(x * 1.18f, 3.48f, 1.18f)));
                airClawVictims[side].Clear();
                airClawSweep[side] = false;
            }
        }
        ShodaiPlugin.Log.LogInfo("AIR_ATTACK_START mode=" + airAction + " target=" + target.GetInstanceID());
    }

    /// <summary>
    /// Ends the air action. It counts toward the air chain only when it ran to full duration, or
    /// when the target died after this action dealt damage. Any held flyer is dropped.
    /// </summary>
    private void FinishAirAction(bool completed = false)
    {
        bool landed = !Alive(airTarget) && (airAction == AirAction.Claws
            ? airClawVictims[0].Count > 0 || airClawVictims[1].Count > 0 : LastAirBiteDamage > 0);
        if (airAction != AirAction.None && (completed || landed))
            AirAttackCompleted(airAction == AirAction.Claws ? 0 : 1);
        if (airGrip != null)
        {
            airGrip.Drop();
            airGrip = null;
        }
        airAction = AirAction.None;
        airTarget = null;
        attackTarget = null;
        attackFoot = null;
        aerialBite = false;
        RestorePose();
        airProbeAt = 0f;
    }

    /// <summary>
    /// Called from ResolveBiteContact after an air bite deals damage. It tries to attach a grip to
    /// the target, carried by the head at the mouth point. A target with no main rigidbody, or one
    /// that already carries a grip component, is damaged but not caught.
    /// </summary>
    private void OnAirBiteContact(Vector3 point)
    {
        LastAirBiteDamage = LastBiteDamage;
        if (airTarget == null || airGrip != null || airTarget.data == null)
            return;
        if (airTarget.data.mainRig == null)
            return;
        if (airTarget.GetComponent<KaijuAirGrip>() != null)
            return;
        airGrip = airTarget.gameObject.AddComponent<KaijuAirGrip>();
        airGrip.Catch(this, roarBones["Head"], biteMouthLocal, point);
        AirGrabCount++;
        ShodaiPlugin.Log.LogInfo("AIR_BITE_CATCH damage=" + LastAirBiteDamage +
            " target=" + airTarget.GetInstanceID());
    }

    /// <summary>
    /// Poses both arms toward the target, then runs each arm's hit window. The left window is 1.38
    /// to 2.18 and the right is 2.63 to 3.43, each around its strike time in ApplyAirClawPose.
    /// </summary>
    private void UpdateAirClaws()
    {
        var visual = Visual.transform;
        var head = roarBones["Head"];
        var aim = Alive(airTarget) ? AirAim(airTarget!, head.TransformPoint(airMouthLocal)) : head.position;
        ApplyAirClawPose(visual, roarBones, restPose, aim, airTime);
        MotionStatus = "air claws";
        // Each arm strikes with a palm-to-fingertip capsule during its own window.
        StrikeAirClaw(0, airTime >= 1.38f && airTime - Time.fixedDeltaTime * AttackAnimationRate < 2.18f);
        StrikeAirClaw(1, airTime >= 2.63f && airTime - Time.fixedDeltaTime * AttackAnimationRate < 3.43f);
    }

    /// <summary>
    /// Hits with one arm's palm-to-fingertip capsule. Previous positions are recorded on every
    /// step, even outside the window, so the first active step already has a sweep from where the
    /// hand was.
    /// </summary>
    private void StrikeAirClaw(int index, bool active)
    {
        var hand = roarBones[index == 0 ? "Hand.L" : "Hand.R"];
        var palm = hand.TransformPoint(airPalmLocal[index]);
        var tip = hand.TransformPoint(airTipLocal[index]);
        var previousPalm = previousAirPalm[index];
        var previousTip = previousAirTip[index];
        bool set = airClawSweep[index];
        previousAirPalm[index] = palm;
        previousAirTip[index] = tip;
        airClawSweep[index] = true;
        if (!active) return;
        float radius = Visual.transform.lossyScale.x * .22f;
        // Bone transforms were just written, so physics is synced before querying against them.
        Physics.SyncTransforms();
        int count = combatQueries.Capsule(palm, tip, radius);
        for (int i = 0; i < count; i++)
            HitAirClaw(combatQueries.Hits[i], index, palm);
        // Adds a capsule at the midpoint of the motion and sphere sweeps along the palm and tip
        // paths, covering the gap between two steps of a fast stroke.
        if (set)
        {
            // The low frame count still receives a connected palm+fingertip sweep.
            count = combatQueries.Capsule((previousPalm + palm) * .5f, (previousTip + tip) * .5f, radius);
            for (int i = 0; i < count; i++) HitAirClaw(combatQueries.Hits[i], index, palm);
            SweepAirClaw(previousPalm, palm, radius, index);
            SweepAirClaw(previousTip, tip, radius, index);
        }
    }

    /// <summary>
    /// Sphere-sweeps one claw point from its previous to its current position. A jump larger than
    /// one visual scale unit in a step is skipped rather than swept.
    /// </summary>
    private void SweepAirClaw(Vector3 previous, Vector3 current, float radius, int index)
    {
        var delta = current - previous;
        if (delta.sqrMagnitude > Visual.transform.lossyScale.x * Visual.transform.lossyScale.x)
            return;
        int count = combatQueries.SweepSphere(previous, delta, radius);
        for (int i = 0; i < count; i++) HitAirClaw(combatQueries.Swept[i].collider, index, current);
    }

    /// <summary>
    /// Damages a unit touched by the claw. Ground units other than the target are ignored, but
    /// other flyers can be hit. Each unit is hit once per arm, immune units are skipped, and
    /// terrain between the hand and the contact blocks the hit.
    /// </summary>
    private void HitAirClaw(Collider collider, int index, Vector3 point)
    {
        var unit = ShodaiCombatTargets.Owner(collider);
        if (!Hostile(unit) || (unit != airTarget && !AirTargets.IsFlying(unit)) ||
            airClawVictims[index].Contains(unit) || unit.data.immunityForSeconds > 0f)
            return;
        if (!ContactClear(point, ShodaiCombatTargets.Closest(collider, point)))
            return;
        float health = unit.data.health;
        // Damage is read back as the health drop, so armour or immunity handled by the health
        // handler is reflected. A zero drop does not use up the victim slot.
        unit.data.healthHandler.TakeDamage(6000f, Visual.transform.forward, Unit, DamageType.Impact);
        float damage = Mathf.Max(0, health - unit.data.health);
        LastAirClawDamage += damage;
        if (damage <= 0f)
            return;
        airClawVictims[index].Add(unit);
        AirClawHitEvents++;
        ShodaiPlugin.Log.LogInfo("AIR_CLAW_HIT stroke=" + index + " damage=" + damage +
            " target=" + unit.GetInstanceID());
    }

    /// <summary>
    /// Builds the claw pose for a given attack time. Weighted body yaw, lean and twist alternate
    /// per arm, legs are re-planted, and each arm follows a palm path from the shoulder out, to the
    /// aim, past it and back. It is static, so FitAirSample can call it on any skeleton.
    /// </summary>
    private static void ApplyAirClawPose(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, Vector3 aim, float time)
    {
        // The whole pose fades in over the first 0.45 seconds and out from 4 to AirClawDuration.
        float active = Ease(time, 0f, .45f) * (1f - Ease(time, 4f, AirClawDuration));
        float yaw = 0f, lean = 0f, twist = 0f, guard = 0f, overlap = 0f;
        for (int side = 0; side < 2; side++)
        {
            // Strike times: the left arm at 1.65 and the right at 2.9. The raise, slap, pre-twist
            // and sweep envelopes are timed around each.
            float start = side == 0 ? 1.65f : 2.9f;
            float direction = side == 0 ? -1 : 1;
            float raise = Ease(time, start - 1.05f, start - .22f) * (1f - Ease(time, start - .19f, start + .04f));
            float slap = Ease(time, start - .21f, start + .02f) * (1f - Ease(time, start + .1f, start + .62f));
            float pre = Ease(time, start - .9f, start - .14f) * (1f - Ease(time, start - .13f, start + .08f));
            float sweep = Ease(time, start - .14f, start + .07f) * (1f - Ease(time, start + .17f, start + .72f));
            yaw += direction * (5f * raise - 6f * slap);
            lean += direction * (7f * raise - 8f * slap);
            twist += direction * (9f * pre - 12f * sweep);
            guard += raise;
            overlap += sweep;
        }
        // RotateRoarBone replaces a bone's rotation relative to rest, while TwistInWorld adds onto
        // the current rotation. So each bone is rotated first and twisted second.
        RotateRoarBone(bones["Pelvis"], rest, root.up, yaw * active);
        RotateRoarBone(bones["Spine"], rest, root.right, (-2.5f * guard + 3.5f * overlap) * active);
        TwistInWorld(bones["Spine"], root.up, lean * active);
        RotateRoarBone(bones["Chest"], rest, root.right, (-1.5f * guard + 2.8f * overlap) * active);
        TwistInWorld(bones["Chest"], root.up, twist * active);
        // Neck and head counter-rotate against the summed body turn to keep the head steady.
        TwistInWorld(bones["Neck"], root.up, -(yaw + lean + twist) * .45f * active);
        TwistInWorld(bones["Head"], root.up, -(yaw + lean + twist) * .35f * active);
        for (int i = 0; i < 4; i++)
            TwistInWorld(bones["Tail." + i.ToString("00")], root.up, -yaw * .22f * active);
        // Twisting the pelvis and spine moves the legs, so both feet are put back where their rest
        // pose places them.
        PlantSlapLeg(root, bones, rest, ".L");
        PlantSlapLeg(root, bones, rest, ".R");

        for (int side = 0; side < 2; side++)
        {
            float direction = side == 0 ? -1 : 1;
            float start = side == 0 ? 1.65f : 2.9f;
            float recoil = Ease(time, start - 1.05f, start - .2f);
            float strike = Ease(time, start - .18f, start + .1f);
            float swing = Ease(time, start + .18f, start + .92f);
            var hand = bones[side == 0 ? "Hand.L" : "Hand.R"];
            var root0 = BindAirBone(root, hand, rest);
            var inverse = root0.inverse;
            // Palm point and finger direction in the hand's rest-bound space, taken from the same
            // offsets that StartAirAction uses for the hit points.
            var palmBase = inverse.MultiplyPoint3x4(root.TransformPoint(new Vector3(direction * 1.18f, 3.78f, .73f)));
            var fingersBase = inverse.MultiplyVector(root.TransformDirection(new Vector3(0, -.3f, .45f))).normalized;
            var upper = bones[side == 0 ? "UpperArm.L" : "UpperArm.R"];
            var lower = bones[side == 0 ? "Forearm.L" : "Forearm.R"];
            var shoulderPoint = root.TransformPoint(new Vector3(direction * 1.18f, 3.78f, .73f));
            var outPoint = root.TransformPoint(new Vector3(direction * 1.85f, 4.48f, -.02f));
            // arcPoint lies past the aim, toward the opposite side and slightly down, so the
            // stroke follows through instead of stopping at the target.
            var arcPoint = aim - root.right * (direction * .7f * root.lossyScale.x) - root.up * (.22f * root.lossyScale.x);
            var wantedPalm = Vector3.Lerp(shoulderPoint, outPoint, recoil);
            // midStrike is the eased strike value at the strike time. With a 0.18 to 0.1 window it
            // is SmoothStep(0.643), about 0.708. Strike values below that travel from out to aim,
            // higher values go from aim along the arc.
            float midStrike = Ease(start, start - .18f, start + .1f);
            if (strike > 0) wantedPalm = strike <= midStrike ? Vector3.Lerp(outPoint, aim, strike / midStrike)
                : Vector3.Lerp(aim, arcPoint, (strike - midStrike) / (1 - midStrike));
            wantedPalm = Vector3.Lerp(wantedPalm, shoulderPoint, swing);
            // When active is low, the hand stays near its current placement instead of jumping to
            // the computed path.
            wantedPalm = Vector3.Lerp(hand.TransformPoint(palmBase), wantedPalm, active);
            AimAirArm(root, upper, lower, hand, wantedPalm, direction, palmBase, fingersBase,
                root0.rotation, active * (1f - swing), direction * 22f * Mathf.Sin(strike * Mathf.PI) * active * (1f - swing));
        }
    }

    /// <summary>
    /// Two-bone IK that returns one leg's foot to its rest-bound position and rotation after the
    /// body above has been twisted. The knee is bent toward the front and slightly outward.
    /// </summary>
    private static void PlantSlapLeg(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, string side)
    {
        var thigh = bones["Thigh" + side];
        var shin = bones["Shin" + side];
        var foot = bones["Foot" + side];
        var basis = BindAirBone(root, foot, rest);
        var goal = (Vector3)basis.GetColumn(3);
        var origin = thigh.position;
        float length = Vector3.Distance(origin, shin.position);
        float reach = Vector3.Distance(shin.position, foot.position);
        var offset = goal - origin;
        // Distance is clamped just inside what the two segments can span, so the cosine-rule terms
        // below stay real.
        float distance = Mathf.Clamp(offset.magnitude,
            Mathf.Abs(length - reach) + .0001f, length + reach - .0001f);
        var direction = offset.normalized;
        // Cosine rule: with thigh 3, shin 2 and distance 4, along = (9 − 4 + 16) / 8 = 2.625, and
        // the knee sits sqrt(9 − 6.89) ≈ 1.45 off the hip–foot line toward the pole.
        float along = (length * length - reach * reach + distance * distance) / (2 * distance);
        var pole = Vector3.ProjectOnPlane(
            root.forward + root.right * (side == ".L" ? -.12f : .12f), direction).normalized;
        var knee = origin + direction * along + pole * Mathf.Sqrt(Mathf.Max(0, length * length - along * along));
        // Each segment is turned from where its child is to where it should be. The thigh is done
        // first, because it moves the shin's position.
        thigh.rotation = Quaternion.FromToRotation(shin.position - origin, knee - origin) * thigh.rotation;
        shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, goal - shin.position) * shin.rotation;
        foot.rotation = basis.rotation;
    }

    /// <summary>
    /// Returns the world matrix a bone would have if every bone between root and it were in its
    /// rest pose, using unit local scale. Every transform on that path must be in rest, or the
    /// lookup throws.
    /// </summary>
    private static Matrix4x4 BindAirBone(Transform root, Transform bone, Dictionary<Transform, Pose> rest)
    {
        var stack = new Stack<Transform>();
        for (var parent = bone; parent != root && parent != null; parent = parent.parent)
            stack.Push(parent);
        var matrix = root.localToWorldMatrix;
        while (stack.Count > 0)
        {
            var pose = rest[stack.Pop()];
            matrix *= Matrix4x4.TRS(pose.position, pose.rotation, Vector3.one);
        }
        return matrix;
    }

    /// <summary>
    /// Poses one arm so the palm lands on palmGoal. The hand is rotated to point its fingers away
    /// from the shoulder, blended with the guard rotation by weight and rolled about the root's
    /// forward axis. The hand bone goal is then backed off by the palm offset, and the elbow is
    /// solved by the cosine rule.
    /// </summary>
    private static void AimAirArm(Transform root, Transform upper, Transform fore, Transform hand,
        Vector3 palmGoal, float side, Vector3 palmLocal, Vector3 fingersLocal, Quaternion guardRotation, float weight, float roll)
    {
        float scale = root.lossyScale.x;
        var palmDirection = (palmGoal - upper.position).normalized;
        var wantedRotation = Quaternion.FromToRotation(hand.TransformDirection(fingersLocal), palmDirection) * hand.rotation;
        wantedRotation = Quaternion.Slerp(guardRotation, Quaternion.AngleAxis(roll, root.forward) * wantedRotation, weight);
        // palmLocal is offset from the hand bone, so the hand bone must sit that offset behind the
        // palm goal in the wanted rotation.
        var fingerGoal = palmGoal - wantedRotation * (palmLocal * scale);
        var shoulder = upper.position;
        float upperLength = Vector3.Distance(shoulder, fore.position);
        float lowerLength = Vector3.Distance(fore.position, hand.position);
        var offset = fingerGoal - shoulder;
        float distance = Mathf.Clamp(offset.magnitude,
            Mathf.Abs(upperLength - lowerLength) + .001f * scale, upperLength + lowerLength - .001f * scale);
        var direction = offset.normalized;
        float along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2 * distance);
        // Pole points outward to this arm's side and somewhat down, so the elbow bends out and
        // low.
        var outward = root.right * side - root.up * .35f;
        var pole = Vector3.ProjectOnPlane(outward, direction).normalized;
        var elbow = shoulder + direction * along + pole * Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
        upper.rotation = Quaternion.FromToRotation(fore.position - shoulder, elbow - shoulder) * upper.rotation;
        fore.rotation = Quaternion.FromToRotation(hand.position - fore.position, fingerGoal - fore.position) * fore.rotation;
        hand.rotation = wantedRotation;
    }

    /// <summary>
    /// Adds the throw motion to the bite pose. The neck lifts from 2.92, the head and chest wind up
    /// until 3.48 and fling after it, so AirThrowTime 3.65 falls mid-fling. Everything fades out by
    /// AirBiteDuration.
    /// </summary>
    private static void ApplyAirThrowPose(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, float time)
    {
        float lift = Ease(time, 2.92f, 3.42f) * (1f - Ease(time, 4.12f, AirBiteDuration));
        float windUp = Ease(time, 3.02f, 3.48f) * (1f - Ease(time, 3.48f, 3.72f));
        float fling = Ease(time, 3.48f, 3.76f) * (1f - Ease(time, 4.12f, AirBiteDuration));
        TwistInWorld(bones["Neck"], root.right, -8f * lift);
        TwistInWorld(bones["Head"], root.up, -20f * windUp + 34f * fling);
        TwistInWorld(bones["Chest"], root.up, -7f * windUp + 12f * fling);
    }

    /// <summary>
    /// Poses one of 45 air samples for FitBoxes. Samples 0 to 17 are claws at the two strike times,
    /// and 18 to 44 are bites at three throw times. Aims lie on a 3 by 3 grid in front of the body:
    /// across −0.9, 0 and 0.9, at heights 1.2, 3.3 and 5.4.
    /// </summary>
    private static void FitAirSample(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, int sample)
    {
        bool bite = sample >= 18;
        int index = bite ? sample - 18 : sample;
        var head = bones["Head"];
        var mouth = head.InverseTransformPoint(root.TransformPoint(new Vector3(0, 5.64f, .97f)));
        var aim = root.TransformPoint(new Vector3((index % 3 - 1) * .9f, 1.2f + index / 3 % 3 * 2.1f, 1.15f));
        float crouch = BiteCrouchAmount(root, aim);
        var rotations = new Quaternion[BiteChain.Length];
        SolveBite(root, bones, rest, mouth, aim, rotations, crouch);
        // SolveBite leaves bones posed, so everything is reset to rest before the sampled pose is
        // applied.
        foreach (var entry in rest)
        {
            entry.Key.localPosition = entry.Value.position;
            entry.Key.localRotation = entry.Value.rotation;
        }
        if (bite)
        {
            float time = index < 9 ? 3.48f : index < 18 ? 3.78f : 4.45f;
            ApplyBitePose(root, bones, rest, rotations, time, crouch);
            ApplyAirThrowPose(root, bones, rest, time);
            return;
        }
        ApplyAirClawPose(root, bones, rest, aim, index < 9 ? 1.65f : 2.9f);
    }

    /// <summary>
    /// Picks the enemy to face and chase. Near flyers (priority 0) come first, then ground units
    /// (1), then far flyers (2). Within a priority the lowest score wins, and the current enemy
    /// gets an 18 percent discount so the choice does not flip between close rivals.
    /// </summary>
    private Unit SelectCombatEnemy(IEnumerable<Unit> units)
    {
        Unit best = null;
        int bestPriority = int.MaxValue;
        float bestScore = float.PositiveInfinity;
        var facing = Quaternion.Euler(0, heading, 0) * Vector3.forward;
        foreach (var unit in units)
        {
            if (!Hostile(unit)) continue;
            var delta = AirTargets.Position(unit) - Body.position;
            // 202500 is 450 squared. Within 450 units the distance is measured to the unit's live
            // surface instead of its anchor position.
            if (delta.sqrMagnitude < 202500f)
            {
                // Account for the visible torso heights rather than the higher aerial anchor.
                var surface = Body.position + Vector3.up * Mathf.Clamp(delta.y, 0, ShodaiPlugin.TargetHeight * .72f);
                delta = LiveContact(unit, surface, Visual.transform.lossyScale.x * .09f) - Body.position;
            }
            bool flying = AirTargets.IsFlying(unit);
            int priority = flying ? (delta.sqrMagnitude <= AirPriorityRange * AirPriorityRange ? 0 : 2) : 1;
            var planar = Vector3.ProjectOnPlane(delta, Vector3.up);
            // Vertical offset weighs 0.42 per unit for flyers and 0.13 for ground units, and each
            // degree off the facing adds 0.17. A flyer 40 units away flat, 10 up and 30 degrees
            // off scores 40 + 4.2 + 5.1 = 49.3.
            float score = planar.magnitude + Mathf.Abs(delta.y) * (flying ? .42f : .13f) +
                Vector3.Angle(facing, planar) * .17f;
            if (unit == enemy) score *= .82f;
            // Equal scores keep the earlier unit, so roster order breaks ties.
            if (priority > bestPriority || (priority == bestPriority && score >= bestScore)) continue;
            bestPriority = priority; bestScore = score; best = unit;
        }
        return best;
    }

    /// <summary>
    /// contacts holds the last time each unit touched a foot or attack, and damagedAt the last time
    /// it was damaged by one. FootContacts uses both to space out repeated damage.
    /// </summary>
    private readonly Dictionary<Unit, float> contacts = new();
    private readonly Dictionary<Unit, float> damagedAt = new();
    /// <summary>
    /// Units already hit by the current tail sweep; cleared when each sweep starts.
    /// </summary>
    private readonly HashSet<Unit> tailVictims = new();

    public readonly List<BodyPart> Parts = new();
    public string MotionStatus = "initializing";
    /// <summary>
    /// lastStep is the walk step index that last produced a footfall. poll accumulates time toward
    /// the next foot contact check.
    /// </summary>
    private int lastStep = -1; private float poll;

    /// <summary>
    /// Prepares a bite from the rest pose. The mouth and jaw points and the head axes are captured
    /// in bone space, a first aim and crouch are solved, and those rotations become both the
    /// current and the desired pose so the bite starts without a turn-in.
    /// </summary>
    private void BeginBite()
    {
        aerialBite = false;
        RestorePose();
        var visual = Visual.transform;
        var head = roarBones["Head"];
        // Offsets are read while the skeleton is at rest, so converting them into head or jaw
        // space gives fixed points on those bones.
        biteMouthLocal = head.InverseTransformPoint(visual.TransformPoint(new Vector3(0, 5.64f, .97f)));
        biteUpperLocal = head.InverseTransformPoint(visual.TransformPoint(new Vector3(0, 5.7f, .99f)));
        biteLowerLocal = roarBones["Jaw"].InverseTransformPoint(visual.TransformPoint(new Vector3(0, 5.61f, .99f)));
        biteForwardLocal = head.InverseTransformDirection(visual.forward);
        biteRightLocal = head.InverseTransformDirection(visual.right);
        var aim = LiveBiteAim(head.TransformPoint(biteMouthLocal));
        biteCrouch = biteDesiredCrouch = BiteCrouchAmount(visual, aim);
        SolveBite(visual, roarBones, restPose, biteMouthLocal, aim, biteRotations, biteCrouch);
        for (int i = 0; i < biteRotations.Length; i++)
            biteDesiredRotations[i] = biteRotations[i];
        RestorePose();
        BiteCount++;
        LastBiteDamage = 0f;
        biteHit = false;
        haveBiteSweep = false;
        // First aim refresh happens at attack time 0.08, then every 0.08 after that.
        nextBiteRetarget = .08f;
    }

    private Vector3 LiveBiteAim(Vector3 mouth)
        => LiveContact(attackTarget, mouth, Visual.transform.lossyScale.x * .07f, .1f);

    /// <summary>
    /// Crouch is 0.26 when the aim is at or below 0.6 in the root's local height and 0 at 1.9 or
    /// above. Between, it is linear: an aim at 1.25 gives 0.13.
    /// </summary>
    private static float BiteCrouchAmount(Transform root, Vector3 aim)
        => .26f * (1f - Mathf.InverseLerp(.6f, 1.9f, root.InverseTransformPoint(aim).y));

    /// <summary>
    /// Lowers the pelvis by amount (in root units) and shifts it back by 18 percent of that. Each
    /// leg is then IK-solved so its foot stays at the world position and rotation it had before the
    /// shift. The legs are first reset to rest, so repeated calls do not accumulate.
    /// </summary>
    private static void ApplyBiteCrouch(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, float amount)
    {
        var pelvis = bones["Pelvis"];
        pelvis.localPosition = rest[pelvis].position;
        foreach (var side in new[] { ".L", ".R" })
            foreach (var prefix in new[] { "Thigh", "Shin", "Foot" })
            {
                var bone = bones[prefix + side];
                bone.localPosition = rest[bone].position;
                bone.localRotation = rest[bone].rotation;
            }
        // A zero crouch returns right after the reset, leaving legs and pelvis exactly at rest.
        if (amount <= .00001f) return;
        var feet = new[] { bones["Foot.L"], bones["Foot.R"] };
        var feetPoints = feet.Select(foot => foot.position).ToArray();
        var feetRotations = feet.Select(foot => foot.rotation).ToArray();
        float scale = root.lossyScale.x;
        pelvis.localPosition += pelvis.parent.InverseTransformVector(
            (-root.up * amount - root.forward * amount * .18f) * scale);
        for (int i = 0; i < feet.Length; i++)
        {
            string side = i == 0 ? ".L" : ".R";
            var thigh = bones["Thigh" + side];
            var shin = bones["Shin" + side];
            var foot = feet[i];
            var origin = thigh.position;
            float length = Vector3.Distance(origin, shin.position);
            float reach = Vector3.Distance(shin.position, foot.position);
            var offset = feetPoints[i] - origin;
            // The clamp keeps the target distance inside the leg's reach, so the square root below
            // cannot go negative.
            float distance = Mathf.Clamp(offset.magnitude, Mathf.Abs(length - reach) + .001f * scale,
                length + reach - .001f * scale);
            var direction = offset.normalized;
            float along = (length * length - reach * reach + distance * distance) / (2 * distance);
            var pole = Vector3.ProjectOnPlane(root.forward, direction).normalized;
            var knee = origin + direction * along + pole * Mathf.Sqrt(Mathf.Max(0, length * length - along * along));
            thigh.rotation = Quaternion.FromToRotation(shin.position - origin, knee - origin) * thigh.rotation;
            shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, feetPoints[i] - shin.position) * shin.rotation;
            foot.rotation = feetRotations[i];
        }
    }

    /// <summary>
    /// Finds pitch angles for Spine, Chest, Neck and Head that bring the mouth onto aim. Yaw is
    /// applied to the spine only, and the bones are iterated head-down, each moving at most 18
    /// degrees per pass within its table limits. It writes the final local rotations to output and
    /// leaves the skeleton in the solved pose.
    /// </summary>
    private static void SolveBite(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, Vector3 mouthLocal, Vector3 aim, Quaternion[] output, float crouch)
    {
        ApplyBiteCrouch(root, bones, rest, crouch);
        var head = bones["Head"];
        var local = root.InverseTransformPoint(aim);
        // Depth is floored at 0.15, so an aim beside or behind the body still gives a yaw, which
        // is clamped to ±80 degrees.
        float yaw = Mathf.Clamp(Mathf.Atan2(local.x, Mathf.Max(.15f, local.z)) * Mathf.Rad2Deg, -80f, 80f);
        var axis = Quaternion.AngleAxis(yaw, root.up) * root.right;
        // bias grows from 0 to 1 as the mouth rises from level with the aim to 5.2 root units
        // above it. The starting pitches are scaled by it, so low targets begin already bent down.
        float bias = Mathf.InverseLerp(0f, 5.2f, root.InverseTransformPoint(head.TransformPoint(mouthLocal)).y
            - root.InverseTransformPoint(aim).y);
        var pitch = new[] { 80f * bias, 34f * bias, 24f * bias, 12f * bias };
        // Eighteen passes of per-bone correction; each angle is measured in the plane that the
        // yawed pitch axis turns.
        for (int step = 0; step < 18; step++)
        {
            ApplyBiteChain(root, bones, rest, yaw, axis, pitch);
            for (int i = BiteChain.Length - 1; i >= 0; i--)
            {
                var bone = bones[BiteChain[i]];
                var center = bone.position; // raising a bone does not translate it
                var mouth = head.TransformPoint(mouthLocal) - center;
                var wanted = aim - center;
                var projected = Vector3.ProjectOnPlane(mouth, axis);
                var target = Vector3.ProjectOnPlane(wanted, axis);
                if (projected.sqrMagnitude < .0001f || target.sqrMagnitude < .0001f)
                    continue;
                float angle = Vector3.SignedAngle(projected, target, axis);
                pitch[i] = Mathf.Clamp(pitch[i] + Mathf.Clamp(angle, -18f, 18f),
                    MinBitePitch[i], MaxBitePitch[i]);
                ApplyBiteChain(root, bones, rest, yaw, axis, pitch);
            }
        }
        for (int i = 0; i < BiteChain.Length; i++)
            output[i] = bones[BiteChain[i]].localRotation;
    }

    /// <summary>
    /// Writes a set of chain angles onto the bones. The spine is set from rest, then yawed and
    /// pitched in world space. The other chain bones are set from rest about the same pitch axis,
    /// so every call replaces the previous angles.
    /// </summary>
    private static void ApplyBiteChain(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, float yaw, Vector3 axis, float[] pitch)
    {
        var spine = bones["Spine"];
        spine.localRotation = rest[spine].rotation;
        TwistInWorld(spine, root.up, yaw);
        TwistInWorld(spine, axis, pitch[0]);
        for (int i = 1; i < BiteChain.Length; i++)
            RotateRoarBone(bones[BiteChain[i]], rest, axis, pitch[i]);
    }

    /// <summary>
    /// Poses the bite at a given attack time. Weight ramps in from 0.15 to 2.48, holds through
    /// BiteDamageEnd, and returns by BiteDuration. The jaw opens from 0.65 to 2.28 and snaps shut
    /// from 2.48 to 2.79, inside the damage window that opens at 2.4.
    /// </summary>
    private static void ApplyBitePose(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, Quaternion[] rotations, float time, float crouch)
    {
        float active = Ease(time, .15f, 2.48f) * (1f - Ease(time, BiteDamageEnd, BiteDuration));
        float jaw = Ease(time, .65f, 2.28f) * (1f - Ease(time, 2.48f, 2.79f));
        ApplyBiteCrouch(root, bones, rest, crouch * active);
        for (int i = 0; i < BiteChain.Length; i++)
        {
            var bone = bones[BiteChain[i]];
            // Rotations are blended from rest by the weight, so a bite target's pose comes in and
            // goes out smoothly.
            bone.localRotation = Quaternion.Slerp(rest[bone].rotation, rotations[i], active);
        }
        RotateRoarBone(bones["Jaw"], rest, bones["Head"].right, 34f * jaw);
        RotateRoarBone(bones["UpperArm.L"], rest, root.forward, 11f * active);
        RotateRoarBone(bones["UpperArm.R"], rest, root.forward, -11f * active);
    }

    /// <summary>
    /// Poses one of 45 bite samples for FitBoxes. Indices 0 to 20 form a 3-wide, 7-deep grid of
    /// aims, with the centre column at a different third coordinate than the sides. Indices 21 to
    /// 44 place aims at four side offsets in three rows. Each is solved, then applied at a fixed
    /// attack time.
    /// </summary>
    private static void FitBiteSample(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, int index)
    {
        const int ground = 21;
        var head = bones["Head"];
        var mouth = head.InverseTransformPoint(root.TransformPoint(new Vector3(0, 5.64f, .97f)));
        var rotations = new Quaternion[BiteChain.Length];
        float x = (index % 3 - 1) * 1.4f;
        float z = .2f + index / 3 % 7 * .85f;
        float height = x == 0 ? 1f : .2f;
        float time = index % 2 == 0 ? 2.45f : 1.75f;
        if (index >= ground)
        {
            var sideOffsets = new[] { -.92f, -.72f, .72f, .92f };
            int grid = index - ground;
            x = sideOffsets[grid % 4];
            z = .15f + grid / 4 % 3 * .3f;
            height = .38f;
            time = grid < 12 ? 2.95f : 1.75f;
        }
        var aim = root.TransformPoint(new Vector3(x, z, height));
        float crouch = BiteCrouchAmount(root, aim);
        SolveBite(root, bones, rest, mouth, aim, rotations, crouch);
        foreach (var name in BiteChain)
            bones[name].localRotation = rest[bones[name]].rotation;
        ApplyBitePose(root, bones, rest, rotations, time, crouch);
    }

    /// <summary>
    /// Advances the bite pose one step. Until attack time 2.82 the aim is re-solved every 0.08
    /// toward the target's live surface. The current rotations and crouch then move toward the
    /// latest solution at a capped rate, so a moving target is followed smoothly, not by snapping.
    /// </summary>
    private void UpdateBite()
    {
        var visual = Visual.transform;
        var head = roarBones["Head"];
        if (Alive(attackTarget) && attackTime < 2.82f && attackTime >= nextBiteRetarget)
        {
            Physics.SyncTransforms();
            var aim = LiveBiteAim(head.TransformPoint(biteMouthLocal));
            biteDesiredCrouch = BiteCrouchAmount(visual, aim);
            // Solve with a known yaw/centre, then restore the shared rest pose before applying.
            // This keeps the live contact scan and final bite transform on the same numbers.
            SolveBite(visual, roarBones, restPose, biteMouthLocal, aim, biteDesiredRotations, biteDesiredCrouch);
            RestorePose();
            nextBiteRetarget = attackTime + .08f;
        }
        for (int i = 0; i < biteRotations.Length; i++)
            biteRotations[i] = Quaternion.RotateTowards(biteRotations[i], biteDesiredRotations[i], 55f * Time.fixedDeltaTime * AttackAnimationRate);
        // Crouch changes by at most 0.18 × 1.3 = 0.234 root units per second.
        biteCrouch = Mathf.MoveTowards(biteCrouch, biteDesiredCrouch, Time.fixedDeltaTime * .18f * AttackAnimationRate);
        ApplyBitePose(visual, roarBones, restPose, biteRotations, attackTime, biteCrouch);
        MotionStatus = "bite";
    }

    /// <summary>
    /// Tests the closed mouth box against the attack target during the damage window. A direct
    /// overlap is tried first, then a box swept from the previous step's centre. At most one hit
    /// per bite, and only when health actually drops.
    /// </summary>
    private void ResolveBiteContact(float previousTime)
    {
        var visual = Visual.transform;
        var head = roarBones["Head"];
        var upper = head.TransformPoint(biteUpperLocal);
        var lower = roarBones["Jaw"].TransformPoint(biteLowerLocal);
        var center = (upper + lower) * .5f;
        var forward = head.TransformDirection(biteForwardLocal).normalized;
        var right = head.TransformDirection(biteRightLocal).normalized;
        var up = Vector3.Cross(forward, right).normalized;
        var rotation = Quaternion.LookRotation(forward, up);
        float scale = visual.lossyScale.x;
        // Box width is 0.32 of the scale. Height and depth are half the jaw gap along each axis
        // plus 0.11 and 0.21 of the scale, which is where ProbeAirReach's 0.21 reach comes from.
        var halfExtents = new Vector3(.32f * scale,
            Mathf.Abs(Vector3.Dot(upper - lower, up)) * .5f + .11f * scale,
            Mathf.Abs(Vector3.Dot(upper - lower, forward)) * .5f + .21f * scale);
        // The window opens at BiteDamageStart and includes the step that crosses BiteDamageEnd.
        bool activeFrame = attackTime >= BiteDamageStart && previousTime < BiteDamageEnd;
        var previousC = previousBiteCenter;
        bool haveSweep = haveBiteSweep;
        var previousRotation = haveSweep ? Quaternion.Slerp(previousBiteRotation, rotation, .5f) : rotation;
        // The current centre and rotation are stored before any early return, so the sweep always
        // starts from the last step's mouth.
        previousBiteCenter = center;
        previousBiteRotation = rotation;
        haveBiteSweep = true;
        if (biteHit || !activeFrame || !Hostile(attackTarget) || attackTarget.data.immunityForSeconds > 0f)
            return;
        Physics.SyncTransforms();
        int count = combatQueries.Box(center, halfExtents, rotation);
        bool direct = false;
        for (int i = 0; i < count && !direct; i++) direct = IsBiteTargetCollider(combatQueries.Hits[i], center);
        var delta = center - previousC;
        // The sweep is skipped on the first sample, for a negligible move, or when the mouth
        // jumped 0.85 of the scale or more in one step.
        if (!direct && haveSweep && delta.sqrMagnitude > 1e-6f && delta.magnitude < scale * .85f)
        {
            count = combatQueries.SweepBox(previousC, halfExtents, delta, previousRotation);
            for (int i = 0; i < count && !direct; i++) direct = IsBiteTargetCollider(combatQueries.Swept[i].collider, center);
        }
        if (!direct) return;
        float previousHealth = attackTarget.data.health;
        // Marking contact and damage time also holds back FootContacts from damaging the same unit
        // in the next 0.18 to 0.2 seconds.
        contacts[attackTarget] = damagedAt[attackTarget] = Time.time;
        // A ground bite asks for 100000 damage and an air bite for 30000; LastBiteDamage records
        // what health actually lost.
        attackTarget.data.healthHandler.TakeDamage(20000f * (aerialBite ? 1.5f : 5f), forward, Unit, DamageType.Impact);
        LastBiteDamage = Mathf.Max(0, previousHealth - attackTarget.data.health);
        if (LastBiteDamage <= 0) return;
        biteHit = true;
        ShodaiPlugin.Log.LogInfo("BITE_HIT damage=" + LastBiteDamage + " target=" + attackTarget.GetInstanceID());
        if (aerialBite) OnAirBiteContact(center);
        if (ScreenShake.Instance != null) ScreenShake.Instance.AddForce(Vector3.up * .055f, center);
    }

    /// <summary>
    /// A collider counts only if it belongs to the bite target and no terrain stands between the
    /// mouth centre and its nearest point.
    /// </summary>
    private bool IsBiteTargetCollider(Collider collider, Vector3 mouth)
    {
        return ShodaiCombatTargets.Owner(collider) == attackTarget &&
            ContactClear(mouth, ShodaiCombatTargets.Closest(collider, mouth));
    }

    /// <summary>
    /// Alive, not this unit, on another team, and able to take damage.
    /// </summary>
    private bool Hostile(Unit target)
        => Alive(target) && target != Unit && target.Team != Unit.Team && target.data.healthHandler != null;

    private Vector3 LiveContact(Unit target, Vector3 from, float inset, float lead = 0f)
        => ShodaiCombatTargets.Info(target).Aim(from, inset, lead, Visual.transform.lossyScale.x * .15f);

    /// <summary>
    /// Returns false when terrain lies between from and point. Points within 0.2 always pass. The
    /// ray stops 0.12 short of the point and ignores terrain hits in its first 0.06, so surfaces at
    /// either end do not block it.
    /// </summary>
    private bool ContactClear(Vector3 from, Vector3 point)
    {
        var delta = point - from;
        float distance = delta.magnitude;
        if (distance <= .2f) return true;
        int count = combatQueries.Raycast(from, delta / distance, distance - .12f);
        for (int i = 0; i < count; i++)
            if (combatQueries.Rays[i].distance > .06f && ShodaiCombatTargets.Terrain(combatQueries.Rays[i].collider))
                return false;
        return true;
    }

    /// <summary>
    /// Turns the body toward point on the ground plane at up to maximumRate degrees per second.
    /// Rate changes are limited to 32 degrees per second squared. With a 30 degree error and a
    /// maximum of 12, the wanted rate is clamp(66) = 12, reached after 0.375 seconds. Lean is
    /// relaxed toward zero while turning in place.
    /// </summary>
    private void TurnToward(Vector3 point, float maximumRate)
    {
        var direction = Vector3.ProjectOnPlane(point - Body.position, Vector3.up);
        if (direction.sqrMagnitude < .01f) return;
        float wanted = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        float error = Mathf.DeltaAngle(heading, wanted), delta = Time.fixedDeltaTime;
        turnSpeed = Mathf.MoveTowards(turnSpeed, Mathf.Clamp(error * 2.2f, -maximumRate, maximumRate), 32f * delta);
        heading = Mathf.MoveTowardsAngle(heading, wanted, Mathf.Abs(turnSpeed) * delta);
        leanPitch = Mathf.MoveTowards(leanPitch, 0, 5 * delta); leanRoll = Mathf.MoveTowards(leanRoll, 0, 5 * delta);
        Body.MoveRotation(Quaternion.Euler(leanPitch, heading, leanRoll));
    }

    /// <summary>
    /// After death, the sum of the ragdoll bodies. Before it, the main body plus the nearly
    /// massless old rigs.
    /// </summary>
    public float TotalMass => RagdollActive ? DeathBodies.Sum(rig => rig.mass) :
        Body.mass + oldRigs.Sum(rig => rig.mass);

    public int RoarCount { get; private set; }
    public bool Roaring => roarRemaining > 0f;
    public float GroundLevel => ground;
    // Height of its actual support points, not the pelvis or back above them.
    public float SupportOffset => support;
    public int TailSweepCount { get; private set; }
    public float LastTailDamage { get; private set; }
    public int StompCount { get; private set; }
    public float LastStompDamage { get; private set; }
    /// <summary>
    /// True only while the game state service reports the battle state; false when the service is
    /// absent.
    /// </summary>
    public static bool Battle
    {
        get
        {
            var manager = ServiceLocator.GetService<GameStateManager>();
            return manager != null && manager.GameState == GameState.BattleState;
        }
    }

    /// <summary>
    /// Replaces the unit's rig with this component's own. It must run once before any update, since
    /// FixedUpdate returns until ready is set. BuildBoxes must come before the tail and foot
    /// lookups, because it fills Parts and the bone tables.
    /// </summary>
    public void Initialize(Unit u, GameObject v, float scale)
    {
        Unit = u; Visual = v;
        oldRigs = GetComponentsInChildren<Rigidbody>(true);
        oldColliders = GetComponentsInChildren<Collider>(true);
        // Gameplay only drives the replacement root. Disable duplicate frame drivers.
        foreach (var monobehaviour in GetComponentsInChildren<MonoBehaviour>(true))
            if (monobehaviour != this && !(monobehaviour is ShodaiVisual) && !(monobehaviour is AssetLifetime)
                && !(monobehaviour is Unit) && !(monobehaviour is DataHandler) && !(monobehaviour is HealthHandler)
                && !(monobehaviour is TeamHolder) && !ShodaiPlacement.IsNativePlacementObject(monobehaviour) && !monobehaviour.transform.IsChildOf(v.transform))
            {
                monobehaviour.enabled = false;
                if (monobehaviour is Landfall.MonoBatch.BatchedMonobehaviour batched)
                    ServiceLocator.GetService<Landfall.MonoBatch.MonoBatchService>().RemoveBatchedBehaviour(batched);
            }
        // Old rigs stay in the hierarchy but become kinematic, weightless and effectively
        // massless, so they cannot push or be pushed.
        foreach (var rig in oldRigs) { rig.isKinematic = true; rig.useGravity = false; rig.mass = .0000001f; }
        // The original asset owns broad HitboxEntities/colliders. Keep only
        // engine-placement volumes so every other stale shell is removed.
        foreach (var collider in oldColliders)
            if (!ShodaiPlacement.IsNativePlacementObject(collider)) collider.enabled = false;
        Body = gameObject.AddComponent<Rigidbody>();
        Body.mass = ShodaiPlugin.IceMass * 10;
        // Body starts kinematic; FixedUpdate makes it dynamic only during battle.
        Body.useGravity = true; Body.isKinematic = true;
        Body.constraints = RigidbodyConstraints.FreezeRotation;
        Body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        Body.interpolation = RigidbodyInterpolation.Interpolate; Body.solverIterations = 12;
        // Centre of mass sits 2.5 visual units above the visual root.
        Body.maxDepenetrationVelocity = 5; Body.centerOfMass = transform.InverseTransformPoint(
            v.transform.TransformPoint(new Vector3(0, 2.5f, 0)));
        // A relay is added only when nothing above already provides a Damagable.
        if (transform.GetComponentInParent<Damagable>() == null)
            gameObject.AddComponent<GodzillaDamageRelay>().Owner = u;

        walk = v.GetComponent<Animation>(); walk.Stop();
        BuildBoxes();
        tailParts = Parts.Where(part => part.Name.StartsWith("Tail.", StringComparison.Ordinal)).ToArray();
        previousTailCenters = new Vector3[tailParts.Length];
        previousTailRotations = new Quaternion[tailParts.Length];
        var feet = Parts.Where(p => p.Foot).ToArray();
        // Support height and the gait both depend on exactly two foot boxes, so any other count
        // stops initialisation.
        if (feet.Length != 2) throw new Exception("Need exactly two foot boxes");
        // support is the distance from the root down to the lowest foot box bottom, plus 0.04.
        // With the root at 10 and the feet reaching 7.5, it is 2.54.
        support = transform.position.y - feet.Min(p => p.Box.bounds.min.y) + .04f;
        if (TerrainY(transform.position, out var terrainY)) { ground = terrainY;
            // The body snaps onto the terrain only when it is already within 1.5 of it, so a
            // placement well above the ground is left to gravity.
            if (Mathf.Abs(Body.position.y - terrainY) < 1.5f) Body.position = new Vector3(Body.position.x, terrainY + support, Body.position.z); }
        u.data.health = u.data.maxHealth = 2500000f; u.data.takeFallDamage = false; u.data.immunityForSeconds = 0;
        // Built-in contact weapons are disabled; all damage comes from the procedural attacks
        // here.
        foreach (var weapon in GetComponentsInChildren<CollisionWeapon>(true))
        {
            weapon.damage = 20000f; weapon.staticDamageValue = true;
            weapon.enabled = false;
        }
        var holder = GetComponentInChildren<RigidbodyHolder>();
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var colliders = Parts.Select(p => p.Box).ToArray();
        // The holder's private arrays are replaced so engine code that walks them sees only the
        // new body and boxes.
        typeof(RigidbodyHolder).GetField("allRigs", flags).SetValue(holder, new[] { Body });
        typeof(RigidbodyHolder).GetField("allDrags", flags).SetValue(holder, new[] { new Vector2(Body.drag, Body.angularDrag) });
        holder.defaultDrags = new[] { new Vector2(Body.drag, Body.angularDrag) };
        typeof(RigidbodyHolder).GetField("allColliders", flags).SetValue(holder, colliders);
        typeof(RigidbodyHolder).GetField("allPhysicMats", flags).SetValue(holder, colliders.Select(c => c.sharedMaterial).ToArray());
        holder.massMultiplier = 1f; u.data.mainRig = Body;
        KaijuProject.KaijuDamageVolumes.Register(u, Body, colliders);
        heading = Body.rotation.eulerAngles.y;
        // SyncNative copies the bones to the unit's data before placement refreshes.
        ready = true; SyncNative(); ShodaiPlacement.Refresh(u);
    }

    /// <summary>
    /// Measures per-bone boxes for collision. Each bone starts with a box around the vertices it
    /// dominates in bind pose. The skeleton is then driven through 237 sampled poses, and each box
    /// grows to enclose those vertices in every pose. It returns boxes keyed by bone name, with arm
    /// and thigh boxes padded further. The visual is left in its rest pose.
    /// </summary>
    public static Dictionary<string, Bounds> FitBoxes(GameObject visual, Animation walk)
    {
        // Bind pose: every vertex joins the box of its most strongly weighted bone.
        var samples = new Dictionary<Transform, List<Vector3>>();
        foreach (var renderer in visual.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            var rendererBones = renderer.bones;
            var source = renderer.sharedMesh;
            var vertices = source.vertices;
            var skinWeights = source.boneWeights;
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                var w = skinWeights[vertex];
                // The vertex goes to its most strongly weighted bone; on a tie, the lower
                // influence slot wins.
                var index = w.boneIndex0; float best = w.weight0;
                if (w.weight1 > best) { best = w.weight1; index = w.boneIndex1; }
                if (w.weight2 > best) { best = w.weight2; index = w.boneIndex2; }
                if (w.weight3 > best) index = w.boneIndex3;
                var bone = rendererBones[index];
                if (!samples.TryGetValue(bone, out var points))
                {
                    points = new List<Vector3>();
                    samples.Add(bone, points);
                }
                points.Add(bone.InverseTransformPoint(renderer.transform.TransformPoint(vertices[vertex])));
            }
        }
        var dictionary = new Dictionary<Transform, Bounds>();
        foreach (var entry in samples)
        {
            // Bounds start at the first vertex instead of the origin, so a bone's box does not
            // stretch to include its own pivot.
            var bounds = new Bounds(entry.Value[0], Vector3.zero);
            foreach (var point in entry.Value)
                bounds.Encapsulate(point);
            dictionary.Add(entry.Key, bounds);
        }
        samples.Clear();
        // Ragdoll boxes use only the bind-pose fit, taken before the pose growth below.
        ShodaiPlugin.RagdollBounds = dictionary.ToDictionary(kv => kv.Key.name, kv => kv.Value);
        var rest = visual.GetComponentsInChildren<Transform>().ToDictionary(t => t, t => new Pose(t.localPosition, t.localRotation));
        var skinned = visual.GetComponentsInChildren<SkinnedMeshRenderer>();
        // Dominant bone per vertex is computed once per renderer, with the same tie rule as above,
        // and reused for every sample.
        var dominant = new Dictionary<SkinnedMeshRenderer, int[]>();
        foreach (var renderer in skinned)
            dominant[renderer] = renderer.sharedMesh.boneWeights.Select(w =>
                w.weight0 >= w.weight1 && w.weight0 >= w.weight2 && w.weight0 >= w.weight3 ? w.boneIndex0 :
                w.weight1 >= w.weight2 && w.weight1 >= w.weight3 ? w.boneIndex1 :
                w.weight2 >= w.weight3 ? w.boneIndex2 : w.boneIndex3).ToArray();
        var walkClip = walk.GetClip("Walk_Heavy_5sPerStep_InPlace");
        var named = rest.Keys.ToDictionary(t => t.name);
        // Grow each box over the walk, roar, stomp, tail, bite, air and white heat poses.
        for (int sample = 0; sample <= 236; sample++)
        {
            if (sample <= 20)
                walkClip.SampleAnimation(visual, sample * .5f);
            else
            {
                // Procedural poses are written from rest, so the skeleton is reset before each
                // one.
                foreach (var entry in rest)
                {
                    entry.Key.localPosition = entry.Value.position;
                    entry.Key.localRotation = entry.Value.rotation;
                }
                if (sample >= 174)
                    FitWhiteHeatSample(visual.transform, named, rest, sample - 174);
                else if (sample >= 129)
                    FitAirSample(visual.transform, named, rest, sample - 129);
                else if (sample <= 44)
                    ApplyRoarPose(visual.transform, named, rest, (sample - 20) * .5f);
                else if (sample >= 84)
                    FitBiteSample(visual.transform, named, rest, sample - 84);
                else if (sample >= 60)
                    ApplyTailPose(visual.transform, named, rest, (sample - 60) % 12 * TailDuration / 11f, sample < 72 ? 1f : -1f);
                else if (sample == 59)
                    ApplyStompPose(visual.transform, named, rest, ".L", 2.43f);
                else
                    ApplyStompPose(visual.transform, named, rest, sample <= 51 ? ".L" : ".R", (sample - 45) % 7 * StompImpactTime / 6f);
            }
            foreach (var renderer in skinned)
            {
                var baked = new Mesh();
                renderer.BakeMesh(baked);
                var vertices = baked.vertices;
                var indices = dominant[renderer];
                var rendererBones = renderer.bones;
                var local = new Matrix4x4[rendererBones.Length];
                var grown = new Bounds[rendererBones.Length];
                // Baked vertices are mapped through the renderer's position and rotation with unit
                // scale, then into each bone's local space.
                var meshToWorld = Matrix4x4.TRS(renderer.transform.position, renderer.transform.rotation, Vector3.one);
                for (int i = 0; i < rendererBones.Length; i++)
                {
                    local[i] = rendererBones[i].worldToLocalMatrix * meshToWorld;
                    // Bones with no bind-pose vertices get an empty box here, and it is never
                    // written back, so only bones fitted above can grow.
                    dictionary.TryGetValue(rendererBones[i], out grown[i]);
                }
                for (int vertex = 0; vertex < vertices.Length; vertex++)
                {
                    int index = indices[vertex];
                    grown[index].Encapsulate(local[index].MultiplyPoint3x4(vertices[vertex]));
                }
                for (int i = 0; i < rendererBones.Length; i++)
                    if (dictionary.ContainsKey(rendererBones[i]))
                        dictionary[rendererBones[i]] = grown[i];
                Destroy(baked);
            }
        }
        // The last sample's pose is cleared so the visual leaves this method at rest.
        foreach (var entry in rest)
        {
            entry.Key.localPosition = entry.Value.position;
            entry.Key.localRotation = entry.Value.rotation;
        }
        // Bounds.Expand adds to the full size: thighs grow 0.05 and arm segments 0.08 on each
        // side.
        return dictionary.ToDictionary(kv => kv.Key.name, kv =>
        {
            var bounds = kv.Value;
            if (kv.Key.name.StartsWith("Thigh.", StringComparison.Ordinal))
                bounds.Expand(.1f);
            if (kv.Key.name.StartsWith("UpperArm.", StringComparison.Ordinal) ||
                kv.Key.name.StartsWith("Forearm.", StringComparison.Ordinal) ||
                kv.Key.name.StartsWith("Hand.", StringComparison.Ordinal))
                bounds.Expand(.16f);
            return bounds;
        });
    }

    /// <summary>
    /// Creates one box collider per entry in the plugin's collision bounds, parented to the bone of
    /// that name. It also captures the bone table and rest pose that every pose function uses. Each
    /// box relays damage to this unit and carries this unit's team.
    /// </summary>
    private void BuildBoxes()
    {
        surface = new PhysicMaterial("GodzillaMotorSurface");
        surface.staticFriction = .01f; surface.dynamicFriction = .01f;
        surface.frictionCombine = PhysicMaterialCombine.Minimum;
        var locator = Visual.GetComponentsInChildren<Transform>().ToDictionary(t => t.name);
        roarBones = locator;
        restPose = locator.Values.ToDictionary(t => t, t => new Pose(t.localPosition, t.localRotation));
        // Boxes take the layer of an original solid collider that belongs to a body with health,
        // or the unit's layer if there is none.
        var source = oldColliders.FirstOrDefault(c => !c.isTrigger && c.attachedRigidbody != null && c.attachedRigidbody.GetComponentInParent<HealthHandler>() != null);
        int layer = source != null ? source.gameObject.layer : Unit.gameObject.layer;
        foreach (var item in ShodaiPlugin.CollisionBounds)
        {
            var expanded = item.Value; expanded.Expand(.05f);
            var obj = new GameObject("Collision_" + item.Key); obj.layer = layer;
            obj.transform.SetParent(locator[item.Key], false);
            var box = obj.AddComponent<BoxCollider>();
            box.center = expanded.center;
            // Each box is padded by 0.05 in size and kept at least 0.04 on every side.
            box.size = Vector3.Max(expanded.size, Vector3.one * .04f);
            box.contactOffset = .02f; box.sharedMaterial = surface;
            // The creature's own part may relay Contains()/TakeDamage, but must not become
            // friendly-fire for its own ally team.
            var damageRelay = obj.AddComponent<GodzillaDamageRelay>(); damageRelay.Owner = Unit;
            var relayHolder = obj.AddComponent<TeamHolder>();
            relayHolder.getRootTeamOnAwake = false; relayHolder.team = Unit.Team; relayHolder.target = Body;
            relayHolder.spawner = gameObject; relayHolder.setTeamcolors = false;
            // Part names are the bone names; those starting with "Foot." are the feet used for
            // gait, stomps and foot damage.
            Parts.Add(new BodyPart { Name = item.Key, Box = box, Foot = item.Key.StartsWith("Foot.") });
        }
    }

    /// <summary>
    /// Finds the highest upward-facing terrain point under p, casting from twice the target height
    /// above down five target heights. Hits more than one target height above p, or with normals
    /// steeper than 60 degrees, are ignored. Returns false with y at float.MinValue when nothing
    /// qualifies.
    /// </summary>
    public bool TerrainY(Vector3 p, out float y)
    {
        y = float.MinValue; int hits = combatQueries.Raycast(p + Vector3.up * ShodaiPlugin.TargetHeight * 2f,
            Vector3.down, ShodaiPlugin.TargetHeight * 5f);
        for (int i = 0; i < hits; i++)
        {
            var hit = combatQueries.Rays[i];
            if (hit.normal.y >= .5f && hit.point.y <= p.y + ShodaiPlugin.TargetHeight && ShodaiCombatTargets.Terrain(hit.collider)) y = Mathf.Max(y, hit.point.y);
        }
        return y > float.MinValue;
    }

    /// <summary>
    /// One physics step of the whole behaviour. Each branch that handles the step returns early.
    /// The order decides who wins: death, outside battle, roar, white heat, air or ground attack,
    /// then walking.
    /// </summary>
    private void FixedUpdate()
    {
        if (!ready) return;
        // Reapplied every step in case other code re-enables the original rigs or colliders.
        foreach (var rig in oldRigs) { rig.isKinematic = true; rig.useGravity = false; }
        foreach (var collider in oldColliders)
            if (collider && !ShodaiPlacement.IsNativePlacementObject(collider)) collider.enabled = false;

        if (Unit.dead || Unit.data.Dead || Unit.data.health <= 0)
        {
            // The ragdoll is built once, on the first dead step; later steps only return.
            if (!wasDead) { wasDead = true; BeginDeathRagdoll(); }
            return;
        }

        // Outside battle the creature stands kinematic on the ground, and every running action,
        // effect and sound is cancelled.
        if (!Battle)
        {
            Body.isKinematic = true;
            gravity.Reset();
            CancelWhiteHeat(); StopFootstepAudio();
            CancelAirCombat();
            motorVelocity = Vector3.zero; MotionStatus = "placement";
            if (Walking || Roaring || attackTarget != null) RestorePose();
            attackTarget = null; attackFoot = null; wasInBattle = false;
            if (Roaring) { EndRoarEffects(); StopRoarAudio(); } roarRemaining = 0; Walking = false; walk.Stop();
            SolveGround(); SyncNative(); return;
        }
        else if (Body.isKinematic)
            Body.isKinematic = false;
        Body.useGravity = true;

        Unit.data.takeFallDamage = false; SolveGround();
        // Preserve gravity/jumps; only drive horizontal walking vs the local target.
        Body.velocity = Vector3.up * Body.velocity.y;

        // First battle step: counters reset and the opening roar begins.
        if (!wasInBattle)
        {
            wasInBattle = true; ResetWhiteHeatBattle();
            blockRoared = false; attackSequence = 0; airSequence = 0;
            RoarCount = 0;
            enemy = null; scan = 0; BeginRoar();
        }

        scan -= Time.fixedDeltaTime;
        // Enemy selection runs every 0.24 seconds, or at once when the current enemy stops being
        // hostile. It is frozen during white heat, air actions and ground attacks so their target
        // does not change mid-action.
        if (!WhiteHeating && !FightingAir && attackFoot == null &&
            (scan <= 0 || (enemy != null && !Hostile(enemy)))) { scan = .24f; enemy = SelectCombatEnemy(ShodaiCombatTargets.Roster()); }

        if (UpdateRoar()) return;
        if (UpdateWhiteHeat()) return;
        if (!HoldMovement && !RoarSilence.IsSilenced(Unit))
        {
            // Air combat takes over while an air action runs, or when no ground attack is running
            // and the enemy flies. Otherwise ground attacks are tried.
            if (FightingAir || (attackFoot == null && Hostile(enemy) && AirTargets.IsFlying(enemy)))
            {
                if (UpdateAirCombat()) return;
            }
            else if (UpdateAttack()) return;
        }
        // DriveBody returns the wanted velocity, so walking is judged on intent rather than on the
        // eased motor velocity.
        var direction = DriveBody();
        bool moving = direction.magnitude > .04f;
        // The clip is a 10 second loop; it restarts at WalkClock modulo 10 so the gait resumes in
        // phase.
        if (moving && !Walking) { walk.Play("Walk_Heavy_5sPerStep_InPlace"); walk["Walk_Heavy_5sPerStep_InPlace"].time = WalkClock % 10; }
        if (!moving && Walking) { walk.Stop(); RestorePose(); }
        Walking = moving;
        if (Walking)
        {
            WalkClock += Time.fixedDeltaTime;
            // One step every 5 seconds of walk time. Even steps land the left foot and odd steps
            // the right.
            int step = (int)(WalkClock / 5f);
            if (step != lastStep)
            {
                lastStep = step; Footfalls++;
                var foot = Parts.First(p => p.Name == (step % 2 == 0 ? "Foot.L" : "Foot.R"));
                Footfall(foot);
            }
        }
        // Foot contact damage is polled every 0.04 seconds while walking or standing.
        poll += Time.fixedDeltaTime; if (poll >= .04f) { poll = 0; FootContacts(false); }
        SyncNative();
    }

    /// <summary>
    /// Starts a 12 second roar. The current bone pose is kept as roarEntry so the roar can blend in
    /// from it.
    /// </summary>
    private void BeginRoar()
    {
        RoarCount++;
        roarAudioPlayed = false;
        BeginRoarEffects();
        roarRemaining = RoarDuration;
        motorVelocity = Vector3.zero; turnSpeed = 0; Walking = false;
        roarEntry = restPose.Keys.ToDictionary(t => t, t => new Pose(t.localPosition, t.localRotation));
        walk.Stop();
        ShodaiPlugin.Log.LogInfo("ROAR_START index=" + RoarCount);
    }

    /// <summary>
    /// Runs one roar step and returns true while roaring, which blocks all other behaviour. elapsed
    /// counts up from 0 as roarRemaining falls.
    /// </summary>
    private bool UpdateRoar()
    {
        if (!Roaring) return false;
        float elapsed = RoarDuration - roarRemaining;
        PlayRoarAudio(elapsed); RestorePose();
        ApplyRoarPose(Visual.transform, roarBones, restPose, elapsed);
        // For the first 1.25 seconds the roar pose is blended in from the entry pose.
        if (elapsed < 1.25f)
        {
            float t = Ease(elapsed, 0f, 1.25f);
            foreach (var item in roarEntry)
            {
                item.Key.localPosition = Vector3.Lerp(item.Value.position, item.Key.localPosition, t);
                item.Key.localRotation = Quaternion.Slerp(item.Value.rotation, item.Key.localRotation, t);
            }
        }
        MotionStatus = "roaring";
        FootContacts(false);
        SyncNative();
        roarRemaining -= Time.fixedDeltaTime;
        UpdateRoarEffects(elapsed);
        // The small tolerance ends the roar on the step that reaches zero despite float rounding.
        if (roarRemaining <= 1e-4f)
        {
            roarRemaining = 0f; EndRoarEffects(); StopRoarAudio(); RestorePose();
        }
        return true;
    }

    /// <summary>
    /// Eased 0-to-1 ramp between start and end, clamped outside them. Ease(1, 0, 2) =
    /// SmoothStep(0.5) = 0.5, and Ease(0.5, 0, 2) = 0.156.
    /// </summary>
    private static float Ease(float time, float start, float end)
        => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, time));

    /// <summary>
    /// Roar pose by elapsed time. A crouch in the first 2.2 seconds gives way to a rear-up from 2.1
    /// to 4.4, held until 9.4. The jaw opens from 2.85 to 4.35 and closes from 9.3 to 11.5, with a
    /// sine shudder scaled by the opening.
    /// </summary>
    private static void ApplyRoarPose(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, float time)
    {
        float crouch = Ease(time, 0f, 2.2f) * (1f - Ease(time, 2.2f, 3.6f));
        float rear = Ease(time, 2.1f, 4.4f) * (1f - Ease(time, 9.4f, RoarDuration));
        float open = Ease(time, 2.85f, 4.35f) * (1f - Ease(time, 9.3f, 11.5f));
        float shudder = open * Mathf.Sin((time - 4f) * 2.1f);
        RotateRoarBone(bones["Spine"], rest, root.right, 4f * crouch - 3f * rear);
        RotateRoarBone(bones["Chest"], rest, root.right, 5f * crouch - 7f * rear + .85f * shudder);
        RotateRoarBone(bones["Neck"], rest, root.right, 4f * crouch - 4f * rear);
        RotateRoarBone(bones["Head"], rest, root.right, 6f * crouch - 10f * rear + 1.2f * shudder);
        RotateRoarBone(bones["Jaw"], rest, root.right, 32f * open + 2f * shudder);
        foreach (var side in new[] { ".L", ".R" })
        {
            var upper = bones["UpperArm" + side];
            // Sign comes from which side of the root the upper arm sits on, so one formula mirrors
            // for both arms.
            float sign = Mathf.Sign(root.InverseTransformPoint(upper.position).x);
            RotateRoarBone(upper, rest, root.forward, sign * (13f * rear - 4f * crouch));
            RotateRoarBone(bones["Forearm" + side], rest, root.right, -5f * crouch + 3f * rear);
            RotateRoarBone(bones["Hand" + side], rest, root.forward, sign * (4f * rear + shudder));
        }
    }

    /// <summary>
    /// Sets the bone to its rest rotation turned by angle about a world axis, converted into the
    /// parent's space. Earlier rotations on the bone are replaced, not added to.
    /// </summary>
    private static void RotateRoarBone(Transform bone, Dictionary<Transform, Pose> rest, Vector3 axis, float angle)
    {
        bone.localRotation = Quaternion.AngleAxis(angle, bone.parent.InverseTransformDirection(axis)) * rest[bone].rotation;
    }

    /// <summary>
    /// Alive requires an active object, no dead flags and positive health; null is not alive.
    /// </summary>
    private static bool Alive(Unit unit)
        => unit != null && unit.gameObject.activeInHierarchy && !unit.dead && unit.data != null &&
            !unit.data.Dead && unit.data.health > 0f;

    /// <summary>
    /// Runs ground attacks and returns true while one is in progress. With no attack running, it
    /// looks for a hostile ground unit at a foot. None found returns false so the creature walks.
    /// The first blocker in a battle triggers a roar instead. Later blockers start the next attack
    /// in the five-step cycle.
    /// </summary>
    private bool UpdateAttack()
    {
        if (attackFoot == null)
        {
            var blocker = FindBlocker(out var foot, enemy);
            if (blocker == null)
            {
                attackTarget = null;
                return false;
            }
            enemy = attackTarget = blocker;
            if (!blockRoared)
            {
                blockRoared = true;
                BeginRoar();
                UpdateRoar();
                return true;
            }
            attackFoot = foot;
            // Cycle: 0 stomp, 1 tail, 2 stomp, 3 tail, 4 bite, then back to 0.
            biteAttack = attackSequence == 4;
            tailAttack = attackSequence == 1 || attackSequence == 3;
            attackSequence = (attackSequence + 1) % 5;
            if (biteAttack) BeginBite();
            if (tailAttack)
            {
                TailSweepCount++;
                tailVictims.Clear();
                tailPoseSampled = false;
            }
            attackTime = 0f;
            motorVelocity = Vector3.zero;
            turnSpeed = 0f;
            Walking = false;
            walk.Stop();
        }
        RestorePose();
        float previousTime = attackTime;
        attackTime += Time.fixedDeltaTime * AttackAnimationRate;
        if (biteAttack)
        {
            UpdateBite();
            ResolveBiteContact(previousTime);
        }
        else if (tailAttack)
        {
            ApplyTailPose(Visual.transform, roarBones, restPose, attackTime, attackFoot.Name == "Foot.L" ? 1f : -1f);
            MotionStatus = "tail sweep";
            SampleTail(attackTime >= TailStrikeStart && previousTime < TailStrikeEnd);
        }
        else
        {
            ApplyStompPose(Visual.transform, roarBones, restPose, attackFoot.Name.Substring(4), attackTime);
            MotionStatus = "heavy stomp";
            if (previousTime < StompImpactTime && attackTime >= StompImpactTime)
                ImpactStomp();
        }
        FootContacts(false);
        SyncNative();
        // When the clock passes the attack's duration it ends. attackSequence already points past
        // it, so (attackSequence + 4) % 5 is the index of the attack just finished.
        if (attackTime >= (biteAttack ? BiteDuration : tailAttack ? TailDuration : StompDuration))
        {
            GroundAttackCompleted((attackSequence + 4) % 5);
            attackFoot = null;
            RestorePose();
            if (!Alive(attackTarget)) attackTarget = null;
        }
        return true;
    }

    /// <summary>
    /// Stomp landing: the blocker is searched again under the attacking foot only, and it takes
    /// 40000 damage. Effects appear at ground level under the foot. LastStompDamage is 0 when
    /// nothing was found.
    /// </summary>
    private void ImpactStomp()
    {
        Physics.SyncTransforms();
        var point = attackFoot.Box.bounds.center;
        if (TerrainY(point, out var terrainY)) point.y = terrainY;
        var victim = FindBlocker(out _, attackTarget, attackFoot);
        LastStompDamage = 0f;
        if (victim != null)
        {
            contacts[victim] = damagedAt[victim] = Time.time;
            float health = victim.data.health;
            victim.data.healthHandler.TakeDamage(40000f, Vector3.down, Unit, (DamageType)2);
            LastStompDamage = health - victim.data.health;
        }
        StompCount++;
        LastFootfallTime = Time.time;
        if (ScreenShake.Instance != null) ScreenShake.Instance.AddForce(Vector3.up * .24f, point);
        var ring = new GameObject("HeavyStomp_DustRing");
        ring.transform.position = point + Vector3.up * .12f;
        ring.AddComponent<StepRing>();
        var wave = new GameObject("HeavyStomp_SeismicWave");
        wave.transform.position = point + Vector3.up * .08f;
        wave.AddComponent<SeismicWave>().Initialize(this);
    }

    /// <summary>
    /// Stomp pose by time. A settle until 1.1, the leg lifting from 0.28 to 1.58 and dropping by
    /// StompImpactTime, and a body slam from 2.08 to 2.37 that fades by 3.35.
    /// </summary>
    private static void ApplyStompPose(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, string side, float time)
    {
        float settle = Ease(time, 0f, .42f) * (1f - Ease(time, .42f, 1.1f));
        float lift = Ease(time, .28f, 1.58f) * (1f - Ease(time, 1.98f, StompImpactTime));
        float impact = Ease(time, 2.08f, 2.37f) * (1f - Ease(time, 2.37f, 3.35f));
        RotateRoarBone(bones["Thigh" + side], rest, root.right, -70f * lift);
        RotateRoarBone(bones["Shin" + side], rest, root.right, 108f * lift);
        RotateRoarBone(bones["Foot" + side], rest, root.right, -38f * lift);
        RotateRoarBone(bones["Spine"], rest, root.right, 4f * settle - 6f * lift + 5f * impact);
        RotateRoarBone(bones["Chest"], rest, root.right, 5f * settle - 9f * lift + 10f * impact);
        RotateRoarBone(bones["Head"], rest, root.right, -3f * settle + 6f * lift - 5f * impact);
        RotateRoarBone(bones["UpperArm.L"], rest, root.forward, 8f * lift + 4f * impact);
        RotateRoarBone(bones["UpperArm.R"], rest, root.forward, -8f * lift - 4f * impact);
    }

    /// <summary>
    /// Tail sweep pose. side is +1 or −1 and picks the swing direction from the foot that found the
    /// blocker. The body dips and winds up, then the hips turn and the tail whips through the
    /// strike window.
    /// </summary>
    private static void ApplyTailPose(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, float time, float side)
    {
        float body = Ease(time, 0f, 1.25f) * (1f - Ease(time, 2.02f, TailDuration));
        float windUp = Ease(time, .25f, 1.38f) * (1f - Ease(time, TailStrikeStart, 1.73f));
        float strike = Ease(time, TailStrikeStart, 1.96f) * (1f - Ease(time, TailStrikeEnd, TailDuration));
        float hips = Ease(time, 1.22f, 1.78f) * (1f - Ease(time, 2.1f, 3.45f));
        float follow = Ease(time, 1.38f, 1.95f) * (1f - Ease(time, 2.21f, TailDuration));
        float pelvisYaw = side * (24f * hips - 12f * windUp);
        var thighL = bones["Thigh.L"];
        var thighR = bones["Thigh.R"];
        // Thigh world poses are saved before the pelvis yaw and put back after it, so the legs
        // stay planted while the hips turn.
        var thighLPose = new Pose(thighL.position, thighL.rotation);
        var thighRPose = new Pose(thighR.position, thighR.rotation);
        RotateRoarBone(bones["Pelvis"], rest, root.up, pelvisYaw);
        thighL.SetPositionAndRotation(thighLPose.position, thighLPose.rotation);
        thighR.SetPositionAndRotation(thighRPose.position, thighRPose.rotation);
        var spine = bones["Spine"];
        RotateRoarBone(spine, rest, root.right, 21f * body);
        TwistInWorld(spine, root.up, side * (9f * follow - 10f * windUp));
        var chest = bones["Chest"];
        RotateRoarBone(chest, rest, root.right, 14f * body);
        TwistInWorld(chest, root.up, side * (6f * follow - 6f * windUp));
        var head = bones["Head"];
        RotateRoarBone(head, rest, root.right, -13f * body);
        TwistInWorld(head, root.up, -side * 15f * follow);
        RotateRoarBone(bones["UpperArm.L"], rest, root.forward, 11f * body + side * 5f * follow);
        RotateRoarBone(bones["UpperArm.R"], rest, root.forward, -11f * body + side * 5f * follow);
        for (int i = 0; i < 10; i++)
        {
            var tail = bones["Tail." + i.ToString("00")];
            // Each tail segment's wave starts 0.012 seconds after the one before it, so the swing
            // ripples toward the tip.
            float wave = Ease(time, TailStrikeStart + i * .012f, 1.96f + i * .012f) * (1f - Ease(time, TailStrikeEnd, TailDuration));
            // The root segment carries the main swing, up to 76 degrees. The others add 33 degrees
            // each for positive side and 25 for negative side.
            float angle = i == 0 ? side * (76f * strike - 23f * windUp) : side * ((side > 0f ? 33f : 25f) * wave - 3f * windUp);
            RotateRoarBone(tail, rest, root.up, angle);
        }
    }

    /// <summary>
    /// Adds a world-axis rotation on top of the bone's current rotation.
    /// </summary>
    private static void TwistInWorld(Transform bone, Vector3 axis, float degrees)
    {
        bone.rotation = Quaternion.AngleAxis(degrees, axis) * bone.rotation;
    }

    /// <summary>
    /// Hits with every tail box during the strike window. Each box gets a direct overlap, a sweep
    /// from its previous position and, if it turned more than 4 degrees, an extra box halfway.
    /// Positions are stored on every call, so the first active step can sweep from the wind-up
    /// pose.
    /// </summary>
    private void SampleTail(bool active)
    {
        if (active) Physics.SyncTransforms();
        for (int i = 0; i < tailParts.Length; i++)
        {
            var box = tailParts[i].Box;
            var boxTransform = box.transform;
            var center = boxTransform.TransformPoint(box.center);
            var halfExtents = Vector3.Scale(box.size * .5f, boxTransform.lossyScale);
            var delta = tailPoseSampled ? center - previousTailCenters[i] : Vector3.zero;
            // Hit direction is the box's motion this step, or the body's forward when it barely
            // moved.
            var direction = delta.sqrMagnitude > .001f ? delta.normalized : Visual.transform.forward;
            if (active)
            {
                int count = combatQueries.Box(center, halfExtents, boxTransform.rotation);
                for (int hit = 0; hit < count; hit++)
                    HitWithTail(combatQueries.Hits[hit], direction, center);
                if (tailPoseSampled)
                {
                    var between = Quaternion.Slerp(previousTailRotations[i], boxTransform.rotation, .5f);
                    int swept = combatQueries.SweepBox(previousTailCenters[i], halfExtents, delta, between);
                    for (int hit = 0; hit < swept; hit++)
                        HitWithTail(combatQueries.Swept[hit].collider, direction, center);
                    if (Quaternion.Angle(previousTailRotations[i], boxTransform.rotation) > 4f)
                    {
                        var middle = center - delta * .5f;
                        count = combatQueries.Box(middle, halfExtents, between);
                        for (int hit = 0; hit < count; hit++)
                            HitWithTail(combatQueries.Hits[hit], direction, middle);
                    }
                }
            }
            previousTailCenters[i] = center;
            previousTailRotations[i] = boxTransform.rotation;
        }
        tailPoseSampled = true;
    }

    /// <summary>
    /// Tail damage of 48000 to a hostile, non-immune unit with clear terrain between. Each unit is
    /// hit once per sweep, only if health actually dropped. It is then launched 19 units per second
    /// outward and 8 up, applied to every non-kinematic rig.
    /// </summary>
    private void HitWithTail(Collider hit, Vector3 direction, Vector3 center)
    {
        var unit = ShodaiCombatTargets.Owner(hit);
        if (!Hostile(unit) || tailVictims.Contains(unit) || unit.data.immunityForSeconds > 0f)
            return;
        if (!ContactClear(center, ShodaiCombatTargets.Closest(hit, center)))
            return;
        float health = unit.data.health;
        unit.data.healthHandler.TakeDamage(48000f, direction, Unit, (DamageType)2);
        LastTailDamage = health - unit.data.health;
        if (LastTailDamage <= 0f)
            return;
        tailVictims.Add(unit);
        var launch = Vector3.ProjectOnPlane(direction, Vector3.up).normalized * 19f + Vector3.up * 8f;
        var holder = unit.GetComponentInChildren<RigidbodyHolder>();
        if (holder != null)
        {
            foreach (var rig in holder.AllRigs)
                if (rig != null && !rig.isKinematic)
                    rig.AddForce(launch, ForceMode.VelocityChange);
        }
        else if (unit.data.mainRig != null && !unit.data.mainRig.isKinematic)
            unit.data.mainRig.AddForce(launch, ForceMode.VelocityChange);
        if (ScreenShake.Instance != null) ScreenShake.Instance.AddForce(Vector3.up * .055f, center);
        ShodaiPlugin.Log.LogInfo("TAIL_HIT damage=" + LastTailDamage + " target=" + unit.GetInstanceID());
    }

    /// <summary>
    /// Finds the closest hostile ground unit in front of a foot. Each foot's box is pushed forward
    /// and up and enlarged by fixed margins. With impactFoot given, only that foot is checked, with
    /// the slightly smaller impact margins. Units behind the body are ignored.
    /// </summary>
    private Unit FindBlocker(out BodyPart blockedFoot, Unit preferred = null, BodyPart impactFoot = null)
    {
        blockedFoot = null;
        var facing = Quaternion.Euler(0, heading, 0) * Vector3.forward;
        float scale = Visual.transform.lossyScale.x;
        Unit best = null;
        float bestScore = float.PositiveInfinity;
        foreach (var part in Parts)
        {
            if (!part.Foot || (impactFoot != null && part != impactFoot)) continue;
            var box = part.Box;
            var boxTransform = box.transform;
            var footCenter = boxTransform.TransformPoint(box.center);
            bool impact = impactFoot != null;
            var center = footCenter + facing * (scale * (impact ? .1f : .12f)) + Vector3.up * (scale * .05f);
            var halfExtents = Vector3.Scale(box.size * .5f, boxTransform.lossyScale) +
                scale * (impact ? new Vector3(.24f, .22f, .31f) : new Vector3(.26f, .35f, .32f));
            int count = combatQueries.Box(center, halfExtents, boxTransform.rotation);
            for (int i = 0; i < count; i++)
            {
                var collider = combatQueries.Hits[i];
                var unit = ShodaiCombatTargets.Owner(collider);
                if (!Hostile(unit) || AirTargets.IsFlying(unit)) continue;
                var point = ShodaiCombatTargets.Closest(collider, center);
                // Contacts more than 0.04 of the scale behind the body's centre, along the facing,
                // are skipped.
                if (Vector3.Dot(point - Body.position, facing) < -scale * .04f) continue;
                // Scores are squared distances. The preferred unit's are scaled by 0.65, so it
                // wins unless another is within about 0.81 of its distance.
                float score = (point - footCenter).sqrMagnitude * (unit == preferred ? .65f : 1f);
                if (score >= bestScore || !ContactClear(footCenter, point)) continue;
                bestScore = score;
                best = unit;
                blockedFoot = part;
            }
        }
        return best;
    }

    /// <summary>
    /// Walks toward the enemy and returns the wanted velocity. The heading turns at up to 12
    /// degrees per second, and speed is scaled by how well the body faces the goal. Speed eases up
    /// at 0.55 and down at 1 unit per second squared. Motion stops where CanAdvance refuses. Slope
    /// and acceleration give a small body lean.
    /// </summary>
    private Vector3 DriveBody()
    {
        float delta = Time.fixedDeltaTime;
        // Top speed scales with the plugin's visual scale and is raised by ChaseSpeedMultiplier
        // against flyers.
        float maximumSpeed = 0.28800002f * ShodaiPlugin.VisualScale * ChaseSpeedMultiplier;
        var wanted = Vector3.zero;
        MotionStatus = "no target";
        if (HoldMovement)
        {
            motorVelocity = Vector3.zero;
            turnSpeed = 0f;
            return wanted;
        }
        if (Hostile(enemy))
        {
            // Flyers are measured from 70 percent of the target height, ground units from near the
            // feet.
            var from = Body.position + Vector3.up * ShodaiPlugin.TargetHeight * (AirTargets.IsFlying(enemy) ? .7f : .08f);
            var goal = LiveContact(enemy, from, Visual.transform.lossyScale.x * .14f, .16f);
            // Within 2 units of the surface point, the unit's own position becomes the goal.
            if (Vector3.ProjectOnPlane(goal - Body.position, Vector3.up).sqrMagnitude < 4f)
                goal = AirTargets.Position(enemy);
            var toGoal = Vector3.ProjectOnPlane(goal - Body.position, Vector3.up);
            MotionStatus = "range=" + toGoal.magnitude;
            if (toGoal.sqrMagnitude > 4f)
            {
                float wantedHeading = Quaternion.LookRotation(toGoal).eulerAngles.y;
                float error = Mathf.DeltaAngle(heading, wantedHeading);
                turnSpeed = Mathf.MoveTowards(turnSpeed, Mathf.Clamp(error * 2f, -12f, 12f), 30f * delta);
                heading = Mathf.MoveTowardsAngle(heading, wantedHeading, Mathf.Abs(turnSpeed) * delta);
                var facing = Quaternion.Euler(0, heading, 0) * Vector3.forward;
                // Speed follows the cosine of the heading error: 60 degrees off gives half speed,
                // and 90 or more gives none.
                float alignment = Mathf.Clamp01(Vector3.Dot(facing, toGoal.normalized));
                if (CanAdvance(facing))
                    wanted = facing * (maximumSpeed * alignment);
            }
            else turnSpeed = 0f;
        }
        else turnSpeed = 0f;
        var previous = motorVelocity;
        motorVelocity = Vector3.MoveTowards(previous, wanted, (wanted.sqrMagnitude < previous.sqrMagnitude ? 1f : .55f) * delta);
        motorVelocity = Vector3.ClampMagnitude(motorVelocity, maximumSpeed);
        // While the motor is still coasting in a direction that differs from the wanted one, it
        // stops dead if that direction is blocked.
        if (motorVelocity.sqrMagnitude > 0f &&
            (wanted.sqrMagnitude == 0f || Vector3.Dot(wanted.normalized, motorVelocity.normalized) < .99f) &&
            !CanAdvance(motorVelocity.normalized))
            motorVelocity = Vector3.zero;
        Body.velocity = motorVelocity + Vector3.up * Body.velocity.y;
        var yaw = Quaternion.Euler(0, heading, 0);
        var forward = yaw * Vector3.forward;
        var right = yaw * Vector3.right;
        // Slope and acceleration lean are each limited to ±3 degrees and change at 5 degrees per
        // second. Turning rolls the body into the turn.
        float slopePitch = -Slope(forward) * .3f;
        float slopeRoll = Slope(right) * .3f;
        float acceleration = Vector3.Dot(motorVelocity - previous, forward) / delta;
        leanPitch = Mathf.MoveTowards(leanPitch, Mathf.Clamp(slopePitch + acceleration * 1.5f, -3f, 3f), 5f * delta);
        leanRoll = Mathf.MoveTowards(leanRoll, Mathf.Clamp(slopeRoll - turnSpeed * .12f, -3f, 3f), 5f * delta);
        Body.MoveRotation(yaw * Quaternion.Euler(leanPitch, 0, leanRoll));
        return wanted;
    }

    /// <summary>
    /// Terrain slope in degrees along axis, from heights 1.5 units ahead and behind. A drop of 0.6
    /// over those 3 units gives about 11.3 degrees. Missing terrain, or a difference of 1.2 or
    /// more, reads as flat.
    /// </summary>
    private float Slope(Vector3 axis)
    {
        if (!TerrainY(Body.position + axis * 1.5f, out var ahead) || !TerrainY(Body.position - axis * 1.5f, out var behind) ||
            !(Mathf.Abs(ahead - behind) < 1.2f))
            return 0f;
        return Mathf.Atan2(ahead - behind, 3f) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// A direction is passable if terrain 1.5 units ahead lies within 1.2 of the current ground
    /// height. The body must also not sweep, within 0.2, into steep terrain facing against the
    /// move.
    /// </summary>
    private bool CanAdvance(Vector3 direction)
    {
        if (!TerrainY(Body.position + direction * 1.5f, out var terrainY) || Mathf.Abs(terrainY - ground) >= 1.2f)
            return false;
        foreach (var hit in Body.SweepTestAll(direction, .2f, QueryTriggerInteraction.Ignore))
            if (ShodaiCombatTargets.Terrain(hit.collider) && hit.distance > .01f && hit.normal.y < .5f &&
                Vector3.Dot(hit.normal, direction) < -.2f)
                return false;
        return true;
    }

    /// <summary>
    /// Updates ground height. While kinematic, grounded just means the body is within 1.5 of
    /// standing height. Otherwise the gravity helper moves the body and reports contact.
    /// </summary>
    public void SolveGround()
    {
        bool found = TerrainY(Body.position, out var terrainY);
        if (found) ground = terrainY;
        if (Body.isKinematic)
        {
            grounded = found && Mathf.Abs(Body.position.y - ground - support) < 1.5f;
            return;
        }
        grounded = gravity.Step(Body, found, ground + support);
    }

    /// <summary>
    /// After death the ragdoll drives the bones. Otherwise rise is limited and bones are mirrored
    /// to the unit data once more after animation.
    /// </summary>
    private void LateUpdate()
    {
        if (RagdollActive)
        {
            SyncDeathRagdoll();
            return;
        }
        if (ready && !Unit.dead && !Unit.data.Dead && Unit.data.health > 0f)
        {
            gravity.LimitRise(Body);
            SyncNative();
        }
    }

    /// <summary>
    /// Copies the animated bone positions and rotations onto the unit's own hip, head, torso, feet
    /// and hands, and publishes grounding, ground point and velocity. Engine code that reads those
    /// transforms then sees the creature as it moves.
    /// </summary>
    private void SyncNative()
    {
        Map(Unit.data.hip != null ? Unit.data.hip.transform : null, "Pelvis");
        Map(Unit.data.head, "Head");
        Map(Unit.data.torso, "Chest");
        Map(Unit.data.footLeft, "Foot.L");
        Map(Unit.data.footRight, "Foot.R");
        Map(Unit.data.leftHand, "Hand.L");
        Map(Unit.data.rightHand, "Hand.R");
        Unit.data.isGrounded = grounded;
        Unit.data.groundPosition = new Vector3(Body.position.x, ground, Body.position.z);
        Unit.data.currentVelocity = Body.isKinematic ? motorVelocity : Body.velocity;
    }

    /// <summary>
    /// Moves target to the bone that carries the named part's box; a null target or an unknown name
    /// changes nothing.
    /// </summary>
    private void Map(Transform target, string name)
    {
        if (target == null) return;
        var part = Parts.FirstOrDefault(p => p.Name == name);
        if (part != null)
        {
            target.position = part.Box.transform.parent.position;
            target.rotation = part.Box.transform.parent.rotation;
        }
    }

    /// <summary>
    /// Measured height of a unit, scaled by how much larger this unit is than its blueprint's base.
    /// A base measured at 2 with scale 1, on a unit at scale 1.5, gives 3. This creature reports
    /// the plugin's target height.
    /// </summary>
    public static float StandingHeight(Unit target)
    {
        if (target.unitBlueprint == null || target.unitBlueprint.UnitBase == null)
            return Geometry.Measure(target.gameObject).size.y;
        if (target.unitBlueprint == ShodaiPlugin.Blueprint)
            return ShodaiPlugin.TargetHeight;
        if (!heights.TryGetValue(target.unitBlueprint, out var height))
        {
            height = Geometry.Measure(target.unitBlueprint.UnitBase).size.y;
            heights[target.unitBlueprint] = height;
        }
        return height * target.transform.lossyScale.y / Mathf.Max(.0001f, target.unitBlueprint.UnitBase.transform.lossyScale.y);
    }

    /// <summary>
    /// Foot contact damages only living units shorter than the plugin's ice height.
    /// </summary>
    public static bool Eligible(Unit target)
        => target != null && !target.dead && target.data != null && !target.data.Dead && target.data.health > 0f &&
            StandingHeight(target) < ShodaiPlugin.IceHeight - .001f;

    /// <summary>
    /// Damages eligible units under the feet, or only under landedFoot when called for a landing.
    /// Outside a landing, a unit is damaged only on fresh contact, meaning none in the last 0.18
    /// seconds. Any unit damaged in the last 0.2 seconds is skipped. Units less than 0.3 seconds
    /// old or immune are ignored.
    /// </summary>
    public void FootContacts(bool landing, BodyPart landedFoot = null)
    {
        if (!ready || !Battle || Unit.dead || Unit.data.Dead || Unit.data.health <= 0f) return;
        var touched = new HashSet<Unit>();
        foreach (var part in Parts.Where(p => p.Foot && (!landing || landedFoot == null || p == landedFoot)))
        {
            var box = part.Box;
            var boxTransform = box.transform;
            // Foot boxes are enlarged by 0.08 on every side for this test.
            foreach (var collider in Physics.OverlapBox(boxTransform.TransformPoint(box.center),
                Vector3.Scale(box.size * .5f, boxTransform.lossyScale) + Vector3.one * .08f, boxTransform.rotation, -1, QueryTriggerInteraction.Ignore))
            {
                var unit = collider.GetComponentInParent<Unit>();
                if (unit == null || unit == Unit || unit.data == null || unit.data.lifeTime < .3f ||
                    unit.data.immunityForSeconds > 0f || !touched.Add(unit))
                    continue;
                bool fresh = !contacts.TryGetValue(unit, out var lastContact) || Time.time - lastContact > .18f;
                // Contact time is refreshed even for units not damaged, so standing on a unit does
                // not count as fresh each poll.
                contacts[unit] = Time.time;
                if (!fresh && !landing) continue;
                if (!Eligible(unit)) continue;
                if (damagedAt.TryGetValue(unit, out var lastDamage) && Time.time - lastDamage < .2f) continue;
                damagedAt[unit] = Time.time;
                float before = unit.data.health;
                unit.data.healthHandler.TakeDamage(20000f, Vector3.down, Unit, (DamageType)2);
                DamageEvents++;
                ShodaiPlugin.Log.LogInfo("FOOT_DAMAGE target=" + unit.GetInstanceID() + " team=" + unit.Team +
                    " height=" + StandingHeight(unit) + " before=" + before + " after=" + unit.data.health + " damage=" + 20000f);
            }
        }
    }

    /// <summary>
    /// Restarts the gait from its first step with the animation stopped and the skeleton at rest.
    /// </summary>
    public void ResetGait()
    {
        WalkClock = 0f;
        lastStep = -1;
        Walking = false;
        walk.Stop();
        RestorePose();
    }

    private void OnDestroy()
    {
        DestroyDeathRagdoll();
        CancelWhiteHeat();
        StopFootstepAudio();
        CancelAirCombat();
        EndRoarEffects();
        if (surface) Destroy(surface);
    }

    /// <summary>
    /// Puts every captured bone back to its rest pose, skipping any that have been destroyed.
    /// </summary>
    private void RestorePose()
    {
        if (restPose == null) return;
        foreach (var entry in restPose)
            if (entry.Key)
            {
                entry.Key.localPosition = entry.Value.position;
                entry.Key.localRotation = entry.Value.rotation;
            }
    }

    /// <summary>
    /// A walking footfall: step sound, shared footfall time, landing damage under that foot, a
    /// light shake, and a dust ring at ground level.
    /// </summary>
    private void Footfall(BodyPart foot)
    {
        PlayFootstepAudio(foot);
        LastFootfallTime = Time.time;
        FootContacts(true, foot);
        if (ScreenShake.Instance != null) ScreenShake.Instance.AddForce(Vector3.up * .035f, foot.Box.bounds.center);
        var ring = new GameObject("HeavyStep_DustRing");
        ring.transform.position = new Vector3(foot.Box.bounds.center.x, ground + .06f, foot.Box.bounds.center.z);
        ring.AddComponent<StepRing>();
    }

    public bool RagdollActive { get; private set; }

    /// <summary>
    /// Turns the creature into a ragdoll. One rigidbody is built per bone that carries a part box.
    /// Mass is shared by DeathMassWeight, and each body is jointed to its nearest linked ancestor.
    /// The unit's rig holder and main rig are pointed at them, and everything starts with the last
    /// walking velocity plus a slow spin.
    /// </summary>
    private void BeginDeathRagdoll()
    {
        // Sorting by depth puts parents before children.
        var bones = Parts.Select(p => p.Box.transform.parent).Distinct().OrderBy(BoneDepth).ToArray();
        deathBones = bones;
        // World poses are captured first and reapplied after the cancel calls, which may reset the
        // skeleton. The corpse therefore starts in the pose shown at death.
        var poses = bones.ToDictionary(bone => bone, bone => new Pose(bone.position, bone.rotation));
        var velocity = motorVelocity;
        CancelWhiteHeat();
        StopFootstepAudio();
        CancelAirCombat();
        EndRoarEffects();
        StopRoarAudio();
        walk.Stop();
        walk.enabled = false;
        foreach (var bone in bones)
            bone.SetPositionAndRotation(poses[bone].position, poses[bone].rotation);
        Walking = false;
        roarRemaining = 0f;
        attackTarget = null;
        attackFoot = null;
        motorVelocity = Vector3.zero;
        foreach (var part in Parts) part.Box.enabled = false;
        Body.isKinematic = true;
        Body.detectCollisions = false;
        Body.constraints = RigidbodyConstraints.FreezeAll;
        corpseRoot = new GameObject("Kaiju_Death_PhysX_Ragdoll");
        corpseRoot.transform.SetParent(transform, false);
        corpseRoot.transform.rotation = Quaternion.identity;
        var scale = transform.lossyScale;
        // The root is unscaled against this object's scale, so the links get roughly unit world
        // scale and collider sizes can be given in world units.
        corpseRoot.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
        corpseSurface = new PhysicMaterial("Kaiju_Corpse_Friction")
        {
            staticFriction = .85f, dynamicFriction = .65f, bounciness = 0f,
            frictionCombine = PhysicMaterialCombine.Average, bounceCombine = PhysicMaterialCombine.Minimum
        };
        var colliders = new List<Collider>();
        float totalWeight = bones.Sum(bone => DeathMassWeight(bone.name));
        foreach (var bone in bones)
        {
            var link = new GameObject("Ragdoll_" + bone.name);
            link.layer = 9;
            link.transform.SetParent(corpseRoot.transform, false);
            link.transform.SetPositionAndRotation(bone.position, bone.rotation);
            var body = link.AddComponent<Rigidbody>();
            // Total ragdoll mass equals the live body's mass; Pelvis gets 22 parts of the weight
            // total.
            body.mass = ShodaiPlugin.IceMass * 10f * DeathMassWeight(bone.name) / totalWeight;
            body.useGravity = true;
            body.isKinematic = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.solverIterations = 20;
            body.solverVelocityIterations = 8;
            body.drag = .24f;
            body.angularDrag = 1.7f;
            body.maxAngularVelocity = 2.4f;
            body.maxDepenetrationVelocity = 2.5f;
            var bounds = ShodaiPlugin.RagdollBounds[bone.name];
            // Collider size is 96 percent of the bone's bind-pose box in world units, never below
            // 0.18 per side.
            var size = Vector3.Max(Vector3.Scale(bounds.size, bone.lossyScale) * .96f, Vector3.one * .18f);
            var center = Vector3.Scale(bounds.center, bone.lossyScale);
            Collider collider;
            if (bone.name.StartsWith("Tail.") || bone.name.StartsWith("Thigh.") || bone.name.StartsWith("Shin.") ||
                bone.name.StartsWith("UpperArm.") || bone.name.StartsWith("Forearm.") || bone.name == "Neck")
            {
                var capsule = link.AddComponent<CapsuleCollider>();
                // Capsules lie along the box's longest axis, with a radius of half the smaller of
                // the other two sides.
                int axis = size.x > size.y ? (size.x > size.z ? 0 : 2) : (size.y > size.z ? 1 : 2);
                float thickness = axis == 0 ? Mathf.Min(size.y, size.z)
                    : axis == 1 ? Mathf.Min(size.x, size.z) : Mathf.Min(size.x, size.y);
                capsule.direction = axis;
                capsule.radius = thickness * .5f;
                capsule.height = Mathf.Max(size[axis], thickness);
                capsule.center = center;
                collider = capsule;
            }
            else
            {
                var box = link.AddComponent<BoxCollider>();
                box.center = center;
                box.size = size;
                collider = box;
            }
            collider.sharedMaterial = corpseSurface;
            collider.contactOffset = .025f;
            body.centerOfMass = center;
            DeathBodies.Add(body);
            deathLinks.Add(bone, body);
            colliders.Add(collider);
        }
        // Links never collide with each other, so overlapping boxes at joints do not push the
        // corpse apart.
        for (int i = 0; i < colliders.Count; i++)
            for (int j = i + 1; j < colliders.Count; j++)
                Physics.IgnoreCollision(colliders[i], colliders[j], true);
        foreach (var bone in bones)
        {
            var parent = bone.parent;
            while (parent != null && !deathLinks.ContainsKey(parent)) parent = parent.parent;
            if (parent == null) continue;
            var body = deathLinks[bone];
            var joint = body.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = deathLinks[parent];
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero;
            joint.connectedAnchor = joint.connectedBody.transform.InverseTransformPoint(bone.position);
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Limited;
            // Angular limit in degrees: tail 24, jaw 14, spine and chest 22, head and neck 32,
            // everything else 55.
            float limit = bone.name.StartsWith("Tail.") ? 24 : bone.name == "Jaw" ? 14 :
                bone.name == "Spine" || bone.name == "Chest" ? 22 : bone.name == "Head" || bone.name == "Neck" ? 32 : 55;
            joint.lowAngularXLimit = new SoftJointLimit { limit = -limit };
            joint.highAngularXLimit = new SoftJointLimit { limit = limit };
            joint.angularYLimit = new SoftJointLimit { limit = limit };
            joint.angularZLimit = new SoftJointLimit { limit = limit };
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = .2f;
            joint.projectionAngle = 8f;
            joint.enableCollision = false;
            joint.enablePreprocessing = false;
            DeathJoints.Add(joint);
        }
        var holder = GetComponentInChildren<RigidbodyHolder>();
        var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        typeof(RigidbodyHolder).GetField("allRigs", flags).SetValue(holder, DeathBodies.ToArray());
        var drags = DeathBodies.Select(r => new Vector2(r.drag, r.angularDrag)).ToArray();
        typeof(RigidbodyHolder).GetField("allDrags", flags).SetValue(holder, drags);
        holder.defaultDrags = drags;
        typeof(RigidbodyHolder).GetField("allColliders", flags).SetValue(holder, colliders.ToArray());
        typeof(RigidbodyHolder).GetField("allPhysicMats", flags).SetValue(holder, colliders.Select(c => c.sharedMaterial).ToArray());
        // The pelvis link becomes the unit's main rig, which needs a "Pelvis" bone among the part
        // bones.
        Unit.data.mainRig = deathLinks[roarBones["Pelvis"]];
        corpseRenderers = Visual.GetComponentsInChildren<SkinnedMeshRenderer>();
        foreach (var renderer in corpseRenderers) renderer.updateWhenOffscreen = true;
        RagdollActive = true;
        MotionStatus = "dead: PhysX ragdoll";
        Physics.SyncTransforms();
        var spin = Visual.transform.forward * .28f + Visual.transform.right * .08f;
        var pivot = Unit.data.mainRig.worldCenterOfMass;
        foreach (var body in DeathBodies)
        {
            // Each body gets the spin's point velocity around the pelvis centre of mass. A body 5
            // units above the pivot gets 0.28 × 5 = 1.4 units per second sideways from the forward
            // spin.
            body.velocity = velocity + Vector3.Cross(spin, body.worldCenterOfMass - pivot);
            body.angularVelocity = spin;
        }
        ShodaiPlugin.Log.LogInfo("DEATH_RAGDOLL bodies=" + DeathBodies.Count + " joints=" + DeathJoints.Count + " mass=" + TotalMass);
    }

    /// <summary>
    /// Number of ancestors above bone.
    /// </summary>
    private static int BoneDepth(Transform bone)
    {
        int depth = 0;
        for (; bone.parent != null; bone = bone.parent) depth++;
        return depth;
    }

    /// <summary>
    /// Relative ragdoll mass by bone name. Tail segments fall linearly from 3.6 at Tail.00 to 0.765
    /// at Tail.09, and unknown names get 1.
    /// </summary>
    private static float DeathMassWeight(string name)
    {
        if (name == "Pelvis") return 22f;
        if (name == "Spine") return 14f;
        if (name == "Chest") return 16f;
        if (name == "Neck") return 4f;
        if (name == "Head") return 5f;
        if (name == "Jaw") return .8f;
        if (name.StartsWith("Thigh.")) return 5f;
        if (name.StartsWith("Shin.")) return 2.8f;
        if (name.StartsWith("Foot.")) return 1.2f;
        if (name.StartsWith("UpperArm.")) return 2.3f;
        if (name.StartsWith("Forearm.")) return 1.3f;
        if (name.StartsWith("Hand.")) return .8f;
        if (name.StartsWith("Tail.") && int.TryParse(name.Substring(5), out var index))
            return Mathf.Lerp(3.6f, .45f, index / 10f);
        return 1f;
    }

    /// <summary>
    /// Copies each ragdoll body's pose onto its bone, then widens each renderer's local bounds to
    /// the corpse bounds plus 12. The sprawled mesh is then not culled by its stale animated
    /// bounds.
    /// </summary>
    private void SyncDeathRagdoll()
    {
        foreach (var bone in deathBones)
        {
            var body = deathLinks[bone];
            if (bone && body)
                bone.SetPositionAndRotation(body.transform.position, body.transform.rotation);
        }
        var bounds = new Bounds(DeathBodies[0].position, Vector3.zero);
        foreach (var body in DeathBodies)
            if (body)
                bounds.Encapsulate(body.GetComponent<Collider>().bounds);
        bounds.Expand(12f);
        foreach (var renderer in corpseRenderers)
        {
            if (!renderer) continue;
            var local = new Bounds(renderer.transform.InverseTransformPoint(bounds.center), Vector3.zero);
            // The eight corners of the world box are taken into the renderer's space one by one,
            // so a rotated renderer still gets bounds that enclose it.
            for (int corner = 0; corner < 8; corner++)
                local.Encapsulate(renderer.transform.InverseTransformPoint(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            renderer.localBounds = local;
        }
        SyncNative();
    }

    private void DestroyDeathRagdoll()
    {
        if (corpseRoot) Destroy(corpseRoot);
        if (corpseSurface) Destroy(corpseSurface);
    }

    /// <summary>
    /// The dorsal charge component is created on first use and reused by later white heats.
    /// </summary>
    private void BeginDorsalCharge()
    {
        if (dorsalCharge == null)
        {
            dorsalCharge = gameObject.AddComponent<ShodaiDorsalCharge>();
            dorsalCharge.Initialize(Visual);
        }
        dorsalCharge.StartCharge();
    }

    private void UpdateDorsalCharge()
    {
        if (dorsalCharge != null) dorsalCharge.Drive(WhiteHeatTime);
    }

    private void EndDorsalCharge()
    {
        if (dorsalCharge != null) dorsalCharge.EndCharge();
    }

    private void AbortDorsalCharge()
    {
        if (dorsalCharge != null) dorsalCharge.Abort();
    }

    /// <summary>
    /// Starts the roar clip once per roar, offset by how far past RoarSoundStart the roar already
    /// is, so a late start stays in sync. Second and later roars in a battle use the blocked-roar
    /// clip at 0.9 volume.
    /// </summary>
    private void PlayRoarAudio(float elapsed)
    {
        var clip = RoarCount > 1 ? ShodaiRoarAudio.BlockedClip : ShodaiRoarAudio.Clip;
        if (roarAudioPlayed || elapsed < RoarSoundStart || clip == null || elapsed >= RoarSoundStart + clip.length)
            return;
        if (roarAudio == null)
        {
            roarAudio = roarBones["Head"].gameObject.AddComponent<AudioSource>();
            roarAudio.playOnAwake = false;
            roarAudio.spatialBlend = 1f;
            roarAudio.rolloffMode = AudioRolloffMode.Linear;
            roarAudio.minDistance = 16f;
            roarAudio.maxDistance = 180f;
            roarAudio.dopplerLevel = 0f;
        }
        roarAudio.clip = clip;
        roarAudio.volume = RoarCount > 1 ? .9f : 1f;
        roarAudio.time = elapsed - RoarSoundStart;
        roarAudio.Play();
        roarAudioPlayed = true;
    }

    private void StopRoarAudio()
    {
        if (roarAudio != null) roarAudio.Stop();
    }

    /// <summary>
    /// Resets roar effect state and starts the roar silence effect.
    /// </summary>
    private void BeginRoarEffects()
    {
        roarTicks = 0;
        airPulseEmitted = false;
        nextRoarShake = RoarSoundStart;
        RoarSilence.Begin(this);
    }

    /// <summary>
    /// Sends one silence pulse per whole elapsed second, catching up if steps skip one. It spawns
    /// the air wave once at RoarSoundStart. Until 10.6 seconds it shakes the camera every 0.16
    /// seconds: the first shake at 0.65, then fading from 0.18 to 0.045, so at 7.3 seconds it is
    /// 0.1125.
    /// </summary>
    private void UpdateRoarEffects(float elapsed)
    {
        int ticks = Mathf.Clamp(Mathf.FloorToInt(RoarDuration - roarRemaining + .0002f), 0, 12);
        while (roarTicks < ticks)
        {
            roarTicks++;
            RoarSilence.Pulse(this);
        }
        if (elapsed < RoarSoundStart) return;
        if (!airPulseEmitted)
        {
            airPulseEmitted = true;
            var head = roarBones["Head"];
            var waveObject = new GameObject("Kaiju_RoarAirWave");
            waveObject.transform.position = head.position;
            var origin = Visual.transform.Find("Root/Pelvis/Spine/Chest/Neck/Head/AtomicBreathOrigin");
            // Without the breath origin bone, the wave starts at the head.
            if (origin != null) waveObject.transform.position = origin.position;
            waveObject.transform.rotation = Quaternion.LookRotation(Visual.transform.forward);
            airWave = waveObject.AddComponent<RoarAirWave>();
        }
        if (elapsed < 10.6f && elapsed >= nextRoarShake)
        {
            bool first = nextRoarShake == RoarSoundStart;
            nextRoarShake = elapsed + .16f;
            var shake = ScreenShake.Instance;
            if (shake != null)
            {
                float strength = first ? .65f : Mathf.Lerp(.18f, .045f, Mathf.InverseLerp(4f, 10.6f, elapsed));
                var camera = shake.transform;
                // Shake direction circles in the camera plane at 23 radians per second.
                var direction = camera.up * Mathf.Cos(elapsed * 23f) + camera.right * Mathf.Sin(elapsed * 23f);
                shake.AddForce(direction * strength, camera.position + camera.forward * 2f);
            }
        }
    }

    private void EndRoarEffects()
    {
        RoarSilence.End(this);
        if (airWave != null) Destroy(airWave.gameObject);
    }

    public int FootSoundEvents { get; private set; }
    public float LastFootSoundTime { get; private set; }

    /// <summary>
    /// Plays the step clip from a lazily made 3D source on the foot's bone, with the left foot
    /// slightly lower in pitch than the right. Nothing plays outside battle, after death, or
    /// without a clip.
    /// </summary>
    private void PlayFootstepAudio(BodyPart foot)
    {
        if (!Battle || !Alive(Unit) || ShodaiStepAudio.Clip == null) return;
        if (!stepAudio.TryGetValue(foot.Name, out var source) || source == null)
        {
            source = foot.Box.transform.parent.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 18f;
            source.maxDistance = 220f;
            source.dopplerLevel = 0f;
            source.volume = .85f;
            stepAudio[foot.Name] = source;
        }
        source.clip = ShodaiStepAudio.Clip;
        source.pitch = foot.Name.EndsWith(".L") ? .98f : 1.02f;
        source.PlayOneShot(ShodaiStepAudio.Clip, 1.4f);
        FootSoundEvents++;
        LastFootSoundTime = Time.time;
    }

    private void StopFootstepAudio()
    {
        foreach (var source in stepAudio.Values)
            if (source != null) source.Stop();
    }

    public int GroundRounds { get; private set; }
    public int AirRounds { get; private set; }
    public int AirAttacks { get; private set; }
    public int WhiteHeatCount { get; private set; }
    public bool WhiteHeating { get; private set; }
    public float WhiteHeatTime { get; private set; }
    public string WhiteHeatTrigger { get; private set; }
    public Vector3 WhiteHeatMouth { get; private set; }
    public Vector3 WhiteHeatDirection { get; private set; }
    public Vector3 WhiteHeatHit { get; private set; }
    public float WhiteHeatDistance { get; private set; }
    public bool WhiteHeatHasHit { get; private set; }
    public bool LowHealthWhiteHeatUsed { get; private set; }
    public Unit WhiteHeatTarget => WhiteHeating ? whiteTarget : null;

    /// <summary>
    /// Phase label for the white heat clock: PREHEAT until 6, CHARGE until 14, IGNITION until 15,
    /// SUSTAIN until 45, RECOVERY until 51.
    /// </summary>
    public string WhiteHeatPhase
    {
        get
        {
            if (WhiteHeatTime < WhiteHeatWarmup) return "PREHEAT";
            if (WhiteHeatTime < WhiteHeatStart) return "CHARGE";
            if (WhiteHeatTime < 15f) return "IGNITION";
            if (WhiteHeatTime < WhiteHeatEnd) return "SUSTAIN";
            if (WhiteHeatTime < WhiteHeatDuration) return "RECOVERY";
            return "RESIDUAL";
        }
    }

    /// <summary>
    /// Clears the counters that trigger white heat, at the start of each battle.
    /// </summary>
    private void ResetWhiteHeatBattle()
    {
        GroundRounds = AirRounds = AirAttacks = 0;
        groundChainStep = airChainStep = 0;
        WhiteHeatCount = 0;
        LowHealthWhiteHeatUsed = false;
    }

    /// <summary>
    /// Advances the ground chain when the finished attack is the expected next step. Otherwise a
    /// stomp at index 0 restarts it at step 1 and anything else resets it to 0. Stomp, tail, stomp,
    /// tail, bite in order reaches 5 and counts one round.
    /// </summary>
    private void GroundAttackCompleted(int phase)
    {
        groundChainStep = phase == groundChainStep ? groundChainStep + 1 : phase == 0 ? 1 : 0;
        if (groundChainStep == 5)
        {
            GroundRounds++;
            groundChainStep = 0;
        }
    }

    /// <summary>
    /// Same rule for the air chain: claws (0) then bite (1) counts one air round.
    /// </summary>
    private void AirAttackCompleted(int phase)
    {
        airChainStep = phase == airChainStep ? airChainStep + 1 : phase == 0 ? 1 : 0;
        if (airChainStep == 2)
        {
            AirRounds++;
            airChainStep = 0;
        }
    }

    /// <summary>
    /// White heat is wanted after three ground rounds, five air attacks, or once per battle when
    /// health falls below 30 percent.
    /// </summary>
    private bool WantsWhiteHeat()
        => GroundRounds >= 3 || AirAttacks >= 5 ||
            (!LowHealthWhiteHeatUsed && Unit.data.health < Unit.data.maxHealth * .3);

    /// <summary>
    /// Runs white heat and returns true while it owns the step. To start, it picks a target it can
    /// aim at, or any hostile one, and turns until within 8 degrees. It then runs the 51 second
    /// sequence: pose, aim, beam path, effects and damage pulses. Trigger counters are cleared at
    /// the end.
    /// </summary>
    private bool UpdateWhiteHeat()
    {
        if (!WhiteHeating)
        {
            if (!WantsWhiteHeat() || Roaring || RoarSilence.IsSilenced(Unit))
                return false;
            // When five air attacks are the only trigger, a running air action finishes first.
            if (AirAttacks >= 5 && FightingAir && GroundRounds < 3 &&
                (LowHealthWhiteHeatUsed || Unit.data.health >= Unit.data.maxHealth * .3))
                return false;
            // A held flyer must be thrown or dropped before white heat can start.
            if (airGrip != null)
                return false;
            var mouth = roarBones["Head"].position;
            var target = TryWhiteHeatAim(enemy, mouth, out var aim) ? enemy : SelectWhiteHeatEnemy(mouth);
            if (!Hostile(target))
                target = Hostile(enemy) ? enemy : SelectCombatEnemy(ShodaiCombatTargets.Roster());
            if (!Hostile(target))
                return false;
            aim = LiveContact(target, mouth, Visual.transform.lossyScale.x * .17f);
            var flat = Vector3.ProjectOnPlane(aim - Body.position, Vector3.up);
            // Turning cancels any air or ground attack in progress, since the beam will take over
            // once aligned.
            if (flat.sqrMagnitude > .01f && Vector3.Angle(Quaternion.Euler(0, heading, 0) * Vector3.forward, flat) > 8f)
            {
                CancelAirCombat();
                CancelGroundAttackForAir();
                motorVelocity = Vector3.zero;
                Walking = false;
                walk.Stop();
                RestorePose();
                TurnToward(aim, 12f);
                MotionStatus = "turning to white heat target";
                SyncNative();
                return true;
            }
            whiteTarget = target;
            BeginWhiteHeat();
        }
        // whiteElapsed counts real seconds; WhiteHeatPhaseTime turns it into the animation clock
        // the poses and phases use.
        whiteElapsed += Time.fixedDeltaTime;
        WhiteHeatTime = WhiteHeatPhaseTime(whiteElapsed);
        RestorePose();
        var visual = Visual.transform;
        var head = roarBones["Head"];
        // After emission ends the aim stops moving and the head holds where it was.
        if (WhiteHeatTime < WhiteHeatEmissionEnd)
            TrackWhiteHeat(visual, head);
        ApplyWhiteHeatPose(visual, roarBones, restPose, WhiteHeatTime, whiteYaw, whitePitch);
        // The first 1.25 clock seconds blend in from the pose captured at start.
        if (WhiteHeatTime < 1.25f && whiteEntry != null)
        {
            float t = Ease(WhiteHeatTime, 0f, 1.25f);
            foreach (var entry in whiteEntry)
            {
                entry.Key.localPosition = Vector3.Lerp(entry.Value.position, entry.Key.localPosition, t);
                entry.Key.localRotation = Quaternion.Slerp(entry.Value.rotation, entry.Key.localRotation, t);
            }
        }
        WhiteHeatMouth = head.TransformPoint(whiteMouthLocal);
        WhiteHeatDirection = head.TransformDirection(whiteForwardLocal).normalized;
        Physics.SyncTransforms();
        ResolveWhiteHeatPath();
        whiteVfx.Drive(WhiteHeatTime, WhiteHeatMouth, WhiteHeatDirection, WhiteHeatDistance, WhiteHeatHasHit, WhiteHeatHit, Visual.transform.lossyScale.x);
        UpdateDorsalCharge();
        UpdateWhiteHeatAudio();
        MotionStatus = "white heat " + WhiteHeatPhase;
        UpdateWhiteHeatDamage();
        SyncNative();
        // On completion all trigger counters return to zero, so another white heat needs fresh
        // rounds. The low-health trigger stays used.
        if (WhiteHeatTime >= WhiteHeatDuration)
        {
            WhiteHeating = false;
            whiteTarget = null;
            GroundRounds = AirRounds = AirAttacks = 0;
            groundChainStep = airChainStep = 0;
            whiteVfx.Finish();
            whiteVfx = null;
            EndDorsalCharge();
            StopWhiteHeatAudio();
            RestorePose();
        }
        return true;
    }

    /// <summary>
    /// Maps real seconds to the white heat clock. Until 10.769 real seconds the clock runs at
    /// AttackAnimationRate, which brings it to 14, WhiteHeatStart. The next 33.5 real seconds run
    /// one-to-one to 47.5, WhiteHeatEmissionEnd. After that it runs at the attack rate again. Real
    /// 5 gives 6.5, and real 20 gives 14 + 9.23 = 23.23.
    /// </summary>
    private static float WhiteHeatPhaseTime(double realTime)
    {
        // The build-up runs at attack speed, the sustained beam in real time, the recovery at attack speed again.
        double chargeEnd = 10.769231164243815;
        if (realTime < chargeEnd)
            return (float)(realTime * 1.2999999523162842);
        double sustained = realTime - chargeEnd;
        double sustainLength = 33.5;
        if (sustained <= sustainLength)
            return WhiteHeatStart + (float)sustained;
        return WhiteHeatEmissionEnd + (float)((sustained - sustainLength) * 1.2999999523162842);
    }

    private Vector3 WhiteAim(Unit target, Vector3 origin)
        => LiveContact(target, origin, Visual.transform.lossyScale.x * .17f, .12f);

    /// <summary>
    /// The target is aimable when hostile, within range, and at a pitch between 24 degrees up and
    /// 62 degrees down, with no terrain in the way. aim is still filled in when a later check
    /// fails.
    /// </summary>
    private bool TryWhiteHeatAim(Unit target, Vector3 origin, out Vector3 aim)
    {
        aim = origin;
        if (!Hostile(target)) return false;
        aim = WhiteAim(target, origin);
        var delta = aim - origin;
        if (delta.sqrMagnitude > WhiteHeatRange * WhiteHeatRange) return false;
        // Pitch is positive downward. A target 10 below at 20 across gives 26.6 degrees and
        // passes.
        float pitch = -Mathf.Atan2(delta.y, Vector3.ProjectOnPlane(delta, Vector3.up).magnitude) * Mathf.Rad2Deg;
        return pitch >= -24f && pitch <= 62f && ContactClear(origin, aim);
    }

    /// <summary>
    /// Chooses the aimable hostile with the lowest distance plus 0.65 per degree off the facing.
    /// Returns null if none can be aimed at.
    /// </summary>
    private Unit SelectWhiteHeatEnemy(Vector3 origin)
    {
        Unit best = null;
        float bestScore = float.PositiveInfinity;
        var facing = Quaternion.Euler(0, heading, 0) * Vector3.forward;
        foreach (var unit in ShodaiCombatTargets.Roster())
        {
            if (!Hostile(unit)) continue;
            var delta = AirTargets.Position(unit) - origin;
            float score = delta.magnitude + Vector3.Angle(facing, Vector3.ProjectOnPlane(delta, Vector3.up)) * .65f;
            if (score >= bestScore || !TryWhiteHeatAim(unit, origin, out _)) continue;
            best = unit;
            bestScore = score;
        }
        return best;
    }

    /// <summary>
    /// Keeps the beam on its target. Every 0.24 seconds an unaimable target is replaced by the best
    /// aimable one, or dropped if it is also dead. The body turns toward the target, and the aim
    /// angles ease toward it at 25 degrees per second in yaw (limit ±35) and 16 in pitch.
    /// </summary>
    private void TrackWhiteHeat(Transform root, Transform head)
    {
        // The skeleton was reset this step, so after the first step the previous step's posed
        // mouth stands in as the origin.
        var mouth = whiteElapsed <= Time.fixedDeltaTime + .001 ? head.TransformPoint(whiteMouthLocal) : WhiteHeatMouth;
        if (Time.time >= whiteScan)
        {
            whiteScan = Time.time + .24f;
            if (!TryWhiteHeatAim(whiteTarget, mouth, out _))
            {
                var replacement = SelectWhiteHeatEnemy(mouth);
                if (replacement != null || !Hostile(whiteTarget))
                    whiteTarget = replacement;
            }
        }
        if (!Hostile(whiteTarget)) return;
        // Setting enemy keeps other code facing the same unit.
        enemy = whiteTarget;
        var aim = WhiteAim(whiteTarget, mouth);
        TurnToward(aim, 15f);
        var local = root.InverseTransformDirection(aim - mouth);
        float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
        whiteYaw = Mathf.MoveTowards(whiteYaw, Mathf.Clamp(yaw, -35f, 35f), 25f * Time.fixedDeltaTime);
        whitePitch = Mathf.MoveTowards(whitePitch, Mathf.Clamp(pitch, -24f, 62f), 16f * Time.fixedDeltaTime);
    }

    /// <summary>
    /// Starts white heat. It captures the entry pose, cancels any attack, records the trigger, and
    /// takes the mouth point and forward axis into head space from rest. It also starts the dorsal
    /// charge and effects, and creates the looping audio once.
    /// </summary>
    private void BeginWhiteHeat()
    {
        // The low-health trigger is spent only when health is actually low at the start, whatever
        // the trigger.
        if (Unit.data.health < Unit.data.maxHealth * .3)
            LowHealthWhiteHeatUsed = true;
        WhiteHeatTrigger = GroundRounds >= 3 ? "three ground chains" : AirAttacks >= 5 ? "five air attacks" : "low health";
        whiteEntry = new Dictionary<Transform, Pose>();
        foreach (var bone in restPose.Keys)
            whiteEntry[bone] = new Pose(bone.localPosition, bone.localRotation);
        CancelAirCombat();
        CancelGroundAttackForAir();
        attackTarget = null;
        attackFoot = null;
        tailAttack = biteAttack = false;
        RestorePose();
        var visual = Visual.transform;
        var head = roarBones["Head"];
        whiteMouthLocal = head.InverseTransformPoint(visual.TransformPoint(new Vector3(0, 5.64f, 1.08f)));
        whiteForwardLocal = head.InverseTransformDirection(visual.forward);
        whiteYaw = whitePitch = whiteScan = 0f;
        WhiteHeatTime = 0f;
        whiteElapsed = 0d;
        whiteTicks = 0;
        WhiteHeating = true;
        WhiteHeatCount++;
        BeginDorsalCharge();
        Walking = false;
        walk.Stop();
        motorVelocity = Vector3.zero;
        turnSpeed = 0f;
        StopFootstepAudio();
        var vfxObject = new GameObject("Kaiju_WhiteHeat_VolumetricSteam");
        whiteVfx = vfxObject.AddComponent<WhiteHeatVfx>();
        whiteVfx.Initialize(roarBones["Head"]);
        if (whiteBreath == null)
        {
            whiteBreath = head.gameObject.AddComponent<AudioSource>();
            ConfigureWhiteAudio(whiteBreath, WhiteHeatAudio.Breath);
            whiteJet = head.gameObject.AddComponent<AudioSource>();
            ConfigureWhiteAudio(whiteJet, WhiteHeatAudio.Jet);
        }
        if (whiteBreath.clip != null) whiteBreath.Play();
        ShodaiPlugin.Log.LogInfo("WHITE_HEAT_START reason=" + WhiteHeatTrigger);
    }

    /// <summary>
    /// Sets up a looping 3D source that starts silent; UpdateWhiteHeatAudio drives its volume.
    /// </summary>
    private static void ConfigureWhiteAudio(AudioSource source, AudioClip clip)
    {
        source.clip = clip;
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 1f;
        source.minDistance = 25f;
        source.maxDistance = 450f;
        source.dopplerLevel = 0f;
        source.volume = 0f;
    }

    /// <summary>
    /// Breath volume rises from 0.1 to 0.5 through the charge, pulses between 64 and 100 percent of
    /// that, and fades from 14 to 16. The jet starts at 14, reaches 0.8 by 14.5, and fades from 45
    /// to 47.8.
    /// </summary>
    private void UpdateWhiteHeatAudio()
    {
        float time = WhiteHeatTime;
        if (whiteBreath != null)
            whiteBreath.volume = (.1f + .4f * Ease(time, 0f, WhiteHeatStart)) * (.64f + .36f * Mathf.Sin(time * 2.1f)) *
                (1f - Ease(time, WhiteHeatStart, 16f));
        if (whiteJet != null)
        {
            if (time >= WhiteHeatStart && !whiteJet.isPlaying && whiteJet.clip != null)
                whiteJet.Play();
            whiteJet.volume = .8f * Ease(time, WhiteHeatStart, 14.5f) * (1f - Ease(time, WhiteHeatEnd, 47.8f));
        }
    }

    private void StopWhiteHeatAudio()
    {
        if (whiteBreath != null) whiteBreath.Stop();
        if (whiteJet != null) whiteJet.Stop();
    }

    /// <summary>
    /// Aborts white heat at once without resetting counters. The effect object is destroyed rather
    /// than finished.
    /// </summary>
    private void CancelWhiteHeat()
    {
        AbortDorsalCharge();
        WhiteHeating = false;
        whiteTarget = null;
        StopWhiteHeatAudio();
        if (whiteVfx != null)
        {
            Destroy(whiteVfx.gameObject);
            whiteVfx = null;
        }
    }

    /// <summary>
    /// White heat pose by clock time. A brace and a breathing sine come in through the charge. Aim
    /// angles spread over spine, chest, neck and head with a weight that ramps from 6 to 14 and
    /// fades from 46 to 51. The head is then rotated so its rest forward points along the aim.
    /// </summary>
    private static void ApplyWhiteHeatPose(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, float t, float yaw, float pitch)
    {
        // Head forward is read before any bone moves, so the final correction compares against the
        // unaimed direction.
        var headForward = bones["Head"].InverseTransformDirection(root.forward);
        float brace = Ease(t, 0f, 4f);
        float aimWeight = Ease(t, 6f, WhiteHeatStart) * (1f - Ease(t, 46f, WhiteHeatDuration));
        float hold = 1f - Ease(t, 46f, WhiteHeatDuration);
        float breath = Mathf.Sin(t * 2.1f) * (.8f + .4f * Ease(t, 0f, WhiteHeatStart)) * hold;
        RotateRoarBone(bones["Spine"], rest, root.right, (3.5f * brace + .55f * breath) * hold + pitch * .26f * aimWeight);
        RotateRoarBone(bones["Chest"], rest, root.right, (2.2f * brace + .7f * breath) * hold + pitch * .22f * aimWeight);
        RotateRoarBone(bones["Neck"], rest, root.right, (-7f * Ease(t, 1f, 7f) + .5f * breath) * hold + pitch * .27f * aimWeight);
        RotateRoarBone(bones["Head"], rest, root.right, -5f * Ease(t, 2f, 8f) * hold + pitch * .25f * aimWeight);
        TwistInWorld(bones["Chest"], root.up, yaw * .3f * aimWeight);
        TwistInWorld(bones["Neck"], root.up, yaw * .35f * aimWeight);
        TwistInWorld(bones["Head"], root.up, yaw * .35f * aimWeight);
        RotateRoarBone(bones["Jaw"], rest, bones["Head"].right, (12f * Ease(t, .8f, 6f) + 18f * Ease(t, 6f, WhiteHeatStart)) * hold);
        foreach (var side in new[] { ".L", ".R" })
        {
            float sign = side == ".L" ? -1 : 1;
            RotateRoarBone(bones["UpperArm" + side], rest, root.forward, sign * -7f * brace * hold);
            RotateRoarBone(bones["Forearm" + side], rest, root.right, -3f * brace * hold);
        }
        var wantedForward = Quaternion.AngleAxis(yaw, root.up) * Quaternion.AngleAxis(pitch, root.right) * root.forward;
        var correction = Quaternion.FromToRotation(bones["Head"].TransformDirection(headForward), wantedForward);
        bones["Head"].rotation = Quaternion.Slerp(Quaternion.identity, correction, aimWeight) * bones["Head"].rotation;
    }

    /// <summary>
    /// Poses one of 63 white heat samples for FitBoxes: 7 clock times, each with yaw −35, 0 or 35
    /// and pitch −24, 22 or 62.
    /// </summary>
    private static void FitWhiteHeatSample(Transform root, Dictionary<string, Transform> bones,
        Dictionary<Transform, Pose> rest, int sample)
    {
        var times = new[] { 3f, 6f, 11f, 15f, 28f, 44f, 47f };
        float yaw = (sample % 3 - 1) * 35;
        float pitch = sample / 3 % 3 == 0 ? -24 : sample / 3 % 3 == 1 ? 22 : 62;
        ApplyWhiteHeatPose(root, bones, rest, times[sample / 9], yaw, pitch);
    }

    /// <summary>
    /// True from the start of white heat until emission ends, while in battle and alive.
    /// </summary>
    public bool WhiteHeatProtected => WhiteHeating && Battle && Alive(Unit) && WhiteHeatTime < WhiteHeatEmissionEnd;
    public int WhiteHeatPulseCount { get; private set; }
    public int WhiteHeatDamageEvents { get; private set; }
    public int WhiteHeatCoreKills { get; private set; }
    public float LastWhiteHeatDamage { get; private set; }

    /// <summary>
    /// 1 within the core radius of 9, then dropping 0.1 per unit: radius 14 gives 0.5, and 19 or
    /// more gives 0.
    /// </summary>
    public static float WhiteHeatDamageFactor(float radius)
        => Mathf.Clamp01(1f - Mathf.Max(0f, radius - WhiteHeatCoreRadius) * .1f);

    /// <summary>
    /// A world obstacle is a solid collider that belongs to no unit and no team.
    /// </summary>
    private static bool WhiteHeatWorldObstacle(Collider collider)
        => ShodaiCombatTargets.Solid(collider) && ShodaiCombatTargets.Owner(collider) == null &&
            collider.GetComponentInParent<TeamHolder>() == null;

    /// <summary>
    /// Beam length is the distance to the nearest world obstacle beyond 0.1, or the full range when
    /// none is hit.
    /// </summary>
    private void ResolveWhiteHeatPath()
    {
        WhiteHeatDistance = WhiteHeatRange;
        WhiteHeatHasHit = false;
        int count = combatQueries.Raycast(WhiteHeatMouth, WhiteHeatDirection, WhiteHeatRange);
        for (int i = 0; i < count; i++)
        {
            var hit = combatQueries.Rays[i];
            if (hit.distance < .1f || !WhiteHeatWorldObstacle(hit.collider) || hit.distance >= WhiteHeatDistance) continue;
            WhiteHeatDistance = hit.distance;
            WhiteHeatHit = hit.point;
            WhiteHeatHasHit = true;
        }
        if (!WhiteHeatHasHit)
            WhiteHeatHit = WhiteHeatMouth + WhiteHeatDirection * WhiteHeatDistance;
    }

    /// <summary>
    /// Fires one pulse per 0.1 seconds of beam time since WhiteHeatStart, up to 33.5 seconds,
    /// catching up if a step covers several. The beam front moves out at 350 units per second, so
    /// pulse 10 reaches 350, limited by the obstacle distance.
    /// </summary>
    private void UpdateWhiteHeatDamage()
    {
        float emitted = Mathf.Clamp(WhiteHeatTime - WhiteHeatStart, 0f, 33.5f);
        while ((whiteTicks + 1) * WhiteHeatTickSeconds <= emitted + .0001f)
        {
            whiteTicks++;
            WhiteHeatPulseCount++;
            float length = Mathf.Min(WhiteHeatDistance, whiteTicks * WhiteHeatTickSeconds * 350f);
            PulseWhiteHeatDamage(WhiteHeatMouth, WhiteHeatDirection, length);
        }
    }

    /// <summary>
    /// Like ContactClear, but blocked only by world obstacles, not by units or team objects.
    /// </summary>
    private bool WhiteHeatVisible(Vector3 from, Vector3 point)
    {
        var delta = point - from;
        float distance = delta.magnitude;
        if (distance < .05f) return true;
        int count = combatQueries.Raycast(from, delta / distance, distance);
        for (int i = 0; i < count; i++)
        {
            var hit = combatQueries.Rays[i];
            if (hit.distance < distance - .06f && WhiteHeatWorldObstacle(hit.collider))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Damages units near the beam segment. Each hostile collider in the 19-unit capsule is
    /// searched for its closest beam point. Each unit keeps its nearest visible contact, then takes
    /// 7000 times the radial falloff; a contact 12 out gets 0.7, or 4900. Units killed within the
    /// core count as core kills and leave a steam effect.
    /// </summary>
    private void PulseWhiteHeatDamage(Vector3 origin, Vector3 direction, float length)
    {
        if (length <= .01f || !Battle || !Alive(Unit)) return;
        direction.Normalize();
        whiteContacts.Clear();
        LastWhiteHeatDamage = 0f;
        int count = combatQueries.Capsule(origin, origin + direction * length, WhiteHeatOuterRadius);
        for (int i = 0; i < count; i++)
        {
            var collider = combatQueries.Hits[i];
            var unit = ShodaiCombatTargets.Owner(collider);
            if (!Hostile(unit)) continue;
            var bounds = collider.bounds;
            float along = Vector3.Dot(bounds.center - origin, direction);
            float reach = Vector3.Dot(new Vector3(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z)), bounds.extents);
            // Colliders whose projection along the beam misses the segment are skipped, and the
            // rest narrow the search range to their overlap.
            if (along + reach <= 0f || along - reach >= length) continue;
            float low = Mathf.Max(0f, along - reach);
            float high = Mathf.Min(length, along + reach);
            // Ternary search for the beam position closest to this collider.
            for (int step = 0; step < 12; step++)
            {
                float first = low + (high - low) / 3f;
                float second = high - (high - low) / 3f;
                var firstPoint = origin + direction * first;
                var secondPoint = origin + direction * second;
                if ((ShodaiCombatTargets.Closest(collider, firstPoint) - firstPoint).sqrMagnitude <
                    (ShodaiCombatTargets.Closest(collider, secondPoint) - secondPoint).sqrMagnitude)
                    high = second;
                else
                    low = first;
            }
            var beamPoint = origin + direction * ((low + high) * .5f);
            var contact = ShodaiCombatTargets.Closest(collider, beamPoint);
            float contactAlong = Vector3.Dot(contact - origin, direction);
            // Contacts beside the mouth or past the beam's end are not in the beam.
            if (contactAlong < 0f || contactAlong > length) continue;
            float radius = Vector3.Distance(contact, origin + direction * contactAlong);
            if (WhiteHeatDamageFactor(radius) <= 1e-6f) continue;
            // A unit is kept only at its smallest radius across its colliders.
            if (whiteContacts.TryGetValue(unit, out var existing) && existing.Radius <= radius) continue;
            if (WhiteHeatVisible(origin, contact))
                whiteContacts[unit] = new WhiteContact { Point = contact, Radius = radius };
        }
        foreach (var entry in whiteContacts)
        {
            var unit = entry.Key;
            if (!Alive(unit)) continue;
            var contact = entry.Value;
            float damage = 7000f * WhiteHeatDamageFactor(contact.Radius);
            float before = unit.data.health;
            var center = unit.data.torso != null ? unit.data.torso.position : AirTargets.Position(unit);
            float size = Mathf.Clamp(StandingHeight(unit) * .35f, .8f, 6f);
            unit.data.healthHandler.TakeDamage(damage, direction, Unit, (DamageType)3);
            float dealt = unit != null && unit.data != null ? Mathf.Max(0f, before - unit.data.health) : before;
            if (dealt <= 0f) continue;
            LastWhiteHeatDamage += dealt;
            WhiteHeatDamageEvents++;
            if (whiteVfx != null) whiteVfx.TargetHeatFeedback(unit, contact.Point);
            // The small margin above the core radius counts a contact at exactly 9 as core.
            if (!Alive(unit) && contact.Radius <= 9.0001f)
            {
                WhiteHeatCoreKills++;
                WhiteHeatSteamDeath.Spawn(center, size);
            }
        }
    }
}
