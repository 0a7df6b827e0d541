/*
 * Pools expanding, curved, two-layer air-shell pulses. Each instance owns a hidden GameObject with
 * a dynamic mesh, plus a second mesh that shares its triangles and is used for screen-space
 * refraction. Spawn places and shows an idle instance, with at most 32 active at once. Tick ages
 * the pulse, rebuilds the arc as it moves outward and sinks toward the ground, decides whether
 * refraction applies, sets the material properties, and calls Clear once Age reaches Life.
 * ProjectRefraction then maps the current vertices to viewport UVs. Instances stay in All until
 * Dispose.
 */
using UnityEngine;

namespace Mothra1961.Flight
{
public sealed class MothraPressurePulse
{
 public static int ActiveCount{get;private set;}
 /// <summary>
 /// Each layer is a grid of Sectors+1 columns across the arc by Cross+1 rows through its thickness:
 /// 2*49*7 = 686 vertices and 2*48*6*6 = 3456 triangle indices.
 /// </summary>
 const int Sectors=48,Cross=6,Layers=2;
 /// <summary>
 /// Life = 2000/220, about 9.09 seconds, the time the front takes to travel Range.
 /// </summary>
 public const float Speed=220f,Range=2000f,Life=Range/Speed;
 readonly GameObject root;
 readonly Mesh mesh;
 readonly MeshRenderer renderer;
 readonly MaterialPropertyBlock block=new MaterialPropertyBlock();
 public bool Active{get;private set;}
 public float Age{get;private set;}
 public float Distance{get{return Age*Speed;}}
 public bool Refractive{get;private set;}
 public Mesh RefractionMesh{get;private set;}
 public Matrix4x4 Matrix{get{return root.transform.localToWorldMatrix;}}
 public float Fade{get;private set;}
 Vector3 origin,heading;
 float floor,seed;
 public Vector3 Origin{get{return origin;}}
 public Vector3 Heading{get{return heading;}}
 public int VertexCount{get{return positions.Length;}}
 /// <summary>
 /// screenUV is rewritten by ProjectRefraction, while shapeUV keeps the fixed grid UVs copied in
 /// the constructor.
 /// </summary>
 readonly Vector2[] screenUV=new Vector2[(Layers*(Sectors+1)*(Cross+1))];
 readonly Vector2[] shapeUV=new Vector2[(Layers*(Sectors+1)*(Cross+1))];
 readonly Vector3[] positions=new Vector3[(Layers*(Sectors+1)*(Cross+1))];
 readonly Vector3[] normals=new Vector3[(Layers*(Sectors+1)*(Cross+1))];
 public static readonly System.Collections.Generic.List<MothraPressurePulse> All=new System.Collections.Generic.List<MothraPressurePulse>();
 public MothraPressurePulse()
 {
  All.Add(this);
  root=new GameObject("Mothra pooled curved pressure pulse");
  MeshFilter f=root.AddComponent<MeshFilter>();renderer=root.AddComponent<MeshRenderer>();
  renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
  mesh=new Mesh{name="Mothra curved double-layer air shell"};mesh.MarkDynamic();f.sharedMesh=mesh;
  Vector2[] uv=new Vector2[positions.Length];Color[] colors=new Color[positions.Length];
  int[] t=new int[Layers*Sectors*Cross*6];int q=0;
  for(int layer=0;layer<Layers;layer++)
   for(int s=0;s<=Sectors;s++)
    for(int c=0;c<=Cross;c++)
    {
     // Example: layer 1, s 0, c 0 gives index 1*49*7 = 343, the first vertex of the second layer.
     int i=layer*(Sectors+1)*(Cross+1)+s*(Cross+1)+c;float width=s/(float)Sectors,radius=c/(float)Cross;
     uv[i]=new Vector2(width,radius);
     // Alpha is zero on both long edges (radius 0 or 1), peaks mid-thickness, and fades to zero
     // over the outer 10% of the width at each end.
     float a=Mathf.Pow(Mathf.Max(0,Mathf.Sin(radius*Mathf.PI)),.8f)*Mathf.SmoothStep(0,1,Mathf.Min(width,1-width)/.1f);
     colors[i]=new Color(layer==0?.93f:.82f,.96f,1,a*(layer==0?.7f:.4f));
     if(s<Sectors&&c<Cross)
     {int j=i+Cross+1;t[q++]=i;t[q++]=j;t[q++]=i+1;t[q++]=i+1;t[q++]=j;t[q++]=j+1;}
    }
  Vector4[] tangent=new Vector4[positions.Length];for(int i=0;i<tangent.Length;i++)tangent[i]=new Vector4(1,0,0,1);
  // positions and normals are still all zero here; the first Tick fills them.
  mesh.vertices=positions;mesh.normals=normals;mesh.tangents=tangent;mesh.uv=uv;mesh.colors=colors;mesh.triangles=t;
  RefractionMesh=new Mesh{name="Mothra projected curved refraction"};RefractionMesh.MarkDynamic();
  RefractionMesh.vertices=positions;RefractionMesh.uv=screenUV;
  // The refraction mesh is white but keeps the shell's alpha, so it fades at the same edges.
  Color[] white=new Color[colors.Length];for(int i=0;i<colors.Length;i++){white[i]=new Color(1,1,1,colors[i].a);shapeUV[i]=uv[i];}
  RefractionMesh.colors=white;RefractionMesh.triangles=t;
  root.SetActive(false);
 }
 public bool Spawn(Vector3 position,Vector3 forward,float ground,float random)
 {
  // Refuses when this instance is already in use or the shared count has hit 32.
  if(Active||ActiveCount>=32)return false;
  origin=position;heading=forward.normalized;floor=ground;seed=random;Age=0;Active=true;ActiveCount++;root.SetActive(true);
  // Passing position as the camera makes the distance check pass, so Refractive starts equal to
  // MothraWindAssets.HasRefraction, and the geometry is built before the first frame.
  root.transform.SetPositionAndRotation(origin,Quaternion.LookRotation(heading,Vector3.up));Tick(0,position);return true;
 }
 public void Tick(float dt,Vector3 camera)
 {
  if(!Active)return;
  Age+=dt;if(Age>=Life){Clear();return;}
  float d=Distance;
  // At d=0 the front is 190, spread 10 and height 13; at d=1000 they are 1190, 28 and 53.
  float front=190+d,spread=10+d*.018f,height=13+d*.04f;
  // The root's height eases from the spawn height to floor+9 over the first 180 units of travel.
  float sink=Mathf.Lerp(origin.y,floor+9,Mathf.SmoothStep(0,1,d/180));
  root.transform.position=new Vector3(origin.x,sink,origin.z);
  for(int layer=0;layer<Layers;layer++)
   for(int s=0;s<=Sectors;s++)
   {
    float angle=Mathf.Lerp(-20,20,s/(float)Sectors)*Mathf.Deg2Rad;
    float sx=Mathf.Sin(angle),cz=Mathf.Cos(angle);
    for(int c=0;c<=Cross;c++)
    {
     int i=layer*(Sectors+1)*(Cross+1)+s*(Cross+1)+c;float r=c/(float)Cross;
     float radial=front+Mathf.Sin(r*Mathf.PI)*spread*.55f+layer*spread*.6f;
     // Subtracting 190 cancels the starting front, so at d=0 the centre of the inner edge sits at
     // the root. The arc spans ±20°, and a seeded ripple adds up to 1.2 units of height.
     positions[i]=new Vector3(sx*radial,(r-.5f)*height*(layer==0?1:.75f)+Mathf.Sin(angle*5+seed)*1.2f,cz*radial-190);
     normals[i]=new Vector3(-sx,Mathf.Cos(r*Mathf.PI)*.25f,-cz).normalized;
    }
   }
  mesh.vertices=positions;mesh.normals=normals;
  // Bounds are set by hand because the vertices change every tick; the refraction mesh reuses
  // them.
  mesh.bounds=new Bounds(new Vector3(0,0,front-190-front*.03f),new Vector3(front*.72f+spread*3,height+10,front*.07f+spread*3));
  Vector3 center=root.transform.position+heading*d;
  // Squared distances are compared, so refraction applies only within 900 units of the pulse
  // centre.
  Refractive=MothraWindAssets.HasRefraction&&(center-camera).sqrMagnitude<900*900;
  var assets=MothraWindAssets.Haze;
  if(assigned!=assets){renderer.sharedMaterial=assets;assigned=assets;}
  // Fades in over the first 0.28 s and out over the final 1.2 s of Life.
  float visible=Mathf.SmoothStep(0,1,Age/.28f)*Mathf.SmoothStep(0,1,(Life-Age)/1.2f);
  Fade=visible;
  block.SetColor("_Color",new Color(.83f,.91f,.94f,visible*.28f));
  block.SetColor("_RendererColor",Color.white);block.SetVector("_Flip",Vector4.one);
  block.SetVector("_MainTex_ST",new Vector4(1.6f,1,seed*.09f+Age*.085f,Age*.035f));
  renderer.SetPropertyBlock(block);
 }
 public bool VisibleFrom(Camera camera)
 {
  if(!Active||!Refractive||root==null||camera==null)return false;
  Vector3 center=root.transform.position+heading*Distance;
  Vector3 viewport=camera.WorldToViewportPoint(center);
  // The wide viewport margins keep a large shell counted as visible while its centre is off
  // screen.
  return viewport.z>0&&viewport.x>-.7f&&viewport.x<1.7f&&viewport.y>-.5f&&viewport.y<1.5f;
 }
 Material assigned;
 public void ProjectRefraction(Camera camera,float strength)
 {
  Matrix4x4 matrix=root.transform.localToWorldMatrix;
  for(int i=0;i<positions.Length;i++)
  {
   // Converts each local vertex to world space, then to viewport coordinates.
   Vector3 v=camera.WorldToViewportPoint(matrix.MultiplyPoint3x4(positions[i]));
   Vector2 uv=shapeUV[i];float edge=Mathf.Sin(uv.y*Mathf.PI)*Mathf.SmoothStep(0,1,Mathf.Min(uv.x,1-uv.x)/.1f);
   float wx=Mathf.Sin(uv.x*37+uv.y*11-Age*3.7f+seed),wy=Mathf.Cos(uv.x*53-uv.y*19+Age*4.3f);
   // The wobble is scaled by the same edge falloff, so the rims stay undistorted, and UVs are
   // clamped to [0,1].
   screenUV[i]=new Vector2(Mathf.Clamp01(v.x+wx*strength*edge),Mathf.Clamp01(v.y+wy*strength*edge));
  }
  RefractionMesh.vertices=positions;RefractionMesh.uv=screenUV;RefractionMesh.bounds=mesh.bounds;
 }
 public void Clear()
 {
  if(!Active)return;
  // The count is clamped so it never drops below zero.
  Active=false;Refractive=false;ActiveCount=Mathf.Max(0,ActiveCount-1);if(root!=null)root.SetActive(false);
  MothraWindRefraction.ReleaseEmpty();
 }
 public void Dispose()
 {Clear();All.Remove(this);if(root!=null)Object.Destroy(root);if(mesh!=null)Object.Destroy(mesh);if(RefractionMesh!=null)Object.Destroy(RefractionMesh);}
}
}
