// Stand-in for the Unity engine: Camera (projection math, Render that only clears its target, onPreCull),
// Light, and UnityEngine.Rendering.CommandBuffer / CameraEvent / BlendMode / CullMode (recorded, never executed).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        /// <summary>Screen size the stand-in player pretends to have.</summary>
        internal const int ScreenWidth = 1920, ScreenHeight = 1080;

        [NonSerialized] readonly Dictionary<CameraEvent, List<CommandBuffer>> m_Buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();
        float m_Aspect = -1f;

        internal static void ResetStatics()
        {
            onPreCull = null;
            RenderTexture.active = null;
        }

        /// <summary>The first enabled camera tagged "MainCamera" on an active object.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in GameObject.s_All)
                {
                    if (go.m_Destroyed || go.tag != "MainCamera" || !go.activeInHierarchy) continue;
                    var cam = go.GetComponent<Camera>();
                    if (cam != null && cam.enabled) return cam;
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var go in GameObject.s_All)
                {
                    if (go.m_Destroyed || !go.activeInHierarchy) continue;
                    foreach (var c in go.m_Components)
                        if (c is Camera cam && cam.enabled && !cam.m_Destroyed) list.Add(cam);
                }
                return list.ToArray();
            }
        }

        public CameraType cameraType { get; set; } = CameraType.Game;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : ScreenWidth;
        public int pixelHeight => targetTexture != null ? targetTexture.height : ScreenHeight;

        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight;
            set => m_Aspect = value;
        }

        /// <summary>
        /// This property is get-only in the stub. In Unity, worldToCameraMatrix can also be
        /// assigned to override the transform.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                // Camera space looks down -Z (OpenGL convention), so flip z of the camera's local space.
                var m = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                return m;
            }
        }

        /// <summary>
        /// The matrix is get-only and always rebuilt from the fields in this stub. In Unity,
        /// projectionMatrix can also be assigned a custom matrix.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                var p = new Matrix4x4();
                float n = nearClipPlane, f = farClipPlane;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    p.m00 = 1f / w; p.m11 = 1f / h; p.m22 = -2f / (f - n); p.m23 = -(f + n) / (f - n); p.m33 = 1f;
                }
                else
                {
                    float t = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                    p.m00 = t / aspect; p.m11 = t; p.m22 = -(f + n) / (f - n); p.m23 = -2f * f * n / (f - n); p.m32 = -1f;
                }
                return p;
            }
        }

        /// <summary>Viewport point: x, y in 0..1 across the view, z = distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w;
            if (Math.Abs(w) < 1e-12f) w = 1e-12f;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!m_Buffers.TryGetValue(evt, out var list)) m_Buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (m_Buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        /// <summary>Fires the camera callbacks and clears the target; no geometry is drawn.</summary>
        public void Render()
        {
            RaiseCallbacks(this);
            // Skybox fills the target with backgroundColor in this stub, whereas Unity draws the
            // skybox. Depth and Nothing leave the texture as it was.
            if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
                targetTexture.Clear(backgroundColor);
        }

        internal static void RaiseCallbacks(Camera cam)
        {
            try
            {
                // Only onPreCull is raised in this stub. For each camera render, Unity also fires
                // onPreRender and onPostRender.
                onPreCull?.Invoke(cam);
            }
            catch (Exception e) { Debug.LogException(e, cam); }
        }

        /// <summary>End of a player frame: every enabled camera "renders" (callbacks only).</summary>
        internal static void RenderAll()
        {
            foreach (var cam in allCameras) RaiseCallbacks(cam);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeDepthTexture = 0, AfterDepthTexture, BeforeForwardOpaque = 8, AfterForwardOpaque, BeforeForwardAlpha = 14, AfterForwardAlpha, BeforeImageEffects = 18, AfterImageEffects, AfterEverything = 20 }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }

    public struct RenderTargetIdentifier
    {
        internal BuiltinRenderTextureType m_Type;
        internal Texture m_Texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { m_Type = type; m_Texture = null; }
        public RenderTargetIdentifier(Texture tex) { m_Type = BuiltinRenderTextureType.None; m_Texture = tex; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>A recorded list of render commands; the stand-in keeps the count, nothing executes.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        int m_Count;

        public void Clear() => m_Count = 0;
        public void Release() => m_Count = 0;
        public void Dispose() => Release();
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => m_Count++;
        public void SetRenderTarget(RenderTargetIdentifier rt) => m_Count++;

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            m_Count++;
        }
    }
}
