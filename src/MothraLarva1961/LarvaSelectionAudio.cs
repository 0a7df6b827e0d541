/*
 * Replaces the game's native unit vocal with a random larva call when the larva's unit button is
 * selected during placement. Harmony patches wrap the button's select method and set a
 * thread-static flag for the length of that call. While the flag is set, the patched native sound
 * method plays a larva clip on a 2D source and skips the native sound. Tick stops the call once
 * placement ends or a different unit is brushed.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.Multiplayer;
using TFBGames;
using UnityEngine;

namespace MothraLarva1961 {
  public static class LarvaSelectionAudio {
    /// <summary>
    /// Private fields read by reflection: the button's unit ID and unlock state, the sound player's
    /// list, and each player's native source.
    /// </summary>
    static readonly FieldInfo unitId=AccessTools.Field(typeof(UnitButton),"m_unitID"),unlocked=AccessTools.Field(typeof(UnitButton),"m_unlocked");
    static readonly FieldInfo players=AccessTools.Field(typeof(SoundPlayer),"audioPlayers"),nativeSource=AccessTools.Field(typeof(AudioPlayer),"source");
    static readonly System.Random random=new System.Random(Environment.TickCount^0x33AF790);
    /// <summary>
    /// ThreadStatic gives each thread its own flag, so a select call on one thread cannot affect
    /// sound calls on another.
    /// </summary>
    [ThreadStatic] static bool selecting;
    static UnitBlueprint Blueprint=>LarvaPlugin.Blueprint;
    public static AudioSource Source{get;private set;} public static int PlayCount{get;private set;} public static int LastIndex{get;private set;} public static bool Installed{get;private set;} public static int SuppressedNativeVocals{get;private set;}

    /// <summary>
    /// Installed guards against patching twice.
    /// </summary>
    public static void Initialize(GameObject host){ if(Installed)return;Source=host.AddComponent<AudioSource>();Source.playOnAwake=false;Source.loop=false;Source.spatialBlend=0;Source.volume=.85f;Source.pitch=1;Source.dopplerLevel=0;Source.priority=64;LastIndex=-1;
      var h=new Harmony("cynovo.kaiju.larva.selection020");
      var click=AccessTools.Method(typeof(UnitButton),"SelectUnit",new[]{typeof(bool)});if(click==null||unitId==null||unlocked==null)throw new InvalidOperationException("Native selection signature unavailable.");
      // The prefix saves the flag, and both the postfix and the finalizer restore it, so an
      // exception inside the select call cannot leave it set.
      h.Patch(click,Hook("Before",0),Hook("After",800),null,Hook("Finally"));
      var vocal=AccessTools.Method(typeof(SoundPlayer),"PlaySoundEffectNonAlloc",new[]{typeof(AudioPathData),typeof(float),typeof(Vector3),typeof(SoundEffectVariations.MaterialType),typeof(Transform),typeof(float)});if(vocal==null)throw new InvalidOperationException("Native vocal signature unavailable.");
      h.Patch(vocal,Hook("Vocal"));Installed=true;}
    static HarmonyMethod Hook(string name,int priority=0){return new HarmonyMethod(typeof(LarvaSelectionAudio),name){priority=priority};}
    /// <summary>
    /// Any unlocked click stops a playing call first. The flag is set only for an unlocked button,
    /// a true argument and the larva's own ID.
    /// </summary>
    static void Before(UnitButton __instance,bool __0,out Scope __state){__state=new Scope{Previous=selecting};bool unlock=(bool)unlocked.GetValue(__instance);if(unlock)Stop();selecting=unlock&&__0!=false&&Blueprint!=null&&(DatabaseID)unitId.GetValue(__instance)==Blueprint.Entity.GUID;}
    static void After(Scope __state){if(__state!=null)__state.Restore();}
    static Exception Finally(Exception __exception,Scope __state){if(__state!=null)__state.Restore();return __exception;}
    /// <summary>
    /// Returning false skips the native method and yields a null player. If nothing could be
    /// played, the native vocal runs as usual.
    /// </summary>
    static bool Vocal(SoundPlayer __instance,ref AudioPlayer __result){if(!selecting||!TryPlay(__instance))return true;__result=null;SuppressedNativeVocals++;return false;}
    /// <summary>
    /// Copies the output mixer group from the first native source that has one, so the call is
    /// routed like native sounds. This happens only while Source still has no group.
    /// </summary>
    static bool TryPlay(SoundPlayer player){if(Source==null||!Placement())return false;int index;AudioClip clip=Choose(out index);if(clip==null)return false;if(player!=null&&Source.outputAudioMixerGroup==null&&players!=null&&nativeSource!=null&&players.GetValue(player) is System.Collections.IEnumerable nativeList){foreach(object o in nativeList){AudioPlayer p=o as AudioPlayer;AudioSource s=p==null?null:nativeSource.GetValue(p) as AudioSource;if(s!=null&&s.outputAudioMixerGroup!=null){Source.outputAudioMixerGroup=s.outputAudioMixerGroup;break;}}}Source.Stop();Source.clip=clip;Source.Play();LastIndex=index;PlayCount++;return true;}
    /// <summary>
    /// A negative index from the call bank means no clip is available, and the native vocal is
    /// kept.
    /// </summary>
    static AudioClip Choose(out int index){index=LarvaCallBank.LoadedIndex(random.Next(Math.Max(1,LarvaCallBank.ReadyCount)));return index<0?null:LarvaCallBank.Clips[index];}
    /// <summary>
    /// A missing state service counts as not being in placement.
    /// </summary>
    static bool Placement(){try{var m=ServiceLocator.GetService<GameStateManager>();return m!=null&&m.GameState==GameState.PlacementState;}catch(System.Collections.Generic.KeyNotFoundException){return false;}}
    public static void Stop(){if(Source!=null&&Source.isPlaying)Source.Stop();}
    public static void Tick(){if(Source==null||!Source.isPlaying)return;if(!Placement()){Stop();return;}try{var mode=ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();if(mode!=null&&mode.CurrentGameMode!=null&&mode.CurrentGameMode.Brush!=null&&mode.CurrentGameMode.Brush.UnitToSpawn!=Blueprint)Stop();}catch(System.Collections.Generic.KeyNotFoundException){Stop();}}
    /// <summary>
    /// Restored makes Restore idempotent, so a run through both the postfix and the finalizer
    /// resets the flag only once.
    /// </summary>
    sealed class Scope {public bool Previous,Restored; public void Restore(){if(!Restored){Restored=true;selecting=Previous;}}}
  }
}
