/*
 * Finds attack contact points on Rodan's skinned mesh. The constructor picks a few mesh vertices
 * once, and each query skins them by hand with the current bone matrices. RodanAttackProfiles
 * poses a hidden clone through each attack kind, on the ground and in the air. It caches, per
 * pairing, the lowest body point, the contact frames in probe-local space and one contact point.
 */
using System; using System.Linq; using System.Collections.Generic; using UnityEngine; using Landfall.TABS; using ShowaRodan1956.Rigging; using ShowaRodan1956.Motion;
namespace ShowaRodan1956.Mvp {
 public sealed class RodanContactGeometry {
  /// <summary>
  /// Keeps the mesh-space point, its four bone weights and the mesh's bindposes so the vertex can
  /// be skinned later without the mesh.
  /// </summary>
  sealed class Vertex{public Vector3 Point;public BoneWeight Weight;public Matrix4x4[] Bind;}
  /// <summary>
  /// The matrices array lines up index by index with rig.Bones. Matrices() must refresh it before
  /// Skin is used, or Skin reads stale poses.
  /// </summary>
  readonly RodanLoadedRig rig;readonly Transform root;Vertex mouth;readonly Matrix4x4[] matrices;
  readonly List<Vertex> wing=new List<Vertex>();readonly Vector3[] points=new Vector3[64];
  public RodanContactGeometry(RodanLoadedRig loadedRig,Transform physicsRoot){rig=loadedRig;root=physicsRoot;matrices=new Matrix4x4[loadedRig.Bones.Length];
   // First throws if no renderer name starts with "Upper bill". The mouth point depends on that
   // mesh existing.
   var bill=loadedRig.Renderers.First(r=>r.name.StartsWith("Upper bill",StringComparison.Ordinal));var v=bill.sharedMesh.vertices;var w=bill.sharedMesh.boneWeights;
   // The mouth is the vertex with the largest mesh-space z. On a tie the earlier index wins.
   int best=0;for(int i=1;i<v.Length;i++)if(v[i].z>v[best].z)best=i;mouth=new Vertex{Point=v[best],Weight=w[best],Bind=bill.sharedMesh.bindposes};
   foreach(var m in loadedRig.Renderers.Where(r=>r.name.StartsWith("Wing membrane",StringComparison.Ordinal))){
    var vs=m.sharedMesh.vertices;var ws=m.sharedMesh.boneWeights;var bind=m.sharedMesh.bindposes;
    // There are seven spanwise stations, measured on |x| so both wing sides share them. Each
    // membrane mesh adds 7 × 3 = 21 sample vertices.
    foreach(float x in new[]{12f,20f,28f,36f,44f,52f,59f}){
     float miny=float.MaxValue,maxy=float.MinValue;
     // Finds the vertical extent of the vertices within 3.5 units of the station.
     for(int i=0;i<vs.Length;i++)if(Mathf.Abs(Mathf.Abs(vs[i].x)-x)<3.5f){miny=Mathf.Min(miny,vs[i].y);maxy=Mathf.Max(maxy,vs[i].y);}
     for(int sample=0;sample<3;sample++){
      // Samples at the bottom, middle and top of that extent (sample × .5 gives 0, .5, 1). The
      // nearest vertex by squared distance in (|x|, y) is taken.
      float y=Mathf.Lerp(miny,maxy,sample*.5f),best2=float.MaxValue;int index=0;
      for(int i=0;i<vs.Length;i++){float d=Mathf.Pow(Mathf.Abs(vs[i].x)-x,2)+Mathf.Pow(vs[i].y-y,2);if(d<best2){best2=d;index=i;}}
      wing.Add(new Vertex{Point=vs[index],Weight=ws[index],Bind=bind});
     }
    }
   }
  }
  /// <summary>
  /// Linear blend skinning: the point goes through each influencing bone's localToWorld × bindpose,
  /// and the results are summed by the four weights. The result is in world space.
  /// </summary>
  Vector3 Skin(Vertex v){var w=v.Weight;var p=(matrices[w.boneIndex0]*v.Bind[w.boneIndex0]).MultiplyPoint3x4(v.Point)*w.weight0
   +(matrices[w.boneIndex1]*v.Bind[w.boneIndex1]).MultiplyPoint3x4(v.Point)*w.weight1+(matrices[w.boneIndex2]*v.Bind[w.boneIndex2]).MultiplyPoint3x4(v.Point)*w.weight2
   +(matrices[w.boneIndex3]*v.Bind[w.boneIndex3]).MultiplyPoint3x4(v.Point)*w.weight3;return p;}
  void Matrices(){for(int i=0;i<matrices.Length;i++)matrices[i]=rig.Bones[i].localToWorldMatrix;}
  public Vector3 Mouth{get{Matrices();return Skin(mouth);}}
  /// <summary>
  /// Sample fills output from index 0 and returns the count. Wing gives 21 per membrane mesh, Claw
  /// gives 14, Flyby on the ground gives 8, Flyby in the air gives 2 and Beak gives 1. The output
  /// must hold the largest of these.
  /// </summary>
  public int Sample(RodanAttackKind kind,bool ground,Vector3[] output){Matrices();int n=0;
   if(kind==RodanAttackKind.Wing)foreach(var v in wing)output[n++]=Skin(v);
   else if(kind==RodanAttackKind.Claw||(kind==RodanAttackKind.Flyby&&ground))
   {foreach(string s in new[]{"L","R"})for(int i=1;i<=3;i++)output[n++]=rig.Bone("ToeClaw_"+i.ToString("D2")+"."+s).position;
    if(kind==RodanAttackKind.Flyby){output[n++]=Skin(mouth);output[n++]=rig.Bone("Chest").position;}
    else{output[n++]=rig.Bone("Foot.L").position;output[n++]=rig.Bone("Foot.R").position;
     // Interpolate each toe tip toward its foot.
     for(int i=0;i<6;i++)output[n++]=Vector3.Lerp(output[i],output[6+i/3],.53f);}}
   else {output[n++]=Skin(mouth);if(kind==RodanAttackKind.Flyby)output[n++]=rig.Bone("Chest").position;}return n;}
  /// <summary>
  /// For Wing, the result is the lowest root-local sample among those with x &gt; 30. If no sample
  /// qualifies, points[0] is used. Claw and ground Flyby instead take the lowest of points 3–5, the
  /// three right-side claws.
  /// </summary>
  public Vector3 LocalContact(RodanAttackKind kind,bool ground){var n=Sample(kind,ground,points);if(kind==RodanAttackKind.Wing){var best=points[0];float low=float.MaxValue;for(int i=0;i<n;i++){var l=root.InverseTransformPoint(points[i]);if(l.x>30f&&l.y<low){low=l.y;best=points[i];}}return root.InverseTransformPoint(best);}
   else if(kind==RodanAttackKind.Claw||(kind==RodanAttackKind.Flyby&&ground)){var toe=root.InverseTransformPoint(points[3]);for(int i=4;i<6;i++){var l=root.InverseTransformPoint(points[i]);if(l.y<toe.y)toe=l;}return toe;}
   // Beak and air Flyby average their points. Max(1, n) avoids dividing by zero.
   var sum=Vector3.zero;for(int i=0;i<n;i++)sum+=root.InverseTransformPoint(points[i]);return sum/Mathf.Max(1,n);}
  /// <summary>
  /// Gives the lowest root-local height of the mouth, the wing samples and the six toe claws,
  /// capped at 14. A pose whose parts all sit higher still reports 14.
  /// </summary>
  public float LowestSample(){Matrices();float lowest=root.InverseTransformPoint(Skin(mouth)).y;
   foreach(var v in wing)lowest=Mathf.Min(lowest,root.InverseTransformPoint(Skin(v)).y);
   foreach(string s in new[]{"L","R"})for(int i=1;i<=3;i++)lowest=Mathf.Min(lowest,root.InverseTransformPoint(rig.Bone("ToeClaw_"+i.ToString("D2")+"."+s).position).y);
   return Mathf.Min(lowest,14f);}
 }

 /// <summary>
 /// Time is the attack age of the frame. Points are in the probe's local space, so callers can
 /// place them relative to any root.
 /// </summary>
 public sealed class RodanContactFrame{public readonly float Time;public readonly Vector3[] Points;
  public RodanContactFrame(float time,Vector3[] points){Time=time;Points=points;}}
 public sealed class RodanAttackProfile{public Vector3 Contact;public float MinimumY;public RodanContactFrame[] Frames;}
 public static class RodanAttackProfiles{
  /// <summary>
  /// The cache is indexed [(int)kind, ground ? 1 : 0]. Get returns null for a pairing until Prepare
  /// has filled it.
  /// </summary>
  static readonly RodanAttackProfile[,] profiles=new RodanAttackProfile[5,2];
  public static RodanAttackProfile Get(RodanAttackKind kind,bool ground)
   =>profiles[(int)kind,ground?1:0];
  public static void Prepare(){
   // The Flyby ground entry serves as the marker that the cache is already built. The probe sits
   // 6000 units down so the clone is posed away from the scene.
   if(Get(RodanAttackKind.Flyby,true)!=null)return;var probe=new UnityEngine.GameObject("Rodan attack pose profile cache");
   probe.transform.position=Vector3.down*6000f;var rig=RodanAssets.Clone();rig.Visual.transform.SetParent(probe.transform,false);
   // The finally block disposes the clone and destroys the probe even if posing throws.
   try{var player=new RodanAnimationPlayer(rig,RodanAssets.Bank);
    var geom=new RodanContactGeometry(rig,probe.transform);var sample=new Vector3[64];
    foreach (RodanAttackKind kind in RodanBasicAttackTactics.Kinds) foreach(bool ground in new[]{false,true}){
     player.Posture.Attack.Kind=RodanAttackKind.None;
     player.Posture.SetTarget(1f,kind==RodanAttackKind.Flyby?-18:0);
     player.Posture.SetDivePose(kind==RodanAttackKind.Flyby?1:0);
     player.Play(kind==RodanAttackKind.Claw?"ClawAttack":"Glide",0f);
     // 200 ticks of 1/60 s, about 3.3 s, settle the base pose before any attack sampling.
     for(int i=0;i<200;i++)player.Tick(1f/60f,1f,75f,0f,0f,0f,0f,false);
     var k=new RodanAttackProfile{MinimumY=float.MaxValue};
     var frames=new System.Collections.Generic.List<RodanContactFrame>();
     // Takes 41 evenly spaced ages from 0 to Duration(kind), both ends included. MinimumY tracks
     // every age, but only ages where Contact is true are kept as frames.
     for(int i=0;i<=40;i++){float t=RodanAttackPose.Duration(kind)*i/40f;
      player.Posture.Attack.Kind=kind;player.Posture.Attack.Ground=ground;player.Posture.Attack.Age=t;
      player.Tick(.02f,1f,75f,0f,0f,0f,t,false);k.MinimumY=Mathf.Min(k.MinimumY,geom.LowestSample());
      if(RodanAttackPose.Contact(kind,t)){
       int n=geom.Sample(kind,ground,sample);var pts=new Vector3[n];
       for(int p=0;p<n;p++)pts[p]=probe.transform.InverseTransformPoint(sample[p]);
       frames.Add(new RodanContactFrame(t,pts));
      }
     }
     // The single Contact point uses a fixed age per kind, set here, instead of one of the sampled
     // frames.
     float contactAge=kind==RodanAttackKind.Beak?1.1f:kind==RodanAttackKind.Claw?1.7f:kind==RodanAttackKind.Wing?1.3f:2.5f;
     player.Posture.Attack.Age=contactAge;player.Tick(.02f,1f,75f,0f,0f,0f,contactAge,false);
     k.Contact=geom.LocalContact(kind,ground);k.Frames=frames.ToArray();profiles[(int)kind,ground?1:0]=k;
    }
   }finally{rig.Dispose();UnityEngine.Object.Destroy(probe);}
  }
 }
}
