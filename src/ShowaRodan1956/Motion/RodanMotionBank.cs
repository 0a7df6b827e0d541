/*
 * Reads a binary animation file into a bank of named clips, then plays those clips on a rig whose
 * bone order matches. Loading checks the header, the counts against the runtime manifest, string
 * lengths, clip sizes, that each rotation has unit length and that nothing follows the last clip.
 * Each Tick samples the current clip, or mixes Glide with WingFlap in dynamic flight, fades from
 * the pose saved at the last Play and writes local transforms. In flight states it then adds roll,
 * wing asymmetry and head and tail yaw between Posture.Begin and Posture.Finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using ShowaRodan1956.Rigging;
namespace ShowaRodan1956.Motion
{
 public sealed class RodanMotionBank
 {
  /// <summary>
  /// Bones keep the file's order, which the player requires to equal the rig's order so sample
  /// index i drives rig bone i.
  /// </summary>
  public readonly Dictionary<string,RodanClip> Clips=new Dictionary<string,RodanClip>(StringComparer.Ordinal);public string[] Bones;
  /// <summary>
  /// Reads an Int32 length and then that many UTF-8 bytes; a length outside 1..1024 or a short read
  /// throws.
  /// </summary>
  static string Str(BinaryReader r){int n=r.ReadInt32();if(n<1||n>1024)throw new InvalidDataException("Rodan animation string");var b=r.ReadBytes(n);if(b.Length!=n)throw new EndOfStreamException();return System.Text.Encoding.UTF8.GetString(b);}
  public static RodanMotionBank Load(String path)
  {
   var bank=new RodanMotionBank();
   using(var r=new BinaryReader(File.OpenRead(path))){
    if(System.Text.Encoding.ASCII.GetString(r.ReadBytes(8))!="RDNANM01")throw new InvalidDataException("Rodan animation header");
    int bones=r.ReadInt32(),clips=r.ReadInt32();
    // Counts must equal the manifest exactly, not merely fit within it.
    if(bones!=RodanRuntimeManifest.Bones.Length||clips!=RodanRuntimeManifest.Clips.Length)throw new InvalidDataException("Rodan animation schema");
    bank.Bones=new String[bones];for(int i=0;i<bones;++i)bank.Bones[i]=Str(r);
    if(bank.Bones.Distinct().Count()!=bones)throw new InvalidDataException("Duplicate Rodan bone");
    for(int c=0;c<clips;++c){
     // Object initializers run in written order, so this fixes the file order: name, duration,
     // reference speed, loop flag (any nonzero Int32 is true), frame count.
     var clip=new RodanClip{Name=Str(r),Duration=r.ReadSingle(),ReferenceSpeed=r.ReadSingle(),Loop=r.ReadInt32()!=0,Frames=r.ReadInt32()};
     if(clip.Duration<=0||clip.Frames<2||clip.Frames>10000)throw new InvalidDataException("Rodan animation dimensions");
     // Each clip stores Frames × bones samples of seven floats; for example 30 frames × 40 bones
     // gives 1200 samples, or 33,600 bytes.
     int samples=clip.Frames*bones;clip.Positions=new Vector3[samples];clip.Rotations=new Quaternion[samples];
     // The squared length must lie within 0.001 of 1; NaN fails the IsNaN check and an infinite
     // component fails the range check. Accepted quaternions are still normalized to remove the
     // small residual.
     for(int i=0;i<samples;++i){var p=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());var q=new Quaternion(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());float d=Quaternion.Dot(q,q);if(!Finite(p)||float.IsNaN(d)||Mathf.Abs(d-1)>0.001f)throw new InvalidDataException("Rodan nonfinite animation");clip.Positions[i]=p;clip.Rotations[i]=q.normalized;}
     // Add throws on a repeated clip name.
     bank.Clips.Add(clip.Name,clip);
    }
    if(r.BaseStream.Position!=r.BaseStream.Length)throw new InvalidDataException("Rodan animation trailing bytes");
   }
   return bank;
  }
  /// <summary>
  /// Squaring also turns very large finite components, such as 1e20, into infinity, so those are
  /// rejected too.
  /// </summary>
  static bool Finite(Vector3 p){return !float.IsNaN(p.sqrMagnitude)&&!float.IsInfinity(p.sqrMagnitude);}
 }
 public sealed class RodanAnimationPlayer
 {
  public readonly RodanLoadedRig Rig;public readonly RodanMotionBank Bank;public string Current{get;private set;}public float Clock{get;private set;}
  /// <summary>
  /// p/q hold the working pose, blendP/blendQ the WingFlap sample, fromP/fromQ the fade source, and
  /// restWorld each bone's rest rotation relative to the visual root.
  /// </summary>
  readonly Dictionary<string,int> ids=new Dictionary<string,int>();readonly Vector3[] p,blendP,fromP;readonly Quaternion[] q,blendQ,fromQ,restWorld;float blendAge,blendDuration;float flightClock;bool hasBasePose;
  public float LastBank{get;private set;}public float LastWingAsymmetry{get;private set;}
  public RodanFlightPosture Posture{get;private set;}
  public RodanAnimationPlayer(RodanLoadedRig rig,RodanMotionBank bank)
  {
   Rig=rig;Bank=bank;if(!rig.BoneNames.SequenceEqual(bank.Bones)) throw new ArgumentException("Rodan rig / animation bone ordering mismatch");
   int n=rig.Bones.Length;p=new Vector3[n];q=new Quaternion[n];blendP=new Vector3[n];blendQ=new Quaternion[n];fromP=new Vector3[n];fromQ=new Quaternion[n];restWorld=new Quaternion[n];
   for(int i=0;i<n;++i){ids.Add(rig.BoneNames[i],i);restWorld[i]=Quaternion.Inverse(rig.Visual.transform.rotation)*rig.Bones[i].rotation;fromP[i]=rig.Bones[i].localPosition;fromQ[i]=rig.Bones[i].localRotation;}
   Posture=new RodanFlightPosture(rig,restWorld,ids);
   // Zero transition and an exact sample write GroundIdle at once and set hasBasePose.
   Play("GroundIdle",0);SampleExact("GroundIdle",0f);
  }
  public void Play(String name,float transition=0.65f)
  {
   // Asking for the clip already playing returns without resetting Clock.
   if(!Bank.Clips.ContainsKey(name))throw new ArgumentException(name);if(Current==name)return;
   // After the first write the fade starts from p/q, the last faded pose without the flight
   // deltas, because Delta changes the bones directly.
   for(int i=0;i<p.Length;++i){fromP[i]=hasBasePose?p[i]:Rig.Bones[i].localPosition;fromQ[i]=hasBasePose?q[i]:Rig.Bones[i].localRotation;}
   Current=name;Clock=0;blendAge=0;blendDuration=Mathf.Max(0,transition);
  }
  public void SampleExact(string name,float time){Bank.Clips[name].Sample(time,p.Length,p,q);Write(p,q);}
  void Write(Vector3[] positions, Quaternion[] rotations)
  {
   for(int i=0;i<p.Length;++i){Rig.Bones[i].localPosition=positions[i];Rig.Bones[i].localRotation=rotations[i];Rig.Bones[i].localScale=Vector3.one;}
   hasBasePose=true;
  }
  /// <summary>
  /// Conjugating with restWorld turns an axis given in the rest body frame into the bone's frame;
  /// the turn is applied after the sampled local rotation.
  /// </summary>
  void Delta(string name,Vector3 axis,float degrees){int id=ids[name];var d=Quaternion.Inverse(restWorld[id])*Quaternion.AngleAxis(degrees,axis)*restWorld[id];Rig.Bones[id].localRotation*=d;}
  /// <summary>
  /// Counter scales membranes 01 to 05; a wing turn of 2 gives membrane 01 +2.3 and membrane 05
  /// nothing.
  /// </summary>
  static readonly string[] Sides={"L","R"};static readonly float[] Counter={1.15f,.85f,.5f,.25f,0};
  float WingAngle(string name)
  {
   // Compares the current local rotation with the rest rotation, then maps that change into the
   // body frame. A pure 90° turn about Z sends right to (0,1,0), giving 90.
   int id=ids[name];var currentBody=restWorld[id]*(Quaternion.Inverse(Rig.Rest[id].rotation)*Rig.Bones[id].localRotation)*Quaternion.Inverse(restWorld[id]);
   var d=currentBody*Vector3.right;return Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg;
  }
  public void Tick(float dt,float playbackRate,float actualSpeed,float yawRate,float bank,float poweredFraction,float overrideClock = -1f,bool dynamicFlight = false)
  {
   Clock += Mathf.Max(0f, dt) * Mathf.Max(.05f, playbackRate);
   // At speed 60 the flight clock runs at 0.8× real time; the factor is held between 0.72 and
   // 1.25.
   flightClock += dt * Mathf.Clamp(actualSpeed / 75f, .72f, 1.25f);
   blendAge+=dt;
   if (dynamicFlight)
   {
    Bank.Clips["Glide"].Sample(flightClock,p.Length,p,q);
    Bank.Clips["WingFlap"].Sample(flightClock,p.Length,blendP,blendQ);
    // poweredFraction 0 gives pure Glide and 1 gives pure WingFlap.
    for(int i=0;i<p.Length;++i){p[i]=Vector3.Lerp(p[i],blendP[i],poweredFraction);q[i]=Quaternion.Slerp(q[i],blendQ[i],poweredFraction);}
   }
   else Bank.Clips[Current].Sample(overrideClock >= 0f ? overrideClock : Clock,p.Length,p,q);
   // With a 0.65 s transition and blendAge 0.325, the clamped ratio 0.5 gives SmoothStep 0.5.
   float amount=blendDuration<=0?1f:Mathf.SmoothStep(0,1,Mathf.Clamp01(blendAge/blendDuration));
   for(int i=0;i<p.Length;++i){p[i]=Vector3.Lerp(fromP[i],p[i],amount);q[i]=Quaternion.Slerp(fromQ[i],q[i],amount);}    
   Write(p,q);
   Posture.Begin(dt,actualSpeed);Posture.Attack.ApplyGale();LastBank=bank;LastWingAsymmetry=0;
   bool flight=dynamicFlight||Current=="Accelerate"||Current=="Dive"||Current=="PullUp"||Current=="BeakAttack"||Current=="ClawAttack";
   if(flight)
   {
    Delta("Root",Vector3.forward,-bank);
    float uncoupledTurn=Mathf.Clamp(yawRate*0.19f,-3.5f,3.5f);
    float sweepLeft=WingAngle("WingRoot.L"),sweepRight=WingAngle("WingRoot.R");
    // With left sweep 10 and right 0 the window is [-13, 23]; an empty window sets the turn to 0.
    float min=Mathf.Max(sweepLeft-23,sweepRight-27),max=Mathf.Min(sweepLeft+27,sweepRight+23);
    uncoupledTurn=min<=max?Mathf.Clamp(uncoupledTurn,min,max):0;
    LastWingAsymmetry=uncoupledTurn;
    // Each wing root gets −turn and its membranes get +turn scaled by Counter.
    foreach(var side in Sides){Delta("WingRoot."+side,Vector3.forward,-uncoupledTurn);for(int i=1;i<=5;++i)Delta("Membrane_"+i.ToString("D2")+"_A."+side,Vector3.forward,uncoupledTurn*Counter[i-1]);}
    Delta("Head",Vector3.up,Mathf.Clamp(yawRate*.36f,-9,9));Delta("Neck_02",Vector3.up,Mathf.Clamp(yawRate*.18f,-4,4));
    Delta("Tail_01",Vector3.up,-yawRate*.16f);Delta("Tail_02",Vector3.up,-yawRate*.12f);
   }
   Posture.Finish();
  }
 }
}
