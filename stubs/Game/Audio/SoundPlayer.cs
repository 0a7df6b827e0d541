// Stands in for the game's code: the sound player service, a pool of audio players for one-shot sound effects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TFBGames;
using UnityEngine;

namespace Landfall.TABS
{
    public static class SoundEffectVariations
    {
        /// <summary>Surface a sound comes from.</summary>
        public enum MaterialType
        {
            Default,
            Flesh,
            Wood,
            Metal,
            Stone
        }
    }

    /// <summary>One pooled player: an AudioSource on its own object.</summary>
    public class AudioPlayer : MonoBehaviour
    {
        AudioSource source;

        public bool IsPlaying => source != null && source.isPlaying;

        void Awake()
        {
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
        }

        public void Play(AudioClip clip, float volume, float pitch, float spatialBlend)
        {
            source.clip = clip;
            source.volume = volume;
            source.pitch = pitch;
            source.spatialBlend = spatialBlend;
            source.Play();
        }

        public void Stop() { if (source != null) source.Stop(); }
    }

    /// <summary>Plays sound effects on a fixed pool of players, taking a free one (or the first) each time.</summary>
    public class SoundPlayer : MonoBehaviour
    {
        public int poolSize = 16;

        readonly List<AudioPlayer> audioPlayers = new List<AudioPlayer>();
        int m_next;

        void Awake()
        {
            for (int i = 0; i < poolSize; i++)
            {
                var go = new GameObject("AudioPlayer " + i);
                go.transform.SetParent(transform, false);
                audioPlayers.Add(go.AddComponent<AudioPlayer>());
            }
        }

        /// <summary>
        /// Plays one of the sound's clips at <paramref name="position"/> (at <paramref name="parent"/> when given, as a
        /// 3-D sound); null when the sound has no clip.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public AudioPlayer PlaySoundEffectNonAlloc(AudioPathData path, float volume, Vector3 position,
            SoundEffectVariations.MaterialType material, Transform parent, float pitch)
        {
            if (path == null || path.Clips == null || path.Clips.Length == 0 || audioPlayers.Count == 0) return null;
            AudioClip clip = path.Clips[Random.Range(0, path.Clips.Length)];
            if (clip == null) return null;
            AudioPlayer player = null;
            for (int i = 0; i < audioPlayers.Count && player == null; i++)
            {
                AudioPlayer candidate = audioPlayers[(m_next + i) % audioPlayers.Count];
                if (!candidate.IsPlaying) player = candidate;
            }
            if (player == null) player = audioPlayers[m_next % audioPlayers.Count];
            m_next = (audioPlayers.IndexOf(player) + 1) % audioPlayers.Count;

            player.transform.position = parent != null ? parent.position : position;
            player.Play(clip, volume, pitch, parent != null ? 1f : 0f);
            return player;
        }
    }
}
