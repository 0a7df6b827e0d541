/*
 * Loads the larva's call sounds once into a static bank shared by every instance, then plays one
 * at random on a fixed battle-time rhythm from each larva's head. LarvaCallBank.Load runs as a
 * coroutine and fills Clips and a compact list of loaded slots. LarvaCallClock adds up frame time
 * and returns a random slot below ReadyCount each time nine seconds pass. LarvaCallAudio.Update
 * maps that slot through LoadedIndex to a clip and plays it on its own 3D source. Until Load has
 * stored at least one clip, ReadyCount is zero and no call can fire.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace MothraLarva1961
{
    public static class LarvaCallBank
    {
        public static readonly AudioClip[] Clips = new AudioClip[3];

        public static readonly string[] Files =
        {
            "Mothra_(1961)_Roar_01.ogg",
            "Mothra_Roars_Showa.ogg",
            "Showa_Mothra_SFX.ogg"
        };

        // Compact ready index: slot -> Files/Clips/ready index.
        private static readonly int[] ready = new int[Files.Length];
        private static bool requested;
        public static int ReadyCount { get; private set; }

        /// <summary>
        /// Runs at most once per process, because requested is set before the first file is read
        /// and later calls end at once. A file that is missing, fails to load or decodes to an
        /// empty clip is logged and skipped, so ReadyCount counts only usable clips.
        /// </summary>
        public static IEnumerator Load(string directory, Action<string> log)
        {
            if (requested) yield break;
            requested = true;
            for (int index = 0; index < Files.Length; index++)
            {
                string path = Path.Combine(directory, Files[index]);
                if (!File.Exists(path)) { log("MOTHRA_CALL_MISSING " + Files[index]); continue; }

                // The local path is turned into a file URI so UnityWebRequest can read it, and
                // streaming is turned off so the whole clip is decoded before it is stored.
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
                {
                    var handler = (DownloadHandlerAudioClip)request.downloadHandler;
                    handler.streamAudio = false;
                    yield return request.SendWebRequest();
                    if (request.isNetworkError || request.isHttpError)
                    {
                        log("MOTHRA_CALL_DECODE_FAILED " + Files[index] + ": " + request.error);
                        continue;
                    }

                    var clip = DownloadHandlerAudioClip.GetContent(request);
                    if (clip == null || clip.length <= 0f)
                    {
                        log("MOTHRA_CALL_EMPTY " + Files[index]);
                        continue;
                    }
                    clip.name = Files[index];
                    Clips[index] = clip;
                    // Slots fill in load order with no gaps: if the first file is missing and the
                    // other two load, ready holds 1 then 2 and ReadyCount is 2.
                    ready[ReadyCount++] = index;
                    log("MOTHRA_CALL_READY file=" + Files[index] + " duration=" +
                        clip.length + " channels=" + clip.channels);
                }
            }
        }

        /// <summary>
        /// Slot 2 gives -1 when ReadyCount is 2, as does any negative slot.
        /// </summary>
        public static int LoadedIndex(int slot)
        {
            return slot < 0 || slot >= ReadyCount ? -1 : ready[slot];
        }
    }

    public sealed class LarvaCallClock
    {
        public const double Interval = 9d;

        private readonly System.Random random;
        private double elapsed;
        public double Elapsed { get { return elapsed; } }
        public LarvaCallClock(int seed) { random = new System.Random(seed); }
        public void Reset() { elapsed = 0d; }

        /// <summary>
        /// Going inactive clears the timer, and a zero, negative, NaN or infinite delta is ignored.
        /// At most one choice fires per call: from 8.5 seconds a 0.6 second step gives 9.1, fires
        /// and keeps 0.1; a 20 second step keeps 11, then wraps it to 2. The 1e-6 margin lets a sum
        /// a hair below nine still fire. With no choices the interval is still used up and -1 is
        /// returned.
        /// </summary>
        public int Advance(float delta, bool active, int choices)
        {
            if (!active) { Reset(); return -1; }
            if (delta <= 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return -1;
            elapsed += delta;
            if (elapsed + 1e-6 < Interval) return -1;
            elapsed = Math.Max(0d, elapsed - Interval);
            if (elapsed >= Interval) elapsed %= Interval;
            return choices <= 0 ? -1 : random.Next(choices);
        }
    }

    [DisallowMultipleComponent]
    public sealed class LarvaCallAudio : MonoBehaviour
    {
        public LarvaController Flight { get; private set; }
        public AudioSource Source { get; private set; }
        public event Action<int, float> Played;
        private LarvaCallClock clock;
        public int PlaybackCount { get; private set; }
        public int LastClipIndex { get; private set; }

        public void Initialize(LarvaController flight)
        {
            if (Flight != null) throw new InvalidOperationException("Mothra call audio already initialized");
            Flight = flight;
            // Mixing the tick count with the instance id gives each larva its own random sequence
            // of clip choices.
            clock = new LarvaCallClock(Environment.TickCount ^ GetInstanceID());
            LastClipIndex = -1;

            // These are gathered before the new source is added, and the loop below copies the
            // mixer group of the first one that has a group; if none has one, the call uses the
            // default output.
            AudioSource[] unitSources = Flight.Owner.GetComponentsInChildren<AudioSource>(true);
            Source = Flight.Bone("DEF.Head").gameObject.AddComponent<AudioSource>();
            Source.playOnAwake = false;
            Source.loop = false;
            Source.spatialBlend = 1f;              // actual 3D source, not listener-local
            Source.rolloffMode = AudioRolloffMode.Linear;
            Source.minDistance = 30f;
            Source.maxDistance = 600f;
            Source.dopplerLevel = 0f;
            Source.pitch = 1f;
            Source.volume = 0.85f;
            Source.priority = 80;
            Source.ignoreListenerPause = false;

            foreach (AudioSource other in unitSources)
                if (other != null && other.outputAudioMixerGroup != null)
                {
                    Source.outputAudioMixerGroup = other.outputAudioMixerGroup;
                    break;
                }
        }

        private void Update()
        {
            if (Flight == null || !LarvaRules.Alive(Flight.Owner))
            {
                Stop();
                enabled = false;
                return;
            }
            if (!Flight.isActiveAndEnabled) { Stop(); return; }

            // Outside battle the clock is held at zero, so the first call comes nine seconds into
            // a battle.
            bool battle = LarvaRules.Battle;
            if (!battle)
            {
                clock.Reset();
                if (Source.isPlaying) Source.Stop();
                return;
            }

            int slot = clock.Advance(Time.deltaTime, true, LarvaCallBank.ReadyCount);
            if (slot < 0) return;
            int clipIndex = LarvaCallBank.LoadedIndex(slot);
            AudioClip clip = clipIndex >= 0 ? LarvaCallBank.Clips[clipIndex] : null;
            if (clip == null) return;

            Source.Stop();
            Source.clip = clip;
            Source.Play();
            LastClipIndex = clipIndex;
            PlaybackCount++;

            // Each subscriber is called separately inside try, so one that throws is logged and
            // neither stops the others nor breaks this Update.
            Action<int, float> played = Played;
            if (played != null)
            {
                foreach (Delegate subscriber in played.GetInvocationList())
                {
                    var observer = (Action<int, float>)subscriber;
                    try { observer(clipIndex, Time.time); }
                    catch (Exception exception) { Debug.LogException(exception); }
                }
            }
        }

        public void Stop()
        {
            if (clock != null) clock.Reset();
            if (Source != null) Source.Stop();
        }

        private void OnDisable() { Stop(); }

        private void OnDestroy()
        {
            Stop();
            if (Source != null) Destroy(Source);
        }
    }
}
