/*
 * Pools reusable dynamic meshes that draw silk fibers as thin three-sided tubes, kept in separate
 * stream and wrap slot arrays. SilkVisualPool is a lazily created singleton. Its static Take
 * builds slots on demand and leases the first free one, and it counts a miss when no slot is free
 * or no material could be made. A leased slot is redrawn by calling Begin, then filling Work and
 * calling DrawFiber once per fiber index, then Commit, which uploads the mesh and reports the
 * drawn count so the pool's fiber totals stay current. Wrap slots also carry a collider cache and
 * an impact queue and draw on the pool's per-frame surface raycast budget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MothraLarva1961
{
    // One reusable mesh: 64 stream fibers or 128 wrap fibers, each drawn as a
    // three-sided tube. The slot owns its mesh and scratch buffers.
    internal sealed class SilkMeshSlot
    {
        internal readonly SilkVisualPool Pool;
        internal readonly bool IsWrap;
        internal readonly int PointsPerFiber;
        internal readonly StreamFiber[] Streams;
        internal readonly WrapFiber[] Wraps;
        /// <summary>
        /// Scratch polyline of PointsPerFiber world-space points that the caller fills before each
        /// DrawFiber call; DrawFiber only reads it.
        /// </summary>
        internal readonly Vector3[] Work;
        internal readonly Vector3[] SurfaceNormals;
        internal readonly Vector3[] LocalPoints;
        internal readonly Vector3[] LocalNormals;
        internal readonly float[] SurfaceLifts;
        internal readonly Collider[] Colliders;
        internal readonly SurfaceImpact[] Impacts;
        /// <summary>
        /// Number of filled entries at the front of Colliders; CacheColliders appends after it and
        /// only Release resets it to zero.
        /// </summary>
        internal int ColliderCount;
        internal int ColliderCursor;
        internal int ImpactHead;
        internal int ImpactCount;

        private readonly GameObject drawObject;
        private readonly Mesh mesh;
        private readonly MeshRenderer renderer;
        /// <summary>
        /// Three vertices per fiber point, stored fiber by fiber and point by point at (fiber *
        /// PointsPerFiber + point) * 3 + side; the triangle table built in the constructor depends
        /// on this layout.
        /// </summary>
        private readonly Vector3[] vertices;
        private readonly Vector3[] normals;
        private readonly Transform[] scanStack;
        private readonly List<Collider> colliderScratch;
        private Vector3 origin;
        /// <summary>
        /// Local-space box around the drawn rings; Begin resets both corners to zero, so the box
        /// always contains the slot origin.
        /// </summary>
        private Vector3 minimum;
        private Vector3 maximum;
        private int drawn;
        private uint seed;
        /// <summary>
        /// Fiber count this slot last reported to the pool; ChangeVisible and Return adjust the
        /// pool total by this amount, so it must match what the pool has counted.
        /// </summary>
        internal int Visible;
        internal bool Leased;

        /// <summary>
        /// A slot with a destroyed mesh or draw object reports false even while it is still leased.
        /// </summary>
        internal bool Alive { get { return Leased && Pool != null && drawObject != null && mesh != null; } }

        internal SilkMeshSlot(SilkVisualPool pool, bool wrap, Material material, int number)
        {
            Pool = pool;
            IsWrap = wrap;
            // Each fiber point becomes a ring of three vertices, so a wrap fiber has 51 vertices
            // and a stream fiber 75.
            PointsPerFiber = wrap ? 17 : 25;
            int fibers = wrap ? SilkVisualBudget.MaxFibersPerWrap : SilkVisualBudget.MaxFibersPerStream;
            Work = new Vector3[PointsPerFiber];
            vertices = new Vector3[fibers * PointsPerFiber * 3];
            normals = new Vector3[vertices.Length];
            if (wrap)
            {
                Wraps = new WrapFiber[fibers];
                SurfaceNormals = new Vector3[PointsPerFiber];
                LocalPoints = new Vector3[fibers * PointsPerFiber];
                LocalNormals = new Vector3[LocalPoints.Length];
                SurfaceLifts = new float[LocalPoints.Length];
                Colliders = new Collider[SilkVisualBudget.MaxCachedCollidersPerWrap];
                Impacts = new SurfaceImpact[SilkVisualBudget.MaxQueuedImpacts];
                scanStack = new Transform[128];
                colliderScratch = new List<Collider>(8);
            }
            else Streams = new StreamFiber[fibers];
            // Mixing in the slot number and the wrap flag gives every slot a different starting
            // seed; a zero result is replaced by 1.
            seed = (uint)(1831565813 + (number + 1) * 747796405 + (wrap ? 12345 : 0));
            if (seed == 0) seed = 1;
            drawObject = new GameObject(wrap ? "Pooled larva surface fibers" : "Pooled larva silk stream");
            drawObject.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            drawObject.transform.SetParent(pool.transform, false);
            MeshFilter filter = drawObject.AddComponent<MeshFilter>();
            renderer = drawObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            // Stays hidden until Commit has drawn at least one fiber.
            renderer.enabled = false;
            mesh = new Mesh();
            mesh.name = wrap ? "Pooled opaque silk surface mesh" : "Pooled opaque silk stream mesh";
            mesh.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            mesh.MarkDynamic();
            // The zeroed vertex arrays are assigned before the triangles, because Unity rejects
            // triangle indices that point past the current vertex count.
            mesh.vertices = vertices;
            mesh.normals = normals;
            // Each segment between two rings has three quad sides of two triangles each, so 18
            // indices per segment.
            int[] triangles = new int[fibers * (PointsPerFiber - 1) * 18];
            int cursor = 0;
            for (int fiber = 0; fiber < fibers; fiber++)
            {
                for (int point = 0; point < PointsPerFiber - 1; point++)
                {
                    for (int side = 0; side < 3; side++)
                    {
                        // A quad joins side a and the next side b on this ring to the same sides
                        // on the next ring, three vertices later; for example a stream fiber 2,
                        // point 5, side 2 gives a = 167, b = 165, a + 3 = 170 and b + 3 = 168.
                        int a = (fiber * PointsPerFiber + point) * 3 + side;
                        int b = (fiber * PointsPerFiber + point) * 3 + (side + 1) % 3;
                        triangles[cursor++] = a; triangles[cursor++] = b; triangles[cursor++] = a + 3;
                        triangles[cursor++] = b; triangles[cursor++] = b + 3; triangles[cursor++] = a + 3;
                    }
                }
            }
            mesh.triangles = triangles;
            filter.sharedMesh = mesh;
        }

        /// <summary>
        /// Lets SilkMath.Range step the seed, which it takes by reference, then returns that new
        /// state; the drawn value itself is discarded.
        /// </summary>
        internal uint NextSeed()
        {
            SilkMath.Range(ref seed, 0f, 1f);
            return seed;
        }

        /// <summary>
        /// Depth-first walk from root that appends non-trigger colliders to Colliders. It stops
        /// when the stack is empty, after 512 visited nodes, or when Colliders is full, and it
        /// ignores any child that would overflow the 128-entry stack.
        /// </summary>
        internal void CacheColliders(Transform root)
        {
            int stackCount = 1, visited = 0;
            scanStack[0] = root;
            while (stackCount > 0 && visited < 512
                   && ColliderCount < Colliders.Length)
            {
                // The popped entry is cleared at once so the stack holds no stale Transform
                // references.
                Transform node = scanStack[--stackCount]; scanStack[stackCount] = null;
                if (node == null) continue;
                visited++;
                // A descendant carrying its own Unit component is skipped along with its whole
                // subtree, so colliders of another unit parented below root are not cached.
                if (node != root && node.GetComponent<Landfall.TABS.Unit>() != null) continue;
                colliderScratch.Clear(); node.GetComponents(colliderScratch);
                for (int index = 0; index < colliderScratch.Count && ColliderCount < Colliders.Length; index++)
                {
                    Collider collider = colliderScratch[index];
                    if (collider != null && !collider.isTrigger) Colliders[ColliderCount++] = collider;
                }
                // Children are pushed in reverse so child 0 is popped and scanned first.
                for (int child = node.childCount - 1; child >= 0 && stackCount < scanStack.Length; child--)
                    scanStack[stackCount++] = node.GetChild(child);
            }
            Array.Clear(scanStack, 0, scanStack.Length); colliderScratch.Clear();
        }

        /// <summary>
        /// Must run before the DrawFiber calls of a frame; vertices are stored relative to
        /// worldOrigin, and the draw object is moved there.
        /// </summary>
        internal void Begin(Vector3 worldOrigin)
        {
            origin = worldOrigin;
            drawObject.transform.position = worldOrigin;
            minimum = maximum = Vector3.zero;
            drawn = 0;
            // Clearing the vertices collapses every fiber index that is not drawn this frame to
            // zero-area triangles at the origin. Normals are not cleared.
            Array.Clear(vertices, 0, vertices.Length);
        }

        /// <summary>
        /// Builds one fiber's tube from Work into the vertex slots of index. It returns without
        /// drawing, and leaves those vertices zeroed, if the radius is below 0.00005, frontFraction
        /// is not positive, or either end of Work is not finite.
        /// </summary>
        internal void DrawFiber(int index, float radius, float frontFraction)
        {
            if (radius < 0.00005f || frontFraction <= 0f
                || !SilkMath.Finite(Work[0]) || !SilkMath.Finite(Work[PointsPerFiber - 1])) return;
            // Points beyond the visible front are clamped onto it; for a stream fiber with
            // frontFraction 0.5, visibleSpan is 12, so points 12 to 24 all sit at Work[12].
            float visibleSpan = Mathf.Clamp01(frontFraction) * (PointsPerFiber - 1);
            // One reference side-direction for the whole fiber, taken across its end-to-end chord,
            // keeps successive rings from twisting against each other.
            Vector3 wideFallback = SilkMath.Perpendicular(SilkMath.Normal(Work[PointsPerFiber - 1] - Work[0], Vector3.forward));
            int baseIndex = index * PointsPerFiber * 3;
            for (int point = 0; point < PointsPerFiber; point++)
            {
                float visual = Mathf.Min(point, visibleSpan);
                int interval = Mathf.Min(PointsPerFiber - 2, (int)visual);
                Vector3 center = Vector3.Lerp(Work[interval], Work[interval + 1], visual - interval);
                Vector3 tangent = SilkMath.Normal(Work[Mathf.Min(point + 1, PointsPerFiber - 1)]
                    - Work[Mathf.Max(point - 1, 0)], Vector3.forward);
                // Removing the tangent component leaves normal3 at right angles to the local
                // direction; SilkMath.Perpendicular(tangent) is passed as the second argument for
                // when wideFallback runs along the tangent.
                Vector3 normal3 = SilkMath.Normal(wideFallback - tangent * Vector3.Dot(wideFallback, tangent),
                    SilkMath.Perpendicular(tangent));
                Vector3 bitangent = Vector3.Cross(tangent, normal3);
                // The radius tapers to zero at point 0 and at the front: with visibleSpan 11.5,
                // point 0 gets 0, point 5 gets the full radius, point 11 half of it, and points 12
                // onward 0.
                float scale = radius * Mathf.Clamp01(visual) * Mathf.Clamp01(visibleSpan - point);
                Vector3 localCenter = center - origin;
                // Bounds grow by the full radius even where the ring is tapered, so the box never
                // under-covers the tube.
                Vector3 bounds = Vector3.one * radius;
                minimum = Vector3.Min(minimum, localCenter - bounds);
                maximum = Vector3.Max(maximum, localCenter + bounds);
                for (int side = 0; side < 3; side++)
                {
                    // The three side directions lie 120 degrees apart around the tangent, and each
                    // also serves as its vertex normal.
                    float a = side == 0 ? 1f : -0.5f;
                    float b = side == 0 ? 0f : (side == 1 ? 0.8660254f : -0.8660254f);
                    Vector3 direction = normal3 * a + bitangent * b;
                    vertices[baseIndex + point * 3 + side] = localCenter + direction * scale;
                    normals[baseIndex + point * 3 + side] = direction;
                }
            }
            drawn++;
        }

        /// <summary>
        /// Uploads the filled buffers and sizes the mesh bounds from the tracked box, padded by
        /// 0.01 so a flat or empty box keeps some extent.
        /// </summary>
        internal void Commit()
        {
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.bounds = new Bounds((minimum + maximum) * 0.5f, maximum - minimum + Vector3.one * 0.01f);
            renderer.enabled = drawn > 0;
            // Reports the new drawn count so the pool's active and peak fiber totals reflect this
            // frame.
            Pool.ChangeVisible(this, drawn);
        }

        /// <summary>
        /// Calling this again on a released slot does nothing. It hides the renderer, clears the
        /// wrap or stream state and hands the slot back.
        /// </summary>
        internal void Release()
        {
            if (!Leased) return;
            Leased = false;
            if (renderer != null) renderer.enabled = false;
            if (Wraps != null)
            {
                Array.Clear(Wraps, 0, Wraps.Length); Array.Clear(Colliders, 0, Colliders.Length);
                Array.Clear(Impacts, 0, Impacts.Length); ColliderCount = ColliderCursor = ImpactHead = ImpactCount = 0;
            }
            if (Streams != null) Array.Clear(Streams, 0, Streams.Length);
            // Return subtracts Visible from the pool total, so Visible is reset only after that
            // call.
            if (Pool != null) Pool.Return(this);
            Visible = 0;
        }

        /// <summary>
        /// Destroys only the mesh; the draw object is parented under the pool's transform and goes
        /// with the pool's GameObject.
        /// </summary>
        internal void Dispose()
        {
            Leased = false;
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }

    // Fixed-capacity pool. When full, Take returns null until a slot is released.
    internal sealed class SilkVisualPool : MonoBehaviour
    {
        /// <summary>
        /// Created on the first Take and cleared in OnDestroy; the static counters below read 0
        /// while it is absent.
        /// </summary>
        private static SilkVisualPool instance;
        /// <summary>
        /// Set on application quit so Take does not create a new pool during shutdown.
        /// </summary>
        private static bool quitting;
        private readonly SilkMeshSlot[] streams = new SilkMeshSlot[SilkVisualBudget.MaxStreams];
        private readonly SilkMeshSlot[] wraps = new SilkMeshSlot[SilkVisualBudget.MaxWraps];
        private readonly Collider[] endpointCandidates = new Collider[32];
        private Material material;
        private int activeStreams, activeWraps, activeFibers, peakFibers, meshCount, misses;
        private int rayFrame = -1, rayCount;

        internal static int CurrentStreams { get { return instance != null ? instance.activeStreams : 0; } }
        internal static int CurrentWraps { get { return instance != null ? instance.activeWraps : 0; } }
        internal static int CurrentFibers { get { return instance != null ? instance.activeFibers : 0; } }
        internal static int PeakFibers { get { return instance != null ? instance.peakFibers : 0; } }
        internal static int MeshCount { get { return instance != null ? instance.meshCount : 0; } }
        internal static int Misses { get { return instance != null ? instance.misses : 0; } }
        internal static int SurfaceRaycasts { get { return instance != null && instance.rayFrame == Time.frameCount ? instance.rayCount : 0; } }
        internal static bool NoShader { get { return instance != null && instance.material == null; } }

        /// <summary>
        /// Leases the first unleased slot of the requested kind, building it on first use with its
        /// array index as the seed number. It returns null while quitting, when no material exists,
        /// or when every slot is leased.
        /// </summary>
        internal static SilkMeshSlot Take(bool wrap)
        {
            if (quitting) return null;
            if (instance == null)
            {
                instance = new GameObject("MothraLarva1961 silk pool"){ hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild }.AddComponent<SilkVisualPool>();
                instance.CreateMaterial();
            }
            // With no supported shader the material stays null, so every later Take also counts a
            // miss and returns null.
            if (instance.material == null) { instance.Miss(); return null; }
            SilkMeshSlot[] slots = wrap ? instance.wraps : instance.streams;
            for (int index = 0; index < slots.Length; index++)
            {
                SilkMeshSlot slot = slots[index];
                if (slot == null)
                {
                    slot = new SilkMeshSlot(instance, wrap, instance.material, index);
                    slots[index] = slot; instance.meshCount++;
                }
                if (slot.Leased) continue;
                slot.Leased = true;
                if (wrap) instance.activeWraps++; else instance.activeStreams++;
                return slot;
            }
            instance.Miss();
            return null;
        }

        /// <summary>
        /// The miss count stops at int.MaxValue instead of wrapping to negative.
        /// </summary>
        private void Miss() { if (misses < int.MaxValue) misses++; }

        // Opaque off-white thread without emission or alpha. Shaders are tried
        // in order; if none is supported no material is created.
        private void CreateMaterial()
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Particles/Standard Surface");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null || !shader.isSupported) shader = Shader.Find("Particles/Standard Unlit");
            if (shader == null || !shader.isSupported)
            {
                return;
            }
            material = new Material(shader);
            material.name = "Larva physical off-white silk (opaque, no emission)";
            material.hideFlags = HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild;
            material.color = new Color(0.97f, 0.965f, 0.94f, 1f);
            SetFloat("_Metallic", 0f); SetFloat("_Glossiness", 0.08f);
            // Standard-shader values for opaque drawing: mode 0, source blend One, destination
            // blend Zero, depth writes on and back-face culling.
            SetFloat("_Mode", 0f); SetFloat("_SrcBlend", 1f); SetFloat("_DstBlend", 0f);
            SetFloat("_ZWrite", 1f); SetFloat("_Cull", 2f);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            material.DisableKeyword("_EMISSION"); material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_SOFTPARTICLES_ON"); material.SetOverrideTag("RenderType", "Opaque");
            // 2000 is Unity's geometry queue, where opaque objects render.
            material.renderQueue = 2000;
        }

        /// <summary>
        /// Properties the chosen fallback shader lacks are skipped.
        /// </summary>
        private void SetFloat(string property, float value) { if (material.HasProperty(property)) material.SetFloat(property, value); }

        internal void ChangeVisible(SilkMeshSlot slot, int count)
        {
            // Applies only the change since the slot's last report; a slot that showed 10 fibers
            // and now draws 7 lowers activeFibers by 3.
            activeFibers += count - slot.Visible; slot.Visible = count;
            peakFibers = Mathf.Max(peakFibers, activeFibers);
        }

        internal void Return(SilkMeshSlot slot)
        {
            // The totals are clamped at zero so they cannot go negative.
            activeFibers = Mathf.Max(0, activeFibers - slot.Visible);
            if (slot.IsWrap) activeWraps = Mathf.Max(0, activeWraps - 1); else activeStreams = Mathf.Max(0, activeStreams - 1);
        }

        // Surface queries are capped per frame.
        internal bool CanSurfaceRaycast()
        {
            // The counter resets lazily the first time it is checked in a new frame, and
            // SurfaceRaycasts reports 0 for a frame in which it was never touched.
            if (rayFrame != Time.frameCount) { rayFrame = Time.frameCount; rayCount = 0; }
            return rayCount < SilkVisualBudget.MaxSurfaceRaycastsPerFrame;
        }
        internal bool SurfaceRaycast(Collider surface, Ray ray, out RaycastHit hit, float distance)
        {
            hit = default(RaycastHit);
            if (!CanSurfaceRaycast()) return false;
            // A cast uses up budget whether or not it hits.
            rayCount++;
            return surface.Raycast(ray, out hit, distance);
        }

        /// <summary>
        /// Finds the collider whose surface lies closest to point, casting along normal. It returns
        /// null when no candidate's hit is within 0.1 units, since squared distances must be below
        /// 0.01.
        /// </summary>
        internal Collider FindEndpoint(Vector3 point, Vector3 normal)
        {
            // Checks at most 32 non-trigger colliders on all layers within 0.08 units of point.
            int count = Physics.OverlapSphereNonAlloc(point, 0.08f, endpointCandidates, ~0,
                QueryTriggerInteraction.Ignore);
            Collider best = null; float bestDistance = 0.01f;
            for (int index = 0; index < count; index++)
            {
                Collider candidate = endpointCandidates[index];
                RaycastHit hit;
                // The ray starts 0.15 above point along normal and reaches 0.3, so it covers 0.15
                // on each side of the surface; candidates that fail SilkMath.SurfaceAlive or get
                // no ray budget are skipped.
                if (!SilkMath.SurfaceAlive(candidate) || !SurfaceRaycast(candidate,
                        new Ray(point + normal * 0.15f, -normal), out hit, 0.3f)) continue;
                float distance = (hit.point - point).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = candidate; }
            }
            // Clearing the shared buffer drops its collider references between calls.
            Array.Clear(endpointCandidates, 0, endpointCandidates.Length);
            return best;
        }

        private void OnApplicationQuit() { quitting = true; }
        private void OnDestroy()
        {
            for (int index = 0; index < streams.Length; index++) if (streams[index] != null) streams[index].Dispose();
            for (int index = 0; index < wraps.Length; index++) if (wraps[index] != null) wraps[index].Dispose();
            if (material != null) Destroy(material);
            // Only the current instance clears the static reference, so destroying an extra pool
            // leaves the live one in place.
            if (instance == this) instance = null;
        }
    }
}
