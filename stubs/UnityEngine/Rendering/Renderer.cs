// Stand-in for the Unity engine: renderers (Renderer, MeshRenderer, MeshFilter, SkinnedMeshRenderer with real skinning
// in BakeMesh, LineRenderer, TrailRenderer) and UnityEngine.Rendering.ShadowCastingMode. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's renderer components by keeping their settings in fields, and nothing reads
    /// the materials, property block or line and trail settings to draw. Only SkinnedMeshRenderer
    /// computes anything: when BakeMesh is called it skins the mesh on the CPU, applying
    /// blend-shape weights and then the bone and bindpose matrices.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Enabled = true;
        [NonSerialized] bool m_InstancedMaterials;
        [NonSerialized] MaterialPropertyBlock m_Block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
                m_InstancedMaterials = false;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); m_InstancedMaterials = false; }
        }

        /// <summary>The renderer's own copies of its materials (made on first use, as in Unity).</summary>
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set => sharedMaterial = value;
        }

        void Instance()
        {
            if (m_InstancedMaterials) return;
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null)
                {
                    var copy = new Material(m_Materials[i]);
                    copy.name = m_Materials[i].name + " (Instance)";
                    m_Materials[i] = copy;
                }
            m_InstancedMaterials = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block = m_Block ?? new MaterialPropertyBlock();
            properties.CopyTo(m_Block);
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Mesh m_Mesh;
        Transform[] m_Bones = new Transform[0];
        Transform m_RootBone;
        Bounds m_LocalBounds;
        bool m_HasLocalBounds;
        float[] m_BlendWeights = new float[0];

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                if (!m_HasLocalBounds && value != null) m_LocalBounds = value.bounds;
            }
        }

        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; } = SkinQuality.Auto;

        public Bounds localBounds
        {
            get => m_HasLocalBounds || m_Mesh == null ? m_LocalBounds : m_Mesh.bounds;
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }

        public float GetBlendShapeWeight(int index) => index >= 0 && index < m_BlendWeights.Length ? m_BlendWeights[index] : 0f;

        public void SetBlendShapeWeight(int index, float value)
        {
            if (m_Mesh == null || index < 0 || index >= m_Mesh.blendShapeCount) return;
            if (m_BlendWeights.Length < m_Mesh.blendShapeCount) Array.Resize(ref m_BlendWeights, m_Mesh.blendShapeCount);
            m_BlendWeights[index] = value;
        }

        /// <summary>World-space skinned vertices and normals: blend shapes, then bones x bindposes weighted per vertex.</summary>
        void Skin(out Vector3[] positions, out Vector3[] normals)
        {
            var src = m_Mesh.RawVertices;
            var srcN = m_Mesh.RawNormals;
            int count = src.Length;
            var verts = (Vector3[])src.Clone();
            var norms = srcN.Length == count ? (Vector3[])srcN.Clone() : null;
            for (int s = 0; s < m_Mesh.m_BlendShapes.Count && s < m_BlendWeights.Length; s++)
            {
                float w = m_BlendWeights[s];
                if (w == 0f) continue;
                var shape = m_Mesh.m_BlendShapes[s];
                float k = shape.Weight != 0f ? w / shape.Weight : 0f;
                for (int i = 0; i < count; i++) verts[i] += shape.DeltaVertices[i] * k;
                if (norms != null && shape.DeltaNormals != null)
                    for (int i = 0; i < count; i++) norms[i] += shape.DeltaNormals[i] * k;
            }
            var weights = m_Mesh.RawBoneWeights;
            var bind = m_Mesh.RawBindposes;
            positions = new Vector3[count];
            normals = norms != null ? new Vector3[count] : null;
            if (weights.Length != count || m_Bones.Length == 0 || bind.Length == 0)
            {
                var m = transform.localToWorldMatrix;
                for (int i = 0; i < count; i++)
                {
                    positions[i] = m.MultiplyPoint3x4(verts[i]);
                    if (normals != null) normals[i] = m.MultiplyVector(norms[i]).normalized;
                }
                return;
            }
            var skin = new Matrix4x4[m_Bones.Length];
            for (int b = 0; b < m_Bones.Length; b++)
                skin[b] = m_Bones[b] != null && b < bind.Length ? m_Bones[b].localToWorldMatrix * bind[b] : transform.localToWorldMatrix;
            for (int i = 0; i < count; i++)
            {
                var bw = weights[i];
                Vector3 p = Vector3.zero, n = Vector3.zero;
                float total = 0f;
                Accumulate(skin, bw.boneIndex0, bw.weight0, verts[i], norms, i, ref p, ref n, ref total);
                Accumulate(skin, bw.boneIndex1, bw.weight1, verts[i], norms, i, ref p, ref n, ref total);
                Accumulate(skin, bw.boneIndex2, bw.weight2, verts[i], norms, i, ref p, ref n, ref total);
                Accumulate(skin, bw.boneIndex3, bw.weight3, verts[i], norms, i, ref p, ref n, ref total);
                if (total <= 0f)
                {
                    p = transform.localToWorldMatrix.MultiplyPoint3x4(verts[i]);
                    if (norms != null) n = transform.localToWorldMatrix.MultiplyVector(norms[i]);
                }
                else if (Math.Abs(total - 1f) > 1e-4f) p /= total;
                positions[i] = p;
                if (normals != null) normals[i] = n.normalized;
            }
        }

        static void Accumulate(Matrix4x4[] skin, int bone, float weight, Vector3 v, Vector3[] norms, int i, ref Vector3 p, ref Vector3 n, ref float total)
        {
            if (weight <= 0f || bone < 0 || bone >= skin.Length) return;
            p += skin[bone].MultiplyPoint3x4(v) * weight;
            if (norms != null) n += skin[bone].MultiplyVector(norms[i]) * weight;
            total += weight;
        }

        /// <summary>Writes the current skinned pose into mesh, in the renderer's space without scale (as Unity does).</summary>
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null || m_Mesh == null) return;
            Skin(out var world, out var worldN);
            var toLocal = useScale ? transform.worldToLocalMatrix
                                   : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var verts = new Vector3[world.Length];
            for (int i = 0; i < world.Length; i++) verts[i] = toLocal.MultiplyPoint3x4(world[i]);
            Vector3[] norms = null;
            if (worldN != null)
            {
                norms = new Vector3[worldN.Length];
                var inv = Quaternion.Inverse(transform.rotation);
                for (int i = 0; i < worldN.Length; i++) norms[i] = inv * worldN[i];
            }
            mesh.SetBaked(m_Mesh, verts, norms ?? new Vector3[0]);
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];

        public int positionCount
        {
            get => m_Positions.Length;
            set { if (value >= 0) Array.Resize(ref m_Positions, value); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            m_Positions[index] = position;
        }

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_Positions.Length; i++) m_Positions[i] = positions[i];
        }

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineTextureMode textureMode { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        /// <summary>
        /// No code here ever adds to this list, so the trail never grows as the object moves,
        /// unlike Unity, which records positions while emitting. Clear only empties this list.
        /// </summary>
        readonly List<KeyValuePair<double, Vector3>> m_Points = new List<KeyValuePair<double, Vector3>>();

        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public void Clear() => m_Points.Clear();
    }
}
