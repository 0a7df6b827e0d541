/*
 * Swaps the game's unit-selection voice line for a random custom call when the plugin's own
 * blueprint is picked in the unit list. Initialize creates a 2D AudioSource on the host and
 * patches UnitButton.SelectUnit with the ReplaceVocal transpiler. The transpiler sends the single
 * PlaySoundEffectNonAlloc call through Vocal, together with the button. Vocal plays a clip through
 * Play for the plugin's blueprint; for any other unit it stops that clip and makes the native
 * call. Changed and Tick stop the clip when the selection moves to another blueprint or the game
 * leaves placement.
 */
using HarmonyLib;
using Pathfinding;
using Landfall.TABS;
using Landfall.TABS.GameState;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Mothra1961.Flight {
    public static class MothraSelectionAudio {
        /// <summary>
        /// Shared by every Play and seeded from the tick count mixed with a fixed constant, so
        /// picks differ between runs.
        /// </summary>
        private static readonly System.Random random =
            new System.Random(System.Environment.TickCount ^ 0x33AF78F);
        /// <summary>
        /// Private fields read by reflection: the button's unit ID, the sound player's pool of
        /// players, and each pooled player's Unity source.
        /// </summary>
        private static readonly FieldInfo unitId =
            AccessTools.Field(typeof(UnitButton), "m_unitID");
        private static readonly FieldInfo players =
            AccessTools.Field(typeof(SoundPlayer), "audioPlayers");
        private static readonly FieldInfo nativeSource =
            AccessTools.Field(typeof(AudioPlayer), "source");
        /// <summary>
        /// Set before the first mixer search, so the search runs at most once even when no group is
        /// found.
        /// </summary>
        private static bool mixerChecked;

        public static AudioSource Source { get; private set; }
        public static int PlayCount { get; private set; }
        public static int LastIndex { get; private set; }
        public static bool Installed { get; private set; }

        /// <summary>
        /// A second call returns at once, so neither the component nor the patch is added twice.
        /// Installed is set only after Patch returns.
        /// </summary>
        public static void Initialize(GameObject host) {
            if (Source != null) return;
            Source = host.AddComponent<AudioSource>();
            Source.playOnAwake = false; Source.loop = false;
            Source.spatialBlend = 0f; Source.volume = 0.85f;
            Source.pitch = 1f; Source.dopplerLevel = 0f; Source.priority = 64;
            LastIndex = -1;
            new Harmony("cynovo.kaiju.mothra1961.selection-audio").Patch(
                AccessTools.Method(typeof(UnitButton), "SelectUnit"),
                transpiler: new HarmonyMethod(
                    typeof(MothraSelectionAudio), "ReplaceVocal"));
            Installed = true;
        }

        /// <summary>
        /// At the original call, the SoundPlayer instance and six arguments are already on the
        /// stack. Pushing argument 0, the UnitButton instance of SelectUnit, adds the eighth value
        /// that the static Vocal takes. Vocal returns AudioPlayer like the call it replaces, so the
        /// rest of the method is unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceVocal(
            IEnumerable<CodeInstruction> source) {
            MethodInfo target = AccessTools.Method(typeof(SoundPlayer),
                "PlaySoundEffectNonAlloc", new Type[] {
                    typeof(TFBGames.AudioPathData), typeof(float), typeof(Vector3),
                    typeof(SoundEffectVariations.MaterialType), typeof(Transform),
                    typeof(float) });
            MethodInfo shared = AccessTools.Method(typeof(MothraSelectionAudio),
                "Vocal", new Type[] { typeof(SoundPlayer),
                    typeof(TFBGames.AudioPathData), typeof(float), typeof(Vector3),
                    typeof(SoundEffectVariations.MaterialType), typeof(Transform),
                    typeof(float), typeof(UnitButton) });
            int calls = 0;
            foreach (CodeInstruction original in source) {
                if (original.Calls(target)) {
                    CodeInstruction self = new CodeInstruction(OpCodes.Ldarg_0);
                    // Jump labels and exception blocks move to the new first instruction, so
                    // branches that targeted the call still run the pushed argument.
                    self.labels.AddRange(original.labels);
                    self.blocks.AddRange(original.blocks);
                    original.labels.Clear();
                    original.blocks.Clear();
                    yield return self;
                    yield return new CodeInstruction(OpCodes.Call, shared);
                    calls++;
                } else yield return original;
            }
            // Checked after the whole method is read: zero or several matches throw instead of
            // patching an unexpected layout.
            if (calls != 1)
                throw new InvalidOperationException(
                    "Unexpected native unit-selection vocal layout: " + calls);
        }

        private static AudioPlayer Vocal(SoundPlayer player,
            TFBGames.AudioPathData path, float volume, Vector3 position,
            SoundEffectVariations.MaterialType material, Transform parent,
            float pitch, UnitButton button) {
            // The unit ID stored on the button is compared with the plugin blueprint's GUID. A
            // match skips the native voice and hands null back to SelectUnit.
            if (MothraPlugin.Blueprint != null &&
                (DatabaseID)unitId.GetValue(button) == MothraPlugin.Blueprint.Entity.GUID) {
                Play(player);
                return null;
            }
            // Any other unit stops a custom call that is still playing, so the two voices do not
            // overlap.
            Stop(); return player.PlaySoundEffectNonAlloc(
                path, volume, position, material, parent, pitch);
        }

        private static void Play(SoundPlayer player) {
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            if (state == null || state.GameState != GameState.PlacementState ||
                MothraCallBank.ReadyCount == 0 || Source == null) return;
            if (!mixerChecked && player != null) {
                mixerChecked = true;
                IEnumerable native =
                    players.GetValue(player) as IEnumerable;
                if (native != null) foreach (object item in native) {
                    AudioPlayer value = item as AudioPlayer;
                    if (value == null) continue;
                    AudioSource source =
                        nativeSource.GetValue(value) as AudioSource;
                    if (source != null && source.outputAudioMixerGroup != null) {
                        Source.outputAudioMixerGroup = source.outputAudioMixerGroup;
                        break;
                    }
                }
            }
            // random.Next(ReadyCount) picks a slot from 0 to ReadyCount-1, for example 0, 1 or 2
            // when three clips are ready. LoadedIndex maps that slot to an index into Clips, which
            // LastIndex then records.
            int index = MothraCallBank.LoadedIndex(
                random.Next(MothraCallBank.ReadyCount));
            Source.Stop(); Source.clip = MothraCallBank.Clips[index];
            Source.Play(); LastIndex = index; PlayCount++;
        }

        public static void Changed(UnitBlueprint blueprint) {
            if (blueprint != MothraPlugin.Blueprint) Stop();
        }

        public static void Stop() {
            if (Source != null && Source.isPlaying) Source.Stop();
        }

        /// <summary>
        /// GetService can throw KeyNotFoundException while no game state service is registered;
        /// that frame is then skipped.
        /// </summary>
        public static void Tick() {
            if (Source == null || !Source.isPlaying) return;
            GameStateManager state;
            try {
                state = ServiceLocator.GetService<GameStateManager>();
            } catch (KeyNotFoundException) { return; }
            if (state == null || state.GameState != GameState.PlacementState) Stop();
        }
    }
}
