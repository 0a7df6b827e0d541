/*
 * Plays a creature's calls from a 3D AudioSource on its head bone, but only while the game is in
 * battle. Initialize must run once before Update can work: it creates and tunes the source and
 * borrows a mixer group from the creature's existing sources. Each frame, Update asks the clock
 * for a call index, maps it through MothraCallBank to a loaded clip, and restarts the source with
 * that clip. It then reports the clip to Played subscribers. Stop, which runs on disable and
 * destroy, resets the clock and silences the source.
 */
using System;
using UnityEngine;

namespace Mothra1961.Flight
{
    /// <summary>
    /// Single-voice careful playback. No hidden queue and no strict-order obligation.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MothraCallAudio : MonoBehaviour
    {
        private MothraCallClock clock;

        public MothraFlightController Flight
        {
            get;
            private set;
        }

        public AudioSource Source
        {
            get;
            private set;
        }

        public int PlaybackCount
        {
            get;
            private set;
        }

        public int LastClipIndex
        {
            get;
            private set;
        }

        public event Action<int, float> Played;

        /// <summary>
        /// The flight must be non-null; a second call throws because Flight is already set.
        /// </summary>
        public void Initialize(MothraFlightController flight)
        {
            if (Flight != null)
            {
                throw new InvalidOperationException(
                    "Mothra call audio already initialized");
            }
            Flight = flight;
            // The seed mixes the tick count with the instance id, so two creatures initialized in
            // the same tick still get different values.
            clock = new MothraCallClock(
                Environment.TickCount ^ GetInstanceID());
            LastClipIndex = -1;
            // Sources are collected before the new one is added, so the mixer-group search below
            // never finds the fresh source with its unset group.
            AudioSource[] existing =
                flight.Owner.GetComponentsInChildren<AudioSource>(true);
            Source = flight.Bone("Head").gameObject.AddComponent<AudioSource>();
            Source.playOnAwake = false;
            Source.loop = false;
            Source.spatialBlend = 1f;
            Source.rolloffMode = AudioRolloffMode.Linear;
            Source.minDistance = 30f;
            Source.maxDistance = 600f;
            Source.dopplerLevel = 0f;
            Source.pitch = 1f;
            Source.volume = 0.85f;
            Source.priority = 80;
            Source.ignoreListenerPause = false;
            // Join the game's mixer without requiring game-code access to the
            // precise audio group: borrow the creature's own output group.
            for (int i = 0; i < existing.Length; i++)
            {
                if (existing[i] != null &&
                    existing[i].outputAudioMixerGroup != null)
                {
                    Source.outputAudioMixerGroup =
                        existing[i].outputAudioMixerGroup;
                    break;
                }
            }
        }

        private void Update()
        {
            // Once the owner is gone, disabling the component stops further Update calls;
            // OnDisable then runs Stop again harmlessly.
            if (Flight == null || !MothraFlightController.Alive(Flight.Owner))
            {
                Stop();
                enabled = false;
                return;
            }
            var gsm = ServiceLocator.GetService<
                Landfall.TABS.GameState.GameStateManager>();
            bool simulating = gsm != null &&
                gsm.GameState == Landfall.TABS.GameState.GameState.BattleState;
            if (!simulating)
            {
                // Resetting here means timing starts over whenever battle resumes, rather than
                // carrying over time spent outside it.
                clock.Reset();
                if (Source.isPlaying)
                {
                    Source.Stop();
                }
                return;
            }
            int index = clock.Advance(
                UnityEngine.Time.deltaTime,
                true,
                MothraCallBank.ReadyCount);
            // A negative index means no call is due this frame.
            if (index < 0)
            {
                return;
            }
            // A negative loaded index or a null clip in the bank skips the call without counting
            // it.
            int loaded = MothraCallBank.LoadedIndex(index);
            AudioClip clip = loaded >= 0 ?
                MothraCallBank.Clips[loaded] : null;
            if (clip == null)
            {
                return;
            }
            // Stop before assigning so an unexpectedly long previous clip
            // cannot impose its overlap on this one.
            Source.Stop();
            Source.clip = clip;
            Source.Play();
            LastClipIndex = loaded;
            PlaybackCount++;
            // Each subscriber is invoked separately, so one that throws is logged and the rest are
            // still called with the clip index and current game time.
            Action<int, float> handler = Played;
            if (handler != null)
            {
                Delegate[] invocations = handler.GetInvocationList();
                for (int i = 0; i < invocations.Length; i++)
                {
                    var callback = (Action<int, float>)invocations[i];
                    try
                    {
                        callback(loaded, UnityEngine.Time.time);
                    }
                    catch (Exception failure)
                    {
                        UnityEngine.Debug.LogException(failure);
                    }
                }
            }
        }

        private void Stop()
        {
            // Null checks let OnDisable or OnDestroy run safely even if Initialize never ran.
            if (clock != null)
            {
                clock.Reset();
            }
            if (Source != null)
            {
                Source.Stop();
            }
        }

        private void OnDisable()
        {
            Stop();
        }

        private void OnDestroy()
        {
            Stop();
            if (Source != null)
            {
                // The source sits on the head bone, not this object, so it must be removed
                // explicitly.
                Destroy(Source);
            }
        }
    }
}
