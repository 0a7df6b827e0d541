// Stand-in for the Unity engine's physics: the world-space collision shapes behind the colliders and their
// geometry (closest points, overlap and contact tests, ray and shape casts).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A collider in world space: an oriented box, or a "round" shape, the set of points within Radius of the
    /// segment P0-P1 (a sphere has P0 == P1, a capsule does not).
    /// </summary>
    internal struct PhysicsShape
    {
        public bool IsBox;
        public Vector3 Center;
        public Vector3 AxisX, AxisY, AxisZ;
        public Vector3 Extents;
        public Vector3 P0, P1;
        public float Radius;
        public Vector3 Min, Max;

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 extents)
        {
            var s = new PhysicsShape
            {
                IsBox = true,
                Center = center,
                AxisX = rotation * Vector3.right,
                AxisY = rotation * Vector3.up,
                AxisZ = rotation * Vector3.forward,
                Extents = new Vector3(Math.Abs(extents.x), Math.Abs(extents.y), Math.Abs(extents.z)),
            };
            s.P0 = s.P1 = center;
            s.UpdateBounds();
            return s;
        }

        public static PhysicsShape Round(Vector3 p0, Vector3 p1, float radius)
        {
            var s = new PhysicsShape { IsBox = false, P0 = p0, P1 = p1, Radius = Math.Abs(radius), Center = (p0 + p1) * 0.5f };
            s.AxisX = Vector3.right; s.AxisY = Vector3.up; s.AxisZ = Vector3.forward;
            s.UpdateBounds();
            return s;
        }

        void UpdateBounds()
        {
            if (IsBox)
            {
                var r = new Vector3(
                    Math.Abs(AxisX.x) * Extents.x + Math.Abs(AxisY.x) * Extents.y + Math.Abs(AxisZ.x) * Extents.z,
                    Math.Abs(AxisX.y) * Extents.x + Math.Abs(AxisY.y) * Extents.y + Math.Abs(AxisZ.y) * Extents.z,
                    Math.Abs(AxisX.z) * Extents.x + Math.Abs(AxisY.z) * Extents.y + Math.Abs(AxisZ.z) * Extents.z);
                Min = Center - r; Max = Center + r;
            }
            else
            {
                var r = new Vector3(Radius, Radius, Radius);
                Min = Vector3.Min(P0, P1) - r; Max = Vector3.Max(P0, P1) + r;
            }
        }

        public bool IsSphere => !IsBox && (P1 - P0).sqrMagnitude < 1e-12f;

        public Vector3 Axis(int i) => i == 0 ? AxisX : i == 1 ? AxisY : AxisZ;

        public PhysicsShape Moved(Vector3 offset)
        {
            var s = this;
            s.Center += offset; s.P0 += offset; s.P1 += offset; s.Min += offset; s.Max += offset;
            return s;
        }

        public bool BoundsOverlap(Vector3 min, Vector3 max, float margin) =>
            Min.x <= max.x + margin && Max.x >= min.x - margin &&
            Min.y <= max.y + margin && Max.y >= min.y - margin &&
            Min.z <= max.z + margin && Max.z >= min.z - margin;

        public Bounds WorldBounds => new Bounds((Min + Max) * 0.5f, Max - Min);

        public float Volume => IsBox
            ? 8f * Extents.x * Extents.y * Extents.z
            : Mathf.PI * Radius * Radius * ((P1 - P0).magnitude + 4f / 3f * Radius);

        /// <summary>Box coordinates of a world point (along the box axes, from its centre).</summary>
        public Vector3 ToLocal(Vector3 p)
        {
            var d = p - Center;
            return new Vector3(Vector3.Dot(d, AxisX), Vector3.Dot(d, AxisY), Vector3.Dot(d, AxisZ));
        }

        public Vector3 ToWorld(Vector3 l) => Center + AxisX * l.x + AxisY * l.y + AxisZ * l.z;

        /// <summary>The point of the shape farthest along dir.</summary>
        public Vector3 Support(Vector3 dir)
        {
            if (IsBox)
                return Center + AxisX * (Vector3.Dot(dir, AxisX) >= 0f ? Extents.x : -Extents.x)
                              + AxisY * (Vector3.Dot(dir, AxisY) >= 0f ? Extents.y : -Extents.y)
                              + AxisZ * (Vector3.Dot(dir, AxisZ) >= 0f ? Extents.z : -Extents.z);
            var core = Vector3.Dot(P1 - P0, dir) > 0f ? P1 : P0;
            float m = dir.magnitude;
            return m > 1e-12f ? core + dir * (Radius / m) : core;
        }

        /// <summary>The point of the shape nearest to p (p itself when p is inside).</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox)
            {
                var l = ToLocal(p);
                var c = new Vector3(Mathf.Clamp(l.x, -Extents.x, Extents.x), Mathf.Clamp(l.y, -Extents.y, Extents.y),
                    Mathf.Clamp(l.z, -Extents.z, Extents.z));
                return (c - l).sqrMagnitude < 1e-14f ? p : ToWorld(c);
            }
            var q = PhysicsGeometry.ClosestOnSegment(P0, P1, p);
            var d = p - q;
            float dist = d.magnitude;
            return dist <= Radius ? p : q + d * (Radius / dist);
        }

        public Vector3 Corner(int i) => Center + AxisX * ((i & 1) != 0 ? Extents.x : -Extents.x)
                                                 + AxisY * ((i & 2) != 0 ? Extents.y : -Extents.y)
                                                 + AxisZ * ((i & 4) != 0 ? Extents.z : -Extents.z);
    }

    internal static class PhysicsGeometry
    {
        const float Parallel = 1e-9f;

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// <summary>Closest points between the segments p1-q1 and p2-q2.</summary>
        public static void ClosestSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r);
            float s, t;
            if (a < 1e-12f && e < 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a < 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        /// <summary>Signed distance from p to a box (negative inside) and the outward direction there.</summary>
        public static float BoxDistance(in PhysicsShape box, Vector3 p, out Vector3 normal)
        {
            var l = box.ToLocal(p);
            var e = box.Extents;
            float qx = Math.Abs(l.x) - e.x, qy = Math.Abs(l.y) - e.y, qz = Math.Abs(l.z) - e.z;
            if (qx > 0f || qy > 0f || qz > 0f)
            {
                var o = new Vector3(qx > 0f ? Math.Sign(l.x) * qx : 0f, qy > 0f ? Math.Sign(l.y) * qy : 0f, qz > 0f ? Math.Sign(l.z) * qz : 0f);
                float d = o.magnitude;
                normal = (box.AxisX * o.x + box.AxisY * o.y + box.AxisZ * o.z) / d;
                return d;
            }
            if (qx >= qy && qx >= qz) { normal = box.AxisX * (l.x >= 0f ? 1f : -1f); return qx; }
            if (qy >= qz) { normal = box.AxisY * (l.y >= 0f ? 1f : -1f); return qy; }
            normal = box.AxisZ * (l.z >= 0f ? 1f : -1f);
            return qz;
        }

        /// <summary>The point of the segment a-b with the least signed distance to the box (golden-section search:
        /// the signed distance to a convex set is convex along a line).</summary>
        public static float SegmentBox(in PhysicsShape box, Vector3 a, Vector3 b, out Vector3 point, out Vector3 normal)
        {
            if ((b - a).sqrMagnitude < 1e-12f) { point = a; return BoxDistance(box, a, out normal); }
            // Both ends beyond the same face and within its rectangle: the distance is that to the face's plane,
            // linear along the segment, so the nearer end is the answer.
            var la = box.ToLocal(a);
            var lb = box.ToLocal(b);
            for (int k = 0; k < 3; k++)
            {
                float ek = box.Extents[k];
                if (!((la[k] > ek && lb[k] > ek) || (la[k] < -ek && lb[k] < -ek))) continue;
                int i = (k + 1) % 3, j = (k + 2) % 3;
                if (Math.Abs(la[i]) > box.Extents[i] || Math.Abs(lb[i]) > box.Extents[i] ||
                    Math.Abs(la[j]) > box.Extents[j] || Math.Abs(lb[j]) > box.Extents[j]) break;
                point = Math.Abs(la[k]) <= Math.Abs(lb[k]) ? a : b;
                return BoxDistance(box, point, out normal);
            }
            const float g = 0.618034f;
            float lo = 0f, hi = 1f;
            float x1 = hi - g, x2 = lo + g;
            float f1 = BoxDistance(box, a + (b - a) * x1, out _), f2 = BoxDistance(box, a + (b - a) * x2, out _);
            for (int i = 0; i < 24; i++)
            {
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = BoxDistance(box, a + (b - a) * x1, out _); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = BoxDistance(box, a + (b - a) * x2, out _); }
            }
            float t = (lo + hi) * 0.5f;
            point = a + (b - a) * t;
            float best = BoxDistance(box, point, out normal);
            float fa = BoxDistance(box, a, out var na), fb = BoxDistance(box, b, out var nb);
            if (fa < best) { best = fa; point = a; normal = na; }
            if (fb < best) { best = fb; point = b; normal = nb; }
            return best;
        }

        /// <summary>
        /// Contact between two shapes: the normal points from b toward a, depth is the penetration (negative: the
        /// gap). True when depth >= -margin. Contact points (on or between the surfaces) go to points when given.
        /// </summary>
        public static bool Contact(in PhysicsShape a, in PhysicsShape b, float margin, out Vector3 normal, out float depth, List<Vector3> points)
        {
            if (!a.IsBox && !b.IsBox)
            {
                ClosestSegmentSegment(a.P0, a.P1, b.P0, b.P1, out var ca, out var cb);
                var d = ca - cb;
                float dist = d.magnitude;
                depth = a.Radius + b.Radius - dist;
                normal = dist > 1e-6f ? d / dist : Vector3.up;
                if (depth < -margin) return false;
                points?.Add((ca - normal * a.Radius + cb + normal * b.Radius) * 0.5f);
                return true;
            }
            if (!a.IsBox) return RoundBox(a, b, margin, out normal, out depth, points);
            if (!b.IsBox)
            {
                bool hit = RoundBox(b, a, margin, out normal, out depth, points);
                normal = -normal;
                return hit;
            }
            return BoxBox(a, b, margin, out normal, out depth, points);
        }

        static bool RoundBox(in PhysicsShape round, in PhysicsShape box, float margin, out Vector3 normal, out float depth, List<Vector3> points)
        {
            // The distance to a box changes by at most the distance moved, so the middle of the segment bounds
            // the whole segment from below: far apart shapes need no search.
            float reach = (round.P1 - round.P0).magnitude * 0.5f;
            float bound = BoxDistance(box, round.Center, out normal) - reach;
            if (bound - round.Radius > margin)
            {
                depth = round.Radius - bound;
                return false;
            }
            float s = SegmentBox(box, round.P0, round.P1, out var q, out normal);
            depth = round.Radius - s;
            if (depth < -margin) return false;
            if (points != null)
            {
                int first = points.Count;
                AddRoundPoint(box, round.Radius, q, margin, points, first);
                if (!round.IsSphere)
                {
                    AddRoundPoint(box, round.Radius, round.P0, margin, points, first);
                    AddRoundPoint(box, round.Radius, round.P1, margin, points, first);
                }
            }
            return true;
        }

        static void AddRoundPoint(in PhysicsShape box, float radius, Vector3 core, float margin, List<Vector3> points, int first)
        {
            float s = BoxDistance(box, core, out var n);
            if (radius - s < -margin) return;
            // Midway between the round surface and the box surface.
            var p = core - n * ((radius + s) * 0.5f);
            for (int i = first; i < points.Count; i++)
                if ((points[i] - p).sqrMagnitude < 1e-6f) return;
            points.Add(p);
        }

        static float Project(in PhysicsShape box, Vector3 axis) =>
            Math.Abs(Vector3.Dot(box.AxisX, axis)) * box.Extents.x + Math.Abs(Vector3.Dot(box.AxisY, axis)) * box.Extents.y +
            Math.Abs(Vector3.Dot(box.AxisZ, axis)) * box.Extents.z;

        /// <summary>Separating-axis test of two boxes (3 + 3 face axes, 9 edge axes; face axes are preferred).</summary>
        static bool BoxBox(in PhysicsShape a, in PhysicsShape b, float margin, out Vector3 normal, out float depth, List<Vector3> points)
        {
            var t = a.Center - b.Center;
            float best = float.PositiveInfinity;
            var bestAxis = Vector3.up;
            for (int k = 0; k < 15; k++)
            {
                Vector3 axis;
                if (k < 3) axis = a.Axis(k);
                else if (k < 6) axis = b.Axis(k - 3);
                else
                {
                    axis = Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
                    float len = axis.magnitude;
                    if (len < 1e-4f) continue;
                    axis /= len;
                }
                float dist = Vector3.Dot(t, axis);
                float overlap = Project(a, axis) + Project(b, axis) - Math.Abs(dist);
                if (overlap < -margin) { normal = dist >= 0f ? axis : -axis; depth = overlap; return false; }
                // An edge axis wins only when clearly smaller, so resting faces keep face normals.
                if (k < 6 ? overlap < best : overlap < best * 0.95f - 1e-3f)
                {
                    best = overlap;
                    bestAxis = dist >= 0f ? axis : -axis;
                }
            }
            normal = bestAxis;
            depth = best;
            if (points != null)
            {
                int first = points.Count;
                for (int i = 0; i < 8; i++)
                {
                    var p = a.Corner(i);
                    if (Inside(b, p, margin)) points.Add(p);
                }
                for (int i = 0; i < 8; i++)
                {
                    var p = b.Corner(i);
                    if (Inside(a, p, margin)) points.Add(p);
                }
                if (points.Count == first) points.Add((a.Support(-normal) + b.Support(normal)) * 0.5f);
            }
            return true;
        }

        static bool Inside(in PhysicsShape box, Vector3 p, float margin)
        {
            var l = box.ToLocal(p);
            return Math.Abs(l.x) <= box.Extents.x + margin && Math.Abs(l.y) <= box.Extents.y + margin && Math.Abs(l.z) <= box.Extents.z + margin;
        }

        public static bool Overlaps(in PhysicsShape a, in PhysicsShape b) => Contact(a, b, 0f, out _, out float depth, null) && depth >= 0f;

        /// <summary>True when the point lies inside the shape.</summary>
        public static bool Contains(in PhysicsShape s, Vector3 p)
        {
            if (s.IsBox) return Inside(s, p, 0f);
            return (ClosestOnSegment(s.P0, s.P1, p) - p).sqrMagnitude <= s.Radius * s.Radius;
        }

        // ---- Rays (dir is a unit vector) ----

        /// <summary>A ray against the shape; a ray that starts inside the shape does not hit it (as in Unity).</summary>
        public static bool Raycast(in PhysicsShape s, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            if (Contains(s, origin)) return false;
            bool hit = s.IsBox ? RayBox(s, s.Extents, origin, dir, out distance, out normal) : RayRound(s.P0, s.P1, s.Radius, origin, dir, out distance, out normal);
            return hit && distance <= maxDistance;
        }

        /// <summary>Entry of a ray into a box with the given half extents (from outside).</summary>
        static bool RayBox(in PhysicsShape box, Vector3 extents, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            var o = box.ToLocal(origin);
            var d = new Vector3(Vector3.Dot(dir, box.AxisX), Vector3.Dot(dir, box.AxisY), Vector3.Dot(dir, box.AxisZ));
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                float e = extents[i], oi = o[i], di = d[i];
                if (Math.Abs(di) < Parallel)
                {
                    if (oi < -e || oi > e) { distance = 0f; normal = Vector3.zero; return false; }
                    continue;
                }
                float t1 = (-e - oi) / di, t2 = (e - oi) / di;
                float s = -1f;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
                if (t2 < tMax) tMax = t2;
                if (tMin > tMax) { distance = 0f; normal = Vector3.zero; return false; }
            }
            if (axis < 0 || tMin < 0f) { distance = 0f; normal = Vector3.zero; return false; }
            distance = tMin;
            normal = box.Axis(axis) * sign;
            return true;
        }

        /// <summary>Entry of a ray into a sphere or capsule (from outside).</summary>
        static bool RayRound(Vector3 p0, Vector3 p1, float r, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            float best = float.PositiveInfinity;
            var ba = p1 - p0;
            float baba = ba.sqrMagnitude;
            if (baba > 1e-12f)
            {
                var oa = origin - p0;
                float bard = Vector3.Dot(ba, dir), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(dir, oa), oaoa = oa.sqrMagnitude;
                float a = baba - bard * bard, b = baba * rdoa - baoa * bard, c = baba * oaoa - baoa * baoa - r * r * baba;
                float h = b * b - a * c;
                if (a > 1e-9f && h >= 0f)
                {
                    float t = (-b - (float)Math.Sqrt(h)) / a;
                    float y = baoa + t * bard;
                    if (t >= 0f && y > 0f && y < baba) best = t;
                }
            }
            best = Math.Min(best, RaySphere(p0, r, origin, dir));
            if (baba > 1e-12f) best = Math.Min(best, RaySphere(p1, r, origin, dir));
            if (float.IsPositiveInfinity(best)) { distance = 0f; normal = Vector3.zero; return false; }
            distance = best;
            var p = origin + dir * best;
            var n = p - ClosestOnSegment(p0, p1, p);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -dir;
            return true;
        }

        static float RaySphere(Vector3 center, float r, Vector3 origin, Vector3 dir)
        {
            var oc = origin - center;
            float b = Vector3.Dot(oc, dir), c = oc.sqrMagnitude - r * r;
            float h = b * b - c;
            if (h < 0f) return float.PositiveInfinity;
            float t = -b - (float)Math.Sqrt(h);
            return t >= 0f ? t : float.PositiveInfinity;
        }

        /// <summary>A ray against a box grown by radius r (rounded edges and corners), from outside.</summary>
        static bool RayRoundedBox(in PhysicsShape box, float r, Vector3 origin, Vector3 dir, out float distance, out Vector3 normal)
        {
            distance = float.PositiveInfinity; normal = Vector3.zero;
            // The rounded box is the union of the box grown along each single axis and the capsules on its 12 edges.
            for (int i = 0; i < 3; i++)
            {
                var e = box.Extents;
                e[i] += r;
                if (RayBox(box, e, origin, dir, out float t, out var n) && t < distance) { distance = t; normal = n; }
            }
            if (r > 0f)
            {
                for (int i = 0; i < 3; i++)
                {
                    int j = (i + 1) % 3, k = (i + 2) % 3;
                    for (int sj = -1; sj <= 1; sj += 2)
                        for (int sk = -1; sk <= 1; sk += 2)
                        {
                            var mid = box.Center + box.Axis(j) * (sj * box.Extents[j]) + box.Axis(k) * (sk * box.Extents[k]);
                            var half = box.Axis(i) * box.Extents[i];
                            if (RayRound(mid - half, mid + half, r, origin, dir, out float t, out var n) && t < distance) { distance = t; normal = n; }
                        }
                }
            }
            return !float.IsPositiveInfinity(distance);
        }

        // ---- Shape casts (dir is a unit vector; the shapes must not overlap at the start) ----

        /// <summary>
        /// Moves the shape along dir and reports where it first touches target: the distance, the target's surface
        /// normal there (pointing back toward the moving shape) and the contact point.
        /// </summary>
        public static bool Cast(in PhysicsShape moving, Vector3 dir, float maxDistance, in PhysicsShape target, out float distance, out Vector3 normal, out Vector3 point)
        {
            bool hit;
            point = Vector3.zero;
            if (moving.IsSphere)
            {
                var c = moving.P0;
                hit = target.IsBox
                    ? RayRoundedBox(target, moving.Radius, c, dir, out distance, out normal)
                    : RayRound(target.P0, target.P1, target.Radius + moving.Radius, c, dir, out distance, out normal);
                if (hit) point = c + dir * distance - normal * moving.Radius;
            }
            else if (moving.IsBox && target.IsSphere)
            {
                // The sphere moving the other way against the box grown by its radius.
                hit = RayRoundedBox(moving, target.Radius, target.P0, -dir, out distance, out var n);
                normal = -n;
                if (hit) point = target.P0 - n * target.Radius;
            }
            else if (moving.IsBox && target.IsBox)
                hit = BoxSweep(moving, dir, target, out distance, out normal, out point);
            else
                hit = Advance(moving, dir, maxDistance, target, out distance, out normal, out point);
            return hit && distance <= maxDistance;
        }

        /// <summary>Separating axes over time: the box moving along dir meets the other box when every axis overlaps.</summary>
        static bool BoxSweep(in PhysicsShape a, Vector3 dir, in PhysicsShape b, out float distance, out Vector3 normal, out Vector3 point)
        {
            var t0 = a.Center - b.Center;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            var enterAxis = Vector3.up;
            int enterKind = 0;
            distance = 0f; normal = Vector3.zero; point = Vector3.zero;
            for (int k = 0; k < 15; k++)
            {
                Vector3 axis;
                if (k < 3) axis = a.Axis(k);
                else if (k < 6) axis = b.Axis(k - 3);
                else
                {
                    axis = Vector3.Cross(a.Axis((k - 6) / 3), b.Axis((k - 6) % 3));
                    float len = axis.magnitude;
                    if (len < 1e-4f) continue;
                    axis /= len;
                }
                float reach = Project(a, axis) + Project(b, axis);
                float s0 = Vector3.Dot(t0, axis), v = Vector3.Dot(dir, axis);
                if (Math.Abs(v) < Parallel)
                {
                    if (Math.Abs(s0) > reach) return false;
                    continue;
                }
                float t1 = (-reach - s0) / v, t2 = (reach - s0) / v;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > enter) { enter = t1; enterAxis = axis; enterKind = k; }
                if (t2 < exit) exit = t2;
                if (enter > exit) return false;
            }
            if (exit < 0f || float.IsNegativeInfinity(enter)) return false;
            distance = Math.Max(0f, enter);
            var moved = a.Moved(dir * distance);
            normal = Vector3.Dot(moved.Center - b.Center, enterAxis) >= 0f ? enterAxis : -enterAxis;
            // A face of the moving box met a corner of the target, else a corner or edge of the box met the target.
            point = enterKind < 3 ? b.Support(normal) : b.ClosestPoint(moved.Support(-normal));
            return true;
        }

        /// <summary>Conservative advancement: steps the shape by its distance to the target until they touch.</summary>
        static bool Advance(in PhysicsShape moving, Vector3 dir, float maxDistance, in PhysicsShape target, out float distance, out Vector3 normal, out Vector3 point)
        {
            var points = new List<Vector3>(4);
            float t = 0f;
            for (int i = 0; i < 200; i++)
            {
                var s = moving.Moved(dir * t);
                // Apart, depth is minus the gap or a lower bound of it: a safe step either way.
                Contact(s, target, 1e-3f, out normal, out float depth, null);
                if (depth > -1e-3f)
                {
                    // Touching while sliding along (or leaving) the surface is no hit.
                    if (Vector3.Dot(normal, dir) > -1e-3f) break;
                    Contact(s, target, 1e-2f, out normal, out depth, points);
                    point = points.Count > 0 ? points[0] : target.ClosestPoint(s.Center);
                    distance = t;
                    return true;
                }
                t += -depth;
                if (t > maxDistance) break;
            }
            distance = 0f; normal = Vector3.zero; point = Vector3.zero;
            return false;
        }
    }
}
