/*
 * Runs an expanding ground ring that crushes enemy units as it passes under them. Starting at
 * radius zero, it grows by 5 times WobblerHeight per second up to 100 times WobblerHeight. On each
 * fixed step it damages enemies whose horizontal distance lies in the band swept since the last
 * step, once per unit, and only if they stand on the ground. Candidates come from WaveTargets, a
 * static cache that all waves share; it is built once per fixed step from the team system's unit
 * list, found through reflection in Bind, or else from a scene search. Grounded results are cached
 * for the same step. The static counters record how often each kind of work runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor
{
    public sealed class SeismicWave : MonoBehaviour
    {
        private const int Segments = 96;
        private static Material sharedMaterial;
        /// <summary>
        /// Unit circle computed once and scaled by the radius each step, so no trigonometry runs
        /// per frame.
        /// </summary>
        private static readonly Vector3[] circle = MakeCircle();
        public static int RosterBuilds { get; private set; }
        public static int SceneSearches { get; private set; }
        public static int GroundQueries { get; private set; }
        public static int RingUploads { get; private set; }

        private ShodaiCreature owner;
        private Team team;
        private readonly HashSet<Unit> hit = new HashSet<Unit>();
        private readonly Vector3[] positions = new Vector3[Segments];
        private float radius, speed, range;
        private LineRenderer ring;

        private struct TargetEntry
        {
            public Unit Unit;
            public Vector3 Position;
        }

        private static Vector3[] MakeCircle()
        {
            Vector3[] points = new Vector3[Segments];
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * 2 * Mathf.PI / Segments;
                points[i] = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            }
            return points;
        }

        public void Initialize(ShodaiCreature source)
        {
            owner = source;
            team = source.Unit.Team;
            speed = 5f * ShodaiPlugin.WobblerHeight;
            range = 100f * ShodaiPlugin.WobblerHeight;
            WaveTargets.Bind(source.Unit);

            ring = gameObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = false; ring.loop = true; ring.positionCount = Segments;
            ring.widthMultiplier = .2f;
            if (sharedMaterial == null)
            {
                sharedMaterial = new Material(Shader.Find("Sprites/Default"));
                sharedMaterial.name = "Kaiju shared seismic ring";
                sharedMaterial.hideFlags = HideFlags.DontSave;
            }
            ring.sharedMaterial = sharedMaterial;
            ring.startColor = ring.endColor = new Color(.68f, .53f, .33f, .65f);
        }

        private void FixedUpdate()
        {
            // A wave whose Initialize never ran has no owner and is destroyed on its first step.
            if (!ShodaiCreature.Battle || owner == null) { Destroy(gameObject); return; }

            float previous = radius;
            radius = Mathf.Min(range, radius + speed * Time.fixedDeltaTime);
            // Squared radii let the band test skip square roots. With WobblerHeight 1 and a 0.02
            // step, the radius grows 0.1 per step, so a step from 2.0 to 2.1 takes units at
            // distances 2.0 through 2.1.
            float innerSquared = previous * previous, outerSquared = radius * radius;
            Vector3 centre = transform.position;

            List<TargetEntry> targets = WaveTargets.Snapshot();
            for (int i = 0; i < targets.Count; i++)
            {
                TargetEntry entry = targets[i];
                Unit unit = entry.Unit;
                // Rechecked per wave because the snapshot may be built earlier in the same step
                // and units can die in between, and because the shared snapshot holds every team.
                if (unit == null || !unit.gameObject.activeInHierarchy || unit.Team == team || unit.dead || unit.data == null
                    || unit.data.Dead || unit.data.health <= 0f) continue;
                float dx = entry.Position.x - centre.x, dz = entry.Position.z - centre.z;
                float distanceSquared = dx * dx + dz * dz;
                // Both band edges are inclusive, so a unit exactly on a boundary falls in two
                // bands; the hit set keeps the damage to one.
                if (distanceSquared < innerSquared || distanceSquared > outerSquared || hit.Contains(unit)) continue;
                // Marked before the ground test, so a unit that is airborne when the band reaches
                // it is never damaged by this wave.
                hit.Add(unit);
                if (WaveTargets.IsGrounded(unit, entry.Position)) unit.data.healthHandler.TakeDamage(2000f, Vector3.up, owner.Unit, DamageType.Crush);
            }

            // Local-space points, so the ring follows the wave's transform; the whole array is
            // uploaded each step.
            for (int i = 0; i < Segments; i++) positions[i] = circle[i] * radius;
            ring.SetPositions(positions);
            RingUploads++;
            // Destroyed only after the final band at full range has been processed.
            if (radius >= range) Destroy(gameObject);
        }

        private static class WaveTargets
        {
            /// <summary>
            /// Read through reflection; if the field or its value is missing, Bind leaves the
            /// roster unchanged.
            /// </summary>
            private static readonly FieldInfo teamField = typeof(Unit).GetField("m_teamSystem", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly List<TargetEntry> targets = new List<TargetEntry>(256);
            private static readonly List<Collider> colliders = new List<Collider>(32);
            private static readonly Dictionary<Unit, bool> ground = new Dictionary<Unit, bool>();
            private static RaycastHit[] rayHits = new RaycastHit[32];
            /// <summary>
            /// NaN never equals a time, so the first call always builds the list.
            /// </summary>
            private static float tick = float.NaN;
            /// <summary>
            /// Static, so the most recent successful Bind sets the roster for every wave; a null
            /// here makes Snapshot fall back to a scene search.
            /// </summary>
            private static List<Unit> native;

            public static void Bind(Unit unit)
            {
                object teamSystem = teamField == null ? null : teamField.GetValue(unit);
                if (teamSystem == null) return;
                MethodInfo getAll = teamSystem.GetType().GetMethod("GetAllUnits");
                // Not a List<Unit> gives null here, which also leads to the scene search.
                if (getAll != null) native = getAll.Invoke(teamSystem, null) as List<Unit>;
            }

            public static List<TargetEntry> Snapshot()
            {
                // Keyed on the fixed time, so every wave in the same step reuses one list.
                if (tick == Time.fixedTime) return targets;
                tick = Time.fixedTime;
                targets.Clear();
                // Cleared together with the roster, so ground state is recomputed each step.
                ground.Clear();
                RosterBuilds++;
                if (native != null)
                {
                    for (int i = 0; i < native.Count; i++) Add(native[i]);
                }
                else
                {
                    SceneSearches++;
                    foreach (Unit unit in FindObjectsOfType<Unit>()) Add(unit);
                }
                return targets;
            }

            private static void Add(Unit unit)
            {
                // No team filter here, because the list is shared by waves of every team.
                if (unit == null || !unit.gameObject.activeInHierarchy || unit.dead || unit.data == null || unit.data.Dead
                    || unit.data.health <= 0f) return;
                targets.Add(new TargetEntry
                {
                    Unit = unit,
                    Position = unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position
                });
            }

            public static bool IsGrounded(Unit target, Vector3 root)
            {
                bool grounded;
                if (ground.TryGetValue(target, out grounded)) return grounded;
                GroundQueries++;

                float highest = float.MinValue;
                // The ray runs from 2 heights above the root down 5 heights, covering root+2H to
                // root-3H.
                Vector3 origin = root + Vector3.up * (ShodaiPlugin.TargetHeight * 2f);
                float distance = ShodaiPlugin.TargetHeight * 5f;
                int count;
                while (true)
                {
                    count = Physics.RaycastNonAlloc(origin, Vector3.down, rayHits, distance, -1, QueryTriggerInteraction.Ignore);
                    // A full buffer may have dropped hits, so it is doubled and the cast repeated:
                    // 32 hits grows the buffer to 64.
                    if (count < rayHits.Length) break;
                    Array.Resize(ref rayHits, rayHits.Length * 2);
                }
                for (int i = 0; i < count; i++)
                {
                    RaycastHit rayHit = rayHits[i];
                    Collider c = rayHit.collider;
                    // Skips the placement cursor, layers 23 and 24, and any unit, damagable or
                    // team-holder part, so that bodies never count as ground.
                    if (c.GetComponentInParent<PlacementCursor>() != null || c.gameObject.layer == 23 || c.gameObject.layer == 24
                        || c.GetComponentInParent<Unit>() != null || c.GetComponentInParent<Damagable>() != null
                        || c.GetComponentInParent<TeamHolder>() != null) continue;
                    if (rayHit.rigidbody != null && !rayHit.rigidbody.isKinematic) continue;
                    // Moving rigidbodies, slopes with normal y under .5, and surfaces more than
                    // one target height above the root are not ground.
                    if (rayHit.normal.y < .5f || rayHit.point.y > root.y + ShodaiPlugin.TargetHeight) continue;
                    highest = Mathf.Max(highest, rayHit.point.y);
                }

                grounded = false;
                // Grounded when the root is not more than .25 below the highest surface and some
                // solid collider's bottom is within .25 of it. With a surface at 10, a collider
                // bottom at 10.2 counts, but one at 10.3 does not.
                if (highest > float.MinValue && root.y >= highest - .25f)
                {
                    colliders.Clear();
                    // Fills the reused list with active colliders only.
                    target.GetComponentsInChildren(false, colliders);
                    for (int i = 0; i < colliders.Count; i++)
                    {
                        Collider c = colliders[i];
                        if (c == null || !c.enabled || c.isTrigger) continue;
                        if (Mathf.Abs(c.bounds.min.y - highest) <= .25f) { grounded = true; break; }
                    }
                }
                // Cached per unit for this step; later calls in the step reuse it whatever root
                // they pass.
                ground[target] = grounded;
                return grounded;
            }
        }
    }
}
