/*
 * Runs a lava-dive special as a phase machine. TryStart plans a route to an enemy, and Tick,
 * called each frame with the current time, drives a climb to an apex behind the target, a
 * committed dive along the chosen lane and a pull-up before returning to Ready. Plan scores
 * several lane headings around the direct line to the aim, using ground samples to measure exit
 * runway and rear climb room and deriving a speed ceiling from them. During the dive, the segment
 * between the previous and current path origin becomes a capsule query that damages each enemy at
 * most once. Flight is steered only by writing the motor's order, and the cooldown starts only
 * after a committed dive.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Landfall.TABS;
using ShowaRodan1956.Motion;
using UnityEngine;

namespace ShowaRodan1956.Mvp {
public sealed class RodanLavaDive {
	/// <summary>
	/// Lane headings in degrees relative to the direct line to the aim. Order matters because Plan
	/// can stop early on a good lane.
	/// </summary>
	static readonly float[] Lanes = new float[] {0f, -32f, 32f, -68f, 68f, -113f, 113f, 180f};
	/// <summary>
	/// Ascending distances in metres along a lane at which Runway samples ground height.
	/// </summary>
	static readonly float[] Checkpoints = {115f, 180f, 260f, 365f, 505f, 650f,
		820f, 1020f};
	/// <summary>
	/// Capsule queries cover every layer except 23 and 24.
	/// </summary>
	const int DamageMask = ~(1 << 23 | 1 << 24);
	readonly RodanCombat combat;
	readonly RodanLavaSettings settings;
	readonly RodanSpecialCooldowns clocks;
	readonly RodanFlybyEffects effects;
	/// <summary>
	/// Units already damaged by the current dive. ClearRoute empties it, so each enemy takes at
	/// most one hit per dive.
	/// </summary>
	readonly HashSet<Unit> struck = new HashSet<Unit>();
	/// <summary>
	/// Reusable overlap buffer that CommitImpact replaces with a larger one after a query fills it.
	/// </summary>
	Collider[] contacts = new Collider[512];
	Unit target;
	Route route;
	/// <summary>
	/// follow is the eased correction added to the planned aim, orderedFollow is its target, and
	/// previousOrigin is the path origin from the last dive frame.
	/// </summary>
	Vector3 follow, orderedFollow, previousOrigin;
	Vector3 exitForward;
	/// <summary>
	/// phaseAt marks the start of the current phase, retryAt the earliest next TryStart, safetyAt
	/// the next terrain probe and aimAt the next aim refresh.
	/// </summary>
	float phaseAt, retryAt, safetyAt, aimAt;
	float climbStartY, diveStartY, turnDirection, lastExitY;
	/// <summary>
	/// captured means the climb has locked onto the lane. committed means the dive was released,
	/// which keeps it running through interruptions and makes Finish start the cooldown.
	/// </summary>
	bool captured, committed;
	public RodanLavaPhase Phase { get; private set; }
	public bool Active { get { return Phase != RodanLavaPhase.Ready; } }
	public bool Enabled { get { return settings.Enabled && RodanExactDamage.Available; } }
	/// <summary>
	/// True for the whole dive and for the first 0.9 s of the pull-up.
	/// </summary>
	public bool SuppressAmbientHeat {
		get { return Phase == RodanLavaPhase.Dive || (Phase == RodanLavaPhase.PullUp && Time.time - phaseAt < 0.9f); }
	}
	public event Action<RodanLavaPhase> PhaseChanged;
	public event Action<Unit, float, int> ImpactDamage;
	public float CooldownRemaining { get { return clocks.Remaining(RodanSpecialKind.LavaDive, Time.time); } }
	public int Impacts { get; private set; }
	public int Hits { get; private set; }
	public bool LastExitWasCommitted { get; private set; }
	public float LastImpactSpeed { get; private set; }
	public float LastDiveDrop { get; private set; }
	public float LastClimbGain { get; private set; }
	public string LastResult { get; private set; }
	public Vector3 LastImpactPoint { get; private set; }
	public float PlannedSpeed { get { return route.Ceiling; } }
	RodanFlightMotor Motor { get { return combat.Motor; } }
	/// <summary>
	/// Exit is the clear runway ahead of the aim, Rear the climb room behind it, and Ceiling the
	/// fastest speed both allow.
	/// </summary>
	struct Route {
		public Vector3 Aim, Forward, Right;
		public float RootY, ApexY, Rear, Exit, Ceiling;
	}

	internal RodanLavaDive(RodanCombat owner, RodanLavaSettings tuning, RodanSpecialCooldowns clocks,
		RodanFlybyEffects fx) {
		combat = owner; settings = tuning; this.clocks = clocks; effects = fx;
		// The fixed cooldown is registered once at construction.
		clocks.RegisterFixed(RodanSpecialKind.LavaDive, tuning.Cooldown);
	}

	bool Enemy(Unit u) {
		return RodanTabsBridge.Alive(u) && u != combat.Bridge.Owner &&
			u.Team != combat.Bridge.Owner.Team;
	}

	bool CanFly() {
		return Motor.Airborne && Motor.State != RodanState.TakeOff && Motor.State != RodanState.Landing &&
			Motor.AttackKind == RodanAttackKind.None;
	}

	static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
	Vector3 Forward() { return Flat(Motor.Body.rotation * Vector3.forward).normalized; }
	/// <summary>
	/// Point 18 m ahead of the body and 12 m up. Dive compares it between frames to form the swept
	/// impact segment.
	/// </summary>
	Vector3 PathOrigin() {
		return Motor.Body.position + Forward() * RodanLavaSettings.ReachAhead + Vector3.up * 12f;
	}
	/// <summary>
	/// With cruise 110 this gives max(128, 135.3) = 135.3.
	/// </summary>
	float MinimumSpeed() { return Mathf.Max(RodanLavaSettings.MinimumImpactSpeed, Motor.Settings.CruiseSpeed * 1.23f); }

	// Moving the survivor over time keeps the ballistic entry impact while
	// replacing a fixed shot with an actual slope-leading tracking dive.
	Vector3 Crossing { get { return route.Aim + follow; } }

	internal bool TryStart(Unit victim, float now) {
		if (!Enabled || Active || now < retryAt || CooldownRemaining > 0f ||
			!combat.Awakening.Active || combat.Awakening.EndsAt - now < 3f || !CanFly() ||
			!Motor.GroundAvailable || !Enemy(victim) || RodanReferences.Silenced(combat.Bridge.Owner)) {
			return false;
		}
		// Set before planning, so a failed plan also waits 1.6 s before the next attempt.
		retryAt = now + 1.6f;
		if (!Plan(Aim(victim), out route)) { return false; }
		target = victim; follow = orderedFollow = Vector3.zero;
		aimAt = now; captured = false; committed = false;
		safetyAt = now; LastExitWasCommitted = false; LastResult = null;
		climbStartY = Motor.Body.position.y;
		// Turns keep the current yaw direction when the yaw rate exceeds 1, otherwise they use the
		// positive direction.
		turnDirection = Mathf.Abs(Motor.YawRate) > 1f ? Mathf.Sign(Motor.YawRate) : 1f;
		Set(RodanLavaPhase.Climb, now);
		return true;
	}

	/// <summary>
	/// Lead time is the flat distance divided by max(160, speed), capped at 0.62 s. At 200 m and
	/// 160 m/s it would be 1.25 s, so 0.62 s is used, and the velocity offset is limited to 24 m.
	/// </summary>
	Vector3 Aim(Unit victim) {
		var info = RodanTargets.Info(victim);
		Vector3 point = info.AttackPoint(Motor.Body.worldCenterOfMass);
		float lead = Mathf.Clamp(Flat(point - Motor.Body.position).magnitude /
			Mathf.Max(160f, Motor.Speed), 0f, 0.62f);
		return point + Vector3.ClampMagnitude(info.Velocity * lead, 24f);
	}

	/// <summary>
	/// Returns the furthest checkpoint whose ground is at or below maximumTerrain. At the first
	/// failure it tries the midpoint back to the last good distance and stops. If 115 and 180 pass
	/// but 260 fails, a passing probe at 220 returns 220. A failed ground sample counts as a
	/// failure.
	/// </summary>
	float Runway(Vector3 start, Vector3 direction, float maximumTerrain) {
		float survivable = 0f;
		for (int i = 0; i < Checkpoints.Length; i++) {
			float checkpoint = Checkpoints[i];
			float ground;
			if (Motor.TryGroundHeight(start + direction * checkpoint, out ground) &&
				ground <= maximumTerrain) {
				survivable = checkpoint;
				continue;
			}
			// Once a checkpoint is out of budget, test the midpoint back to the
			// last survivable one before giving up.
			float probe = (survivable + checkpoint) * 0.5f, height;
			if (Motor.TryGroundHeight(start + direction * probe, out height) &&
				height <= maximumTerrain) {
				survivable = probe;
			}
			break;
		}
		return survivable;
	}

	/// <summary>
	/// Fails for an aim more than 1780 m away horizontally or without ground beneath it. Otherwise
	/// it keeps the highest-ranked lane that passes every runway and speed test.
	/// </summary>
	bool Plan(Vector3 aim, out Route best) {
		best = new Route();
		Vector3 position = Motor.Body.position, offset = Flat(aim - position);
		if (offset.sqrMagnitude > 1780f * 1780f) { return false; }
		float terrain;
		if (!Motor.TryGroundHeight(aim, out terrain)) { return false; }
		float mountedImpact = terrain + RodanLavaSettings.RootClearance + 1f;
		// The impact altitude sits at least 24 m above the terrain, and never more than 16 m below
		// the aim.
		float rootY = Mathf.Max(mountedImpact, aim.y - 16f);
		float ceilingY = terrain + Motor.Settings.MaximumAltitude - 4f;
		// Reject unavoidable vertical mismatches between the impact altitude,
		// the flight ceiling and the aim point.
		if (rootY + 41f > ceilingY ||
			Mathf.Abs(rootY + 12f - aim.y) > settings.Radius - 8f) {
			return false;
		}
		// When the aim is within 1 m horizontally, the current facing stands in for the direct
		// line.
		Vector3 forward = Forward(), direct = offset.sqrMagnitude > 1f ? offset.normalized : forward;
		float score = Mathf.NegativeInfinity, cruise = Motor.Settings.CruiseSpeed * Motor.FlightSpeedMultiplier;
		float peak = settings.PeakSpeed * Motor.FlightSpeedMultiplier;
		foreach (float lane in Lanes) {
			Vector3 toward = Quaternion.AngleAxis(lane, Vector3.up) * direct;
			Vector3 right = Vector3.Cross(Vector3.up, toward);
			// The exit runway needs terrain no higher than max(terrain + 3, rootY - 15).
			float runway = Runway(aim, toward, Mathf.Max(terrain + 3f,
				rootY - RodanLavaSettings.RootClearance + 8f));
			// rawCeiling is the speed from which the motor can still brake within the runway minus
			// a 48 m margin.
			float rawCeiling = RodanLavaFlight.SpeedAtDistance(cruise, runway - 48f,
				RodanLavaSettings.Brake, Motor.Settings.Response * .76f);
			if (runway < 150f || rawCeiling < MinimumSpeed()) { continue; }
			// Rear room is measured backwards from the aim with terrain below rootY + 23, so the
			// approach stays clear.
			float rear = Runway(aim, -toward, rootY + RodanLavaSettings.RootClearance);
			if (rear < 215f) { continue; }
			// The ceiling is the lowest of the peak speed, the exit braking limit and the speed
			// reachable accelerating from 0.7 cruise over the rear room minus 43 m.
			float ceiling = Mathf.Min(peak, Mathf.Min(rawCeiling,
				RodanLavaFlight.SpeedAtDistance(cruise * .7f, rear - 43f,
					RodanLavaSettings.Accelerate, Motor.Settings.Response * .5f)));
			if (ceiling < MinimumSpeed()) { continue; }
			// A rear of 300 gives 67.5. The minimum rear of 215 gives 48.4, raised to 58. A rear
			// of 500 gives 112.5, capped at 103.
			float underRear = Mathf.Clamp(rear * .225f, 58f, 103f);
			// The apex is at least rootY + underRear, up to 26 m higher if the body is already
			// that high, and never above the flight ceiling.
			float apexY = Mathf.Min(Mathf.Max(rootY + underRear,
				Mathf.Min(position.y + 18f, rootY + underRear + 26f)), ceilingY);
			float heading = Vector3.Angle(forward, toward);
			float along = Vector3.Dot(offset, toward), across = Mathf.Abs(Vector3.Dot(offset, right));
			// An attack lane is within 34 degrees of the facing, with the aim more than 180 m
			// ahead and within 80 m sideways.
			bool attack = heading < 34f && along > 180f && across < 80f;
			// A ceiling of 200, rear 400, an attack lane and a 10 degree heading rank 200 + 15.2 +
			// 45 - 5.9 = 254.3.
			float rank = ceiling + Mathf.Min(rear, 560f) * .038f + (attack ? 45 : 0) - heading * .59f;
			if (rank > score) {
				score = rank;
				best = new Route { Aim = aim, Forward = toward, Right = right,
					RootY = rootY, ApexY = apexY, Rear = rear, Exit = runway, Ceiling = ceiling };
				// An aligned, near-full-speed run already has the perfect crossing;
				// the remaining lanes are then unnecessary.
				if (attack && ceiling >= peak - .1f && rear >= 590f) { break; }
			}
		}
		// If no lane passed, best keeps Ceiling 0 and the plan fails.
		return best.Ceiling >= MinimumSpeed();
	}

	/// <summary>
	/// Sets the motor's whole order each call. Gliding limits bank to 9 degrees instead of 28, and
	/// divePose is 1 only while diving.
	/// </summary>
	void Guide(Vector3 waypoint, float altitude, float speed, bool glide, float ceiling, float divePose) {
		var order = Motor.Order;
		order.Active = true; order.Waypoint = waypoint; order.Altitude = altitude; order.Speed = speed;
		order.Glide = glide; order.MinimumRootAltitude = RodanLavaSettings.RootClearance;
		order.MaximumBank = glide ? 9 : 28; order.MaximumYawRate = 28f; order.TurnDirection = turnDirection;
		order.SetSpeedEnvelope(ceiling, RodanLavaSettings.Accelerate, RodanLavaSettings.Brake);
		order.SetDiveEnvelope(RodanLavaSettings.VerticalAcceleration,
			RodanLavaSettings.MaximumDescent, divePose);
	}

	/// <summary>
	/// Returns a waypoint at least 128 m, or 1.16 times the speed, ahead along the lane. It is
	/// shifted sideways to cancel the offset and the current drift, limited to 103 m. Cross 20 with
	/// drift 10 gives a shift of 33 + 10.5 = 43.5.
	/// </summary>
	Vector3 AlongLane(float cross) {
		float drift = Vector3.Dot(Motor.Body.velocity, route.Right);
		float lateral = Mathf.Clamp(cross * 1.65f + drift * 1.05f, -103f, 103f);
		return Motor.Body.position + route.Forward * Mathf.Max(128f, Motor.Speed * 1.16f) - route.Right * lateral;
	}

	void Track(float now, float dt) {
		// Refreshing the ordered correction several times per second and easing
		// toward it keeps responsiveness without turning prediction noise into
		// wild travelling translation.
		if (now >= aimAt) {
			// Re-aims every 0.135 s. The horizontal shift is capped at 34 m and the vertical at 16
			// m, and follow eases toward it at 36 m/s.
			aimAt = now + .135f;
			Vector3 moved = Aim(target) - route.Aim;
			orderedFollow = Vector3.ClampMagnitude(Flat(moved), 34f) +
				Vector3.up * Mathf.Clamp(moved.y, -16f, 16f);
		}
		follow = Vector3.MoveTowards(follow, orderedFollow, dt * 36f);
	}

	/// <summary>
	/// Returns false once the dive has ended and the phase is Ready, and true while it is still
	/// running.
	/// </summary>
	internal bool Tick(float now, float dt) {
		if (!CanFly()) { Finish(now, "flight stopped"); return false; }
		float age = now - phaseAt;
		if (Phase != RodanLavaPhase.PullUp) {
			// Status or faction changes may cancel an ordinary windup, but they
			// must not disarm a Rodan that has already entered its controlled
			// dive and is only seconds from the committed impact test.
			if (!combat.Awakening.Active || !Enabled || RodanReferences.Silenced(combat.Bridge.Owner) ||
				!Enemy(target)) {
				if (!committed) { Finish(now, "windup interrupted"); return false; }
				BeginPullUp(now, "interrupted before impact", true); return true;
			}
		}
		Vector3 offset = Crossing - Motor.Body.position;
		// along is the distance still ahead to the crossing along the lane, and cross is the
		// sideways offset in the sign AlongLane corrects.
		float along = Vector3.Dot(offset, route.Forward), cross = -Vector3.Dot(offset, route.Right);
		if (Phase == RodanLavaPhase.Climb) {
			// The climb gives up after 18.5 s or when ground data is lost.
			if (age > 18.5f || !Motor.GroundAvailable) {
				Finish(now, "no clear climb alignment"); return false;
			}
			Track(now, dt); Climb(now, along, cross); return true;
		}
		if (Phase == RodanLavaPhase.Dive) {
			if (!SafeDive(now) || Motor.State == RodanState.PullUp) {
				BeginPullUp(now, "terrain clearance lost", true); return true;
			}
			// Freeze the impact aim for the final 145m instead of chasing the
			// last prediction all the way in.
			if (along > 145f) { Track(now, dt); }
			Dive(now, age, along, cross);
			return true;
		}
		if (Phase == RodanLavaPhase.PullUp) {
			float cruise = Motor.Settings.CruiseSpeed;
			// The pull-up holds at least the exit altitude or cruise altitude above the ground,
			// and heads home when no ground is available.
			float altitude = Mathf.Max(lastExitY, Motor.GroundHeight + Motor.Settings.CruiseAltitude);
			Vector3 waypoint = Motor.GroundAvailable ?
				Motor.Body.position + exitForward * Mathf.Max(130f, Motor.Speed * 1.17f) : Motor.Home;
			Guide(waypoint, altitude, cruise, true, route.Ceiling, 0f);
			// Because && binds tighter than ||, reaching 5.8 s finishes the pull-up regardless of
			// the recovery tests.
			if (age >= 1.1f && Motor.Speed <= cruise * Motor.FlightSpeedMultiplier + 12f &&
				Motor.Body.velocity.y > -2f && Motor.Body.position.y >= Motor.GroundHeight + 46f ||
				age >= 5.8f) {
				Finish(now, LastResult); return false;
			}
		}
		// A pull-up that is still recovering returns true here.
		return Active;
	}

	void Climb(float now, float along, float cross) {
		Vector3 position = Motor.Body.position;
		float apexY = route.ApexY + follow.y;
		float rootY = Mathf.Max(Motor.GroundHeight + RodanLavaSettings.RootClearance, route.RootY + follow.y);
		float heading = Vector3.Angle(Forward(), route.Forward);
		// commitAt is the lead distance needed to descend from the current height to the impact
		// altitude at the route's ceiling speed.
		float commitAt = RodanLavaFlight.LeadDistance(position.y - rootY, Mathf.Max(38f, Motor.Speed),
			route.Ceiling, Motor.Settings.Response);
		// The apex counts as reached within 15 m of it, at least 43 m above the impact altitude,
		// and with the climb rate below 9 m/s.
		bool atApex = position.y >= apexY - 15f && position.y >= rootY + 43f && Motor.Body.velocity.y < 9f;
		// Exact arrival speed, including 79m/s deceleration and its 0.36 response
		// lag, remains at least 128m/s rather than merely above cruise.
		float arrival = RodanLavaFlight.SpeedAtDistance(Motor.Speed, along - 14f,
			RodanLavaSettings.Accelerate, Motor.Settings.Response * .36f);
		// Commits only when nearly aligned (under 23 degrees and 26 m sideways) and when along
		// falls inside max(139, commitAt - 87) to commitAt + 46.
		if (atApex && heading < 23f && Mathf.Abs(cross) < 26f && along >= Mathf.Max(139f, commitAt - 87f) &&
			along <= commitAt + 46f && arrival >= MinimumSpeed() && !Motor.AvoidingObstruction) {
			committed = true; diveStartY = position.y;
			LastClimbGain = position.y - climbStartY; previousOrigin = PathOrigin();
			safetyAt = now;
			Guide(AlongLane(cross), rootY, settings.PeakSpeed, true, route.Ceiling, 1f);
			Motor.RequestDive(Crossing); Set(RodanLavaPhase.Dive, now); return;
		}
		// The standoff behind the crossing is at least 285 m or commitAt + 83, but stays within
		// the measured rear room minus 9 m.
		float rearDistance = Mathf.Min(route.Rear - 9f, Mathf.Max(commitAt + 83f, 285f));
		// Capture has hysteresis: it is set when far enough back and lined up, and cleared when
		// too close or more than 155 m to the side.
		if (along > rearDistance * .84f && Mathf.Abs(cross) < 85f ||
			along > Mathf.Max(156f, commitAt - 42f) && heading < 34f && Mathf.Abs(cross) < 70f) { captured = true; }
		if (along < Mathf.Max(138f, commitAt - 91f) || Mathf.Abs(cross) > 155f) { captured = false; }
		// Once captured, the climb steers along the lane. Before that it heads for the standoff
		// point behind the crossing.
		Vector3 waypoint = captured ? AlongLane(cross) : Crossing - route.Forward * rearDistance;
		float speed = captured && heading < 31f && atApex ? Motor.Settings.CruiseSpeed * .83f :
			Motor.Settings.MinimumAirSpeed;
		Guide(waypoint, apexY, speed, false, route.Ceiling, 0);
	}

	/// <summary>
	/// Fails at once without ground data or while avoiding obstructions. Between probes, which run
	/// every 0.125 s, it keeps the last pass.
	/// </summary>
	bool SafeDive(float now) {
		if (!Motor.GroundAvailable || Motor.AvoidingObstruction) { return false; }
		if (now < safetyAt) { return true; }
		safetyAt = now + .125f;
		float lookahead = Mathf.Max(28f, Motor.Speed * .45f), ground;
		return Motor.TryGroundHeight(Motor.Body.position + Forward() * lookahead, out ground) &&
			ground + RodanLavaSettings.RootClearance - 1f <= Mathf.Max(Motor.Body.position.y,
				route.RootY + follow.y + 3f);
	}

	void Dive(float now, float age, float along, float cross) {
		Vector3 from = PathOrigin();
		// A larger jump between frames means the path moved and must not be
		// sampled as one interval.
		if ((from - previousOrigin).sqrMagnitude > 170f * 170f) {
			BeginPullUp(now, "physics moved beyond swept interval", true); return;
		}
		float rootY = Mathf.Max(Motor.GroundHeight + RodanLavaSettings.RootClearance, route.RootY + follow.y);
		Guide(AlongLane(cross), rootY, settings.PeakSpeed, true, route.Ceiling, 1f);
		// CommitImpact receives the previous origin first and the current one second, so its
		// segment runs in the direction of travel.
		Vector3 to = previousOrigin; previousOrigin = from;
		float drop = diveStartY - Motor.Body.position.y, behind = along - RodanLavaSettings.ReachAhead;
		// With radius 72 the impact window needs cross under 49.7 and behind between -39.6 and
		// 30.2, plus a drop of at least 24 m and speed above the minimum.
		if (Motor.Speed >= MinimumSpeed() && drop >= 24f &&
			Mathf.Abs(cross) < settings.Radius * .69f && Motor.Body.position.y <= rootY + 38f &&
			behind <= settings.Radius * .42f && behind >= -settings.Radius * .55f) {
			CommitImpact(to, from, now, drop);
			BeginPullUp(now, "impact and clear pull-up", false); return;
		}
		// The dive aborts once more than 41.8 m past the crossing at radius 72, after 6 s, or at
		// more than 115 m sideways.
		if (behind < -settings.Radius * .58f || age > 6f || Mathf.Abs(cross) > 115f) {
			BeginPullUp(now, "missed approach window", true);
		}
	}

	void CommitImpact(Vector3 from, Vector3 to, float now, float drop) {
		LastImpactSpeed = Motor.Speed;
		LastDiveDrop = drop;
		Vector3 reported = to;
		float ground;
		// The reported point is snapped to 0.7 m above the ground when it lies within 0.92 times
		// the radius of the ground.
		if (Motor.TryGroundHeight(to, out ground) && to.y - ground < settings.Radius * .92f) { reported.y = ground + .7f; }
		LastImpactPoint = reported; Impacts++;
		combat.Awakening.CountSpecialRelease();
		effects.LavaImpact(reported, route.Forward, settings.Radius, Motor.Speed);
		int count = Physics.OverlapCapsuleNonAlloc(from, to, settings.Radius, contacts,
			DamageMask, QueryTriggerInteraction.Ignore);
		// A full buffer may mean results were cut off, so an allocating query is used instead and
		// the buffer grows to the next power of two, up to 4096. For example, 700 hits give a
		// buffer of 1024.
		if (count < contacts.Length) {
			// Slots are nulled while iterating so the buffer holds no colliders between impacts.
			for (int i = 0; i < count; i++) { var hit = contacts[i]; contacts[i] = null; Hit(hit, from, to, now); }
		} else {
			var oversized = Physics.OverlapCapsule(from, to, settings.Radius, DamageMask, QueryTriggerInteraction.Ignore);
			for (int i = 0; i < oversized.Length; i++) { Hit(oversized[i], from, to, now); }
			int grown = Mathf.Min(4096, Mathf.NextPowerOfTwo(oversized.Length + 1));
			if (grown > contacts.Length) { contacts = new Collider[grown]; }
			else { Array.Clear(contacts, 0, contacts.Length); }
		}
	}

	void Hit(Collider collider, Vector3 from, Vector3 to, float now) {
		// Non-damaging armor collision shapes may be hit by LayerMask but carry
		// no Hitbox. They must neither strike nor disconnect their live owner.
		if (!RodanTargets.DamageShape(collider)) { return; }
		Unit unit = RodanTargets.Owner(collider);
		if (!Enemy(unit) || struck.Contains(unit) || unit.data.healthHandler == null) { return; }
		// Finds the point on the swept segment nearest the collider's bounds centre. A near-zero
		// segment uses its end point.
		Vector3 impactFrame = to - from, closest = from + impactFrame *
			(impactFrame.sqrMagnitude > 1e-5f ? Mathf.Clamp01(Vector3.Dot(collider.bounds.center - from, impactFrame) /
				impactFrame.sqrMagnitude) : 1f);
		Vector3 contact = RodanTargets.Surface(collider, closest), delta = contact - closest;
		// The surface contact must be within the radius with no terrain between it and the
		// segment.
		if (delta.sqrMagnitude > settings.Radius * settings.Radius || Motor.TerrainBetween(closest, contact)) { return; }
		// The unit is marked before damage is applied, so a second collider of the same unit is
		// ignored.
		struck.Add(unit);
		Vector3 radial = Flat(contact - closest);
		// Knockback direction blends the lane forward with the outward radial, or with the lane's
		// right when the radial is under about 0.7 m.
		Vector3 direction = (route.Forward * .79f + (radial.sqrMagnitude > .5f ? radial.normalized : route.Right) * .55f).normalized;
		float before = unit.data.health;
		float impact = RodanDamage.ApplyLava(combat.Settings, combat.Bridge.Owner, unit, direction, UnityEngine.Random.value);
		// Knockback and burning apply only if the unit is still a live enemy and actually lost
		// health.
		if (Enemy(unit) && unit.data.health < before) {
			var profile = RodanTargets.Info(unit);
			// Equal or greater mass than the reference gives lift 0. A mass of one eighth gives
			// about 1 - 0.54 = 0.46.
			float lift = Mathf.Clamp01(1 - Mathf.Pow(profile.Mass /
				Mathf.Max(1f, RodanReferences.RodanMass), .3f));
			// Impulse scales from 0.78 at the minimum impact speed to 1 at peak speed.
			float speedScale = Mathf.Lerp(.78f, 1f, Mathf.InverseLerp(MinimumSpeed(),
				settings.PeakSpeed, LastImpactSpeed));
			RodanDamage.ApplyImpulse(profile,
				(direction * Mathf.Lerp(4f, 34f, lift) + Vector3.up * Mathf.Lerp(2f, 19f, lift)) * speedScale, 2 * 22f);
			RodanLavaBurns.Apply(unit, combat.Bridge.Owner, effects, now,
				RodanLavaSettings.BurnSeconds(UnityEngine.Random.value));
		}
		// Hits and the ImpactDamage event count every struck enemy, including ones whose health
		// did not drop.
		Hits++; var first = ImpactDamage;
		if (first != null) { first(unit, impact, Impacts); }
	}

	void BeginPullUp(float now, string reason, bool safety) {
		LastResult = reason;
		// Safety exits continue along the current facing, while a clean impact continues along the
		// lane.
		exitForward = safety ? Forward() : route.Forward;
		// Recovery altitude is at least 87 m above the ground.
		lastExitY = Mathf.Max(Motor.Body.position.y, Motor.GroundHeight + 87f);
		Guide(Motor.Body.position + exitForward * Mathf.Max(135f, Motor.Speed * 1.15f),
			lastExitY, Motor.Settings.CruiseSpeed, true, route.Ceiling, 0f);
		Motor.RequestPullUp(); effects.EndLavaFlight(); Set(RodanLavaPhase.PullUp, now);
	}

	void Finish(float now, string result) {
		LastExitWasCommitted = committed;
		// Only a release into the target starts the nominal cooldown. Cancels,
		// timeouts and planning failures remain retryable instead of consuming it.
		if (committed) { clocks.Start(RodanSpecialKind.LavaDive, now); }
		// Uncommitted endings wait 4.8 s before the next attempt, and committed ones rely on the
		// cooldown instead.
		retryAt = now + (committed ? 0f : 4.8f);
		LastResult = result; ClearRoute(); Set(RodanLavaPhase.Ready, now);
	}
	void ClearRoute() {
		Motor.Order.Clear();
		if (Motor.State == RodanState.Dive || Motor.State == RodanState.PullUp) { Motor.RequestGlide(); }
		// Clearing struck here resets the one-hit-per-dive rule for the next dive.
		target = null; committed = captured = false; struck.Clear(); effects.EndLavaFlight();
	}
	internal void ResetBattle() {
		// Uses Set so PhaseChanged listeners see the return to Ready.
		if (Active) { ClearRoute(); Set(RodanLavaPhase.Ready, Time.time); }
		retryAt = 0f; effects.ClearLavaEffects();
	}
	void Set(RodanLavaPhase phase, float time) {
		// phaseAt is the time that Tick and SuppressAmbientHeat measure phase age from.
		Phase = phase; phaseAt = time; var changed = PhaseChanged;
		if (changed != null) { changed(phase); }
	}
}

/// <summary>
/// Holds the four configurable values and the fixed constants used by planning and guidance.
/// </summary>
public sealed class RodanLavaSettings {
	public bool Enabled = true;
	public float Cooldown = RodanLavaSettings.DefaultCooldown;
	public float Radius = 72f;
	public float PeakSpeed = 220f;
	public const float DefaultCooldown = 11f;
	public const float HitMultiplier = 1.6f;
	public const float BurnPerSecond = 100f;
	public const int MinimumBurnSeconds = 25;
	public const int MaximumBurnSeconds = 36;
	internal const float RootClearance = 23f;
	internal const float MaximumDescent = 68f;
	internal const float VerticalAcceleration = 54f;
	internal const float Accelerate = 79f;
	internal const float Brake = 92f;
	internal const float MinimumImpactSpeed = 128f;
	internal const float ReachAhead = 18f;

	internal static RodanLavaSettings Load(ConfigFile config) {
		return new RodanLavaSettings {
			Enabled = config.Bind("LavaDive", "Enabled", true, "Use the highest priority special during volcanic awakening, on a safe flight route.").Value,
			Cooldown = Number(config, "Cooldown", DefaultCooldown, 1f, 90f, "Nominal seconds after recovery. Half this value before the basic-hit passive."),
			Radius = Number(config, "ImpactRadius", 72f, 54f, 96f, "Metres around the actual swept impact point; solid terrain blocks the hit."),
			PeakSpeed = Number(config, "MaximumSpeed", 220f, 158f, 310f, "Maximum ordered flight speed before awakening's bonus and route limits.")
		};
	}

	/// <summary>
	/// The config range bounds the value, and NaN or infinity falls back to the default.
	/// </summary>
	static float Number(ConfigFile c, string key, float value, float min, float max, string help) {
		float read = c.Bind("LavaDive", key, value,
			new ConfigDescription(help, new AcceptableValueRange<float>(min, max))).Value;
		return float.IsNaN(read) || float.IsInfinity(read) ? value : read;
	}

	// A uniform 25..36 second range.
	internal static int BurnSeconds(float random01) {
		// 0.5 gives 25 + 6 = 31. 1.0 would index 12 and is clamped to 11, giving 36.
		int span = MaximumBurnSeconds - MinimumBurnSeconds + 1;
		return MinimumBurnSeconds + Math.Min(span - 1, Math.Max(0, (int)(random01 * span)));
	}
}
}
