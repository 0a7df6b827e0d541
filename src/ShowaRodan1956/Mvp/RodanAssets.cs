/*
 * Loads the Rodan rig and motion bank once into a hidden template that persists across scene
 * loads, and makes playable copies from it. Prepare checks that the rig and the animation list the
 * same bones in the same order. It also measures an overall bounding box and per-bone hit boxes
 * from the mesh vertices, and on any failure it discards the template and rethrows. Clone requires
 * Prepare to have succeeded first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ShowaRodan1956.Motion;
using ShowaRodan1956.Rigging;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    public static class RodanAssets
    {
        public static RodanMotionBank Bank { get; private set; }
        public static Bounds Footprint { get; private set; }
        public static readonly Dictionary<string, Bounds> HitBounds =
            new Dictionary<string, Bounds>();
        /// <summary>
        /// A non-null template marks the assets as prepared; Prepare returns at once while it is
        /// set.
        /// </summary>
        private static RodanLoadedRig template;
        public static double LoadMilliseconds { get; private set; }
        public static int LoadCount { get; private set; }

        public static void Prepare(string folder)
        {
            if (template != null) return;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            template = RodanRigAsset.Load(Path.Combine(folder, "Showa_Rodan_1956.tabsrig"), Path.Combine(folder, "Textures"), true);
            try
            {
                Bank = RodanMotionBank.Load(Path.Combine(folder, "Showa_Rodan_1956.rdanim"));
                // Poses are applied by bone index, so a rig and animation with different bone
                // orders are rejected.
                if (!Bank.Bones.SequenceEqual(template.BoneNames)) throw new InvalidDataException("Rig / animation bone order mismatch");
                Bounds b = new Bounds(Vector3.zero, Vector3.zero);
                bool first = true;
                // Only vertices dominated by one of these bones feed the hit boxes.
                HashSet<string> hitBones = new HashSet<string> { "Pelvis", "Chest", "Neck_02", "Head", "Jaw", "Tail_01", "WingUpper.L", "WingUpper.R", "WingForearm.L", "WingForearm.R", "WingMain.L", "WingMain.R", "Thigh.L", "Thigh.R", "Shin.L", "Shin.R", "Foot.L", "Foot.R" };
                foreach (SkinnedMeshRenderer renderer in template.Renderers)
                {
                    Mesh mesh = renderer.sharedMesh; Vector3[] vertices = mesh.vertices; BoneWeight[] weights = mesh.boneWeights;
                    // The first vertex seeds the box, so it never includes the zero point unless a
                    // vertex lies there.
                    foreach (Vector3 v in vertices) { if (first) { b = new Bounds(v, Vector3.zero); first = false; } else b.Encapsulate(v); }
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        // Picks the largest of the four skin weights; a vertex is kept only when
                        // that bone is listed and weighs at least 0.28.
                        BoneWeight w = weights[i]; int bone = w.boneIndex0; float weight = w.weight0;
                        if (w.weight1 > weight) { bone = w.boneIndex1; weight = w.weight1; }
                        if (w.weight2 > weight) { bone = w.boneIndex2; weight = w.weight2; }
                        if (w.weight3 > weight) { bone = w.boneIndex3; weight = w.weight3; }
                        string name = template.BoneNames[bone];
                        if (!hitBones.Contains(name) || weight < 0.28f) continue;
                        // The vertex is read as local to the visual root, moved to world space,
                        // then into the bone's own space, so each hit box rides with its bone.
                        Vector3 local = template.Bones[bone].InverseTransformPoint(template.Visual.transform.TransformPoint(vertices[i]));
                        Bounds old;
                        // Boxes are keyed by bone name and keep growing across all renderers.
                        if (HitBounds.TryGetValue(name, out old)) old.Encapsulate(local); else old = new Bounds(local, Vector3.zero);
                        HitBounds[name] = old;
                    }
                }
                // Keeps the mesh box's center and widens it by 2 along x and 3 along z, with no
                // change in height.
                Footprint = new Bounds(new Vector3(b.center.x, b.center.y, b.center.z), b.size + new Vector3(2, 0, 3));
                template.Visual.name = "Rodan 1956 immutable cached template"; template.Visual.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(template.Visual); LoadCount++; LoadMilliseconds = watch.Elapsed.TotalMilliseconds;
            }
            catch { template.Dispose(); template = null; Bank = null; throw; }
        }

        public static RodanLoadedRig Clone()
        {
            if (template == null) throw new InvalidOperationException("Rodan assets not prepared");
            GameObject visual = UnityEngine.Object.Instantiate(template.Visual); visual.name = "Showa Rodan 1956";
            // Duplicate transform names in the copy would make ToDictionary throw.
            Dictionary<string, Transform> byName = visual.GetComponentsInChildren<Transform>(true).ToDictionary(t => t.name, t => t);
            RodanLoadedRig loaded = new RodanLoadedRig { Visual = visual, BoneNames = template.BoneNames, Rest = template.Rest, Poses = template.Poses };
            loaded.Bones = template.BoneNames.Select(n => byName[n]).ToArray(); loaded.Renderers = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // The copy is posed at rest before it is activated.
            loaded.ResetPose(); visual.SetActive(true); return loaded;
        }
    }
}
