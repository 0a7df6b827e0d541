// Stand-in for the Unity engine: UnityEngine.Mesh, BoneWeight and UnityEngine.Rendering.IndexFormat (vertex data in memory).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    [Serializable]
    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_UV = new Vector2[0];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        Bounds m_Bounds;
        IndexFormat m_IndexFormat = IndexFormat.UInt16;
        internal List<BlendShape> m_BlendShapes = new List<BlendShape>();

        internal sealed class BlendShape
        {
            public string Name;
            public float Weight;
            public Vector3[] DeltaVertices;
            public Vector3[] DeltaNormals;
        }

        public Mesh() { }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public Vector3[] vertices
        {
            get => Copy(m_Vertices);
            set
            {
                var v = Copy(value);
                int max = -1;
                foreach (var sub in m_SubMeshes) foreach (int i in sub) if (i > max) max = i;
                if (max >= v.Length)
                {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }
                if (v.Length != m_Vertices.Length)
                {
                    Resize(ref m_Normals, v.Length); Resize(ref m_Tangents, v.Length); Resize(ref m_UV, v.Length);
                    Resize(ref m_Colors, v.Length); Resize(ref m_BoneWeights, v.Length);
                }
                m_Vertices = v;
            }
        }

        static void Resize<T>(ref T[] channel, int count)
        {
            if (channel.Length != 0) Array.Resize(ref channel, count);
        }

        public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = CheckChannel(value, "normals"); }
        public Vector4[] tangents { get => Copy(m_Tangents); set => m_Tangents = CheckChannel(value, "tangents"); }
        public Vector2[] uv { get => Copy(m_UV); set => m_UV = CheckChannel(value, "uv"); }
        public Color[] colors { get => Copy(m_Colors); set => m_Colors = CheckChannel(value, "colors"); }
        public BoneWeight[] boneWeights { get => Copy(m_BoneWeights); set => m_BoneWeights = CheckChannel(value, "boneWeights"); }
        public Matrix4x4[] bindposes { get => Copy(m_Bindposes); set => m_Bindposes = Copy(value); }

        T[] CheckChannel<T>(T[] value, string channel)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                // On a length mismatch, only normals keep their previous data. Tangents, uv,
                // colors and boneWeights are emptied instead. Unity logs the same error but leaves
                // the existing channel unchanged.
                return channel == "normals" ? (T[])(object)m_Normals : new T[0];
            }
            return Copy(value);
        }

        public IndexFormat indexFormat { get => m_IndexFormat; set => m_IndexFormat = value; }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) return;
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
            }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                if (!ValidIndices(value)) return;
                m_SubMeshes = new List<int[]> { Copy(value) };
                RecalculateBounds();
            }
        }

        bool ValidIndices(int[] indices)
        {
            if (indices == null) return false;
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return false;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + m_Vertices.Length);
                    return false;
                }
                if (m_IndexFormat == IndexFormat.UInt16 && i > 65535)
                {
                    Debug.LogError("Failed setting triangles. Index " + i + " does not fit the 16 bit index format.");
                    return false;
                }
            }
            return true;
        }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            if (!ValidIndices(triangles)) return;
            m_SubMeshes[submesh] = Copy(triangles);
            if (calculateBounds) RecalculateBounds();
        }

        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted vertex normals from the triangles.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var sub in m_SubMeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    var face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>Tangents from the UV gradients of each triangle (w = handedness).</summary>
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            if (m_UV.Length != count || m_Normals.Length != count) { m_Tangents = new Vector4[count]; return; }
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            foreach (var sub in m_SubMeshes)
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    Vector2 d1 = m_UV[b] - m_UV[a], d2 = m_UV[c] - m_UV[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var t = (e1 * d2.y - e2 * d1.y) * r;
                    var bt = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += t; tan[b] += t; tan[c] += t;
                    bit[a] += bt; bit[b] += bt; bit[c] += bt;
                }
            m_Tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = m_Normals[i];
                var t = Vector3.ProjectOnPlane(tan[i], n).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        /// <summary>
        /// The body is empty in this stub. In Unity, MarkDynamic is only a hint that the mesh's
        /// buffers will be updated often, so no mesh data changes there either.
        /// </summary>
        public void MarkDynamic() { }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored, so both overloads do the same here. In Unity, passing true
        /// keeps the vertex attribute layout. Bindposes and indexFormat survive the clear in this
        /// stub.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_UV = new Vector2[0];
            m_Colors = new Color[0];
            m_BoneWeights = new BoneWeight[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Bounds = new Bounds();
            m_BlendShapes.Clear();
        }

        // ---- Blend shapes (one frame each) ----

        public int blendShapeCount => m_BlendShapes.Count;

        /// <summary>
        /// deltaTangents is ignored in this stub, whereas Unity stores it with the frame. A
        /// deltaNormals array of the wrong length is silently dropped here.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != m_Vertices.Length)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaVertices is not the same length as the vertex count.");
            // A second frame for an existing name throws in this stub. Unity instead appends
            // another frame to that blend shape, which must have a higher frame weight than the
            // last.
            if (GetBlendShapeIndex(shapeName) >= 0)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: blend shape '" + shapeName + "' already exists.");
            m_BlendShapes.Add(new BlendShape
            {
                Name = shapeName,
                Weight = frameWeight,
                DeltaVertices = Copy(deltaVertices),
                DeltaNormals = deltaNormals != null && deltaNormals.Length == m_Vertices.Length ? Copy(deltaNormals) : null
            });
        }

        public int GetBlendShapeIndex(string blendShapeName)
        {
            for (int i = 0; i < m_BlendShapes.Count; i++)
                if (m_BlendShapes[i].Name == blendShapeName) return i;
            return -1;
        }

        internal Vector3[] RawVertices => m_Vertices;
        internal Vector3[] RawNormals => m_Normals;
        internal BoneWeight[] RawBoneWeights => m_BoneWeights;
        internal Matrix4x4[] RawBindposes => m_Bindposes;

        /// <summary>Replaces this mesh's data with baked vertex data (used by SkinnedMeshRenderer.BakeMesh).</summary>
        internal void SetBaked(Mesh source, Vector3[] verts, Vector3[] norms)
        {
            Clear();
            m_IndexFormat = source.m_IndexFormat;
            m_Vertices = verts;
            m_Normals = norms;
            m_Tangents = Copy(source.m_Tangents);
            m_UV = Copy(source.m_UV);
            m_Colors = Copy(source.m_Colors);
            m_SubMeshes = new List<int[]>();
            foreach (var s in source.m_SubMeshes) m_SubMeshes.Add(Copy(s));
            RecalculateBounds();
        }

        internal override Object CloneAsset()
        {
            var copy = new Mesh();
            copy.m_Vertices = Copy(m_Vertices);
            copy.m_Normals = Copy(m_Normals);
            copy.m_Tangents = Copy(m_Tangents);
            copy.m_UV = Copy(m_UV);
            copy.m_Colors = Copy(m_Colors);
            copy.m_BoneWeights = Copy(m_BoneWeights);
            copy.m_Bindposes = Copy(m_Bindposes);
            copy.m_SubMeshes = new List<int[]>();
            foreach (var s in m_SubMeshes) copy.m_SubMeshes.Add(Copy(s));
            copy.m_Bounds = m_Bounds;
            copy.m_IndexFormat = m_IndexFormat;
            foreach (var b in m_BlendShapes)
                copy.m_BlendShapes.Add(new BlendShape { Name = b.Name, Weight = b.Weight, DeltaVertices = Copy(b.DeltaVertices), DeltaNormals = b.DeltaNormals == null ? null : Copy(b.DeltaNormals) });
            return copy;
        }
    }
}
