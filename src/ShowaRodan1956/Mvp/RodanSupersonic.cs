/*
 * Runs a supersonic pass special for a flying unit as a small state machine that Tick drives.
 * TryStart checks eligibility, aims at an enemy with a short velocity lead, and tries fixed
 * headings for a crossing point with enough passable ground ahead and behind to reach pass speed
 * and brake again. Tick then moves through LineUp, Acceleration, PressurePass and Exit, steering
 * each frame by rewriting the motor's flight order. During the pass, capsule sweeps between
 * successive pressure origins register each enemy once per activation and queue pulse bursts that
 * deal damage on later ticks. Finish returns to Ready and either starts the cooldown or defers the
 * same target.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using ShowaRodan1956.Motion;
using UnityEngine;

namespace ShowaRodan1956.Mvp;

/// <summary>
/// Tick handles the phases in declaration order after Ready, but Exit can be entered from LineUp
/// (via interruption), Acceleration or PressurePass, and Finish can return to Ready from any phase.
/// </summary>
public enum RodanSupersonicPhase
{
    Ready,
    LineUp,
    Acceleration,
    PressurePass,
    Exit
}

public sealed class RodanSupersonic
{
    /// <summary>
    /// Raised once per delivered pulse with the victim, the damage returned by
    /// RodanDamage.ApplySpecial, the pass count so far and the 1-based pulse index within that
    /// victim's burst.
    /// </summary>
    public event Action<Unit, float, int, int> DamageTick;
    public event Action<RodanSupersonicPhase> PhaseChanged;

    /// <summary>
    /// Shared limit: minimum root altitude in flight orders, the minimum gap between a crossing and
    /// the ground below it, the cap on aim lead, and the rate, in units per second, at which the
    /// crossing offset follows the target.
    /// </summary>
    private const float RootClearance = 30f;
    /// <summary>
    /// The pressure origin sits this far above the body; FindRoute uses it to check that the swept
    /// capsule can reach the aim height.
    /// </summary>
    private const float PressureHeight = 10f;
    /// <summary>
    /// Sweeps hit every physics layer except 23 and 24.
    /// </summary>
    private const int ContactMask = ~((1 << 23) | (1 << 24));

    private readonly RodanCombat combat;
    private readonly RodanSpecialSettings settings;
    private readonly RodanSpecialCooldowns cooldowns;
    private readonly RodanFlybyEffects effects;
    /// <summary>
    /// Units already registered during the current activation; only ClearPass empties it, so a unit
    /// caught by several sweeps gets one burst.
    /// </summary>
    private readonly HashSet<Unit> entered = new();
    /// <summary>
    /// Pending pulse bursts; delivered from Tick in every phase, including Exit, and dropped on
    /// interruption, lost clearance or Finish.
    /// </summary>
    private readonly List<Burst> bursts = new(24);
    /// <summary>
    /// Reusable overlap buffer; Sweep replaces it with a larger one when a query fills it.
    /// </summary>
    private Collider[] contacts = new Collider[512];

    /// <summary>
    /// Headings tried by FindRoute, in degrees around the direction to the aim; the score only
    /// replaces the best on a strictly higher value, so ties keep the earlier, straighter heading.
    /// </summary>
    private static readonly float[] RouteAngles = { 0f, -35f, 35f, -70f, 70f, -110f, 110f, 180f };
    /// <summary>
    /// Increasing distances sampled by Runway along a heading; the last one caps any runway at
    /// 1800.
    /// </summary>
    private static readonly float[] GroundChecks =
    {
        55f, 105f, 145f, 190f, 250f, 325f, 420f, 560f, 740f,
        940f, 1200f, 1500f, 1800f
    };

    private Unit target;
    /// <summary>
    /// Target of the last attempt that ended uncommitted; TryStart refuses it until deferUntil
    /// unless a new basic attack has started since.
    /// </summary>
    private Unit deferredTarget;
    private RodanSupersonicPhase phase;
    private Route route;
    /// <summary>
    /// Aim at start; TrackTarget moves the crossing by the flat change of the aim relative to this
    /// point.
    /// </summary>
    private Vector3 initialAim;
    /// <summary>
    /// Current shift of the crossing, easing toward desiredOffset; PlannedCrossing adds it to the
    /// route point.
    /// </summary>
    private Vector3 offset;
    private Vector3 desiredOffset;
    /// <summary>
    /// End of the last swept segment; each sweep runs from here to the current pressure origin so
    /// no gap is left between frames.
    /// </summary>
    private Vector3 previousOrigin;
    private Vector3 exitHeading;
    private float phaseSince;
    private float tryAfter;
    private float nextSweep;
    private float nextSafetyCheck;
    private float nextAim;
    private float turnDirection;
    private float deferUntil;
    private int basicAttacksAtDeferral;
    /// <summary>
    /// Hysteresis flag for LineUp: once set, the unit flies along the lane instead of toward the
    /// setback point.
    /// </summary>
    private bool lineAcquired;
    /// <summary>
    /// Set when acceleration begins; decides whether Finish starts the cooldown and whether a
    /// silence interruption exits or ends at once.
    /// </summary>
    private bool committed;
    private bool pressureShown;
    private bool interrupted;

    /// <summary>
    /// Registers the cooldown with the shared cooldown tracker so CooldownRemaining and Finish can
    /// use it.
    /// </summary>
    internal RodanSupersonic(
        RodanCombat combat,
        RodanSpecialSettings settings,
        RodanSpecialCooldowns cooldowns,
        RodanFlybyEffects effects
    ) {
        this.combat = combat;
        this.settings = settings;
        this.cooldowns = cooldowns;
        this.effects = effects;
        cooldowns.Register(RodanSpecialKind.Supersonic, settings.Cooldown);
    }

    private RodanFlightMotor Motor => combat.Motor;
    public RodanSupersonicPhase Phase => phase;
    public bool Active => phase != RodanSupersonicPhase.Ready;
    public int Passes { get; private set; }
    public int Impulses { get; private set; }
    public bool LastExitWasCommitted { get; private set; }
    public string LastResult { get; private set; }
    public Vector3 TravelDirection => route.Heading;
    /// <summary>
    /// Route point plus the tracked offset; every phase measures along and cross against this
    /// moving point.
    /// </summary>
    public Vector3 PlannedCrossing => route.Point + offset;
    public Vector3 PressureOrigin => Motor.Body.position + Vector3.up * PressureHeight;
    /// <summary>
    /// Speed the pass aims for: maximum speed scaled by the motor's flight multiplier, capped by
    /// the chosen route's ceiling.
    /// </summary>
    public float PlannedSpeed => Mathf.Min(
        settings.MaximumSpeed * Motor.FlightSpeedMultiplier,
        route.SpeedCeiling
    );
    public float CooldownRemaining => cooldowns.Remaining(
        RodanSpecialKind.Supersonic,
        Time.time
    );

    /// <summary>
    /// Enemy means alive, not the owner, and on another team; a null or dead unit fails the first
    /// check.
    /// </summary>
    private bool Enemy(Unit unit) =>
        RodanTabsBridge.Alive(unit) &&
        unit != combat.Bridge.Owner &&
        unit.Team != combat.Bridge.Owner.Team;

    /// <summary>
    /// Gates run cheapest first; tryAfter is set only after every gate passes, so a failed route
    /// search still blocks retries for 1.5 seconds.
    /// </summary>
    internal bool TryStart(Unit victim, float now) {
        if (!settings.SupersonicEnabled || Active || now < tryAfter ||
            CooldownRemaining > 0f) {
            return false;
        }
        if (!Enemy(victim) || !Motor.GroundAvailable || !CanFly() ||
            RodanReferences.Silenced(combat.Bridge.Owner)) {
            return false;
        }

        // A blocked attempt does not reserve its specific target. A new basic
        // attack restores eligibility when it changes the local situation.
        if (victim == deferredTarget && now < deferUntil &&
            combat.AttacksStarted == basicAttacksAtDeferral) {
            return false;
        }

        tryAfter = now + 1.5f;
        initialAim = Aim(victim);
        // Route stays default when the search fails, but nothing reads it until a later successful
        // start overwrites it.
        if (!FindRoute(initialAim, out route)) {
            return false;
        }
        target = victim;
        offset = desiredOffset = Vector3.zero;
        nextAim = now;
        // Keeps the current turn sense when yawing faster than 2, otherwise defaults to 1.
        turnDirection = Mathf.Abs(Motor.YawRate) > 2f ? Mathf.Sign(Motor.YawRate) : 1f;
        lineAcquired = committed = pressureShown = interrupted = false;
        LastExitWasCommitted = false;
        LastResult = null;
        SetPhase(RodanSupersonicPhase.LineUp, now);
        return true;
    }

    /// <summary>
    /// The special can only run in ordinary flight with no other attack in progress.
    /// </summary>
    private bool CanFly() =>
        Motor.Airborne && Motor.State != RodanState.TakeOff &&
        Motor.State != RodanState.Landing &&
        Motor.AttackKind == RodanAttackKind.None;

    /// <summary>
    /// Lead time is distance over speed (at least 160), clamped to 0.7 s; at distance 320 and speed
    /// 200 it is 1.6, clamped to 0.7, so a victim moving at 10 gives a 7 unit lead, and no lead
    /// ever exceeds 30 units.
    /// </summary>
    private Vector3 Aim(Unit victim) {
        Vector3 center = RodanTargets.Info(victim).AttackPoint(Motor.Body.worldCenterOfMass);
        Rigidbody rigidbody = victim.data.mainRig;
        if (rigidbody == null) {
            return center;
        }
        // A short lead keeps the crossing area close to the target.
        float lead = Mathf.Clamp(
            Vector3.Distance(center, Motor.Body.position) /
                Mathf.Max(160f, Motor.Speed),
            0f, 0.7f
        );
        return center + Vector3.ClampMagnitude(rigidbody.velocity * lead, RootClearance);
    }

    /// <summary>
    /// Walks GroundChecks outward until one fails, then bisects three times between the last
    /// passing and first failing distance; passable to 250 but not 325 gives 287.5 safe, then
    /// 296.875 if 306.25 fails, and so on; no failure returns 1800, a failure at 55 bisects from
    /// zero.
    /// </summary>
    private float Runway(Vector3 crossing, Vector3 direction) {
        float safe = 0f;
        foreach (float distance in GroundChecks) {
            if (!PassableGround(crossing, direction, distance)) {
                float risky = distance;
                for (int i = 0; i < 3; i++) {
                    float middle = (safe + risky) * 0.5f;
                    if (PassableGround(crossing, direction, middle)) {
                        safe = middle;
                    } else {
                        risky = middle;
                    }
                }
                break;
            }
            safe = distance;
        }
        return safe;
    }

    /// <summary>
    /// Ground must be known and at least 29 units below the crossing altitude.
    /// </summary>
    private bool PassableGround(Vector3 crossing, Vector3 direction, float distance) =>
        Motor.TryGroundHeight(crossing + direction * distance, out float height) &&
        height <= crossing.y - RootClearance + 1f;

    /// <summary>
    /// Returns false when the aim is over 2200 flat units away, has no ground, or the pass height
    /// cannot reach it; otherwise scores each heading whose runways support a hit-speed pass.
    /// </summary>
    private bool FindRoute(Vector3 aim, out Route best) {
        best = default;
        Vector3 origin = Motor.Body.position;
        Vector3 toAim = Flat(aim - origin);
        if (toAim.sqrMagnitude > 2200f * 2200f ||
            !Motor.TryGroundHeight(aim, out float aimGround)) {
            return false;
        }
        // Pass altitude is 6 above the aim but kept at least 30 above the ground and 2 below the
        // motor's maximum altitude.
        float y = Mathf.Clamp(
            aim.y + 6f, aimGround + RootClearance,
            aimGround + Motor.Settings.MaximumAltitude - 2f
        );
        // Vertical gap between the pressure origin at pass altitude and the aim; beyond radius
        // minus 5 the swept capsule could miss it.
        float liftOffset = y + PressureHeight - aim.y;
        if (Mathf.Abs(liftOffset) > settings.Radius - 5f) {
            return false;
        }

        Vector3 forward = Forward();
        // Headings rotate around the flat direction to the aim, or the body's forward when the aim
        // is within one unit horizontally.
        Vector3 patternFallback = toAim.sqrMagnitude > 1f ? toAim.normalized : forward;
        float maxSpeed = settings.MaximumSpeed * Motor.FlightSpeedMultiplier;
        float bestScore = float.NegativeInfinity;

        foreach (float angle in RouteAngles) {
            Vector3 heading = Quaternion.AngleAxis(angle, Vector3.up) * patternFallback;
            Vector3 right = Vector3.Cross(Vector3.up, heading);
            // Crossing is shifted right of the aim by 27 percent of the radius, at most 14 units.
            Vector3 point = aim + right * Mathf.Min(14f, settings.Radius * 0.27f);
            point.y = y;
            if (!Motor.TryGroundHeight(point, out float crossingGround) ||
                crossingGround > y - RootClearance + 1f) {
                continue;
            }

            // Ahead of the crossing there must be room to brake to cruise speed, so the braking
            // cap must already allow hit speed.
            float runway = Runway(point, heading);
            float brakingCap = BrakingCap(runway);
            if (brakingCap < HitSpeed()) {
                continue;
            }

            // Behind the crossing, less 14 units, is the run used to accelerate from cruise speed.
            float reciprocal = Runway(point, -heading);
            float rear = reciprocal - 14f;
            float entryLimit = EntryCap(
                rear,
                Motor.Settings.CruiseSpeed * Motor.FlightSpeedMultiplier
            );
            float speedCeiling = Mathf.Min(brakingCap, entryLimit);
            float reachable = Mathf.Min(maxSpeed, speedCeiling);
            if (reachable < HitSpeed()) {
                continue;
            }

            float attackAngle = Vector3.Angle(forward, heading);
            float alongNow = Vector3.Dot(point - origin, heading);
            float lateralNow = Mathf.Abs(Vector3.Dot(point - origin, right));
            // Banking means flying in directly without a setback turn: the crossing is over 100
            // ahead, within 55 degrees and within 75 laterally.
            bool canBank =
                alongNow > 100f && attackAngle < 55f &&
                lateralNow < 75f;
            float bankCap = canBank
                ? EntryCap(Mathf.Min(alongNow + 25f, reciprocal),
                    Mathf.Max(Motor.Speed, Motor.Settings.MinimumAirSpeed))
                : 0f;
            float finalSpeed = Mathf.Min(
                reachable,
                canBank ? bankCap + RootClearance : 198f
            ) + (canBank ? 38f : 0f);
            // Each degree off the current forward costs 0.44 of score, favouring headings the unit
            // is already near.
            float score = finalSpeed - 0.44f * attackAngle;
            if (score > bestScore) {
                bestScore = score;
                best = new Route {
                    Point = point,
                    Heading = heading,
                    Right = right,
                    RearLength = reciprocal,
                    SpeedCeiling = speedCeiling
                };
                // Stops early once a direct bank can reach nearly full speed, as later headings
                // turn further away.
                if (canBank && reachable >= maxSpeed - 1f &&
                    bankCap >= reachable - 1f) {
                    break;
                }
            }
        }
        // A default route keeps a zero ceiling, so this fails when no heading qualified and
        // HitSpeed is positive.
        return Mathf.Min(maxSpeed, best.SpeedCeiling) >= HitSpeed();
    }

    /// <summary>
    /// Minimum speed for a pass: the configured minimum or 3 above the motor's fast speed,
    /// whichever is higher.
    /// </summary>
    private float HitSpeed() => Mathf.Max(
        settings.MinimumPassSpeed,
        Motor.Settings.FastSpeed + 3f
    );

    /// <summary>
    /// Kinematic v² = v0² + 2ad with a reserve r = rate × margin subtracted: entry 100, distance
    /// 200, rate 50, margin 0.37 gives r 18.5 and √30342.25 − 18.5 ≈ 155.7; a distance at or below
    /// zero still leaves √(v0² + r²) − r, a little under the entry speed.
    /// </summary>
    private static float ReachableSpeed(
        float entrySpeed, float distance, float rate, float responseMargin
    ) {
        // Periodic command refreshes can close this much of the remaining speed
        // gap during their delay.
        float responseReserve = rate * responseMargin;
        return Mathf.Sqrt(
            entrySpeed * entrySpeed + responseReserve * responseReserve +
            2f * rate * Mathf.Max(0f, distance)
        ) - responseReserve;
    }

    /// <summary>
    /// Acceleration headroom: the distance loses 65 percent of the radius plus 9 before use.
    /// </summary>
    private float EntryCap(float distance, float entrySpeed) => ReachableSpeed(
        entrySpeed,
        distance - settings.Radius * 0.65f - 9f,
        settings.Acceleration,
        0.37f
    );

    /// <summary>
    /// Braking headroom from cruise speed: the distance loses 60 percent of the radius plus 20,
    /// with the motor's response time as margin.
    /// </summary>
    private float BrakingCap(float distance) => ReachableSpeed(
        Motor.Settings.CruiseSpeed,
        distance - settings.Radius * 0.6f - 20f,
        settings.Braking,
        Motor.Settings.Response
    );

    private static Vector3 Flat(Vector3 vector) =>
        Vector3.ProjectOnPlane(vector, Vector3.up);

    private Vector3 Forward() =>
        Flat(Motor.Body.rotation * Vector3.forward).normalized;

    /// <summary>
    /// Every transition goes through here so phaseSince and PhaseChanged stay consistent with the
    /// phase.
    /// </summary>
    private void SetPhase(RodanSupersonicPhase next, float now) {
        phase = next;
        phaseSince = now;
        PhaseChanged?.Invoke(next);
    }

    /// <summary>
    /// Rewrites the shared motor order each call; boost limits bank to 13, sets the tuck posture
    /// from speed, and applies the route's speed envelope.
    /// </summary>
    private void Guide(
        Vector3 waypoint, float altitude, float speed, bool glide, bool boost
    ) {
        RodanFlightOrder order = Motor.Order;
        order.Active = true;
        order.Waypoint = waypoint;
        order.Altitude = altitude;
        order.Speed = speed;
        order.Glide = glide;
        order.MinimumRootAltitude = RootClearance;
        order.MaximumBank = boost ? 13f : Motor.Settings.MaximumBank;
        order.MaximumYawRate = 28f;
        order.TurnDirection = turnDirection;
        Motor.Player.Posture.Attack.SonicTuck = boost
            ? Mathf.InverseLerp(65f, HitSpeed() + 15f, Motor.Speed)
            : 0f;
        if (boost) {
            order.SetSpeedEnvelope(route.SpeedCeiling, settings.Acceleration, settings.Braking);
        }
    }

    /// <summary>
    /// Waypoint ahead on the lane, shifted back toward it; cross 20 with drift 10 gives a 43.5 unit
    /// correction toward the left of the heading, limited to 110 either way.
    /// </summary>
    private Vector3 AlongLane(float cross) {
        float look = Mathf.Max(132f, Motor.Speed * 1.12f);
        float drift = Vector3.Dot(Motor.Body.velocity, route.Right);
        float correction = Mathf.Clamp(cross * 1.35f + drift * 1.65f, -110f, 110f);
        return Motor.Body.position + route.Heading * look - route.Right * correction;
    }

    /// <summary>
    /// Returns false once the activation has ended; DeliverBursts runs after the phase step so
    /// pulses continue during Exit.
    /// </summary>
    internal bool Tick(float now, float step) {
        if (!CanFly()) {
            Finish(now, "flight ended");
            return false;
        }
        // Silence is handled once per activation: it drops pending bursts, ends an uncommitted
        // attempt, and forces a committed one to exit.
        if (!interrupted && RodanReferences.Silenced(combat.Bridge.Owner)) {
            interrupted = true;
            bursts.Clear();
            if (!committed) {
                Finish(now, "interrupted before acceleration");
                return false;
            }
            BeginExit(now, "interrupted", true);
        }

        Vector3 position = Motor.Body.position;
        Vector3 delta = PlannedCrossing - position;
        // Along is how far the crossing lies ahead on the heading, positive before it; cross is
        // positive when the body is right of the lane.
        float along = Vector3.Dot(delta, route.Heading);
        float cross = -Vector3.Dot(delta, route.Right);
        float age = now - phaseSince;

        switch (phase) {
            case RodanSupersonicPhase.LineUp:
                if (!Enemy(target) || age > 8.5f || !Motor.GroundAvailable) {
                    Finish(now, "no clear approach");
                    return false;
                }
                TrackTarget(now, step);
                LineUp(now, along, cross);
                break;
            case RodanSupersonicPhase.Acceleration:
            case RodanSupersonicPhase.PressurePass:
                if ((phase == RodanSupersonicPhase.Acceleration && !Enemy(target)) ||
                    !SafeToContinue(now)) {
                    bursts.Clear();
                    BeginExit(now, "target or flight clearance lost", true);
                    break;
                }
                if (phase == RodanSupersonicPhase.Acceleration) {
                    // Tracking stops inside radius plus 65 so the crossing holds still for the
                    // final approach.
                    if (along > settings.Radius + 65f) {
                        TrackTarget(now, step);
                    }
                    Accelerate(now, along, cross, age);
                }
                if (phase == RodanSupersonicPhase.PressurePass) {
                    Pass(now, along, cross);
                }
                break;
            case RodanSupersonicPhase.Exit:
                if (Exit(now, age)) {
                    return false;
                }
                break;
        }
        DeliverBursts(now);
        return Active;
    }

    /// <summary>
    /// Recomputes the wanted offset every 0.12 s, capped at 34 units, and eases toward it at 30
    /// units per second.
    /// </summary>
    private void TrackTarget(float now, float step) {
        if (now >= nextAim) {
            nextAim = now + 0.12f;
            desiredOffset = Vector3.ClampMagnitude(Flat(Aim(target) - initialAim), 34f);
        }
        offset = Vector3.MoveTowards(offset, desiredOffset, step * RootClearance);
    }

    /// <summary>
    /// Commits only when the reachable speed over the remaining setback reaches hit speed, with at
    /// least 110 ahead, under 29 lateral, under 26 degrees off heading, at pass height and clear of
    /// ground and obstruction.
    /// </summary>
    private void LineUp(float now, float along, float cross) {
        float error = Vector3.Angle(Forward(), route.Heading);
        float setback = Mathf.Min(route.RearLength - 4f, along);
        float ready = Mathf.Min(PlannedSpeed, EntryCap(setback, Motor.Speed));
        bool safe = Mathf.Abs(Motor.Body.position.y - PlannedCrossing.y) < 29f &&
            Motor.Body.position.y - Motor.GroundHeight >= 26f;
        if (ready >= HitSpeed() && along > 110f && Mathf.Abs(cross) < 29f &&
            error < 26f && safe && !Motor.AvoidingObstruction) {
            committed = true;
            nextSafetyCheck = now;
            Motor.RequestAcceleration();
            Guide(AlongLane(cross), PlannedCrossing.y, settings.MaximumSpeed, false, true);
            SetPhase(RodanSupersonicPhase.Acceleration, now);
            return;
        }

        float requiredSetback = Mathf.Min(route.RearLength - 12f, 350f);
        // Acquisition needs most of the setback or a fairly aligned approach; it is lost under 38
        // ahead or beyond 165 lateral, so the flag does not flicker.
        if ((along > requiredSetback * 0.82f && Mathf.Abs(cross) < 110f) ||
            (along > 110f && error < 45f && Mathf.Abs(cross) < 94f)) {
            lineAcquired = true;
        }
        if (along < 38f || Mathf.Abs(cross) > 165f) {
            lineAcquired = false;
        }
        Vector3 waypoint = lineAcquired
            ? AlongLane(cross)
            : PlannedCrossing - route.Heading * requiredSetback;
        // Cruise speed is used only when aligned and at height; otherwise minimum air speed
        // tightens the setup turn.
        float speed = lineAcquired && error < 29f && safe
            ? Motor.Settings.CruiseSpeed
            : Motor.Settings.MinimumAirSpeed;
        Guide(waypoint, PlannedCrossing.y, speed, false, false);
    }

    /// <summary>
    /// Ground and obstruction checks run every call; the look-ahead ground probe runs at most every
    /// 0.18 s and reports safe in between.
    /// </summary>
    private bool SafeToContinue(float now) {
        if (!Motor.GroundAvailable || Motor.AvoidingObstruction) {
            return false;
        }
        if (now < nextSafetyCheck) {
            return true;
        }
        nextSafetyCheck = now + 0.18f;
        float look = Mathf.Max(RootClearance, Motor.Speed * 0.38f);
        // Ground ahead, at max(30, speed × 0.38), must sit at least 28 below the higher of the
        // crossing and current altitude.
        return Motor.TryGroundHeight(
                   Motor.Body.position + Forward() * look, out float ground
               ) &&
               ground + RootClearance - 2f <= Mathf.Max(PlannedCrossing.y, Motor.Body.position.y);
    }

    /// <summary>
    /// Glides once above 85 percent of hit speed; the pass starts only inside the window, at hit
    /// speed and lined up, otherwise the attempt exits past the crossing or after 12 s.
    /// </summary>
    private void Accelerate(float now, float along, float cross, float age) {
        Vector3 crossing = PlannedCrossing;
        Guide(
            AlongLane(cross), crossing.y, settings.MaximumSpeed,
            Motor.Speed > HitSpeed() * 0.85f, true
        );
        // Window grows with speed so a fast unit does not step past it within one frame.
        float window = Mathf.Max(settings.Radius * 1.25f, Motor.Speed * 0.34f);
        bool acquired = Mathf.Abs(cross) < settings.Radius * 0.67f &&
            Mathf.Abs(Motor.Body.position.y - crossing.y) < 17f;
        if (along < window && along > -10f && Motor.Speed >= HitSpeed() && acquired) {
            previousOrigin = PressureOrigin;
            nextSweep = now;
            // Passes and the awakening count rise once per pass, as the phase changes immediately.
            Passes++;
            combat.Awakening.CountSpecialRelease();
            SetPhase(RodanSupersonicPhase.PressurePass, now);
        } else if (along < -12f || age > 12f) {
            BeginExit(now, "passed outside the pressure window", false);
        }
    }

    /// <summary>
    /// Ends once past the crossing by max(radius × 0.55, speed × 0.17), after 2.1 s, beyond one
    /// radius lateral, or over 42 degrees off heading; a final sweep always runs on that frame.
    /// </summary>
    private void Pass(float now, float along, float cross) {
        Guide(AlongLane(cross), PlannedCrossing.y, settings.MaximumSpeed, true, true);
        bool finished =
            along < -Mathf.Max(settings.Radius * 0.55f, Motor.Speed * 0.17f) ||
            now - phaseSince > 2.1f || Mathf.Abs(cross) > settings.Radius ||
            Vector3.Angle(Forward(), route.Heading) > 42f;
        if (now >= nextSweep || finished) {
            Vector3 origin = PressureOrigin;
            Sweep(previousOrigin, origin, now);
            previousOrigin = origin;
            nextSweep = now + 0.045f;
        }
        // Pressure effect plays once, when the crossing is within about half a radius ahead or
        // already behind.
        if (!pressureShown && along <= settings.Radius * 0.51f) {
            pressureShown = true;
            effects.SupersonicPressure(
                PressureOrigin, route.Heading, settings.Radius, Motor.Speed
            );
        }
        if (finished) {
            BeginExit(now, "pass complete", false);
        }
    }

    /// <summary>
    /// A full buffer may mean lost contacts, so the query reruns with an allocating call and the
    /// buffer grows; 700 hits give NextPowerOfTwo(701) = 1024, never more than 4096.
    /// </summary>
    private void Sweep(Vector3 from, Vector3 to, float now) {
        int count = Physics.OverlapCapsuleNonAlloc(
            from, to, settings.Radius, contacts, ContactMask,
            QueryTriggerInteraction.Ignore
        );
        if (count == contacts.Length) {
            Collider[] all = Physics.OverlapCapsule(
                from, to, settings.Radius, ContactMask,
                QueryTriggerInteraction.Ignore
            );
            foreach (Collider collider in all) {
                Admit(collider, from, to, now);
            }
            int required = Mathf.Min(4096, Mathf.NextPowerOfTwo(all.Length + 1));
            if (required > contacts.Length) {
                contacts = new Collider[required];
            }
            return;
        }
        for (int i = 0; i < count; i++) {
            Admit(contacts[i], from, to, now);
        }
    }

    /// <summary>
    /// Skips colliders that are not damage shapes, non-enemies, units already entered, and those
    /// with terrain between the swept path and their surface.
    /// </summary>
    private void Admit(Collider collider, Vector3 from, Vector3 to, float now) {
        if (!RodanTargets.DamageShape(collider)) {
            return;
        }
        Unit victim = RodanTargets.Owner(collider);
        if (!Enemy(victim) || entered.Contains(victim)) {
            return;
        }
        Vector3 motion = to - from;
        // Closest point on the swept segment to the collider's bounds centre; a near-zero segment
        // uses its start.
        float t = motion.sqrMagnitude < 0.0001f
            ? 0f
            : Mathf.Clamp01(Vector3.Dot(collider.bounds.center - from, motion) /
                motion.sqrMagnitude);
        Vector3 closest = from + motion * t;
        Vector3 surface = RodanTargets.Surface(collider, closest);
        if (Motor.TerrainBetween(closest, surface)) {
            return;
        }

        entered.Add(victim);
        Vector3 lateral = Flat(surface - closest);
        Vector3 victimSide = lateral.sqrMagnitude > 1f
            ? lateral.normalized
            : route.Right;
        // Push direction blends forward travel with sideways-away; a victim right on the path is
        // pushed to the right of the heading.
        Vector3 heading = (route.Heading * 0.66f + victimSide * 0.74f)
            .normalized;
        bursts.Add(new Burst {
            Victim = victim,
            Direction = heading,
            Total = UnityEngine.Random.Range(RodanSpecialSettings.MinimumPulses, RodanSpecialSettings.MaximumPulses + 1),
            NextTick = now
        });
    }

    /// <summary>
    /// Iterates backwards so RemoveAt keeps the remaining indices valid; at most one pulse per
    /// burst fires per tick.
    /// </summary>
    private void DeliverBursts(float now) {
        for (int i = bursts.Count - 1; i >= 0; i--) {
            // Burst is a struct, so changes are written back into the list after the pulse.
            Burst burst = bursts[i];
            if (!Enemy(burst.Victim)) {
                bursts.RemoveAt(i);
                continue;
            }
            if (now + 0.0001f < burst.NextTick) {
                continue;
            }
            float final = RodanDamage.ApplySpecial(
                combat.Settings, combat.Bridge.Owner,
                burst.Victim, burst.Direction, RodanSpecialSettings.PulseMultiplier
            );
            burst.Delivered++;
            // Only the first pulse pushes, and only if the victim survived it.
            if (burst.Delivered == 1 && Enemy(burst.Victim)) {
                Push(burst.Victim, burst.Direction);
            }
            if (burst.Delivered >= burst.Total || !Enemy(burst.Victim)) {
                bursts.RemoveAt(i);
            } else {
                // Adding the interval to the previous due time keeps pulses on schedule instead of
                // drifting with frame time.
                burst.NextTick += settings.PulseInterval;
                bursts[i] = burst;
            }
            DamageTick?.Invoke(burst.Victim, final, Passes, burst.Delivered);
        }
    }

    /// <summary>
    /// Lighter victims get more: mass at a tenth of Rodan's gives 1 − 0.1^0.28 ≈ 0.475, anything at
    /// or above Rodan's mass gets zero and the minimum 2.5 horizontal and 0.8 vertical.
    /// </summary>
    private void Push(Unit victim, Vector3 heading) {
        RodanTargetInfo info = RodanTargets.Info(victim);
        float relative = Mathf.Clamp01(
            1f - Mathf.Pow(info.Mass / Mathf.Max(1f, RodanReferences.RodanMass), 0.28f)
        );
        // Horizontal strength scales from 72 to 100 percent as speed rises from hit speed to
        // maximum speed.
        float speedScale = Mathf.Lerp(
            0.72f, 1f, Mathf.InverseLerp(
                HitSpeed(), settings.MaximumSpeed, Motor.Speed
            )
        );
        Vector3 impulse = heading * (Mathf.Lerp(
            2.5f, settings.KnockbackSpeed, relative
        ) * speedScale) + Vector3.up * Mathf.Lerp(0.8f, 8f, relative);
        RodanDamage.ApplyImpulse(info, impulse, 34f);
        Impulses++;
    }

    /// <summary>
    /// Only the first reason is kept; safety exits keep the current forward, others continue along
    /// the route heading.
    /// </summary>
    private void BeginExit(float now, string reason, bool safety) {
        if (phase == RodanSupersonicPhase.Exit) {
            return;
        }
        LastResult = reason;
        exitHeading = safety ? Forward() : route.Heading;
        SetPhase(RodanSupersonicPhase.Exit, now);
        Guide(
            Motor.Body.position + exitHeading * Mathf.Max(170f, Motor.Speed),
            Motor.Body.position.y, Motor.Settings.CruiseSpeed, true, true
        );
    }

    /// <summary>
    /// Climbs from current height toward cruise altitude over about 1.7 s, never below the
    /// crossing; returns home if ground data is lost for over 0.3 s.
    /// </summary>
    private bool Exit(float now, float age) {
        float cruise = Motor.Settings.CruiseSpeed;
        float distance = Mathf.Max(140f, Motor.Speed * 1.25f);
        Vector3 waypoint = Motor.Body.position + exitHeading * distance;
        float altitude = Mathf.Max(
            PlannedCrossing.y,
            Mathf.Lerp(
                Motor.Body.position.y,
                Motor.GroundHeight + Motor.Settings.CruiseAltitude,
                Mathf.Clamp01(age * 0.58f)
            )
        );
        if (!Motor.GroundAvailable && age > 0.3f) {
            waypoint = Motor.Home;
        }
        Guide(waypoint, altitude, cruise, true, true);
        // Normal finish waits at least 0.85 s, slowing near cruise speed and no pending bursts;
        // after 7 s it finishes anyway, and Finish drops any bursts still pending.
        if (age >= 0.85f && Motor.Speed <= cruise *
                Motor.FlightSpeedMultiplier + 8f && bursts.Count == 0) {
            Finish(now, LastResult);
            return true;
        }
        if (age >= 7f) {
            Finish(now, LastResult);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Committed attempts start the cooldown; uncommitted ones only defer the same target for 12 s;
    /// either way no new start is allowed for 7 s.
    /// </summary>
    private void Finish(float now, string result) {
        Motor.Player.Posture.Attack.SonicTuck = 0f;
        LastExitWasCommitted = committed;
        if (committed) {
            cooldowns.Start(RodanSpecialKind.Supersonic, now);
        } else {
            deferredTarget = target;
            deferUntil = now + 12f;
            basicAttacksAtDeferral = combat.AttacksStarted;
        }
        tryAfter = now + 7f;
        LastResult = result;
        ClearPass();
        SetPhase(RodanSupersonicPhase.Ready, now);
    }

    /// <summary>
    /// Clearing the buffer drops collider references held from the last sweep.
    /// </summary>
    private void ClearPass() {
        Motor.Order.Clear();
        effects.StopSupersonicWake();
        target = null;
        committed = false;
        entered.Clear();
        bursts.Clear();
        Array.Clear(contacts, 0, contacts.Length);
    }

    /// <summary>
    /// Resets retry gates and target deferral so a new battle can start at once; cooldowns, Passes
    /// and Impulses are left as they are.
    /// </summary>
    internal void ResetBattle() {
        Motor.Player.Posture.Attack.SonicTuck = 0f;
        if (Active) {
            ClearPass();
            SetPhase(RodanSupersonicPhase.Ready, Time.time);
        }
        effects.ClearSupersonicEffects();
        tryAfter = 0f;
        deferredTarget = null;
        deferUntil = 0f;
    }

    /// <summary>
    /// Pending pulses for one victim: Total is drawn once, Delivered counts pulses dealt, NextTick
    /// is when the next is due.
    /// </summary>
    private struct Burst {
        public Unit Victim;
        public Vector3 Direction;
        public int Total;
        public int Delivered;
        public float NextTick;
    }

    /// <summary>
    /// Chosen crossing: Point at pass altitude before tracking offset, a flat Heading with its
    /// Right vector, the runway behind, and the speed cap from both runways.
    /// </summary>
    private struct Route {
        public Vector3 Point;
        public Vector3 Heading;
        public Vector3 Right;
        public float RearLength;
        public float SpeedCeiling;
    }
}
