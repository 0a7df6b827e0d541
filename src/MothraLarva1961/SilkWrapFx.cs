/*
 * Covers a target Unit with silk strands that lie on its colliders. After Initialize, a caller
 * sets a 0–1 coverage, may queue impact points with AddImpact, and ends with FadeOut. LateUpdate
 * eases the shown coverage toward the set value and spawns a few strands per frame into empty
 * entries. It redraws each strand from points stored in its collider's local space, so strands
 * follow moving parts. The mesh slot comes from SilkVisualPool and goes back when a fade ends,
 * coverage falls to zero, the target disappears or the component is disabled.
 */
using Landfall.TABS;
using UnityEngine;

namespace MothraLarva1961
{
    public sealed class SilkWrapFx : MonoBehaviour
    {
        private Unit target;
        private SilkMeshSlot slot;
        private float coverage;
        /// <summary>
        /// Shown coverage, which moves toward coverage at 0.40 per second.
        /// </summary>
        private float visualCoverage;
        /// <summary>
        /// Allowance for spawning strands, capped at 3.
        /// </summary>
        private float spawnCredit;
        private float age;
        private float retryAt;
        private bool fading;
        private float fadeAge;
        private float fadeSeconds;

        public void Initialize(Unit target)
        {
            ReleaseSlot();
            this.target = target;
            coverage = visualCoverage = spawnCredit = age = retryAt = 0f;
            fading = false;
            if (isActiveAndEnabled && TargetAlive()) Acquire();
        }

        /// <summary>
        /// NaN or infinite values count as 0; any positive value cancels a running fade.
        /// </summary>
        public void SetCoverage(float value)
        {
            coverage = SilkMath.Finite(value) ? Mathf.Clamp01(value) : 0f;
            if (coverage > 0f)
            {
                fading = false;
                fadeAge = 0f;
            }
        }

        /// <summary>
        /// Queues the nearest spot on a cached collider near point, probing each nearby collider
        /// with a ray cast back along the normal from probe units above the point.
        /// </summary>
        public void AddImpact(Vector3 point, Vector3 normal)
        {
            if (!isActiveAndEnabled || !TargetAlive() || !SilkMath.Finite(point)) return;
            if (slot != null && !slot.Alive) slot = null;
            if (slot == null && Time.unscaledTime >= retryAt) Acquire();
            if (slot == null) return;
            normal = SilkMath.Normal(normal, Vector3.up);
            Collider surface = null;
            Vector3 surfacePoint = Vector3.zero;
            Vector3 surfaceNormal = normal;
            float bestDistance = float.MaxValue;
            for (int index = 0; index < slot.ColliderCount; index++)
            {
                Collider candidate = slot.Colliders[index];
                if (!SilkMath.SurfaceAlive(candidate)) continue;
                Bounds bounds = candidate.bounds;
                Vector3 extents = bounds.extents;
                // probe is 8 % of the bounds half-diagonal, clamped to 0.08–2. A half-diagonal of
                // 5 gives probe 0.4 and a ray 0.8 long. It also sets a 0.4 limit on both the
                // bounds distance and the hit distance.
                float probe = Mathf.Clamp(extents.magnitude * 0.08f, 0.08f, 2f);
                float cull = probe * probe;
                if (candidate.bounds.SqrDistance(point) > cull) continue;
                RaycastHit hit;
                if (!slot.Pool.SurfaceRaycast(candidate,
                        new Ray(point + normal * probe, -normal), out hit, probe * 2f) ||
                    (hit.point - point).sqrMagnitude >= bestDistance ||
                    (hit.point - point).sqrMagnitude > cull) continue;
                surface = candidate;
                surfacePoint = hit.point;
                surfaceNormal = hit.normal;
                bestDistance = (hit.point - point).sqrMagnitude;
            }
            if (surface == null) return;
            SurfaceImpact impact = new SurfaceImpact();
            impact.Surface = surface;
            // Stored in the collider's local space so the queued point moves with it.
            impact.LocalPoint = surface.transform.InverseTransformPoint(surfacePoint);
            impact.LocalNormal = SilkMath.LocalNormal(surface.transform, surfaceNormal);
            // Ring buffer: when full, the oldest entry is overwritten and the head advances. With
            // 4 entries, head 1 and count 4 write at index 1 and move the head to 2.
            int write = (slot.ImpactHead + slot.ImpactCount) % slot.Impacts.Length;
            slot.Impacts[write] = impact;
            if (slot.ImpactCount < slot.Impacts.Length) slot.ImpactCount++;
            else slot.ImpactHead = (slot.ImpactHead + 1) % slot.Impacts.Length;
        }

        public void FadeOut(float seconds)
        {
            // Calls during a fade are ignored; a zero, negative or non-finite duration ends the
            // fade at once.
            if (fading) return;
            fadeAge = 0f;
            fadeSeconds = SilkMath.Finite(seconds) ? Mathf.Max(0f, seconds) : 0f;
            fading = true;
            if (fadeSeconds <= 0f) FinishFade();
        }

        private bool TargetAlive()
        {
            return target != null && target.enabled && target.gameObject.activeInHierarchy;
        }

        private void Acquire()
        {
            // Set before Take so that a failed request waits 0.25 s of unscaled time before
            // retrying.
            retryAt = Time.unscaledTime + 0.25f;
            slot = SilkVisualPool.Take(true);
            if (slot != null) slot.CacheColliders(target.transform);
        }

        private void LateUpdate()
        {
            if (!TargetAlive()) { ReleaseSlot(); target = null; return; }
        if (slot != null && !slot.Alive) slot = null;
            float dt = SilkMath.DeltaTime();
            age += dt;
            float alpha = 1f;
            if (fading)
            {
                fadeAge += dt;
                if (fadeAge >= fadeSeconds) { FinishFade(); return; }
                alpha = 1f - SilkMath.Ease(fadeAge / fadeSeconds);
            }
            if (slot == null)
            {
                // After a release, a slot is requested again only while not fading and coverage is
                // positive.
                if (!fading && coverage > 0f && Time.unscaledTime >= retryAt) Acquire();
                if (slot == null) return;
            }
            visualCoverage = Mathf.MoveTowards(visualCoverage, coverage, dt * 0.40f);
            // Desired strand count: visualCoverage 0.5 gives 64.
            float targetCount = visualCoverage * SilkVisualBudget.MaxFibersPerWrap;
            // Credit builds at 34 per second, so spawning runs at most about 34 strands per second
            // and 3 per frame.
            spawnCredit = Mathf.Min(3f, spawnCredit + dt * 34f);
            int spawned = 0;
            // No new strands during a fade; the loop fills only empty wrap entries below
            // ceil(targetCount).
            if (!fading)
            for (int i = 0; i < slot.Wraps.Length && i < Mathf.CeilToInt(targetCount); i++)
            {
                if (slot.Wraps[i].Surface != null || spawnCredit < 1f || spawned >= 3) continue;
                spawnCredit -= 1f;
                spawned++;
                CreateStrand(i);
            }
            Vector3 center = this.target.transform.position;
            slot.Begin(center);
            for (int wrapIndex = 0; wrapIndex < slot.Wraps.Length; wrapIndex++)
            {
                WrapFiber wrap = slot.Wraps[wrapIndex];
                // A strand whose collider was destroyed, disabled or deactivated is cleared.
                if (!SilkMath.SurfaceAlive(wrap.Surface))
                {
                    slot.Wraps[wrapIndex] = new WrapFiber();
                    continue;
                }
                // Strands well below targetCount draw fully, the fractional one draws partly and
                // the rest not at all: with targetCount 10.4, index 10 gets Ease(0.4) = 0.352 and
                // index 11 gets zero.
                float fiberAlpha = SilkMath.Ease(targetCount - wrapIndex);
                float draw = wrap.Radius * fiberAlpha * alpha;
                if (draw < 0.0001f)
                {
                    // Outside a fade, strands beyond the target count are cleared, which frees
                    // them for the spawn loop.
                    if (!fading && targetCount <= wrapIndex) slot.Wraps[wrapIndex] = new WrapFiber();
                    continue;
                }
                Transform surface = wrap.Surface.transform;
                Matrix4x4 localToWorld = surface.localToWorldMatrix;
                // The transpose of worldToLocal carries stored local normals to world space.
                Matrix4x4 normalToWorld = surface.worldToLocalMatrix.transpose;
                int local = wrapIndex * slot.PointsPerFiber;
                for (int point = 0; point < slot.PointsPerFiber; point++)
                {
                    Vector3 pointNormal = SilkMath.Normal(normalToWorld.MultiplyVector(slot.LocalNormals[local + point]), Vector3.up);
                    slot.Work[point] = localToWorld.MultiplyPoint3x4(slot.LocalPoints[local + point]) + pointNormal * slot.SurfaceLifts[local + point];
                }
                // The last argument eases from 0 to 1 over 0.35 s after the strand was born.
                slot.DrawFiber(wrapIndex, draw, SilkMath.Ease((age - wrap.Born) / 0.35f));
            }
            slot.Commit();
            // Released once both the set and the shown coverage reach zero outside a fade.
            if (!fading && coverage == 0f && visualCoverage == 0f) ReleaseSlot();
        }

        /// <summary>
        /// Builds one strand in Wraps[index] or leaves the entry empty. It sweeps an arc of rays
        /// from outside the collider's bounds back toward its center and raises each hit by a lift.
        /// It then checks that no segment between lifted points passes through the surface. A
        /// missed ray, a blocked segment or a spent raycast budget abandons the strand.
        /// </summary>
        private void CreateStrand(int index)
        {
            if (slot.ColliderCount == 0) return;
            uint seed = slot.NextSeed();
            Collider surface = null;
            Vector3 preferred = Vector3.zero, world = Vector3.zero, worldNormal = Vector3.up;
            bool hasPreferred = false;
            if (slot.ImpactCount > 0)
            {
                SurfaceImpact impact = slot.Impacts[slot.ImpactHead];
                // The oldest impact is consumed even when its collider is no longer usable.
                slot.Impacts[slot.ImpactHead] = new SurfaceImpact();
                slot.ImpactHead = (slot.ImpactHead + 1) % slot.Impacts.Length;
                slot.ImpactCount--;
                if (SilkMath.SurfaceAlive(impact.Surface))
                {
                    surface = impact.Surface;
                    Vector3 point = surface.transform.TransformPoint(impact.LocalPoint);
                    world = point;
                    worldNormal = SilkMath.WorldNormal(surface.transform, impact.LocalNormal);
                    preferred = SilkMath.Normal(point - surface.bounds.center, worldNormal);
                    hasPreferred = true;
                }
            }
            if (surface == null)
            {
                // Round-robin over the cached colliders, trying each at most once, so repeated
                // calls spread strands across them.
                for (int attempt = 0; attempt < slot.ColliderCount; attempt++)
                {
                    surface = slot.Colliders[slot.ColliderCursor];
                    slot.ColliderCursor = (slot.ColliderCursor + 1) % slot.ColliderCount;
                    if (SilkMath.SurfaceAlive(surface)) break;
                    surface = null;
                }
                if (surface == null) return;
                preferred = SilkMath.RandomDirection(ref seed);
            }

            Bounds bounds = surface.bounds;
            float radius = bounds.extents.magnitude;
            if (radius < 0.005f || !SilkMath.Finite(radius)) return;
            // v and u span the plane perpendicular to preferred. The arc sweeps from preferred
            // toward w, a random direction in that plane, and t is the sideways wobble axis.
            Vector3 v = SilkMath.Perpendicular(preferred);
            Vector3 u = Vector3.Cross(preferred, v);
            float phase = SilkMath.Range(ref seed, 0f, Mathf.PI * 2f);
            Vector3 w = v * Mathf.Cos(phase) + u * Mathf.Sin(phase);
            Vector3 t = Vector3.Cross(preferred, w);
            // Arc width in radians: 0.5–1.25 around an impact, 1.6–3.1 for random placements.
            float span = hasPreferred ? SilkMath.Range(ref seed, 0.5f, 1.25f)
                : SilkMath.Range(ref seed, 1.6f, 3.1f);
            float shift = SilkMath.Range(ref seed, 0f, 6.28f);
            // Thickness scales with collider size within 0.008–0.027: a half-diagonal of 3 with
            // factor 0.005 gives 0.015.
            float wrapRadius = Mathf.Clamp(radius * SilkMath.Range(ref seed, 0.004f, 0.007f), 0.008f, 0.027f);
            int start = index * slot.PointsPerFiber;
            Transform anchor = surface.transform;
            Matrix4x4 worldToLocal = anchor.worldToLocalMatrix;
            Matrix4x4 worldNormalToLocal = anchor.localToWorldMatrix.transpose;
            for (int point = 0; point < slot.PointsPerFiber; point++)
            {
                float ratio = point / (float)(slot.PointsPerFiber - 1);
                float angle = (ratio - 0.5f) * span;
                Vector3 outward = preferred * Mathf.Cos(angle) + w * Mathf.Sin(angle) +
                    t * (0.045f * Mathf.Sin(ratio * 8f + shift) * Mathf.Sin((ratio - 0.5f) * Mathf.PI));
                outward = SilkMath.Normal(outward, preferred);
                // Reaching past the half-diagonal puts each ray origin outside the bounds; the ray
                // casts back toward the center over twice that distance.
                float reach = radius + 0.05f;
                RaycastHit hit;
                if (!slot.Pool.SurfaceRaycast(surface, new Ray(bounds.center + outward * reach, -outward), out hit, reach * 2f)) return;
                // For impact strands, the middle point is the impact point itself.
                Vector3 value = hasPreferred && point == slot.PointsPerFiber / 2 ? world : hit.point;
                Vector3 normal = hasPreferred && point == slot.PointsPerFiber / 2 ? worldNormal : hit.normal;
                slot.Work[point] = value;
                slot.SurfaceNormals[point] = normal;
                slot.LocalPoints[start + point] = worldToLocal.MultiplyPoint3x4(value);
                slot.LocalNormals[start + point] = SilkMath.Normal(worldNormalToLocal.MultiplyVector(normal), preferred);
            }
            for (int point = 0; point < slot.PointsPerFiber; point++)
            {
                // Lift is at least 1.35 strand radii, raised where neighbouring normals diverge so
                // the chords between points clear the curve.
                float lift = wrapRadius * 1.35f;
                if (point > 0) lift = Mathf.Max(lift, ChordLift(point, point - 1));
                if (point + 1 < slot.PointsPerFiber) lift = Mathf.Max(lift, ChordLift(point, point + 1));
                slot.SurfaceLifts[start + point] = lift;
            }
            for (int point = 1; point < slot.PointsPerFiber; point++)
            {
                Vector3 from = slot.Work[point - 1] + slot.SurfaceNormals[point - 1] * slot.SurfaceLifts[start + point - 1];
                Vector3 to = slot.Work[point] + slot.SurfaceNormals[point] * slot.SurfaceLifts[start + point];
                Vector3 segment = to - from;
                float segmentLength = segment.magnitude;
                if (segmentLength < 0.001f) continue;
                if (!slot.Pool.CanSurfaceRaycast()) return;
                RaycastHit hit;
                if (slot.Pool.SurfaceRaycast(surface, new Ray(from, segment /
                        segmentLength), out hit, segmentLength) &&
                    hit.distance < segmentLength - 0.002f) return;
            }
            WrapFiber fiber = new WrapFiber();
            fiber.Surface = surface;
            fiber.Radius = wrapRadius;
            fiber.Born = age;
            slot.Wraps[index] = fiber;
        }

        /// <summary>
        /// Half the chord times the sine of half the angle between the normals, plus 0.002: a chord
        /// of 0.2 with normals 90° apart gives 0.1 × 0.707 + 0.002 ≈ 0.073.
        /// </summary>
        private float ChordLift(int a, int b)
        {
            float normalCurvature = Mathf.Clamp01((1f - Vector3.Dot(slot.SurfaceNormals[a], slot.SurfaceNormals[b])) * 0.5f);
            return Vector3.Distance(slot.Work[a], slot.Work[b]) * 0.5f *
                Mathf.Sqrt(normalCurvature) + 0.002f;
        }

        private void FinishFade()
        {
            ReleaseSlot();
            coverage = visualCoverage = spawnCredit = 0f;
            fading = false;
        }

        private void ReleaseSlot()
        {
            if (slot != null) slot.Release();
            slot = null;
        }

        /// <summary>
        /// Also drops the target, so LateUpdate does nothing until Initialize is called again.
        /// </summary>
        private void OnDisable()
        {
            ReleaseSlot();
            target = null;
            coverage = visualCoverage = spawnCredit = 0f;
            fading = false;
        }
        private void OnDestroy() { ReleaseSlot(); target = null; }
    }
}
