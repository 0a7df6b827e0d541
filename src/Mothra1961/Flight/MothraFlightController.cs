/*
 * Replaces a TABS unit's own ragdoll with one Rigidbody that flies a rigged visual. Attach
 * captures and switches off the unit's own rigs, colliders, renderers and most behaviours, then
 * adds box hit volumes and points UnitData.mainRig at the new body. Once the battle state starts,
 * each FixedUpdate picks a near enemy and probes the terrain. It then works out a goal velocity
 * and altitude, from its own steering or from an external Order, and applies them as accelerations
 * with gravity cancelled. After that it samples the animation driver and copies bone poses back
 * onto the unit's data. A knockback guard compares each step's velocity with the one predicted on
 * the step before and damps unexpected changes. On the owner's death the body gives way to a
 * jointed ragdoll, while Detach, or destruction of a living owner, puts the captured state back.
 */
using BepInEx;
using KaijuProject;
using Landfall.MonoBatch;
using Landfall.TABS;
using Landfall.TABS.GameState;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mothra1961.Flight
{
    /// <summary>
    /// Attach is the entry point; a component added any other way keeps ready false, so
    /// FixedUpdate, LateUpdate and OnDestroy do nothing with it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MothraFlightController : MonoBehaviour
    {
        /// <summary>
        /// Share of an unexpected velocity change that gets removed: projectile pushes are scaled
        /// by 1 − 0.90 = 0.1, and the guard keeps only 10% of a velocity residual.
        /// </summary>
        public const float KnockbackResistance = 0.90f;

        /// <summary>
        /// When true, the autopilot's approach goal stays zero, but the body still yaws toward the
        /// target.
        /// </summary>
        public bool HoldPosition;
        public Unit Owner { get; private set; }
        public Unit Target { get; private set; }
        public Rigidbody Body { get; private set; }
        public FlightSettings Settings { get; private set; }
        public GameObject Visual { get; private set; }
        /// <summary>
        /// Changed only through Change, which also resets stateTime and raises StateChanged.
        /// </summary>
        public FlightState State { get; private set; }
        public float GroundHeight { get; private set; }
        public float DesiredAltitude { get; private set; }
        public bool GroundAvailable { get; private set; }
        /// <summary>
        /// Smoothed velocity command that each step moves toward its goal; the applied force closes
        /// the gap between it and Body.velocity.
        /// </summary>
        public Vector3 CommandVelocity { get; private set; }
        public int AttackCount { get; private set; }
        public int ImpactCount { get; private set; }
        /// <summary>
        /// Without the anchor, the rest mouth offset is scaled by the same .55 visual scale that
        /// Initialize applies and turned into world space from the body position.
        /// </summary>
        public Vector3 MouthPosition { get { return mouthAnchor != null ? mouthAnchor.position : Body.position + transform.TransformDirection(MothraDimensions.MouthRest * .55f); } }
        /// <summary>
        /// External steering input: while Active, and outside takeoff and landing, its velocity,
        /// facing, altitude window, rates and pitch take the place of the autopilot's.
        /// </summary>
        public readonly MothraFlightOrder Order = new MothraFlightOrder();
        /// <summary>
        /// Returns null for an unknown bone name, while the driver.Bones indexers used elsewhere in
        /// this class require the name to exist.
        /// </summary>
        public Transform Bone(string name) { Transform t; return driver.Bones.TryGetValue(name, out t) ? t : null; }
        public Quaternion RestRotation(string name) { return driver.RestRotation(name); }
        /// <summary>
        /// Also updates nativeMass, which the ragdoll later divides among its parts, so a death
        /// after this call keeps the new total.
        /// </summary>
        public void SetMass(float mass)
        {
            if (mass <= 0 || float.IsNaN(mass) || float.IsInfinity(mass)) throw new ArgumentOutOfRangeException("mass");
            nativeMass = mass;
            Body.mass = mass;
        }
        /// <summary>
        /// Shared by every controller and rebuilt at most once per TargetRefresh; a Time.time below
        /// rosterAt also forces a rebuild.
        /// </summary>
        static Unit[] roster = new Unit[0];
        static float rosterAt = -1;
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// First bool instance field of Unit whose name contains the given substring, ignoring
        /// case, or null when there is none; SyncNativePose writes false to it on every pose sync.
        /// </summary>
        static readonly FieldInfo predictedField = typeof(Unit).GetFields(Fields).FirstOrDefault(f => f.FieldType == typeof(bool) && f.Name.IndexOf("prid", System.StringComparison.OrdinalIgnoreCase) >= 0);
        /// <summary>
        /// One hit buffer for the terrain raycasts and the obstacle sphere casts; the NonAlloc
        /// calls leave out any hits past its 96 slots.
        /// </summary>
        readonly RaycastHit[] rays = new RaycastHit[96];
        /// <summary>
        /// Six terrain sample points: centre, velocity look-ahead, ±52.25 along right and ±19.25
        /// along forward.
        /// </summary>
        readonly Vector3[] groundOffsets = new Vector3[6];
        readonly List<Collider> ownShapes = new List<Collider>();
        readonly List<LiveShape> liveShapes = new List<LiveShape>();
        /// <summary>
        /// Fixed time of the step whose projectile impulses are being summed in queuedImpulse; −1
        /// before the first hit.
        /// </summary>
        float impulseStep = -1;
        sealed class LiveShape { public Transform Bone; public Transform Shape; public BoxCollider Box; public Bounds Bounds; }
        /// <summary>
        /// Values of RigidbodyHolder fields saved by CaptureNative and written back by
        /// RestoreNative.
        /// </summary>
        readonly Dictionary<FieldInfo, object> holderFields = new Dictionary<FieldInfo, object>();
        /// <summary>
        /// scan counts down to the next target and ground refresh, chosenAt is when the target last
        /// changed, stateTime resets on each state change, flightClock drives the animation, and
        /// hoverY is the height that takeoff or landing blends from.
        /// </summary>
        float scan, chosenAt, stateTime, flightClock, cooldown, hoverY;
        bool impactSent, started, ready, dead, forceTarget, landingRequested, detaching;
        /// <summary>
        /// Body position at the last probe that found terrain; when ground is lost the autopilot
        /// heads back here.
        /// </summary>
        Vector3 lastSafe;
        MothraAnimationDriver driver;
        Transform mouthAnchor;
        float guardUntil;
        public event Action<AirAttackEvent> AttackStarted, AttackWindowOpened;
        public event Action<FlightState> StateChanged;
        /// <summary>
        /// Checks both Unit.dead and data.Dead as well as health and hierarchy activity, and treats
        /// a null unit or missing data as not alive.
        /// </summary>
        public static bool Alive(Unit u) { return u != null && u.gameObject.activeInHierarchy && !u.dead && u.data != null && !u.data.Dead && u.data.health > 0; }
        /// <summary>
        /// Uses the main rig's centre of mass, so for a controlled unit this is the controller's
        /// Body once Initialize has run.
        /// </summary>
        public static Vector3 Position(Unit u) { return u.data != null && u.data.mainRig != null ? u.data.mainRig.worldCenterOfMass : u.transform.position; }
        /// <summary>
        /// Checks run before the component is added. If Initialize throws, native state is restored
        /// when capture had begun and the component is destroyed before the exception is rethrown;
        /// ready is still false then, so OnDestroy does not restore a second time.
        /// </summary>
        public static MothraFlightController Attach(Unit owner, GameObject visual, FlightSettings settings = null)
        {
            if (!Alive(owner) || visual == null) throw new ArgumentException("Initialized living TABS Unit and a rigged visual are required");
            if (owner.GetComponent<MothraFlightController>() != null) throw new InvalidOperationException("Controller already attached");
            settings = settings ?? new FlightSettings(); settings.Validate();
            // Needs a legacy Animation component and a transform named "Root" somewhere under the
            // visual.
            if (visual.GetComponent<Animation>() == null || visual.GetComponentsInChildren<Transform>().All(t => t.name != "Root")) throw new ArgumentException("Visual must contain the Mothra legacy animation bank and skeleton");
            var c = owner.gameObject.AddComponent<MothraFlightController>();
            c.Owner = owner; c.Visual = visual; c.Settings = settings;
            try { c.Initialize(); return c; } catch { if (c.nativeRigs != null) c.RestoreNative(); Destroy(c); throw; }
        }
        /// <summary>
        /// CaptureNative must run first: it provides nativeMass and nativeLayer for the new body
        /// and hit boxes, and it disables the native parts before the body takes over. The body
        /// starts kinematic, so nothing moves during placement.
        /// </summary>
        void Initialize()
        {
            CaptureNative();
            Visual.transform.SetParent(transform, false);
            var hull = transform.lossyScale;
            // Cancels the owner's world scale, so the visual always ends up at .55 world scale;
            // with a hull scale of 2 the local scale is .275.
            Visual.transform.localScale = new Vector3(1/hull.x,1/hull.y,1/hull.z) * .55f;
            Body = gameObject.AddComponent<Rigidbody>(); Body.mass = nativeMass; Body.useGravity = true; Body.isKinematic = true;
            Body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            Body.drag = 0; Body.angularDrag = 0; Body.maxAngularVelocity = 2f;
            Body.interpolation = RigidbodyInterpolation.Interpolate;
            Body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            Body.solverIterations = 12; Body.solverVelocityIterations = 6; Body.maxDepenetrationVelocity = 3f;
            // Three fixed hit boxes: at body centre, one 9.35 forward and 1.1 higher, and one at
            // (0,8,−17)×.55. Centres and sizes are divided by the hull scale so they keep their
            // world size.
            Vector3[] regions = { new Vector3(0,Settings.BodyCenter,0), new Vector3(0,Settings.BodyCenter+1.1f,9.35f), new Vector3(0,8,-17)*.55f };
            foreach (var r in regions)
            {
                var shape = new GameObject("Mothra native hit volume"); shape.layer = nativeLayer; shape.transform.SetParent(transform, false);
                var box = shape.AddComponent<BoxCollider>(); box.center = Vector3.Scale(r, new Vector3(1 / hull.x, 1 / hull.y, 1 / hull.z));
                box.size = Vector3.Scale(new Vector3(13,15,17)*.55f, new Vector3(1 / hull.x, 1 / hull.y, 1 / hull.z));
                // Each box passes damage on to Owner and carries a TeamHolder that names Owner's
                // team directly and points at Body, since getRootTeamOnAwake is off.
                shape.AddComponent<MothraDamageRelay>().Owner = Owner;
                var team = shape.AddComponent<TeamHolder>(); team.getRootTeamOnAwake = false; team.team = Owner.Team;
                team.spawner = gameObject; team.target = Body; team.setTeamcolors = false; ownShapes.Add(box);
            }
            // centerOfMass is in local space, so the world height BodyCenter is divided by the
            // hull's y scale.
            Body.centerOfMass = new Vector3(0, Settings.BodyCenter / hull.y, 0);
            driver = new MothraAnimationDriver(Visual);
            mouthAnchor = new GameObject("Mothra mouth contact").transform;
            // Placed at the rest mouth in world space first; the parenting below keeps that world
            // position, so the anchor then follows the animated head.
            mouthAnchor.position = Visual.transform.TransformPoint(MothraDimensions.MouthRest);
            mouthAnchor.SetParent(driver.Bones["Head"], true);
            // From here on Position(Owner) and any code that reads mainRig see this body; fall
            // damage and falling stay off while flying.
            Owner.data.mainRig = Body; Owner.data.takeFallDamage = false; Owner.data.canFall = false;
            // The holder lists only this body and its boxes; SyncNativeCache then copies the new
            // mainRig into the team system's cache.
            PublishNative(new[] { Body }, ownShapes.ToArray());
            SyncNativeCache();
            float terrain;
            // With no terrain below, GroundHeight is the current height and lastSafe keeps its
            // zero default until a probe finds ground.
            if (TerrainAt(Body.position, out terrain)) { GroundHeight = terrain; lastSafe = Body.position; }
            else GroundHeight = Body.position.y;
            // ready is set before the first pose sample; the animated hit volumes come last
            // because they are placed from the sampled bones.
            State = FlightState.Placement; ready = true;
            driver.Sample(State, 0, 0, 0, GroundHeight, Body.position.y, Settings);
            SyncNativePose();
            InitializeHitVolumes();
        }
        /// <summary>
        /// Null clears the target. A non-null target must be a living enemy, and forceTarget then
        /// keeps SelectTarget from replacing it until it dies or changes team.
        /// </summary>
        public void SetTarget(Unit target) { if (target != null && (!Alive(target) || target == Owner || target.Team == Owner.Team)) throw new ArgumentException("Target must be a living enemy"); Target = target; forceTarget = target != null; chosenAt = Time.time; }
        /// <summary>
        /// hoverY records the height that the landing descent blends down from.
        /// </summary>
        public void RequestLanding() { if (dead) return; landingRequested = true; Change(FlightState.Landing); hoverY = Body.position.y; }
        /// <summary>
        /// Makes the body dynamic at once, even before battle begins, and starts the 7.2-second
        /// climb from the current height.
        /// </summary>
        public void RequestTakeoff() { if (dead) return; landingRequested = false; started = true; Body.isKinematic = false; Change(FlightState.Takeoff); hoverY = Body.position.y; }
        /// <summary>
        /// Setting the same state does nothing and keeps stateTime running. Each handler is called
        /// on its own, so a handler that throws is logged and the rest still run.
        /// </summary>
        void Change(FlightState state) { if (State == state) return; State = state; stateTime = 0; var h=StateChanged; if (h!=null) foreach(Action<FlightState> d in h.GetInvocationList()) try{d(state);}catch(Exception e){Debug.LogException(e);} }
        /// <summary>
        /// Each handler receives its own event snapshot built at call time.
        /// </summary>
        void RaiseAttack(Action<AirAttackEvent> e) { if (e!=null) foreach(Action<AirAttackEvent> d in e.GetInvocationList()) try{d(AttackEvent());}catch(Exception x){Debug.LogException(x);} }
        void SelectTarget()
        {
            // A dead target is dropped, an attack in progress falls back to Cruise, and a .3 s
            // cooldown is set.
            if (!Alive(Target)) { Target = null; forceTarget = false; if (State == FlightState.Attacking) Change(FlightState.Cruise); cooldown = .3f; }
            if (forceTarget || State == FlightState.Attacking) return;
            // The roster is refreshed only when stale, so units spawned since the last refresh can
            // be missed for up to TargetRefresh seconds.
            if (Time.time < rosterAt || Time.time - rosterAt > Settings.TargetRefresh) { roster = FindObjectsOfType<Unit>(); rosterAt = Time.time; }
            Unit best = null; float bestSq = float.MaxValue;
            foreach (var candidate in roster)
                if (Alive(candidate) && candidate != Owner && candidate.Team != Owner.Team)
                {
                    Vector3 candidateOffset = Position(candidate) - Body.worldCenterOfMass;
                    float s = candidateOffset.sqrMagnitude;
                    if (s < bestSq) { bestSq = s; best = candidate; }
                }
            if (best == null || best == Target) return;
            // Switch hysteresis: a living current target is kept inside TargetSwitchDelay, or
            // while the new one is not closer by the ratio. With a ratio of .8 and the current
            // target 50 away, the new one must be within 40.
            if (Alive(Target) && (Time.time - chosenAt < Settings.TargetSwitchDelay || bestSq > (Position(Target)-Body.worldCenterOfMass).sqrMagnitude * Settings.TargetSwitchRatio * Settings.TargetSwitchRatio)) return;
            Target = best; chosenAt = Time.time;
        }
        /// <summary>
        /// Map geometry means non-trigger colliders not under any Unit, which also leaves out this
        /// controller's own boxes, other than the named cursor collider and layers 23 and 24.
        /// </summary>
        bool MapCollider(Collider c) { return c != null && !c.isTrigger && c.GetComponentInParent<Unit>() == null && c.name != "CursorCollisionCheck" && c.gameObject.layer != 23 && c.gameObject.layer != 24; }
        bool TerrainAt(Vector3 p, out float height)
        {
            height = float.MinValue;
            // Casts down 2000 from 600 above the higher of the point and the last ground height,
            // and keeps the highest surface whose normal y is above .45; steeper faces are
            // skipped.
            int n = Physics.RaycastNonAlloc(new Vector3(p.x,Mathf.Max(p.y+600,GroundHeight+600),p.z), Vector3.down, rays, 2000, ~0, QueryTriggerInteraction.Ignore);
            for(int i=0;i<n;i++) if(MapCollider(rays[i].collider) && rays[i].normal.y>.45f) height=Mathf.Max(height,rays[i].point.y);
            return height>float.MinValue;
        }
        /// <summary>
        /// Takes the highest ground under the whole wide footprint so the body clears it. When
        /// every sample misses, GroundHeight keeps its old value and lastSafe stays put.
        /// </summary>
        void ProbeGround()
        {
            float best = float.MinValue;
            Vector3 look = Vector3.ProjectOnPlane(Body.velocity,Vector3.up)*Settings.LookAheadSeconds;
            groundOffsets[0]=Vector3.zero; groundOffsets[1]=look; groundOffsets[2]=transform.right*52.25f;
            groundOffsets[3]=-groundOffsets[2]; groundOffsets[4]=transform.forward*19.25f; groundOffsets[5]=-groundOffsets[4];
            foreach(var o in groundOffsets) { float h; if(TerrainAt(Body.position+o,out h)) best=Mathf.Max(best,h); }
            GroundAvailable = best>float.MinValue;
            if(GroundAvailable) { GroundHeight=best; lastSafe=Body.position; }
        }
        Vector3 AvoidObstacles(Vector3 desired)
        {
            float speed=Vector3.ProjectOnPlane(Body.velocity,Vector3.up).magnitude;
            if(desired.sqrMagnitude<.01f) return desired;
            // Look-ahead is the margin plus the braking distance v²/(2·Braking): at speed 20,
            // Braking 10 and margin 5 it is 25.
            Vector3 dir=desired.normalized; float distance=Settings.ObstacleMargin+speed*speed/(2*Settings.Braking);
            int n=Physics.SphereCastNonAlloc(Body.worldCenterOfMass,Settings.BodyRadius,dir,rays,distance,~0,QueryTriggerInteraction.Ignore);
            float hit=float.MaxValue; RaycastHit first = default(RaycastHit);
            // Only map hits with normal y below .5 count as obstacles, so floors and gentle slopes
            // do not steer the body.
            for(int i=0;i<n;i++) if(MapCollider(rays[i].collider)&&rays[i].normal.y<.5f&&rays[i].distance<hit){hit=rays[i].distance;first=rays[i];}
            if(hit==float.MaxValue) return desired;
            // Hit at 15 with margin 5 and look-ahead 25: urgency (15−2.5)/25 = .5, so half the
            // goal is kept and half of a quarter of MaximumSpeed is added along the wall.
            float urgency=Mathf.Clamp01((hit-Settings.ObstacleMargin*.5f)/Mathf.Max(1,distance));
            Vector3 tangent=Vector3.ProjectOnPlane(dir,first.normal); tangent.y=0;
            // Any obstacle also raises this step's altitude goal to at least 18 above the current
            // height.
            DesiredAltitude=Mathf.Max(DesiredAltitude,Body.position.y+18);
            return desired*urgency + tangent.normalized*(1-urgency)*Settings.MaximumSpeed*.25f;
        }
        void FixedUpdate()
        {
            // Nothing runs before Initialize finishes or once Detach has started.
            if(!ready || detaching) return;
            // The owner's death turns the body into the ragdoll once; later steps return here.
            if(!Alive(Owner)) { if(!dead) ReleaseToPhysics(); return; }
            // Runs before any new force, so it compares what physics produced with last step's
            // prediction.
            BeginKnockbackGuard();
            Body.constraints |= RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            // Tilt beyond half a degree snaps back to upright, keeping only yaw.
            if(Vector3.Angle(Body.rotation*Vector3.up,Vector3.up)>.5f)
                Body.MoveRotation(Quaternion.Euler(0,Body.rotation.eulerAngles.y,0));
            // Native rigs and colliders are forced off again on every step, except placement
            // objects.
            foreach(var rig in nativeRigs) if(rig) { rig.isKinematic=true; rig.useGravity=false; }
            foreach(var col in nativeColliders) if(col && !MothraPlacement.IsNativePlacementObject(col)) col.enabled=false;
            // A target that died or changed team is dropped; scan = 0 makes the refresh below
            // choose again this step.
            if(Target!=null && (!Alive(Target) || Target.Team==Owner.Team))
            {
                Target=null; forceTarget=false; scan=0;
                if(State==FlightState.Attacking) { Change(FlightState.Cruise); cooldown=.3f; }
            }
            var manager = ServiceLocator.GetService<GameStateManager>();
            bool live = manager != null && manager.GameState == GameState.BattleState;
            // Before battle the body stays kinematic and only the placement pose is sampled.
            if(!live && !started) { driver.Sample(FlightState.Placement,0,0,0,GroundHeight,Body.position.y,Settings); return; }
            // The first step in battle starts takeoff automatically from the current height.
            if(!started) { started=true; Body.isKinematic=false; hoverY = Body.position.y; Change(FlightState.Takeoff); }
            float dt=Time.fixedDeltaTime; if(dt<=0) return;
            stateTime+=dt; flightClock+=dt; cooldown=Mathf.Max(0,cooldown-dt); scan-=dt;
            if(scan<=0) { scan=Settings.TargetRefresh; SelectTarget(); ProbeGround(); SyncNativeCache(); }
            DesiredAltitude=GroundHeight+Settings.CruiseAltitude;
            // Aims to put the body centre level with the target, within the min and max band over
            // the ground: ground 0, target y 30 and BodyCenter 6 give 24.
            if(Alive(Target)) DesiredAltitude=Mathf.Clamp(Position(Target).y-Settings.BodyCenter,GroundHeight+Settings.MinimumAltitude,GroundHeight+Settings.MaximumAltitude);
            if(State==FlightState.Takeoff)
            {
                // SmoothStep over 7.2 s blends the altitude goal from hoverY to the cruise or
                // target height, after which the state becomes Combat or Cruise.
                float p=Mathf.SmoothStep(0,1,Mathf.Clamp01(stateTime/7.2f));
                DesiredAltitude=Mathf.Lerp(hoverY,DesiredAltitude,p);
                if(stateTime>=7.2f) Change(Alive(Target)?FlightState.Combat:FlightState.Cruise);
            }
            if(landingRequested)
            {
                // Landing is cancelled when no ground was found.
                if(!GroundAvailable) { landingRequested=false; Change(FlightState.Hover); }
                else if(State==FlightState.Grounded) DesiredAltitude=GroundHeight+.04f;
                else
                {
                    // Descends on the same 7.2 s curve to 4 cm above ground, and switches to
                    // Grounded only when within .12 of the ground and moving vertically slower
                    // than .25.
                    DesiredAltitude=Mathf.Lerp(hoverY, GroundHeight+0.04f, Mathf.SmoothStep(0,1,Mathf.Clamp01(stateTime/7.2f)));
                    if(stateTime>=7.2f && Mathf.Abs(Body.position.y-GroundHeight)<.12f && Mathf.Abs(Body.velocity.y)<.25f) Change(FlightState.Grounded);
                }
            }
            // Outside takeoff, landing and attacks, the state follows whether a living target
            // exists on every step.
            if(!landingRequested && State!=FlightState.Takeoff && State!=FlightState.Attacking) Change(Alive(Target)?FlightState.Combat:FlightState.Cruise);
            Vector3 goal = Vector3.zero;
            Vector3 toTarget = Alive(Target) ? Position(Target)-Body.worldCenterOfMass : Vector3.zero; toTarget.y=0;
            float horizontalDistance=toTarget.magnitude;
            // Approach stops at 55% of attack range.
            float hold=Settings.AttackRange*.55f;
            if(Alive(Target) && !HoldPosition && State != FlightState.Grounded && State!=FlightState.Landing)
            {
                // The speed from which Braking can still stop at the hold distance: Braking 8 with
                // 25 left gives √400 = 20, capped at MaximumSpeed.
                float approachSpeed=Mathf.Min(Settings.MaximumSpeed,Mathf.Sqrt(2*Settings.Braking*Mathf.Max(0,horizontalDistance-hold)));
                // Scaled by facing: head-on keeps full speed, and a dot product of −.2 or less
                // gives zero, so the body turns before it closes in.
                approachSpeed*=Mathf.Clamp01((Vector3.Dot(transform.forward,toTarget.normalized)+.2f)/1.2f);
                goal=toTarget.normalized*approachSpeed;
            }
            // During an attack it only creeps at 15% of the approach speed.
            if(State==FlightState.Attacking) goal*=.15f;
            // With no ground found it heads back toward lastSafe at up to 10 when more than 10
            // away, and never descends.
            if(!GroundAvailable) { Vector3 back=lastSafe-Body.position; back.y=0; if(back.magnitude>10) goal=back.normalized*Mathf.Min(10,Settings.MaximumSpeed); DesiredAltitude=Mathf.Max(DesiredAltitude,Body.position.y); }
            // An Order does not steer during takeoff or while landing.
            bool controlled = Order.Active && State != FlightState.Takeoff && !landingRequested;
            float response = controlled ? Order.Acceleration : Settings.Acceleration;
            float climb = controlled ? Order.ClimbSpeed : Settings.ClimbSpeed;
            if(controlled)
            {
                goal=Order.Velocity; goal.y=0; toTarget=Order.Facing; toTarget.y=0;
                DesiredAltitude=Mathf.Clamp(Order.Altitude,GroundHeight+Order.FloorMargin,GroundHeight+Settings.MaximumAltitude);
            }
            // Repeated after the order override so that the return to lastSafe wins over an Order
            // as well; within 10 of it the goal is zero.
            if(!GroundAvailable) { Vector3 back=lastSafe-Body.position; back.y=0; goal = back.magnitude>10 ? back.normalized*Mathf.Min(10,Settings.MaximumSpeed) : Vector3.zero; DesiredAltitude=Mathf.Max(DesiredAltitude,Body.position.y); }

            // Direct force guidance. Do not set Rigidbody.velocity to a drag-free
            // vector: that silently noclips Mothra through slopes, walls and ramps.
            if(controlled && Order.DirectVelocity)
            {
                Vector3 v = Order.Velocity;
                float floor = GroundHeight + Order.FloorMargin;
                // If a 0.1 s descent would reach the floor margin, the vertical command becomes an
                // upward speed of four times the remaining gap.
                if(Body.position.y + Mathf.Min(0,v.y)*.1f < floor) v.y=Mathf.Max(0,(floor-Body.position.y)*4);
                CommandVelocity=Vector3.MoveTowards(CommandVelocity,v,response*dt);
                // Velocity error over a .16 s response, limited to the order's acceleration.
                Vector3 force=Vector3.ClampMagnitude((CommandVelocity-Body.velocity)/.16f,response);
                // Applied force includes compensation for the constant native gravity logic.
                Body.AddForce(force-Physics.gravity,ForceMode.Acceleration);
                // Records the velocity this force should produce, so the next step's guard can
                // spot knockback.
                PredictKnockbackStep(force,dt);
            }
            else
            {
            goal=AvoidObstacles(goal);
            Vector3 horizontal=Vector3.ProjectOnPlane(CommandVelocity,Vector3.up);
            // Brakes at the larger of Braking and the response when the goal is slower than the
            // current command.
            horizontal=Vector3.MoveTowards(horizontal,goal,(goal.magnitude<horizontal.magnitude?Mathf.Max(Settings.Braking,response):response)*dt);
            // Climb command is 1.1 × altitude error, capped at the climb speed: an error of 10
            // with a climb of 5 gives 5.
            float vertical=Mathf.Clamp((DesiredAltitude-Body.position.y)*1.1f,-climb,climb);
            vertical=Mathf.MoveTowards(CommandVelocity.y,vertical,Mathf.Max(Settings.VerticalAcceleration,response)*dt);
            CommandVelocity=new Vector3(horizontal.x,vertical,horizontal.z);
            // Velocity error over ResponseTime; its horizontal part is capped at response +
            // Braking.
            Vector3 accel=(CommandVelocity-Body.velocity)/Settings.ResponseTime;
            Vector3 h=Vector3.ClampMagnitude(Vector3.ProjectOnPlane(accel,Vector3.up),response+Settings.Braking);
            float maxVertical=Mathf.Max(Settings.VerticalAcceleration,response);
            // Under an Order, vertical uses a spring on altitude error damped by vertical speed
            // instead of the command error.
            float verticalAccel = controlled ? Mathf.Clamp((DesiredAltitude-Body.position.y)*3.5f-Body.velocity.y*3.8f,-maxVertical,maxVertical) : Mathf.Clamp(accel.y,-maxVertical,maxVertical);
            accel=new Vector3(h.x,verticalAccel,h.z);
            // Gravity is subtracted because useGravity stays on, so the net acceleration equals
            // accel.
            Body.AddForce(accel-Physics.gravity,ForceMode.Acceleration);
            PredictKnockbackStep(accel,dt);
            }
            float yawRate=0;
            float turnLimit=controlled?Order.TurnSpeed:Settings.TurnSpeed;
            if(toTarget.sqrMagnitude>.1f)
            {
                float delta=Vector3.SignedAngle(transform.forward,toTarget,Vector3.up);
                // Desired yaw rate is 1.5 × the heading error in degrees per second, capped by the
                // turn limit.
                yawRate=Mathf.Clamp(delta*1.5f,-turnLimit,turnLimit);
            }
            float nextYaw=Mathf.MoveTowards(Body.angularVelocity.y,yawRate*Mathf.Deg2Rad,Settings.TurnAcceleration*Mathf.Deg2Rad*dt);
            // The torque equals the angular acceleration needed to reach nextYaw within this step;
            // predictedYaw feeds the guard.
            Body.AddTorque(Vector3.up*((nextYaw-Body.angularVelocity.y)/dt),ForceMode.Acceleration);
            predictedYaw=nextYaw;
            // Auto attack needs a living target in range, within 25° of facing (the Order facing
            // when controlled), no cooldown, and no takeoff or landing.
            if(Settings.AutoAttack && !landingRequested && State!=FlightState.Takeoff && State!=FlightState.Attacking && cooldown<=0 && Alive(Target) && Vector3.Distance(Body.worldCenterOfMass,Position(Target))<=Settings.AttackRange && Vector3.Angle(transform.forward,toTarget)<25)
            {
                Change(FlightState.Attacking); impactSent=false; AttackCount++; RaiseAttack(AttackStarted);
            }
            // The impact window opens once, 1.3 s into the attack. At AttackDuration the cooldown
            // starts and the state returns to Combat or Cruise.
            if(State==FlightState.Attacking) { if(!impactSent && stateTime>=1.3f) { impactSent=true; ImpactCount++; RaiseAttack(AttackWindowOpened); } if(stateTime>=Settings.AttackDuration) { cooldown=Settings.AttackCooldown; Change(Alive(Target)?FlightState.Combat:FlightState.Cruise); } }
            // flightClock already gained dt above, so adding dt·(rate − 1) makes it advance
            // dt·AnimationRate.
            if(controlled) flightClock+=dt*(Order.AnimationRate-1);
            driver.Sample(State,stateTime,flightClock,Body.angularVelocity.y,GroundHeight,Body.position.y,Settings);
            if(controlled)
            {
                Transform body=driver.Bones["Body"]; var rest=body.localRotation; float pitch=Order.Pitch;
                body.localRotation=rest*Quaternion.Euler(pitch,0,0);
                // If the pitched mouth dips within .4 of the ground, five halving steps find the
                // largest share of the pitch that keeps it clear, to 1/32; the last clear share is
                // used, possibly zero.
                if(mouthAnchor!=null && mouthAnchor.position.y<GroundHeight+.4f)
                {
                    float low=0,high=1;
                    for(int i=0;i<5;i++) { float mid=(low+high)*.5f; body.localRotation=rest*Quaternion.Euler(pitch*mid,0,0); if(mouthAnchor.position.y<GroundHeight+.4f) high=mid; else low=mid; }
                    body.localRotation=rest*Quaternion.Euler(pitch*low,0,0);
                }
            }
            // Runs after sampling and pitching but before the native sync, so bone edits made here
            // reach the unit data.
            if(Order.AfterPose!=null) Order.AfterPose();
            SyncNativePose();
        }
        AirAttackEvent AttackEvent()
        {
            // Snapshot of the head and both front tarsus bones at the moment of raising.
            return new AirAttackEvent{Attacker=Owner,Target=Target,Sequence=AttackCount,Time=Time.time,
                Origin=driver.Bones["Head"].position,
                LeftClaw=driver.Bones["Leg.L.1.Tarsus05"].position,RightClaw=driver.Bones["Leg.R.1.Tarsus05"].position};
        }
        public Unit[] CollectClawContacts(float radius=2f)
        {
            // The set counts a unit once even when several of its colliders, or both claws, touch
            // it.
            var found=new HashSet<Unit>();
            foreach(string n in new[]{"Leg.L.1.Tarsus05","Leg.R.1.Tarsus05"})
                foreach(Collider c in Physics.OverlapSphere(driver.Bones[n].position,radius,~0,QueryTriggerInteraction.Ignore))
                {
                    Unit u=c.GetComponentInParent<Unit>();
                    if(Alive(u)&&u!=Owner&&u.Team!=Owner.Team) found.Add(u);
                }
            return found.ToArray();
        }
        void LateUpdate()
        {
            // Native renderers are hidden again each frame; after death the animated bones follow
            // the ragdoll.
            if(ready) foreach(var renderer in nativeRenderers) if(renderer) renderer.enabled=false;
            if(dead) SyncCorpse();
        }
        /// <summary>
        /// Disabling a living controller lets the body fall freely with no rotation limits.
        /// </summary>
        void OnDisable() { if(ready && !dead && Body) { Body.useGravity=true; Body.constraints=RigidbodyConstraints.None; } }
        void OnDestroy()
        {
            // Detach has already restored, and a dead owner keeps the ragdoll, so only a living,
            // non-detaching owner is restored here.
            if(ready && !detaching && Owner != null && Alive(Owner)) RestoreNative();
            if(Visual) Destroy(Visual);
        }
        void InitializeHitVolumes()
        {
            // A relay goes on the body itself only when no Damagable is found on it or above it.
            if(Body.GetComponentInParent<Damagable>()==null)
                Body.gameObject.AddComponent<MothraDamageRelay>().Owner=Owner;
            foreach(var entry in MothraAssets.BoneBounds)
            {
                string n=entry.Key;
                // Hit boxes go only on the head, thorax, wings, abdomen segments ending 01, 04 or
                // 07, and leg femurs and tibias.
                bool hit=n=="Head" || n=="Thorax" || n.StartsWith("Wing.") ||
                    (n.StartsWith("Abdomen.") && (n.EndsWith("01") || n.EndsWith("04") || n.EndsWith("07"))) ||
                    (n.StartsWith("Leg.") && (n.EndsWith(".Femur") || n.EndsWith(".Tibia")));
                if(!hit) continue;
                Transform bone=Bone(n); if(bone==null) continue;
                var shape=new GameObject("Mothra animated hit volume "+n);
                shape.layer=nativeLayer; shape.transform.SetParent(transform,false);
                var box=shape.AddComponent<BoxCollider>();
                shape.AddComponent<MothraDamageRelay>().Owner=Owner;
                var proxy=shape.AddComponent<TeamHolder>(); proxy.getRootTeamOnAwake=false; proxy.team=Owner.Team;
                proxy.spawner=gameObject; proxy.target=Body; proxy.setTeamcolors=false;
                ownShapes.Add(box); liveShapes.Add(new LiveShape{Bone=bone,Shape=shape.transform,Box=box,Bounds=entry.Value});
            }
            SyncLiveHitVolumes();
            // Republished so the holder and the damage volume registry see both the fixed and the
            // animated boxes.
            PublishNative(new[] { Body }, ownShapes.ToArray());
            KaijuDamageVolumes.Register(Owner,Body,ownShapes);
        }
        void SyncLiveHitVolumes()
        {
            if(dead) return;
            foreach(var entry in liveShapes)
            {
                if(entry.Shape==null || entry.Bone==null) continue;
                // Placed at the bounds centre in bone space with the bone's rotation, so the box
                // centre stays at zero.
                entry.Shape.SetPositionAndRotation(entry.Bone.TransformPoint(entry.Bounds.center),entry.Bone.rotation);
                Vector3 own=entry.Shape.lossyScale,source=entry.Bone.lossyScale;
                // Ratio of bone scale to shape scale turns bone-local bounds into shape-local
                // size: bone scale .5, shape scale 1 and bounds 2 give 2×.5×.94 = .94.
                Vector3 multiplier=new Vector3(Mathf.Abs(source.x/own.x),Mathf.Abs(source.y/own.y),Mathf.Abs(source.z/own.z));
                entry.Box.center=Vector3.zero;
                // Kept at least .12 world units on each axis.
                entry.Box.size=Vector3.Max(Vector3.Scale(entry.Bounds.size,multiplier)*.94f,new Vector3(.12f/own.x,.12f/own.y,.12f/own.z));
            }
        }
        float solidUntil;
        float predictedAt;
        float predictedYaw;
        public int ResistedProjectiles {get;private set;}
        MothraCombat guardCombat;
        Vector3 queuedImpulse;
        Vector3 predictedVelocity;
        bool hasPrediction;
        FlightState predictedState;
        MothraSkill predictedSkill;
        /// <summary>
        /// Looked up once and cached; None when no MothraCombat is present.
        /// </summary>
        MothraSkill GuardSkill()
        {
            if (guardCombat == null) guardCombat = GetComponent<MothraCombat>();
            return guardCombat != null ? guardCombat.Skill : MothraSkill.None;
        }
        /// <summary>
        /// Opens a .45 s window in which the guard corrects every residual, however small.
        /// </summary>
        public void NotifyIncomingImpulse() { guardUntil=Time.time+.45f; }
        internal void ResistProjectile(ProjectileHit projectile,Vector3 point,float multiplier)
        {
            ResistedProjectiles++; NotifyIncomingImpulse();
            if(Body==null||Body.isKinematic) return;
            // Impulses are summed per fixed step so that all hits in one step together change
            // velocity by at most 2.
            if(impulseStep!=Time.fixedTime) { impulseStep=Time.fixedTime; queuedImpulse=Vector3.zero; }
            float mass=Mathf.Max(.01f,Body.mass), cap=Mathf.Max(1,projectile.lowMassCap);
            // Mass 1000 with a cap of 500 gives size 1 and low 1; a force of 3000 then changes
            // velocity by 3000 × .1 / 1000 = .3.
            float size=Mathf.Clamp(mass/2.0f,.2f,1), low=Mathf.Clamp01(mass/cap);
            float delta=projectile.force*multiplier*(1-KnockbackResistance)*size*low/mass;
            if(float.IsNaN(delta)||float.IsInfinity(delta)) return;
            Vector3 next=Vector3.ClampMagnitude(
                queuedImpulse + projectile.transform.forward * delta,
                2f);
            Vector3 add=next-queuedImpulse; queuedImpulse=next;
            // Only the increment over what this step has already applied is added, scaled by mass
            // so it acts as a velocity change.
            if(add.sqrMagnitude>1e-8f) Body.AddForceAtPosition(add*mass,point,ForceMode.Impulse);
        }
        void BeginKnockbackGuard()
        {
            if(Body==null||Body.isKinematic||!hasPrediction) return;
            // A prediction counts only if it was made within 1.75 steps, in the same state and
            // skill, and with no solid contact in the last .04 s, so ground and wall pushes are
            // not undone.
            if(Time.fixedTime-predictedAt>Time.fixedDeltaTime*1.75f||State!=predictedState||GuardSkill()!=predictedSkill||Time.fixedTime<=solidUntil) { hasPrediction=false; return; }
            Vector3 residual=Body.velocity-predictedVelocity;
            float yawResidual=Body.angularVelocity.y-predictedYaw;
            // Corrects inside the incoming window, or when the residual reaches 8 m/s (64 squared)
            // or the yaw residual .75 rad/s.
            if(Time.time<=guardUntil||residual.sqrMagnitude>=64||Mathf.Abs(yawResidual)>=.75f)
            {
                // Keeps the predicted velocity plus 10% of the residual capped at 2, and for yaw
                // 10% capped at ±.12.
                Body.velocity=predictedVelocity+Vector3.ClampMagnitude(residual*(1-KnockbackResistance),2f);
                Vector3 angular=Body.angularVelocity; angular.y=predictedYaw+Mathf.Clamp(yawResidual*(1-KnockbackResistance),-.12f,.12f); Body.angularVelocity=angular;
            }
        }
        void PredictKnockbackStep(Vector3 acceleration,float dt)
        {
            // Forces are applied as a − g; with gravity on, physics adds g back, so the prediction
            // is just a·dt, and with gravity off it is (a − g)·dt.
            predictedVelocity=Body.velocity+(acceleration-(Body.useGravity?Vector3.zero:Physics.gravity))*dt;
            predictedAt=Time.fixedTime; predictedState=State; predictedSkill=GuardSkill(); hasPrediction=true;
        }
        void SolidContact(Collision collision)
        {
            Collider other=collision.collider;
            if(other!=null&&other.attachedRigidbody==Body&&collision.contactCount>0)
            { ContactPoint contact=collision.GetContact(0); other=contact.thisCollider.attachedRigidbody==Body?contact.otherCollider:contact.thisCollider; }
            // Projectile contacts do not count as solid, so projectile hits stay under the guard.
            if(other!=null&&other.GetComponentInParent<ProjectileHit>()==null) { solidUntil=Time.fixedTime+.04f; hasPrediction=false; }
        }
        void OnCollisionEnter(Collision collision) { SolidContact(collision); }
        void OnCollisionStay(Collision collision) { SolidContact(collision); }

        #region Complete native-system substitution
        Rigidbody[] nativeRigs;
        Collider[] nativeColliders;
        Renderer[] nativeRenderers;
        MonoBehaviour[] nativeBehaviours;
        bool[] nativeEnabled, colliderEnabled, rendererEnabled, rigKinematic, rigGravity;
        Vector3[] rigLocalPos;
        Quaternion[] rigLocalRot;
        float nativeMass;
        int nativeLayer;
        Rigidbody oldMain;
        RigidbodyHolder holder;
        bool oldFall, oldCanFall;
        /// <summary>
        /// Each saved array lines up by index with the native array it was read from; RestoreNative
        /// depends on that order.
        /// </summary>
        void CaptureNative()
        {
            oldMain=Owner.data.mainRig; oldFall=Owner.data.takeFallDamage; oldCanFall=Owner.data.canFall;
            nativeRigs=Owner.GetComponentsInChildren<Rigidbody>(true);
            nativeColliders=Owner.GetComponentsInChildren<Collider>(true);
            nativeRenderers=Owner.GetComponentsInChildren<Renderer>(true);
            nativeBehaviours=Owner.GetComponentsInChildren<MonoBehaviour>(true);
            // Total native mass, at least 1; it becomes the flying body's mass.
            nativeMass=Mathf.Max(1,nativeRigs.Sum(b=>b.mass));
            // Layer of the first solid collider with a rigidbody that is not on layers 23 or 24,
            // or 9 when there is none.
            nativeLayer=nativeColliders.Where(c=>!c.isTrigger && c.attachedRigidbody!=null && c.gameObject.layer!=23 && c.gameObject.layer!=24).Select(c=>c.gameObject.layer).DefaultIfEmpty(9).First();
            nativeEnabled=nativeBehaviours.Select(b=>b.enabled).ToArray();
            colliderEnabled=nativeColliders.Select(b=>b.enabled).ToArray();
            rendererEnabled=nativeRenderers.Select(b=>b.enabled).ToArray();
            rigKinematic=nativeRigs.Select(b=>b.isKinematic).ToArray();
            rigGravity=nativeRigs.Select(b=>b.useGravity).ToArray();
            rigLocalPos=nativeRigs.Select(b=>b.transform.localPosition).ToArray();
            rigLocalRot=nativeRigs.Select(b=>b.transform.localRotation).ToArray();
            // Keeps Unit, health, data, team, UnitAPI and the GameObjectEntity type running; every
            // other behaviour is disabled and taken out of the batch service, and a missing batch
            // entry is ignored.
            foreach(var behaviour in nativeBehaviours) if(behaviour!=this && !(behaviour is Unit) && !(behaviour is HealthHandler) && !(behaviour is DataHandler) && !(behaviour is TeamHolder) && !(behaviour is global::Landfall.TABS.AI.UnitAPI) && behaviour.GetType().FullName != "Unity.Entities.GameObjectEntity")
            {
                behaviour.enabled=false;
                var batched=behaviour as BatchedMonobehaviour;
                if(batched!=null) try { ServiceLocator.GetService<MonoBatchService>().RemoveBatchedBehaviour(batched); }
                catch(System.Collections.Generic.KeyNotFoundException) {}
            }
            foreach(var rig in nativeRigs) { rig.isKinematic=true; rig.useGravity=false; }
            foreach(var col in nativeColliders) if(!MothraPlacement.IsNativePlacementObject(col)) col.enabled=false;
            foreach(var rend in nativeRenderers) rend.enabled=false;
            holder=Owner.GetComponentInChildren<RigidbodyHolder>(true);
            // Saves each named field that exists on the holder; missing names are skipped.
            if(holder!=null) foreach(string n in new[]{"allRigs","allColliders","allPhysicMats","allDrags","defaultDrags"}) { var f=typeof(RigidbodyHolder).GetField(n,Fields); if(f!=null) holderFields[f]=f.GetValue(holder); }
            if(Owner.api != null) Owner.api.SetActive(false);
        }
        void PublishNative(Rigidbody[] bodies,Collider[] shapes)
        {
            if(holder==null) return;
            var drags=bodies.Select(r=>new Vector2(r.drag,r.angularDrag)).ToArray();
            // Replaces the holder's lists: per-collider physic materials, and drags as (drag,
            // angularDrag) pairs.
            foreach(var pair in new Dictionary<string,object>{{"allRigs",bodies},{"allColliders",shapes},{"allPhysicMats",shapes.Select(c=>c.sharedMaterial).ToArray()},{"allDrags",drags}})
            { var f=typeof(RigidbodyHolder).GetField(pair.Key,Fields); if(f!=null) f.SetValue(holder,pair.Value); }
            holder.defaultDrags=drags;
        }
        Rigidbody exportedMain;
        void SyncNativeCache()
        {
            // Keep the team system's cached MainRig identical to UnitData.mainRig.
            if(exportedMain==Owner.data.mainRig) return;
            var ts=typeof(Unit).GetField("m_teamSystem",Fields);
            var system=ts==null?null:ts.GetValue(Owner); if(system==null) return;
            var units=system.GetType().GetField("Units",Fields); var dict=units==null?null:units.GetValue(system) as System.Collections.IDictionary;
            if(dict==null) return;
            foreach(System.Collections.DictionaryEntry entry in dict)
            {
                object info=entry.Value; var type=info.GetType();
                var dataField=type.GetField("UnitData"); var rigField=type.GetField("MainRig");
                if(dataField==null||rigField==null||!ReferenceEquals(dataField.GetValue(info),Owner.data)) continue;
                // The entry is written back into the dictionary, and the loop breaks because the
                // dictionary was changed during enumeration.
                rigField.SetValue(info,Owner.data.mainRig); dict[entry.Key]=info; exportedMain=Owner.data.mainRig; break;
            }
        }
        void SyncNativePose()
        {
            foreach(var rend in nativeRenderers) if(rend) rend.enabled=false;
            // Native hip, torso, head and hands copy the animated bone poses, so code reading
            // those transforms sees this pose.
            Map(Owner.data.hip!=null?Owner.data.hip.transform:null,"Thorax");
            Map(Owner.data.torso,"Thorax"); Map(Owner.data.head,"Head");
            Map(Owner.data.leftHand,"Leg.L.1.Tarsus05"); Map(Owner.data.rightHand,"Leg.R.1.Tarsus05");
            Owner.data.currentVelocity=Body.velocity; Owner.data.centerOfMass=Body.worldCenterOfMass;
            Owner.data.centerOfMassWithoutY=Vector3.ProjectOnPlane(Body.worldCenterOfMass,Vector3.up);
            Owner.data.groundPosition=new Vector3(Body.position.x,GroundHeight,Body.position.z);
            Owner.data.groundMapPosition=Owner.data.groundPosition;
            // Input points forward while flying, and zero on the ground or during placement.
            if(Owner.data.input!=null) Owner.data.input.inputDirection=State==FlightState.Grounded||State==FlightState.Placement ? Vector3.zero : Vector3.forward;
            Owner.data.targetData=Alive(Target)?Target.data:null; Owner.data.targetMainRig=Alive(Target)?Target.data.mainRig:null;
            if(predictedField!=null) predictedField.SetValue(Owner,false);
            SyncLiveHitVolumes();
        }
        void Map(Transform t,string name)
        {
            if(t==null||t==transform) return;
            Transform source=driver.Bones[name]; Rigidbody rb=t.GetComponent<Rigidbody>();
            // Rigidbodies are moved through position and rotation, other transforms directly; the
            // controller's own transform is never moved.
            if(rb!=null) { rb.position=source.position; rb.rotation=source.rotation; }
            else t.SetPositionAndRotation(source.position,source.rotation);
        }
        /// <summary>
        /// The detaching flag stops FixedUpdate and keeps OnDestroy from restoring a second time.
        /// </summary>
        public void Detach() { if(dead) return; detaching=true; RestoreNative(); Destroy(this); }
        void RestoreNative()
        {
            if(Owner==null||Owner.data==null) return;
            // Made kinematic first so the saved local pose is set without physics acting, then the
            // original kinematic and gravity flags come back.
            for(int i=0;i<nativeRigs.Length;i++) if(nativeRigs[i]) { var r=nativeRigs[i]; r.isKinematic=true; r.transform.localPosition=rigLocalPos[i]; r.transform.localRotation=rigLocalRot[i]; r.isKinematic=rigKinematic[i]; r.useGravity=rigGravity[i]; }
            for(int i=0;i<nativeColliders.Length;i++) if(nativeColliders[i]) nativeColliders[i].enabled=colliderEnabled[i];
            for(int i=0;i<nativeRenderers.Length;i++) if(nativeRenderers[i]) nativeRenderers[i].enabled=rendererEnabled[i];
            for(int i=0;i<nativeBehaviours.Length;i++) if(nativeBehaviours[i] && nativeBehaviours[i]!=this) nativeBehaviours[i].enabled=nativeEnabled[i];
            Owner.data.mainRig=oldMain; Owner.data.takeFallDamage=oldFall; Owner.data.canFall=oldCanFall;
            if(holder!=null) foreach(var pair in holderFields) pair.Key.SetValue(holder,pair.Value);
            exportedMain=null; SyncNativeCache();
            if(Owner.data.input!=null) Owner.data.input.inputDirection=Vector3.zero;
            if(Owner.api != null) Owner.api.SetActive(true);
            // Removes every box this controller created and its body; the visual is destroyed in
            // OnDestroy.
            foreach(var c in ownShapes) if(c) Destroy(c.gameObject);
            if(Body) Destroy(Body);
        }
        #endregion

        #region Native corpse
        /// <summary>
        /// Maps each animated bone to its ragdoll body.
        /// </summary>
        readonly Dictionary<Transform,Rigidbody> corpse=new Dictionary<Transform,Rigidbody>();
        readonly List<ConfigurableJoint> corpseJoints=new List<ConfigurableJoint>();
        GameObject corpseRoot;
        public Rigidbody[] CorpseBodies { get { return corpse.Values.ToArray(); } }
        public int CorpseJointCount { get { return corpseJoints.Count; } }
        static int Depth(Transform t) { int d=0; while(t.parent!=null){d++;t=t.parent;} return d; }
        /// <summary>
        /// Ragdoll bodies cover all abdomen segments and also the leg coxae, unlike the hit
        /// volumes.
        /// </summary>
        static bool CorpseBone(string n) { return n=="Thorax"||n=="Head"||n.StartsWith("Abdomen.")||n.StartsWith("Wing.")||(n.StartsWith("Leg.")&&(n.EndsWith(".Femur")||n.EndsWith(".Tibia")||n.EndsWith(".Coxa"))); }
        /// <summary>
        /// Mass weights: nativeMass 1000 over a total weight of 40 gives the thorax 20/40 = 500.
        /// </summary>
        static float PartMass(string n) { return n=="Thorax"?20:n=="Head"?5:n.StartsWith("Abdomen")?2:1; }
        void ReleaseToPhysics()
        {
            dead=true; Change(FlightState.Dead); CommandVelocity=Vector3.zero;
            // Velocities are read before the body is frozen, so the ragdoll inherits the motion.
            Vector3 lv=Body.velocity,av=Body.angularVelocity;
            Body.detectCollisions=false; Body.isKinematic=true; Body.useGravity=false;
            Body.constraints=RigidbodyConstraints.None;
            foreach(var c in ownShapes) c.enabled=false;
            corpseRoot=new GameObject("Mothra native physical corpse");
            corpseRoot.transform.SetParent(transform,false);
            // The root cancels the owner's scale and rotation so bones can be placed in world
            // space.
            var scale=transform.lossyScale; corpseRoot.transform.localScale=new Vector3(1/scale.x,1/scale.y,1/scale.z);
            corpseRoot.transform.rotation=Quaternion.identity;
            // Bodies are made root-first, and only for bones that have stored bounds.
            var bones=driver.Bones.Values.Where(t=>CorpseBone(t.name)&&MothraAssets.BoneBounds.ContainsKey(t.name)).OrderBy(Depth).ToArray();
            float mass=bones.Sum(t=>PartMass(t.name));
            foreach(var t in bones)
            {
                var go=new GameObject(t.name); go.layer=nativeLayer; go.transform.SetParent(corpseRoot.transform,false); go.transform.SetPositionAndRotation(t.position,t.rotation);
                var rb=go.AddComponent<Rigidbody>(); rb.mass=nativeMass*PartMass(t.name)/mass; rb.useGravity=true; rb.constraints=RigidbodyConstraints.None;
                rb.drag=.10f; rb.angularDrag=1.5f; rb.interpolation=RigidbodyInterpolation.Interpolate; rb.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative;
                rb.solverIterations=16; rb.solverVelocityIterations=6; rb.maxAngularVelocity=3; rb.maxDepenetrationVelocity=2;
                corpse.Add(t,rb);
            }
            var shapes=new List<Collider>();
            foreach(var e in MothraAssets.BoneBounds)
            {
                Transform t;
                if(!driver.Bones.TryGetValue(e.Key,out t)) continue;
                // Each bounds box goes on the nearest ancestor bone that has a body, so bones
                // without a body still add shape.
                var p=t; while(p!=null&&!corpse.ContainsKey(p)) p=p.parent;
                if(p==null) continue;
                var child=new GameObject("Corpse shape "+e.Key); child.layer=nativeLayer;
                child.transform.SetParent(corpse[p].transform,false);
                child.transform.SetPositionAndRotation(t.position,t.rotation);
                // Boxes are shrunk to 96%, but at least .08 on each axis.
                var col=child.AddComponent<BoxCollider>(); col.center=Vector3.Scale(e.Value.center,t.lossyScale); col.size=Vector3.Max(Vector3.Scale(e.Value.size,t.lossyScale)*.96f,Vector3.one*.08f);
                shapes.Add(col);
            }
            // Ragdoll shapes never collide with each other, so touching parts do not push apart.
            for(int i=0;i<shapes.Count;i++) for(int j=i+1;j<shapes.Count;j++) Physics.IgnoreCollision(shapes[i],shapes[j],true);
            foreach(var child in bones)
            {
                // Each body is jointed to its nearest ancestor body; the topmost one gets no
                // joint.
                var parent=child.parent; while(parent!=null&&!corpse.ContainsKey(parent)) parent=parent.parent;
                if(parent==null) continue;
                var j=corpse[child].gameObject.AddComponent<ConfigurableJoint>(); j.connectedBody=corpse[parent];
                j.autoConfigureConnectedAnchor=false; j.anchor=Vector3.zero; j.connectedAnchor=j.connectedBody.transform.InverseTransformPoint(child.position);
                j.xMotion=j.yMotion=j.zMotion=ConfigurableJointMotion.Locked; j.angularXMotion=j.angularYMotion=j.angularZMotion=ConfigurableJointMotion.Limited;
                // Linear motion is locked at the child's position; angular limits are 35° for
                // wings, 18° for abdomen segments and 45° elsewhere.
                float limit=child.name.StartsWith("Wing")?35:child.name.StartsWith("Abdomen")?18:45;
                j.lowAngularXLimit=new SoftJointLimit{limit=-limit}; j.highAngularXLimit=new SoftJointLimit{limit=limit}; j.angularYLimit=new SoftJointLimit{limit=limit}; j.angularZLimit=new SoftJointLimit{limit=limit};
                j.projectionMode=JointProjectionMode.PositionAndRotation; j.projectionDistance=.0825f; j.projectionAngle=8; j.enableCollision=false;
                corpseJoints.Add(j);
            }
            // Thorax must have a body here; it becomes mainRig and lets the unit fall and take
            // fall damage as before.
            var root=corpse[driver.Bones["Thorax"]];
            Owner.data.mainRig=root; Owner.data.canFall=true; Owner.data.takeFallDamage=oldFall;
            PublishNative(corpse.Values.ToArray(),shapes.ToArray());
            exportedMain=null; SyncNativeCache();
            // Each part gets the rigid velocity v + ω × r about the thorax, so the wreck keeps the
            // spin it had.
            foreach(var rb in corpse.Values) { rb.velocity=lv+Vector3.Cross(av,rb.worldCenterOfMass-root.worldCenterOfMass); rb.angularVelocity=av; }
        }
        /// <summary>
        /// Parents are set first, because moving a parent bone also moves its children.
        /// </summary>
        void SyncCorpse() { foreach(var pair in corpse.OrderBy(p=>Depth(p.Key))) if(pair.Key && pair.Value) pair.Key.SetPositionAndRotation(pair.Value.position,pair.Value.rotation); }
        #endregion
    }
}
