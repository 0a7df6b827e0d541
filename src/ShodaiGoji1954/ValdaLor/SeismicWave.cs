/*
 * Grows a ground shockwave ring outward from its transform and deals 2000 energy damage once to
 * each enemy unit the ring's edge passes while that unit stands on ground. Initialize must run
 * first: it sets team, speed and range from ShodaiPlugin.WobblerHeight, binds the shared roster
 * and builds the LineRenderer. Each FixedUpdate grows the radius, takes the per-step snapshot from
 * WaveTargets, tests the enemies inside the band swept this step, and redraws the ring from a
 * precomputed unit circle. All waves share the snapshot, the ground cache and the material, and
 * the static counters tally rosters, scene searches, ground queries and ring uploads.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;

namespace ShodaiGoji1954.ValdaLor
{
    public sealed class SeismicWave : MonoBehaviour
    {
        private const int Segments = 96;
        /// <summary>
        /// Unit-radius points built once and scaled by the current radius each step, so no
        /// trigonometry runs per frame.
        /// </summary>
        private static readonly Vector3[] circle = MakeCircle();
        /// <summary>
        /// Created by the first wave that initializes and reused by every later wave; it is not
        /// destroyed here.
        /// </summary>
        private static Material sharedMaterial;

        public static int RosterBuilds { get; private set; }
        public static int SceneSearches { get; private set; }
        public static int GroundQueries { get; private set; }
        public static int RingUploads { get; private set; }

        private static Vector3[] MakeCircle()
        {
            Vector3[] points = new Vector3[Segments];
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * 2f * Mathf.PI / Segments;
                points[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            }
            return points;
        }

        private ShodaiCreature owner;
        private Team team;
        private float radius, speed, range;
        /// <summary>
        /// Each unit is tested at most once per wave, even when the band edges of consecutive steps
        /// touch.
        /// </summary>
        private readonly HashSet<Unit> hit = new HashSet<Unit>();
        private readonly Vector3[] positions = new Vector3[Segments];
        private LineRenderer ring;

        public void Initialize(ShodaiCreature source)
        {
            owner = source;
            team = source.Unit.Team;
            speed = 5f * ShodaiPlugin.WobblerHeight;
            range = 100f * ShodaiPlugin.WobblerHeight;
            // Bind overwrites the static roster source, so the most recent binding serves every
            // wave.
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
            // The wave removes itself when the battle ends or its owner is gone.
            if (!ShodaiCreature.Battle || owner == null) { Destroy(gameObject); return; }
            float previous = radius;
            // Example with WobblerHeight 1 and fixedDeltaTime 0.02: the radius grows 0.1 per step
            // and reaches the range of 100 after 1000 steps, about 20 seconds.
            radius = Mathf.Min(range, radius + speed * Time.fixedDeltaTime);
            // Squared distances avoid a square root; the band runs from last step's radius to this
            // step's radius, inclusive at both ends.
            float innerSquared = previous * previous, outerSquared = radius * radius;
            Vector3 center = transform.position;
            List<TargetEntry> targets = WaveTargets.Snapshot();
            for (int i = 0; i < targets.Count; i++)
            {
                TargetEntry target = targets[i];
                Unit foe = target.Unit;
                // Liveness is checked again because the snapshot may have been built earlier this
                // step, before another wave's damage killed a unit.
                if (foe == null || !foe.gameObject.activeInHierarchy || foe.Team == team || foe.dead ||
                    foe.data == null || foe.data.Dead || foe.data.health <= 0f) continue;
                float dx = target.Position.x - center.x, dz = target.Position.z - center.z;
                float horizontal = dx * dx + dz * dz;
                if (horizontal < innerSquared || horizontal > outerSquared || hit.Contains(foe)) continue;
                // A unit is marked as hit even when it is airborne, so it cannot be damaged later
                // by this wave.
                hit.Add(foe);
                if (WaveTargets.IsGrounded(foe, target.Position))
                    foe.data.healthHandler.TakeDamage(2000f, Vector3.up, owner.Unit, DamageType.Energy);
            }
            // Points are local because useWorldSpace is off, so the ring stays centred on the
            // transform.
            for (int i = 0; i < Segments; i++) positions[i] = circle[i] * radius;
            ring.SetPositions(positions);
            RingUploads++;
            // The last step, clamped to the range, still tests its band before the wave is
            // destroyed.
            if (radius >= range) Destroy(gameObject);
        }

        /// <summary>
        /// Holds one roster and one grounded cache per physics step, shared by every wave.
        /// </summary>
        private static class WaveTargets
        {
            /// <summary>
            /// Reads a private field by reflection; if the field or the value is missing, Bind
            /// leaves the roster source unchanged.
            /// </summary>
            private static readonly FieldInfo teamField = typeof(Unit).GetField("m_teamSystem",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            private static readonly List<TargetEntry> targets = new List<TargetEntry>(256);
            private static readonly List<Collider> colliders = new List<Collider>(32);
            private static readonly Dictionary<Unit, bool> ground = new Dictionary<Unit, bool>();
            /// <summary>
            /// When this list is null, Snapshot falls back to a scene-wide search.
            /// </summary>
            private static List<Unit> native;
            private static RaycastHit[] rayHits = new RaycastHit[32];
            /// <summary>
            /// NaN never equals fixedTime, so the first call always builds a roster.
            /// </summary>
            private static float tick = float.NaN;

            public static void Bind(Unit unit)
            {
                object teamSystem = teamField != null ? teamField.GetValue(unit) : null;
                if (teamSystem == null) return;
                MethodInfo method = teamSystem.GetType().GetMethod("GetAllUnits");
                if (method != null) native = method.Invoke(teamSystem, null) as List<Unit>;
            }

            public static List<TargetEntry> Snapshot()
            {
                // Later calls in the same physics step reuse the list already built.
                if (tick == Time.fixedTime) return targets;
                tick = Time.fixedTime;
                // Grounded results are cleared together with the roster, so the cache lasts only
                // one step.
                targets.Clear(); ground.Clear(); RosterBuilds++;
                if (native != null)
                {
                    for (int i = 0; i < native.Count; i++) Add(native[i]);
                }
                else
                {
                    SceneSearches++;
                    foreach (Unit unit in Object.FindObjectsOfType<Unit>()) Add(unit);
                }
                return targets;
            }

            private static void Add(Unit unit)
            {
                // Dead or inactive units are left out; each position is copied at snapshot time.
                if (unit == null || !unit.gameObject.activeInHierarchy || unit.dead ||
                    unit.data == null || unit.data.Dead || unit.data.health <= 0f) return;
                targets.Add(new TargetEntry {
                    Unit = unit,
                    Position = unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position
                });
            }

            /// <summary>
            /// The ray starts 2×TargetHeight above the root and reaches 3×TargetHeight below it;
            /// hits more than TargetHeight above the root are ignored.
            /// </summary>
            public static bool IsGrounded(Unit target, Vector3 root)
            {
                bool cached;
                if (ground.TryGetValue(target, out cached)) return cached;
                GroundQueries++;
                float ceiling = root.y + ShodaiPlugin.TargetHeight;
                float groundHeight = float.MinValue;
                int count;
                Vector3 origin = root + Vector3.up * (ShodaiPlugin.TargetHeight * 2f);
                // A full buffer may mean hits were cut off, so the buffer doubles and the ray is
                // cast again; the larger buffer is kept for later calls.
                do
                {
                    count = Physics.RaycastNonAlloc(origin, Vector3.down, rayHits,
                        ShodaiPlugin.TargetHeight * 5f, ~0, QueryTriggerInteraction.Ignore);
                    if (count < rayHits.Length) break;
                    System.Array.Resize(ref rayHits, rayHits.Length * 2);
                } while (true);
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = rayHits[i];
                    Collider collider = hit.collider;
                    // Only static or kinematic geometry counts: cursors, layers 23 and 24, units,
                    // damageable and team objects, and moving rigidbodies are skipped.
                    if (collider.GetComponentInParent<PlacementCursor>()) continue;
                    int layerId = collider.gameObject.layer;
                    if (layerId == 23 || layerId == 24 || collider.GetComponentInParent<Unit>() ||
                        collider.GetComponentInParent<Damagable>() || collider.GetComponentInParent<TeamHolder>()) continue;
                    if (hit.rigidbody && !hit.rigidbody.isKinematic) continue;
                    // A normal.y below 0.5 is a slope steeper than 60 degrees, which does not
                    // count as ground.
                    if (hit.normal.y < .5f || hit.point.y > ceiling) continue;
                    groundHeight = Mathf.Max(groundHeight, hit.point.y);
                }
                bool grounded = false;
                // Example with ground at 3.0: a collider bottom at 3.2 counts as grounded, one at
                // 3.3 does not.
                if (groundHeight > float.MinValue && root.y >= groundHeight - .25f)
                {
                    colliders.Clear();
                    // Fills the reused list with colliders on active objects only.
                    target.GetComponentsInChildren(false, colliders);
                    for (int i = 0; i < colliders.Count; i++)
                    {
                        Collider part = colliders[i];
                        if (part == null || !part.enabled || part.isTrigger) continue;
                        if (Mathf.Abs(part.bounds.min.y - groundHeight) <= .25f) { grounded = true; break; }
                    }
                }
                ground[target] = grounded;
                return grounded;
            }
        }

        /// <summary>
        /// A roster record: the unit and its position when the snapshot was taken.
        /// </summary>
        private struct TargetEntry
        {
            public Unit Unit;
            public Vector3 Position;
        }
    }
}
