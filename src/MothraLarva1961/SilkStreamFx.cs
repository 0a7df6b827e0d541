/*
 * Draws a silk stream as a bundle of fibers from a mouth transform to an end point, using a mesh
 * slot taken from SilkVisualPool. A caller drives it with UpdateStream each frame; a frame without
 * that call makes LateUpdate treat the stream as let go. Each burst feeds fibers for at most
 * EmitWindowSeconds. After that the tail travels forward at fiber speed while the residue fades
 * over about two seconds, optionally pinned to a collider at the endpoint. StepTime gives both
 * paths one shared time step per frame.
 */
using Landfall.TABS;
using UnityEngine;

namespace MothraLarva1961
{
    public sealed class SilkStreamFx : MonoBehaviour
    {
        private Transform mouth;
        private Unit caster;
        /// <summary>
        /// Separates "no Unit parent" from "parent Unit destroyed since", because a destroyed Unit
        /// compares equal to null.
        /// </summary>
        private bool hasCaster;
        private SilkMeshSlot slot;
        /// <summary>
        /// Frame in which time last advanced; stops a second advance when UpdateStream runs twice
        /// or LateUpdate follows it.
        /// </summary>
        private int advancedFrame = -1;
        private int inputFrame = -1;
        private bool held;
        private bool feeding;
        private bool reached;
        private bool lastHit;
        private float burstAge;
        private float residueAge;
        private float retryAt;
        private Vector3 streamStart;
        private Vector3 streamEnd;
        private Vector3 streamNormal;
        private Collider residueCollider;
        private Vector3 residueLocalPoint;

        /// <summary>
        /// True only in a frame where UpdateStream ran and every core fiber reached a hit endpoint.
        /// </summary>
        public bool ReachedEnd
        {
            get
            {
                return reached && slot != null && slot.Alive && isActiveAndEnabled
                    && MouthAlive() && inputFrame == Time.frameCount;
            }
        }
        public int ActiveFibers { get { return slot != null && slot.Alive ? slot.Visible : 0; } }

        public void Initialize(Transform mouth)
        {
            StopImmediate();
            this.mouth = mouth;
            caster = mouth != null ? mouth.GetComponentInParent<Unit>() : null;
            hasCaster = caster != null;
            advancedFrame = -1;
        }

        private bool MouthAlive()
        {
            return mouth != null && mouth.gameObject.activeInHierarchy &&
                   (!hasCaster || caster != null && caster.enabled && caster.gameObject.activeInHierarchy);
        }

        public void UpdateStream(bool emitting, Vector3 end, Vector3 normal, bool hit)
        {
            inputFrame = Time.frameCount;
            if (!isActiveAndEnabled || !MouthAlive())
            {
                StopImmediate();
                return;
            }
            float dt = StepTime();
            // A non-finite target or mouth position is handled as a release that keeps the
            // previous end.
            if (!SilkMath.Finite(end) || !SilkMath.Finite(mouth.position))
            {
                emitting = false;
                hit = false;
                end = streamEnd;
            }
            // A burst starts on the frame emitting turns from false to true; fibers are reseeded
            // and residue state is cleared.
            bool newBurst = emitting && !held;
            held = emitting;
            if (slot != null && !slot.Alive) slot = null;
            if (newBurst)
            {
                burstAge = 0f;
                residueAge = 0f;
                residueCollider = null;
                feeding = false;
                if (slot != null) ResetFibers();
            }
            // A slot is requested only inside the emit window and no sooner than 0.25 s of
            // unscaled time after the previous request.
            if (emitting && burstAge < SilkVisualBudget.EmitWindowSeconds && slot == null && Time.unscaledTime >= retryAt)
            {
                slot = SilkVisualPool.Take(false);
                retryAt = Time.unscaledTime + 0.25f;
                if (slot != null) ResetFibers();
            }
            // Only the part of dt inside the window feeds the fibers: with burstAge 5.9 and dt
            // 0.2, feedDt is 0.1 and offDt below becomes 0.1.
            float feedDt = emitting ? Mathf.Min(dt, Mathf.Max(0f, SilkVisualBudget.EmitWindowSeconds - burstAge)) : 0f;
            bool feedingNow = emitting && burstAge < SilkVisualBudget.EmitWindowSeconds;
            if (feedingNow)
            {
                streamStart = mouth.position;
                Vector3 delta = end - streamStart;
                float length = delta.magnitude;
                // A hit farther than MaxDistance is dropped, and the drawn end is clamped to 200
                // units from the mouth.
                lastHit = hit && length <= SilkVisualBudget.MaxDistance;
                streamEnd = streamStart + Vector3.ClampMagnitude(delta, SilkVisualBudget.MaxDistance);
                streamNormal = SilkMath.Normal(normal, Vector3.up);
                residueCollider = null;
            }
            if (feeding && !feedingNow) DetachTail();
            feeding = feedingNow;
            float previousAge = burstAge;
            if (emitting) burstAge += dt;
            if (feeding && burstAge >= SilkVisualBudget.EmitWindowSeconds)
            {
                feeding = false;
                DetachTail();
            }
            float offDt = Mathf.Max(0f, dt - feedDt);
            if (!feeding) residueAge += offDt;
            AdvanceAndDraw(previousAge, feedDt, offDt);
        }

        private float StepTime()
        {
            if (advancedFrame == Time.frameCount) return 0f;
            advancedFrame = Time.frameCount;
            return SilkMath.DeltaTime();
        }

        /// <summary>
        /// The first CoreFibersPerStream fibers are core strands: thicker, with a tighter spread
        /// and no start delay. The rest are thinner, wider and start up to 0.07 s late. Speeds vary
        /// by ±10 % around DefaultSpeed.
        /// </summary>
        private void ResetFibers()
        {
            uint seed = slot.NextSeed();
            for (int index = 0; index < slot.Streams.Length; index++)
            {
                bool core = index < SilkVisualBudget.CoreFibersPerStream;
                StreamFiber item = new StreamFiber();
                item.Speed = SilkVisualBudget.DefaultSpeed * SilkMath.Range(ref seed, 0.9f, 1.1f);
                item.Radius = core ? SilkMath.Range(ref seed, 0.018f, 0.027f) : SilkMath.Range(ref seed, 0.009f, 0.016f);
                item.Spread = core ? SilkMath.Range(ref seed, 0.07f, 0.32f) : SilkMath.Range(ref seed, 0.38f, 1.05f);
                item.Phase = SilkMath.Range(ref seed, 0f, Mathf.PI * 2f);
                item.Delay = core ? 0f : SilkMath.Range(ref seed, 0f, 0.07f);
                slot.Streams[index] = item;
            }
        }

        /// <summary>
        /// Restarts the residue clock. After a hit, it stores the endpoint in the local space of
        /// the collider the pool returns, so the residue end follows that collider.
        /// </summary>
        private void DetachTail()
        {
            residueAge = 0f;
            if (lastHit && slot != null && slot.Alive)
            {
                residueCollider = slot.Pool.FindEndpoint(streamEnd, streamNormal);
                if (residueCollider != null)
                {
                    residueLocalPoint = residueCollider.transform.InverseTransformPoint(streamEnd);
                }
            }
        }

        private void AdvanceAndDraw(float previousAge, float feedDt, float offDt)
        {
            reached = false;
            if (slot == null || !slot.Alive) return;
            if (!feeding && residueCollider != null && residueCollider.enabled &&
                residueCollider.gameObject.activeInHierarchy)
            {
                streamEnd = residueCollider.transform.TransformPoint(residueLocalPoint);
            }

            Vector3 delta = streamEnd - streamStart;
            float length = delta.magnitude;
            // A stream shorter than 0.025 draws nothing, and when not feeding its slot is
            // returned.
            if (!SilkMath.Finite(length) || length < 0.025f)
            {
                slot.Begin(streamStart);
                slot.Commit();
                if (!feeding) ReleaseSlot();
                return;
            }

            Vector3 tangent = delta / length;
            Vector3 side = SilkMath.Perpendicular(tangent);
            Vector3 other = Vector3.Cross(tangent, side);
            // Residue stays opaque for 0.2 s, then fades out by 2.0 s: at residueAge 1.1,
            // Ease(0.5) gives alpha 0.5.
            float residueAlpha = feeding ? 1f
                : 1f - SilkMath.Ease((residueAge - 0.2f) / 1.8f);
            float maxFront = float.MaxValue;
            slot.Begin(streamStart);
            for (int index = 0; index < slot.Streams.Length; index++)
            {
                StreamFiber stream = slot.Streams[index];
                // Feed time in this frame that falls after the fiber's Delay: previousAge 0.05,
                // feedDt 0.04 and Delay 0.07 give 0.02 − 0 = 0.02.
                float active = Mathf.Max(0f, previousAge + feedDt - stream.Delay) -
                               Mathf.Max(0f, previousAge - stream.Delay);
                stream.Front = Mathf.Min(SilkVisualBudget.MaxDistance, stream.Front + stream.Speed * (active + offDt));
                // The tail moves only during off time, so once feeding stops the visible span
                // shrinks from the mouth toward the end.
                stream.Tail += stream.Speed * offDt;
                slot.Streams[index] = stream;
                // Keeps the smallest core front, so reached needs every core fiber to arrive.
                if (index < SilkVisualBudget.CoreFibersPerStream) maxFront = Mathf.Min(maxFront, stream.Front);

                float front = Mathf.Min(length, stream.Front);
                float tail = Mathf.Min(length, stream.Tail);
                if (front - tail < 0.015f || residueAlpha < 0.003f) continue;
                float time = Time.time * (0.28f + index * 0.002f);
                for (int point = 0; point < slot.PointsPerFiber; point++)
                {
                    // Points are spaced evenly from tail to front; PointsPerFiber − 1 is the
                    // divisor, so at least two points are needed.
                    float distance = Mathf.Lerp(tail, front, point / (float)(slot.PointsPerFiber - 1));
                    float ratio = distance / length;
                    // arc is 0 at both ends and 1 midway, so the mouth and endpoint stay fixed
                    // while the middle waves and sags.
                    float arc = Mathf.Sin(ratio * Mathf.PI);
                    float wave = distance * 0.085f + stream.Phase + time;
                    float vertical = Mathf.Sin(wave) + 0.33f * Mathf.Sin(wave * 2.17f + stream.Phase);
                    float lateral = Mathf.Cos(wave * 0.73f + stream.Phase) * 0.80f;
                    Vector3 offset = (side * vertical + other * lateral) * (stream.Spread * arc);
                    // Sag grows with length up to a cap of 1.2: a 100-unit stream drops 0.6 at its
                    // middle.
                    offset += Vector3.down * (Mathf.Min(1.2f, length * 0.006f) * arc);
                    // Push along the surface normal near the end; ratio³(1 − ratio) peaks at ratio
                    // 0.75.
                    offset += streamNormal * (Mathf.Min(1f, length * 0.03f) * ratio * ratio * ratio * (1f - ratio));
                    slot.Work[point] = streamStart + tangent * distance + offset;
                }
                slot.DrawFiber(index, stream.Radius * residueAlpha, 1f);
            }
            slot.Commit();
            reached = feeding && lastHit && maxFront >= length && slot.Visible >= SilkVisualBudget.CoreFibersPerStream;
            // Residue is returned when no fiber was drawn or after 2.1 s.
            if (!feeding && (slot.Visible == 0 || residueAge >= 2.1f)) ReleaseSlot();
        }

        /// <summary>
        /// Runs after the frame's UpdateStream calls; a frame without one counts as a release.
        /// </summary>
        private void LateUpdate()
        {
            if (!MouthAlive())
            {
                StopImmediate();
                return;
            }
            if (inputFrame == Time.frameCount) return;
            held = false;
            reached = false;
            if (feeding)
            {
                feeding = false;
                DetachTail();
            }
            float dt = StepTime();
            residueAge += dt;
            // Passing burstAge with zero feed time leaves only off time to move fronts and tails.
            AdvanceAndDraw(burstAge, 0f, dt);
        }

        private void ReleaseSlot()
        {
            if (slot != null) slot.Release();
            slot = null;
            reached = false;
            residueCollider = null;
        }

        public void StopImmediate()
        {
            ReleaseSlot();
            held = feeding = lastHit = false;
            burstAge = residueAge = retryAt = 0f;
            inputFrame = -1;
        }

        private void OnDisable() { StopImmediate(); }
        private void OnDestroy()
        {
            StopImmediate();
            mouth = null;
            caster = null;
            hasCaster = false;
        }
    }
}
