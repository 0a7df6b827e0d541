/*
 * Takes over a living unit so that a flying rig drives it. Attach records the unit's bodies,
 * colliders, renderers, behaviours and root physics and switches them off. It then adds a flight
 * motor whose body becomes the unit's main rig and publishes that body to the hit-volume holder
 * and the team registry. Each FixedUpdate picks or checks a target, gives the motor a led aim
 * point, keeps the old bodies kinematic and copies rig bone poses and motor state into the unit
 * data. Restore writes every recorded value back and removes the motor parts; it runs on Detach,
 * on a failed Attach, or on destruction while the owner lives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Landfall.MonoBatch;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameState;
using ShowaRodan1956.Rigging;
using UnityEngine;

namespace ShowaRodan1956.Motion
{
    /// <summary>
    /// Order -50 runs these callbacks before components at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-50), DisallowMultipleComponent]
    public sealed class RodanTabsBridge : MonoBehaviour
    {
        const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Found once by reflection as the first bool field on Unit whose name contains the given
        /// text, ignoring case. Sync forces it to false each step, and stays null-safe if nothing
        /// matches.
        /// </summary>
        static readonly FieldInfo predicted = typeof(Unit).GetFields(Flags).FirstOrDefault(x => x.FieldType == typeof(bool) && x.Name.IndexOf("prid", StringComparison.OrdinalIgnoreCase) >= 0);
        public Unit Owner { get; private set; }
        public Unit Target { get; private set; }
        public RodanFlightMotor Motor { get; private set; }
        /// <summary>
        /// When true, FixedUpdate stops choosing targets and only clears a SetTarget choice once it
        /// dies or shares the owner's team.
        /// </summary>
        public bool ExternalTargeting;
        /// <summary>
        /// Asked each step once battle begins; while it returns true the opening waits. A null
        /// delegate or a false result marks the battle started, which is never reset.
        /// </summary>
        internal Func<bool> GroundBattleOpening;
        RodanLoadedRig asset; Rigidbody[] oldBodies; Collider[] oldColliders; Renderer[] oldRenderers;
        MonoBehaviour[] oldBehaviours;
        bool[] oldKinematic, oldGravity, oldColliderEnabled, oldRendererEnabled, oldBehaviourEnabled;
        Vector3[] oldLocalPositions; Quaternion[] oldLocalRotations;
        Rigidbody oldMain; RigidbodyHolder holder; readonly Dictionary<FieldInfo, object> holderValues = new Dictionary<FieldInfo, object>();
        bool oldFall, oldCanFall, ownsBody, ready, restoring, started;
        float scan, lastTargetTime;
        Rigidbody exportedMain; RootPhysics rootPhysics;

        /// <summary>
        /// Alive only if the unit exists, is active and enabled, is not dead on itself or its data,
        /// and has health above zero.
        /// </summary>
        public static bool Alive(Unit u) { return u != null && u.isActiveAndEnabled && !u.dead && u.data != null && !u.data.Dead && u.data.health > 0f; }
        /// <summary>
        /// Uses the main rig's centre of mass when there is one, else the transform; the unit and
        /// its data must be non-null.
        /// </summary>
        public static Vector3 Position(Unit u) { return u.data.mainRig == null ? u.transform.position : u.data.mainRig.worldCenterOfMass; }

        public static RodanTabsBridge Attach(Unit owner, RodanLoadedRig rig, RodanMotionBank bank, RodanFlightSettings settings = null)
        {
            if (!Alive(owner) || owner.data.mainRig == null || owner.GetComponent<RodanTabsBridge>() != null)
                throw new ArgumentException("Initialized living unbound TABS Unit required");
            var b = owner.gameObject.AddComponent<RodanTabsBridge>();
            b.Owner = owner; b.asset = rig;
            // Capture runs first so every original value is recorded before anything changes; if a
            // later step throws, Restore undoes the work, the component is destroyed and the
            // exception is rethrown.
            try
            {
                // ownsBody is true when the owner had no root Rigidbody before the motor attached;
                // only then does Restore destroy the motor's body.
                b.Capture(); b.ownsBody = owner.GetComponent<Rigidbody>() == null;
                b.Motor = RodanFlightMotor.Attach(owner.gameObject, rig, bank, settings);
                // Mass is the sum of the old bodies, at least 1: bodies of 3 and 4 give 7, no
                // bodies give 1.
                b.Motor.Body.mass = Mathf.Max(1f, b.oldBodies.Sum(x=>x.mass));
                // Ground probes ignore every collider that belongs to a unit.
                b.Motor.TerrainFilter = c=>c.GetComponentInParent<Unit>()==null;
                b.Owner.data.mainRig = b.Motor.Body; b.Owner.data.canFall = false; b.Owner.data.takeFallDamage = false;
                // ready is set last, so FixedUpdate and LateUpdate do nothing for a half-built
                // bridge.
                b.Publish(); b.Cache(); b.ready = true; return b;
            } catch { b.Restore(); Destroy(b); throw; }
        }

        /// <summary>
        /// Original values go into arrays parallel to the component arrays, so Restore pairs them
        /// by index.
        /// </summary>
        void Capture()
        {
            var oldRoot = Owner.GetComponent<Rigidbody>(); if (oldRoot != null) rootPhysics = new RootPhysics(oldRoot);
            oldMain = Owner.data.mainRig; oldFall = Owner.data.takeFallDamage; oldCanFall = Owner.data.canFall;
            oldBodies = Owner.GetComponentsInChildren<Rigidbody>(true); oldColliders = Owner.GetComponentsInChildren<Collider>(true);
            oldRenderers = Owner.GetComponentsInChildren<Renderer>(true); oldBehaviours = Owner.GetComponentsInChildren<MonoBehaviour>(true);
            oldKinematic=oldBodies.Select(x=>x.isKinematic).ToArray(); oldGravity=oldBodies.Select(x=>x.useGravity).ToArray();
            oldLocalPositions=oldBodies.Select(x=>x.transform.localPosition).ToArray(); oldLocalRotations=oldBodies.Select(x=>x.transform.localRotation).ToArray();
            oldColliderEnabled=oldColliders.Select(x=>x.enabled).ToArray(); oldRendererEnabled=oldRenderers.Select(x=>x.enabled).ToArray();
            oldBehaviourEnabled=oldBehaviours.Select(x=>x.enabled).ToArray();
            // Disables every behaviour except this bridge and the unit's core, data, health, team,
            // API and entity components; batched ones also leave the batch service, ignoring a
            // missing entry.
            foreach (var x in oldBehaviours)
            {
                if (x == this || x is Unit || x is DataHandler || x is HealthHandler || x is TeamHolder || x is UnitAPI || x.GetType().FullName == "Unity.Entities.GameObjectEntity") continue;
                x.enabled = false;
                var m = x as BatchedMonobehaviour;
                if (m != null) { try { ServiceLocator.GetService<MonoBatchService>().RemoveBatchedBehaviour(m); } catch (KeyNotFoundException) { } }
            }
            foreach (var r in oldBodies) { r.isKinematic = true; r.useGravity = false; }
            // Colliders on layers 23 and 24 stay enabled; all others are switched off.
            foreach (var c in oldColliders) if (c.gameObject.layer != 23 && c.gameObject.layer != 24) c.enabled = false;
            foreach (var r in oldRenderers) r.enabled = false;
            holder = Owner.GetComponentInChildren<RigidbodyHolder>(true);
            // Holder list fields are read by name and kept for Restore; names without a matching
            // field are skipped.
            if (holder != null) foreach (var n in new[] {"allRigs","allColliders","allPhysicMats","allDrags","defaultDrags"}) { var f=typeof(RigidbodyHolder).GetField(n, Flags); if(f!=null) holderValues[f]=f.GetValue(holder); }
            if (Owner.api != null) Owner.api.SetActive(false);
        }
        /// <summary>
        /// Points the holder's rig, collider, material and drag lists at the motor body and the
        /// given shapes; the drag list holds one pair taken from the motor body. Does nothing
        /// without a holder.
        /// </summary>
        public void PublishHitVolumes(Collider[] shapes)
        {
            if (holder == null) return;
            var rigs = new[]{Motor.Body}; var drags = new[]{new Vector2(Motor.Body.drag,Motor.Body.angularDrag)}; foreach (var x in new[]{new KeyValuePair<string,object>("allRigs",rigs),new KeyValuePair<string,object>("allColliders",shapes),new KeyValuePair<string,object>("allPhysicMats",shapes.Select(x=>x.sharedMaterial).ToArray()),new KeyValuePair<string,object>("allDrags",drags)}) {var f=typeof(RigidbodyHolder).GetField(x.Key, Flags);if(f!=null)f.SetValue(holder,x.Value);} holder.defaultDrags=drags;
        }
        void Publish() { PublishHitVolumes(new[]{Motor.BodyCollider}); }
        /// <summary>
        /// Finds the owner's entry in the team system's Units dictionary by matching UnitData and
        /// writes the current main rig into MainRig. The box is stored back so value-type entries
        /// keep the change, and the loop breaks at once after writing. exportedMain skips repeat
        /// work until the main rig changes; any missing field ends the call quietly.
        /// </summary>
        void Cache()
        {
            if (exportedMain==Owner.data.mainRig) return;
            var team=typeof(Unit).GetField("m_teamSystem", Flags)!=null?typeof(Unit).GetField("m_teamSystem", Flags).GetValue(Owner):null; if(team==null)return;
            var field=team.GetType().GetField("Units", Flags); var d=field==null?null:field.GetValue(team) as IDictionary; if(d==null)return;
            foreach (DictionaryEntry e in d){ var box=e.Value; var t=box.GetType(); var u=t.GetField("UnitData"); var rig=t.GetField("MainRig"); if(u==null||rig==null||!object.ReferenceEquals(u.GetValue(box),Owner.data))continue; rig.SetValue(box,Owner.data.mainRig); d[e.Key]=box; exportedMain=Owner.data.mainRig; break; }
        }
        /// <summary>
        /// Null clears the target; otherwise it must be alive, not the owner, and on another team.
        /// The timestamp starts the hold that SelectTarget respects.
        /// </summary>
        public void SetTarget(Unit target){ if(target!=null && (!Alive(target) || target==Owner || target.Team==Owner.Team))throw new ArgumentException("Living enemy target required"); Target=target; lastTargetTime=Time.time; }
        /// <summary>
        /// Static, so every bridge shares one roster scan per refresh period.
        /// </summary>
        static Unit[] roster=new Unit[0]; static float rosterTime=-1f;
        void SelectTarget()
        {
            if (!Alive(Target) || Target.Team==Owner.Team) Target=null;
            // Rescans when older than TargetRefresh, or when Time.time has dropped below the
            // stamp.
            if (Time.time-rosterTime>Motor.Settings.TargetRefresh || Time.time<rosterTime){roster=FindObjectsOfType<Unit>();rosterTime=Time.time;}
            Unit best=null; float bs=float.MaxValue;
            foreach(var u in roster) if (Alive(u)&&u!=Owner&&u.Team!=Owner.Team){ float d=(Position(u)-Motor.Body.worldCenterOfMass).sqrMagnitude; if(d<bs){bs=d;best=u;} }
            if(best==null)return;
            // Switches only after TargetHold and when the nearest squared distance is under 0.55
            // of the current one, about 74% of the distance: current at 10 m (100) versus 7 m (49)
            // switches, 7.5 m (56.25) does not.
            if(Target==null || (Time.time-lastTargetTime>=Motor.Settings.TargetHold && bs<(Position(Target)-Motor.Body.worldCenterOfMass).sqrMagnitude*0.55f)){ Target=best; lastTargetTime=Time.time; }
        }

        void FixedUpdate()
        {
            if (!ready || restoring) return;
            // On death the unit may fall again, the motor runs its death handling and a final Sync
            // copies the pose; nothing is restored.
            if (!Alive(Owner)){ Owner.data.canFall=true; Motor.Die(); Sync(); return; }
            var game=ServiceLocator.GetService<GameStateManager>(); bool battle=game!=null && game.GameState==GameState.BattleState;
            // Also paused when no game state service exists.
            Motor.Paused = !battle;
            if(battle && !started){ if(GroundBattleOpening==null || !GroundBattleOpening()) { started=true; if(Motor.Settings.AutoTakeoffOnBattle) Motor.RequestTakeoff(); } }
            // scan counts down in fixed steps, so targeting and Cache run once per TargetRefresh,
            // first on the opening step because scan starts at 0.
            scan-=Time.fixedDeltaTime; if(scan<=0){scan=Motor.Settings.TargetRefresh;
                if(!ExternalTargeting){ if(Motor.Settings.AutoTargeting) SelectTarget(); else Target=null; }
                else if(!Alive(Target) || Target.Team==Owner.Team) Target=null;
                Cache(); }
            Motor.HasTarget=Alive(Target);
            // Leads by target velocity, capped at FastSpeed, times travel time at CruiseSpeed,
            // capped at 1.5 s: 60 m at cruise 20 gives 3 s, clamped to 1.5, so a target at 8 m/s
            // is led 12 m.
            if(Motor.HasTarget){ Vector3 p=Position(Target); float t=Mathf.Clamp(Vector3.Distance(p,Motor.Body.worldCenterOfMass)/Motor.Settings.CruiseSpeed,0,1.5f); var v=Target.data.mainRig!=null?Target.data.mainRig.velocity:Vector3.zero; Motor.TargetPoint=p+Vector3.ClampMagnitude(v,Motor.Settings.FastSpeed)*t; }
            // Re-applied every step; destroyed bodies and the motor body are skipped.
            foreach(var r in oldBodies) if(r && r!=Motor.Body){r.isKinematic=true;r.useGravity=false;}
            Sync();
        }
        /// <summary>
        /// Moves a unit part onto a bone's world pose, through its Rigidbody when it has one; null
        /// parts and the bridge's own transform are left alone.
        /// </summary>
        void Map(Transform t,string bone)
        {
            if(t==null || t==transform)return; var s=asset.Bone(bone);
            var r=t.GetComponent<Rigidbody>();
            if(r!=null){ r.position=s.position;r.rotation=s.rotation;return; }
            t.SetPositionAndRotation(s.position,s.rotation);
        }
        void Sync()
        {
            // Copies bone poses and motor velocity, centre and ground height into the unit data,
            // so code reading that data sees the flyer.
            if(Owner==null || Owner.data==null || Motor==null)return;
            Map(Owner.data.hip!=null?Owner.data.hip.transform:null,"Pelvis");Map(Owner.data.torso,"Chest");Map(Owner.data.head,"Head");Map(Owner.data.leftHand,"WingMain.L");Map(Owner.data.rightHand,"WingMain.R");
            Owner.data.currentVelocity=Motor.Body.velocity;Owner.data.centerOfMass=Motor.Body.worldCenterOfMass;Owner.data.centerOfMassWithoutY=Vector3.ProjectOnPlane(Motor.Body.worldCenterOfMass,Vector3.up);
            Owner.data.groundPosition=new Vector3(Motor.Body.position.x,Motor.GroundHeight,Motor.Body.position.z);Owner.data.groundMapPosition=Owner.data.groundPosition;
            if(Owner.data.input!=null)Owner.data.input.inputDirection=Vector3.forward;
            Owner.data.targetData=Alive(Target)?Target.data:null;Owner.data.targetMainRig=Alive(Target)?Target.data.mainRig:null;
            if(predicted!=null)predicted.SetValue(Owner,false);
        }
        /// <summary>
        /// Hides the old renderers again every frame after Update, while ready.
        /// </summary>
        void LateUpdate() { if (ready) foreach (var r in oldRenderers) if (r) r.enabled = false; }
        /// <summary>
        /// Runs once; restoring stops FixedUpdate and keeps OnDestroy from restoring again.
        /// </summary>
        public void Detach(){ if(!ready||restoring)return; restoring=true; Restore(); Destroy(this); }
        void Restore()
        {
            if(Owner==null || Owner.data==null || oldBodies==null)return;
            if(Motor!=null)Motor.enabled=false;
            // Each body is made kinematic while its local pose is reset, then gets its recorded
            // kinematic and gravity flags; the bridge's own transform is not moved.
            for(int i=0;i<oldBodies.Length;i++)if(oldBodies[i]){oldBodies[i].isKinematic=true;if(oldBodies[i].transform!=transform){oldBodies[i].transform.localPosition=oldLocalPositions[i];oldBodies[i].transform.localRotation=oldLocalRotations[i];}oldBodies[i].isKinematic=oldKinematic[i];oldBodies[i].useGravity=oldGravity[i];}
            for(int i=0;i<oldColliders.Length;i++)if(oldColliders[i])oldColliders[i].enabled=oldColliderEnabled[i];
            for(int i=0;i<oldRenderers.Length;i++)if(oldRenderers[i])oldRenderers[i].enabled=oldRendererEnabled[i];
            for(int i=0;i<oldBehaviours.Length;i++)if(oldBehaviours[i] && oldBehaviours[i]!=this)oldBehaviours[i].enabled=oldBehaviourEnabled[i];
            Owner.data.mainRig=oldMain;Owner.data.takeFallDamage=oldFall;Owner.data.canFall=oldCanFall;
            if(holder!=null)foreach(var e in holderValues) e.Key.SetValue(holder,e.Value);
            // Clearing exportedMain forces Cache to write the original main rig back into the team
            // entry.
            exportedMain=null; Cache(); if(Owner.data.input!=null)Owner.data.input.inputDirection=Vector3.zero;
            if(Owner.api!=null)Owner.api.SetActive(true);
            if(rootPhysics!=null)rootPhysics.Restore();
            if(Motor!=null){Destroy(Motor.BodyCollider);if(ownsBody)Destroy(Motor.Body);Destroy(Motor);}
        }
        /// <summary>
        /// Restores when destroyed by other means while the owner lives; a set rig asset is always
        /// disposed.
        /// </summary>
        void OnDestroy() { if(!restoring && Alive(Owner))Restore(); if(asset!=null)asset.Dispose(); }
        /// <summary>
        /// Snapshot of a root Rigidbody's mass, drag, inertia, constraints, interpolation,
        /// collision and solver settings; Restore skips a destroyed body.
        /// </summary>
        sealed class RootPhysics {
            readonly Rigidbody body; readonly float mass,drag,angularDrag,depenetration; readonly Vector3 center,inertia; readonly Quaternion inertiaRotation;
            readonly RigidbodyConstraints constraints; readonly RigidbodyInterpolation interpolation; readonly CollisionDetectionMode collision;
            readonly int iterations, velocityIterations;
            public RootPhysics(Rigidbody b){body=b;mass=b.mass;drag=b.drag;angularDrag=b.angularDrag;depenetration=b.maxDepenetrationVelocity;center=b.centerOfMass;inertia=b.inertiaTensor;inertiaRotation=b.inertiaTensorRotation;constraints=b.constraints;interpolation=b.interpolation;collision=b.collisionDetectionMode;iterations=b.solverIterations;velocityIterations=b.solverVelocityIterations;}
            public void Restore(){ if(body==null)return;body.mass=mass;body.drag=drag;body.angularDrag=angularDrag;body.maxDepenetrationVelocity=depenetration;body.centerOfMass=center;body.inertiaTensor=inertia;body.inertiaTensorRotation=inertiaRotation;body.constraints=constraints;body.interpolation=interpolation;body.collisionDetectionMode=collision;body.solverIterations=iterations;body.solverVelocityIterations=velocityIterations; }
        }
    }
}
