/*
 * Reads a custom binary Mothra model once into a hidden, inactive template GameObject and hands
 * out active copies of it. Load reads, in order: an 8-byte header, three counts, each bone's name,
 * parent index, local matrix and bind matrix, and each vertex's position, normal and four bone
 * weights. It then reads each material's colour and triangle indices, followed by legacy animation
 * clips, and rejects a file with bytes left over. BoneBounds, filled during vertex reading, holds
 * for each bone named first in some vertex's weights a box around those vertices in that bone's
 * local space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Mothra1961.Flight
{
    public static class MothraAssets
    {
        public static readonly Dictionary<string, Bounds> BoneBounds = new Dictionary<string, Bounds>();
        private static GameObject template;

        public static GameObject CreateVisual(string path)
        {
            // Unity's == treats a destroyed template as null, so the template is rebuilt from path
            // only then. Otherwise path is ignored after the first load.
            if (template == null) Load(path);
            var visual = UnityEngine.Object.Instantiate(template);
            visual.hideFlags = HideFlags.None;
            visual.name = "Mothra1961 Visual";
            visual.SetActive(true);
            return visual;
        }
        private static string Str(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > 256) throw new InvalidDataException("Invalid name");
            return Encoding.UTF8.GetString(r.ReadBytes(n));
        }
        /// <summary>
        /// The 16 floats fill the matrix row by row, because the Matrix4x4 indexer is [row,
        /// column].
        /// </summary>
        private static Matrix4x4 Mat(BinaryReader r)
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] = r.ReadSingle();
            return m;
        }

        private static void Load(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "MOTHRA02")
                    throw new InvalidDataException("Invalid Mothra asset");
                int boneCount = r.ReadInt32(), vertexCount = r.ReadInt32(), materialCount = r.ReadInt32();
                // The file must hold exactly 111 bones, 3 to 5,000,000 vertices and 1 to 512
                // materials.
                if (boneCount != 111 || vertexCount < 3 || vertexCount > 5000000 ||
                    materialCount < 1 || materialCount > 512) throw new InvalidDataException("Invalid counts");
                template = new GameObject("Mothra shared asset template");
                template.SetActive(false);
                // The template survives scene loads and stays inactive and hidden. Instantiate
                // copies that inactive state, so CreateVisual has to activate each copy.
                template.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(template);
                var bones = new Transform[boneCount];
                var binds = new Matrix4x4[boneCount];
                var paths = new string[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    string n = Str(r);
                    int parent = r.ReadInt32();
                    var local = Mat(r);
                    binds[i] = Mat(r);
                    var t = new GameObject(n).transform;
                    // A parent must appear before its children. A later parent index finds a
                    // still-null slot and makes the bone a child of nothing.
                    t.SetParent(parent < 0 ? template.transform : bones[parent], false);
                    t.localPosition = local.GetColumn(3);
                    t.localRotation = local.rotation;
                    t.localScale = local.lossyScale;
                    bones[i] = t;
                    // Paths are relative to the template and start at the root bone's own name,
                    // for example Root then Root/Body. This is the form SetCurve expects for
                    // curves on the template's Animation.
                    paths[i] = (parent < 0 ? "" : paths[parent] + "/") + n;
                }
                var vertices = new Vector3[vertexCount];
                var normals = new Vector3[vertexCount];
                var weights = new BoneWeight[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    var w = new BoneWeight {
                        boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
                        weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                    weights[i] = w;
                    // Each vertex counts only toward the bone in its first weight slot, whatever
                    // that weight is. A boneIndex0 outside 0..boneCount-1 throws.
                    var host = bones[w.boneIndex0];
                    var local = host.InverseTransformPoint(vertices[i]);
                    Bounds box;
                    // Bounds is a struct, so the enlarged copy must be stored back. A bone's first
                    // vertex starts a 0.02-wide box centred on itself.
                    if (BoneBounds.TryGetValue(host.name, out box)) { box.Encapsulate(local); BoneBounds[host.name] = box; }
                    else BoneBounds.Add(host.name, new Bounds(local, Vector3.one * 0.02f));
                }
                // UInt32 indices allow more than 65,535 vertices, which the vertex limit permits.
                var mesh = new Mesh { name = "Mothra indexed skinned mesh", indexFormat = IndexFormat.UInt32, vertices = vertices,
                    normals = normals, boneWeights = weights, bindposes = binds, subMeshCount = materialCount };
                var materials = new Material[materialCount];
                for (int i = 0; i < materialCount; i++)
                {
                    var color = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    int indexCount = r.ReadInt32();
                    var indices = new int[indexCount];
                    for (int j = 0; j < indexCount; j++) indices[j] = r.ReadInt32();
                    mesh.SetTriangles(indices, i);
                    materials[i] = new Material(Shader.Find("Standard")) { color = color };
                    materials[i].SetFloat("_Glossiness", 0.08f); materials[i].SetFloat("_Metallic", 0f);
                }
                mesh.RecalculateBounds();
                var renderer = template.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh; renderer.sharedMaterials = materials; renderer.bones = bones; renderer.rootBone = bones[0];
                renderer.localBounds = new Bounds(new Vector3(0f, 15f, 0f), new Vector3(300f, 230f, 170f));
                renderer.updateWhenOffscreen = true;
                // The component stays disabled with playAutomatically off. The clips are only a
                // store that callers sample by hand.
                var anim = template.AddComponent<Animation>(); anim.playAutomatically = false; anim.enabled = false; anim.cullingType = AnimationCullingType.AlwaysAnimate;
                int clipCount = r.ReadInt32();
                string[] suffix = { "localPosition.x", "localPosition.y", "localPosition.z", "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w", "localScale.x", "localScale.y", "localScale.z" };
                for (int c = 0; c < clipCount; c++)
                {
                    string name = Str(r); float duration = r.ReadSingle(); bool loop = r.ReadInt32() != 0; int keyCount = r.ReadInt32();
                    // Curves are indexed as bone × 10 + channel, so bone 3's localRotation.w is
                    // slot 36.
                    var keys = new Keyframe[boneCount * 10][];
                    for (int i = 0; i < keys.Length; i++) keys[i] = new Keyframe[keyCount];
                    for (int k = 0; k < keyCount; k++)
                    {
                        float time = r.ReadSingle();
                        // Each key is one time followed by boneCount × 10 floats, bone by bone in
                        // suffix order. With 111 bones, one key takes 1 + 1110 floats.
                        for (int b = 0; b < boneCount; b++) for (int p = 0; p < 10; p++) keys[b * 10 + p][k] = new Keyframe(time, r.ReadSingle());
                    }
                    var clip = new AnimationClip { name = name, legacy = true, frameRate = 30f, wrapMode = loop ? WrapMode.Loop : WrapMode.ClampForever };
                    for (int b = 0; b < boneCount; b++) for (int p = 0; p < 10; p++)
                    {
                        var ks = keys[b * 10 + p];
                        for (int k = 0; k < keyCount; k++)
                        {
                            // Each tangent is the slope to the neighbouring key on that side,
                            // giving straight segments. The first and last keys get a flat outer
                            // tangent.
                            var key = ks[k]; key.inTangent = k > 0 ? (key.value - ks[k - 1].value) / (key.time - ks[k - 1].time) : 0f;
                            key.outTangent = k + 1 < keyCount ? (ks[k + 1].value - key.value) / (ks[k + 1].time - key.time) : 0f; ks[k] = key;
                        }
                        clip.SetCurve(paths[b], typeof(Transform), suffix[p], new AnimationCurve(ks));
                    }
                    // EnsureQuaternionContinuity flips quaternion key signs so that rotations
                    // interpolate the short way round.
                    clip.EnsureQuaternionContinuity(); anim.AddClip(clip, name);
                }
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing asset data");
            }
        }
    }
}
