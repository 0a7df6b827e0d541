// Stand-in for the Unity engine: legacy animation (AnimationClip with Transform curves, Animation, AnimationState)
// and the per-frame update that advances playing states and writes the sampled poses.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimationCullingType { AlwaysAnimate = 0, BasedOnRenderers = 1 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public sealed class AnimationClip : Object
    {
        internal sealed class Binding
        {
            public string Path;
            // 0..2 localPosition, 3..6 localRotation (x, y, z, w), 7..9 localScale.
            public readonly AnimationCurve[] Curves = new AnimationCurve[10];
        }

        List<Binding> m_Bindings = new List<Binding>();
        [NonSerialized] readonly Dictionary<GameObject, Transform[]> m_Resolved = new Dictionary<GameObject, Transform[]>();

        public AnimationClip() { }

        public bool legacy { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public Bounds localBounds { get; set; }

        public float length
        {
            get
            {
                float len = 0f;
                foreach (var b in m_Bindings)
                    foreach (var c in b.Curves)
                        if (c != null && c.length > 0) len = Math.Max(len, c[c.length - 1].time);
                return len;
            }
        }

        static int Channel(string property)
        {
            string p = property.StartsWith("m_", StringComparison.Ordinal) ? char.ToLowerInvariant(property[2]) + property.Substring(3) : property;
            switch (p)
            {
                case "localPosition.x": return 0;
                case "localPosition.y": return 1;
                case "localPosition.z": return 2;
                case "localRotation.x": return 3;
                case "localRotation.y": return 4;
                case "localRotation.z": return 5;
                case "localRotation.w": return 6;
                case "localScale.x": return 7;
                case "localScale.y": return 8;
                case "localScale.z": return 9;
                default: return -1;
            }
        }

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            // Only Transform position, rotation and scale channels can be set in this stub, and
            // any other type or property throws; Unity's SetCurve also takes properties of other
            // components and of materials.
            if (type != typeof(Transform))
                throw new ArgumentException("The stand-in animates Transform properties only, not " + type + "." + propertyName);
            int channel = Channel(propertyName);
            if (channel < 0) throw new ArgumentException("Unknown Transform property '" + propertyName + "'");
            relativePath = relativePath ?? "";
            var binding = m_Bindings.Find(b => b.Path == relativePath);
            if (binding == null)
            {
                if (curve == null) return;
                binding = new Binding { Path = relativePath };
                m_Bindings.Add(binding);
            }
            binding.Curves[channel] = curve == null ? null : (AnimationCurve)((ICloneableEngineData)curve).CloneData();
            m_Resolved.Clear();
        }

        /// <summary>Flips the sign of rotation keys that point away from the previous key, per bone.</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (var b in m_Bindings)
            {
                var c = b.Curves;
                if (c[3] == null || c[4] == null || c[5] == null || c[6] == null) continue;
                var kx = c[3].keys; var ky = c[4].keys; var kz = c[5].keys; var kw = c[6].keys;
                int n = kx.Length;
                if (ky.Length != n || kz.Length != n || kw.Length != n) continue;
                for (int i = 1; i < n; i++)
                {
                    float dot = kx[i - 1].value * kx[i].value + ky[i - 1].value * ky[i].value + kz[i - 1].value * kz[i].value + kw[i - 1].value * kw[i].value;
                    if (dot >= 0f) continue;
                    Flip(ref kx[i]); Flip(ref ky[i]); Flip(ref kz[i]); Flip(ref kw[i]);
                }
                c[3].keys = kx; c[4].keys = ky; c[5].keys = kz; c[6].keys = kw;
            }
        }

        static void Flip(ref Keyframe k)
        {
            k.value = -k.value;
            k.inTangent = -k.inTangent;
            k.outTangent = -k.outTangent;
        }

        Transform[] Resolve(GameObject root)
        {
            if (m_Resolved.TryGetValue(root, out var found))
            {
                bool valid = true;
                foreach (var t in found) if (t != null && !t.IsChildOf(root.transform)) { valid = false; break; }
                if (valid) return found;
            }
            if (m_Resolved.Count > 64) m_Resolved.Clear();
            var result = new Transform[m_Bindings.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = m_Bindings[i].Path.Length == 0 ? root.transform : root.transform.Find(m_Bindings[i].Path);
            m_Resolved[root] = result;
            return result;
        }

        /// <summary>Writes every curve of the clip at the given time onto the hierarchy under go.</summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            var targets = Resolve(go);
            for (int i = 0; i < targets.Length; i++)
            {
                var t = targets[i];
                if (t == null) continue;
                var c = m_Bindings[i].Curves;
                Write(t, c, time);
            }
        }

        internal static void Write(Transform t, AnimationCurve[] c, float time)
        {
            if (c[0] != null || c[1] != null || c[2] != null)
            {
                var p = t.localPosition;
                if (c[0] != null) p.x = c[0].Evaluate(time);
                if (c[1] != null) p.y = c[1].Evaluate(time);
                if (c[2] != null) p.z = c[2].Evaluate(time);
                t.localPosition = p;
            }
            if (c[3] != null || c[4] != null || c[5] != null || c[6] != null)
            {
                var q = t.localRotation;
                if (c[3] != null) q.x = c[3].Evaluate(time);
                if (c[4] != null) q.y = c[4].Evaluate(time);
                if (c[5] != null) q.z = c[5].Evaluate(time);
                if (c[6] != null) q.w = c[6].Evaluate(time);
                t.localRotation = q;
            }
            if (c[7] != null || c[8] != null || c[9] != null)
            {
                var s = t.localScale;
                if (c[7] != null) s.x = c[7].Evaluate(time);
                if (c[8] != null) s.y = c[8].Evaluate(time);
                if (c[9] != null) s.z = c[9].Evaluate(time);
                t.localScale = s;
            }
        }

        /// <summary>Adds this clip's pose at time, times weight, into the blend accumulator.</summary>
        internal void Accumulate(GameObject go, float time, float weight, Dictionary<Transform, AnimationRuntime.Pose> poses)
        {
            var targets = Resolve(go);
            for (int i = 0; i < targets.Length; i++)
            {
                var t = targets[i];
                if (t == null) continue;
                var c = m_Bindings[i].Curves;
                if (!poses.TryGetValue(t, out var pose)) pose = new AnimationRuntime.Pose();
                pose.Add(t, c, time, weight);
                poses[t] = pose;
            }
        }

        internal override Object CloneAsset()
        {
            var copy = new AnimationClip { legacy = legacy, frameRate = frameRate, wrapMode = wrapMode, localBounds = localBounds };
            foreach (var b in m_Bindings)
            {
                var nb = new Binding { Path = b.Path };
                for (int i = 0; i < 10; i++) nb.Curves[i] = b.Curves[i] == null ? null : (AnimationCurve)((ICloneableEngineData)b.Curves[i]).CloneData();
                copy.m_Bindings.Add(nb);
            }
            return copy;
        }
    }

    public sealed class AnimationState
    {
        internal Animation m_Owner;
        internal float m_Time;

        internal AnimationState(Animation owner, AnimationClip clip, string name)
        {
            m_Owner = owner;
            this.clip = clip;
            this.name = name;
            wrapMode = clip.wrapMode;
        }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float speed { get; set; } = 1f;
        public int layer { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => clip.length;

        public float time
        {
            get => m_Time;
            set => m_Time = value;
        }

        /// <summary>The clip time actually sampled, after the state's wrap mode.</summary>
        internal float SampleTime
        {
            get
            {
                float len = length;
                if (len <= 0f) return 0f;
                var mode = wrapMode == WrapMode.Default ? m_Owner.wrapMode : wrapMode;
                switch (mode)
                {
                    case WrapMode.Loop: return Mathf.Repeat(m_Time, len);
                    case WrapMode.PingPong: return Mathf.PingPong(m_Time, len);
                    default: return Mathf.Clamp(m_Time, 0f, len);
                }
            }
        }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        List<AnimationClip> m_Clips = new List<AnimationClip>();
        List<string> m_ClipNames = new List<string>();
        [NonSerialized] List<AnimationState> m_States = new List<AnimationState>();
        [NonSerialized] internal bool m_AutoPlayed;

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        /// <summary>
        /// The stub never reads cullingType, so BasedOnRenderers has no effect here and every live,
        /// enabled Animation is advanced and posed each frame; in Unity, BasedOnRenderers stops
        /// animating the object while none of its renderers is visible.
        /// </summary>
        public AnimationCullingType cullingType { get; set; }

        internal override void OnAddedToGameObject() => AnimationRuntime.Register(this);
        internal override void OnRemovedFromGameObject() => AnimationRuntime.Unregister(this);

        internal override void OnCloned(Component source, Dictionary<Object, Object> map)
        {
            // The copy has the same clips (shared assets) with fresh states that copy the source's settings.
            m_States = new List<AnimationState>();
            foreach (var s in ((Animation)source).m_States)
            {
                var copy = new AnimationState(this, s.clip, s.name)
                {
                    enabled = s.enabled, weight = s.weight, speed = s.speed, layer = s.layer, wrapMode = s.wrapMode
                };
                copy.m_Time = s.m_Time;
                m_States.Add(copy);
            }
        }

        /// <summary>
        /// AddClip takes any clip here and nothing later looks at its legacy flag, so a non-legacy
        /// clip still plays; Unity's Animation component does not play a clip that is not marked
        /// legacy and logs an error instead.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            RemoveClip(newName);
            m_Clips.Add(clip);
            m_ClipNames.Add(newName);
            m_States.Add(new AnimationState(this, clip, newName));
        }

        public void RemoveClip(string clipName)
        {
            int i = m_ClipNames.IndexOf(clipName);
            if (i < 0) return;
            m_Clips.RemoveAt(i);
            m_ClipNames.RemoveAt(i);
            m_States.RemoveAll(s => s.name == clipName);
        }

        public AnimationClip GetClip(string name)
        {
            int i = m_ClipNames.IndexOf(name);
            return i >= 0 ? m_Clips[i] : null;
        }

        public AnimationState this[string name] => m_States.Find(s => s.name == name);

        public IEnumerator GetEnumerator() => m_States.ToArray().GetEnumerator();

        public bool isPlaying
        {
            get
            {
                foreach (var s in m_States) if (s.enabled) return true;
                return false;
            }
        }

        public bool Play() => clip != null && Play(EnsureDefaultState().name);

        public bool Play(string animation) => Play(animation, PlayMode.StopSameLayer);

        /// <summary>Plays a state at full weight; others (same layer, or all) stop. A state already playing is not rewound.</summary>
        public bool Play(string animation, PlayMode mode)
        {
            var state = this[animation];
            if (state == null)
            {
                Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!");
                return false;
            }
            foreach (var s in m_States)
                if (s != state && (mode == PlayMode.StopAll || s.layer == state.layer)) StopState(s);
            state.enabled = true;
            state.weight = 1f;
            return true;
        }

        AnimationState EnsureDefaultState()
        {
            foreach (var s in m_States) if (s.clip == clip) return s;
            AddClip(clip, clip.name);
            return m_States[m_States.Count - 1];
        }

        static void StopState(AnimationState s)
        {
            s.enabled = false;
            s.m_Time = 0f;
        }

        public void Stop()
        {
            foreach (var s in m_States) StopState(s);
        }

        internal List<AnimationState> States => m_States;
    }

    /// <summary>Advances the legacy animations each frame (after Update, before LateUpdate) and blends their poses.</summary>
    internal static class AnimationRuntime
    {
        static readonly List<Animation> s_All = new List<Animation>();

        internal sealed class Pose
        {
            Vector3 m_Pos, m_Scale;
            Quaternion m_Rot;
            float m_PosW, m_RotW, m_ScaleW;
            bool m_HasPos, m_HasRot, m_HasScale;
            Transform m_Target;

            public void Add(Transform t, AnimationCurve[] c, float time, float w)
            {
                m_Target = t;
                if (c[0] != null || c[1] != null || c[2] != null)
                {
                    var p = t.localPosition;
                    var v = new Vector3(c[0] != null ? c[0].Evaluate(time) : p.x, c[1] != null ? c[1].Evaluate(time) : p.y, c[2] != null ? c[2].Evaluate(time) : p.z);
                    m_Pos += v * w; m_PosW += w; m_HasPos = true;
                }
                if (c[3] != null || c[4] != null || c[5] != null || c[6] != null)
                {
                    var r = t.localRotation;
                    var q = new Quaternion(c[3] != null ? c[3].Evaluate(time) : r.x, c[4] != null ? c[4].Evaluate(time) : r.y,
                                           c[5] != null ? c[5].Evaluate(time) : r.z, c[6] != null ? c[6].Evaluate(time) : r.w);
                    if (m_HasRot && Quaternion.Dot(m_Rot, q) < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                    m_Rot = new Quaternion(m_Rot.x + q.x * w, m_Rot.y + q.y * w, m_Rot.z + q.z * w, m_Rot.w + q.w * w);
                    m_RotW += w; m_HasRot = true;
                }
                if (c[7] != null || c[8] != null || c[9] != null)
                {
                    var s = t.localScale;
                    var v = new Vector3(c[7] != null ? c[7].Evaluate(time) : s.x, c[8] != null ? c[8].Evaluate(time) : s.y, c[9] != null ? c[9].Evaluate(time) : s.z);
                    m_Scale += v * w; m_ScaleW += w; m_HasScale = true;
                }
            }

            /// <summary>Writes the weighted pose; a total weight below 1 blends with the current value.</summary>
            public void Write()
            {
                var t = m_Target;
                if (m_HasPos && m_PosW > 0f)
                    t.localPosition = m_PosW >= 1f ? m_Pos / m_PosW : m_Pos + t.localPosition * (1f - m_PosW);
                if (m_HasRot && m_RotW > 0f)
                {
                    var q = m_Rot;
                    if (m_RotW < 1f)
                    {
                        var cur = t.localRotation;
                        if (Quaternion.Dot(cur, q) < 0f) cur = new Quaternion(-cur.x, -cur.y, -cur.z, -cur.w);
                        float k = 1f - m_RotW;
                        q = new Quaternion(q.x + cur.x * k, q.y + cur.y * k, q.z + cur.z * k, q.w + cur.w * k);
                    }
                    t.localRotation = Quaternion.Normalize(q);
                }
                if (m_HasScale && m_ScaleW > 0f)
                    t.localScale = m_ScaleW >= 1f ? m_Scale / m_ScaleW : m_Scale + t.localScale * (1f - m_ScaleW);
            }
        }

        internal static void Reset()
        {
            s_All.Clear();
        }

        internal static void Register(Animation a)
        {
            if (!Object.ContainsRef(s_All, a)) s_All.Add(a);
        }

        internal static void Unregister(Animation a) => Object.RemoveRef(s_All, a);

        /// <summary>One frame: time advance with wrap handling, then pose writing for each live Animation.</summary>
        internal static void Advance(float dt)
        {
            foreach (var a in s_All.ToArray())
            {
                if (!a || !a.enabled || !a.gameObject.activeInHierarchy) continue;
                if (!a.m_AutoPlayed)
                {
                    a.m_AutoPlayed = true;
                    if (a.playAutomatically && a.clip != null && !a.isPlaying) a.Play();
                }
                bool any = false;
                foreach (var s in a.States)
                {
                    if (!s.enabled) continue;
                    any = true;
                    s.m_Time += dt * s.speed;
                    var mode = s.wrapMode == WrapMode.Default ? a.wrapMode : s.wrapMode;
                    if ((mode == WrapMode.Once || mode == WrapMode.Default) && s.length > 0f && s.m_Time >= s.length)
                    {
                        // Sample the last frame, then stop and rewind as a Once clip does.
                        s.m_Time = s.length;
                        Apply(a);
                        s.enabled = false;
                        s.m_Time = 0f;
                        continue;
                    }
                }
                if (any) Apply(a);
            }
        }

        internal static void Apply(Animation a)
        {
            var poses = new Dictionary<Transform, Pose>();
            // Every enabled state with weight above zero is summed in one pass, whatever its
            // layer, and Pose.Write divides by the total when it reaches 1; Unity gives higher
            // layers first claim on the weight, so lower layers only get what is left over.
            foreach (var s in a.States)
                if (s.enabled && s.weight > 0f) s.clip.Accumulate(a.gameObject, s.SampleTime, s.weight, poses);
            foreach (var p in poses.Values) p.Write();
        }
    }
}
