/*
 * Reads a custom binary rig file and builds a Unity skeleton, skinned meshes, materials and named
 * poses from it. The file holds an 8-byte header, then bones, materials, meshes and poses in that
 * order. Each section opens with a bounded count, and the file must end exactly after the last
 * pose. Load returns a RodanLoadedRig that owns every created object, and its Dispose destroys
 * them. If parsing fails part way, whatever was built is disposed before the exception is
 * rethrown. In stylized mode, materials come from RodanPalette instead of the file's texture set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ShowaRodan1956.Rigging
{
    public sealed class RodanLoadedRig : IDisposable
    {
        public UnityEngine.GameObject Visual;
        /// <summary>
        /// Bones, BoneNames and Rest are parallel arrays in file order, where every parent comes
        /// before its children.
        /// </summary>
        public Transform[] Bones;
        public SkinnedMeshRenderer[] Renderers;
        public RodanRigPose[] Poses;
        public string[] BoneNames;
        public Matrix4x4[] Rest;
        internal Mesh[] Meshes;
        internal Material[] Materials;
        internal Texture2D[] Textures;
        /// <summary>
        /// Returns the first bone with exactly that name, or null when none matches.
        /// </summary>
        public Transform Bone(string name) { int i = Array.IndexOf(BoneNames, name); return i < 0 ? null : Bones[i]; }
        /// <summary>
        /// First throws InvalidOperationException when no pose has the name.
        /// </summary>
        public void ApplyPose(string name) { var pose = Poses.First(x => x.Name == name); ApplyLocal(pose.Local); }
        public void ResetPose() { ApplyLocal(Rest); }
        /// <summary>
        /// Only translation (column 3) and rotation are taken from each matrix, and scale is forced
        /// to one. values must hold a matrix for every bone, in bone order.
        /// </summary>
        void ApplyLocal(Matrix4x4[] values)
        {
            for (int i = 0; i < Bones.Length; i++)
            {
                var m = values[i];
                Bones[i].localPosition = m.GetColumn(3);
                Bones[i].localRotation = m.rotation;
                Bones[i].localScale = Vector3.one;
            }
        }
        public void Dispose()
        {
            // Destroying Visual also removes the bone and renderer GameObjects parented under it.
            if (Visual != null) UnityEngine.Object.Destroy(Visual);
            if (Meshes != null) foreach (var x in Meshes) if (x != null) UnityEngine.Object.Destroy(x);
            if (Materials != null) foreach (var x in Materials) if (x != null) UnityEngine.Object.Destroy(x);
            if (Textures != null) foreach (var x in Textures) if (x != null) UnityEngine.Object.Destroy(x);
            Visual = null;
        }
    }

    public static class RodanRigAsset
    {
        /// <summary>
        /// An Int32 byte count from 0 to 2048, followed by that many UTF-8 bytes. A short read
        /// throws EndOfStreamException.
        /// </summary>
        static string Str(BinaryReader r) { int n = r.ReadInt32(); if (n < 0 || n > 2048) throw new InvalidDataException("Invalid Rodan string"); byte[] b = r.ReadBytes(n); if (b.Length != n) throw new EndOfStreamException(); return Encoding.UTF8.GetString(b); }
        static Matrix4x4 Mat(BinaryReader r)
        {
            Matrix4x4 m = default;
            // Sixteen floats in row-major order, so translation lands in column 3, where
            // ApplyLocal and Load read it.
            for (int row = 0; row < 4; row++) for (int col = 0; col < 4; col++) m[row, col] = r.ReadSingle();
            return m;
        }
        static int Count(BinaryReader r, int max)
        {
            int n = r.ReadInt32();
            // A count of zero is rejected too, so every section must hold at least one entry.
            if (n < 1 || n > max) throw new InvalidDataException("Invalid Rodan count");
            return n;
        }
        static string TexturePath(string folder, string name)
        {
            // Any directory part is rejected. For example, "sub/a.png" yields "a.png" from
            // GetFileName, fails the comparison and throws, so reads stay inside the texture
            // folder.
            if (Path.GetFileName(name) != name) throw new InvalidDataException("Unexpected texture path");
            return Path.Combine(folder, name);
        }
        static Texture2D ReadTexture(string folder, string name, bool linear, List<Texture2D> owned)
        {
            // LoadImage resizes the 2x2 texture to the image's own size. linear is true for the
            // normal and gloss maps, which hold data rather than colour.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
            // The texture is added to owned before decoding, so a failed decode is still destroyed
            // with the rig.
            owned.Add(tex);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(TexturePath(folder, name)))) throw new InvalidDataException("Invalid Rodan texture " + name);
            tex.name = name;
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }
        public static RodanLoadedRig Load(string file, string textureFolder, bool stylized = false)
        {
            RodanLoadedRig rig = new RodanLoadedRig();
            var owned = new List<Texture2D>();
            // Created before the try, so the catch can dispose it along with any bones already
            // parented to it.
            rig.Visual = new GameObject("Showa Rodan 1956 | rig only");
            // Meshes and materials are stored in the rig as they are built. On any exception, the
            // catch hands over the textures made so far, disposes the rig and rethrows.
            try
            {
                using (var r = new BinaryReader(File.OpenRead(file)))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "RODANR01") throw new InvalidDataException("Invalid Rodan rig header");
                    int boneCount = Count(r, 256);
                    rig.Bones = new Transform[boneCount]; rig.BoneNames = new string[boneCount]; rig.Rest = new Matrix4x4[boneCount];
                    var binds = new Matrix4x4[boneCount];
                    for (int i = 0; i < boneCount; i++)
                    {
                        string name = Str(r); int parent = r.ReadInt32();
                        // A parent must come earlier in the file, or be -1 for the root, so
                        // rig.Bones[parent] already exists and cycles cannot form. For example,
                        // bone 3 may name -1, 0, 1 or 2, but not 3.
                        if (parent >= i || parent < -1) throw new InvalidDataException("Invalid Rodan bone hierarchy");
                        // The local rest matrix is read first and the bind pose second.
                        Matrix4x4 local = Mat(r); binds[i] = Mat(r);
                        var t = new GameObject(name).transform;
                        t.SetParent(parent < 0 ? rig.Visual.transform : rig.Bones[parent], false);
                        t.localPosition = local.GetColumn(3); t.localRotation = local.rotation; t.localScale = Vector3.one;
                        rig.Bones[i] = t; rig.BoneNames[i] = name; rig.Rest[i] = local;
                    }
                    int materialCount = Count(r, 16);
                    // In stylized mode, two extra slots follow the file's materials, at
                    // materialCount and materialCount + 1.
                    rig.Materials = new Material[materialCount + (stylized ? 2 : 0)];
                    for (int i = 0; i < materialCount; i++)
                    {
                        string name = Str(r), diffuse = Str(r), normal = Str(r), gloss = Str(r); float bump = r.ReadSingle();
                        if (stylized)
                        {
                            // In stylized mode, only material 4 loads its diffuse texture. The
                            // other names are still read so the stream stays aligned.
                            rig.Materials[i] = ShowaRodan1956.Rigging.RodanPalette.Create(
                                i,
                                (i + 1).ToString("D2") + " Rodan matte " + name,
                                i == 4
                                    ? ReadTexture(textureFolder, diffuse, false, owned)
                                    : null);
                            continue;
                        }
                        Texture2D d = ReadTexture(textureFolder, diffuse, false, owned);
                        Texture2D n = ReadTexture(textureFolder, normal, true, owned);
                        Texture2D g = ReadTexture(textureFolder, gloss, true, owned);
                        // Normal map: R=X, correct OpenGL Y, B=Z. Unity standard expects DXTnm (A=X, G=Y, B=Z).
                        var N = n.GetPixels32();
                        // For example, pixel (200, 90, 255, 255) becomes (255, 90, 255, 200).
                        for (int q = 0; q < N.Length; q++) N[q] = new Color32(255, N[q].g, 255, N[q].r);
                        n.SetPixels32(N); n.Apply();
                        // Source gloss is inverse Phong roughness; Standard needs metallic-to-smoothness alpha.
                        var G = g.GetPixels32();
                        // Example: a red value of 40 becomes alpha 40.
                        for (int q = 0; q < G.Length; q++) G[q] = new Color32(0, 0, 0, G[q].r);
                        g.SetPixels32(G); g.Apply();
                        var m = new Material(Shader.Find("Standard")) { name = name, color = Color.white, mainTexture = d };
                        m.SetFloat("_Metallic", 0f); m.SetTexture("_BumpMap", n); m.SetFloat("_BumpScale", bump); m.EnableKeyword("_NORMALMAP");
                        m.SetTexture("_MetallicGlossMap", g); m.SetFloat("_GlossMapScale", 1f); m.EnableKeyword("_METALLICGLOSSMAP");
                        // Runs after the Standard setup and receives the same index and bump
                        // value.
                        ShowaRodan1956.Rigging.RodanSuitMaterial.Apply(m, i, bump);
                        rig.Materials[i] = m;
                    }
                    if (stylized)
                    {
                        rig.Materials[materialCount] = ShowaRodan1956.Rigging.RodanPalette.Create(
                            6, "07 Rodan upper bill | dark brown horn", null);
                        rig.Materials[materialCount + 1] = ShowaRodan1956.Rigging.RodanPalette.Create(
                            7, "08 Rodan mandible | shaded horn", null);
                    }
                    int meshCount = Count(r, 64); rig.Renderers = new SkinnedMeshRenderer[meshCount]; rig.Meshes = new Mesh[meshCount];
                    for (int mi = 0; mi < meshCount; mi++)
                    {
                        string name = Str(r); int materialIndex = r.ReadInt32();
                        // Checked only against the file's own materials. In stylized mode,
                        // MaterialSlot chooses the final slot, which may be one of the extras.
                        if (materialIndex < 0 || materialIndex >= materialCount) throw new InvalidDataException("Invalid material index");
                        // Up to 5,000,000 vertices and 15,000,000 indices. Indices are read as
                        // triangles, so their count must be a multiple of 3.
                        int vcount = Count(r, 5000000), icount = Count(r, 15000000);
                        if (icount % 3 != 0) throw new InvalidDataException("Invalid triangle count");
                        var verts = new Vector3[vcount]; var normals = new Vector3[vcount]; var uvs = new Vector2[vcount]; var weights = new BoneWeight[vcount];
                        for (int v = 0; v < vcount; v++)
                        {
                            verts[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            normals[v] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                            uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                            // Each vertex record holds 3 position, 3 normal and 2 UV floats, then
                            // four Int32 bone indices and four float weights: 64 bytes in all.
                            var w = new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                            // Weights must sum to 1 within 0.0001. For example, 0.5, 0.3, 0.2, 0
                            // passes, while 0.5, 0.5, 0.5, 0 throws.
                            if (w.boneIndex0 < 0 || w.boneIndex0 >= boneCount || w.boneIndex1 < 0 || w.boneIndex1 >= boneCount || w.boneIndex2 < 0 || w.boneIndex2>=boneCount || w.boneIndex3<0 || w.boneIndex3 >= boneCount || Mathf.Abs(w.weight0+w.weight1+w.weight2+w.weight3-1f)>0.0001f) throw new InvalidDataException("Invalid bone weights");
                            weights[v] = w;
                        }
                        int[] tris = new int[icount];
                        for (int t = 0; t < icount; t++) { tris[t] = r.ReadInt32(); if (tris[t] < 0 || tris[t] >= vcount) throw new InvalidDataException("Invalid vertex index"); }
                        // 32-bit indices let a mesh use more vertices than 16-bit indices can
                        // address.
                        var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                        // Triangles are assigned last, after the vertices they index exist.
                        mesh.vertices = verts; mesh.normals = normals; mesh.uv = uvs; mesh.boneWeights = weights; mesh.bindposes = binds; mesh.triangles = tris;
                        // Tangents need the normals and UVs set above, and the normal maps rely on
                        // them.
                        mesh.RecalculateBounds(); mesh.RecalculateTangents(); rig.Meshes[mi] = mesh;
                        var go = new GameObject(name); go.transform.SetParent(rig.Visual.transform, false);
                        var sr = go.AddComponent<SkinnedMeshRenderer>(); sr.sharedMesh = mesh;
                        sr.sharedMaterial = rig.Materials[stylized
                            ? ShowaRodan1956.Rigging.RodanPalette.MaterialSlot(name, materialIndex, materialCount)
                            : materialIndex];
                        // Every renderer gets the full bone array, so the file's bone indices and
                        // the shared bind poses map onto it directly.
                        sr.bones = rig.Bones; sr.rootBone = rig.Bones[0];
                        sr.quality = SkinQuality.Bone4;
                        sr.updateWhenOffscreen = true;
                        sr.localBounds = new Bounds(new Vector3(0f, 45f, 0f), new Vector3(240f, 210f, 220f));
                        rig.Renderers[mi] = sr;
                    }
                    int poseCount = Count(r, 128); rig.Poses = new RodanRigPose[poseCount];
                    for (int p = 0; p < poseCount; p++)
                    {
                        // One local matrix per bone, in bone order, matching what ApplyLocal
                        // indexes.
                        var pose = new RodanRigPose { Name = Str(r), Local = new Matrix4x4[boneCount] };
                        for (int i = 0; i < boneCount; i++) pose.Local[i] = Mat(r);
                        rig.Poses[p] = pose;
                    }
                    // Leftover bytes after the last pose fail the load instead of being ignored.
                    if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected trailing Rodan data");
                }
                // Keeping the textures on the rig lets Dispose destroy them, including the normal
                // and gloss maps that are otherwise referenced only by materials.
                rig.Textures = owned.ToArray();
                return rig;
            }
            catch { rig.Textures = owned.ToArray(); rig.Dispose(); throw; }
        }
    }
}
