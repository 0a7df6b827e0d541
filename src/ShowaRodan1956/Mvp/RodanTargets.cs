/*
 * Caches per-unit target geometry and maps colliders back to the units that own them.
 * RodanTargets.Refresh takes a periodic census of every Unit and drops cache and owner entries
 * that are null or fail RodanTabsBridge.Alive; Info creates or returns a RodanTargetInfo,
 * rebuilding its shape list, mass and thickness after 0.6 s or a main rig change and otherwise
 * only re-encapsulating bounds after 0.1 s. Closest, AttackPoint and DistanceSquared query those
 * shapes through DamageShape and Surface. RodanTuningUpgrade separately migrates stored config
 * values once, keyed on a revision string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using ShowaRodan1956.Motion;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    // Damage colliders can be children of several holders. Representative shapes are retained
    // between refreshes and closest points are evaluated per-shape. Holder bounds remain for cheap culling.
    public sealed class RodanTargetInfo
    {
        /// <summary>
        /// Updated and ShapesUpdated are Time.time stamps of the last bounds and shape refresh;
        /// Info compares them against 0.1 s and 0.6 s.
        /// </summary>
        public Unit Unit; public float Mass; public Bounds Bounds; public float Updated, ShapesUpdated;
        /// <summary>
        /// Largest, over all shapes, of each shape's smallest bounds side: shapes sized 0.4×2×1 and
        /// 1.2×1.5×3 give 1.2.
        /// </summary>
        public Rigidbody MainRig; public float Thickness {get;private set;}
        /// <summary>
        /// Uses the main rig's velocity only when that rig exists and is non-kinematic, clamped to
        /// 85; otherwise the estimate smoothed in RefreshBounds.
        /// </summary>
        public Vector3 Velocity{get{return MainRig!=null&&!MainRig.isKinematic?Vector3.ClampMagnitude(MainRig.velocity,85f):measuredVelocity;}}
        Vector3 measuredVelocity;
        /// <summary>
        /// Empty arrays make the query loops run zero times instead of throwing before the first
        /// RefreshShapes.
        /// </summary>
        public Collider[] Shapes=new Collider[0]; public Rigidbody[] Bodies=new Rigidbody[0];
        public void RefreshShapes()
        {
            RigidbodyHolder holder=Unit.GetComponentInChildren<RigidbodyHolder>(true);
            // Reads the holder's non-public allColliders list by reflection; without holder, field
            // or entries it falls back to every child collider, inactive included.
            FieldInfo field=typeof(RigidbodyHolder).GetField("allColliders",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
            Collider[] holderShapes=holder!=null&&field!=null?field.GetValue(holder) as Collider[]:null;
            Collider[] source=holderShapes!=null&&holderShapes.Length>0?holderShapes:Unit.GetComponentsInChildren<Collider>(true);
            Shapes=source.Where(RodanTargets.DamageShape).Distinct().ToArray();
            // Retries on all child colliders when the filtered holder list is empty.
            if(Shapes.Length==0) Shapes=Unit.GetComponentsInChildren<Collider>(true).Where(RodanTargets.DamageShape).ToArray();
            Bodies=holder!=null?holder.AllRigs:Unit.GetComponentsInChildren<Rigidbody>(true);MainRig=Unit.data.mainRig;
            // Mass is refreshed with every shape rebuild.
            Mass=Mathf.Max(1f,Bodies.Where(b=>b!=null).Sum(b=>b.mass));ShapesUpdated=Time.time;Thickness=0f;
            // Registering each shape lets Owner answer from the dictionary without a hierarchy
            // search.
            foreach(Collider shape in Shapes){RodanTargets.Remember(shape,Unit);Vector3 s=shape.bounds.size;Thickness=Mathf.Max(Thickness,Mathf.Min(s.x,Mathf.Min(s.y,s.z)));}
            // Runs after the shape rebuild so Bounds reflects the new list.
            RefreshBounds();
        }
        public void RefreshBounds()
        {
            // The previous centre and elapsed time feed the velocity estimate below.
            Vector3 initial=Bounds.center;float elapsed=Time.time-Updated;bool first=true;
            foreach(Collider shape in Shapes)
                if(RodanTargets.DamageShape(shape))
                {
                    // The first usable shape replaces Bounds outright so stale extents are not
                    // carried over.
                    if(first){Bounds=shape.bounds;first=false;}else Bounds.Encapsulate(shape.bounds);
                }
            // With no usable shape, a one-unit cube at the unit's position stands in.
            if(first)Bounds=new Bounds(RodanTabsBridge.Position(Unit),Vector3.one);
            // Skipped on the first call and for gaps of 0.05 s or less, avoiding division by tiny
            // intervals. Moving 1.2 over 0.1 s gives 12, and the estimate moves 65% toward it;
            // shifts of 100 or more reset it to zero.
            if(Updated>0f&&elapsed>0.05f)
            {
                Vector3 delta=Bounds.center-initial;
                // Teleports do not count as movement velocity.
                measuredVelocity=delta.sqrMagnitude<10000f?Vector3.Lerp(measuredVelocity,Vector3.ClampMagnitude(delta/elapsed,85f),0.65f):Vector3.zero;
            }
            Updated=Time.time;
        }
        // Trace from the prey using every actual shape, independent of Bounds.center ordering.
        public Vector3 Closest(Vector3 from)
        {
            // The box's closest point is returned only when no shape passes DamageShape.
            Vector3 best=Bounds.ClosestPoint(from);float bd=float.MaxValue;
            foreach(Collider shape in Shapes)
                if(RodanTargets.DamageShape(shape))
                {
                    Vector3 candidate=RodanTargets.Surface(shape,from);float d=(candidate-from).sqrMagnitude;
                    if(d<bd){bd=d;best=candidate;}
                }
            return best;
        }

        // Each thick enough shape is probed at its own centre height from the attacker's horizontal
        // position; thinner shapes pay a penalty so thick bodies are preferred over narrow edges.
        public Vector3 AttackPoint(Vector3 from)
        {
            // Returned when every shape is unusable or too thin.
            Vector3 fallback=Closest(from);
            Vector3 best=fallback;float bestCost=float.MaxValue;
            foreach(Collider shape in Shapes)
            {
                if(!RodanTargets.DamageShape(shape))continue;
                Bounds b=shape.bounds;Vector3 q=b.size;float thin=Mathf.Min(q.x,Mathf.Min(q.y,q.z));
                // Shapes much thinner than the unit's thickest part are skipped.
                if(thin<Mathf.Max(.3f,Thickness*.7f))continue;
                Vector3 center=new Vector3(from.x,shape.bounds.center.y,from.z);
                Vector3 point=RodanTargets.Surface(shape,center);
                // With Thickness 2, a shape 1.5 thick passes the 1.4 cut and adds (1-0.75)*12 = 3
                // to its distance; a 1.0 shape was skipped above.
                float cost=Vector3.Distance(point,from)+(1f-thin/Mathf.Max(.1f,Thickness))*12f;
                if(cost<bestCost){bestCost=cost;best=point;}
            }
            return best;
        }
        // Evaluates each shape rather than only the combined bounds. The bounds test keeps the
        // common, distant case cheap.
        internal float DistanceSquared(Vector3 point,float limitSquared)
        {
            // Returns the limit itself when the combined box is already beyond it, so callers
            // compare results against the limit.
            if(Bounds.SqrDistance(point)>limitSquared)return limitSquared;
            float best=limitSquared;
            foreach(Collider shape in Shapes)
            {
                if(!RodanTargets.DamageShape(shape))continue;
                // Shapes whose box cannot beat the current best are skipped before the costlier
                // query.
                Bounds shapeBounds=shape.bounds;if(shapeBounds.SqrDistance(point)>=best)continue;
                MeshCollider mesh=shape as MeshCollider;
                // Non-convex mesh colliders use their box's closest point, since
                // Collider.ClosestPoint does not support them.
                Vector3 p=mesh!=null&&!mesh.convex?shape.bounds.ClosestPoint(point):shape.ClosestPoint(point);
                best=Mathf.Min(best,(point-p).sqrMagnitude);
                // Stops once the point is effectively touching, within about 3 mm.
                if(best<=1e-05f)break;
            }
            return best;
        }
    }

    public static class RodanTargets
    {
        static readonly Dictionary<Unit,RodanTargetInfo> cache=new Dictionary<Unit,RodanTargetInfo>();
        static readonly Dictionary<Collider,Unit> owners=new Dictionary<Collider,Unit>();
        /// <summary>
        /// next is the time of the next census; Units holds the last census result.
        /// </summary>
        static float next;public static Unit[] Units=new Unit[0];
        /// <summary>
        /// A usable shape is non-null, enabled, active in the hierarchy, not a trigger and not on
        /// layer 23 or 24.
        /// </summary>
        public static bool DamageShape(Collider c)
        {return c!=null&&c.enabled&&c.gameObject.activeInHierarchy&&!c.isTrigger&&c.gameObject.layer!=23&&c.gameObject.layer!=24;}
        public static void Remember(Collider collider,Unit unit)
        {owners[collider]=unit;}
        /// <summary>
        /// Tries, in order, the cache, a parent Unit, the attached rigidbody's parent Unit, the
        /// TeamHolder's spawner then target, and the first Unit-typed field of a parent Damagable.
        /// Only hits are cached, so a miss repeats every search on the next call.
        /// </summary>
        public static Unit Owner(Collider c)
        {
            if(c==null)return null;
            // A cached unit that has been destroyed compares null and falls through to a fresh
            // search.
            Unit found;if(owners.TryGetValue(c,out found)&&found!=null)return found;
            found=c.GetComponentInParent<Unit>();
            if(found==null&&c.attachedRigidbody!=null)found=c.attachedRigidbody.GetComponentInParent<Unit>();
            if(found==null)
            {
                TeamHolder team=c.GetComponentInParent<TeamHolder>();
                if(team!=null){if(team.spawner!=null)found=team.spawner.GetComponentInParent<Unit>();if(found==null&&team.target!=null)found=team.target.GetComponentInParent<Unit>();}
            }
            if(found==null)
            {
                Damagable d=c.GetComponentInParent<Damagable>();
                if(d!=null)
                {
                    FieldInfo field=d.GetType().GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)
                        .FirstOrDefault(f=>f.FieldType==typeof(Unit));
                    if(field!=null)found=field.GetValue(d) as Unit;
                }
            }
            if(found!=null)owners[c]=found;
            return found;
        }
        public static Vector3 Surface(Collider c,Vector3 from)
        {
            // A result within 0.01 of the query point means the point lies on or inside the shape.
            MeshCollider mesh=c as MeshCollider;Vector3 best=mesh!=null&&!mesh.convex?c.bounds.ClosestPoint(from):c.ClosestPoint(from);
            if((best-from).sqrMagnitude>.0001f)return best;
            // A point inside a box is projected along its nearest axis and snapped to the exiting face.
            BoxCollider box=c as BoxCollider;if(box!=null)
            {
                // Example: local (0.4, 0.1, 0), half size 0.5 on each axis, unit scale gives dx
                // 0.1, dy 0.4, dz 0.5, so x snaps to +0.5, the nearest face.
                Vector3 local=box.transform.InverseTransformPoint(from)-box.center,half=box.size*.5f,scale=box.transform.lossyScale;
                float dx=(half.x-Mathf.Abs(local.x))*Mathf.Abs(scale.x),dy=(half.y-Mathf.Abs(local.y))*Mathf.Abs(scale.y),dz=(half.z-Mathf.Abs(local.z))*Mathf.Abs(scale.z);
                if(dx<=dy&&dx<=dz)local.x=(local.x<0f?-1:1)*half.x;else if(dy<=dz)local.y=(local.y<0f?-1:1)*half.y;else local.z=(local.z<0f?-1:1)*half.z;
                return box.transform.TransformPoint(local+box.center);
            }
            // Other shapes containing the point: query from a point well outside along the outward ray.
            Vector3 outward=from-c.bounds.center;if(outward.sqrMagnitude<.001f)outward=Vector3.up;
            // The far point lies beyond twice the bounds' half-diagonal plus 10, surely outside
            // the shape, so the query lands on the outward side; a point at the centre uses up.
            Vector3 far=from+outward.normalized*(c.bounds.extents.magnitude*2f+10f);
            return mesh!=null&&!mesh.convex?c.bounds.ClosestPoint(far):c.ClosestPoint(far);
        }
        // The unit census runs at the given interval; per-unit data is cached and refreshed on demand.
        public static void Refresh(float interval){
            // Also runs when Time.time is more than 2 s below next, so a clock that restarts lower
            // does not stall the census until it catches up.
            if(Time.time>=next||Time.time<next-2f){
                Units=UnityEngine.Object.FindObjectsOfType<Unit>();next=Time.time+interval;
                // Keys are copied to arrays first because removing while enumerating a Dictionary
                // throws.
                Unit[] stale=cache.Keys.Where(u=>u==null||!RodanTabsBridge.Alive(u)).ToArray();
                foreach(Unit u in stale)cache.Remove(u);
                // Drops destroyed colliders and entries whose unit has been destroyed.
                Collider[] staleOwners=owners.Keys.Where(c=>c==null||owners[c]==null).ToArray();
                foreach(Collider c in staleOwners)owners.Remove(c);
            }
        }
        public static RodanTargetInfo Info(Unit u){
            // A new entry is built at once, so its shapes, mass and bounds are filled before the
            // checks below.
            RodanTargetInfo info;if(!cache.TryGetValue(u,out info)){info=new RodanTargetInfo{Unit=u};cache[u]=info;info.RefreshShapes();}
            // Rebuild when the main rig changes, after the slower topology interval or when no shape
            // is usable; otherwise cheaply roll the AABB forward.
            if(info.MainRig!=u.data.mainRig||Time.time-info.ShapesUpdated>.6f||!info.Shapes.Any(DamageShape))info.RefreshShapes();
            else if(Time.time-info.Updated>.1f)info.RefreshBounds();
            return info;
        }
    }

    public static class RodanTuningUpgrade
    {
        /// <summary>
        /// Runs once per stored revision. "0.2.10" returns; "0.2.7" only updates WingRadius;
        /// "0.2.3" goes straight to the default replacements; "0.2.2" also scales cruise by 0.7 and
        /// roar interval by 1.5; any other value, including empty, also forces attack and price and
        /// scales cruise, RunUp and ExitDistance by 0.7 first. Cruise 220 thus becomes 154, then
        /// 107.8, which matches the replacement below and turns into 80.
        /// </summary>
        public static void Apply(ConfigFile config)
        {
            ConfigEntry<string> revision=config.Bind("Version","TuningRevision","","One-time migration of requested Rodan tuning.");
            if(revision.Value=="0.2.10")return;
            if(revision.Value=="0.2.7"){ReplaceDefault(config,"BasicCombat","WingRadius",4.5f,7f);revision.Value="0.2.10";config.Save();return;}
            if(revision.Value!="0.2.3"){
                ConfigEntry<float> cruise=config.Bind("BasicFlight","CruiseRadius",220f);
                // RunUp 320 and ExitDistance 300 scaled by 0.7 become 224 and 210, the previous
                // values matched in the replacements below.
                if(revision.Value!="0.2.2"){config.Bind("BasicCombat","BaseAttack",9000f).Value=9000f;config.Bind("TestStats","Price",650000u).Value=650000u;cruise.Value*=.7f;
                    config.Bind("BasicCombat","RunUp",320f).Value*=.7f;config.Bind("BasicCombat","ExitDistance",300f).Value*=.7f;}
                cruise.Value*=.7f;
                config.Bind("Audio","RoarInterval",7.5f,"Battle roar interval in scaled game seconds.").Value*=1.5f;
            }
            // A fresh settings object supplies the new defaults.
            RodanCombatSettings d=new RodanCombatSettings();
            ReplaceDefault(config,"BasicFlight","CruiseRadius",107.8f,80f);
            ReplaceDefault(config,"BasicCombat","RunUp",224f,d.RunUp);ReplaceDefault(config,"BasicCombat","ExitDistance",210f,d.ExitDistance);
            ReplaceDefault(config,"BasicCombat","MaximumAttackGap",15f,d.MaximumAttackGap);ReplaceDefault(config,"BasicCombat","DisengageSeconds",1.2f,d.DisengageSeconds);
            ReplaceDefault(config,"BasicCombat","BeakCooldown",4f,d.BeakCooldown);ReplaceDefault(config,"BasicCombat","ClawCooldown",6f,d.ClawCooldown);
            ReplaceDefault(config,"BasicCombat","WingCooldown",8f,d.WingCooldown);ReplaceDefault(config,"BasicCombat","FlybyCooldown",10f,d.FlybyCooldown);
            ReplaceDefault(config,"BasicCombat","Recovery",.7f,d.Recovery);ReplaceDefault(config,"BasicCombat","RouteTimeout",18f,d.RouteTimeout);
            ReplaceDefault(config,"BasicCombat","WingRadius",4.5f,7f);
            // Recording the revision and saving makes later launches return early.
            revision.Value="0.2.10";config.Save();
        }
        /// <summary>
        /// Binds with the old default, so a missing entry also starts at previous; the value is
        /// replaced only if it is within 0.001 of previous, leaving user-edited values untouched.
        /// </summary>
        static void ReplaceDefault(ConfigFile config,string group,string key,float previous,float next)
        {ConfigEntry<float> e=config.Bind(group,key,previous);if(Mathf.Abs(e.Value-previous)<.001f)e.Value=next;}
    }
}
