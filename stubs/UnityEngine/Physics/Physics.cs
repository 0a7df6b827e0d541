// Stand-in for the Unity engine's physics: UnityEngine.Physics (global settings, scene queries, collision filters,
// SyncTransforms and Simulate).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        static Physics() { PhysicsWorld.Hook(); }

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static float defaultContactOffset { get; set; } = 0.01f;

        /// <summary>Whether queries with QueryTriggerInteraction.UseGlobal hit triggers.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>
        /// Restores gravity, the default contact offset and queriesHitTriggers to their starting
        /// values; Unity's Physics has no such member.
        /// </summary>
        internal static void ResetSettings()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            defaultContactOffset = 0.01f;
            queriesHitTriggers = true;
        }

        // ---- Rays ----

        /// <summary>Fills results with the nearest hits; never more than results.Length.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(PhysicsWorld.Raycast(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        // ---- Shape casts ----

        /// <summary>Colliders overlapping the sphere at the start come with distance 0, a zero point and the normal
        /// against the sweep.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(PhysicsWorld.Cast(PhysicsShape.Round(origin, origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(PhysicsWorld.Cast(PhysicsShape.Box(center, orientation, halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction, true), results);

        // ---- Overlaps ----

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsWorld.Overlap(PhysicsShape.Round(position, position, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(PhysicsWorld.Overlap(PhysicsShape.Round(position, position, radius), layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsWorld.Overlap(PhysicsShape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(PhysicsWorld.Overlap(PhysicsShape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsWorld.Overlap(PhysicsShape.Round(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(PhysicsWorld.Overlap(PhysicsShape.Round(point0, point1, radius), layerMask, queryTriggerInteraction), results);

        // ---- Collision filters ----

        /// <summary>The two colliders no longer touch each other in the simulation (queries still see both).</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true) =>
            PhysicsWorld.IgnoreCollision(collider1, collider2, ignore);

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            collider1 != null && collider2 != null && PhysicsWorld.Ignored(collider1, collider2);

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) =>
            PhysicsWorld.IgnoreLayerCollision(layer1, layer2, ignore);

        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => PhysicsWorld.LayersIgnored(layer1, layer2);

        // ---- Scene ----

        /// <summary>Queries see colliders where their Transforms were at the last SyncTransforms or Simulate (or
        /// when the collider was made or changed); this brings every collider up to its Transform.</summary>
        public static void SyncTransforms() => PhysicsWorld.Sync();

        /// <summary>One simulation step (the engine's loop calls it once per fixed step, after FixedUpdate).</summary>
        public static void Simulate(float step) => PhysicsWorld.Simulate(step);

        static int Fill<T>(List<T> found, T[] results)
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }
}
