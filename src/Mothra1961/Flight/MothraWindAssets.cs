/*
 * Builds the wind effect's shared rendering assets in code and samples its wing-beat timing. Load
 * runs once, guarded by Dust: it draws a tiling haze texture and makes the haze and refraction
 * materials. It then sets HasRefraction and calls MothraWindRefraction.Install once those are
 * assigned. After that it makes a soft round dust sprite, a matte debris material and a small
 * two-pointed debris mesh. MothraWindBeat.Sample maps an effect age in seconds to a wing angle, a
 * downstroke strength, a cycle phase, a fade-in envelope and a stroke counter.
 */
using BepInEx;
using HarmonyLib;
using Pathfinding;
using Landfall.TABS;
using Landfall.TABS.GameState;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine.Networking;
using TFBGames;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Mothra1961.Flight {
    public static class MothraWindAssets {
        public static Material Refraction;
        public static Material Haze, Dust, Debris;
        public static Mesh DebrisMesh;
        public static bool HasRefraction { get; private set; }

        /// <summary>
        /// Uses the particle shader when present and the sprite shader otherwise; the blend
        /// settings apply only if the shader has _Mode. The output blends by source alpha, writes
        /// no depth and culls no faces. A distorting material is queued one step after a plain one,
        /// 3015 against 3014.
        /// </summary>
        private static Material Particle(string name, Texture texture,
            bool distort) {
            Shader shader = Shader.Find("Particles/Standard Unlit") ??
                            Shader.Find("Sprites/Default");
            Material material = new Material(shader) {
                name = name, mainTexture = texture
            };
            if (material.HasProperty("_Mode")) {
                material.SetFloat("_Mode", 2f); material.SetInt("_BlendOp", 0);
                material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
                material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.SetInt("_Cull", (int)CullMode.Off);
                material.EnableKeyword("_ALPHABLEND_ON");
                material.DisableKeyword("_ALPHATEST_ON");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.SetFloat("_LightingEnabled", 0f);
                material.SetFloat("_DistortionEnabled", distort ? 1f : 0f);
                material.SetShaderPassEnabled("Always", distort);
            }
            material.renderQueue = distort ? 3015 : 3014;
            material.SetOverrideTag("RenderType", "Transparent");
            return material;
        }

        public static void Load(string unused, Action<string> log) {
            if (Dust != null) return;
            Texture2D hazeNoise = new Texture2D(128, 64,
                TextureFormat.ARGB32, false) {
                wrapMode = TextureWrapMode.Repeat
            };
            Texture2D normals = new Texture2D(128, 64, TextureFormat.RGBA32,
                false, true) { wrapMode = TextureWrapMode.Repeat };
            for (int y = 0; y < 64; y++) for (int x = 0; x < 128; x++) {
                float u = x / 127f, v = y / 63f;
                // field swings about 0.6 by at most 0.37, so alpha stays between roughly 0.23 and
                // 0.97 before tapering.
                float field = 0.6f +
                    0.23f * Mathf.Sin(u * 44f + v * 13f) * Mathf.Sin(u * 83f - v * 19f) +
                    0.14f * Mathf.Sin(u * 121f + v * 23f);
                // taper is 0 on the first and last rows and 1 at mid-height (v = 0.5), so the haze
                // fades out at its top and bottom edges.
                float taper = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(v * Mathf.PI)), 0.7f);
                hazeNoise.SetPixel(x, y, new Color(1f, 1f, 1f, field * taper));
                float nx = Mathf.Sin(u * 38f + v * 13f) * 0.64f +
                           Mathf.Cos(u * 57f - v * 17f) * 0.55f;
                float ny = Mathf.Cos(u * 33f + v * 11f) * 0.55f -
                           Mathf.Sin(u * 29f + v * 7f) * 0.64f;
                float nz = Mathf.Sqrt(Mathf.Max(0.02f, 1f - nx * nx - ny * ny));
                normals.SetPixel(x, y, new Color(
                    nx * .5f + .5f, ny * .5f + .5f, nz * .5f + .5f, 1f));
            }
            hazeNoise.Apply(); normals.Apply();
            Haze = new Material(Shader.Find("Sprites/Default")) {
                name = "Mothra layered air haze", mainTexture = hazeNoise,
                renderQueue = 3014
            };
            Refraction = new Material(Shader.Find("Sprites/Default")) {
                name = "Mothra scene sampled refraction", renderQueue = 3015
            };
            HasRefraction = Refraction.shader.isSupported &&
                SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf);
            MothraWindRefraction.Install();
            Texture2D soft = new Texture2D(32, 32, TextureFormat.ARGB32, false);
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) {
                // Maps pixel centres to -1..1 around the middle. Alpha (1 - d)^2 is about 1 at the
                // centre, 0.25 at d = 0.5, and 0 from the edge midpoints outward, corners
                // included.
                Vector2 p = new Vector2((x - 15.5f) / 15.5f,
                    (y - 15.5f) / 15.5f);
                float d = p.magnitude;
                soft.SetPixel(x, y, new Color(1f, 1f, 1f,
                    Mathf.Pow(Mathf.Clamp01(1f - d), 2f)));
            }
            soft.Apply();
            Dust = Particle("Mothra shared soft terrain dust", soft, false);
            // Overrides the 3014 that Particle assigned, so dust draws in an earlier queue than
            // haze and refraction.
            Dust.renderQueue = 3000;
            Debris = new Material(Shader.Find("Standard")) {
                name = "Mothra shared matte debris", color = new Color(.38f, .33f, .26f)
            };
            Debris.SetFloat("_Glossiness", 0f);
            DebrisMesh = new Mesh { name = "Mothra shared small debris" };
            // A top apex, four base corners at y = 0 and a shorter bottom apex; the eight
            // triangles fan the base out to each apex.
            DebrisMesh.vertices = new[] {
                new Vector3(0, 1, 0), new Vector3(-.8f, 0, -.6f), new Vector3(.6f, 0, -.7f),
                new Vector3(.7f, 0, .6f), new Vector3(-.6f, 0, .8f), new Vector3(0, -.5f, 0)
            };
            DebrisMesh.triangles = new[] {
                0, 2, 1, 0, 3, 2, 0, 4, 3, 0, 1, 4,
                5, 1, 2, 5, 2, 3, 5, 3, 4, 5, 4, 1
            };
            DebrisMesh.RecalculateNormals(); DebrisMesh.RecalculateBounds();
            log("MOTHRA_WIND_FX_READY refractive=" + HasRefraction +
                " shader=" + Refraction.shader.name);
        }
    }

    public static class MothraWindBeat {
        public const float Charge = 1.2f, Period = 1.8f;
        public const float PulsePhase = 0.19f;
        public const float DownDuration = 0.324f;
        public const float UpDuration = 1.1159999f;

        /// <summary>
        /// Before Charge (1.2 s), the wings lift smoothly from 4 to 42 degrees, with no downstroke
        /// and Pulse -1. After that, each 1.8 s Period runs in four parts. The wings hold at 42 for
        /// 10% of the period. They sweep down to -16 over 18%, which is 0.324 s (DownDuration).
        /// They hold for 10%, then rise over 62%, which is 1.116 s (UpDuration).
        /// </summary>
        public static WindBeatSample Sample(float age) {
            float loft = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / Charge));
            if (age < Charge) return new WindBeatSample {
                Angle = Mathf.Lerp(4f, 42f, loft), DownPower = 0f, Phase = 0f,
                Envelope = loft, Pulse = -1
            };
            float t = (age - Charge) / Period;
            float phase = t - Mathf.Floor(t);
            float angle, down = 0f;
            if (phase < .1f) angle = 42f;
            else if (phase < .28f) {
                float w = (phase - .1f) / .18f;
                angle = Mathf.Lerp(42f, -16f, Mathf.SmoothStep(0f, 1f, w));
                // DownPower rises and falls as a half sine over the downstroke and peaks at 1
                // mid-sweep, where phase equals PulsePhase.
                down = Mathf.Sin(w * Mathf.PI);
            } else if (phase < .38f) angle = -16f;
            else angle = Mathf.Lerp(-16f, 42f,
                Mathf.SmoothStep(0f, 1f, (phase - .38f) / .62f));
            // Pulse counts downstroke midpoints passed: floor(-0.19) = -1 at age 1.2, becoming 0
            // at age 1.542. For example, age 2.1 gives t = 0.5, an upstroke angle near -10
            // degrees, and Pulse 0.
            return new WindBeatSample {
                Angle = angle, DownPower = down, Phase = phase, Envelope = 1f,
                Pulse = Mathf.FloorToInt(t - PulsePhase)
            };
        }
    }
}
