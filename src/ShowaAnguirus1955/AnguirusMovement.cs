/*
 * Moves a TABS unit as a four-legged walker on each physics tick: it picks an enemy, finds the
 * nearest solid point on it, asks the ground guide for a heading, and then turns, walks, runs or
 * settles before handing off to the combat component. Step is the only per-tick entry. Initialize
 * must run before SetBattle, and Step does nothing past death handling until SetBattle(true).
 * State carries from tick to tick and picks the branch: hit reactions, active attacks and braking
 * return early, and only the path that remains seeks and moves. Target search reads the enemy team
 * list by reflection and otherwise uses a throttled scene-wide unit snapshot that all instances
 * share.
 */
namespace ShowaAnguirus1955 {

using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using UnityEngine;

[DisallowMultipleComponent]
public sealed class AnguirusMovement : MonoBehaviour {

	public AnguirusState State { get; private set; }
	public Unit Target { get; private set; }
	public float Gap { get; private set; }
	public float DriveSpeed => motorVelocity.magnitude;
	public float GroundHeight => guide.GroundHeight;
	public int TargetSearches { get; private set; }
	public int FallbackSearches { get; private set; }
	/// <summary>
	/// Shared by every instance and counts each FindObjectsOfType call made in FindTarget.
	/// </summary>
	public static int SceneSnapshots { get; private set; }
	public int TerrainQueries => guide.Probes;
	public int Detours => guide.Detours;
	public Collider DetourObstacle => guide.DetourObstacle;

	/// <summary>
	/// Reflection handles to non-public fields. Either can be null, and each use checks for that
	/// before calling GetValue.
	/// </summary>
	static readonly FieldInfo UnitTeamSystem = typeof(Unit).GetField("m_teamSystem", BindingFlags.Instance | BindingFlags.NonPublic);
	static readonly FieldInfo PublishedColliders = typeof(RigidbodyHolder).GetField("allColliders", BindingFlags.Instance | BindingFlags.NonPublic);
	/// <summary>
	/// One scene snapshot shared by all instances. It is rebuilt only once FallbackSearch seconds
	/// have passed or when a different scene asks for it.
	/// </summary>
	static Unit[] fallbackUnits = new Unit[0];
	static float nextFallback;
	static int fallbackScene;
	/// <summary>
	/// Holds enemies given up on after a blockage, each with its retry time. They are pruned in
	/// FindTarget and removed at once when CommitAttack picks them.
	/// </summary>
	readonly List<BlockedTarget> blockedTargets = new List<BlockedTarget>(4);
	AnguirusGroundGuide guide;
	AnguirusGait gait;
	AnguirusBalance balance;
	Unit owner;
	Rigidbody body;
	Rigidbody targetBody;
	Transform[] paws;
	AnguirusPlayer player;
	AnguirusCombat combat;
	TeamSystem teams;
	Collider[] targetShapes;
	Vector3 previousPosition;
	Vector3 previousForward;
	/// <summary>
	/// Flat velocity that Move steers toward a goal, so physics pushes are blended in rather than
	/// overwritten.
	/// </summary>
	Vector3 motorVelocity;
	AnguirusGait.Curve stride, pivot;
	float scale, nose, highestReach, runGap, readyGap, walkSpeed, runSpeed, previousHealth;
	float nextSearch, nextShapeRefresh, lockedUntil, blockedTime, stalledFor, stoppedFor, unproductiveFor, lastTargetTime;
	float hitGate, phase, pivotTime, pivotSize;
	bool battle, wantRun, settling;
	float interceptAfter;
	/// <summary>
	/// Height caps used only under super armor to stop impacts from lifting the body; SetBattle
	/// seeds both with the current height.
	/// </summary>
	float riseCeiling, levelCeiling;

	/// <summary>
	/// Collider indices are fixed here: 3 is the jaw box, 0 the body box, and 9, 12, 15 and 18 the
	/// paws. The explicit casts throw if those entries are not BoxColliders. nose stays in local
	/// units and is multiplied by scale where Gap is computed, while highestReach and readyGap are
	/// already in world units.
	/// </summary>
	internal void Initialize(AnguirusActor actor) {
		owner = actor.Owner;
		body = actor.Body;
		player = actor.Player;
		combat = actor.Combat;
		gait = AnguirusPlugin.Gait;
		balance = AnguirusPlugin.Balance;
		scale = AnguirusPlugin.MetresPerUnit;
		walkSpeed = gait.Walk.Rate * scale * balance.WalkRate;
		runSpeed = gait.Run.Rate * scale * balance.RunRate;
		BoxCollider jaw = (BoxCollider)actor.Colliders[3];
		nose = jaw.transform.localPosition.z + jaw.center.z + jaw.size.z * 0.5f;
		highestReach = (jaw.transform.localPosition.y + jaw.center.y + jaw.size.y * 0.5f + 0.55f) * scale;
		runGap = AnguirusPlugin.Footprint.size.z * 0.6f;
		readyGap = ((BoxCollider)actor.Colliders[0]).size.x * 0.58f * scale;
		guide = new AnguirusGroundGuide(actor, scale);
		paws = new[] {
			actor.Colliders[9].transform, actor.Colliders[12].transform,
			actor.Colliders[15].transform, actor.Colliders[18].transform
		};
		previousHealth = owner.data.health;
		State = AnguirusState.Idle;
	}

	/// <summary>
	/// combat is reset even for a dead unit. Every other reset is skipped then, so a dead unit
	/// stays Dead. lastTargetTime starts at negative infinity so that a targetless first tick
	/// reports Idle, and nextSearch 0 forces a search on the next Step.
	/// </summary>
	internal void SetBattle(bool active) {
		battle = active;
		combat.Reset();
		if (State == AnguirusState.Dead) return;
		previousPosition = body.position;
		riseCeiling = levelCeiling = body.position.y;
		previousForward = body.rotation * Vector3.forward;
		motorVelocity = Vector3.zero;
		stride = pivot = null;
		hitGate = interceptAfter = 0f;
		previousHealth = owner.data.health;
		ClearTarget();
		blockedTargets.Clear();
		lastTargetTime = float.NegativeInfinity;
		nextSearch = 0f;
		wantRun = false;
		State = active ? AnguirusState.Seeking : AnguirusState.Idle;
		player.BlendTo("Idle", 0f, .18f);
	}

	internal void Step(float dt) {
		DataHandler data = owner.data;
		float now = Time.fixedTime;
		// The clamp runs before position is read, so travel measures the clamped position.
		LimitImpactRise();
		Vector3 position = body.position;
		Vector3 travel = AnguirusGroundGuide.Flat(position - previousPosition);
		// Forward travel is measured along last tick's facing; backward motion counts as 0.
		// Example: 0.3 of flat travel at 60° to the old forward gives 0.15.
		float advance = Mathf.Max(0f, Vector3.Dot(travel, previousForward));
		previousPosition = position;
		previousForward = body.rotation * Vector3.forward;

		if (State == AnguirusState.Dead) {
			player.Tick(dt);
			return;
		}
		if (owner.dead || data.Dead || data.health <= 0f) {
			// A unit that dies while lying down, or in the first 0.8 s of getting up, starts the
			// Death clip 2.2 s in instead of at its start.
			bool finishFall = State == AnguirusState.Down || (
				State == AnguirusState.GetUp && player.TimeInClip < 0.8f
			);
			combat.Cancel(now);
			ClearTarget();
			blockedTargets.Clear();
			State = AnguirusState.Dead;
			motorVelocity = Vector3.zero;
			// Horizontal velocity is dropped and vertical velocity kept, so a falling body still
			// falls.
			if (!body.isKinematic) body.velocity = Vector3.up * body.velocity.y;
			player.BlendTo("Death", finishFall ? 2.2f : 0f, .15f);
			player.Tick(dt);
			return;
		}
		if (!battle) return;

		if (balance.SuperArmor) UpdateRiseLimit(position, now);
		bool basic = AnguirusPlugin.BasicAttacksEnabled.Value;
		bool special = AnguirusPlugin.SpecialAttacksEnabled.Value;
		// Health lost since last tick. Healing makes it negative, so it never triggers a reaction.
		float change = previousHealth - data.health;
		previousHealth = data.health;
		bool heavyHit = change >= data.maxHealth * balance.HeavyStagger;
		bool committed = combat.Active && heavyHit;
		// With both attack kinds disabled the threshold is 0, so any positive damage staggers.
		// Example: maxHealth 1000 and LightStagger 0.05 need 50 damage in one tick.
		float lightThreshold = basic || special ?
			data.maxHealth * balance.LightStagger : 0f;
		bool canInterrupt = !combat.Active || heavyHit ||
			balance.InterruptCommittedAttackOnLightHit;
		// hitGate blocks repeated reactions unless a heavy hit lands during an active attack.
		// Reactions never restart Down or GetUp.
		if (!balance.SuperArmor && change > 0f && change >= lightThreshold &&
			(now >= hitGate || committed) &&
			canInterrupt &&
			State != AnguirusState.Down && State != AnguirusState.GetUp
		) {
			// Knockdown wins over a hit reaction. A light or heavy hit while already in Hit does
			// not restart the clip.
			bool knock = change >= data.maxHealth * balance.Knockdown;
			if (knock) React(AnguirusState.Down, "Fall", .2f, now);
			else if (State != AnguirusState.Hit)
				React(AnguirusState.Hit, heavyHit ? "HeavyHit" : "LightHit", .12f, now);
		}

		// Reactions brake and wait for the clip to end. Down moves to GetUp only once the guide
		// reports ground, so an airborne fall stays Down. Hit and GetUp go back to Seeking behind
		// PostReactionGate.
		if (State == AnguirusState.Hit || State == AnguirusState.Down || State == AnguirusState.GetUp) {
			guide.Refresh(Vector3.zero, null, Vector3.zero, false, 0f, now, false);
			Move(Vector3.zero, (now < combat.BrakeUntil ? 24f : 2.8f) * scale, dt);
			player.Tick(dt);
			if (player.Playing) return;
			if (State == AnguirusState.Down) {
				if (guide.Grounded) React(AnguirusState.GetUp, "GetUp", .15f, now);
			} else {
				State = AnguirusState.Seeking;
				hitGate = now + balance.PostReactionGate;
				nextSearch = 0f;
			}
			return;
		}

		if (combat.Active) {
			guide.RefreshSupport(now);
			bool landed = false;
			// StepSpecial returning true means the special is still running. The motor copies the
			// body's flat velocity so a later Move does not fight the roll.
			if (combat.SpecialActive) {
				if (special && combat.StepSpecial(guide, dt, now)) {
					motorVelocity = AnguirusGroundGuide.Flat(body.velocity);
					return;
				}
			} else {
				Move(Vector3.zero, 2.2f * scale, dt);
				if (basic && guide.Grounded) {
					UpdateSettlement(travel, AnguirusGroundGuide.Flat(body.velocity), dt);
					if (combat.Step(dt, now, targetShapes, out landed)) return;
				}
			}
			// Reached when the attack ended, its kind was disabled, or the body left the ground. A
			// still-active attack is cancelled with a 0.3 s delay.
			if (combat.Active) combat.Cancel(now + .3f);
			player.BlendTo("Idle", 0f, .2f);
			State = AnguirusState.Seeking;
			nextSearch = 0f;
			// After a landed basic attack, stoppedFor keeps its accumulated stillness, so Ready
			// can return without a full new settle.
			if (!landed) stoppedFor = 0f;
			return;
		}
		if (now < combat.BrakeUntil) {
			guide.RefreshSupport(now);
			Move(Vector3.zero, 24f * scale, dt);
			player.Tick(dt);
			return;
		}
		// The belly roll is tried before the current target is checked, and whatever victim it
		// reports becomes the target.
		if (special && combat.TryStartBellyRoll(guide, now)) {
			CommitAttack(combat.Victim);
			return;
		}
		if ((object)Target != null && !Valid(Target)) {
			ClearTarget();
			nextSearch = 0f;
		}
		FindTarget(now);
		Vector3 flatVelocity = AnguirusGroundGuide.Flat(body.velocity);
		if (!Target) {
			guide.Refresh(Vector3.zero, null, Vector3.zero, false, 0f, now, false);
			// The unit reports Seeking for 0.7 s after last having a target, then Idle.
			State = now - lastTargetTime < .7f ? AnguirusState.Seeking : AnguirusState.Idle;
			Move(Vector3.zero, scale, dt);
			AnimateStride(advance, flatVelocity.magnitude, dt, false);
			return;
		}
		lastTargetTime = now;
		// A special is tried only when nearly still: flat speed at most 0.15·scale (0.0225 is 0.15
		// squared) and vertical speed under 0.18·scale.
		if (special && flatVelocity.sqrMagnitude <= scale * scale * .0225f &&
			Mathf.Abs(body.velocity.y) < scale * .18f
		) {
			guide.RefreshSupport(now);
			if (combat.TryStartSpecial(guide, now)) {
				CommitAttack(combat.Victim);
				return;
			}
		}
		Vector3 measuredTarget = SurfacePoint(now);
		Vector3 direct = AnguirusGroundGuide.Flat(measuredTarget - position);
		// Flat distance from the nose tip to the target's nearest surface point; it is 0 or less
		// when touching. A surface point straight above or below falls back to the centre-of-mass
		// direction.
		Gap = direct.magnitude - nose * scale;
		if (direct.sqrMagnitude < .0001f)
			direct = AnguirusGroundGuide.Flat(Target.data.mainRig.worldCenterOfMass - position);
		AnguirusCombat.Approach approach = default(AnguirusCombat.Approach);
		bool useBasicApproach = basic && combat.Plan(Target, targetShapes, now, out approach);
		// With a basic plan this is the flat distance to the planned stance; otherwise it is the
		// gap left beyond readyGap.
		float distance = useBasicApproach ?
			AnguirusGroundGuide.Flat(approach.Position - position).magnitude :
			Gap - readyGap;
		// Hysteresis: with no plan and scale 1, settling begins within 0.18 and ends only beyond
		// 0.49. With a plan the band is 0.115 to 0.2.
		settling = distance <= scale * (useBasicApproach ?
			(settling ? .2f : .115f) : (settling ? .49f : .18f));
		float travelSpeedSqr = Mathf.Max(flatVelocity.sqrMagnitude, runSpeed * runSpeed);
		// travelSpeedSqr is never below runSpeed squared. The reserve is
		// v²/(2·1.1·scale) plus 0.48·scale; with scale 1 and runSpeed 4 it is 0.48 + 16/2.2 ≈
		// 7.75.
		float stopReserve = scale * .48f + travelSpeedSqr / (2.2f * scale);

		Vector3 intended = useBasicApproach ? approach.Position :
			position + direct.normalized * Mathf.Max(0f, distance);
		Vector3 actionTarget = useBasicApproach ? approach.Point : measuredTarget;
		guide.Refresh(intended, Target, actionTarget, settling, stopReserve, now,
			useBasicApproach);
		bool basicSettling = settling && !guide.Detouring;
		Unit intercepting = guide.EnemyAhead;
		// An enemy standing in the path becomes the target and holds it for TargetLock.
		// interceptAfter then blocks another switch until that lock ends. The current target is
		// kept only when settled on a plan with a clear attack path.
		if (now >= interceptAfter && !guide.Blocked && !guide.Detouring && intercepting != Target &&
			Valid(intercepting) && !IsDeferred(intercepting)
		) {
			if (!basicSettling || !useBasicApproach ||
				!combat.HasClearAttackPath(Target, approach.Point)
			) {
				LockTarget(intercepting, now, balance.TargetLock);
				interceptAfter = lockedUntil;
				Move(Vector3.zero, 2.2f * scale, dt);
				AnimateStride(advance, flatVelocity.magnitude, dt, false);
				return;
			}
		}
		float targetHeight = (useBasicApproach ? approach.Point.y : measuredTarget.y) - guide.GroundHeight;
		// Reachable heights run from 0.55·scale below the ground to highestReach above it.
		bool reachable = targetHeight >= -.55f * scale && targetHeight <= highestReach;
		// The unit stops when airborne, blocked, or settled on a target that is out of reach, or
		// when basic attacks are on but no plan exists.
		if (!guide.Grounded || (basicSettling &&
			(!reachable || (basic && !useBasicApproach)) ||
			guide.Blocked
		)) {
			StopAtBlockage(now, advance, flatVelocity.magnitude, dt, false);
			return;
		}
		Vector3 facing = basicSettling ?
			(useBasicApproach ? approach.Facing : direct) : guide.Heading;
		float yaw = Yaw(facing);
		// Tolerance widens from 9° to 15° once Ready, so small yaw drift does not drop the stance.
		float alignTolerance = useBasicApproach ? approach.AimTolerance * .76f :
			(State == AnguirusState.Ready ? 15f : 9f);
		if (basicSettling && Mathf.Abs(yaw) < alignTolerance) {
			stalledFor = 0f;
			Move(Vector3.zero, 1.5f * scale, dt);
			bool ready = UpdateSettlement(travel, flatVelocity, dt);
			State = ready ? AnguirusState.Ready : AnguirusState.Walk;
			if (ready) {
				if (basic) {
					if (combat.TryStart(Target, targetShapes, now)) {
						CommitAttack(Target);
						return;
					}
					// unproductiveFor grows only while ready yet neither attacking nor waiting on
					// a cooldown. Reaching UnproductiveStance counts as a stall, which defers the
					// target at once.
					unproductiveFor = combat.WaitingForBasicCooldown(Target, now) ?
						0f : unproductiveFor + dt;
					if (unproductiveFor >= balance.UnproductiveStance) {
						StopAtBlockage(now, advance, flatVelocity.magnitude, dt, true);
						return;
					}
				}
			}
			AnimateStride(ready ? 0f : advance, ready ? 0f : flatVelocity.magnitude, dt, false);
			return;
		}
		stoppedFor = 0f;
		unproductiveFor = 0f;
		// The unit turns in place when settled but misaligned, or when yaw exceeds 31° (13° once
		// already turning). The pivot animation plays only when motor and measured speeds are low.
		if (basicSettling || Mathf.Abs(yaw) > (State == AnguirusState.Turn ? 13f : 31f)) {
			stalledFor = 0f;
			State = AnguirusState.Turn;
			Move(Vector3.zero, 1.25f * scale, dt);
			if (motorVelocity.magnitude <= .2f * walkSpeed && flatVelocity.magnitude < .3f * runSpeed)
				Pivot(yaw, dt);
			else AnimateStride(advance, flatVelocity.magnitude, dt, false);
			return;
		}
		float cornerClearance = guide.CornerDistance;
		// Hysteresis: while detouring, running needs corner clearance above 3.2·scale and yaw
		// under 9° (16° once running). Otherwise running starts when Gap exceeds runGap plus scale
		// and stops when Gap falls below runGap minus scale.
		wantRun = guide.Detouring ?
			cornerClearance > scale * 3.2f && Mathf.Abs(yaw) < (wantRun ? 16f : 9f) :
			Gap > runGap + (wantRun ? -scale : scale);
		float turnRate = gait.TurnLeft.Rate * balance.TurnRate;
		// Turn rate blends from its standing value to TurnRateAtRun times that value at full run
		// speed; Lerp clamps beyond runSpeed.
		float turnLimit = Mathf.Lerp(turnRate, turnRate * balance.TurnRateAtRun,
			flatVelocity.magnitude / runSpeed);
		float speed = wantRun ? runSpeed : walkSpeed;
		float distanceLimit = guide.Detouring ?
			cornerClearance - scale * .36f * .5f :
			distance + .08f * scale;
		// Speed is capped by the braking distance, sqrt(2·scale·d). Example: scale 1 and 2
		// remaining give a cap of 2.
		speed = Mathf.Min(speed, Mathf.Sqrt(2f * scale * Mathf.Max(0f, distanceLimit)));
		// Yaw slows the unit: at 0° the speed is unchanged, and at 31° or more it is multiplied by
		// 0.45.
		speed *= Mathf.Lerp(1f, 0.45f, Mathf.Abs(yaw) / 31f);
		if (facing == Vector3.zero) speed = 0f;
		// A stall is a commanded speed above 0.6·walk while moving less than 0.2·walk·dt. After
		// 1.6 s of this in a row the target is treated as blocked.
		stalledFor = speed > .6f * walkSpeed && advance < .2f * walkSpeed * dt ?
			stalledFor + dt : 0f;
		if (stalledFor >= 1.6f) {
			StopAtBlockage(now, advance, flatVelocity.magnitude, dt, true);
			return;
		}
		State = wantRun ? AnguirusState.Run : AnguirusState.Walk;
		Rotate(Mathf.Clamp(yaw, -turnLimit * dt, turnLimit * dt));
		// previousForward holds this tick's pre-rotation facing, because MoveRotation applies only
		// on the physics step.
		Move(previousForward * speed, scale * .78f, dt);
		AnimateStride(advance, flatVelocity.magnitude, dt, wantRun);
	}

	/// <summary>
	/// Drops the attacked unit from the deferred list, so search will not skip it afterwards.
	/// </summary>
	void CommitAttack(Unit focus) {
		if (Target != focus) { ClearTarget(); Target = focus; }
		for (int i = blockedTargets.Count - 1; i >= 0; --i)
			if (blockedTargets[i].Unit == focus) blockedTargets.RemoveAt(i);
		stride = null;
		pivot = null;
		unproductiveFor = 0f;
		State = AnguirusState.Attack;
	}

	/// <summary>
	/// Returns true only after SettleSeconds in a row of low motor speed, measured speed, tick
	/// travel and vertical speed. stoppedFor is capped at SettleSeconds, so it counts as already
	/// settled while stillness lasts. Example: walkSpeed 2 gives a speed limit of 0.24.
	/// </summary>
	bool UpdateSettlement(Vector3 travel, Vector3 velocity, float physicsDt) {
		float motion = .12f * walkSpeed;
		float spatial = motion * physicsDt;
		bool still = motorVelocity.sqrMagnitude <= motion * motion &&
			velocity.sqrMagnitude <= motion * motion &&
			travel.sqrMagnitude <= spatial * spatial &&
			Mathf.Abs(body.velocity.y) <= .3f * walkSpeed;
		stoppedFor = still ? Mathf.Min(stoppedFor + physicsDt, balance.SettleSeconds) : 0f;
		return still && stoppedFor >= balance.SettleSeconds;
	}

	/// <summary>
	/// Checks the paw farthest along the motion; with no motion the dot product is 0 and paws[0] is
	/// used. A permitted rise lets levelCeiling follow the body. Otherwise both ceilings drop to
	/// the lowest height seen, so the body can only sink.
	/// </summary>
	void UpdateRiseLimit(Vector3 position, float time) {
		Vector3 ahead = AnguirusGroundGuide.Flat(motorVelocity);
		Vector3 paw = paws[0].position;
		for (int i = 1; i < paws.Length; ++i) {
			Vector3 candidate = paws[i].position;
			if (Vector3.Dot(candidate - paw, ahead) > 0f) paw = candidate;
		}
		riseCeiling = guide.PermittedRise(position, paw, ahead, time);
		if (riseCeiling > position.y) {
			levelCeiling = position.y;
		} else {
			riseCeiling = levelCeiling = Mathf.Min(levelCeiling, position.y);
		}
		LimitImpactRise();
	}

	/// <summary>
	/// Acts only under super armor, in battle, alive and non-kinematic. It freezes rotation,
	/// removes spin, and restores upright while keeping yaw. A body more than 0.08 above the
	/// ceiling is snapped back down, and upward velocity is dropped near the ceiling.
	/// </summary>
	internal void LimitImpactRise() {
		if (!battle || !balance.SuperArmor || body.isKinematic ||
			State == AnguirusState.Dead || owner.dead || owner.data.Dead ||
			owner.data.health <= 0f
		) return;
		if ((body.constraints & RigidbodyConstraints.FreezeRotation) !=
			RigidbodyConstraints.FreezeRotation
		)
			body.constraints |= RigidbodyConstraints.FreezeRotation;
		if (body.angularVelocity.sqrMagnitude > 1e-6f)
			body.angularVelocity = Vector3.zero;
		Quaternion orientation = body.rotation;
		if (Vector3.Dot(orientation * Vector3.up, Vector3.up) < .999999f)
			body.rotation = Quaternion.Euler(0f, orientation.eulerAngles.y, 0f);
		Vector3 position = body.position;
		if (position.y > riseCeiling + .08f) {
			position.y = riseCeiling;
			body.position = position;
		}
		if (body.velocity.y > 0f && position.y >= riseCeiling - .08f)
			body.velocity = AnguirusGroundGuide.Flat(body.velocity);
	}

	/// <summary>
	/// Cancels any attack with a 0.25 s delay, clears the gait curves and timers, and starts a new
	/// hitGate.
	/// </summary>
	void React(AnguirusState state, string clip, float blend, float time) {
		combat.Cancel(time + .25f);
		State = state;
		pivot = null;
		stride = null;
		stalledFor = 0f;
		stoppedFor = 0f;
		unproductiveFor = 0f;
		player.BlendTo(clip, 0f, blend);
		hitGate = time + balance.HitGate;
	}

	/// <summary>
	/// blockedTime marks entry into Blocked. After 2.5 s, or 6 s while detouring, or at once when
	/// stalled, the target is deferred and a search forced. blockedTime then restarts, so the next
	/// deferral needs another full window.
	/// </summary>
	void StopAtBlockage(float time, float advance, float speed, float dt, bool stalled) {
		if (State != AnguirusState.Blocked) blockedTime = time;
		State = AnguirusState.Blocked;
		stalledFor = 0f;
		stoppedFor = 0f;
		unproductiveFor = 0f;
		Move(Vector3.zero, 2.2f * scale, dt);
		AnimateStride(advance, speed, dt, false);
		float allowed = guide.Detouring ? 6f : 2.5f;
		if (!stalled && time - blockedTime <= allowed) return;
		if (!IsDeferred(Target)) {
			DeferBlockedTarget(time);
			nextSearch = 0f;
		}
		guide.ResetRoute(true);
		blockedTime = time;
	}

	/// <summary>
	/// Kinematic bodies are left alone, and an airborne motor just follows physics. A push that
	/// makes the measured flat speed exceed the motor by 0.4·scale is adopted, so knockback decays
	/// instead of snapping. Velocity is written only when it differs, and vertical velocity is
	/// preserved.
	/// </summary>
	void Move(Vector3 targetVelocity, float acceleration, float dt) {
		if (body.isKinematic) return;
		Vector3 current = body.velocity;
		Vector3 flat = AnguirusGroundGuide.Flat(current);
		if (!guide.Grounded) {
			motorVelocity = flat;
			return;
		}
		if (flat.magnitude > motorVelocity.magnitude + .4f * scale)
			motorVelocity = flat;
		motorVelocity = Vector3.MoveTowards(motorVelocity, targetVelocity, acceleration * dt);
		if ((motorVelocity - flat).sqrMagnitude > 1e-6f)
			body.velocity = new Vector3(motorVelocity.x, current.y, motorVelocity.z);
	}

	/// <summary>
	/// Signed degrees about world up from the current facing. Negative yaw selects TurnLeft in
	/// Pivot, and a near-zero direction gives 0.
	/// </summary>
	float Yaw(Vector3 direction) {
		return direction.sqrMagnitude < .0001f ?
			0f : Vector3.SignedAngle(previousForward, direction, Vector3.up);
	}

	void Rotate(float degrees) {
		if (Mathf.Abs(degrees) <= .0001f) return;
		body.MoveRotation(Quaternion.AngleAxis(degrees, Vector3.up) * body.rotation);
	}

	/// <summary>
	/// Drives the turn clip by its rotation curve. The clip restarts on a change of side or when it
	/// has finished. pivotSize scales the curve's full turn to the needed angle, clamped to 0.22–1;
	/// for example, Travel 90 and yaw 45 give 0.5. Each tick rotates by the curve delta but never
	/// past the remaining yaw.
	/// </summary>
	void Pivot(float yaw, float dt) {
		if (Mathf.Abs(yaw) < .08f) {
			AnimateStride(0f, 0f, dt, false);
			return;
		}
		AnguirusGait.Curve curve = yaw < 0f ? gait.TurnLeft : gait.TurnRight;
		if (pivot != curve || pivotTime >= curve.Clip.Duration) {
			pivot = curve;
			pivotTime = 0f;
			pivotSize = Mathf.Clamp(Mathf.Abs(yaw) / curve.Travel, .22f, 1f);
			stride = null;
			player.BlendTo(curve.Clip.Name, 0f, .2f);
		}
		float next = Mathf.Min(pivotTime + dt * balance.TurnRate, pivot.Clip.Duration);
		float delta = (pivot.At(next) - pivot.At(pivotTime)) * pivotSize;
		Rotate(Mathf.Sign(yaw) * Mathf.Min(delta, Mathf.Abs(yaw)));
		player.Drive(next, dt);
		pivotTime = next;
	}

	void AnimateStride(float distance, float speed, float dt, bool running) {
		pivot = null;
		float walk = walkSpeed;
		if (speed <= .11f * walk && distance <= .11f * walk * dt) {
			stride = null;
			if (player.Current.Name != "Idle") player.BlendTo("Idle", 0f, .28f);
			player.Tick(dt);
			return;
		}
		// Hysteresis: Run is kept above 1.41·walk, and entered above 1.49·walk when running is
		// wanted or 1.63·walk otherwise.
		float gate = stride == gait.Run ? 1.41f : (running ? 1.49f : 1.63f);
		AnguirusGait.Curve next = speed > walk * gate ? gait.Run : gait.Walk;
		if (stride != next) {
			// Phase keeps its share of the cycle across curves. Example: 0.5 on a Walk travel of 2
			// becomes 0.75 on a Run travel of 3.
			if (stride != null) phase = next.Travel * phase / stride.Travel;
			else phase = 0f;
			stride = next;
			player.BlendTo(next.Clip.Name, next.TimeAt(phase), .24f);
		}
		// Phase advances by measured travel in local units, capped at 1.65 times run speed per
		// tick, and wraps at the curve's Travel.
		phase = Mathf.Repeat(
			phase + Mathf.Min(distance / scale, runSpeed / scale * dt * 1.65f),
			next.Travel
		);
		player.Drive(next.TimeAt(phase), dt);
	}

	void FindTarget(float time) {
		if (time < nextSearch) return;
		// The low three bits of the instance ID add 0 to 7 jitter steps, spreading the searches of
		// many units over time.
		nextSearch = time + balance.TargetSearch + (owner.GetInstanceID() & 7) * balance.TargetSearchJitter;
		TargetSearches += 1;
		for (int i = blockedTargets.Count - 1; i >= 0; --i)
			if (time >= blockedTargets[i].RetryAt || !Valid(blockedTargets[i].Unit))
				blockedTargets.RemoveAt(i);
		if (teams == null && UnitTeamSystem != null)
			teams = UnitTeamSystem.GetValue(owner) as TeamSystem;
		if (teams != null) {
			// Any team other than Red searches Red.
			List<Unit> known = teams.GetTeamUnits(
				owner.Team == Team.Red ? Team.Blue : Team.Red);
			if (known != null) Select(known, time, false);
			// The scene snapshot is used only when the team list gave no target that is still
			// eligible, and only there may a deferred enemy be chosen as a last resort.
			if (Target && !IsDeferred(Target)) return;
		}
		FallbackSearches += 1;
		int scene = owner.gameObject.scene.handle;
		if (time >= nextFallback || scene != fallbackScene) {
			fallbackUnits = UnityEngine.Object.FindObjectsOfType<Unit>();
			fallbackScene = scene;
			nextFallback = time + balance.FallbackSearch;
			SceneSnapshots++;
		}
		Select(fallbackUnits, time, true);
	}

	/// <summary>
	/// Lower scores win, and a current target that is not deferred is kept while its lock lasts.
	/// Its score is multiplied by RetainTargetScore before others compete. A deferred current
	/// target starts from infinity, so any valid enemy replaces it; if none is found, it stays.
	/// </summary>
	void Select(IList<Unit> candidates, float time, bool allowDeferredFallback) {
		bool retainDeferredTarget = Target && IsDeferred(Target);
		if (Target && !retainDeferredTarget && time < lockedUntil) return;
		Unit best = Target;
		float bestScore = Target && !retainDeferredTarget ? Score(Target) * balance.RetainTargetScore : float.PositiveInfinity;
		Unit fallback = null;
		float fallbackScore = float.PositiveInfinity;
		for (int i = 0; i < candidates.Count; ++i) {
			Unit candidate = candidates[i];
			if (!Valid(candidate) || candidate == Target) continue;
			float score = Score(candidate);
			if (IsDeferred(candidate)) {
				if (allowDeferredFallback && !Target && score < fallbackScore) {
					fallbackScore = score;
					fallback = candidate;
				}
				continue;
			}
			if (score < bestScore) { bestScore = score; best = candidate; }
		}
		if (!best) {
			best = fallback;
		}
		if (best == Target) {
			return;
		}
		LockTarget(best, time,
			retainDeferredTarget ? balance.BlockedTargetRetry : balance.TargetLock);
	}

	/// <summary>
	/// ClearTarget resets the route and cached shapes. blockedTime restarts so the blockage timer
	/// measures from the switch.
	/// </summary>
	void LockTarget(Unit target, float time, float lockTime) {
		ClearTarget();
		Target = target;
		blockedTime = time;
		lockedUntil = time + lockTime;
	}

	bool IsDeferred(Unit unit) {
		for (int i = 0; i < blockedTargets.Count; ++i)
			if (blockedTargets[i].Unit == unit) return true;
		return false;
	}

	void DeferBlockedTarget(float time) {
		if (IsDeferred(Target)) return;
		blockedTargets.Add(new BlockedTarget {
			Unit = Target, RetryAt = time + balance.BlockedTargetRetry
		});
	}

	bool Valid(Unit unit) => AnguirusCombat.LiveEnemy(owner, unit);

	/// <summary>
	/// Squared flat distance plus a penalty for height above 3.7·scale. Example: scale 1, flat 4
	/// and 5.7 above gives 16 + 5·4 = 36.
	/// </summary>
	float Score(Unit unit) {
		Vector3 offset = unit.data.mainRig.worldCenterOfMass - body.position;
		float flat = AnguirusGroundGuide.Flat(offset).sqrMagnitude;
		float height = Mathf.Max(0f, offset.y - 3.7f * scale);
		return flat + 5f * height * height;
	}

	Vector3 SurfacePoint(float time) {
		Rigidbody targetRig = Target.data.mainRig;
		// The shape cache is refreshed every second, or when the target's rig changes. It prefers
		// the holder's collider array and falls back to every child collider.
		if (targetBody != targetRig || time >= nextShapeRefresh) {
			targetBody = targetRig;
			nextShapeRefresh = time + 1f;
			var holder = Target.GetComponentInChildren<RigidbodyHolder>(true);
			targetShapes = holder != null && PublishedColliders != null ?
				PublishedColliders.GetValue(holder) as Collider[] : null;
			if (targetShapes == null || targetShapes.Length == 0)
				targetShapes = Target.GetComponentsInChildren<Collider>(true);
		}
		Vector3 mass = targetRig.worldCenterOfMass; Vector3 own = body.position;
		// The probe sits over this body, at the target's centre-of-mass height clamped to
		// 0.12–3.45·scale above this body.
		own.y = Mathf.Clamp(mass.y, own.y + .12f * scale, own.y + 3.45f * scale);
		Vector3 best = mass; float bestDistance = float.PositiveInfinity;
		foreach (Collider shape in targetShapes) {
			if (!AnguirusCombat.IsSolid(shape)) continue;
			// Shapes whose bounds lie farther than the best point so far are skipped before the
			// more costly closest-point query. With no solid shape, the centre of mass is
			// returned.
			if (shape.bounds.SqrDistance(own) > bestDistance) continue;
			Vector3 point = AnguirusCombat.ClosestPoint(shape, own);
			float distance = (point - own).sqrMagnitude;
			if (distance >= bestDistance) continue;
			best = point; bestDistance = distance;
		}
		return best;
	}

	void ClearTarget() {
		Target = null; targetBody = null; targetShapes = null; settling = false;
		stalledFor = 0f; stoppedFor = 0f; unproductiveFor = 0f;
		guide.ResetRoute(false);
		// An infinite Gap means no target distance is available.
		Gap = float.PositiveInfinity;
	}

	struct BlockedTarget { internal Unit Unit; internal float RetryAt; }
}

}
