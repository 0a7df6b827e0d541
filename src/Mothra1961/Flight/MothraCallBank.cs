/*
 * Loads up to three fixed OGG call files from a directory into static clips, and picks at fixed
 * intervals which loaded call to play. Load is a coroutine that runs once for the life of the
 * static state. Clips is kept by file position, and ready records the file index of each clip that
 * loaded, in load order. MothraCallClock counts active time and returns a random choice below the
 * count it is given every 9 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Mothra1961.Flight
{
    public static class MothraCallBank
    {
        public static readonly string[] Files = { "Mothra_(1961)_Roar_01.ogg",
            "Mothra_Roars_Showa.ogg", "Showa_Mothra_SFX.ogg" };
        public static readonly AudioClip[] Clips = new AudioClip[3];
        private static readonly int[] ready = new int[3];
        private static bool requested;
        public static int ReadyCount { get; private set; }

        public static IEnumerator Load(string directory, Action<string> log)
        {
            // The flag is set before loading starts, so a second call while the first is running
            // returns at once, and files that failed are never retried.
            if (requested) yield break;
            requested = true;
            for (int i = 0; i < Files.Length; i++)
            {
                string path = Path.Combine(directory, Files[i]);
                if (!File.Exists(path)) { log("MOTHRA_CALL_MISSING " + Files[i]); continue; }
                using (var www = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
                {
                    var handler = (DownloadHandlerAudioClip)www.downloadHandler;
                    handler.streamAudio = false;
                    yield return www.SendWebRequest();
                    if (www.isNetworkError || www.isHttpError)
                    { log("MOTHRA_CALL_DECODE_FAILED " + Files[i] + ": " + www.error); continue; }
                    var clip = DownloadHandlerAudioClip.GetContent(www);
                    if (clip == null || clip.length <= 0f) { log("MOTHRA_CALL_EMPTY " + Files[i]); continue; }
                    // If file 0 is missing and files 1 and 2 load, ready holds {1, 2} and
                    // ReadyCount is 2, so LoadedIndex(0) returns 1.
                    clip.name = Files[i]; Clips[i] = clip; ready[ReadyCount++] = i;
                    log("MOTHRA_CALL_READY file=" + Files[i] + " duration=" + clip.length + " channels=" + clip.channels);
                }
            }
        }

        public static int LoadedIndex(int slot)
        { return slot < 0 || slot >= ReadyCount ? -1 : ready[slot]; }
    }

    public sealed class MothraCallClock
    {
        public const double Interval = 9.0;
        private readonly System.Random random;
        private double elapsed;
        public double Elapsed { get { return elapsed; } }
        public MothraCallClock(int seed) { random = new System.Random(seed); }
        public void Reset() { elapsed = 0.0; }
        public int Advance(float delta, bool active, int choices)
        {
            // Going inactive clears the count, so the 9 seconds restart from zero when the clock
            // is active again.
            if (!active) { Reset(); return -1; }
            // An invalid delta is ignored without resetting the count.
            if (delta <= 0f || float.IsNaN(delta) || float.IsInfinity(delta)) return -1;
            elapsed += delta;
            if (elapsed + 1e-6 < Interval) return -1;
            // Any leftover time carries over, so 8.99 plus 0.02 fires and keeps 0.01. A single
            // delta of 30 fires once and leaves 21, which is reduced to 30 - 9 = 21, then 21 % 9 =
            // 3.
            elapsed = Math.Max(0.0, elapsed - Interval);
            if (elapsed >= Interval) elapsed = elapsed % Interval;
            return choices <= 0 ? -1 : random.Next(choices);
        }
    }
}
