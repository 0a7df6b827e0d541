/*
 * Redraws the already rendered frame through small rippling meshes placed near each registered
 * chest, giving a local heat shimmer. Instances live in a static list: the first Attach creates
 * the shared material and hooks Camera.onPreCull, and the last Dispose unhooks it and frees every
 * per-camera resource. Before each camera culls, BeforeCamera picks up to four visible instances
 * and keeps one SceneView per camera, holding a half-resolution copy texture and a command buffer.
 * It rebuilds that buffer to copy the camera target and then draw each chosen mesh sampling that
 * copy at displaced coordinates. Cameras with nothing to draw lose their SceneView.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShowaRodan1956.Mvp
{
    /// <summary>
    /// Captures the already rendered scene and redraws it through a distorted mesh near the chest.
    /// </summary>
    internal sealed class RodanHeatHaze : System.IDisposable
    {
        /// <summary>
        /// An 11 by 7 vertex grid gives 10 by 6 quads; at most four shimmers are drawn per camera.
        /// </summary>
        private const int Columns = 11, Rows = 7, MaximumWarps = 4;
        /// <summary>
        /// The buffer runs before the forward transparent pass, so the copied frame holds what was
        /// rendered up to that point.
        /// </summary>
        private const CameraEvent DrawTime = CameraEvent.BeforeForwardAlpha;
        private static readonly int MainTexture = Shader.PropertyToID("_MainTex");
        private static readonly List<RodanHeatHaze> sources = new List<RodanHeatHaze>();
        private static readonly Dictionary<Camera, SceneView> views = new Dictionary<Camera, SceneView>();
        private static readonly List<Camera> retiredCameras = new List<Camera>();
        /// <summary>
        /// Scratch slots for the instances chosen for the current camera, set back to null after
        /// drawing.
        /// </summary>
        private static readonly RodanHeatHaze[] visible = new RodanHeatHaze[MaximumWarps];
        private static Material material;
        private readonly Transform chest, root;
        private readonly Mesh mesh;
        private readonly Vector3[] vertices = new Vector3[Columns * Rows];
        private readonly Vector2[] uvs = new Vector2[Columns * Rows];
        private readonly Color[] colors = new Color[Columns * Rows];
        public float Strength;
        public int Draws { get; private set; }

        private RodanHeatHaze(Transform chest, Transform root)
        {
            this.chest = chest; this.root = root;
            mesh = new Mesh { name = "Rodan local heat warp" };
            mesh.MarkDynamic();
            mesh.vertices = vertices;
            // Each quad is two triangles, so 10 × 6 quads × 6 = 360 indices. Vertex a is at (row,
            // column) and b is the same column one row up.
            int[] triangles = new int[(Columns - 1) * (Rows - 1) * 6];
            int at = 0;
            for (int row = 0; row < Rows - 1; row++)
            {
                for (int column = 0; column < Columns - 1; column++)
                {
                    int a = row * Columns + column, b = a + Columns;
                    triangles[at++] = a; triangles[at++] = b; triangles[at++] = a + 1;
                    triangles[at++] = a + 1; triangles[at++] = b; triangles[at++] = b + 1;
                }
            }
            mesh.triangles = triangles;
        }

        /// <summary>
        /// Returns null, and draws nothing, when the shader is missing or unsupported or ARGB32
        /// render textures are not available; callers must handle null.
        /// </summary>
        public static RodanHeatHaze Attach(Transform chest, Transform root, Shader shader)
        {
            if (shader == null || !shader.isSupported || !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32))
            {
                return null;
            }

            // The first instance creates the material shared by all instances and subscribes to
            // the camera callback once.
            if (sources.Count == 0)
            {
                material = new Material(shader) { name = "Rodan sampled heat shimmer" };
                Camera.onPreCull += BeforeCamera;
            }

            RodanHeatHaze result = new RodanHeatHaze(chest, root);
            sources.Add(result);
            return result;
        }

        public void Dispose()
        {
            // Only registered instances are removed, so a second Dispose does nothing.
            if (!sources.Remove(this))
            {
                return;
            }

            Object.Destroy(mesh);
            // Shared material, callback and views stay while any instance remains.
            if (sources.Count > 0)
            {
                return;
            }

            Camera.onPreCull -= BeforeCamera;
            foreach (KeyValuePair<Camera, SceneView> pair in views)
            {
                pair.Value.Release(pair.Key);
            }
            views.Clear();
            Object.Destroy(material);
            material = null;
        }

        /// <summary>
        /// The shimmer centre sits 5 units above the chest and 8 units behind it along the root's
        /// forward.
        /// </summary>
        private Vector3 Center => chest.position + Vector3.up * 5f - root.forward * 8f;

        private bool VisibleFrom(Camera camera)
        {
            // A weak effect, destroyed transforms or an inactive root hide the shimmer.
            if (Strength < 0.025f || chest == null || root == null || !root.gameObject.activeInHierarchy)
            {
                return false;
            }

            Vector3 center = Center;
            // Anything farther than 360 units from the camera is skipped.
            if ((center - camera.transform.position).sqrMagnitude > 360f * 360f)
            {
                return false;
            }

            Vector3 viewport = camera.WorldToViewportPoint(center);
            // The centre must be more than 22 units in front of the camera and within a margin
            // around the viewport, so a shimmer partly on screen still draws.
            return viewport.z > 22f && viewport.x > -0.18f && viewport.x < 1.18f && viewport.y > -0.2f && viewport.y < 1.2f;
        }

        private void Draw(Camera camera, SceneView view)
        {
            Vector3 center = Center;
            // The grid is laid out along the camera's right and up vectors, so it always faces
            // that camera.
            Vector3 right = camera.transform.right, up = camera.transform.up;
            float time = Time.time * 5.2f, amount = Mathf.Lerp(0.3f, 1f, Strength);
            for (int row = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++)
                {
                    int at = row * Columns + column;
                    // x runs -1..1 over columns and y -1..1 over rows. Shape is 1 in the middle
                    // and eases to 0 at the ellipse edge: x=0.6, y=0 gives (1-0.36)×1.8 = 1.15,
                    // clamped to 1, while x=1, y=0 gives 0.
                    float x = column * 2f / (Columns - 1) - 1f, y = row * 2f / (Rows - 1) - 1f;
                    float shape = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - x * x - y * y) * 1.8f));
                    // The grid spans 98 by 48 world units around the centre.
                    Vector3 world = center + right * (x * 49f) + up * (y * 24f);
                    // The vertex's own viewport position becomes its UV into the copied frame, so
                    // without ripple the mesh reproduces the image behind it.
                    Vector3 screen = camera.WorldToViewportPoint(world);
                    // Vertices are stored relative to the centre; the translation matrix passed to
                    // DrawMesh puts them back in place.
                    vertices[at] = world - center;
                    // Displacement is at most 0.0043 of the viewport, scaled by shape and by
                    // amount, which runs from 0.3 to 1 with Strength.
                    float offset = 0.0043f * shape * amount;
                    float ripple = Mathf.Sin(y * 13f + x * 7f - time) + 0.36f * Mathf.Sin(y * 19f - x * 14f + time * 0.72f);
                    uvs[at] = new Vector2(
                        Mathf.Clamp01(screen.x + ripple * offset),
                        Mathf.Clamp01(screen.y + Mathf.Cos(x * 12f + y * 15f - time) * offset * 0.54f));
                    // Alpha fades the edges with shape and rises with Strength, reaching 0.66 at
                    // Strength 1.
                    colors[at] = new Color(1f, 1f, 1f, shape * (0.32f + Strength * 0.34f));
                }
            }
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.RecalculateBounds();
            // Draws with this camera's property block, whose _MainTex is that camera's copy
            // texture.
            view.Commands.DrawMesh(mesh, Matrix4x4.Translate(center), material, 0, 0, view.Properties);
            Draws++;
        }

        private static void BeforeCamera(Camera camera)
        {
            if (camera == null)
            {
                return;
            }

            // Destroyed cameras compare equal to null. Their views are collected first and removed
            // afterwards, because the dictionary cannot change while it is enumerated.
            foreach (KeyValuePair<Camera, SceneView> pair in views)
            {
                if (pair.Key == null)
                {
                    retiredCameras.Add(pair.Key);
                }
            }
            foreach (Camera retired in retiredCameras)
            {
                views[retired].Release(retired);
                views.Remove(retired);
            }
            retiredCameras.Clear();

            int count = 0;
            // Only game cameras that render layer 0 and are at least 32 pixels each way get
            // shimmer. Any other camera keeps count 0 and loses its view.
            if (camera.cameraType == CameraType.Game && (camera.cullingMask & 1) != 0 && camera.pixelWidth >= 32 && camera.pixelHeight >= 32)
            {
                foreach (RodanHeatHaze source in sources)
                {
                    if (source.VisibleFrom(camera))
                    {
                        visible[count++] = source;
                        if (count == MaximumWarps)
                        {
                            // Instances beyond the fourth visible one are not drawn for this
                            // camera.
                            break;
                        }
                    }
                }
            }

            views.TryGetValue(camera, out SceneView view);
            if (count == 0)
            {
                if (view != null)
                {
                    view.Release(camera);
                    views.Remove(camera);
                }
                return;
            }

            // The copy is half the camera size, capped at 960 by 540; a 2560 by 1440 camera gets
            // 960 by 540.
            int width = Mathf.Min(960, camera.pixelWidth / 2), height = Mathf.Min(540, camera.pixelHeight / 2);
            // A size change replaces the view, so the copy texture always matches the current
            // camera size.
            if (view == null || view.Scene.width != width || view.Scene.height != height)
            {
                if (view != null)
                {
                    view.Release(camera);
                }
                view = new SceneView
                {
                    Scene = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                    {
                        name = "Rodan volcanic scene sample",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    },
                    Commands = new CommandBuffer { name = "Rodan volcanic heat" }
                };
                view.Scene.Create();
                view.Properties.SetTexture(MainTexture, view.Scene);
                view.Properties.SetColor("_Color", Color.white);
                view.Properties.SetColor("_RendererColor", Color.white);
                view.Properties.SetVector("_Flip", new Vector4(1f, 1f, 1f, 1f));
                views[camera] = view;
                // The buffer is attached once per view; Release detaches it again.
                camera.AddCommandBuffer(DrawTime, view.Commands);
            }

            // Rebuilt on every render of this camera: copy the current target into the texture,
            // switch back to the target, then draw each chosen mesh over it.
            view.Commands.Clear();
            view.Commands.Blit(BuiltinRenderTextureType.CameraTarget, view.Scene);
            view.Commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            for (int at = 0; at < count; at++)
            {
                visible[at].Draw(camera, view);
                // Clearing the slot stops the static array from holding instances after this
                // camera.
                visible[at] = null;
            }
        }

        private sealed class SceneView
        {
            public RenderTexture Scene;
            public CommandBuffer Commands;
            public readonly MaterialPropertyBlock Properties = new MaterialPropertyBlock();
            public void Release(Camera camera)
            {
                // A destroyed camera cannot remove the buffer, but the buffer and texture are
                // still freed.
                if (camera != null)
                {
                    camera.RemoveCommandBuffer(DrawTime, Commands);
                }
                Commands.Release();
                Scene.Release();
                Object.Destroy(Scene);
            }
        }
    }
}
