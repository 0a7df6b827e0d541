/*
 * Steers a grounded rigidbody toward a target using physics probes. Downward rays find floor
 * support, box casts along a heading find obstructions, and a ray to the target finds what stands
 * between. Refresh runs at most every 0.14 s and does one of three things: it sets Heading
 * straight ahead, follows a two-corner detour that PlanDetour places around a blocking collider's
 * bounds, or sets Blocked. Along the way the probes record the nearest living enemy as EnemyAhead.
 * PermittedRise limits how far a paw may step up onto terrain, and SpecialSegmentSafe checks the
 * start-to-end path of special moves, reporting the reason for a failure in SkillObstruction. All
 * distances are multiplied by scale, and Probes and Detours count queries and planned detours.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace ShowaAnguirus1955
{
    internal sealed class AnguirusGroundGuide
    {
        private const int PhysicalLayers = AnguirusCombat.PhysicalLayers;
        /// <summary>
        /// In scale units: the distance at which a detour corner counts as reached. It is also the
        /// largest gap between body and floor for which Grounded is true.
        /// </summary>
        internal const float CornerArrival = 0.36f;
        private readonly Rigidbody body;
        private readonly Unit owner;
        private readonly float scale;
        private readonly int layer;
        /// <summary>
        /// Shared by BetweenTarget, Sweep and Floor. Its size is fixed at 48, so any hits beyond
        /// that are not seen.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[48];
        private RaycastHit[] skillHits = new RaycastHit[64];
        private Collider[] skillObstacles = new Collider[96];
        /// <summary>
        /// Sloped colliders found under CanAdvance's three support probes. The sweeps that follow
        /// do not treat them as obstacles.
        /// </summary>
        private readonly Collider[] walkableSlopes = new Collider[3];
        private readonly Collider[] bodyShapes;
        private Collider detourObstacle;
        internal Vector3 Heading { get; private set; }
        internal bool Grounded { get; private set; }
        internal float GroundHeight { get; private set; }
        internal bool Blocked { get; private set; }
        internal bool Detouring { get { return corner != 0; } }
        internal Collider DetourObstacle { get { return detourObstacle; } }
        internal Unit EnemyAhead { get; private set; }
        /// <summary>
        /// Flat distance to the current detour corner, or 0 when there is no detour.
        /// </summary>
        internal float CornerDistance
        {
            get
            {
                return corner == 0 ? 0f :
                    Flat((corner == 1 ? firstCorner : lastCorner) - body.position).magnitude;
            }
        }

        private Vector3 firstCorner, lastCorner;
        /// <summary>
        /// corner is 0 with no detour, 1 while heading to firstCorner, and 2 while heading to
        /// lastCorner. side is the chosen side, −1 or +1. failedSide is the side of an abandoned
        /// detour, which the next plan penalizes.
        /// </summary>
        private int corner, side, failedSide;
        private float detourUntil, probeAt, supportAt;
        private bool checkedClose;
        private Vector3 riseOrigin, riseHeading;
        private float nextRiseProbe, riseTerrainHeight;
        private float enemyAheadDistance;
        internal int Probes { get; private set; }
        internal int Detours { get; private set; }
        internal string SkillObstruction { get; private set; }

        internal AnguirusGroundGuide(AnguirusActor actor, float scale)
        {
            body = actor.Body;
            owner = actor.Owner;
            this.scale = scale;
            bodyShapes = actor.Colliders;
            // Layer-ignore checks use the layer of the first body collider, so the actor must
            // supply at least one collider.
            layer = bodyShapes[0].gameObject.layer;
            GroundHeight = body.position.y;
        }

        /// <summary>
        /// With retry, the side of an active detour becomes failedSide, so PlanDetour charges extra
        /// cost for that side; a plain reset forgets it. Setting probeAt to 0 makes the next
        /// Refresh probe at once.
        /// </summary>
        internal void ResetRoute(bool retry = false)
        {
            if (!retry) failedSide = 0;
            else if (corner != 0) failedSide = side;
            corner = 0; side = 0; detourObstacle = null;
            EnemyAhead = null;
            Blocked = false; Heading = Vector3.zero; probeAt = 0f;
            nextRiseProbe = 0f;
        }

        internal void Refresh(Vector3 goal, Unit target, Vector3 targetPoint,
            bool close, float horizon, float time, bool attackApproach = false)
        {
            // Switching between close and far approach bypasses the 0.14 s throttle, so the new
            // mode is probed right away.
            if (close != checkedClose) probeAt = 0f;
            if (time < probeAt) return;
            checkedClose = close;
            probeAt = time + .14f;
            RefreshSupport(time);
            Heading = Vector3.zero; Blocked = false;
            EnemyAhead = null; enemyAheadDistance = float.PositiveInfinity;
            // Heading and Blocked are cleared before these early exits, so with no target or no
            // ground the caller sees no heading and no block.
            if (!target || !Grounded) return;
            Vector3 towardTarget = Flat(targetPoint - body.position);
            if (towardTarget.sqrMagnitude < .0001f) return;
            // When close, only an obstacle on the direct line to the target matters. If there is
            // none, any detour is dropped and Heading stays zero.
            Collider targetLine = close ? BetweenTarget(target, targetPoint) : null;
            if (close && targetLine == null)
            {
                corner = 0; detourObstacle = null; return;
            }
            // A detour is abandoned when its obstacle is destroyed, disabled or inactive, or when
            // its deadline has passed.
            if (corner != 0 && (!detourObstacle || !detourObstacle.enabled ||
                !detourObstacle.gameObject.activeInHierarchy || time > detourUntil))
            {
                corner = 0; detourObstacle = null;
            }
            Vector3 toCorner;
            if (corner != 0)
            {
                toCorner = Flat((corner == 1 ? firstCorner : lastCorner) - body.position);
                // Reaching the first corner moves on to the last. Reaching the last ends the
                // detour, and the same call falls through to direct steering.
                if (toCorner.magnitude <= scale * CornerArrival)
                {
                    corner = corner == 1 ? 2 : 0; toCorner = Flat(lastCorner - body.position);
                    if (corner == 0) detourObstacle = null;
                }
                if (corner != 0)
                {
                    Collider ignored;
                    // The probe toward the corner is limited by both the horizon and the distance
                    // to the corner.
                    Blocked = !CanAdvance(toCorner.normalized,
                        Mathf.Min(horizon, toCorner.magnitude), out ignored);
                    if (!Blocked) Heading = toCorner.normalized;
                    return;
                }
            }
            // In an attack approach that is not yet close, the guide heads straight for goal, and
            // the sweeps ignore the target unit itself. Otherwise it heads for the target point.
            Vector3 forward = attackApproach && !close
                ? Flat(goal - body.position).normalized : towardTarget.normalized;
            float goalHorizon = Mathf.Min(horizon, Flat(goal - body.position).magnitude);
            if (!close)
            {
                // CanAdvance returns the nearest blocking collider through targetLine, and that
                // collider becomes the obstacle to detour around.
                if (CanAdvance(forward, goalHorizon, out targetLine, attackApproach ? target : null))
                {
                    Heading = forward; return;
                }
            }
            // If the path failed only for lack of floor, targetLine is null and the result is
            // Blocked. A successful detour clears EnemyAhead.
            if (targetLine != null && PlanDetour(targetLine, forward, goal, horizon, time))
            {
                EnemyAhead = null;
            }
            else Blocked = true;
        }

        /// <summary>
        /// Skips the body's own colliders, layers that physics ignores, and cursor helpers. When a
        /// cursor helper is active and still collides with the first body shape, collisions between
        /// every body shape and it are switched off, so physics matches what the probes ignore.
        /// </summary>
        private bool IgnoreProbeCollider(Collider collider)
        {
            if (collider.attachedRigidbody == body ||
                Physics.GetIgnoreLayerCollision(layer, collider.gameObject.layer)) return true;
            if (!AnguirusPlacement.CursorHelper(collider)) return false;
            if (collider.enabled && collider.gameObject.activeInHierarchy &&
                !Physics.GetIgnoreCollision(bodyShapes[0], collider))
            {
                for (int index = 0; index < bodyShapes.Length; ++index)
                    Physics.IgnoreCollision(bodyShapes[index], collider, true);
            }
            return true;
        }

        private Collider BetweenTarget(Unit target, Vector3 point)
        {
            Vector3 origin = body.position;
            // The ray origin is held between 0.16 and 3.8 scale above the ground. Example: scale
            // 1, ground 0 and a target point at y 5 give an origin at y 3.8.
            origin.y = Mathf.Clamp(point.y, GroundHeight + .16f * scale, GroundHeight + 3.8f * scale);
            Vector3 delta = point - origin;
            float distance = delta.magnitude;
            if (distance < .05f) return null;
            ++Probes;
            int count = Physics.RaycastNonAlloc(origin, delta / distance, hits, distance,
                PhysicalLayers, QueryTriggerInteraction.Ignore);
            Collider nearest = null;
            float boundary = distance;
            for (int index = 0; index < count; ++index)
            {
                RaycastHit hit = hits[index];
                Collider shape = hit.collider;
                if (IgnoreProbeCollider(shape)) continue;
                Unit unit = AnguirusCombat.ColliderOwner(shape);
                // The target itself, and any living enemy (which is recorded as EnemyAhead), are
                // not obstacles.
                if (unit == target || NoteEnemy(unit, hit.distance)) continue;
                // Near-flat surfaces (normal y above 0.78, slopes under about 39°) that sit less
                // than 0.45 scale above the ground count as walkable floor, not as obstacles.
                if (hit.normal.y > .78f && hit.point.y < GroundHeight + .45f * scale) continue;
                if (hit.distance < boundary) { boundary = hit.distance; nearest = shape; }
            }
            return nearest;
        }

        /// <summary>
        /// Projects the obstacle's world bounds onto the flat forward and right axes and tries a
        /// route on each side. Each route has a corner before the obstacle and one past it, offset
        /// by half the obstacle's size plus 5.95 scale of clearance. The cheaper side that passes
        /// the support and sweep checks wins.
        /// </summary>
        private bool PlanDetour(Collider obstacle, Vector3 forward, Vector3 goal,
            float horizon, float time)
        {
            Bounds bounds = obstacle.bounds;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 center = Flat(bounds.center - body.position) + body.position;
            // Half-size of an axis-aligned box along a flat direction. Example: extents x 2, z 1
            // and right (0.6, 0, 0.8) give 0.6 × 2 + 0.8 × 1 = 2.
            float halfRight = Mathf.Abs(right.x) * bounds.extents.x + Mathf.Abs(right.z) * bounds.extents.z;
            float halfForward = Mathf.Abs(forward.x) * bounds.extents.x + Mathf.Abs(forward.z) * bounds.extents.z;
            // Obstacles larger than 15 scale in half-width or half-depth are not detoured, and
            // Refresh reports Blocked.
            if (halfRight > 15f * scale || halfForward > 15f * scale) return false;
            float clearance = 5.95f * scale;
            float nearDistance = -halfForward - clearance;
            float farDistance = halfForward + clearance;
            float bestCost = float.PositiveInfinity;
            int bestSign = 0;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 entry = center + side * (halfRight + clearance) * right;
                Vector3 firstCorner = entry + forward * nearDistance;
                Vector3 second = entry + forward * farDistance;
                Collider ignored;
                // If the body is already past the first corner along forward, that corner slides
                // up to the body's position along forward, so the route never leads backward.
                firstCorner += forward * Mathf.Max(0f, Vector3.Dot(body.position - firstCorner, forward));
                Vector3 route = Flat(firstCorner - body.position);
                Vector3 routeForward = route.normalized;
                // Cost is the distance to the first corner plus the distance from the second
                // corner to goal. The side that failed last time pays one extra clearance.
                float cost = route.magnitude + Flat(second - goal).magnitude +
                    (failedSide == side ? clearance : 0f);
                if (cost >= bestCost || route.sqrMagnitude < .01f ||
                    !CanAdvance(routeForward, Mathf.Min(horizon, route.magnitude), out ignored) ||
                    !Supported(firstCorner, out ignored) || !Supported(second, out ignored))
                    continue;
                bestCost = cost;
                bestSign = side;
                // A side that passes every check overwrites the stored corners. The second side
                // only does so when it is cheaper, because of the cost test above.
                this.firstCorner = firstCorner;
                lastCorner = second;
                Heading = routeForward;
            }
            if (bestSign == 0) return false;
            side = bestSign;
            corner = 1;
            detourObstacle = obstacle;
            ++Detours;
            // The deadline is 35 s plus the route length divided by 0.375 scale per second.
            // Example: scale 2 and a route of 30 give 35 + 40 = 75 s.
            detourUntil = time + 35f +
                (Flat(firstCorner - body.position).magnitude + Flat(lastCorner - firstCorner).magnitude) /
                (scale * .375f);
            return true;
        }

        internal static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        /// <summary>
        /// Advancing first needs floor support at three points: one 1.78 scale plus distance ahead,
        /// and two more 1.4 scale to each side of it. Then two boxes are swept forward, a body box
        /// and a higher front box. Travel is passed by ref, so the second sweep can only report a
        /// nearer blocker.
        /// </summary>
        private bool CanAdvance(Vector3 forward, float distance, out Collider obstruction,
            Unit allowedTarget = null)
        {
            obstruction = null;
            // A near-zero direction fails with no obstruction, which Refresh then treats as
            // Blocked.
            if (forward.sqrMagnitude < .001f) return false;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 probe = body.position + forward * (1.78f * scale + distance);
            if (!Supported(probe, out walkableSlopes[0]) ||
                !Supported(probe + right * (1.4f * scale), out walkableSlopes[1]) ||
                !Supported(probe - right * (1.4f * scale), out walkableSlopes[2])) return false;
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);
            float travel = distance + .05f;
            Sweep(new Vector3(0f, 1.35f, .15f), new Vector3(1.67f, 1.19f, 1.53f),
                forward, rotation, ref travel, ref obstruction, allowedTarget);
            Sweep(new Vector3(0f, 1.66f, 2.76f), new Vector3(.55f, 1.49f, 1.42f),
                forward, rotation, ref travel, ref obstruction, allowedTarget);
            return !obstruction;
        }

        /// <summary>
        /// Casts one box scaled to the body and keeps the nearest hit that counts as a blocker,
        /// shrinking nearest as it goes.
        /// </summary>
        private void Sweep(Vector3 center, Vector3 extent, Vector3 direction, Quaternion rotation,
            ref float nearest, ref Collider blocker, Unit allowedTarget)
        {
            ++Probes;
            int count = Physics.BoxCastNonAlloc(body.position + rotation * (center * scale),
                extent * scale, direction, hits, rotation, nearest, PhysicalLayers,
                QueryTriggerInteraction.Ignore);
            for (int index = 0; index < count; ++index)
            {
                RaycastHit hit = hits[index];
                Collider shape = hit.collider;
                // Hits at or beyond the current nearest are skipped, because they cannot replace
                // the blocker.
                if (hit.distance >= nearest || IgnoreProbeCollider(shape)) continue;
                Unit unit = AnguirusCombat.ColliderOwner(shape);
                if (allowedTarget && unit == allowedTarget) continue;
                if (NoteEnemy(unit, hit.distance)) continue;
                // Scenery hit at a positive distance with an upward-facing normal (y above 0.72)
                // counts as a climbable slope.
                if (!unit && hit.distance > .001f && hit.normal.y > .72f) continue;
                if (shape == walkableSlopes[0] || shape == walkableSlopes[1] || shape == walkableSlopes[2])
                    continue;
                // A zero-distance hit means the box already overlaps the shape at its start.
                // Scenery overlapped like this is ignored when its top is less than 0.66 scale
                // above the body's position.
                if (!unit && hit.distance < .001f && shape.bounds.max.y <
                    body.position.y + .66f * scale) continue;
                nearest = hit.distance; blocker = shape;
            }
        }

        /// <summary>
        /// Returns true for a living enemy, so callers skip it as an obstacle. enemyAheadDistance
        /// is reset only in Refresh, so EnemyAhead is the nearest enemy across all probes of one
        /// refresh.
        /// </summary>
        private bool NoteEnemy(Unit unit, float distance)
        {
            if (!AnguirusCombat.LiveEnemy(owner, unit)) return false;
            if (distance < enemyAheadDistance) { enemyAheadDistance = distance; EnemyAhead = unit; }
            return true;
        }

        /// <summary>
        /// Support needs a floor whose normal y is at least 0.78 and whose height is within 0.88
        /// scale of GroundHeight.
        /// </summary>
        private bool Supported(Vector3 point, out Collider slope)
        {
            float support; Vector3 normal; Collider found;
            bool grounded = Floor(point, out support, out normal, out found) &&
                normal.y >= .78f && support >= GroundHeight - .88f * scale &&
                support <= GroundHeight + .88f * scale;
            // The floor collider is reported as a slope only when it is not essentially level
            // (normal y below 0.9998).
            slope = grounded && normal.y < .9998f ? found : null;
            return grounded;
        }

        /// <summary>
        /// Runs at most every 0.14 s. It probes below the center first, then 1.78 scale ahead along
        /// the body's forward. With no floor found, GroundHeight follows the body's own height.
        /// </summary>
        internal void RefreshSupport(float time)
        {
            if (time < supportAt) return;
            supportAt = time + .14f;
            float support; Vector3 normal; Collider found;
            Vector3 center = body.position;
            Vector3 foot = center + body.rotation * (Vector3.forward * (1.78f * scale));
            bool grounded = Floor(center, out support, out normal, out found) ||
                Floor(foot, out support, out normal, out found);
            Grounded = grounded && center.y - support < scale * CornerArrival;
            GroundHeight = grounded ? support : center.y;
        }

        /// <summary>
        /// Returns a height of at least position.y, raised toward the terrain just ahead of the paw
        /// when that is a small step up. The result is cached and probed again after 0.12 s, after
        /// the body moves more than 0.1 scale sideways, or after the heading turns by more than
        /// about 23°.
        /// </summary>
        internal float PermittedRise(Vector3 position, Vector3 paw, Vector3 heading, float time)
        {
            if (heading.sqrMagnitude < .04f) return position.y;
            Vector3 forward = heading.normalized;
            // A heading shorter than 0.2 skips the rise. In the test below, squared distance over
            // scale² × 0.01 means a move of more than 0.1 scale, and a dot below 0.92 means a turn
            // of more than about 23°.
            if (time >= nextRiseProbe || Flat(position - riseOrigin).sqrMagnitude > scale * scale * .01f ||
                Vector3.Dot(forward, riseHeading) < .92f)
            {
                nextRiseProbe = time + .12f;
                riseOrigin = position; riseHeading = forward; riseTerrainHeight = position.y;
                float currentTerrain, forwardTerrain; Vector3 normal; Collider ignored;
                // The rise needs floor under the paw and 0.4 scale ahead of it. The floor ahead
                // must be walkable and higher by more than 0.015 but no more than 0.28 scale, and
                // the paw's floor must be no more than 0.23 scale above position. Example: with
                // scale 1, position y 0 and floor ahead at 0.25, the rise is clamped to 0.23.
                if (Floor(paw, out currentTerrain, out normal, out ignored) &&
                    Floor(paw + forward * (.4f * scale), out forwardTerrain, out normal, out ignored) &&
                    normal.y >= .78f && forwardTerrain > currentTerrain + .015f &&
                    forwardTerrain - currentTerrain <= .28f * scale &&
                    currentTerrain <= position.y + .23f * scale)
                    riseTerrainHeight = Mathf.Clamp(forwardTerrain, position.y,
                        position.y + .23f * scale);
            }
            return Mathf.Max(position.y, riseTerrainHeight);
        }

        /// <summary>
        /// The end position needs floor at five points around it, and a box at the end must be free
        /// of scenery and same-team units. If the segment is long enough, a box cast from start to
        /// end must meet no such obstacle except floor-like faces.
        /// </summary>
        internal bool SpecialSegmentSafe(Vector3 from, Quaternion start, Vector3 to,
            Quaternion finish, bool rolling)
        {
            SkillObstruction = null;
            Vector3 travel = Flat(to - from);
            float distance = travel.magnitude;
            Vector3 forward = finish * Vector3.forward;
            Vector3 right = finish * Vector3.right;
            // Rolling allows less height difference (0.23 against 0.42 scale) and needs flatter
            // floor (normal y of at least 0.96 against 0.87). It also uses a larger box, set
            // below.
            float floorDistance = (rolling ? .23f : .42f) * scale;
            float slope = rolling ? .96f : .87f;
            if (!SkillFloor(to, floorDistance, slope) ||
                !SkillFloor(to + right * (1.15f * scale), floorDistance, slope) ||
                !SkillFloor(to - right * (1.15f * scale), floorDistance, slope) ||
                !SkillFloor(to + forward * (1.5f * scale), floorDistance, slope) ||
                !SkillFloor(to - forward * (1.3f * scale), floorDistance, slope))
            {
                SkillObstruction = "Unsupported ground";
                return false;
            }

            Vector3 footprint = new Vector3(0f, rolling ? 2.33f : 2.15f, -.66f) * scale;
            Vector3 extent = new Vector3(rolling ? 2.08f : 1.85f, rolling ? 2f : 1.81f, 4.48f) * scale;
            int count;
            while (true)
            {
                ++Probes;
                count = Physics.OverlapBoxNonAlloc(to + finish * footprint, extent,
                    skillObstacles, finish, PhysicalLayers, QueryTriggerInteraction.Ignore);
                // The buffer grows up to 384. If the query still fills it, the end position is
                // treated as blocked.
                if (count < skillObstacles.Length || skillObstacles.Length >= 384) break;
                Array.Resize(ref skillObstacles, skillObstacles.Length * 2);
            }
            // A buffer still full at its limit counts as blocked.
            bool blocked = count == skillObstacles.Length;
            for (int index = 0; index < count && !blocked; ++index)
                blocked = SkillObstacle(skillObstacles[index]);
            Array.Clear(skillObstacles, 0, count);
            if (blocked)
            {
                SkillObstruction = "Occupied end position"; return false;
            }
            // Moves shorter than 0.02 need no path cast.
            if (distance < .02f) return true;
            while (true)
            {
                ++Probes;
                count = Physics.BoxCastNonAlloc(from + start * footprint, extent, travel / distance,
                    skillHits, start, distance, PhysicalLayers, QueryTriggerInteraction.Ignore);
                if (count < skillHits.Length || skillHits.Length >= 512) break;
                Array.Resize(ref skillHits, skillHits.Length * 2);
            }
            // Even at 512 entries a full buffer may hide hits, so the move fails rather than being
            // accepted on partial results.
            if (count == skillHits.Length)
            {
                SkillObstruction = "Crowded physics query"; return false;
            }
            for (int index = 0; index < count; ++index)
            {
                RaycastHit hit = skillHits[index];
                // Hits whose normal y reaches the slope limit are floor, not obstacles.
                if (hit.normal.y >= slope || !SkillObstacle(hit.collider)) continue;
                SkillObstruction = "Obstacle in path"; return false;
            }
            return true;
        }

        /// <summary>
        /// Scenery and units on the owner's own team block special moves; enemy units do not.
        /// </summary>
        private bool SkillObstacle(Collider shape)
        {
            if (IgnoreProbeCollider(shape)) return false;
            Unit unit = AnguirusCombat.ColliderOwner(shape);
            return !unit || unit.Team == owner.Team;
        }

        private bool SkillFloor(Vector3 point, float height, float slope)
        {
            float support; Vector3 normal; Collider ignored;
            return Floor(point, out support, out normal, out ignored) &&
                normal.y >= slope && Mathf.Abs(support - point.y) <= height;
        }

        /// <summary>
        /// Finds the highest hit below a fixed start height that is not ignored and does not belong
        /// to a unit. It returns false when there is none.
        /// </summary>
        private bool Floor(Vector3 point, out float height, out Vector3 normal, out Collider support)
        {
            ++Probes;
            // The ray always starts 1.65 scale above the body's height, whatever point.y was, and
            // reaches 3.25 scale down, so it finds surfaces from 1.65 scale above the body to 1.6
            // scale below it.
            point.y = body.position.y + 1.65f * scale;
            int count = Physics.RaycastNonAlloc(point, Vector3.down, hits, 3.25f * scale,
                PhysicalLayers, QueryTriggerInteraction.Ignore);
            height = float.NegativeInfinity; normal = Vector3.up; support = null;
            for (int index = 0; index < count; ++index)
            {
                RaycastHit hit = hits[index];
                Collider shape = hit.collider;
                // Hits no higher than the best so far are skipped.
                if (hit.point.y <= height || IgnoreProbeCollider(shape) ||
                    shape.GetComponentInParent<Unit>()) continue;
                height = hit.point.y; normal = hit.normal; support = shape;
            }
            return !float.IsNegativeInfinity(height);
        }
    }
}
