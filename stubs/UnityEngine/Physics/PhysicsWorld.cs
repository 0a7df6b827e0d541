// Stand-in for the Unity engine's physics: the physics scene (PhysX's part). It keeps the live colliders and
// bodies, answers the queries and runs the plain simulation step: forces, gravity, drag and velocities are
// integrated, bodies are pushed out of what they penetrate (no joints, no rotation from contacts), and the
// OnCollisionEnter/Stay/Exit messages are sent.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    internal static class PhysicsWorld
    {
        /// <summary>Identity of the component itself (destroyed objects compare equal under Unity-null).</summary>
        sealed class SameObject : IEqualityComparer<Collider>
        {
            public static readonly SameObject Instance = new SameObject();
            public bool Equals(Collider x, Collider y) => ReferenceEquals(x, y);
            public int GetHashCode(Collider c) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(c);
        }

        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly bool[] s_IgnoredLayers = new bool[32 * 32];
        static int s_NextSerial;

        /// <summary>Sync counter: a collider's world shape is current when its stamp equals this.</summary>
        internal static int s_Stamp = 1;

        /// <summary>Counter for the colliders' attached bodies (bodies added or removed, and once a step for
        /// reparented objects).</summary>
        internal static int s_BodyStamp = 1;

        /// <summary>The bodies' collider lists are those of this sync (set while Simulate runs).</summary>
        static int s_ListStamp;

        static PhysicsWorld() { EngineLoop.Resetting += Reset; }

        /// <summary>Makes sure EngineLoop.Reset also clears the physics scene.</summary>
        internal static void Hook() { }

        /// <summary>A fresh physics scene: no colliders, bodies or contacts, default settings.</summary>
        static void Reset()
        {
            foreach (var c in s_Colliders) c.m_Self = null;
            foreach (var b in s_Bodies) b.m_Self = null;
            s_Colliders.Clear();
            s_Bodies.Clear();
            Array.Clear(s_IgnoredLayers, 0, s_IgnoredLayers.Length);
            s_Pairs.Clear();
            s_WasTouching.Clear();
            s_WasTouchingKeys.Clear();
            Physics.ResetSettings();
            Sync();
        }

        // ---- Registry ----

        internal static void Add(Collider c)
        {
            if (ReferenceEquals(c.m_Self, c)) return;
            c.m_Self = c;
            c.m_Serial = ++s_NextSerial;
            c.m_Stamp = 0;
            c.m_Ignored = null;
            s_Colliders.Add(c);
        }

        internal static void Remove(Collider c)
        {
            if (!ReferenceEquals(c.m_Self, c)) return;
            c.m_Self = null;
            Object.RemoveRef(s_Colliders, c);
            if (c.m_Ignored != null)
            {
                foreach (var other in c.m_Ignored) other.m_Ignored?.Remove(c);
                c.m_Ignored = null;
            }
        }

        internal static void Add(Rigidbody b)
        {
            if (ReferenceEquals(b.m_Self, b)) return;
            b.m_Self = b;
            s_Bodies.Add(b);
            s_BodyStamp++;
        }

        internal static void Remove(Rigidbody b)
        {
            if (!ReferenceEquals(b.m_Self, b)) return;
            b.m_Self = null;
            Object.RemoveRef(s_Bodies, b);
            s_BodyStamp++;
        }

        /// <summary>Makes every world shape stale; they are brought up to date from the Transforms when next used.</summary>
        internal static void Sync()
        {
            s_Stamp++;
            if (s_Stamp == 0) s_Stamp = 1;
        }

        static void Prune()
        {
            s_Colliders.RemoveAll(c => c.m_Destroyed || !ReferenceEquals(c.m_Self, c));
            s_Bodies.RemoveAll(b => b.m_Destroyed || !ReferenceEquals(b.m_Self, b));
        }

        internal static Rigidbody FindBody(Transform t)
        {
            for (; t != null; t = t.m_Parent)
            {
                var components = t.m_GameObject.m_Components;
                for (int i = 0; i < components.Count; i++)
                    if (components[i] is Rigidbody rb && !rb.m_Destroyed) return rb;
            }
            return null;
        }

        /// <summary>The body was placed through its position or rotation: its colliders follow at once.</summary>
        internal static void BodyMoved(Rigidbody b)
        {
            // The body's colliders as of the last step (newer ones have no shape yet); before any step, all of them.
            if (b.m_Colliders.Count > 0)
                foreach (var c in b.m_Colliders) c.m_Stamp = 0;
            else
                foreach (var c in s_Colliders)
                    if (c.m_Body == b) c.m_Stamp = 0;
        }

        /// <summary>Centre of mass and inertia from the body's colliders (volume-weighted centre, box inertia), in the
        /// body's frame. Worked out when first needed and again each simulation step.</summary>
        internal static (Vector3 center, Vector3 inertia) AutoMassProperties(Rigidbody b)
        {
            bool stepLists = s_ListStamp == s_Stamp;
            if (b.m_AutoStamp == 0 || (stepLists && b.m_AutoStamp != s_Stamp))
            {
                b.m_AutoStamp = s_Stamp;
                var t = b.transform;
                var pos = t.position;
                var inv = Quaternion.Inverse(t.rotation);
                var sum = Vector3.zero;
                float volume = 0f;
                var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                var max = -min;
                foreach (var c in stepLists ? b.m_Colliders : s_Colliders)
                {
                    if (c.m_Destroyed || !c.Refresh() || c.m_Body != b || !c.enabled || c.isTrigger) continue;
                    if (!c.ComputeShape(out var s)) continue;
                    float v = Math.Max(s.Volume, 1e-9f);
                    sum += s.Center * v;
                    volume += v;
                    if (s.IsBox)
                        for (int i = 0; i < 8; i++) Grow(ref min, ref max, inv * (s.Corner(i) - pos));
                    else
                    {
                        var r = new Vector3(s.Radius, s.Radius, s.Radius);
                        var l0 = inv * (s.P0 - pos);
                        var l1 = inv * (s.P1 - pos);
                        Grow(ref min, ref max, l0 - r);
                        Grow(ref min, ref max, l0 + r);
                        Grow(ref min, ref max, l1 - r);
                        Grow(ref min, ref max, l1 + r);
                    }
                }
                // Every collider counts as its bounding box in this stub. A lone sphere collider
                // of radius r has a bounding box of side 2r, so it gets (4r² + 4r²) / 12 =
                // 2/3·m·r² on each axis. Unity (PhysX) gives such a sphere the solid-sphere value
                // of 2/5·m·r².
                if (volume > 0f)
                {
                    b.m_AutoCenter = inv * (sum / volume - pos);
                    var size = Vector3.Max(max - min, new Vector3(0.01f, 0.01f, 0.01f));
                    // Box inertia per unit mass: (b² + c²) / 12 on each axis.
                    b.m_AutoInertia = new Vector3(size.y * size.y + size.z * size.z, size.x * size.x + size.z * size.z,
                        size.x * size.x + size.y * size.y) / 12f;
                }
                else
                {
                    b.m_AutoCenter = Vector3.zero;
                    b.m_AutoInertia = Vector3.zero;
                }
            }
            var inertia = b.m_AutoInertia == Vector3.zero ? Vector3.one : b.m_AutoInertia * b.mass;
            return (b.m_AutoCenter, inertia);
        }

        static void Grow(ref Vector3 min, ref Vector3 max, Vector3 p)
        {
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }

        // ---- Collision filters ----

        internal static void IgnoreLayerCollision(int layer1, int layer2, bool ignore)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
                throw new ArgumentException("layer numbers must be between 0 and 31");
            s_IgnoredLayers[layer1 * 32 + layer2] = ignore;
            s_IgnoredLayers[layer2 * 32 + layer1] = ignore;
        }

        internal static bool LayersIgnored(int layer1, int layer2) =>
            layer1 >= 0 && layer1 < 32 && layer2 >= 0 && layer2 < 32 && s_IgnoredLayers[layer1 * 32 + layer2];

        internal static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (a == null || b == null)
            {
                Debug.LogError("Ignore collision failed. Both colliders need to be activated when calling this IgnoreCollision");
                return;
            }
            if (ignore)
            {
                (a.m_Ignored ?? (a.m_Ignored = new HashSet<Collider>(SameObject.Instance))).Add(b);
                (b.m_Ignored ?? (b.m_Ignored = new HashSet<Collider>(SameObject.Instance))).Add(a);
            }
            else
            {
                a.m_Ignored?.Remove(b);
                b.m_Ignored?.Remove(a);
            }
        }

        internal static bool Ignored(Collider a, Collider b) => a.m_Ignored != null && a.m_Ignored.Contains(b);

        // ---- Queries ----

        static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();
        static readonly List<RaycastHit> s_SweepHits = new List<RaycastHit>();
        static readonly List<Collider> s_Found = new List<Collider>();

        static bool HitsTriggers(QueryTriggerInteraction q) =>
            q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);

        /// <summary>Cheap filters first; brings the shape up to date.</summary>
        static bool Eligible(Collider c, int mask, bool triggers)
        {
            if (c.m_Destroyed || !c.enabled || (c.isTrigger && !triggers)) return false;
            var go = c.m_GameObject;
            if (go == null || ((1 << go.layer) & mask) == 0) return false;
            return c.Refresh();
        }

        [StructLayout(LayoutKind.Explicit)]
        struct FloatBits
        {
            [FieldOffset(0)] public float Float;
            [FieldOffset(0)] public int Int;
        }

        static long[] s_SortKeys = new long[64];
        static RaycastHit[] s_SortHits = new RaycastHit[64];

        /// <summary>Nearest first; equal distances in the order the colliders were made.</summary>
        static void SortByDistance(List<RaycastHit> hits)
        {
            int n = hits.Count;
            if (n < 2) return;
            if (s_SortKeys.Length < n)
            {
                s_SortKeys = new long[n * 2];
                s_SortHits = new RaycastHit[n * 2];
            }
            for (int i = 0; i < n; i++)
            {
                var h = hits[i];
                // A non-negative float's bits order as the float does.
                s_SortKeys[i] = ((long)new FloatBits { Float = Math.Max(h.distance, 0f) }.Int << 32) | (uint)h.collider.m_Serial;
                s_SortHits[i] = h;
            }
            Array.Sort(s_SortKeys, s_SortHits, 0, n);
            for (int i = 0; i < n; i++) hits[i] = s_SortHits[i];
            Array.Clear(s_SortHits, 0, n);
        }

        /// <summary>Slab test of a ray (unit dir) against an axis-aligned box.</summary>
        static bool RayHitsBounds(Vector3 origin, Vector3 dir, float maxDistance, Vector3 min, Vector3 max)
        {
            float t0 = 0f, t1 = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                float o = origin[i], d = dir[i];
                if (Math.Abs(d) < 1e-12f)
                {
                    if (o < min[i] || o > max[i]) return false;
                    continue;
                }
                float a = (min[i] - o) / d, b = (max[i] - o) / d;
                if (a > b) { float tmp = a; a = b; b = tmp; }
                if (a > t0) t0 = a;
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            return true;
        }

        /// <summary>Every collider the ray enters within maxDistance (rays starting inside a collider skip it), nearest first.</summary>
        internal static List<RaycastHit> Raycast(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            s_Hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance >= 0f)) return s_Hits;
            var dir = direction / len;
            bool triggers = HitsTriggers(q);
            foreach (var c in s_Colliders)
            {
                if (!Eligible(c, mask, triggers) || !RayHitsBounds(origin, dir, maxDistance, c.m_Shape.Min, c.m_Shape.Max)) continue;
                if (!c.m_GameObject.activeInHierarchy) continue;
                if (PhysicsGeometry.Raycast(c.m_Shape, origin, dir, maxDistance, out float d, out var n))
                    s_Hits.Add(new RaycastHit(c, origin + dir * d, n, d));
            }
            // This stub always returns hits nearest first, with ties broken by age. Unity's
            // RaycastAll gives its hits in no defined order, so callers there cannot rely on any
            // order.
            SortByDistance(s_Hits);
            return s_Hits;
        }

        /// <summary>Every collider the moving shape meets within maxDistance, nearest first. Colliders it overlaps at
        /// the start count with distance 0, the normal against the sweep and a zero point (as in Unity's *All forms)
        /// when startOverlaps, else are left out.</summary>
        internal static List<RaycastHit> Cast(in PhysicsShape shape, Vector3 direction, float maxDistance, int mask,
            QueryTriggerInteraction q, bool startOverlaps) =>
            Cast(shape, direction, maxDistance, mask, q, startOverlaps, null, null, s_Hits);

        static List<RaycastHit> Cast(in PhysicsShape shape, Vector3 direction, float maxDistance, int mask,
            QueryTriggerInteraction q, bool startOverlaps, Rigidbody exclude, Collider self, List<RaycastHit> hits)
        {
            hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || !(maxDistance >= 0f)) return hits;
            var dir = direction / len;
            bool triggers = HitsTriggers(q);
            var half = (shape.Max - shape.Min) * 0.5f;
            var from = (shape.Max + shape.Min) * 0.5f;
            foreach (var c in s_Colliders)
            {
                if (!Eligible(c, mask, triggers)) continue;
                if (exclude != null && c.m_Body == exclude) continue;
                if (self != null && Ignored(self, c)) continue;
                if (!RayHitsBounds(from, dir, maxDistance, c.m_Shape.Min - half, c.m_Shape.Max + half)) continue;
                if (!c.m_GameObject.activeInHierarchy) continue;
                if (PhysicsGeometry.Overlaps(shape, c.m_Shape))
                {
                    if (startOverlaps) hits.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
                    continue;
                }
                if (PhysicsGeometry.Cast(shape, dir, maxDistance, c.m_Shape, out float d, out var n, out var p))
                    hits.Add(new RaycastHit(c, p, n, d));
            }
            SortByDistance(hits);
            return hits;
        }

        /// <summary>Every collider overlapping the shape, in the order they were made.</summary>
        internal static List<Collider> Overlap(in PhysicsShape shape, int mask, QueryTriggerInteraction q)
        {
            s_Found.Clear();
            bool triggers = HitsTriggers(q);
            foreach (var c in s_Colliders)
            {
                if (!Eligible(c, mask, triggers) || !c.m_Shape.BoundsOverlap(shape.Min, shape.Max, 0f)) continue;
                if (!c.m_GameObject.activeInHierarchy) continue;
                if (PhysicsGeometry.Overlaps(shape, c.m_Shape)) s_Found.Add(c);
            }
            return s_Found;
        }

        internal static RaycastHit[] SweepTestAll(Rigidbody body, Vector3 direction, float maxDistance, QueryTriggerInteraction q)
        {
            var own = new List<Collider>();
            foreach (var c in s_Colliders)
                if (!c.m_Destroyed && c.enabled && !c.isTrigger && c.Refresh() && c.m_Body == body && c.m_GameObject.activeInHierarchy)
                    own.Add(c);
            var best = new Dictionary<Collider, RaycastHit>(SameObject.Instance);
            var order = new List<Collider>();
            foreach (var c in own)
            {
                int layer = c.m_GameObject.layer, mask = 0;
                for (int l = 0; l < 32; l++)
                    if (!LayersIgnored(layer, l)) mask |= 1 << l;
                foreach (var hit in Cast(c.m_Shape, direction, maxDistance, mask, q, true, body, c, s_SweepHits))
                {
                    if (!best.TryGetValue(hit.collider, out var known)) order.Add(hit.collider);
                    else if (known.distance <= hit.distance) continue;
                    best[hit.collider] = hit;
                }
            }
            var result = new List<RaycastHit>();
            foreach (var c in order) result.Add(best[c]);
            SortByDistance(result);
            return result.ToArray();
        }

        // ---- Simulation ----

        sealed class Pair
        {
            public Collider A, B;
            public Rigidbody BodyA, BodyB;
            public Vector3 Normal;
            public float Depth;
            public int First, Count;
            public Vector3 RelativeVelocity;
            public Vector3 Impulse;
            public float NormalImpulse;
            public Vector3 TangentImpulse;
            public long Key;
        }

        static readonly List<Pair> s_Pairs = new List<Pair>();
        static readonly List<Pair> s_PairPool = new List<Pair>();
        static readonly List<Pair> s_WasTouching = new List<Pair>();
        static readonly HashSet<long> s_TouchingKeys = new HashSet<long>();
        static readonly HashSet<long> s_WasTouchingKeys = new HashSet<long>();
        static readonly List<Vector3> s_Points = new List<Vector3>();
        static readonly List<Collider> s_Candidates = new List<Collider>();
        static readonly List<Rigidbody> s_Moved = new List<Rigidbody>();
        static readonly List<Rigidbody> s_Ordered = new List<Rigidbody>();
        static readonly List<Collider> s_Own = new List<Collider>();
        static readonly List<Collider> s_Fixed = new List<Collider>();
        static readonly List<(GameObject go, string message, Collision collision)> s_Sends = new List<(GameObject, string, Collision)>();

        /// <summary>One fixed step: integrate, write the Transforms, push bodies out of what they penetrate, send
        /// the collision messages.</summary>
        internal static void Simulate(float dt)
        {
            if (!(dt > 0f)) return;
            Prune();
            Sync();
            s_BodyStamp++;
            foreach (var b in s_Bodies)
            {
                b.m_Colliders.Clear();
                b.m_StepOffset = Vector3.zero;
                b.m_StepMoved = false;
            }
            foreach (var c in s_Colliders)
            {
                c.Refresh();
                if (c.m_Body != null) c.m_Body.m_Colliders.Add(c);
            }
            s_ListStamp = s_Stamp;

            // What fast bodies are swept against: the solid colliders of no body or of kinematic bodies.
            s_Fixed.Clear();
            foreach (var c in s_Colliders)
            {
                if (!c.m_HasShape || c.m_Destroyed || !c.enabled || c.isTrigger) continue;
                var body = c.m_Body;
                if (body != null && (body.IsDynamic || !body.detectCollisions)) continue;
                if (c.m_GameObject.activeInHierarchy) s_Fixed.Add(c);
            }

            s_Moved.Clear();
            foreach (var b in s_Bodies)
            {
                if (b.m_GameObject == null || !b.m_GameObject.activeInHierarchy) continue;
                Integrate(b, dt);
                if (b.m_StepMoved) s_Moved.Add(b);
            }
            WritePoses(s_Moved, false);

            FindContacts();
            Resolve(dt);
            s_Moved.Clear();
            foreach (var b in s_Bodies)
                if (b.m_StepOffset != Vector3.zero) s_Moved.Add(b);
            if (s_Moved.Count > 0) WritePoses(s_Moved, true);
            s_ListStamp = 0;
            SendMessages();
        }

        static Vector3 MaskPosition(Rigidbody b, Vector3 v)
        {
            var c = b.constraints;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            return v;
        }

        static Vector3 MaskRotation(Rigidbody b, Vector3 w)
        {
            var c = b.constraints;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
            return w;
        }

        static void ClearForces(Rigidbody b)
        {
            b.m_Force = b.m_Acceleration = b.m_Impulse = b.m_VelocityChange = Vector3.zero;
            b.m_Torque = b.m_AngularAcceleration = b.m_AngularImpulse = b.m_AngularVelocityChange = Vector3.zero;
        }

        static void Integrate(Rigidbody b, float dt)
        {
            var t = b.transform;
            var p = t.position;
            var q = t.rotation;
            bool moved = false;
            if (b.m_HasMoveRotation)
            {
                q = Quaternion.Normalize(b.m_MoveRotation);
                moved = true;
            }
            b.m_HasMoveRotation = false;
            if (b.isKinematic)
            {
                ClearForces(b);
                Finish(b, p, q, moved);
                return;
            }

            float mass = b.mass;
            var v = b.m_Velocity;
            var w = b.m_AngularVelocity;
            if (b.useGravity) v += Physics.gravity * dt;
            v += (b.m_Force / mass + b.m_Acceleration) * dt + b.m_Impulse / mass + b.m_VelocityChange;
            var frame = q * b.inertiaTensorRotation;
            w += InverseInertia(frame, b.inertiaTensor, b.m_Torque * dt + b.m_AngularImpulse)
                 + b.m_AngularAcceleration * dt + b.m_AngularVelocityChange;
            ClearForces(b);
            v *= Mathf.Clamp01(1f - b.drag * dt);
            w *= Mathf.Clamp01(1f - b.angularDrag * dt);
            if (w.magnitude > b.maxAngularVelocity) w = w.normalized * b.maxAngularVelocity;
            v = MaskPosition(b, v);
            w = MaskRotation(b, w);

            var com = p + q * b.centerOfMass;
            var step = v * dt;
            if (step != Vector3.zero) step = Continuous(b, step, ref v);
            b.m_Velocity = v;
            b.m_AngularVelocity = w;
            float speed = w.magnitude;
            if (speed > 1e-9f)
            {
                var turn = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, w / speed);
                q = Quaternion.Normalize(turn * q);
                p = com + turn * (p - com);
                moved = true;
            }
            if (step.sqrMagnitude > 0f)
            {
                p += step;
                moved = true;
            }
            Finish(b, p, q, moved);
        }

        static void Finish(Rigidbody b, Vector3 p, Quaternion q, bool moved)
        {
            b.m_StepPosition = p;
            b.m_StepRotation = q;
            b.m_StepMoved = moved;
        }

        /// <summary>Angular velocity change from an angular impulse: I⁻¹ in the principal frame.</summary>
        static Vector3 InverseInertia(Quaternion frame, Vector3 inertia, Vector3 impulse)
        {
            if (impulse == Vector3.zero) return Vector3.zero;
            var l = Quaternion.Inverse(frame) * impulse;
            l = new Vector3(inertia.x > 1e-12f ? l.x / inertia.x : 0f, inertia.y > 1e-12f ? l.y / inertia.y : 0f,
                inertia.z > 1e-12f ? l.z / inertia.z : 0f);
            return frame * l;
        }

        /// <summary>A body moving more than half its thinnest collider in one step is swept against static and
        /// kinematic colliders and stopped where it meets one, so it cannot pass through the ground.</summary>
        static Vector3 Continuous(Rigidbody b, Vector3 step, ref Vector3 v)
        {
            float thin = float.MaxValue;
            s_Own.Clear();
            foreach (var c in b.m_Colliders)
            {
                if (!c.m_HasShape || !c.enabled || c.isTrigger || c.m_Destroyed) continue;
                s_Own.Add(c);
                var s = c.m_Shape;
                thin = Math.Min(thin, s.IsBox ? Math.Min(s.Extents.x, Math.Min(s.Extents.y, s.Extents.z)) : s.Radius);
            }
            float travel = step.magnitude;
            // Nothing in this stub reads collisionDetectionMode, so every dynamic body that moves
            // far enough is swept. In Unity a body left on Discrete is not swept and can tunnel
            // through thin colliders.
            if (s_Own.Count == 0 || travel <= thin * 0.5f) return step;
            var dir = step / travel;
            float best = travel;
            var normal = Vector3.zero;
            foreach (var own in s_Own)
            {
                var shape = own.m_Shape;
                var half = (shape.Max - shape.Min) * 0.5f;
                var from = (shape.Max + shape.Min) * 0.5f;
                int layer = own.m_GameObject.layer;
                foreach (var c in s_Fixed)
                {
                    if (ReferenceEquals(c.m_Body, b) || c.m_Stamp != s_Stamp) continue;
                    if (!RayHitsBounds(from, dir, best, c.m_Shape.Min - half, c.m_Shape.Max + half)) continue;
                    if (LayersIgnored(layer, c.m_GameObject.layer) || Ignored(own, c)) continue;
                    // What it touches already is left to the contacts.
                    if (PhysicsGeometry.Contact(shape, c.m_Shape, own.contactOffset + c.contactOffset, out _, out _, null)) continue;
                    if (PhysicsGeometry.Cast(shape, dir, best, c.m_Shape, out float d, out var n, out _) && d < best)
                    {
                        best = d;
                        normal = n;
                    }
                }
            }
            if (best >= travel) return step;
            float into = Vector3.Dot(v, normal);
            if (into < 0f) v -= normal * into;
            return dir * Math.Max(0f, best - 0.005f);
        }

        /// <summary>Writes the bodies' new poses, parents before children (a child's pose is its own).</summary>
        static void WritePoses(List<Rigidbody> bodies, bool offsetsOnly)
        {
            if (offsetsOnly)
                foreach (var b in bodies)
                {
                    b.m_StepPosition = b.transform.position + b.m_StepOffset;
                    b.m_StepRotation = b.transform.rotation;
                }
            foreach (var b in bodies)
            {
                int d = 0;
                for (var t = b.transform.m_Parent; t != null; t = t.m_Parent) d++;
                b.m_StepDepth = d;
            }
            // Insertion sort by depth: stable, and the lists are short.
            s_Ordered.Clear();
            foreach (var b in bodies)
            {
                int j = s_Ordered.Count;
                s_Ordered.Add(b);
                while (j > 0 && s_Ordered[j - 1].m_StepDepth > b.m_StepDepth)
                {
                    s_Ordered[j] = s_Ordered[j - 1];
                    j--;
                }
                s_Ordered[j] = b;
            }
            foreach (var b in s_Ordered) b.transform.SetPositionAndRotation(b.m_StepPosition, b.m_StepRotation);
            // The moved bodies' own colliders follow at once (as in PhysX; colliders of other bodies below them
            // wait for the next sync).
            foreach (var b in bodies)
                foreach (var c in b.m_Colliders) c.m_Stamp = 0;
        }

        static void FindContacts()
        {
            foreach (var p in s_Pairs) s_PairPool.Add(p);
            s_Pairs.Clear();
            s_Points.Clear();
            s_Candidates.Clear();
            float widest = 0f;
            foreach (var c in s_Colliders)
            {
                if (c.m_Destroyed || !c.enabled || c.isTrigger || !c.Refresh()) continue;
                if (c.m_Body != null && !c.m_Body.detectCollisions) continue;
                if (!c.m_GameObject.activeInHierarchy) continue;
                s_Candidates.Add(c);
                widest = Math.Max(widest, c.contactOffset);
            }
            SortByMinX(s_Candidates);
            for (int i = 0; i < s_Candidates.Count; i++)
            {
                var a = s_Candidates[i];
                float reach = a.m_Shape.Max.x + 2f * widest;
                for (int j = i + 1; j < s_Candidates.Count && s_Candidates[j].m_Shape.Min.x <= reach; j++)
                {
                    var b = s_Candidates[j];
                    Rigidbody ba = a.m_Body, bb = b.m_Body;
                    if (ba == bb) continue;
                    if ((ba == null || !ba.IsDynamic) && (bb == null || !bb.IsDynamic)) continue;
                    float margin = a.contactOffset + b.contactOffset;
                    if (!a.m_Shape.BoundsOverlap(b.m_Shape.Min, b.m_Shape.Max, margin)) continue;
                    if (LayersIgnored(a.m_GameObject.layer, b.m_GameObject.layer) || Ignored(a, b)) continue;
                    // The older collider is side A, so the order of the pair does not depend on the sort.
                    if (a.m_Serial > b.m_Serial) { var tc = a; a = b; b = tc; var tb = ba; ba = bb; bb = tb; }
                    int first = s_Points.Count;
                    if (PhysicsGeometry.Contact(a.m_Shape, b.m_Shape, margin, out var normal, out float depth, s_Points))
                    {
                        var pair = NewPair();
                        pair.A = a; pair.B = b; pair.BodyA = ba; pair.BodyB = bb;
                        pair.Normal = normal; pair.Depth = depth;
                        pair.First = first; pair.Count = s_Points.Count - first;
                        pair.Impulse = Vector3.zero;
                        pair.Key = ((long)a.m_Serial << 32) | (uint)b.m_Serial;
                        s_Pairs.Add(pair);
                    }
                    else s_Points.RemoveRange(first, s_Points.Count - first);
                    a = s_Candidates[i];
                }
            }
        }

        static long[] s_CandidateKeys = new long[256];
        static Collider[] s_CandidateItems = new Collider[256];

        /// <summary>Sorts by the low x of the bounds, then by age.</summary>
        static void SortByMinX(List<Collider> list)
        {
            int n = list.Count;
            if (s_CandidateKeys.Length < n)
            {
                s_CandidateKeys = new long[n * 2];
                s_CandidateItems = new Collider[n * 2];
            }
            for (int i = 0; i < n; i++)
            {
                int bits = new FloatBits { Float = list[i].m_Shape.Min.x }.Int;
                // Negative floats order backwards as integers: flip their magnitude bits.
                bits ^= (bits >> 31) & 0x7FFFFFFF;
                s_CandidateKeys[i] = ((long)bits << 32) | (uint)list[i].m_Serial;
                s_CandidateItems[i] = list[i];
            }
            Array.Sort(s_CandidateKeys, s_CandidateItems, 0, n);
            for (int i = 0; i < n; i++) list[i] = s_CandidateItems[i];
            Array.Clear(s_CandidateItems, 0, n);
        }

        static Pair NewPair()
        {
            if (s_PairPool.Count == 0) return new Pair();
            var p = s_PairPool[s_PairPool.Count - 1];
            s_PairPool.RemoveAt(s_PairPool.Count - 1);
            return p;
        }

        static Vector3 LinearVelocity(Rigidbody b) => b == null ? Vector3.zero : b.IsDynamic ? b.m_Velocity : Vector3.zero;

        const int PositionPasses = 3, VelocityPasses = 6;

        /// <summary>Pushes dynamic bodies out along the contact normals (shared by inverse mass, at most
        /// maxDepenetrationVelocity × dt a step), then removes approaching velocity with Coulomb friction
        /// (sequential impulses over all pairs, a few passes so stacked bodies settle).</summary>
        static void Resolve(float dt)
        {
            foreach (var pair in s_Pairs)
            {
                var point = s_Points[pair.First];
                pair.RelativeVelocity = (pair.BodyB != null ? pair.BodyB.PointVelocity(point) : Vector3.zero)
                                        - (pair.BodyA != null ? pair.BodyA.PointVelocity(point) : Vector3.zero);
                pair.NormalImpulse = 0f;
                pair.TangentImpulse = Vector3.zero;
                pair.Impulse = Vector3.zero;
            }
            for (int pass = 0; pass < PositionPasses; pass++)
                foreach (var pair in s_Pairs)
                {
                    Rigidbody a = pair.BodyA, b = pair.BodyB;
                    bool dynA = a != null && a.IsDynamic, dynB = b != null && b.IsDynamic;
                    float invA = dynA ? 1f / a.mass : 0f, invB = dynB ? 1f / b.mass : 0f, inv = invA + invB;
                    if (inv <= 0f) continue;
                    var n = pair.Normal;
                    var offA = dynA ? a.m_StepOffset : Vector3.zero;
                    var offB = dynB ? b.m_StepOffset : Vector3.zero;
                    float remaining = pair.Depth - Vector3.Dot(offA - offB, n);
                    if (remaining <= 0f) continue;
                    if (dynA) a.m_StepOffset += MaskPosition(a, n * (remaining * invA / inv));
                    if (dynB) b.m_StepOffset -= MaskPosition(b, n * (remaining * invB / inv));
                }
            foreach (var b in s_Bodies)
            {
                float cap = b.maxDepenetrationVelocity * dt;
                if (b.m_StepOffset.magnitude > cap) b.m_StepOffset = b.m_StepOffset.normalized * cap;
            }
            // These passes only take away approaching speed, plus sliding speed through friction.
            // No bounciness is ever added back, so bodies stop at the contact. In Unity a bouncy
            // PhysicMaterial would make them rebound.
            for (int pass = 0; pass < VelocityPasses; pass++)
                foreach (var pair in s_Pairs)
                {
                    Rigidbody a = pair.BodyA, b = pair.BodyB;
                    bool dynA = a != null && a.IsDynamic, dynB = b != null && b.IsDynamic;
                    float invA = dynA ? 1f / a.mass : 0f, invB = dynB ? 1f / b.mass : 0f, inv = invA + invB;
                    if (inv <= 0f) continue;
                    var n = pair.Normal;
                    var relative = LinearVelocity(a) - LinearVelocity(b);
                    float approach = Vector3.Dot(relative, n);
                    // Accumulated normal impulse stays >= 0: a later pass may take back what an earlier one gave.
                    float total = Math.Max(pair.NormalImpulse - approach / inv, 0f);
                    float j = total - pair.NormalImpulse;
                    pair.NormalImpulse = total;
                    var change = n * j;
                    // Friction: the accumulated sliding impulse is held within friction × normal impulse.
                    var tangent = relative - n * approach;
                    var sliding = pair.TangentImpulse - tangent / inv;
                    float limit = PhysicMaterial.CombinedFriction(pair.A.sharedMaterial, pair.B.sharedMaterial) * total;
                    if (sliding.magnitude > limit) sliding = sliding.normalized * limit;
                    change += sliding - pair.TangentImpulse;
                    pair.TangentImpulse = sliding;
                    if (change == Vector3.zero) continue;
                    if (dynA) a.m_Velocity += MaskPosition(a, change * invA);
                    if (dynB) b.m_Velocity -= MaskPosition(b, change * invB);
                    pair.Impulse += change;
                }
        }

        static GameObject Receiver(Collider c, Rigidbody body) => body != null && !body.m_Destroyed ? body.m_GameObject : c.m_GameObject;

        /// <summary>
        /// Only OnCollisionEnter, OnCollisionStay and OnCollisionExit are built here, and
        /// FindContacts passes over triggers. Unity also sends OnTriggerEnter, OnTriggerStay and
        /// OnTriggerExit, and no part of Simulate sends those.
        /// </summary>
        static void SendMessages()
        {
            var previousKeys = s_WasTouchingKeys;
            var previous = s_WasTouching;
            s_TouchingKeys.Clear();
            var now = s_Pairs;
            foreach (var pair in now) s_TouchingKeys.Add(pair.Key);
            // The messages may run any code, so they go out after the step's bookkeeping.
            var sends = s_Sends;
            sends.Clear();
            foreach (var pair in now)
            {
                string message = previousKeys.Contains(pair.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                var toA = new ContactPoint[pair.Count];
                var toB = new ContactPoint[pair.Count];
                for (int i = 0; i < pair.Count; i++)
                {
                    var p = s_Points[pair.First + i];
                    toA[i] = new ContactPoint(p, pair.Normal, pair.A, pair.B, -pair.Depth);
                    toB[i] = new ContactPoint(p, -pair.Normal, pair.B, pair.A, -pair.Depth);
                }
                sends.Add((Receiver(pair.A, pair.BodyA), message, new Collision(pair.B, pair.BodyB, pair.RelativeVelocity, pair.Impulse, toA)));
                sends.Add((Receiver(pair.B, pair.BodyB), message, new Collision(pair.A, pair.BodyA, -pair.RelativeVelocity, -pair.Impulse, toB)));
            }
            foreach (var pair in previous)
            {
                if (s_TouchingKeys.Contains(pair.Key)) continue;
                var relative = LinearVelocity(pair.BodyB) - LinearVelocity(pair.BodyA);
                if (!pair.A.m_Destroyed)
                    sends.Add((Receiver(pair.A, pair.BodyA), "OnCollisionExit", new Collision(pair.B, pair.BodyB, relative, Vector3.zero, null)));
                if (!pair.B.m_Destroyed)
                    sends.Add((Receiver(pair.B, pair.BodyB), "OnCollisionExit", new Collision(pair.A, pair.BodyA, -relative, Vector3.zero, null)));
            }
            // Keep this step's pairs for the next one (as copies: s_Pairs goes back to the pool).
            s_PairPool.AddRange(previous);
            previous.Clear();
            previousKeys.Clear();
            foreach (var pair in now)
            {
                var kept = NewPair();
                kept.A = pair.A; kept.B = pair.B; kept.BodyA = pair.BodyA; kept.BodyB = pair.BodyB; kept.Key = pair.Key;
                previous.Add(kept);
                previousKeys.Add(pair.Key);
            }
            var batch = sends.ToArray();
            sends.Clear();
            foreach (var (go, message, collision) in batch)
                Activation.SendMessageToBehaviours(go, message, collision);
        }
    }
}
