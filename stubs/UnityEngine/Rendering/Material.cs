// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock (property storage; nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The built-in shaders present in the stand-in player, with the properties they declare.
        static readonly Dictionary<string, string[]> s_BuiltIn = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_SmoothnessTextureChannel", "_Metallic",
                "_MetallicGlossMap", "_SpecularHighlights", "_GlossyReflections", "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap",
                "_OcclusionStrength", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_DetailMask", "_DetailAlbedoMap",
                "_DetailNormalMapScale", "_DetailNormalMap", "_UVSec", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color", "_RendererColor", "_Flip", "PixelSnap", "_AlphaTex", "_EnableExternalAlpha" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex", "_InvFade" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Particles/Standard Surface"] = new[] { "_MainTex", "_Color", "_Cutoff", "_MetallicGlossMap", "_Metallic", "_Glossiness",
                "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_DistortionStrength", "_DistortionBlend",
                "_SoftParticlesNearFadeDistance", "_SoftParticlesFarFadeDistance", "_CameraNearFadeDistance", "_CameraFarFadeDistance",
                "_Mode", "_ColorMode", "_FlipbookMode", "_LightingEnabled", "_DistortionEnabled", "_EmissionEnabled", "_BlendOp",
                "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_SoftParticlesEnabled", "_CameraFadingEnabled", "_SoftParticleFadeParams",
                "_CameraFadeParams", "_ColorAddSubDiff", "_DistortionStrengthScaled" },
        };

        static readonly Dictionary<string, Shader> s_Loaded = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_IdNames = new List<string>();

        internal readonly HashSet<string> m_Properties;

        Shader(string name, string[] properties)
        {
            m_Name = name;
            m_Properties = new HashSet<string>(properties);
        }

        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (s_Loaded.TryGetValue(name, out var shader) && shader) return shader;
            if (!s_BuiltIn.TryGetValue(name, out var props)) return null;
            return s_Loaded[name] = new Shader(name, props);
        }

        /// <summary>
        /// This is always true in the stub. Unity reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Every shader reports a fixed 2000 in this stub, and Material.renderQueue falls back to
        /// it. Unity takes the value from the shader's Queue tag, so transparent shaders such as
        /// Sprites/Default report 3000 there.
        /// </summary>
        public int renderQueue => 2000;

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_IdNames.Count + 1;
                s_Ids[name] = id;
                s_IdNames.Add(name);
            }
            return id;
        }

        internal static string NameOf(int id) => id > 0 && id <= s_IdNames.Count ? s_IdNames[id - 1] : "";
    }

    public class Material : Object
    {
        Shader m_Shader;
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        HashSet<string> m_Keywords = new HashSet<string>();
        HashSet<string> m_DisabledPasses = new HashSet<string>();
        int m_RenderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material from a null shader.");
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            CopyPropertiesFromMaterial(source);
            m_Shader = source.m_Shader;
            m_Name = source.m_Name;
        }

        public Shader shader
        {
            get => m_Shader;
            set { if (value != null) m_Shader = value; }
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public int renderQueue
        {
            get => m_RenderQueue >= 0 ? m_RenderQueue : m_Shader.renderQueue;
            set => m_RenderQueue = value;
        }

        public bool enableInstancing { get; set; }

        public bool HasProperty(string name) => m_Shader.m_Properties.Contains(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public void SetFloat(string name, float value) => m_Floats[name] = value;
        public void SetInt(string name, int value) => m_Floats[name] = value;

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out var v) ? v : new Color(0f, 0f, 0f, 0f);

        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out var v) ? v : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) m_DisabledPasses.Remove(passName); else m_DisabledPasses.Add(passName);
        }

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_Floats = new Dictionary<string, float>(mat.m_Floats);
            m_Colors = new Dictionary<string, Color>(mat.m_Colors);
            m_Vectors = new Dictionary<string, Vector4>(mat.m_Vectors);
            m_Textures = new Dictionary<string, Texture>(mat.m_Textures);
            m_Tags = new Dictionary<string, string>(mat.m_Tags);
            m_Keywords = new HashSet<string>(mat.m_Keywords);
            m_DisabledPasses = new HashSet<string>(mat.m_DisabledPasses);
            m_RenderQueue = mat.m_RenderQueue;
            enableInstancing = mat.enableInstancing;
        }

        internal override Object CloneAsset()
        {
            var copy = new Material(this);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public void Clear()
        {
            m_Floats.Clear(); m_Colors.Clear(); m_Vectors.Clear(); m_Textures.Clear();
        }

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.Clear();
            foreach (var p in m_Floats) other.m_Floats[p.Key] = p.Value;
            foreach (var p in m_Colors) other.m_Colors[p.Key] = p.Value;
            foreach (var p in m_Vectors) other.m_Vectors[p.Key] = p.Value;
            foreach (var p in m_Textures) other.m_Textures[p.Key] = p.Value;
        }
    }
}
