/*
 * Numeric helpers shared by the silk effects: finiteness checks, a clamped frame delta, smoothstep
 * easing and normalization with fallbacks. It also has a xorshift random stream advanced through a
 * caller-held seed, and conversion of surface normals between world space and a transform's local
 * space.
 */
using UnityEngine;

namespace MothraLarva1961
{
    internal static class SilkMath
    {
        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        internal static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        internal static float DeltaTime()
        {
            // NaN, infinite or negative deltas become 0, so effects pause for that frame rather
            // than jump.
            return Finite(Time.deltaTime) ? Mathf.Max(0f, Time.deltaTime) : 0f;
        }

        internal static float Ease(float value)
        {
            value = Mathf.Clamp01(value);
            // Smoothstep: 0.25 gives 0.0625 × 2.5 = 0.15625, and 0.5 gives 0.5.
            return value * value * (3f - 2f * value);
        }

        internal static Vector3 Normal(Vector3 value, Vector3 fallback)
        {
            // Vectors shorter than 0.001 (squared length 0.000001) return the fallback.
            return Finite(value) && value.sqrMagnitude > 0.000001f
                ? value.normalized
                : fallback;
        }

        internal static Vector3 Perpendicular(Vector3 direction)
        {
            // Crosses with up unless the direction is nearly vertical, where that cross product
            // would shrink toward zero.
            Vector3 raw = Vector3.Cross(direction,
                Mathf.Abs(direction.y) < 0.85f ? Vector3.up : Vector3.right);
            return Normal(raw, Vector3.right);
        }

        internal static bool SurfaceAlive(Collider surface)
        {
            return surface != null && surface.enabled && !surface.isTrigger &&
                   surface.gameObject.activeInHierarchy;
        }

        internal static float Range(ref uint state, float low, float high)
        {
            // Xorshift32 step; the low 24 bits divided by 16777215 give a fraction in [0, 1], so
            // both low and high can be returned.
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return low + (high - low) * ((state & 0xFFFFFF) / 16777215f);
        }

        internal static Vector3 RandomDirection(ref uint state)
        {
            // A uniform height plus a uniform angle spreads directions evenly over the unit
            // sphere.
            float vertical = Range(ref state, -1f, 1f);
            float angle = Range(ref state, 0f, Mathf.PI * 2f);
            float radial = Mathf.Sqrt(Mathf.Max(0f, 1f - vertical * vertical));
            return new Vector3(Mathf.Cos(angle) * radial, vertical,
                Mathf.Sin(angle) * radial);
        }

        internal static Vector3 LocalNormal(Transform anchor, Vector3 normal)
        {
            Matrix4x4 world = anchor.localToWorldMatrix;
            // Normals transform by the inverse transpose, so the transpose of localToWorld maps a
            // world normal into local space; WorldNormal below does the reverse.
            return Normal(world.transpose.MultiplyVector(normal), Vector3.up);
        }

        internal static Vector3 WorldNormal(Transform anchor, Vector3 normal)
        {
            Matrix4x4 local = anchor.worldToLocalMatrix;
            return Normal(local.transpose.MultiplyVector(normal), Vector3.up);
        }
    }
}
