/*
 * Builds a short procedural wing-downstroke sound and attaches it to a 3D AudioSource on the given
 * transform, unless the sound bank already supplies a clip. The generated clip is made at most
 * once and kept in a static field. It is created only when the bank entry is null.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace ShowaRodan1956.Mvp
{
    internal static class RodanGaleAudio
    {
        private const int SampleRate = 44100;
        /// <summary>
        /// Cached generated clip, shared by every source that falls back to it.
        /// </summary>
        private static AudioClip clip;

        private static AudioClip MakeClip()
        {
            float[] samples = new float[40131];
            // Fixed seed, so every generated clip has exactly the same samples.
            System.Random random = new System.Random(13856);
            double rumble = 0, throat = 0, gravel = 0, noiseGate = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                double time = i / 44100.0;
                double white = random.NextDouble() * 2.0 - 1.0;
                // Three one-pole low-pass filters of the same white noise with rising
                // coefficients. Rumble is the slowest and darkest, gravel the brightest, and
                // gravel minus throat keeps mainly the band between them.
                rumble += 0.01 * (white - rumble);
                throat += 0.043 * (white - throat);
                gravel += 0.18 * (white - gravel);
                noiseGate += 0.0025 * (white - noiseGate);
                // Attack ramps linearly to full over 0.032 s. Decay falls linearly to zero at 0.91
                // s and is squared for the noise body, so at 0.455 s the body sits at 0.25 of its
                // level.
                double attack = System.Math.Min(1.0, time / 0.032);
                double decay = System.Math.Max(0.0, 1.0 - time / 0.91);
                double roughness = 0.78 + 0.22 * System.Math.Sin(System.Math.PI * 2.0 * (7.7 * time + noiseGate));
                double subBass = 0.20 * System.Math.Sin(System.Math.PI * 2.0 * (46.0 * time - 14.0 * time * time)) * System.Math.Exp(-10.5 * time) * System.Math.Min(1.0, time / 0.023);
                double overtone = 0.22 * (gravel - throat) * System.Math.Sin(119.38052083641213 * time) * System.Math.Exp(-5.0 * time);
                float value = (float)((3.2 * rumble + 1.3 * throat + 0.42 * (gravel - throat)) * attack * decay * decay * roughness + subBass + overtone * attack * decay);
                // The clamp keeps each sample inside ±0.86 even when the noise, sub-bass and
                // overtone terms add up.
                samples[i] = Mathf.Clamp(value, -0.86f, 0.86f);
            }

            AudioClip result = AudioClip.Create("Rodan strong wing downstroke", samples.Length, 1, SampleRate, false);
            result.SetData(samples, 0);
            return result;
        }

        /// <summary>Adds the wing downstroke sound, generating it when no sampled clip is loaded.</summary>
        internal static AudioSource Attach(Transform chest, AudioMixerGroup mixer)
        {
            AudioClip sampled = RodanAttackSoundBank.Clips[5];
            if (sampled == null && clip == null)
            {
                clip = MakeClip();
            }

            AudioSource source = chest.gameObject.AddComponent<AudioSource>();
            source.clip = sampled != null ? sampled : clip;
            source.playOnAwake = false;
            // Fully 3D with no Doppler pitch shift, and loudness falls linearly from full at 38 m
            // to silent at 650 m.
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 38f;
            source.maxDistance = 650f;
            source.volume = 0.7f;
            source.priority = 150;
            source.outputAudioMixerGroup = mixer;
            return source;
        }
    }
}
