/*
 * MothraReferences uses reflection to read another plugin's Godzilla blueprint and mass, finds
 * base-game blueprints by name, and derives reference masses and heights from them. MothraRoster
 * keeps a unit list refreshed at most every 0.35 s, caches a MothraUnitInfo per unit, and uses
 * both to pick targets and to push enemy bodies. Initialize must run first, since Height, Info,
 * Choose and WindLightness read the reference fields.
 */
using System.Collections.Generic;using System.IO;using System.Linq;using System.Reflection;
using UnityEngine;
namespace Mothra1961.Flight
{
public static class MothraReferences
{
 public static float GodzillaMass,MothraMass,MammothMass,SamuraiHeight,TreeMass;
 public static Landfall.TABS.UnitBlueprint Samurai,Mammoth,Godzilla,TreeGiant;
 static System.Func<Landfall.TABS.Unit,bool> silence;
 public static bool Silenced(Landfall.TABS.Unit u) { return silence != null && silence(u); }
 public static void Initialize(List<Landfall.TABS.UnitBlueprint> units)
 {
  // Searches every loaded assembly for the plugin type and throws if none has it.
  var type=System.AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("ShodaiGoji1954.ValdaLor.ShodaiPlugin",false)).FirstOrDefault(t=>t!=null);
  if(type==null)throw new System.Exception("Kaiju project Godzilla dependency is missing");
  Godzilla=(Landfall.TABS.UnitBlueprint)type.GetField("Blueprint").GetValue(null);
  float gm=(float)type.GetField("IceMass").GetValue(null);
  if(Godzilla==null||gm<=0f)throw new System.Exception("Godzilla is not ready");
  // Godzilla's reference mass is ten times the plugin's IceMass, and Mothra's is 55% of that.
  GodzillaMass=gm*10f;MothraMass=GodzillaMass*.55f;
  // First throws if no blueprint name contains both words.
  Samurai=units.First(u=>u.Name.IndexOf("SAMURAI",System.StringComparison.OrdinalIgnoreCase)>=0&&u.Name.IndexOf("GIANT",System.StringComparison.OrdinalIgnoreCase)>=0);
  Mammoth=units.First(u=>u.Name=="UNIT_TRIBAL_MAMMOTH");
  TreeGiant=units.First(u=>u.Name=="UNIT_SECRET_TREEGIANT");
  var tr=TreeGiant.UnitBase.GetComponentInChildren<RigidbodyHolder>(true);
  // Sums the rigidbody masses, then applies both mass multipliers and the square of
  // sizeMultiplier.
  TreeMass=TreeGiant.UnitBase.GetComponentsInChildren<Rigidbody>(true).Sum(b=>b.mass)*tr.massMultiplier*TreeGiant.massMultiplier*TreeGiant.sizeMultiplier*TreeGiant.sizeMultiplier;
  SamuraiHeight=Height(Samurai);
  var mr=Mammoth.UnitBase.GetComponentInChildren<RigidbodyHolder>(true);
  MammothMass=Mammoth.UnitBase.GetComponentsInChildren<Rigidbody>(true).Sum(b=>b.mass)*mr.massMultiplier*Mammoth.massMultiplier*Mammoth.sizeMultiplier*Mammoth.sizeMultiplier;
  var cls=type.Assembly.GetType("ShodaiGoji1954.ValdaLor.RoarSilence");
  // If the class is absent, silence stays null and Silenced returns false.
  if(cls!=null)silence=(System.Func<Landfall.TABS.Unit,bool>)System.Delegate.CreateDelegate(typeof(System.Func<Landfall.TABS.Unit,bool>),cls.GetMethod("IsSilenced",BindingFlags.Static|BindingFlags.Public));
 }
 static readonly Dictionary<Landfall.TABS.UnitBlueprint,float> heights=new Dictionary<Landfall.TABS.UnitBlueprint,float>();
 public static float Height(Landfall.TABS.UnitBlueprint bp)
 {
  // Mothra uses a fixed 14.3; Godzilla's height is read through reflection on every call and is
  // never cached.
  if(bp==MothraPlugin.Blueprint)return 14.3f;
  float cached;if(heights.TryGetValue(bp,out cached))return cached;
  if(bp==Godzilla)
  {
   var td=System.AppDomain.CurrentDomain.GetAssemblies().Select(a=>a.GetType("ShodaiGoji1954.ValdaLor.ShodaiPlugin",false)).First(x=>x!=null);
   return (float)td.GetField("TargetHeight").GetValue(null);
  }
  // Bakes each skinned mesh and measures its vertical extent in unit-root space, scaled by
  // sizeMultiplier. For example, an extent from 0 to 3 with size 1.5 gives 4.5; with no vertices
  // the result is 2*size.
  float min=float.MaxValue,max=float.MinValue;var root=bp.UnitBase;
  foreach(var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
  {
   Mesh m=new Mesh();r.BakeMesh(m);
   foreach(var v in m.vertices){var p=root.transform.InverseTransformPoint(r.transform.TransformPoint(v));min=Mathf.Min(min,p.y);max=Mathf.Max(max,p.y);}
   Object.Destroy(m);
  }
  float height=max>min?(max-min)*bp.sizeMultiplier:2*bp.sizeMultiplier;heights[bp]=height;return height;
 }
}
public sealed class MothraUnitInfo
{
 public float Height,Mass,Radius;
 public bool High;
 public Rigidbody[] Bodies;
 public Collider[] Shapes;
 public Vector3 WindVelocity,WindSpin;
 /// <summary>
 /// Starting at -1 forces the first PushWind to take a velocity snapshot.
 /// </summary>
 public float WindStamp=-1;
}
public static class MothraRoster
{
 public static Landfall.TABS.Unit[] Units=new Landfall.TABS.Unit[0];
 static readonly Dictionary<Landfall.TABS.Unit,MothraUnitInfo> info=new Dictionary<Landfall.TABS.Unit,MothraUnitInfo>();
 static float next;
 public static void Refresh()
 {
  // Skips the refresh when the time falls within the second before next. Invalidate sets next to
  // 0, so the following call always refreshes.
  if(Time.time<next&&Time.time>next-1f)return;next=Time.time+.35f;
  Units=Object.FindObjectsOfType<Landfall.TABS.Unit>();
  List<Landfall.TABS.Unit> stale=new List<Landfall.TABS.Unit>();
  // Stale keys are collected first because removing from the dictionary while enumerating it would
  // throw.
  foreach(var pair in info)if(pair.Key==null||!MothraFlightController.Alive(pair.Key))stale.Add(pair.Key);
  foreach(var u in stale)info.Remove(u);
 }
 public static void Invalidate(Landfall.TABS.Unit u) { info.Remove(u); next=0; }
 public static MothraUnitInfo Info(Landfall.TABS.Unit u)
 {
  MothraUnitInfo found;if(info.TryGetValue(u,out found))return found;
  var flight=u.GetComponent<MothraFlightController>();var holder=u.GetComponentInChildren<RigidbodyHolder>();
  // Uses the flight controller's single body when one exists, otherwise the holder's rigs,
  // otherwise every child rigidbody.
  var bodies=flight!=null?new[]{flight.Body}:(holder!=null?holder.AllRigs:u.GetComponentsInChildren<Rigidbody>());
  var shapes=u.GetComponentsInChildren<Collider>().Where(c=>c.gameObject.layer!=23&&c.gameObject.layer!=24&&!c.isTrigger&&c.enabled).ToArray();
  float height=MothraReferences.Height(u.unitBlueprint);
  float mass=bodies.Where(r=>r!=null).Sum(r=>r.mass);
  // Radius is 35% of height, clamped to 1..35 (height 10 gives 3.5). High requires a cost above
  // 4000 and at least samurai height.
  found=new MothraUnitInfo{Height=height,Mass=mass,Radius=Mathf.Min(35,Mathf.Max(1,height*.35f)),High=u.unitBlueprint.GetUnitCost(true)>4000&&height>=MothraReferences.SamuraiHeight-.001f,Bodies=bodies,Shapes=shapes};
  info[u]=found;return found;
 }
 /// <summary>
 /// high is the nearest high enemy, near is the nearest enemy of any kind, and low counts the
 /// enemies that are not high.
 /// </summary>
 public static void Choose(Landfall.TABS.Unit owner,Vector3 p,out Landfall.TABS.Unit high,out Landfall.TABS.Unit near,out int low)
 {
  Refresh();high=near=null;low=0;float bd=float.MaxValue,nd=float.MaxValue;
  foreach(var u in Units)
  {
   if(!MothraFlightController.Alive(u)||u==owner||u.Team==owner.Team)continue;
   float d=(MothraFlightController.Position(u)-p).sqrMagnitude;var mi=Info(u);
   if(mi.High){if(d<bd){bd=d;high=u;}}else low++;
   if(d<nd){nd=d;near=u;}
  }
 }
 public static float WindLightness(float mass)
 { return Mathf.Pow(Mathf.Clamp01(1-mass/Mathf.Max(1,MothraReferences.TreeMass)),.75f); }
 public static void PushWind(Landfall.TABS.Unit u,Vector3 direction,float downPower)
 {
  var mi=Info(u);var main=u.data.mainRig;
  if(main==null||main.isKinematic)return;
  // Velocity is snapshotted once per physics step, so several pushes in the same step build on the
  // tracked velocity instead of the unchanged rigidbody.
  if(mi.WindStamp!=Time.fixedTime)
  {
   mi.WindStamp=Time.fixedTime;mi.WindVelocity=main.velocity;mi.WindSpin=main.angularVelocity;
  }
  float lightness=WindLightness(mi.Mass);
  bool tree=mi.Mass<MothraReferences.TreeMass;
  // Example: lightness 1 and downPower 0.55 give 6.4*1.0 = 6.4 per call.
  float speed=(tree?Mathf.Lerp(.7f,6.4f,lightness):.25f)*(.45f+downPower);
  float carry=tree?Mathf.Lerp(5,34,Mathf.Pow(lightness,.8f)):3f;
  Vector3 horizontal=Vector3.ProjectOnPlane(direction,Vector3.up).normalized;
  Vector3 before=Vector3.ProjectOnPlane(mi.WindVelocity,Vector3.up);
  // Horizontal speed cannot exceed carry unless the unit was already moving faster.
  Vector3 after=Vector3.ClampMagnitude(before+horizontal*speed,Mathf.Max(carry,before.magnitude));
  // Uplift stops once the tracked vertical velocity reaches 12*lightness.
  float uplift=tree?Mathf.Min(speed*.55f*lightness,Mathf.Max(0,12*lightness-mi.WindVelocity.y)):0;
  Vector3 add=after-before+Vector3.up*uplift;
  mi.WindVelocity+=add;
  if(add.sqrMagnitude>1e-6f)foreach(var body in mi.Bodies)if(body!=null&&!body.isKinematic)body.AddForce(add,ForceMode.VelocityChange);
  if(tree)
  {
   Vector3 torque=Vector3.Cross(Vector3.up,horizontal)*(speed*.18f*lightness);
   // The tracked spin is kept at or below 3.
   torque=Vector3.ClampMagnitude(torque,Mathf.Max(0,3-mi.WindSpin.magnitude));
   if(torque.sqrMagnitude>1e-6f){main.AddTorque(torque,ForceMode.VelocityChange);mi.WindSpin+=torque;}
  }
 }
 public static void Push(Landfall.TABS.Unit u,Vector3 direction,float delta,float cap)
 {
  var mi=Info(u);
  foreach(var b in mi.Bodies)
  {
   if(b==null||b.isKinematic)continue;
   Vector3 d=(direction+Vector3.up*.18f).normalized;
   // Adds only what keeps the speed along d at or below cap; for example, cap 10, current 7 and
   // delta 5 give 3.
   float cur=Vector3.Dot(b.velocity,d);float extra=Mathf.Min(delta,Mathf.Max(0,cap-cur));
   if(extra>0)b.AddForce(d*extra,ForceMode.VelocityChange);
  }
 }
}
}
