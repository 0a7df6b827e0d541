/*
 * Loads mono 16-bit PCM clips for Rodan's attacks at startup and plays them from a 3D audio source
 * on the head bone. The static bank indexes clips by RodanSound value, logs unreadable files
 * through the supplied warning callback and leaves their slots null. Each RodanAttackAudio
 * subscribes to its motor's attack-window event and plays the sound for the current attack kind. A
 * single reused source means a new sound cuts off the previous one.
 */
using ShowaRodan1956.Motion;
using System;
using System.IO;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    internal static class RodanAttackSoundBank
    {
        /// <summary>
        /// Indexed by RodanSound value; a null entry means that sound's file failed to load.
        /// </summary>
        internal static readonly AudioClip[] Clips = new AudioClip[8];
        internal static bool Enabled { get; private set; }

        internal static void Load(string folder, bool enabled, Action<string> warn)
        {
            Enabled = enabled;
            if (!Enabled) return;
            foreach (RodanSound sound in Enum.GetValues(typeof(RodanSound)))
            {
                // Each sound is read from a file named after its enum value.
                string path = Path.Combine(folder, sound + ".wav");
                try { Clips[(int)sound] = ReadClip(path, sound.ToString()); }
                catch (Exception e) { warn("Rodan attack audio (" + sound + "): " + e.Message); }
            }
        }

        private static AudioClip ReadClip(string path, string name)
        {
            // Accepts only one exact layout: RIFF header, a 16-byte PCM fmt chunk for one channel
            // at 44100 Hz and 16 bits, then the data chunk straight after it.
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Expected RIFF");
                r.ReadUInt32();
                if (new string(r.ReadChars(8)) != "WAVEfmt " || r.ReadUInt32() != 16 || r.ReadUInt16() != 1 || r.ReadUInt16() != 1)
                    throw new InvalidDataException("Expected mono PCM");
                int sampleRate = r.ReadInt32(); int byteRate = r.ReadInt32();
                if (sampleRate != 44100 || byteRate != sampleRate * 2 || r.ReadUInt16() != 2 || r.ReadUInt16() != 16)
                    throw new InvalidDataException("Invalid WAV format");
                if (new string(r.ReadChars(4)) != "data") throw new InvalidDataException("Invalid WAV format");
                int bytes = r.ReadInt32();
                // The data must be even, between 64 bytes and 8 seconds (705600 bytes), and fill
                // exactly the rest of the file; a one-second clip is 88200 bytes, which gives
                // 44100 samples.
                if (bytes < 64 || bytes > sampleRate * 2 * 8 || (bytes & 1) != 0 || r.BaseStream.Length - r.BaseStream.Position != bytes)
                    throw new InvalidDataException("Invalid WAV length");
                float[] data = new float[bytes / 2];
                // Scales signed 16-bit samples into the range -1 up to just below 1.
                for (int i = 0; i < data.Length; i++) data[i] = r.ReadInt16() / 32768f;
                AudioClip clip = AudioClip.Create("Rodan Foley | " + name, data.Length, 1, sampleRate, false);
                clip.SetData(data, 0); return clip;
            }
        }
    }

    public sealed class RodanAttackAudio
    {
        private readonly RodanCombat combat;
        private AudioSource source;
        private RodanSound activeSound;
        private int sequence;
        public int PlaybackCount { get; private set; }
        internal RodanAttackAudio(RodanCombat combat)
        {
            this.combat = combat;
            // Subscribes for the life of the motor; nothing here unsubscribes.
            combat.Motor.AttackWindow += PlayBasic;
        }

        private void PlayBasic(RodanAttackWindow window)
        {
            RodanAttackKind kind = combat.Motor.AttackKind;
            if (kind == RodanAttackKind.None || RodanReferences.Silenced(combat.Bridge.Owner)) return;
            // Attack kinds map to sounds one below their numeric value, which is why None is
            // excluded first.
            Play((RodanSound)((int)kind - 1));
        }

        /// <summary>
        /// Plays nothing if audio is disabled, the clip is missing, or the owner is no longer
        /// alive.
        /// </summary>
        internal void Play(RodanSound sound)
        {
            AudioClip clip = RodanAttackSoundBank.Clips[(int)sound];
            if (!RodanAttackSoundBank.Enabled || clip == null || !RodanTabsBridge.Alive(combat.Bridge.Owner)) return;
            // The source is created on first use, on the head bone so the sound follows it, and
            // takes the roar audio's mixer group when one is present.
            if (source == null)
            {
                Transform head = combat.Motor.Player.Rig.Bone("Head");
                source = head.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false; source.spatialBlend = 1f; source.dopplerLevel = 0f;
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 42f; source.maxDistance = 1100f; source.priority = 145;
                RodanRoarAudio roar = combat.GetComponent<RodanRoarAudio>();
                if (roar != null && roar.Source != null) source.outputAudioMixerGroup = roar.Source.outputAudioMixerGroup;
            }
            activeSound = sound;
            // Pitch cycles through five steps, 0.96, 0.977, 0.994, 1.011 and 1.028, so repeated
            // attacks do not sound identical.
            source.pitch = .96f + .017f * (sequence++ % 5);
            source.clip = clip;
            source.volume = sound == RodanSound.LavaImpact || sound == RodanSound.Supersonic ? .84f : .70f;
            source.Play(); PlaybackCount++;
        }
        /// <summary>
        /// Stops only when the named sound was the last one started, so a newer sound is left
        /// playing.
        /// </summary>
        internal void Stop(RodanSound only) { if (source != null && activeSound == only) source.Stop(); }
        internal void Stop() { if (source != null) source.Stop(); }
    }
}
