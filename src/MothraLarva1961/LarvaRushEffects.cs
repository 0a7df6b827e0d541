/*
 * Builds the larva's shared dust material and impact sound once, then gives each larva a pooled
 * dust particle system and a 3D audio source that play only while it rushes. Prewarm must run
 * before Initialize, because Initialize assigns the static material and Impact plays the static
 * clip. Tick, called each frame, turns speed into trail dust. Impact adds a one-off dust burst and
 * a sound. A static list of live instances caps dust across all larvae, and the settings class
 * reads every tuning value from the config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace MothraLarva1961 {
  public sealed class LarvaRushEffects : MonoBehaviour {
    /// <summary>
    /// The material, texture and clip are static, so every larva shares one copy. The instance list
    /// exists so TotalParticles can enforce the global particle cap.
    /// </summary>
    static readonly List<LarvaRushEffects> instances=new List<LarvaRushEffects>(); static Material dustMaterial; static Texture2D dustTexture; static AudioClip impactClip;
    /// <summary>
    /// dustCredit carries fractional particles from frame to frame. groundHits is preallocated so
    /// ground raycasts do not allocate, and hits beyond 64 are dropped.
    /// </summary>
    LarvaController owner; ParticleSystem dust; AudioSource audioSource; float dustCredit; bool trail; readonly RaycastHit[] groundHits=new RaycastHit[64];
    /// <summary>
    /// TotalParticles walks every live instance on each read, so its cost grows with the number of
    /// larvae.
    /// </summary>
    public int ImpactBursts{get;private set;} public int SoundPlays{get;private set;} public int ParticleCount =>dust==null?0:dust.particleCount; public static int TotalParticles { get { int sum=0; foreach(var e in instances) if(e!=null&&e.dust!=null)sum+=e.dust.particleCount; return sum; } }
    public static int AudioSamples { get { return impactClip==null?0:impactClip.samples; } }
    public static void Prewarm(string folder){
      // Alpha falls off as (1-d²)² from the texture centre and is scaled by 0.75–1 Perlin noise. A
      // pixel at x=0, y=31 has d² just over 1 and clamps to alpha 0, which gives a soft round
      // sprite with transparent edges. Apply(false,true) makes the texture non-readable after
      // upload. The tint is set under both colour property names because the two candidate shaders
      // use different ones.
      if(dustMaterial==null){Shader shader=Shader.Find("Legacy Shaders/Particles/Alpha Blended")??Shader.Find("Particles/Standard Unlit");if(shader==null)throw new InvalidOperationException("Native particle shader unavailable for larval dust.");dustTexture=new Texture2D(64,64,TextureFormat.RGBA32,false){name="Larva soft irregular earth dust"};var pixels=new Color[64*64];for(int y=0;y<64;y++)for(int x=0;x<64;x++){float dx=(x-31.5f)/31.5f,dy=(y-31.5f)/31.5f,d2=dx*dx+dy*dy,n=.75f+.25f*Mathf.PerlinNoise(x*.14f,y*.14f),a=Mathf.Pow(Mathf.Clamp01(1-d2),2)*n;pixels[y*64+x]=new Color(.68f,.63f,.53f,a);}dustTexture.SetPixels(pixels);dustTexture.Apply(false,true);dustMaterial=new Material(shader){name="Shared larval earth-contact dust",mainTexture=dustTexture};if(dustMaterial.HasProperty("_TintColor"))dustMaterial.SetColor("_TintColor",new Color(.65f,.58f,.47f,.55f));if(dustMaterial.HasProperty("_Color"))dustMaterial.SetColor("_Color",new Color(.65f,.58f,.47f,.55f));if(dustMaterial.HasProperty("_ZWrite"))dustMaterial.SetInt("_ZWrite",0);}
      // Walks the RIFF chunks in order and skips the pad byte after odd-sized chunks: a 17-byte
      // chunk advances 18. Extra bytes in a longer fmt chunk are skipped through next. Only mono
      // 16-bit PCM at 8000 Hz or more is accepted. Each little-endian sample is divided by 32768,
      // so values fall in [-1, 1), and a trailing odd byte is ignored.
      if(impactClip==null){byte[] bytes=File.ReadAllBytes(Path.Combine(folder,"LarvaBodyImpact.wav"));using(var m=new MemoryStream(bytes))using(var r=new BinaryReader(m)){if(new string(r.ReadChars(4))!="RIFF")throw new InvalidDataException("Invalid impact RIFF.");r.ReadInt32();if(new string(r.ReadChars(4))!="WAVE")throw new InvalidDataException("Invalid impact WAVE.");int rate=0,channels=0,bits=0,format=0;byte[] data=null;while(m.Position+8<=m.Length){string id=new string(r.ReadChars(4));int size=r.ReadInt32();if(size<0||m.Position+size>m.Length)throw new InvalidDataException("Invalid WAV chunk.");long next=m.Position+size+(size&1);if(id=="fmt "){format=r.ReadInt16();channels=r.ReadInt16();rate=r.ReadInt32();r.ReadInt32();r.ReadInt16();bits=r.ReadInt16();}else if(id=="data")data=r.ReadBytes(size);m.Position=next;}if(format!=1||channels!=1||bits!=16||rate<8000||data==null)throw new InvalidDataException("Impact must be mono PCM16.");float[] samples=new float[data.Length/2];for(int i=0;i<samples.Length;i++)samples[i]=BitConverter.ToInt16(data,i*2)/32768f;impactClip=AudioClip.Create("Larva heavy ground body impact",samples.Length,1,rate,false);impactClip.SetData(samples,0);}}
    }
    /// <summary>
    /// The child's scale is the inverse of the parent's lossy scale, so dust and sound are not
    /// distorted by the larva's scale. Emission and shape are disabled, so particles appear only
    /// through Emit. World simulation leaves trail dust behind as the body moves. The system is
    /// still Played so that emitted particles simulate.
    /// </summary>
    public void Initialize(LarvaController unit){owner=unit;instances.Add(this);GameObject child=new GameObject("Reusable larval ground dust and impact sound");child.transform.SetParent(transform,false);var scale=transform.lossyScale;child.transform.localScale=new Vector3(1/scale.x,1/scale.y,1/scale.z);dust=child.AddComponent<ParticleSystem>();dust.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var m=dust.main;m.playOnAwake=false;m.loop=true;m.simulationSpace=ParticleSystemSimulationSpace.World;m.scalingMode=ParticleSystemScalingMode.Shape;m.maxParticles=LarvaPlugin.Rush.MaxParticles;m.startSpeed=0;m.gravityModifier=.22f;var em=dust.emission;em.enabled=false;var shape=dust.shape;shape.enabled=false;var fade=dust.colorOverLifetime;fade.enabled=true;var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(.65f,0),new GradientAlphaKey(.4f,.35f),new GradientAlphaKey(0,1)});fade.color=g;var renderer=child.GetComponent<ParticleSystemRenderer>();renderer.sharedMaterial=dustMaterial;renderer.maxParticleSize=.2f;renderer.sortingFudge=0;dust.Play();audioSource=child.AddComponent<AudioSource>();audioSource.playOnAwake=false;audioSource.loop=false;audioSource.spatialBlend=1;audioSource.dopplerLevel=0;audioSource.minDistance=15;audioSource.maxDistance=LarvaPlugin.Rush.AudioDistance;audioSource.rolloffMode=AudioRolloffMode.Linear;audioSource.priority=120;}
    /// <summary>
    /// Dust credit grows by deltaTime × DustRate × speed fraction; when charging, a fixed 0.18 is
    /// used. At DustRate 9, full speed and a 0.02 s frame, the credit grows 0.18 per frame, so one
    /// particle comes roughly every sixth frame. At most 3 are emitted per tick and the remainder
    /// is kept. Dust spawns 0.2 above the ground under a front bone, drifting backward at min(3,
    /// speed×0.2); at speed 14 that is 2.8.
    /// </summary>
    public void Tick(bool active,float speed,bool charging){if(owner==null||!LarvaRules.Alive(owner.Owner)){StopImmediate();return;} if(active&&!trail &&dust.isStopped)dust.Play(); trail=active;if(!active){dustCredit=0;return;}dustCredit+=Time.deltaTime*LarvaPlugin.Rush.DustRate*(charging?.18f:Mathf.Clamp01(speed/LarvaPlugin.Rush.MaximumSpeed));int count=Mathf.Min(3,(int)dustCredit);dustCredit-=count;if(count<=0)return;Transform contact=owner.Bone("DEF.Front.04");Vector3 p=contact==null?owner.Body.position:contact.position;float floor; if(!GroundPoint(p,out floor))return;Emit(new Vector3(p.x,floor+.2f,p.z),-owner.transform.forward*Mathf.Min(3,speed*.2f),count,false);}
    /// <summary>
    /// Casts from 20 above the point down 60, so it reaches 40 below. It skips units, layers 23 and
    /// 24, and surfaces whose normal.y is under 0.5, meaning steeper than 60°. The highest
    /// remaining hit becomes the floor. When nothing qualifies it returns false and floor keeps the
    /// controller's GroundHeight.
    /// </summary>
    bool GroundPoint(Vector3 p,out float floor){floor=owner.GroundHeight;int count=Physics.RaycastNonAlloc(p+Vector3.up*20,Vector3.down,groundHits,60,~0,QueryTriggerInteraction.Ignore);float highest=float.MinValue;for(int i=0;i<count;i++){var h=groundHits[i]; if(h.collider==null||h.collider.GetComponentInParent<Landfall.TABS.Unit>()!=null||h.collider.gameObject.layer==23||h.collider.gameObject.layer==24||h.normal.y<.5f)continue;if(h.point.y>highest)highest=h.point.y;}if(highest==float.MinValue)return false;floor=highest;return true;}
    /// <summary>
    /// The count is limited three ways: by the request, by the global budget left and by this
    /// instance's free slots. With GlobalParticles 256 and 250 alive, a request of 28 drops to 6.
    /// If this larva already has 94 of its 96 slots in use, only 2 are emitted. Bursts use wider
    /// radius, speed, size and lifetime ranges and higher alpha than trail dust.
    /// </summary>
    void Emit(Vector3 p,Vector3 velocity,int requested,bool burst){int budget=Mathf.Min(requested,Mathf.Max(0,LarvaPlugin.Rush.GlobalParticles-TotalParticles)),slotBudget=Mathf.Min(budget,Mathf.Max(0,LarvaPlugin.Rush.MaxParticles-dust.particleCount));for(int i=0;i<slotBudget;i++){float a=UnityEngine.Random.value*Mathf.PI*2;Vector3 radial=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));var emit=new ParticleSystem.EmitParams();emit.position=p+radial*UnityEngine.Random.Range(.3f,burst?3.5f:2.4f);emit.velocity=velocity+radial*UnityEngine.Random.Range(.3f,burst?5:1.5f)+Vector3.up*UnityEngine.Random.Range(.5f,burst?4:1.2f);emit.startSize=UnityEngine.Random.Range(burst?1.3f:.6f,burst?3.8f:1.5f);emit.startLifetime=UnityEngine.Random.Range(.8f,burst?2.5f:1.6f);emit.startColor=new Color(.58f,.51f,.4f,burst?.42f:.25f);dust.Emit(emit,1);}}
    /// <summary>
    /// ImpactBursts and SoundPlays count every call. Dust is skipped when the contact is 16 or more
    /// above the floor, but the sound still plays from the contact point with a small random pitch
    /// change.
    /// </summary>
    public void Impact(Vector3 contact,Vector3 forward,float floor,float speed){ImpactBursts++;float actual;if(GroundPoint(contact,out actual))floor=actual;if(contact.y-floor<16)Emit(new Vector3(contact.x,floor+.25f,contact.z),forward*Mathf.Min(5,speed*.3f),LarvaPlugin.Rush.ImpactDust,true);audioSource.transform.position=contact;audioSource.pitch=UnityEngine.Random.Range(.91f,1.03f);audioSource.PlayOneShot(impactClip,LarvaPlugin.Rush.Volume);SoundPlays++;}
    /// <summary>
    /// Existing particles keep fading, and the next active Tick resumes the trail.
    /// </summary>
    public void StopTrail(){trail=false;dustCredit=0;}
    /// <summary>
    /// Unlike StopTrail, this clears all live particles and cuts off the sound.
    /// </summary>
    public void StopImmediate(){trail=false;dustCredit=0;if(dust)dust.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);if(audioSource)audioSource.Stop();}
    /// <summary>
    /// Removing the instance on destroy keeps dead systems out of TotalParticles and the global
    /// budget.
    /// </summary>
    void OnDisable(){StopImmediate();}void OnDestroy(){instances.Remove(this);}
  }
  /// <summary>
  /// Holds the rush tuning defaults; Bind replaces each one with the clamped config value.
  /// </summary>
  public sealed class LarvaRushSettings {
    public bool Enabled=true;
    /// <summary>
    /// Durations in seconds for each rush stage and the cooldown, as described in Bind.
    /// </summary>
    public float Prepare=.7f,Charge=1.8f,AccelerationStage=1.3f,RunLimit=7.5f,Impact=.45f,Coast=1.8f,Recovery=1.4f,Cooldown=12;
    public float StartRange=85,MaxDistance=100,MaximumSpeed=14,Acceleration=4.2f,Braking=5.5f,CoastBraking=4.5f,PrepareSpeed=1f,TurnRate=6,TurnCone=20,PrepareTurnRate=12,StartAngle=28;
    public float MinimumHitSpeed=3,DamageMin=3.5f,DamageMax=4,PushSmall=26,PushLarge=1.8f,LiftSmall=8,LiftLarge=.25f,Recoil=.65f,SweepPadding=.15f,SafetyDistance=8;
    public float MaxStep=2.5f,MaxDrop=3,Slope=32,BlockedSeconds=1.1f,Compression=.065f,FollowDelay=.75f,GaitMultiplier=3.2f,BodyWave=.18f,Reaction=.38f,BlendSeconds=.4f,DustRate=9,Volume=.8f,AudioDistance=260;
    public int ImpactDust=28,MaxParticles=96,GlobalParticles=256,QueryCapacity=256,MaxVictims=128;
    /// <summary>
    /// Read clamps each value into its range and falls back to the default when the value is NaN or
    /// infinite; a StartRange of 200 becomes 140. ReadInt clamps the same way, but its description
    /// carries no range text.
    /// </summary>
    float Read(ConfigFile c,string key,float value,float min,float max,string description){float v=c.Bind("BodyRush",key,value,description+" Range "+min+".."+max+".").Value;return float.IsNaN(v)||float.IsInfinity(v)?value:Mathf.Clamp(v,min,max);} int ReadInt(ConfigFile c,string key,int value,int min,int max,string description){return Mathf.Clamp(c.Bind("BodyRush",key,value,description).Value,min,max);}
    /// <summary>
    /// All keys sit in the BodyRush section. DamageMax is raised to at least DamageMin, so a
    /// minimum of 5 with a maximum of 4 yields 5 for both. Enabled is the only value that is not
    /// clamped.
    /// </summary>
    public void Bind(ConfigFile c){Enabled=c.Bind("BodyRush","Enabled",true,"Use ground body rush while silk is cooling down.").Value;Prepare=Read(c,"PrepareSeconds",Prepare,.2f,3,"Slow down before charge.");Charge=Read(c,"ChargeSeconds",Charge,.5f,5,"Visible compression and head-first windup.");AccelerationStage=Read(c,"AccelerationStageSeconds",AccelerationStage,.4f,4,"Minimum initial acceleration stage.");RunLimit=Read(c,"MaximumRunSeconds",RunLimit,2,12,"Total time in acceleration and running stages.");Impact=Read(c,"ImpactReactionSeconds",Impact,.2f,1,"Impact response before coasting.");Coast=Read(c,"CoastSeconds",Coast,.6f,4,"Minimum inertial deceleration time.");Recovery=Read(c,"RecoverySeconds",Recovery,.6f,4,"Blend back to ordinary crawling.");Cooldown=Read(c,"CooldownSeconds",Cooldown,2,60,"Rush cooldown begins after recovery or interruption.");StartRange=Read(c,"StartRangeMetres",StartRange,5,140,"Distance from mouth to target surface.");MaxDistance=Read(c,"MaximumTravelMetres",MaxDistance,10,180,"Maximum root travel during rush.");MaximumSpeed=Read(c,"MaximumSpeed",MaximumSpeed,5,24,"Metres per second; never teleports.");Acceleration=Read(c,"Acceleration",Acceleration,1,8,"Metres per second squared.");Braking=Read(c,"Braking",Braking,2,12,"Controlled recovery braking.");CoastBraking=Read(c,"CoastBraking",CoastBraking,1,8,"Inertial speed decay.");PrepareSpeed=Read(c,"PrepareSpeed",PrepareSpeed,0,2,"Maximum movement during preparation.");TurnRate=Read(c,"TurnDegreesPerSecond",TurnRate,1,12,"Limited correction during rush.");TurnCone=Read(c,"MaximumCorrectionDegrees",TurnCone,2,30,"Total angular correction around captured launch heading.");PrepareTurnRate=Read(c,"PrepareTurnDegreesPerSecond",PrepareTurnRate,2,18,"Slow alignment during windup.");StartAngle=Read(c,"StartAngleDegrees",StartAngle,8,40,"Must face target before starting.");MinimumHitSpeed=Read(c,"MinimumHitSpeed",MinimumHitSpeed,1,6,"Minimum commanded speed and contact activation threshold.");DamageMin=Read(c,"MinimumDamageMultiplier",DamageMin,.1f,20,"Minimum main hit multiplier, default 14000 damage.");DamageMax=Mathf.Max(DamageMin,Read(c,"MaximumDamageMultiplier",DamageMax,.1f,20,"Maximum main hit multiplier, default 16000 damage."));PushSmall=Read(c,"SmallTargetPush",PushSmall,0,40,"Maximum lightweight target velocity kick.");PushLarge=Read(c,"LargeTargetPush",PushLarge,0,8,"Minimum heavy target velocity kick.");LiftSmall=Read(c,"SmallTargetLift",LiftSmall,0,12,"Light target vertical kick.");LiftLarge=Read(c,"LargeTargetLift",LiftLarge,0,2,"Heavy target vertical kick.");Recoil=Read(c,"MaximumRecoil",Recoil,0,1.5f,"Bounded larval reaction velocity.");SweepPadding=Read(c,"SweepPaddingMetres",SweepPadding,.02f,.4f,"Conservative continuous-volume tolerance.");SafetyDistance=Read(c,"TerrainLookAheadMetres",SafetyDistance,4,20,"Minimum ledge and terrain lookahead.");MaxStep=Read(c,"MaximumStepMetres",MaxStep,.3f,4,"Abort on steep upward terrain discontinuity.");MaxDrop=Read(c,"MaximumDropMetres",MaxDrop,.5f,5,"Brake before cliff-like terrain.");Slope=Read(c,"MaximumSlopeDegrees",Slope,10,40,"Terrain slope safety angle.");BlockedSeconds=Read(c,"BlockedTimeoutSeconds",BlockedSeconds,.4f,3,"Abort if physical movement stays blocked.");Compression=Read(c,"BodyCompression",Compression,.01f,.09f,"Smooth axial compression fraction.");FollowDelay=Read(c,"HeadToTailDelaySeconds",FollowDelay,.25f,1.2f,"Delay from head to tail in body impulse.");GaitMultiplier=Read(c,"RushGaitMultiplier",GaitMultiplier,1.5f,4,"Existing wriggle playback rate at full speed.");BodyWave=Read(c,"BodyWaveMetres",BodyWave,.05f,.35f,"Soft procedural movement over original bones.");Reaction=Read(c,"ImpactReactionMetres",Reaction,.1f,.6f,"Damped head-to-tail impact reaction.");BlendSeconds=Read(c,"PoseBlendSeconds",BlendSeconds,.2f,1,"Pose blend time.");DustRate=Read(c,"TrailDustPerSecond",DustRate,0,18,"Small earth-contact dust trail.");ImpactDust=ReadInt(c,"ImpactDustCount",ImpactDust,0,40,"One pooled dust burst per rush.");MaxParticles=ReadInt(c,"ParticlesPerLarva",MaxParticles,16,128,"Per-instance particle budget.");GlobalParticles=ReadInt(c,"GlobalParticleBudget",GlobalParticles,64,512,"Global larval rush particle cap.");Volume=Read(c,"ImpactSoundVolume",Volume,0,1,"Low-frequency physical impact sound.");AudioDistance=Read(c,"ImpactSoundRange",AudioDistance,40,450,"3D sound maximum distance.");QueryCapacity=ReadInt(c,"CollisionQueryCapacity",QueryCapacity,64,1024,"Preallocated collider query capacity.");MaxVictims=ReadInt(c,"MaximumVictimsPerRush",MaxVictims,16,256,"Bounded one-hit-per-enemy record capacity.");}
  }
}
