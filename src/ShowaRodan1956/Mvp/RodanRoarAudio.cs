/*
 * Loads one supplied roar clip from disk and plays it in two places. During battle, a 3D source on
 * the creature's head plays it at a fixed interval. During placement, a flat 2D cue replaces the
 * game's native selection vocal when the unit's button is selected. RodanRoarBank.Load is a
 * coroutine that fills the shared clip, and until it succeeds both players stay silent.
 * RodanSelectionAudio patches UnitButton.SelectUnit to raise a thread-static flag for the duration
 * of the call, and a prefix on the shared sound-effect method reads that flag to swap in the roar.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.Networking;

namespace ShowaRodan1956.Mvp
{
    public static class RodanRoarBank
    {
        /// <summary>
        /// Shared by both players, which check it for null before every play.
        /// </summary>
        public static AudioClip Clip;
        public static bool Loading;

        /// <summary>
        /// Ends at once while a load is running or a clip already exists, so repeated calls do not
        /// start a second request.
        /// </summary>
        public static IEnumerator Load(string path, Action<string> log)
        {
            if (Loading || Clip != null) yield break;
            Loading = true;
            // UnityWebRequest takes URLs, so the file path is turned into an absolute file URI,
            // and the data is decoded as Ogg Vorbis.
            using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
            {
                ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = false;
                // Streaming is turned off just above, so the clip is fully decoded when this yield
                // completes. Network or HTTP errors are logged and end the coroutine.
                yield return request.SendWebRequest();
                if (request.isNetworkError || request.isHttpError) { log("RODAN_ROAR_FAILED " + request.error); yield break; }
                Clip = DownloadHandlerAudioClip.GetContent(request);
                if (Clip == null || Clip.length <= 0f) { log("RODAN_ROAR_EMPTY"); yield break; }
                Clip.name = "Rodan 1956 supplied roar";
                log("RODAN_ROAR_READY seconds=" + Clip.length);
            }
        }
    }

    /// <summary>
    /// Per-creature component that replays the shared roar every RodanPlugin.RoarInterval seconds
    /// of battle. It counts each play and raises Played with Time.time.
    /// </summary>
    public sealed class RodanRoarAudio : MonoBehaviour
    {
        ShowaRodan1956.Motion.RodanTabsBridge bridge;
        /// <summary>
        /// Seconds accumulated toward the next roar. Stop resets it to zero, so the interval starts
        /// again from the beginning of each battle.
        /// </summary>
        double elapsed;
        public AudioSource Source { get; private set; }
        public int PlaybackCount { get; private set; }
        public event Action<float> Played;

        public void Initialize(ShowaRodan1956.Motion.RodanTabsBridge b)
        {
            bridge = b;
            // The source sits on the rig's Head bone so the roar comes from the head in 3D. Linear
            // rolloff keeps it at full volume up to 40 m and fades it to silence at 1400 m.
            // Doppler is off so fast flight does not bend the pitch.
            Source = b.Motor.Player.Rig.Bone("Head").gameObject.AddComponent<AudioSource>();
            Source.playOnAwake = false; Source.loop = false; Source.spatialBlend = 1f;
            Source.rolloffMode = AudioRolloffMode.Linear; Source.minDistance = 40f; Source.maxDistance = 1400f; Source.dopplerLevel = 0f;
            Source.volume = 0.85f;
            // Borrows the mixer group of the first other AudioSource under the owner that has one,
            // so the roar goes through the same mixer route as the unit's other sounds. If none
            // has one, the source stays unrouted.
            foreach (var source in b.Owner.GetComponentsInChildren<AudioSource>(true))
                if (source != Source && source.outputAudioMixerGroup != null) { Source.outputAudioMixerGroup = source.outputAudioMixerGroup; break; }
        }

        void Update()
        {
            // Outside BattleState, or when the owner is gone or dead, Stop runs every frame, which
            // also keeps the timer at zero.
            if (bridge == null || !ShowaRodan1956.Motion.RodanTabsBridge.Alive(bridge.Owner)) { Stop(); return; }
            var gs = ServiceLocator.GetService<GameStateManager>();
            if (gs == null || gs.GameState != GameState.BattleState) { Stop(); return; }

            double interval = RodanPlugin.RoarInterval;
            elapsed += Time.deltaTime;
            // Overshoot carries over to the next roar. With an interval of 10, a frame that brings
            // elapsed to 10.02 plays once and keeps 0.02. A long frame reaching 25 plays once and
            // keeps 5. The 1e-6 slack lets a value that rounding left just under the interval
            // still fire.
            if (elapsed + 0.000001d < interval) return;
            elapsed = (elapsed + 0.000001d) % interval;
            // The timer advances even with no clip loaded, so a roar missed while loading is not
            // replayed later.
            if (RodanRoarBank.Clip == null) return;
            Source.clip = RodanRoarBank.Clip;
            Source.Play();
            PlaybackCount++;
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null to invoke.
            var raised = Played;
            if (raised != null) raised(Time.time);
        }
        void Stop() { elapsed = 0d; if (Source != null && Source.isPlaying) Source.Stop(); }
        void OnDisable() { Stop(); }
        /// <summary>
        /// The AudioSource lives on the head bone's GameObject, not on this one, so it is destroyed
        /// explicitly here.
        /// </summary>
        void OnDestroy() { Stop(); if (Source != null) UnityEngine.Object.Destroy(Source); }
    }

    // Button-hit path: private unitID/unlocked at UnitButton.SelectUnit
    // exit and SoundPlayer.PlaySoundEffectNonAlloc prefix. No optional native
    // clip is loaded, so disabling the supplied roar leaves vanilla selection.
    public static class RodanSelectionAudio
    {
        /// <summary>
        /// True only while a matching SelectUnit call is running on this thread. ThreadStatic keeps
        /// the flag per thread.
        /// </summary>
        [ThreadStatic] static bool selecting;
        /// <summary>
        /// Private fields read by reflection. A null UnitButton field makes Initialize throw, while
        /// a null pool field only skips the mixer lookup in TryPlay.
        /// </summary>
        static readonly FieldInfo unitId = AccessTools.Field(typeof(UnitButton), "m_unitID");
        static readonly FieldInfo unlocked = AccessTools.Field(typeof(UnitButton), "m_unlocked");
        static readonly FieldInfo players = AccessTools.Field(typeof(SoundPlayer), "audioPlayers");
        static readonly FieldInfo nativeSource = AccessTools.Field(typeof(AudioPlayer), "source");
        /// <summary>
        /// Holds the flag's value from before the call so the postfix or finalizer can put it back.
        /// Restored makes whichever of the two runs second a no-op.
        /// </summary>
        sealed class Scope { public bool Previous, Restored; public void Restore() { if (Restored) return; Restored = true; selecting = Previous; } }

        public static AudioSource Source { get; private set; }
        public static int PlayCount { get; private set; }
        public static bool Installed { get; private set; }
        public static int SuppressedNativeVocals { get; private set; }
        static UnitBlueprint Blueprint { get { return RodanPlugin.Blueprint; } }

        /// <summary>
        /// Creates a non-spatial source on the host and installs both patches. Installed is set
        /// only after both patches succeed, so a thrown signature error leaves it false.
        /// </summary>
        public static void Initialize(GameObject host)
        {
            if (Installed) return;
            Source = host.AddComponent<AudioSource>();
            Source.playOnAwake = false; Source.loop = false; Source.spatialBlend = 0f;
            Source.volume = 0.85f; Source.pitch = 1f; Source.dopplerLevel = 0f; Source.priority = 64;
            var harmony = new Harmony("cynovo.kaiju.rodan1956.selection");
            var select = AccessTools.Method(typeof(UnitButton), "SelectUnit", new[] { typeof(bool) });
            if (select == null || unitId == null || unlocked == null) throw new InvalidOperationException("Native Rodan selection signature unavailable");
            // Priority 0 runs this prefix after other prefixes, and priority 800 runs this postfix
            // before the others. The flag is therefore raised as late as possible and cleared as
            // early as possible. The finalizer clears it when SelectUnit throws.
            harmony.Patch(select,
                prefix: Hook("Before", 0), postfix: Hook("After", 800), finalizer: Hook("Finally", 0));
            var play = AccessTools.Method(typeof(SoundPlayer), "PlaySoundEffectNonAlloc",
                new[] { typeof(TFBGames.AudioPathData), typeof(float), typeof(Vector3),
                    typeof(SoundEffectVariations.MaterialType), typeof(Transform), typeof(float) });
            if (play == null) throw new InvalidOperationException("Native vocal signature unavailable");
            // This prefix sees every sound effect played through SoundPlayer, but acts only while
            // the selection flag is set.
            harmony.Patch(play, prefix: Hook("Vocal", 0));
            Installed = true;
        }
        static HarmonyMethod Hook(string name, int priority)
        {
            return new HarmonyMethod(typeof(RodanSelectionAudio), name) { priority = priority };
        }
        /// <summary>
        /// __0 is SelectUnit's bool argument. Any unlocked button stops a playing roar, whichever
        /// unit it is for. The flag becomes true only if the button is unlocked, the argument is
        /// true, and the button's unit ID equals the blueprint's GUID.
        /// </summary>
        static void Before(UnitButton __instance, bool __0, out Scope __state)
        {
            __state = new Scope { Previous = selecting };
            bool available = (bool)unlocked.GetValue(__instance);
            if (available) Stop();
            selecting = available && __0 && Blueprint != null && (DatabaseID)unitId.GetValue(__instance) == Blueprint.Entity.GUID;
        }
        static void After(Scope __state) { if (__state != null) __state.Restore(); }
        /// <summary>
        /// Returning the exception unchanged lets Harmony rethrow it after the flag is restored.
        /// </summary>
        static Exception Finally(Exception __exception, Scope __state)
        {
            if (__state != null) __state.Restore();
            return __exception;
        }
        /// <summary>
        /// Returning false skips the native method and hands its caller a null AudioPlayer. If
        /// TryPlay declines, the native vocal plays as usual. Each effect played during one
        /// selection restarts the roar and adds to SuppressedNativeVocals.
        /// </summary>
        static bool Vocal(SoundPlayer __instance, ref AudioPlayer __result)
        {
            if (!selecting || !TryPlay(__instance)) return true;
            __result = null; SuppressedNativeVocals++; return false;
        }
        static bool TryPlay(SoundPlayer player)
        {
            // Declines before Initialize, outside PlacementState, or while no clip is loaded.
            if (Source == null || !Placement() || RodanRoarBank.Clip == null) return false;
            // Use a real SoundPlayer mixer route when the native pool has one.
            if (player != null && Source.outputAudioMixerGroup == null && players != null && nativeSource != null) {
                // The pool is read as a plain IEnumerable, so its collection type does not matter.
                // The first pooled source with a mixer group sets the route, and the route is kept
                // for later plays because this lookup runs only while the group is null.
                var list = players.GetValue(player) as System.Collections.IEnumerable;
                if (list != null) foreach (var item in list) {
                    var n = item as AudioPlayer; var a = n == null ? null : nativeSource.GetValue(n) as AudioSource;
                    if (a != null && a.outputAudioMixerGroup != null) { Source.outputAudioMixerGroup = a.outputAudioMixerGroup; break; }
                }
            }
            // Stopping first makes a repeat selection restart the clip from the beginning.
            Source.Stop(); Source.clip = RodanRoarBank.Clip; Source.Play(); PlayCount++;
            return true;
        }
        static bool Placement()
        {
            // A KeyNotFoundException from the service locator is caught and treated as not
            // placing.
            try { var gs = ServiceLocator.GetService<GameStateManager>(); return gs != null && gs.GameState == GameState.PlacementState; }
            catch (System.Collections.Generic.KeyNotFoundException) { return false; }
        }
        public static void Stop() { if (Source != null && Source.isPlaying) Source.Stop(); }
        /// <summary>
        /// Does nothing while silent. It cuts the roar once placement ends or the brush holds a
        /// different unit. A null game mode or brush leaves the roar playing.
        /// </summary>
        public static void Tick()
        {
            if (Source == null || !Source.isPlaying) return;
            if (!Placement()) { Stop(); return; }
            try { var gms = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
                if (gms != null && gms.CurrentGameMode != null && gms.CurrentGameMode.Brush != null && gms.CurrentGameMode.Brush.UnitToSpawn != Blueprint) Stop();
            }
            catch (System.Collections.Generic.KeyNotFoundException) { Stop(); }
        }
    }
}
