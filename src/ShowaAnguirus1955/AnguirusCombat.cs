/*
 * Runs the attacks of one rigidbody-driven unit: it picks a basic attack against a target, plays
 * its clip by driving an animation player forward, and detects hits by sweeping capsules along
 * bone anchors between clip times. Special attacks also move the body along the profile's motion
 * curve. They check the ground ahead through the ground guide, and they collect victims from
 * overlaps and from collisions passed in through ObserveCollision. A belly roll is a special that
 * starts on its own when small enemies sit under the torso. Callers use Plan to choose an
 * approach, start an attack with TryStart, TryStartSpecial or TryStartBellyRoll, then call Step or
 * StepSpecial until it returns false. Throughout, `active`, `elapsed`, `victim` and the shared
 * overlap buffer hold the state of the single running attack; Cancel and Reset clear it.
 */
using System;
using System.Collections.Generic;

using Landfall.TABS;

using UnityEngine;

namespace ShowaAnguirus1955;

/// <summary>
/// Holds one cooldown per basic and per special profile, and runs at most one attack at a time.
/// Each physics query fills the shared buffer and then clears the entries it filled before
/// returning.
/// </summary>
internal sealed class AnguirusCombat
{
    /// <summary>
    /// Layer mask covering every layer except 23 and 24. It is used by all overlap and raycast
    /// queries here and by IsSolid.
    /// </summary>
    internal const int PhysicalLayers = ~((1 << 23) | (1 << 24));

    private readonly AnguirusActor actor;
    private readonly Attack[] attacks;
    private readonly float scale;
    private readonly AnguirusBalance balance;
    /// <summary>
    /// The running attack, or null when idle; Active and SpecialActive are derived from it.
    /// </summary>
    private Attack active;
    /// <summary>
    /// The attack Plan chose for planTarget. It is reused until nextPlanAt passes or the target
    /// changes.
    /// </summary>
    private Attack planned;
    private Unit victim;
    private Unit planTarget;
    /// <summary>
    /// Set when a basic attack finishes its clip without landing a hit. The next Plan for that same
    /// unit then asks for a stricter in-place opportunity.
    /// </summary>
    private Unit repositionTarget;
    /// <summary>
    /// True once the current attack has landed. It stops further contact checks and lets Step keep
    /// playing even after the victim dies.
    /// </summary>
    private bool contactSpent;
    /// <summary>
    /// Rotation index: planning and starting begin at this attack and wrap around the array.
    /// </summary>
    private int nextAttack;
    /// <summary>
    /// Clip time driven so far for the active attack. It only moves forward, through Drive.
    /// </summary>
    private float elapsed;
    /// <summary>
    /// No attack of any kind may start before this time; Cancel sets it.
    /// </summary>
    private float retryAt;
    private float nextPlanAt;
    private Approach approach;

    private readonly Attack[] specials;
    private readonly Attack bellyRoll;
    private readonly Vector3 bellyCenter;
    private readonly Vector3 bellyExtents;
    private readonly HashSet<Unit> bellyOccupants = new();
    /// <summary>
    /// Units a belly roll was already started for. TryStartBellyRoll keeps them only while they
    /// remain under the belly, so a unit that stays underneath does not retrigger a roll, but one
    /// that leaves and returns can.
    /// </summary>
    private readonly HashSet<Unit> clearedBellyTargets = new();
    private bool clearingBelly;
    private float nextBellyScan;
    /// <summary>
    /// Grows by doubling when a query fills it, up to 384 entries, so callers must read the field
    /// again after each ReadOverlaps call.
    /// </summary>
    private Collider[] overlaps = new Collider[48];
    private RaycastHit[] obstructions = new RaycastHit[24];
    /// <summary>
    /// Root pose when the special started. Motion keys are offsets and yaw relative to this pose.
    /// </summary>
    private Vector3 skillOrigin;
    private Vector3 motionVelocity;
    /// <summary>
    /// Root pose and clip time (sampledTime) at the previous StepSpecial. Contact sampling
    /// interpolates between these and the current pose.
    /// </summary>
    private Vector3 previousRoot;
    private Quaternion previousRotation;
    private Quaternion skillFacing;
    private float sampledTime;
    /// <summary>
    /// Multiplier on the profile's displacement. Zero keeps the root in place.
    /// </summary>
    private float motionTravel;
    /// <summary>
    /// Number of collision contacts buffered by ObserveCollision since the last StepSpecial.
    /// </summary>
    private int physicalCount;
    private bool motionStopped;
    private bool rollBraking;
    private float nextSpecialScan;
    private float nextSafetyCheck;
    private float stopAtClipTime;
    private readonly HashSet<Unit> specialCandidates = new();
    private readonly HashSet<Unit> specialVictims = new();
    /// <summary>
    /// Anchor positions at the start and end of the sampled clip window, indexed by bone.
    /// </summary>
    private readonly Vector3[] previousAnchors = new Vector3[3];
    private readonly Vector3[] currentAnchors = new Vector3[3];
    private readonly ContactPoint[] collisionContacts = new ContactPoint[24];
    private readonly PhysicalContact[] physicalContacts = new PhysicalContact[16];

    /// <summary>
    /// Builds one Attack per basic and special profile, resolving bones on the rig. It then derives
    /// the belly box in body-local space from the torso collider.
    /// </summary>
    internal AnguirusCombat(AnguirusActor actor)
    {
        this.actor = actor;
        scale = AnguirusPlugin.MetresPerUnit;
        balance = AnguirusPlugin.Balance;
        AnguirusAttackProfile[] profiles = AnguirusPlugin.Attacks;
        attacks = new Attack[profiles.Length];
        for (int index = 0; index < attacks.Length; index++)
            attacks[index] = new(profiles[index], actor.Rig);
        AnguirusAttackProfile[] specialProfiles = AnguirusPlugin.SpecialAttacks;
        specials = new Attack[specialProfiles.Length];
        for (int index = 0; index < specials.Length; index++)
            specials[index] = new(specialProfiles[index], actor.Rig);
        // The first special profile that rolls; TryStartBellyRoll always uses this one.
        bellyRoll = Array.Find(specials, attack => attack.Profile.Rolls);
        BoxCollider torso = (BoxCollider)actor.Colliders[0];
        Vector3 halfExtent = torso.size * 0.5f;
        Vector3 torsoCenter = torso.transform.localPosition + torso.center;
        // The belly box runs from 0.05 above the root up to the bottom of collider 0. With
        // torsoCenter.y 1.0 and half height 0.4, the bottom is 0.6, so half height is (0.6 -
        // 0.05) / 2 = 0.275 and the centre sits at 0.05 + 0.275 = 0.325, both times scale.
        // Collider 0 must be a BoxCollider or the cast throws.
        bellyExtents = new Vector3(halfExtent.x, (torsoCenter.y - halfExtent.y - 0.05f) * 0.5f,
            halfExtent.z) * scale;
        bellyCenter = new Vector3(torsoCenter.x * scale, 0.05f * scale + bellyExtents.y,
            torsoCenter.z * scale);
    }

    /// <summary>
    /// Starts an emergency belly roll against the nearest new enemy under the torso. A belly roll
    /// spends no cooldown, and all occupants become roll candidates. Returns false when busy, still
    /// in a retry delay, between scans, kinematic, moving vertically, airborne, or when no new
    /// occupant is found.
    /// </summary>
    internal bool TryStartBellyRoll(AnguirusGroundGuide guide, float time)
    {
        if (Active || time < retryAt || time < nextBellyScan || actor.Body.isKinematic) return false;
        // The scan time is used up before the vertical-speed and ground checks, so a failed check
        // still postpones the next scan by BellyRollScan.
        nextBellyScan = time + balance.BellyRollScan;
        // Vertical speed above 0.4 × scale counts as jumping or falling.
        if (Mathf.Abs(actor.Body.velocity.y) > scale * 0.4f) return false;
        guide.RefreshSupport(time);
        if (!guide.Grounded) return false;
        Rigidbody body = actor.Body;
        Vector3 origin = body.position;
        Vector3 center = origin + body.rotation * bellyCenter;
        // The box is placed with the current body rotation; SweepBelly later uses the rotation
        // saved at the start of the skill.
        int count = ReadOverlaps(center, bellyExtents, body.rotation);
        Quaternion inverse = Quaternion.Inverse(body.rotation);
        Unit target = null;
        float distance = float.PositiveInfinity;
        bellyOccupants.Clear();
        for (int index = 0; index < count; index++)
        {
            Unit occupant = BellyEnemy(overlaps[index], center, inverse);
            // Add returns false for a unit already seen through another collider. Occupants are
            // recorded before the cleared check, so units already cleared still count as present
            // and survive the IntersectWith below.
            if (occupant == null || !bellyOccupants.Add(occupant) || clearedBellyTargets.Contains(occupant))
                continue;
            float candidate = (occupant.data.mainRig.worldCenterOfMass - center).sqrMagnitude;
            if (candidate < distance)
            {
                target = occupant;
                distance = candidate;
            }
        }
        Array.Clear(overlaps, 0, count);
        // Forgets cleared units that are no longer underneath, so they can trigger a roll again if
        // they come back.
        clearedBellyTargets.IntersectWith(bellyOccupants);
        if (target == null) return false;
        // If the roll's full path at BellyRollTravel is not safe, the roll runs with travel 0,
        // which keeps the root where it is.
        float travel = FullPathSafe(guide, bellyRoll.Profile, balance.BellyRollTravel)
            ? balance.BellyRollTravel : 0f;
        specialCandidates.Clear();
        foreach (Unit occupant in bellyOccupants)
            specialCandidates.Add(occupant);
        // On failure the candidates are dropped and clearedBellyTargets stays unchanged, so the
        // same occupants can trigger the next scan.
        if (!BeginSpecial(bellyRoll, target, time, travel, emergency: true))
        {
            specialCandidates.Clear();
            return false;
        }
        // Every current occupant is marked cleared, not just the chosen target.
        clearedBellyTargets.UnionWith(bellyOccupants);
        return true;
    }

    /// <summary>
    /// Returns the live enemy owning this collider if its main rigidbody's centre of mass lies
    /// inside the belly box. The box is given by center and the inverse rotation `local`. Units
    /// heavier than BellyRollMaxTargetMass times this body's mass are excluded, as are non-solid
    /// colliders and colliders on this body.
    /// </summary>
    private Unit BellyEnemy(Collider shape, Vector3 center, Quaternion local)
    {
        if (!IsSolid(shape) || shape.attachedRigidbody == actor.Body) return null;
        Unit unit = ColliderOwner(shape);
        if (!LiveEnemy(actor.Owner, unit)) return null;
        Rigidbody body = unit.data.mainRig;
        if (body.mass > actor.Body.mass * balance.BellyRollMaxTargetMass) return null;
        Vector3 relative = local * (body.worldCenterOfMass - center);
        // The vertical test allows 0.2 × scale beyond the box. With extents.y 0.275 and scale 1,
        // centres up to 0.475 above or below the box centre are accepted.
        if (Mathf.Abs(relative.x) > bellyExtents.x || Mathf.Abs(relative.z) > bellyExtents.z
            || Mathf.Abs(relative.y) > bellyExtents.y + scale * 0.2f) return null;
        return unit;
    }

    /// <summary>
    /// Runs once, at clip time Ready, during an emergency roll. It hits every belly enemy the box
    /// still contains, up to MaximumVictims, and pushes each one out.
    /// </summary>
    private void SweepBelly(float contactTime)
    {
        Vector3 origin = actor.Body.position;
        // Uses skillFacing rather than the current rotation, so the box matches the one the roll
        // started with.
        Vector3 center = origin + skillFacing * bellyCenter;
        int count = ReadOverlaps(center, bellyExtents, skillFacing);
        Quaternion inverse = Quaternion.Inverse(skillFacing);
        for (int index = 0; index < count && specialVictims.Count < active.Profile.MaximumVictims; index++)
        {
            Collider shape = overlaps[index];
            Unit unit = BellyEnemy(shape, center, inverse);
            if (unit == null) continue;
            TrySpecialContact(shape, ClosestPoint(shape, center), origin, contactTime, bellySweep: true);
        }
        Array.Clear(overlaps, 0, count);
    }

    /// <summary>
    /// Tops up the unit's velocity, away from the belly centre horizontally, to BellyRollClearSpeed
    /// × scale. With clear speed 3, scale 1 and 1 already moving that way, 2 is added; a unit
    /// already at or above the speed gets nothing.
    /// </summary>
    private void PushFromBelly(Unit unit, Vector3 point, Vector3 origin)
    {
        Rigidbody body = unit.data.mainRig;
        if (body.isKinematic) return;
        Vector3 away = Flat(point - (origin + skillFacing * bellyCenter));
        // When the point is within 0.2 horizontally of the box centre (sqrMagnitude under 0.04),
        // the push goes along the actor's local left instead.
        Vector3 force = away.sqrMagnitude < 0.04f ? skillFacing * Vector3.left : away.normalized;
        float speed = Mathf.Max(0f, balance.BellyRollClearSpeed * scale
            - Vector3.Dot(body.velocity, force));
        if (speed > 0f) body.AddForce(force * speed, ForceMode.VelocityChange);
    }

    /// <summary>
    /// Clears belly tracking and allows an immediate scan.
    /// </summary>
    private void ResetBellyRoll()
    {
        bellyOccupants.Clear();
        clearedBellyTargets.Clear();
        nextBellyScan = 0f;
    }

    internal bool Active => active != null;
    internal bool SpecialActive => Active && active.Profile.Motion != null;
    internal Unit Victim => victim;
    internal int Starts { get; private set; }
    internal int DamageEvents { get; private set; }
    internal string LastAttack { get; private set; }
    internal float LastStart { get; private set; }
    internal float LastHitTime { get; private set; }
    internal float LastDamage { get; private set; }
    internal float LastPush { get; private set; }

    /// <summary>
    /// Reports the attack phase from elapsed. The checks go in order, so each label covers the span
    /// from the previous threshold; Contact includes ContactEnd itself.
    /// </summary>
    internal string Phase
    {
        get
        {
            if (!Active) return "Inactive";
            AnguirusAttackProfile profile = active.Profile;
            if (elapsed < profile.Ready) return "Windup";
            if (elapsed < profile.ContactStart) return "Strike";
            if (elapsed <= profile.ContactEnd) return "Contact";
            if (elapsed < profile.Recovery) return "FollowThrough";
            return "Recovery";
        }
    }

    /// <summary>
    /// True only for a non-null, active, living unit on another team than owner and not owner
    /// itself, whose data, main rigidbody and health handler are present and whose health is above
    /// zero.
    /// </summary>
    internal static bool LiveEnemy(Unit owner, Unit target)
        => target != null
        && target != owner
        && target.isActiveAndEnabled
        && target.Team != owner.Team
        && !target.dead
        && target.data != null
        && !target.data.Dead
        && target.data.health > 0f
        && target.data.mainRig != null
        && target.data.healthHandler != null;

    /// <summary>
    /// A collider counts as solid when it is enabled, active, not a trigger, in PhysicalLayers and
    /// not flagged by AnguirusPlacement.CursorHelper.
    /// </summary>
    internal static bool IsSolid(Collider shape)
        => shape != null
        && shape.enabled
        && shape.gameObject.activeInHierarchy
        && !shape.isTrigger
        && (PhysicalLayers & (1 << shape.gameObject.layer)) != 0
        && !AnguirusPlacement.CursorHelper(shape);

    /// <summary>
    /// Collider.ClosestPoint supports only box, sphere, capsule and convex mesh colliders. Other
    /// shapes fall back to the closest point on their axis-aligned bounds, which can lie off the
    /// actual surface.
    /// </summary>
    internal static Vector3 ClosestPoint(Collider shape, Vector3 point)
        => shape is BoxCollider or SphereCollider or CapsuleCollider
        || (shape is MeshCollider mesh && mesh.convex)
            ? shape.ClosestPoint(point)
            : shape.bounds.ClosestPoint(point);

    private static Vector3 Flat(Vector3 value) => AnguirusGroundGuide.Flat(value);

    /// <summary>
    /// Chooses which basic attack to prepare against target and where to stand, caching the choice
    /// for BasicPlan seconds. Returns false when no attack has a usable approach.
    /// </summary>
    internal bool Plan(Unit target, Collider[] shapes, float time, out Approach result)
    {
        // Recomputes only when the target changes or the cache expires; otherwise the stored plan
        // and approach are returned unchanged.
        if (target != planTarget || time >= nextPlanAt)
        {
            planTarget = target;
            nextPlanAt = time + balance.BasicPlan;
            planned = null;
            // After a swing at this unit ended without contact, in-place opportunities must meet
            // the strict reach and aim test in TryFindBasicOpportunity.
            bool reposition = target == repositionTarget;
            float bestReady = float.PositiveInfinity;
            for (int offset = 0; offset < attacks.Length; offset++)
            {
                // Candidates are visited in rotation order from nextAttack; a tie keeps the
                // earlier one because equal scores are skipped.
                Attack attack = attacks[(nextAttack + offset) % attacks.Length];
                if (!FindApproach(attack.Profile, shapes, reposition, out Approach candidate)) continue;
                float ready = Mathf.Max(0f, attack.ReadyAt - time);
                // Walking speed used to estimate how long reaching the approach position takes.
                float speed = AnguirusPlugin.Gait.Walk.Rate * scale * balance.WalkRate;
                float arrival = Flat(candidate.Position - actor.Body.position).magnitude / speed;
                // The score is the seconds until the attack could land. In reach, it is the
                // remaining cooldown. Otherwise it is the larger of the cooldown and the walk time
                // plus a grace. Example: cooldown 1 s left, 3 away at speed 2 with grace 0.5 gives
                // max(1, 1.5 + 0.5) = 2.
                float score = candidate.InReach ? ready
                    : Mathf.Max(ready, arrival + balance.BasicCooldownPlanningGrace);
                if (score >= bestReady) continue;
                planned = attack;
                approach = candidate;
                bestReady = score;
                // A score of zero cannot be beaten, so the search stops.
                if (score == 0f) break;
            }
        }
        result = approach;
        return planned != null;
    }

    /// <summary>
    /// Finds how to use profile against shapes. It tries hitting from where the body stands first,
    /// then a stance to walk to. When repositioning, it finally falls back to the lenient in-place
    /// test.
    /// </summary>
    private bool FindApproach(AnguirusAttackProfile profile, Collider[] shapes, bool reposition,
        out Approach result)
    {
        result = default;
        if (shapes == null) return false;
        // With reposition set, the in-place test is strict, so a target reachable only loosely
        // still leads to FindStance moving the body closer.
        if (!TryFindBasicOpportunity(profile, shapes, out Vector3 point, reposition))
        {
            if (FindStance(profile, shapes, out result)) return true;
            if (!reposition || !TryFindBasicOpportunity(profile, shapes, out point, false)) return false;
        }
        // An in-place result keeps the current position and forward facing and is marked InReach.
        result.Position = actor.Body.position;
        result.Point = point;
        result.Facing = actor.Body.rotation * Vector3.forward;
        result.AimTolerance = profile.AimTolerance;
        result.InReach = true;
        return true;
    }

    /// <summary>
    /// Finds the smallest horizontal move that brings some solid shape to the right distance from
    /// one of the profile's planning points. The facing it returns points that sample's horizontal
    /// offset at the shape.
    /// </summary>
    private bool FindStance(AnguirusAttackProfile profile, Collider[] shapes, out Approach result)
    {
        result = default;
        Vector3 origin = actor.Body.position;
        float reach = profile.Radius * scale;
        // Shapes must lie within 0.76 × reach vertically of the sample's height to be considered.
        float vertical = reach * 0.76f;
        float distance = float.PositiveInfinity;
        foreach (Vector3 sample in profile.PlanningPoints)
        {
            // Samples use only their height and horizontal length here, not the current rotation,
            // because the body is expected to turn toward the result's Facing.
            Vector3 relative = sample * scale;
            Vector3 footprint = origin + Vector3.up * relative.y;
            Vector3 facing = Flat(relative);
            // Desired gap from the body to the shape: the sample's horizontal distance plus 0.27 ×
            // reach. For a sample (0, 1, 2) with reach 3 at scale 1 this is 2 + 0.81 = 2.81.
            float required = facing.magnitude + reach * 0.27f;
            foreach (Collider shape in shapes)
            {
                if (!IsSolid(shape)) continue;
                Bounds bounds = shape.bounds;
                if (footprint.y < bounds.min.y - vertical || footprint.y > bounds.max.y + vertical)
                    continue;
                Vector3 point = ClosestPoint(shape, footprint);
                if (Mathf.Abs(point.y - footprint.y) > vertical) continue;
                Vector3 flat = Flat(point - footprint);
                // If the closest point is within 0.1 horizontally of the footprint, the bounds
                // centre gives the direction instead; if that is also too close the shape is
                // skipped.
                if (flat.sqrMagnitude < 0.01f) flat = Flat(bounds.center - footprint);
                if (flat.sqrMagnitude < 0.01f) continue;
                Vector3 guide = flat.normalized;
                // Moves along the direction only as far as needed. In the example, a shape 6 ahead
                // needs 6 − 2.81 = 3.19, while a shape already nearer than the gap needs no move.
                Vector3 movement = guide * Mathf.Max(0f, Vector3.Dot(Flat(point - origin), guide) - required);
                if (movement.sqrMagnitude >= distance) continue;
                distance = movement.sqrMagnitude;
                // Rotating the direction by minus the sample's yaw from forward gives a body
                // facing for which the sample's offset points at the shape.
                float turn = Vector3.SignedAngle(Vector3.forward, facing, Vector3.up);
                result = new Approach
                {
                    Position = origin + movement,
                    Point = point,
                    Facing = Quaternion.AngleAxis(-turn, Vector3.up) * guide,
                    AimTolerance = profile.AimTolerance,
                };
            }
        }
        return !float.IsPositiveInfinity(distance);
    }

    /// <summary>
    /// Returns the first surface point of a solid shape that is in striking range of any planning
    /// point from the current pose. It does not look for the nearest one.
    /// </summary>
    private bool TryFindBasicOpportunity(AnguirusAttackProfile profile, Collider[] shapes, out Vector3 point,
        bool reposition = false)
    {
        Rigidbody body = actor.Body;
        Vector3 root = body.position;
        Quaternion rotation = body.rotation;
        float vertical = profile.Radius * scale;
        // Horizontal reach includes AttackStartPadding. With Radius 2, padding 0.5 and scale 1,
        // shapes up to 2.5 away horizontally and 2 vertically pass.
        float attackStart = (profile.Radius + balance.AttackStartPadding) * scale;
        float attackStartSqr = attackStart * attackStart;
        // The strict reach used when repositioning is 0.88 × Radius in full 3D distance; 1.76 in
        // the example above.
        float strictReach = vertical * 0.88f;
        float strictReachSqr = strictReach * strictReach;
        foreach (Vector3 sample in profile.PlanningPoints)
        {
            Vector3 origin = root + rotation * (sample * scale);
            foreach (Collider shape in shapes)
            {
                if (!IsSolid(shape)) continue;
                // The cheap bounds test runs first; the exact surface point is computed only for
                // shapes that pass it.
                Vector3 bounds = shape.bounds.ClosestPoint(origin) - origin;
                if (Mathf.Abs(bounds.y) > vertical) continue;
                if (Flat(bounds).sqrMagnitude > attackStartSqr) continue;
                Vector3 surface = ClosestPoint(shape, origin);
                Vector3 closest = surface - origin;
                if (Mathf.Abs(closest.y) > vertical) continue;
                if (Flat(closest).sqrMagnitude > attackStartSqr) continue;
                // When repositioning, the point must also lie within AimTolerance degrees of the
                // sample's direction as seen from the root.
                if (reposition && (closest.sqrMagnitude > strictReachSqr
                    || Vector3.Angle(Flat(surface - root), Flat(origin - root))
                        > profile.AimTolerance)) continue;
                point = surface;
                return true;
            }
        }
        point = Vector3.zero;
        return false;
    }

    /// <summary>
    /// Starts a basic attack on target if one is ready and in reach from the current pose. The
    /// planned attack is tried first, then the others in rotation order.
    /// </summary>
    internal bool TryStart(Unit target, Collider[] shapes, float time)
    {
        if (Active || time < retryAt || !LiveEnemy(actor.Owner, target) || actor.Body.isKinematic
            || shapes == null || shapes.Length == 0)
        {
            return false;
        }
        // The plan is used only if it was made for this same target.
        Attack preferred = planTarget == target ? planned : null;
        if (preferred != null && TryStart(preferred, target, shapes, time)) return true;
        for (int offset = 0; offset < attacks.Length; offset++)
        {
            Attack candidate = attacks[(nextAttack + offset) % attacks.Length];
            // A failed Begin sets retryAt, and the retryAt check here then stops any further
            // attacks being tried this call.
            if (candidate == preferred || time < retryAt
                || !TryStart(candidate, target, shapes, time)) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Needs the attack's cooldown to have passed and a non-strict in-place opportunity; the found
    /// point itself is not used.
    /// </summary>
    private bool TryStart(Attack attack, Unit target, Collider[] shapes, float time)
    {
        if (time < attack.ReadyAt || !TryFindBasicOpportunity(attack.Profile, shapes, out Vector3 point,
            reposition: false) || !Begin(attack, target, time)) return false;
        // Advances the rotation past the attack that started, so the next plan or start begins
        // with the following one.
        nextAttack = (Array.IndexOf(attacks, attack) + 1) % attacks.Length;
        return true;
    }

    /// <summary>
    /// True while the planned attack could already hit this target from where the body stands but
    /// is still cooling down.
    /// </summary>
    internal bool WaitingForBasicCooldown(Unit target, float time)
        => planTarget == target && planned != null && approach.InReach && time < planned.ReadyAt;

    /// <summary>
    /// Switches the player to the attack clip, then resets the per-attack state and statistics. If
    /// the blend throws, it sets a 0.6 s retry delay, reports the error and returns false.
    /// </summary>
    private bool Begin(Attack attack, Unit target, float time, bool spendCooldown = true)
    {
        try { actor.Player.BlendTo(attack.Profile.Clip.Name, 0f, 0.18f); }
        catch (Exception exception)
        {
            retryAt = time + 0.6f;
            AnguirusPlugin.Instance.Report("starting " + attack.Profile.Clip.Name, exception);
            return false;
        }
        active = attack;
        victim = target;
        repositionTarget = null;
        contactSpent = false;
        elapsed = 0f;
        // Emergency belly rolls pass spendCooldown false, so they leave the roll's regular
        // cooldown untouched.
        if (spendCooldown) attack.ReadyAt = time + attack.Profile.Cooldown;
        Starts++;
        LastAttack = attack.Profile.Clip.Name;
        LastStart = time;
        // −1 means no hit has landed yet in this attack.
        LastHitTime = -1f;
        LastDamage = 0f;
        LastPush = 0f;
        return true;
    }

    /// <summary>
    /// Detects whether anything else has changed playback: stopped, a different clip, or the clip
    /// time drifting more than 0.001 from elapsed.
    /// </summary>
    private bool PlaybackIntact()
    {
        AnguirusPlayer player = actor.Player;
        return player.Playing && player.Current == active.Profile.Clip
            && Mathf.Abs(player.TimeInClip - elapsed) <= 0.001f;
    }

    /// <summary>
    /// Advances a basic attack by dt, running at most one hit check per call, and returns true
    /// while it continues. completed is set only when the clip reached its end, and then the attack
    /// is already cancelled.
    /// </summary>
    internal bool Step(float dt, float time, Collider[] shapes, out bool completed)
    {
        completed = false;
        AnguirusAttackProfile profile = active.Profile;
        // Disturbed playback, or losing the victim before any hit, ends the attack with a 0.25 s
        // retry delay.
        if (!PlaybackIntact() || (!contactSpent && !LiveEnemy(actor.Owner, victim)))
        {
            Cancel(time + 0.25f);
            return false;
        }
        // Clip time advances by dt × Rate and stops at the clip's duration.
        float to = Mathf.Min(elapsed + dt * profile.Rate, profile.Clip.Duration);
        try
        {
            // One-shot profiles test once, when the step crosses Impact, using the segment between
            // anchors 0 and 1 in the pose at Impact.
            if (!contactSpent && profile.ClosesOnce && elapsed < profile.Impact && to >= profile.Impact)
            {
                Drive(profile.Impact);
                Contact(Anchor(0), Anchor(1), shapes);
            }
            else if (!contactSpent && !profile.ClosesOnce)
            {
                // Other profiles sweep anchor 0 across the overlap of this step with the contact
                // window. Stepping 0.3→0.4 against a window of 0.35–0.6 sweeps 0.35→0.4.
                float start = Mathf.Max(elapsed, profile.ContactStart);
                float end = Mathf.Min(to, profile.ContactEnd);
                if (start < end)
                {
                    Drive(start);
                    Vector3 from = Anchor(0);
                    Drive(end);
                    Contact(from, Anchor(0), shapes);
                }
            }
            Drive(to);
        }
        catch (Exception exception)
        {
            Cancel(time + 0.6f);
            AnguirusPlugin.Instance.Report("playing " + profile.Clip.Name, exception);
            return false;
        }
        // The attack continues until the clip reaches its full duration.
        if (to < profile.Clip.Duration) return true;
        completed = true;
        // A swing that never connected flags its victim, so the next Plan looks for a better
        // position.
        if (!contactSpent) repositionTarget = victim;
        Cancel(time);
        return false;
    }

    /// <summary>
    /// Moves the player forward to clip time `to`, passing the real-time delta (clip delta / Rate);
    /// at Rate 1.5 a 0.3 clip step is 0.2 s. Calls that do not move forward do nothing.
    /// </summary>
    private void Drive(float to)
    {
        if (to <= elapsed) return;
        actor.Player.Drive(to, (to - elapsed) / active.Profile.Rate);
        elapsed = to;
    }

    private Vector3 Anchor(int index)
        => Anchor(index, actor.Body.position, actor.Body.rotation);

    /// <summary>
    /// Returns a bone anchor's world position as if the root stood at position and rotation. This
    /// lets StepSpecial evaluate anchors at interpolated root poses.
    /// </summary>
    private Vector3 Anchor(int index, Vector3 position, Quaternion rotation)
    {
        Vector3 world = active.Bones[index].TransformPoint(active.Offsets[index]);
        // The bone point is taken into the visual's local space and scaled, so the result depends
        // only on the animated pose, not on where the visual currently sits.
        Vector3 local = actor.Rig.Visual.transform.InverseTransformPoint(world);
        return position + rotation * (local * scale);
    }

    /// <summary>
    /// Fills overlaps with the solid-layer colliders touching a capsule. A full buffer may mean
    /// missed colliders, so the buffer doubles and the query repeats: 48, 96, 192, 384.
    /// </summary>
    private int ReadOverlaps(Vector3 from, Vector3 to, float radius)
    {
        for (; ; )
        {
            int count = Physics.OverlapCapsuleNonAlloc(from, to, radius, overlaps, PhysicalLayers,
                QueryTriggerInteraction.Ignore);
            if (count < overlaps.Length) return count;
            // If 384 entries still fill up, the query reports nothing instead of a partial list.
            if (overlaps.Length >= 384)
            {
                Array.Clear(overlaps, 0, count);
                return 0;
            }
            Array.Resize(ref overlaps, overlaps.Length * 2);
        }
    }

    /// <summary>
    /// Box version of the capsule query above, with the same growth and the same give-up rule at
    /// 384.
    /// </summary>
    private int ReadOverlaps(Vector3 center, Vector3 extents, Quaternion rotation)
    {
        for (; ; )
        {
            int count = Physics.OverlapBoxNonAlloc(center, extents, overlaps, rotation, PhysicalLayers,
                QueryTriggerInteraction.Ignore);
            if (count < overlaps.Length) return count;
            if (overlaps.Length >= 384)
            {
                Array.Clear(overlaps, 0, count);
                return 0;
            }
            Array.Resize(ref overlaps, overlaps.Length * 2);
        }
    }

    /// <summary>
    /// Tests the victim's colliders against a capsule swept from `from` to `to` and lands one hit
    /// on the nearest of them with a clear line from the body. Any other unit touched is ignored.
    /// </summary>
    private void Contact(Vector3 from, Vector3 to, Collider[] shapes)
    {
        if (!LiveEnemy(actor.Owner, victim)) return;
        int count = ReadOverlaps(from, to, active.Profile.Radius * scale);
        Collider best = null;
        Vector3 bestPoint = Vector3.zero;
        float bestDistance = float.PositiveInfinity;
        for (int index = 0; index < count; index++)
        {
            Collider shape = overlaps[index];
            // A collider counts as the victim's when it is in shapes or its Unit, directly or
            // through its rigidbody, is the victim.
            if (!IsSolid(shape) || !BelongsTo(shape, victim, shapes)) continue;
            // Takes the segment point nearest the collider's bounds centre, then the surface point
            // nearest that, and measures how far the surface lies from the segment.
            Vector3 sweep = OnSegment(from, to, shape.bounds.center);
            Vector3 point = ClosestPoint(shape, sweep);
            float distance = (point - OnSegment(from, to, point)).sqrMagnitude;
            if (distance >= bestDistance || !ClearPath(point, victim)) continue;
            bestDistance = distance;
            best = shape;
            bestPoint = point;
        }
        Array.Clear(overlaps, 0, count);
        // Nothing qualified, so contactSpent stays false and later steps in the window can still
        // connect.
        if (best == null) return;
        contactSpent = true;
        DealContact(victim, bestPoint, actor.Body.rotation * Vector3.forward, elapsed);
    }

    /// <summary>
    /// Deals profile damage to target at point and pushes it along pushDirection. The push happens
    /// only if the damage lowered health and the target still lives. Statistics record the clip
    /// time of the hit, not world time.
    /// </summary>
    private void DealContact(Unit target, Vector3 point, Vector3 pushDirection, float contactTime)
    {
        AnguirusAttackProfile profile = active.Profile;
        float hp = target.data.health;
        // Random.Range with floats can return either bound, so damage lies in BaseAttack ×
        // [MinimumDamage, MaximumDamage].
        float damage = balance.BaseAttack
            * UnityEngine.Random.Range(profile.MinimumDamage, profile.MaximumDamage);
        Vector3 direction = (point - actor.Body.position).normalized;
        DamageType kind = profile.ClosesOnce ? DamageType.Impact : DamageType.Direct;
        target.data.healthHandler.TakeDamage(damage, direction, actor.Owner, kind);
        // A destroyed target, or one whose health did not drop, ends here without counting as a
        // hit.
        if (!target || target.data.health >= hp) return;
        LastHitTime = contactTime;
        LastDamage = hp - target.data.health;
        DamageEvents++;
        if (profile.PushAtEqualMass <= 0f || !LiveEnemy(actor.Owner, target)) return;
        Rigidbody body = target.data.mainRig;
        if (body.isKinematic) return;
        // Push scales with the square root of the mass ratio, with the target's mass treated as at
        // least 1. Example: 400 against 100 gives factor 2.
        float relativeMass = Mathf.Sqrt(actor.Body.mass / Mathf.Max(1f, body.mass));
        // The push never lifts the target's speed along the direction above ForwardSpeedCap. With
        // PushAtEqualMass 3, factor 2, MaximumPush 5, cap 8 and 4 already along it: min(4, min(5,
        // 6)) = 4.
        float headroom = Mathf.Max(0f,
            profile.ForwardSpeedCap - Vector3.Dot(body.velocity, pushDirection));
        LastPush = Mathf.Min(headroom,
            Mathf.Min(profile.MaximumPush, profile.PushAtEqualMass * relativeMass));
        body.AddForce(pushDirection * LastPush, ForceMode.VelocityChange);
    }

    /// <summary>
    /// Projects point onto the segment, clamped to its ends. For a degenerate segment it returns
    /// start.
    /// </summary>
    private static Vector3 OnSegment(Vector3 start, Vector3 end, Vector3 point)
    {
        Vector3 segment = end - start;
        float lengthSqr = segment.sqrMagnitude;
        if (lengthSqr < 1e-06f) return start;
        return start + segment * Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSqr);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the rigidbody test forms one alternative: a shape
    /// belongs to target if it is listed, has target as its Unit ancestor, or its rigidbody does.
    /// </summary>
    private static bool BelongsTo(Collider shape, Unit target, Collider[] shapes)
        => (shapes != null && Array.IndexOf(shapes, shape) >= 0)
        || shape.GetComponentInParent<Unit>() == target
        || shape.attachedRigidbody
        && shape.attachedRigidbody.GetComponentInParent<Unit>() == target;

    internal bool HasClearAttackPath(Unit target, Vector3 point)
        => ClearPath(point, target);

    private bool ClearPath(Vector3 point, Unit target)
        => ClearPath(actor.Body.position, point, target, false);

    /// <summary>
    /// Casts a ray from origin to point and reports whether anything solid other than this body,
    /// its own unit or the target lies in between. When ignoreOtherEnemies is set, live enemies are
    /// ignored too.
    /// </summary>
    private bool ClearPath(Vector3 origin, Vector3 point, Unit target, bool ignoreOtherEnemies)
    {
        // The start is lifted 0.12 × scale and never sits below the point, so the ray runs level
        // or downward and clears low ground near the root.
        origin.y = Mathf.Max(point.y, origin.y + scale * 0.12f);
        Vector3 delta = point - origin;
        float distance = delta.magnitude;
        // Points within 0.04 of the start are treated as clear without casting.
        if (distance < 0.04f) return true;
        int count;
        // The ray stops 0.02 short of the point, so the target surface itself is not hit. A full
        // hit buffer repeats the cast with double the size.
        while ((count = Physics.RaycastNonAlloc(origin, delta / distance, obstructions,
            distance - 0.02f, PhysicalLayers, QueryTriggerInteraction.Ignore)) == obstructions.Length)
        {
            // If 192 hits still fill the buffer, the path counts as blocked. This is the reverse
            // of the overlap queries, which report nothing.
            if (obstructions.Length >= 192)
            {
                Array.Clear(obstructions, 0, count);
                return false;
            }
            obstructions = new RaycastHit[obstructions.Length * 2];
        }
        bool clear = true;
        for (int index = 0; index < count; index++)
        {
            Collider shape = obstructions[index].collider;
            if (!IsSolid(shape) || shape.attachedRigidbody == actor.Body || BelongsTo(shape, target, null)
                || shape.GetComponentInParent<Unit>() == actor.Owner
                || ignoreOtherEnemies && LiveEnemy(actor.Owner, ColliderOwner(shape))) continue;
            clear = false;
            break;
        }
        Array.Clear(obstructions, 0, count);
        return clear;
    }

    /// <summary>
    /// Ends any attack and drops the cached plan so the next Plan recomputes, but keeps every
    /// cooldown. No attack can start before retry.
    /// </summary>
    internal void Cancel(float retry)
    {
        if (SpecialActive) ResetSpecial();
        active = null;
        victim = null;
        planned = null;
        planTarget = null;
        nextPlanAt = 0f;
        retryAt = retry;
    }

    /// <summary>
    /// Returns to the initial state: no attack, no retry delay, no braking, rotation back at the
    /// first attack and all cooldowns expired.
    /// </summary>
    internal void Reset()
    {
        Cancel(0f);
        repositionTarget = null;
        BrakeUntil = 0f;
        ResetBellyRoll();
        nextAttack = 0;
        foreach (Attack attack in attacks) attack.ReadyAt = 0f;
        foreach (Attack attack in specials) attack.ReadyAt = 0f;
    }

    internal int LastSkillVictims { get; private set; }
    internal string LastSkillEnd { get; private set; }
    internal string LastSkillObstacle { get; private set; }
    internal float BrakeUntil { get; private set; }

    /// <summary>
    /// Finds the unit a collider belongs to: its Unit ancestor; then, if it has a TeamHolder with a
    /// spawner, the spawner's Unit ancestor; then its rigidbody's Unit ancestor. Null if none is
    /// found.
    /// </summary>
    internal static Unit ColliderOwner(Collider shape)
    {
        Unit unit = shape.GetComponentInParent<Unit>();
        if (unit) return unit;
        TeamHolder holder = shape.GetComponent<TeamHolder>();
        if (holder && holder.spawner)
        {
            unit = holder.spawner.GetComponentInParent<Unit>();
            if (unit) return unit;
        }
        return shape.attachedRigidbody
            ? shape.attachedRigidbody.GetComponentInParent<Unit>()
            : null;
    }

    /// <summary>
    /// Tries special attacks in array order. The first one that is off cooldown, has enough targets
    /// and has a safe path at full travel starts.
    /// </summary>
    internal bool TryStartSpecial(AnguirusGroundGuide guide, float time)
    {
        if (Active || time < retryAt || time < nextSpecialScan || !guide.Grounded
            || actor.Body.isKinematic) return false;
        // The scan interval is offset by the low two bits of the owner's instance ID, giving 0–3
        // jitter steps, so units sharing a profile do not all scan on the same frame.
        nextSpecialScan = time + balance.SpecialSearch
            + (actor.Owner.GetInstanceID() & 3) * balance.SpecialSearchJitter;
        foreach (Attack attack in specials)
        {
            if (time < attack.ReadyAt) continue;
            AnguirusAttackProfile profile = attack.Profile;
            Unit target = FindSpecialTargets(profile);
            if (target == null || !FullPathSafe(guide, profile, 1f)) continue;
            // A failed Begin already set a retry delay, so no further specials are tried.
            if (!BeginSpecial(attack, target, time, 1f)) break;
            return true;
        }
        // Clears candidates gathered by the last failed search so they cannot leak into a later
        // roll.
        specialCandidates.Clear();
        return false;
    }

    /// <summary>
    /// Starts a special and records its starting pose as the frame for the motion curve. emergency
    /// marks a belly roll: no cooldown is spent, and the belly sweep at Ready is enabled.
    /// </summary>
    private bool BeginSpecial(Attack attack, Unit target, float time, float travel,
        bool emergency = false)
    {
        if (!Begin(attack, target, time, spendCooldown: !emergency)) return false;
        clearingBelly = emergency;
        // Only rolling profiles keep the candidate set; LostSpecialTargets and RollTargetsCleared
        // read it during the roll.
        if (!attack.Profile.Rolls) specialCandidates.Clear();
        Rigidbody body = actor.Body;
        // The previous pose starts at the current pose, so the first contact window interpolates
        // from the start.
        skillOrigin = previousRoot = body.position;
        skillFacing = previousRotation = body.rotation;
        motionVelocity = Flat(body.velocity);
        motionTravel = travel;
        sampledTime = 0f;
        motionStopped = rollBraking = false;
        nextSafetyCheck = time;
        specialVictims.Clear();
        physicalCount = 0;
        LastSkillVictims = 0;
        LastSkillEnd = "Active";
        LastSkillObstacle = null;
        return true;
    }

    /// <summary>
    /// Buffers up to 16 collision contacts against live enemies not yet hit, during the special's
    /// contact window. StepSpecial hit-tests them and then discards them.
    /// </summary>
    internal void ObserveCollision(Collision collision)
    {
        if (!SpecialActive || motionStopped || physicalCount == physicalContacts.Length) return;
        if (elapsed < active.Profile.ContactStart || elapsed > active.Profile.ContactEnd) return;
        Collider otherShape = collision.collider;
        Unit unit = otherShape ? ColliderOwner(otherShape) : null;
        if (!LiveEnemy(actor.Owner, unit) || specialVictims.Contains(unit)) return;
        int count = collision.GetContacts(collisionContacts);
        for (int index = 0; index < count && physicalCount < physicalContacts.Length; index++)
        {
            ContactPoint contact = collisionContacts[index];
            // Only contacts on collider 1 count, or also on collider 0 for rolling profiles.
            if (contact.thisCollider != actor.Colliders[1]
                && !(active.Profile.Rolls && contact.thisCollider == actor.Colliders[0])) continue;
            // Non-rolling profiles also need the contact at least 0.6 × scale along the actor's
            // local +x, the same side FindSpecialTargets requires.
            if (!active.Profile.Rolls)
            {
                Vector3 relative = Quaternion.Inverse(actor.Body.rotation)
                    * (contact.point - actor.Body.position);
                if (relative.x < 0.6f * scale) continue;
            }
            physicalContacts[physicalCount++] = new PhysicalContact
            {
                Shape = contact.otherCollider,
                Point = contact.point,
            };
        }
    }

    /// <summary>
    /// Collects live enemies inside the profile's contact box (widened by AttackStartPadding in x
    /// and z) that are within StartRange and to the local +x side. Returns the nearest, or null
    /// when fewer than MinimumEnemies qualify.
    /// </summary>
    private Unit FindSpecialTargets(AnguirusAttackProfile profile)
    {
        Rigidbody body = actor.Body;
        Vector3 origin = body.position;
        Quaternion rotation = body.rotation;
        Bounds contact = profile.ContactBounds;
        float maintain = balance.AttackStartPadding * scale;
        Vector3 center = origin + rotation * (contact.center * scale);
        Vector3 extents = contact.extents * scale + new Vector3(maintain, 0f, maintain);
        int count = ReadOverlaps(center, extents, rotation);
        float maximumRange = profile.StartRange * scale;
        Quaternion inverse = Quaternion.Inverse(rotation);
        float bestDistance = float.PositiveInfinity;
        Unit best = null;
        specialCandidates.Clear();
        for (int index = 0; index < count; index++)
        {
            Collider shape = overlaps[index];
            if (!IsSolid(shape)) continue;
            Unit unit = ColliderOwner(shape);
            if (!LiveEnemy(actor.Owner, unit) || specialCandidates.Contains(unit)) continue;
            // Distance is measured to the point nearest a probe 1.4 × scale above the root,
            // flattened to the horizontal plane.
            Vector3 point = ClosestPoint(shape, origin + Vector3.up * (scale * 1.4f));
            Vector3 direction = Flat(point - origin);
            float distance = direction.sqrMagnitude;
            Vector3 relative = inverse * direction;
            // The wedge test keeps units whose local x is at least MinLateralToForwardRatio × |z|.
            // With ratio 1 that is within 45° of +x.
            if (distance > maximumRange * maximumRange
                || relative.x < Mathf.Abs(relative.z) * profile.MinLateralToForwardRatio)
            {
                continue;
            }
            // A unit is added only after passing, so another of its colliders can still qualify if
            // its first one failed.
            specialCandidates.Add(unit);
            if (distance >= bestDistance) continue;
            best = unit;
            bestDistance = distance;
        }
        Array.Clear(overlaps, 0, count);
        return specialCandidates.Count < profile.MinimumEnemies ? null : best;
    }

    /// <summary>
    /// Simulates the profile's motion curve from the current pose, scaled by travel, and asks the
    /// guide whether each segment is safe.
    /// </summary>
    private bool FullPathSafe(AnguirusGroundGuide guide, AnguirusAttackProfile profile, float travel)
    {
        Rigidbody body = actor.Body;
        Vector3 origin = body.position;
        Vector3 previousPosition = origin;
        Quaternion facing = body.rotation;
        Quaternion previousRotation = facing;
        // Steps are clip seconds. For a 0.5 s clip the samples are 0.22, 0.44 and 0.5, the last
        // clamped to the duration.
        const float sampleSeconds = 0.22f;
        for (float time = sampleSeconds; ; time += sampleSeconds)
        {
            float sample = Mathf.Min(time, profile.Clip.Duration);
            AnguirusAttackProfile.MotionKey key = profile.MotionAt(sample);
            Vector3 position = origin
                + facing * (key.Displacement * (scale * travel));
            Quaternion rotation = facing * Quaternion.Euler(0f, key.Yaw, 0f);
            // The first segment is always checked. Later ones are checked only if they move more
            // than about 0.03 or turn more than 0.5°.
            if ((time <= sampleSeconds || (position - previousPosition).sqrMagnitude > 0.001f
                || Quaternion.Angle(previousRotation, rotation) > 0.5f)
                && !guide.SpecialSegmentSafe(previousPosition, previousRotation,
                    position, rotation, profile.Rolls))
            {
                return false;
            }
            if (sample >= profile.Clip.Duration) break;
            previousPosition = position;
            previousRotation = rotation;
        }
        return true;
    }

    private bool LostSpecialTargets(AnguirusAttackProfile profile)
    {
        // A non-rolling special is lost only if nobody has been hit yet and the primary victim is
        // gone.
        if (!profile.Rolls)
            return specialVictims.Count == 0 && !LiveEnemy(actor.Owner, victim);
        // A roll is never lost once contact has begun or while the primary victim lives. Before
        // that, it is lost only when every candidate is gone.
        if (elapsed >= profile.ContactStart || LiveEnemy(actor.Owner, victim)) return false;
        foreach (Unit candidate in specialCandidates)
        {
            if (!LiveEnemy(actor.Owner, candidate)) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// True when every live candidate has been hit. An empty candidate set also returns true.
    /// </summary>
    private bool RollTargetsCleared()
    {
        foreach (Unit unit in specialCandidates)
        {
            if (LiveEnemy(actor.Owner, unit) && !specialVictims.Contains(unit)) return false;
        }
        return true;
    }

    /// <summary>
    /// Advances a special attack by one physics step and returns true while it continues. Each call
    /// moves the root toward the motion curve under speed and acceleration limits, checks the path
    /// ahead, hit-tests the clip span played since the last call, then drives the clip on.
    /// </summary>
    internal bool StepSpecial(AnguirusGroundGuide guide, float dt, float time)
    {
        Rigidbody body = actor.Body;
        AnguirusAttackProfile profile = active.Profile;
        // An earlier label such as Blocked or Obstructed is kept when interrupted; only a
        // still-Active skill becomes Interrupted.
        if (!PlaybackIntact() || !guide.Grounded || body.isKinematic || LostSpecialTargets(profile))
        {
            if (LastSkillEnd == "Active") LastSkillEnd = "Interrupted";
            Cancel(time + 0.3f);
            return false;
        }
        float runtime = Mathf.Min(elapsed + dt * profile.Rate, profile.Clip.Duration);
        AnguirusAttackProfile.MotionKey key = profile.MotionAt(runtime);
        // Target root on the curve for the new clip time, relative to the starting pose and scaled
        // by motionTravel.
        Vector3 desiredRoot = skillOrigin + skillFacing * (key.Displacement * (scale * motionTravel));
        Quaternion desiredRotation = skillFacing * Quaternion.Euler(0f, key.Yaw, 0f);
        Quaternion rootRotation = body.rotation;
        Vector3 currentRoot = body.position;
        // Height is left to physics; only the horizontal motion is steered.
        desiredRoot.y = currentRoot.y;
        // Normal rolls start braking once the contact window ends, the victim cap is reached or
        // every candidate is hit. Belly-clearing rolls never brake this way.
        if (profile.Rolls && !clearingBelly && !rollBraking && elapsed >= profile.ContactStart)
        {
            if (elapsed >= profile.ContactEnd || specialVictims.Count >= profile.MaximumVictims
                || RollTargetsCleared())
            {
                rollBraking = true;
            }
        }
        if (motionTravel == 0f || rollBraking) desiredRoot = currentRoot;
        Vector3 actualVelocity = Flat(body.velocity);
        // Braking deceleration of 24 × scale per second squared, also used to predict the stopping
        // distance.
        float brakeDeceleration = 24f * scale;
        // The path ahead is checked at most every 0.065 s while moving, and while braking only
        // until the body is almost still.
        if (motionTravel > 0f && !motionStopped && (!rollBraking || actualVelocity.sqrMagnitude > 0.01f)
            && time >= nextSafetyCheck)
        {
            nextSafetyCheck = time + 0.065f;
            float stopTime = actualVelocity.magnitude / brakeDeceleration;
            // The braking check covers stopping distance v²/2a plus one check interval. At speed 6
            // and scale 1 this is 6 × (0.125 + 0.065) = 1.14.
            Vector3 position = currentRoot + actualVelocity
                * (stopTime * 0.5f + 0.065f);
            Quaternion segmentRotation = desiredRotation;
            if (!rollBraking)
            {
                // When not braking, the check instead looks ahead along the curve by the stop time
                // plus 0.11 s, and at least 0.22 s, in clip time.
                float lookAhead = Mathf.Min(profile.Clip.Duration,
                    runtime + Mathf.Max(0.22f, stopTime + 0.11f) * profile.Rate);
                AnguirusAttackProfile.MotionKey aheadKey = profile.MotionAt(lookAhead);
                position = skillOrigin
                    + skillFacing * (aheadKey.Displacement * (scale * motionTravel));
                position.y = currentRoot.y;
                segmentRotation = skillFacing * Quaternion.Euler(0f, aheadKey.Yaw, 0f);
            }
            // An unsafe segment freezes motion for the rest of the skill and records when and what
            // blocked it.
            if (!guide.SpecialSegmentSafe(currentRoot, rootRotation, position, segmentRotation,
                profile.Rolls))
            {
                motionStopped = true;
                stopAtClipTime = elapsed;
                LastSkillEnd = "Blocked";
                LastSkillObstacle = guide.SkillObstruction;
            }
        }
        if (motionStopped)
        {
            desiredRotation = rootRotation;
            desiredRoot = currentRoot;
            // A stopped roll adds a second dt × Rate each step, so its clip runs at double speed
            // until Recovery.
            if (profile.Rolls && elapsed < profile.Recovery)
                runtime = Mathf.Min(profile.Recovery, runtime + dt * profile.Rate);
        }
        Vector3 bodyVelocity = body.velocity;
        if (profile.Rolls)
        {
            // Rolls may rise only at 5 × the depth below ground height + 0.06 × scale. A root 0.1
            // below may rise at up to 0.5; at or above that height it cannot rise, though it can
            // fall.
            float exposure = Mathf.Max(0f, guide.GroundHeight + scale * 0.06f
                - currentRoot.y);
            bodyVelocity.y = Mathf.Min(bodyVelocity.y, exposure * 5f);
        }
        // Speed caps of 8.4 × scale for rolls and 1.45 × scale otherwise, both scaled by Rate.
        float maximumSpeed = (profile.Rolls ? 8.4f
            : 1.45f) * scale * profile.Rate;
        Vector3 target = motionStopped || rollBraking ? Vector3.zero
            : Vector3.ClampMagnitude(Flat(desiredRoot - currentRoot) / dt, maximumSpeed);
        // During contact, lagging more than 2 × scale behind the curve counts as obstruction:
        // movement and turning stop now, and the skill is marked stopped after this step's hit
        // sampling.
        bool obstructed = !motionStopped && !rollBraking
            && elapsed > profile.ContactStart && elapsed < profile.ContactEnd
            && Flat(desiredRoot - currentRoot).sqrMagnitude
                > 4f * scale * scale;
        if (obstructed)
        {
            target = Vector3.zero;
            desiredRotation = rootRotation;
        }
        // Horizontal velocity moves toward the target at the braking rate when stopping or
        // braking, else at 13 × scale per second squared. Vertical velocity keeps its (possibly
        // clamped) value.
        motionVelocity = Vector3.MoveTowards(actualVelocity, target,
            dt * (motionStopped || rollBraking ? brakeDeceleration
                : 13f * scale));
        body.velocity = new Vector3(motionVelocity.x, bodyVelocity.y, motionVelocity.z);
        body.MoveRotation(desiredRotation);
        try
        {
            // The belly sweep happens once, in the step that crosses Ready.
            if (clearingBelly && elapsed < profile.Ready && runtime >= profile.Ready)
            {
                Drive(profile.Ready);
                SweepBelly(profile.Ready);
            }
            // Hit sampling covers the clip span played since the last call, sampledTime to
            // elapsed, cut to the contact window. It does not cover the span about to be driven.
            float fromClip = Mathf.Max(sampledTime, profile.ContactStart);
            float toClip = Mathf.Min(elapsed, profile.ContactEnd);
            if (!motionStopped && fromClip < toClip && specialVictims.Count < profile.MaximumVictims)
            {
                // Fractions interpolate the root pose for the window's ends. With sampledTime 0.2,
                // elapsed 0.4 and ContactStart 0.3, the window starts at 0.5.
                float fraction = (fromClip - sampledTime) / (elapsed - sampledTime);
                float endFraction = (toClip - sampledTime) / (elapsed - sampledTime);
                Vector3 fromRoot = Vector3.Lerp(previousRoot, currentRoot, fraction);
                Vector3 toRoot = Vector3.Lerp(previousRoot, currentRoot, endFraction);
                // The player is driven directly, without moving elapsed, to pose the bones at each
                // window end; Drive(runtime) later moves it forward again.
                actor.Player.Drive(fromClip, 0f);
                for (int index = 0; index < active.Bones.Length; index++)
                {
                    previousAnchors[index] = Anchor(index, fromRoot,
                        Quaternion.Slerp(previousRotation, rootRotation, fraction));
                }
                actor.Player.Drive(toClip, 0f);
                for (int index = 0; index < active.Bones.Length; index++)
                {
                    currentAnchors[index] = Anchor(index, toRoot,
                        Quaternion.Slerp(previousRotation, rootRotation, endFraction));
                }
                // Each bone's own path is swept. Adjacent bones are also joined at the end pose
                // and diagonally from the earlier bone's start, covering the area between them.
                for (int index = 0; index < active.Bones.Length; index++)
                {
                    SpecialContact(previousAnchors[index], currentAnchors[index],
                        fromRoot, toClip);
                    if (index > 0)
                    {
                        SpecialContact(currentAnchors[index - 1], currentAnchors[index],
                            toRoot, toClip);
                        SpecialContact(previousAnchors[index - 1], currentAnchors[index],
                            toRoot, toClip);
                    }
                }
                // Collision contacts from ObserveCollision are hit-tested as well, while the
                // victim cap allows.
                for (int index = 0; index < physicalCount
                    && specialVictims.Count < profile.MaximumVictims; index++)
                {
                    PhysicalContact contact = physicalContacts[index];
                    if (!IsSolid(contact.Shape)) continue;
                    TrySpecialContact(contact.Shape, contact.Point, currentRoot, toClip);
                }
            }
            // Buffered contacts are discarded every step, used or not.
            Array.Clear(physicalContacts, 0, physicalCount);
            physicalCount = 0;
            if (obstructed)
            {
                motionStopped = true;
                stopAtClipTime = elapsed;
                LastSkillEnd = "Obstructed";
            }
            // This call's pose and clip time become the start of the next sampling window.
            sampledTime = elapsed;
            previousRoot = currentRoot;
            previousRotation = rootRotation;
            Drive(runtime);
            // Roll hitboxes ramp in over 0.16 s from the opening and out over the last 0.28 s.
            // With duration 1.2 and elapsed 1.06, strength is 0.14 / 0.28 = 0.5.
            if (profile.Rolls && motionTravel > 0f)
            {
                // For belly-clearing rolls the ramp starts at Ready, after the belly sweep.
                float opening = clearingBelly ? profile.Ready : 0f;
                float strength = Mathf.Min(
                    (elapsed - opening) / 0.16f,
                    (profile.Clip.Duration - elapsed) / 0.28f);
                actor.RollHitboxes.Apply(Mathf.Clamp01(strength));
            }
        }
        catch (Exception exception)
        {
            LastSkillEnd = "Playback failure";
            Cancel(time + 0.6f);
            AnguirusPlugin.Instance.Report("playing " + profile.Clip.Name, exception);
            return false;
        }
        // A motion-blocked lunge gets a brief bounded finish.
        if (elapsed < profile.Clip.Duration && (!motionStopped || profile.Rolls
            || elapsed < Mathf.Min(profile.Clip.Duration,
                stopAtClipTime + 0.38f))) return true;
        // A skill still labelled Active finished normally; Blocked and Obstructed keep their
        // labels.
        if (LastSkillEnd == "Active") LastSkillEnd = "Complete";
        Cancel(time);
        return false;
    }

    /// <summary>
    /// Sweeps a capsule from start to end and tries every solid collider it touches as a special
    /// hit, not only the primary victim's.
    /// </summary>
    private void SpecialContact(Vector3 start, Vector3 end, Vector3 origin, float contactTime)
    {
        AnguirusAttackProfile profile = active.Profile;
        if (specialVictims.Count >= profile.MaximumVictims) return;
        int count = ReadOverlaps(start, end, profile.Radius * scale);
        for (int index = 0; index < count && specialVictims.Count < profile.MaximumVictims; index++)
        {
            Collider shape = overlaps[index];
            if (!IsSolid(shape)) continue;
            // As in Contact, the surface point used is the one nearest the segment point closest
            // to the collider's bounds centre.
            Vector3 segment = OnSegment(start, end, shape.bounds.center);
            TrySpecialContact(shape, ClosestPoint(shape, segment), origin, contactTime);
        }
        Array.Clear(overlaps, 0, count);
    }

    /// <summary>
    /// Lands a special hit on the collider's unit if it is a live enemy not yet hit this skill and
    /// the ray from origin is clear. Other enemies do not block that ray. Each unit is hit at most
    /// once per skill.
    /// </summary>
    private void TrySpecialContact(Collider shape, Vector3 point, Vector3 origin, float contactTime,
        bool bellySweep = false)
    {
        Unit target = ColliderOwner(shape);
        if (!LiveEnemy(actor.Owner, target) || specialVictims.Contains(target)
            || !ClearPath(origin, point, target, ignoreOtherEnemies: true)) return;
        specialVictims.Add(target);
        LastSkillVictims = specialVictims.Count;
        // The push goes horizontally from origin toward the point.
        Vector3 guide = Flat(point - origin).normalized;
        // A zero direction normalises to zero, so this test catches a point level with origin and
        // uses the actor's local right instead.
        if (guide.sqrMagnitude < 0.1f) guide = skillFacing * Vector3.right;
        DealContact(target, point, guide, contactTime);
        // Belly-swept units that survive are also pushed out from under the body.
        if (bellySweep && LiveEnemy(actor.Owner, target)) PushFromBelly(target, point, origin);
    }

    /// <summary>
    /// Clears all special state and restores the roll hitboxes.
    /// </summary>
    private void ResetSpecial()
    {
        actor.RollHitboxes.Restore();
        clearingBelly = false;
        specialCandidates.Clear();
        specialVictims.Clear();
        Array.Clear(physicalContacts, 0, physicalCount);
        physicalCount = 0;
        if (LastSkillEnd == "Active") LastSkillEnd = "Interrupted";
        // Interrupted skills and playback failures make the body brake for SpecialInterruptBrake
        // seconds of fixed time.
        if (LastSkillEnd == "Interrupted" || LastSkillEnd == "Playback failure")
            BrakeUntil = Time.fixedTime + balance.SpecialInterruptBrake;
        // Allows a new special scan at once.
        nextSpecialScan = 0f;
    }

    /// <summary>
    /// A planned place to attack from. Position is where the root should stand, Point is the target
    /// surface point, and Facing is the desired forward direction. InReach means the attack can
    /// land from the current position.
    /// </summary>
    internal struct Approach
    {
        internal Vector3 Position;
        internal Vector3 Point;
        internal Vector3 Facing;
        internal float AimTolerance;
        internal bool InReach;
    }
    /// <summary>
    /// A collision contact buffered by ObserveCollision for the next StepSpecial.
    /// </summary>
    private struct PhysicalContact
    {
        internal Collider Shape;
        internal Vector3 Point;
    }
    /// <summary>
    /// One attack profile bound to this rig's bones, plus its cooldown.
    /// </summary>
    private sealed class Attack
    {
        internal readonly AnguirusAttackProfile Profile;
        internal readonly Transform[] Bones;
        internal readonly Vector3[] Offsets;
        /// <summary>
        /// World time at which the attack may start again; zero means ready.
        /// </summary>
        internal float ReadyAt;

        /// <summary>
        /// Resolves each profile bone. It stores each rest point in that bone's local space, so
        /// Anchor follows the point as the bone animates. Each bone needs a matching entry in
        /// RestPoints.
        /// </summary>
        internal Attack(AnguirusAttackProfile profile, AnguirusRig rig)
        {
            Profile = profile;
            Bones = new Transform[profile.Bones.Length];
            Offsets = new Vector3[Bones.Length];
            for (int index = 0; index < Bones.Length; index++)
            {
                Bones[index] = rig.Bone(profile.Bones[index]);
                Vector3 restPoint = rig.Visual.transform.TransformPoint(profile.RestPoints[index]);
                Offsets[index] = Bones[index].InverseTransformPoint(restPoint);
            }
        }
    }
}
