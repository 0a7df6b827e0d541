// Stand-in for the Unity engine: AudioSource. No sound is output; the play state follows the clip length in
// unscaled game time (pitch and loop respected). With EngineLoop.Trace on, each sound started prints one line, and so
// does each clip stopped while it still plays.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        AudioClip m_Clip;
        [NonSerialized] bool m_Playing, m_Paused;
        [NonSerialized] double m_StartedAt, m_PausedPosition;
        [NonSerialized] readonly List<double> m_OneShotEnds = new List<double>();

        public AudioClip clip
        {
            get => m_Clip;
            set { if (!ReferenceEquals(m_Clip, value)) { m_Clip = value; m_Playing = false; } }
        }

        /// <summary>
        /// In this stub, volume, spatialBlend, the distances, rolloffMode, dopplerLevel, priority
        /// and outputAudioMixerGroup are only stored and affect nothing. In Unity, they shape the
        /// sound that is heard.
        /// </summary>
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        static double Now => Time.s_Unscaled;
        float Rate => Math.Abs(pitch) < 1e-6f ? 0f : Math.Abs(pitch);

        double Position
        {
            get
            {
                if (m_Paused) return m_PausedPosition;
                return (Now - m_StartedAt) * Rate;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (!m_Destroyed && gameObject != null && gameObject.activeInHierarchy && enabled)
                {
                    double now = Now;
                    m_OneShotEnds.RemoveAll(end => end <= now);
                    if (m_OneShotEnds.Count > 0) return true;
                }
                if (!m_Playing || m_Paused || m_Clip == null) return false;
                if (loop) return true;
                if (Position >= m_Clip.length) { m_Playing = false; return false; }
                return true;
            }
        }

        public float time
        {
            get
            {
                if (m_Clip == null || !m_Playing) return 0f;
                double pos = Position;
                float len = m_Clip.length;
                if (len <= 0f) return 0f;
                return loop ? (float)(pos % len) : (float)Math.Min(pos, len);
            }
            set
            {
                if (m_Paused) m_PausedPosition = value;
                else m_StartedAt = Now - (Rate > 0f ? value / Rate : 0f);
            }
        }

        bool CanPlay => !m_Destroyed && gameObject.activeInHierarchy && enabled;

        /// <summary>
        /// Play starts no audio output here: it only records the start time, so the play state
        /// follows the clip length and unscaled time. In Unity, Play actually outputs the clip's
        /// sound.
        /// </summary>
        public void Play()
        {
            if (!CanPlay)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            if (m_Clip == null) return;
            m_Playing = true;
            m_Paused = false;
            m_StartedAt = Now;
            TraceStart(m_Clip);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!CanPlay) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            if (Rate > 0f) m_OneShotEnds.Add(Now + clip.length / Rate);
            TraceStart(clip);
        }

        public void Stop()
        {
            if (m_Playing && m_Clip != null && EngineLoop.Trace && (loop || Position < m_Clip.length))
            {
                var p = transform != null ? transform.position : Vector3.zero;
                EngineLoop.TraceLine(string.Format(CultureInfo.InvariantCulture, "[audio] stop {0} at ({1:F1}, {2:F1}, {3:F1}) t={4:F2}s",
                    m_Clip.name, p.x, p.y, p.z, Time.time));
            }
            m_Playing = false;
            m_Paused = false;
            m_OneShotEnds.Clear();
        }

        void TraceStart(AudioClip c)
        {
            if (!EngineLoop.Trace) return;
            var p = transform.position;
            EngineLoop.TraceLine(string.Format(CultureInfo.InvariantCulture, "[audio] play {0} at ({1:F1}, {2:F1}, {3:F1}) t={4:F2}s len={5:F2}s{6}",
                c.name, p.x, p.y, p.z, Time.time, c.length, loop && ReferenceEquals(c, m_Clip) ? " loop" : ""));
        }

        internal override void OnLiveChanged(bool live)
        {
            if (live)
            {
                if (playOnAwake && m_Clip != null) Play();
            }
            else Stop();
        }
    }
}
