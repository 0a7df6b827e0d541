/*
 * Draws a refraction pass for pressure pulses into game cameras while any pulse is active. Install
 * hooks BeforeCamera into the pre-cull of every camera. For each qualifying camera it keeps a View
 * holding a downscaled copy texture and a command buffer attached after forward transparents. The
 * buffer is rebuilt on each cull: the camera target is copied once, then each pulse visible from
 * that camera draws its refraction mesh, sampling that copy. ReleaseEmpty frees all views once no
 * pulse is active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Mothra1961.Flight
{
    // One half-resolution copy of the camera image is shared by all visible pulses in a camera.
    public static class MothraWindRefraction
    {
        /// <summary>
        /// Guards against subscribing BeforeCamera twice, which would make it run twice per cull.
        /// </summary>
        private static bool installed;
        private static readonly Dictionary<Camera, View> views = new Dictionary<Camera, View>();
        public static float Strength = .0035f;
        /// <summary>
        /// Count of pulses visible from the camera processed most recently; with several cameras it
        /// reflects only the last one.
        /// </summary>
        public static int LastDrawCount { get; private set; }

        public static void Install()
        {
            if (installed) return;
            installed = true;
            Camera.onPreCull += BeforeCamera;
        }

        public static void ReleaseEmpty()
        {
            // Returns early while pulses remain, so textures are freed only after the last pulse
            // ends.
            if (MothraPressurePulse.ActiveCount != 0) return;
            foreach (View view in views.Values) Release(view);
            views.Clear();
            LastDrawCount = 0;
        }

        private sealed class View
        {
            public Camera Camera;
            public RenderTexture Texture;
            public CommandBuffer Commands;
            public int Width;
            public int Height;
            public readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
        }

        private static void Release(View view)
        {
            // A destroyed camera compares equal to null here, so the detach step is skipped for it
            // while the buffer and texture are still freed.
            if (view.Camera != null && view.Commands != null)
                view.Camera.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, view.Commands);
            if (view.Commands != null) view.Commands.Release();
            if (view.Texture != null) { view.Texture.Release(); Object.Destroy(view.Texture); }
        }

        private static void BeforeCamera(Camera camera)
        {
            if (MothraPressurePulse.ActiveCount == 0) { ReleaseEmpty(); return; }
            // Only game cameras that render layer 0 and are at least 16 pixels on each side get a
            // pass.
            if (camera == null || camera.cameraType != CameraType.Game || (camera.cullingMask & 1) == 0
                || camera.pixelWidth < 16 || camera.pixelHeight < 16) return;
            View view;
            if (!views.TryGetValue(camera, out view)) { view = new View { Camera = camera }; views.Add(camera, view); }
            // Half the camera size, clamped to 32..1280 by 32..720: 1920x1080 gives 960x540,
            // 3840x2160 gives 1280x720, and a 40-pixel side gives 32.
            int width = Mathf.Min(1280, Mathf.Max(32, camera.pixelWidth / 2)), height = Mathf.Min(720, Mathf.Max(32, camera.pixelHeight / 2));
            if (view.Texture == null || view.Width != width || view.Height != height)
            {
                // Release detaches and frees the previous buffer and texture, so after a resize
                // only one buffer stays attached to the camera.
                Release(view); view.Camera = camera; view.Width = width; view.Height = height;
                view.Texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
                {
                    name = "Mothra bounded pressure scene copy", filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                view.Texture.Create();
                view.Commands = new CommandBuffer { name = "Mothra curved wind refraction" };
                camera.AddCommandBuffer(CameraEvent.AfterForwardAlpha, view.Commands);
            }
            // Cleared and refilled on each cull because the set of visible pulses and their
            // matrices change between frames.
            CommandBuffer commands = view.Commands; commands.Clear(); LastDrawCount = 0;
            foreach (MothraPressurePulse pulse in MothraPressurePulse.All)
                if (pulse.VisibleFrom(camera)) LastDrawCount++;
            // With nothing visible the buffer stays empty, so no copy is made.
            if (LastDrawCount == 0) return;
            // The copy is taken before any draw so the meshes sample the scene without themselves;
            // Blit changes the active target, so the camera target is set again before the draws.
            commands.Blit(BuiltinRenderTextureType.CameraTarget, view.Texture);
            commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
            foreach (MothraPressurePulse pulse in MothraPressurePulse.All)
            {
                if (!pulse.VisibleFrom(camera)) continue;
                // Called before the mesh is recorded, with the shared Strength.
                pulse.ProjectRefraction(camera, Strength);
                view.Block.Clear();
                view.Block.SetTexture("_MainTex", view.Texture);
                // Alpha scales with the pulse's fade: Fade 1 gives .24 and Fade .5 gives .12.
                view.Block.SetColor("_Color", new Color(1, 1, 1, pulse.Fade * .24f));
                view.Block.SetColor("_RendererColor", Color.white);
                view.Block.SetVector("_Flip", new Vector4(1, 1, 1, 1));
                commands.DrawMesh(pulse.RefractionMesh, pulse.Matrix, MothraWindAssets.Refraction, 0, 0, view.Block);
            }
        }
    }
}
