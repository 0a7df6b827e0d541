/*
 * Runs a cone-shaped heat breath as a small state machine. TryStart checks the target and Rodan's
 * motion state and enters Aim. Tick advances Aim, Discharge and Recover while steering the flight
 * or ground order, and AfterPose fires the damage pulses during Discharge. Finish is the single
 * exit that clears orders, effects and pose weight, starts the shared cooldown only for casts that
 * released, and imposes a two-second lockout before another attempt.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using ShowaRodan1956.Motion;

namespace ShowaRodan1956.Mvp
{
    public sealed class RodanHeatwaveSettings
    {
        /// <summary>
        /// Eight pulses spaced 0.75 s apart end exactly at the 6 s duration; the cone half angle is
        /// in degrees.
        /// </summary>
        public const float Duration = 6, PulseInterval = .75f, HalfAngle = 34;
        public const int PulseCount = 8;
        public bool Enabled = true;
        public float Range = 190, Cooldown = 24, DamagePerPulse = .18f;
        internal static RodanHeatwaveSettings Load(ConfigFile config) => new RodanHeatwaveSettings
        {
            Enabled = config.Bind("Heatwave", "Enabled", true, "Enable Rodan's standalone volcanic heatwave.").Value,
            Range = Read(config, "Range", 190, 90, 300, "Three-dimensional range in metres."),
            Cooldown = Read(config, "Cooldown", 24, 3, 120, "Nominal seconds after release. Half this value before basic-hit refunds."),
            DamagePerPulse = Read(config, "DamagePerPulse", .18f, .01f, .5f, "Fraction of base attack per pulse before falloff.")
        };
        private static float Read(ConfigFile config, string key, float initial, float min, float max, string description)
        {
            float value = config.Bind("Heatwave", key, initial, new ConfigDescription(description, new AcceptableValueRange<float>(min, max))).Value;
            // A NaN or infinite config value falls back to the default.
            return float.IsNaN(value) || float.IsInfinity(value) ? initial : value;
        }
    }

    /// <summary>Volcanic heat cone breathed ahead of Rodan in timed pulses after a short aim.</summary>
    public sealed class RodanHeatwave
    {
        private readonly RodanCombat combat;
        private readonly RodanHeatwaveSettings settings;
        private readonly RodanSpecialCooldowns clocks;
        private readonly RodanFlybyEffects effects;
        public RodanHeatwavePhase Phase { get; private set; }
        public bool Active => Phase != RodanHeatwavePhase.Ready;
        public bool Grounded { get; private set; }
        public bool LastCastReleased { get; private set; }
        public float CooldownRemaining => clocks.Remaining(RodanSpecialKind.Heatwave, Time.time);
        public int Casts { get; private set; }
        public int Pulses { get; private set; }

        internal RodanHeatwave(RodanCombat combat, RodanHeatwaveSettings settings, RodanSpecialCooldowns clocks, RodanFlybyEffects effects)
        {
            this.combat = combat; this.settings = settings; this.clocks = clocks; this.effects = effects;
            // The cooldown is registered with the Cooldown value loaded when this object is built.
            clocks.RegisterFixed(RodanSpecialKind.Heatwave, settings.Cooldown);
        }

        /// <summary>
        /// An enemy is alive, is not Rodan itself and is on another team.
        /// </summary>
        private bool Enemy(Landfall.TABS.Unit unit) =>
            RodanTabsBridge.Alive(unit) && unit != Owner && unit.Team != Owner.Team;
        private RodanFlightMotor Motor => combat.Motor;
        private RodanAttackPose Pose => Motor.Player.Posture.Attack;
        private Landfall.TABS.Unit Owner => combat.Bridge.Owner;
        private static Vector3 Flat(Vector3 value) => Vector3.ProjectOnPlane(value, Vector3.up);
        /// <summary>
        /// Body facing flattened onto the horizontal plane.
        /// </summary>
        private Vector3 Forward => Flat(Motor.Body.rotation * Vector3.forward).normalized;

        private bool CanCast(bool ground)
        {
            if (ground)
            {
                // Ground casts are allowed only while idle, turning or walking.
                return Motor.State == RodanState.GroundIdle || Motor.State == RodanState.GroundTurn || Motor.State == RodanState.GroundWalk;
            }

            // Air casts need ground below, no obstruction avoidance, and a gliding, flapping,
            // turning or accelerating state.
            return Motor.GroundAvailable && !Motor.AvoidingObstruction &&
                (Motor.State == RodanState.Glide || Motor.State == RodanState.WingFlap || Motor.State == RodanState.AirTurn ||
                 Motor.State == RodanState.Accelerate);
        }

        internal bool TryStart(Landfall.TABS.Unit candidate, float now)
        {
            // Rejects while disabled, already casting, inside the retry lockout, cooling down,
            // busy with another attack, silenced, or given a non-enemy.
            if (!settings.Enabled || Active || now < retryAt || CooldownRemaining > 0f || !Enemy(candidate) ||
                Motor.AttackKind != RodanAttackKind.None || RodanReferences.Silenced(Owner))
            {
                return false;
            }
            bool ground = !Motor.Airborne;
            // In the air, a speed above 1.18 times the scaled cruise speed also rejects.
            if (!CanCast(ground) || !ground && Motor.Speed > Motor.Settings.CruiseSpeed * Motor.FlightSpeedMultiplier * 1.18f)
            {
                return false;
            }

            Vector3 mouth = combat.Geometry.Mouth;
            Vector3 point = RodanTargets.Info(candidate).AttackPoint(mouth);
            Vector3 offset = point - mouth;
            Vector3 flat = Flat(offset);
            // The target must be at least 4 m away horizontally and within Range in 3D. It must
            // also lie within 78° of the facing on the ground, or 49° in the air, with no terrain
            // in the way.
            if (flat.sqrMagnitude < 16f || offset.sqrMagnitude > settings.Range * settings.Range ||
                Vector3.Angle(Forward, flat) > (ground ? 78f : 49f) || Motor.TerrainBetween(mouth, point))
            {
                return false;
            }

            Grounded = ground;
            target = candidate;
            bearing = flat.normalized;
            pitch = AimPitch(offset);
            // The starting height becomes the glide altitude floor in Guide.
            height = Motor.Body.position.y;
            nextAim = now;
            released = LastCastReleased = false;
            Motor.Order.Clear();
            Enter(RodanHeatwavePhase.Aim, now);
            Guide();
            return true;
        }

        /// <summary>
        /// Elevation from mouth to target in degrees, clamped to -62..40; a target 10 m below and
        /// 10 m away horizontally gives -45.
        /// </summary>
        private static float AimPitch(Vector3 offset) => Mathf.Clamp(Mathf.Atan2(offset.y, Flat(offset).magnitude) * Mathf.Rad2Deg, -62f, 40f);

        private void Guide()
        {
            RodanFlightOrder order = Motor.Order;
            Vector3 body = Motor.Body.position;
            if (Grounded)
            {
                // On the ground Rodan only turns to face a point 100 m along the bearing.
                order.FaceOnGround(body + bearing * 100f);
                return;
            }

            order.Active = true;
            order.Glide = true;
            order.Waypoint = body + bearing * 110f;
            // In the air Rodan glides toward a point 110 m along the bearing. It stays no lower
            // than the starting height or the minimum root altitude above ground, with bank and
            // yaw rate held low.
            order.Altitude = Mathf.Max(height, Motor.GroundHeight + Motor.Settings.MinimumRootAltitude);
            order.MinimumRootAltitude = Motor.Settings.MinimumRootAltitude;
            order.MaximumBank = 9f;
            order.MaximumYawRate = 23f;
            order.Speed = Mathf.Max(20f, Motor.Settings.MinimumAirSpeed * 0.74f);
            order.AllowPoweredAirSpeed(order.Speed);
        }

        private void Enter(RodanHeatwavePhase phase, float now)
        {
            Phase = phase;
            phaseAt = now;
        }

        internal bool Tick(float now)
        {
            // Cancellation does not apply during the exit pose.
            if (Phase != RodanHeatwavePhase.Recover && (!Enemy(target) || !CanCast(Grounded) || RodanReferences.Silenced(Owner)))
            {
                // A cancel clears effects at once. Released keeps its value, so a cancel during
                // Discharge still starts the cooldown.
                Finish(now, true);
                return false;
            }

            if (Phase != RodanHeatwavePhase.Recover && now >= nextAim)
            {
                // The target is re-aimed at most every 0.14 s.
                nextAim = now + .14f;
                Vector3 offset = RodanTargets.Info(target).AttackPoint(combat.Geometry.Mouth) - combat.Geometry.Mouth;
                Vector3 flat = Flat(offset);
                // Bearing follows only targets more than 3 m away horizontally and, in the air,
                // within 63° of facing. Pitch moves at most 5.5° per re-aim.
                if (flat.sqrMagnitude > 9f && (Grounded || Vector3.Angle(Forward, flat) < 63f))
                {
                    bearing = flat.normalized;
                }
                pitch = Mathf.MoveTowards(pitch, AimPitch(offset), 5.5f);
            }

            Guide();
            float age = now - phaseAt;
            Pose.HeatwavePitch = pitch;
            switch (Phase)
            {
                case RodanHeatwavePhase.Aim:
                    Pose.HeatwaveWeight = Mathf.SmoothStep(0f, 1f, age / .65f);
                    // Giving up after 4 s without release leaves released false, so no cooldown
                    // starts.
                    if (age > 4f)
                    {
                        Finish(now, true);
                        return false;
                    }
                    // Release needs the 0.65 s wind-up to be complete and the body turned within
                    // 16° of the bearing.
                    if (age >= .65f && Vector3.Angle(Forward, bearing) <= 16f)
                    {
                        released = true;
                        pulse = 0;
                        Casts++;
                        combat.Awakening.CountSpecialRelease();
                        effects.BeginHeatwave(Motor.Player.Rig.Bone("Head"));
                        Enter(RodanHeatwavePhase.Discharge, now);
                    }
                    break;
                case RodanHeatwavePhase.Discharge:
                    Pose.HeatwaveWeight = 1f;
                    // Pulses are fired by AfterPose, so Discharge ends only once the duration has
                    // passed and all eight pulses have gone out.
                    if (age >= RodanHeatwaveSettings.Duration && pulse >= RodanHeatwaveSettings.PulseCount)
                    {
                        Enter(RodanHeatwavePhase.Recover, now);
                        effects.EndHeatwave(false);
                    }
                    break;
                case RodanHeatwavePhase.Recover:
                    Pose.HeatwaveWeight = Mathf.SmoothStep(1f, 0f, age / .72f);
                    // Recover ends after 0.72 s, or early if the motion state no longer allows the
                    // cast.
                    if (age >= .72f || !CanCast(Grounded))
                    {
                        Finish(now, false);
                        return false;
                    }
                    break;
            }

            // True means the cast is still running; every path through Finish returns false.
            return true;
        }

        internal void AfterPose(float now)
        {
            // Pulse n, counting from 1, is due when the Discharge age reaches n × 0.75 s, with 1
            // ms tolerance. At most one pulse fires per call, so late calls catch up one at a
            // time.
            if (Phase != RodanHeatwavePhase.Discharge || !Enemy(target) || !RodanTabsBridge.Alive(Owner) ||
                RodanReferences.Silenced(Owner) || pulse >= RodanHeatwaveSettings.PulseCount ||
                now - phaseAt + .001f < (pulse + 1) * RodanHeatwaveSettings.PulseInterval)
            {
                return;
            }

            pulse++;
            Pulses++;
            Vector3 origin = combat.Geometry.Mouth;
            Vector3 direction = Forward;
            float elevation = pitch * Mathf.Deg2Rad;
            // The axis follows the body facing raised by pitch. Because Forward is horizontal and
            // unit length, the axis is a unit vector.
            Vector3 axis = direction * Mathf.Cos(elevation) + Vector3.up * Mathf.Sin(elevation);
            effects.HeatwavePulse(origin, axis, settings.Range, RodanHeatwaveSettings.HalfAngle);
            RodanTargets.Refresh(.4f);

            foreach (Landfall.TABS.Unit unit in RodanTargets.Units)
            {
                if (!Enemy(unit))
                {
                    continue;
                }

                RodanTargetInfo info = RodanTargets.Info(unit);
                // Skips units without shapes or whose bounds lie beyond Range.
                if (info.Shapes.Length == 0 || info.Bounds.SqrDistance(origin) > settings.Range * settings.Range)
                {
                    continue;
                }

                // Tests the nearest point first, then the attack point toward 60% of Range along
                // the axis, so a large unit partly inside the cone can still be hit.
                if (!TryAccept(origin, axis, info.Closest(origin), out float distance) &&
                    !TryAccept(origin, axis, info.AttackPoint(origin + axis * settings.Range * .6f), out distance))
                {
                    continue;
                }

                // The fraction falls linearly from 1 at the mouth to 0.4 at Range. At 95 m with
                // Range 190 it is 0.7, giving 0.18 × 0.7 = 0.126 of base attack before
                // ApplySpecial.
                float fraction = Mathf.Lerp(1f, .4f, distance / settings.Range);
                float damage = RodanDamage.ApplySpecial(combat.Settings, Owner, unit, axis, settings.DamagePerPulse * fraction);
                // Copying the event to a local means the null check and the call use the same
                // delegate.
                Action<Landfall.TABS.Unit, float, int> tick = DamageTick;
                if (tick != null)
                {
                    tick(unit, damage, pulse);
                }
            }
        }

        private bool TryAccept(Vector3 origin, Vector3 axis, Vector3 point, out float distance)
        {
            Vector3 vector = point - origin;
            distance = vector.magnitude;
            // Dot ≥ cos(34°) × distance holds when the point lies within 34° of the unit axis.
            // Points within 0.1 m of the origin are rejected.
            return distance > .1f && distance <= settings.Range && Vector3.Dot(axis, vector) >= ConeCosine * distance &&
                !Motor.TerrainBetween(origin, point);
        }
        private static readonly float ConeCosine = Mathf.Cos(RodanHeatwaveSettings.HalfAngle * Mathf.Deg2Rad);
        public event Action<Landfall.TABS.Unit, float, int> DamageTick;

        private void Finish(float now, bool clearEffects)
        {
            // LastCastReleased records whether this cast fired; only then does the cooldown start.
            LastCastReleased = released;
            if (released)
            {
                clocks.Start(RodanSpecialKind.Heatwave, now);
            }
            // Every end, released or not, blocks a new TryStart for 2 s.
            retryAt = now + 2f;
            Pose.HeatwaveWeight = 0f;
            Motor.Order.Clear();
            if (Grounded)
            {
                // A zero ground move stops any walking left from the cast.
                Motor.RequestGroundMove(Vector3.zero);
            }
            target = null;
            effects.EndHeatwave(clearEffects);
            Enter(RodanHeatwavePhase.Ready, now);
        }

        internal void ResetBattle()
        {
            // An active cast is finished as a cancel; otherwise leftover effects are still
            // cleared. The retry lockout is then dropped so the next battle can cast at once.
            if (Active)
            {
                Finish(Time.time, true);
            }
            else
            {
                effects.EndHeatwave(true);
            }
            retryAt = 0f;
        }

        /// <summary>
        /// Per-cast state set by TryStart: target, horizontal bearing, pitch in degrees, starting
        /// height, phase start time and next re-aim time. It also holds the count of pulses fired
        /// in this Discharge.
        /// </summary>
        private Landfall.TABS.Unit target;
        private Vector3 bearing;
        private float pitch, height, phaseAt, nextAim;
        private int pulse;
        private float retryAt;
        private bool released;
    }
}
