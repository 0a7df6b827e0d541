/*
 * Scores Rodan's attack options against a target. Observe turns a target's bounds, height above
 * the floor, neighbour count and velocity into a RodanPrey, using IsGiant and Classify to pick its
 * class, and Preference maps that class and distance to a weight for each attack kind. Forecast
 * replays an attack profile's contact frames through a simplified copy of the flight motor's
 * steering and vertical control. It moves the predicted contact points against the opponent's
 * extrapolated position and returns a closeness score, or -1 when no contact is predicted.
 * LowIngressSpeed separately picks an approach speed from the remaining distance and the height
 * still to descend.
 */
using ShowaRodan1956.Motion;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    internal static class RodanBasicAttackTactics
    {
        /// <summary>
        /// Preference checks only for Claw, so any other kind takes its flyby branch.
        /// </summary>
        internal static readonly RodanAttackKind[] Kinds =
        {
            RodanAttackKind.Claw, RodanAttackKind.Flyby
        };

        /// <summary>
        /// In Forecast, a Flyby uses DiveThrust and DiveBraking instead of the motor settings, and
        /// raises vertical acceleration and descent to at least DiveAcceleration and DiveDescent.
        /// </summary>
        internal const float DiveAcceleration = 46f;
        internal const float DiveDescent = 66f;
        internal const float DiveThrust = 34f;
        internal const float DiveBraking = 38f;
        internal const float MinimumDiveSpeed = 64f;
        /// <summary>
        /// Caps the airborne gap threshold in Classify and, in Forecast, is the top-of-bounds
        /// height below which a Flyby target counts as a dive strike.
        /// </summary>
        internal const float MinimumDrop = 10f;

        /// <summary>
        /// Vector3 is a struct, so zeroing y here leaves the caller's vector unchanged; callers use
        /// this to measure distances and angles in the horizontal plane only.
        /// </summary>
        internal static Vector3 Level(Vector3 value)
        {
            value.y = 0f;
            return value;
        }

        /// <summary>
        /// Distance runs to the nearest point of the target's bounds rather than its centre, while
        /// Bearing is measured toward the aim point.
        /// </summary>
        internal static RodanPrey Observe(
            RodanTargetInfo target, float floor, int nearby, Vector3 origin, Vector3 forward, Vector3 aim)
        {
            Vector3 velocity = target.Velocity;
            Vector3 offset = Level(target.Bounds.ClosestPoint(origin) - origin);
            Vector3 aimed = Level(aim - origin);
            float height = target.Bounds.size.y;
            // Height of the bottom of the bounds above the floor; it is negative when the bounds
            // reach below the floor.
            float gap = target.Bounds.min.y - floor;
            // IsCompact is simply the inverse of heavy, so an Airborne or Formation target still
            // reports compactness from its size and mass.
            bool heavy = IsGiant(height, target.Thickness, target.Mass, RodanReferences.RodanMass);
            RodanTargetClass kind = Classify(gap, height, nearby, Level(velocity).sqrMagnitude, heavy);
            return new RodanPrey
            {
                Class = kind,
                IsCompact = !heavy,
                Bearing = Vector3.Angle(forward, aimed),
                Distance = offset.magnitude,
                AimRelativeHeight = aim.y - origin.y,
                Velocity = velocity
            };
        }

        /// <summary>
        /// Any one test is enough. For example, with rodanMass 500, a mass of 100 already counts as
        /// giant. A rodanMass of zero or less disables the mass test.
        /// </summary>
        internal static bool IsGiant(float height, float thickness, float mass, float rodanMass)
        {
            return thickness >= 9f || height >= 16f || (rodanMass > 0f && mass >= rodanMass * 0.2f);
        }

        /// <summary>
        /// The checks run in a fixed priority: airborne, formation, giant, fast, then compact. The
        /// airborne threshold is 12% of height, clamped to 4..MinimumDrop: height 20 gives 2.4,
        /// which is raised to 4, and height 100 gives 12, which is cut to 10.
        /// </summary>
        internal static RodanTargetClass Classify(
            float gap, float height, int nearby, float planarSpeedSquared, bool heavy)
        {
            if (gap > Mathf.Clamp(height * 0.12f, 4f, MinimumDrop))
                return RodanTargetClass.Airborne;
            if (nearby >= 3)
                return RodanTargetClass.Formation;
            if (heavy)
                return RodanTargetClass.GroundGiant;
            // Comparing the squared planar speed with 196 avoids a square root, so only planar
            // speeds above 14 count as fast.
            if (planarSpeedSquared > 14f * 14f)
                return RodanTargetClass.FastGround;
            return RodanTargetClass.Compact;
        }

        internal static float LowIngressSpeed(
            float distance, float heightAboveStrike, float maxDescent,
            float forwardTarget, float minimumAirSpeed, bool fast, float headingError)
        {
            // Only height above the strike point adds descent time; a negative height gives zero.
            float descentTime = Mathf.Max(0f, heightAboveStrike) / maxDescent;
            float currentSpeed = fast
                ? Mathf.Clamp(forwardTarget + 9f, 16f, 31f) : 15f;
            // The floor of the clamp below is capped at minimumAirSpeed. When minimumAirSpeed is
            // below that floor, the clamp range collapses and the result is minimumAirSpeed.
            currentSpeed = Mathf.Min(currentSpeed, minimumAirSpeed);
            // Example: distance 157, descentTime 2 and forwardTarget 10 give 100/4.2 + 6.5 ≈
            // 30.3.
            float comfortableSpeed = Mathf.Clamp(
                (distance - 57f) / (descentTime + 2.2f) +
                    Mathf.Max(0f, forwardTarget) * 0.65f,
                currentSpeed, minimumAirSpeed);
            // A heading error over 45 degrees caps the speed at 21 so the turn can finish first.
            return headingError <= 45f ? comfortableSpeed
                : Mathf.Min(comfortableSpeed, 21f);
        }

        /// <summary>
        /// A higher value favours that kind. For example, an Airborne target at distance 80 with
        /// aim height 10 gives Claw 4.9 against 4.4 for the other kind. At distance 120 Claw drops
        /// to 2.8.
        /// </summary>
        internal static float Preference(RodanAttackKind kind, RodanPrey prey)
        {
            bool claw = kind == RodanAttackKind.Claw;
            bool close = prey.Distance < 95f;
            switch (prey.Class)
            {
                case RodanTargetClass.Formation: return claw ? 2.8f : 4.9f;
                case RodanTargetClass.GroundGiant: return claw ? (close ? 4.5f : 3.1f) : 4.2f;
                case RodanTargetClass.Airborne:
                    return claw ? (close && prey.AimRelativeHeight < 17f ? 4.9f : 2.8f) : 4.4f;
                case RodanTargetClass.FastGround: return claw ? 3f : 4.9f;
                default: return claw ? 4.6f : 3.2f;
            }
        }

        /// <summary>
        /// Estimates the closest approach of the segment from→to to the target. It projects the
        /// bounds centre onto the segment, takes the bounds point nearest that probe, projects that
        /// point back onto the segment, and chains DistanceSquared at both points, seeded with
        /// best. Segments shorter than about 0.03 fall back to the endpoint alone.
        /// </summary>
        private static float SweptForecast(
            RodanTargetInfo target, Vector3 from, Vector3 to, float best)
        {
            Vector3 movement = to - from;
            float lengthSquared = movement.sqrMagnitude;
            if (lengthSquared < 1e-3f)
                return target.DistanceSquared(to, best);
            float fraction = Mathf.Clamp01(
                Vector3.Dot(target.Bounds.center - from, movement) / lengthSquared);
            Vector3 probe = from + movement * fraction;
            Vector3 nearest = target.Bounds.ClosestPoint(probe);
            float nearest01 = Mathf.Clamp01(
                Vector3.Dot(nearest - from, movement) / lengthSquared);
            return target.DistanceSquared(from + movement * nearest01,
                target.DistanceSquared(probe, best));
        }

        internal static float Forecast(
            RodanFlightMotor motor, RodanAttackKind kind, RodanAttackProfile profile,
            RodanTargetInfo target, Vector3 aim, Vector3 opponentVelocity,
            Vector3 course, float altitude, float floor, float minimum, float speed,
            float radius, RodanTargetInfo[] neighbors, int neighborCount)
        {
            // The body state is read once; the simulation below works on these copies, not on the
            // body.
            Vector3 position = motor.Body.position;
            Vector3 velocity = motor.Body.velocity;
            Quaternion rotation = motor.Body.rotation;
            Vector3 heading = Level(rotation * Vector3.forward).normalized;
            Vector3 toAim = Level(aim - position);
            float entry = Vector3.Angle(heading, toAim);
            bool intendedStrike = kind == RodanAttackKind.Flyby;
            bool diveStrike = intendedStrike && target.Bounds.max.y - floor < MinimumDrop;
            // Simulation runs only for an approach within 410 of the bounds or when neighbours lie
            // within 90 degrees of the heading; otherwise the result is -1 at once.
            bool depart = entry <= MinimumDiveSpeed && target.Bounds.SqrDistance(position) <= 410f * 410f;
            bool crossing = neighborCount > 0 && entry < 90f;
            if (!depart && !crossing) return -1f;

            // Example: radius 3 and thickness 20 add 0.65 + 0.64, giving 4.29; thickness 60 hits
            // the 1.45 cap, giving 5.1. Because minimumSquared starts at this radius squared, only
            // approaches inside it lower the score.
            float strikeRadius = radius + 0.65f + Mathf.Min(1.45f, target.Thickness * 0.032f);
            float startSquared = strikeRadius * strikeRadius;
            float minimumSquared = startSquared;
            RodanFlightSettings settings = motor.Settings;
            float horizontalAcceleration = intendedStrike
                ? DiveThrust : settings.Acceleration;
            float braking = intendedStrike ? DiveBraking : settings.Braking;
            float verticalAcceleration = intendedStrike
                ? Mathf.Max(settings.VerticalAcceleration, DiveAcceleration)
                : settings.VerticalAcceleration;
            float diveDescent = intendedStrike
                ? Mathf.Max(settings.MaxDescent, DiveDescent) : settings.MaxDescent;
            float targetSpeed = Mathf.Min(speed, settings.FastSpeed) *
                motor.FlightSpeedMultiplier;
            float yawRate = Mathf.Clamp(motor.Order.MaximumYawRate,
                settings.MaximumYawRate, 28f);
            float controlSpeed = motor.CommandSpeed;
            float yaw = 0f;
            float yawRateNow = motor.Body.angularVelocity.y * Mathf.Rad2Deg;
            float elapsed = 0f;
            Vector3 strikePosition = position;
            Vector3 strikeStartPosition = position;
            Quaternion strikeStartRotation = rotation;
            float strikeElapsed = 0f;
            RodanContactFrame strikeStartFrame = null;
            // The commanded altitude is kept between minimum and MaximumAltitude above the higher
            // of the floor and the ground.
            float height = Mathf.Max(floor, motor.GroundHeight);
            altitude = Mathf.Clamp(altitude, height + minimum,
                height + settings.MaximumAltitude);

            foreach (RodanContactFrame frame in profile.Frames)
            {
                // Frames later than 2.8 scaled seconds end the forecast. The while loop advances
                // only when a frame's time exceeds elapsed, so a frame earlier than the last one
                // reuses the current state.
                float progress = frame.Time / motor.AttackPlaybackMultiplier;
                if (progress > 2.8f) break;
                while (progress - elapsed > 0.0001f)
                {
                    // Integrates in substeps of at most 0.06 s between frames.
                    float step = Mathf.Min(0.06f, progress - elapsed);
                    elapsed += step;
                    Vector3 currentHeading = Quaternion.AngleAxis(
                        yaw, Vector3.up) * heading;
                    Vector3 horizontal = Level(velocity);
                    float error = Vector3.SignedAngle(
                        currentHeading, Level(course - strikePosition), Vector3.up);
                    // Past 120 degrees of error, the ordered turn direction decides which way to
                    // turn instead of the shortest way.
                    if (Mathf.Abs(error) > 120f && motor.Order.TurnDirection != 0f)
                        error = Mathf.Abs(error) * Mathf.Sign(motor.Order.TurnDirection);
                    // Turn rate is limited by lateral acceleration divided by speed. For example,
                    // LateralAcceleration 20 at speed 40 gives 0.5 rad/s, about 28.6 degrees per
                    // second.
                    float currentYawRate = Mathf.Min(yawRate,
                        settings.LateralAcceleration / Mathf.Max(
                            settings.MinimumAirSpeed, horizontal.magnitude) * Mathf.Rad2Deg);
                    float desiredYawRate = Mathf.Clamp(
                        error * 0.6f, -currentYawRate, currentYawRate);
                    yawRateNow += Mathf.Clamp((desiredYawRate - yawRateNow) /
                        0.7f, -settings.YawAcceleration, settings.YawAcceleration) * step;
                    yaw += yawRateNow * step;
                    controlSpeed = Mathf.MoveTowards(
                        controlSpeed, targetSpeed, (controlSpeed > targetSpeed
                            ? braking : horizontalAcceleration) * step);
                    Vector3 desiredAcceleration = Vector3.ClampMagnitude(
                        (currentHeading * controlSpeed - horizontal) / settings.Response,
                        horizontalAcceleration + braking);
                    float ascentGap = altitude - strikePosition.y;
                    // A speed of sqrt(2·a·d) lets the body stop exactly at the altitude. For
                    // example, a = 46 and d = 25 give about 48, capped by the climb or descent
                    // limit.
                    float desiredSpeed = Mathf.Sign(ascentGap) * Mathf.Min(ascentGap >= 0f
                        ? settings.MaxClimb : diveDescent,
                        Mathf.Sqrt(2f * verticalAcceleration * Mathf.Abs(ascentGap)));
                    float vertical = Mathf.Clamp((desiredSpeed - velocity.y) /
                        settings.Response, -verticalAcceleration, verticalAcceleration);
                    float stopDistance = velocity.y * velocity.y /
                        (2f * verticalAcceleration) + Mathf.Abs(velocity.y) *
                        Time.fixedDeltaTime * 2f;
                    // When descending within stopping distance plus 3 of the minimum height, the
                    // full upward acceleration is applied.
                    if (velocity.y < 0f && strikePosition.y - height - minimum <
                        stopDistance + 3f) vertical = verticalAcceleration;
                    velocity += (desiredAcceleration + Vector3.up * vertical) * step;
                    strikePosition += velocity * step;
                    if (strikePosition.y < height + 0.9f)
                    {
                        strikePosition.y = height + 0.9f;
                        velocity.y = Mathf.Max(0f, velocity.y);
                    }
                }
                // A Flyby ignores frames while horizontal speed is under 64. This also skips
                // recording the frame as a sweep start.
                if (intendedStrike && Level(velocity).sqrMagnitude < 64f * 64f) continue;
                Quaternion currentRotation = Quaternion.AngleAxis(
                    yaw, Vector3.up) * rotation;
                // The opponent is extrapolated for at most 2.5 s, and its downward travel is
                // limited so its bounds do not sink below the floor. Each point is shifted back by
                // this travel instead of moving the target.
                Vector3 travel = opponentVelocity * Mathf.Min(progress, 2.5f);
                travel.y = Mathf.Max(travel.y,
                    Mathf.Min(0f, floor - target.Bounds.min.y));
                Vector3 strikeTravel = Vector3.zero;
                if (strikeStartFrame != null)
                {
                    strikeTravel = opponentVelocity * Mathf.Min(strikeElapsed, 2.5f);
                    strikeTravel.y = Mathf.Max(strikeTravel.y,
                        Mathf.Min(0f, floor - target.Bounds.min.y));
                }
                for (int index = 0; index < frame.Points.Length; index++)
                {
                    Vector3 bone = strikePosition +
                        currentRotation * frame.Points[index];
                    // Points within 0.12 of the floor are ignored.
                    if (bone.y < floor + 0.12f) continue;
                    if (depart) minimumSquared = target.DistanceSquared(
                        bone - travel, minimumSquared);
                    // Sweeps each point from its position at the previously recorded dive frame,
                    // which assumes both frames hold the same number of points.
                    if (depart && strikeStartFrame != null)
                    {
                        Vector3 strikeBone = strikeStartPosition +
                            strikeStartRotation * strikeStartFrame.Points[index];
                        minimumSquared = SweptForecast(target,
                            strikeBone - strikeTravel, bone - travel, minimumSquared);
                    }
                    if (crossing)
                    {
                        // Dead neighbours are skipped, and the loop stops once contact is already
                        // found.
                        for (int other = 0; other < neighborCount &&
                            minimumSquared > 1e-5f; other++)
                        {
                            RodanTargetInfo neighbor = neighbors[other];
                            if (!RodanTabsBridge.Alive(neighbor.Unit)) continue;
                            Vector3 otherTravel = neighbor.Velocity *
                                Mathf.Min(progress, 2.5f);
                            otherTravel.y = Mathf.Max(otherTravel.y, Mathf.Min(0f,
                                floor - neighbor.Bounds.min.y));
                            minimumSquared = neighbor.DistanceSquared(
                                bone - otherTravel, minimumSquared);
                        }
                    }
                    // A practically zero distance is treated as a hit and returns the maximum
                    // score immediately.
                    if (minimumSquared < 1e-5f) return 1f;
                }
                // Each dive frame becomes the start of the next frame's sweep.
                if (diveStrike)
                {
                    strikeStartFrame = frame;
                    strikeStartPosition = strikePosition;
                    strikeStartRotation = currentRotation;
                    strikeElapsed = progress;
                }
            }
            // The score falls linearly with distance: an approach at half the strike radius gives
            // 0.5.
            if (minimumSquared >= startSquared) return -1f;
            return 1f - Mathf.Sqrt(minimumSquared) / strikeRadius;
        }
    }
}
