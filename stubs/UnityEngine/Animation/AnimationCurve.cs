// Stand-in for the Unity engine: AnimationCurve (Hermite evaluation with key tangents), Keyframe, WrapMode,
// Gradient, GradientColorKey, GradientAlphaKey.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Keyframe here has no weights or weighted mode, so Evaluate always uses plain cubic
        /// Hermite tangents, unlike Unity, where weighted tangents can change the shape of a
        /// segment.
        /// </summary>
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve : ICloneableEngineData
    {
        Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public AnimationCurve() { m_Keys = new Keyframe[0]; }

        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set
            {
                m_Keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        static float Wrap(float t, float start, float end, WrapMode mode)
        {
            float span = end - start;
            if (span <= 0f) return start;
            switch (mode)
            {
                case WrapMode.Loop: return start + Mathf.Repeat(t - start, span);
                case WrapMode.PingPong: return start + Mathf.PingPong(t - start, span);
                default: return Mathf.Clamp(t, start, end);
            }
        }

        public float Evaluate(float time)
        {
            var k = m_Keys;
            if (k.Length == 0) return 0f;
            if (k.Length == 1) return k[0].value;
            float start = k[0].time, end = k[k.Length - 1].time;
            if (time < start) time = Wrap(time, start, end, preWrapMode);
            else if (time > end) time = Wrap(time, start, end, postWrapMode);

            // Binary search for the segment [lo, lo + 1] holding time.
            int lo = 0, hi = k.Length - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (k[mid].time <= time) lo = mid; else hi = mid;
            }
            return Hermite(k[lo], k[hi], time);
        }

        static float Hermite(Keyframe a, Keyframe b, float time)
        {
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return time < b.time ? a.value : b.value;
            float s = (time - a.time) / dt;
            float s2 = s * s, s3 = s2 * s;
            float h00 = 2f * s3 - 3f * s2 + 1f, h10 = s3 - 2f * s2 + s, h01 = -2f * s3 + 3f * s2, h11 = s3 - s2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        object ICloneableEngineData.CloneData() =>
            new AnimationCurve(m_Keys) { preWrapMode = preWrapMode, postWrapMode = postWrapMode };
    }

    public enum GradientMode { Blend = 0, Fixed = 1 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient : ICloneableEngineData
    {
        GradientColorKey[] m_Colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Colors.Clone();
            set { m_Colors = (GradientColorKey[])value.Clone(); Array.Sort(m_Colors, (a, b) => a.time.CompareTo(b.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alphas.Clone();
            set { m_Alphas = (GradientAlphaKey[])value.Clone(); Array.Sort(m_Alphas, (a, b) => a.time.CompareTo(b.time)); }
        }

        /// <summary>
        /// No limit on the number of keys is checked here, whereas Unity allows at most eight color
        /// keys and eight alpha keys in a gradient.
        /// </summary>
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = EvaluateColor(time);
            c.a = EvaluateAlpha(time);
            return c;
        }

        Color EvaluateColor(float t)
        {
            var k = m_Colors;
            if (k.Length == 0) return Color.white;
            if (t <= k[0].time) return k[0].color;
            for (int i = 1; i < k.Length; i++)
                if (t <= k[i].time)
                {
                    if (mode == GradientMode.Fixed) return k[i].color;
                    float span = k[i].time - k[i - 1].time;
                    return Color.Lerp(k[i - 1].color, k[i].color, span > 0f ? (t - k[i - 1].time) / span : 1f);
                }
            return k[k.Length - 1].color;
        }

        float EvaluateAlpha(float t)
        {
            var k = m_Alphas;
            if (k.Length == 0) return 1f;
            if (t <= k[0].time) return k[0].alpha;
            for (int i = 1; i < k.Length; i++)
                if (t <= k[i].time)
                {
                    if (mode == GradientMode.Fixed) return k[i].alpha;
                    float span = k[i].time - k[i - 1].time;
                    return Mathf.Lerp(k[i - 1].alpha, k[i].alpha, span > 0f ? (t - k[i - 1].time) / span : 1f);
                }
            return k[k.Length - 1].alpha;
        }

        object ICloneableEngineData.CloneData()
        {
            var g = new Gradient { mode = mode };
            g.SetKeys(m_Colors, m_Alphas);
            return g;
        }
    }
}
