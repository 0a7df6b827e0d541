/*
 * Moves a rigidbody-driven creature between ground and air states and animates it from the same
 * per-step data. Attach builds everything in one place: the motor, rigidbody, capsule and
 * animation player. FixedUpdate does nothing until Attach sets the ready flag. The request methods
 * and Die change State. Each FixedUpdate then probes terrain on a timer and picks a desired speed,
 * altitude and aim from the state, the flight order and any target. It applies terrain avoidance,
 * turns the errors into yaw torque and a force that cancels gravity, and passes the result to the
 * player's posture and Tick. After the pose it raises AfterPose, and StateChanged and AttackWindow
 * report transitions and attack contact.
 */
using System;
using ShowaRodan1956.Rigging;
using UnityEngine;

namespace ShowaRodan1956.Motion
{
    [DisallowMultipleComponent]
    public sealed class RodanFlightMotor:MonoBehaviour
    {
        public Rigidbody Body{get;private set;}
        public RodanAnimationPlayer Player{get;private set;}
        public RodanFlightSettings Settings{get;private set;}
        public RodanState State{get;private set;}
        public event Action AfterPose;
        public RodanAttackKind AttackKind{get;private set;}
        public float GroundHeight{get;private set;}
        public float Age{get;private set;}
        /// <summary>
        /// Counts only horizontal velocity, so a velocity of (3, 9, 4) gives 5 and climbing or
        /// sinking never changes it.
        /// </summary>
        public float Speed=>Body==null?0:Vector3.ProjectOnPlane(Body.velocity,Vector3.up).magnitude;
        public float Bank{get;private set;}
        public float YawRate{get;private set;}
        /// <summary>
        /// Raised by one for each accepted attack and copied into the AttackWindow payload, so
        /// listeners can tell successive attacks apart.
        /// </summary>
        public int AttackSequence{get;private set;}
        public event Action<RodanAttackWindow> AttackWindow;
        public event Action<RodanState> StateChanged;
        /// <summary>
        /// Throws if a motor is already on the root, or if the root's world scale is not positive
        /// and uniform. An existing Rigidbody is reused and reconfigured rather than replaced.
        /// </summary>
        public static RodanFlightMotor Attach(GameObject root,RodanLoadedRig rig,RodanMotionBank bank,RodanFlightSettings settings=null)
        {
            if(root.GetComponent<RodanFlightMotor>()!=null)throw new InvalidOperationException("Rodan motor already attached");
            // A null settings object is replaced by defaults, and Validate runs on whichever
            // object is used.
            settings=settings??new RodanFlightSettings();settings.Validate();
            var motor=root.AddComponent<RodanFlightMotor>();motor.Settings=settings;
            motor.Body=root.GetComponent<Rigidbody>();
            if(motor.Body==null)
            {
                motor.Body=root.AddComponent<Rigidbody>();
                // A fresh rigidbody gets a 100 t mass so contacts with
                // buildings cannot push the body around like a light toy.
                motor.Body.mass=100000f;
            }
            // Zero drag means all damping comes from the force control in FixedUpdate.
            motor.Body.useGravity=true;motor.Body.isKinematic=false;motor.Body.drag=0;
            motor.Body.angularDrag=0;
            // Only yaw is left free, because FixedUpdate steers it by torque while pitch and roll
            // are drawn by the posture, not the body.
            motor.Body.constraints=RigidbodyConstraints.FreezeRotationX|RigidbodyConstraints.FreezeRotationZ;
            motor.Body.interpolation=RigidbodyInterpolation.Interpolate;
            motor.Body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
            // Limits how fast the heavy body is pushed out of penetrating
            // geometry; it does not cap the vertical flight velocity.
            motor.Body.maxDepenetrationVelocity=3f;
            motor.Body.solverIterations=10;motor.Body.solverVelocityIterations=4;
            // Collider sizes are in local units, so every world-size value below is divided by
            // scale.x to stay fixed in world units.
            var scale=root.transform.lossyScale;
            if(scale.x<=0||Mathf.Abs(scale.x-scale.y)>.001f||Mathf.Abs(scale.x-scale.z)>.001f)throw new ArgumentException("Rodan physics root requires positive uniform scale");
            // A local scale of 1/scale.x cancels the root scale, so with a root scale of 2 the rig
            // gets 0.5 and renders at its own size.
            rig.Visual.transform.SetParent(root.transform,false);rig.Visual.transform.localScale=Vector3.one/scale.x;
            motor.Player=new RodanAnimationPlayer(rig,bank);
            motor.shell=root.AddComponent<CapsuleCollider>();
            // In world units the capsule is 32 tall with radius 6 and centre 16, so its bottom
            // sits at the root position.
            motor.shell.center=new Vector3(0,16,0)/scale.x;
            motor.shell.height=32/scale.x;
            motor.shell.radius=6/scale.x;
            motor.Body.centerOfMass=new Vector3(0,20,0)/scale.x;
            // Home and GroundHeight start from the spawn point and change once a probe or takeoff
            // updates them.
            motor.Home=motor.Body.position;motor.GroundHeight=motor.Body.position.y;
            motor.State=RodanState.GroundIdle;motor.ready=true;
            return motor;
        }
        public Collider BodyCollider=>shell;
        internal bool AvoidingObstruction=>obstructed;
        internal float CommandSpeed=>commandSpeed;
        /// <summary>
        /// True only while an active order carries a speed envelope and the body is in cruise
        /// flight, not taking off or landing.
        /// </summary>
        bool UsesSpeedEnvelope=>Order.Active&&Order.HasSpeedEnvelope&&Airborne&&State!=RodanState.TakeOff&&State!=RodanState.Landing;
        public readonly RodanFlightOrder Order=new RodanFlightOrder();
        public bool AttackGround,Paused,HasTarget,GroundAvailable;
        public float AttackAimPitch;
        public Vector3 TargetPoint,Home;
        // Attack duration override. When >0 the attack ends after this many
        // seconds instead of RodanAttackPose.Duration; 0 keeps the per-kind default.
        public float AttackDurationLimit;
        // Optional terrain predicate. Null accepts colliders without a rigidbody.
        public System.Func<Collider,bool> TerrainFilter;
        // Speed scales applied to the airframe and attack clips: flight
        // velocity and the attack clip playback. 1 = normal.
        public float FlightSpeedMultiplier{get;internal set;}
        public float AttackPlaybackMultiplier{get;internal set;}
        /// <summary>
        /// One buffer is shared by every cast in this class, so each query overwrites the last
        /// one's hits. Hits past 64 are dropped.
        /// </summary>
        readonly RaycastHit[] hits=new RaycastHit[64];
        /// <summary>
        /// The clearance starts at MaxValue so the first cruise sample replaces it.
        /// </summary>
        public float MaximumObservedBank,MaximumObservedYaw,MaximumObservedAcceleration,MinimumObservedClearance=float.MaxValue;
        /// <summary>
        /// A landContact of -1 means no touchdown timer is running.
        /// </summary>
        float groundClock,clock,commandSpeed,power,landHeight,landContact=-1f;
        bool ready,glidePreferred,attackSent,wingsOpen;
        string groundAction;
        Vector3 groundDirection,divePoint;
        Vector3 lastVelocity;
        CapsuleCollider shell;
        bool obstructed;
        RaycastHit obstruction;
        void Awake()
        {
            // Runs inside AddComponent, before Attach assigns anything, so both multipliers start
            // at 1.
            FlightSpeedMultiplier=AttackPlaybackMultiplier=1f;
        }
        /// <summary>
        /// Any state not listed here, including each attack, dive and turn state, counts as
        /// airborne.
        /// </summary>
        static bool Air(RodanState s)=>s!=RodanState.GroundIdle&&s!=RodanState.GroundWalk&&s!=RodanState.GroundTurn&&s!=RodanState.GroundAction&&s!=RodanState.Dead;
        public bool Airborne=>Air(State);
        /// <summary>
        /// Quintic smootherstep from a to b. For example, Smooth(2.4, 9, 5.7) has x = 0.5 and
        /// returns 0.5.
        /// </summary>
        static float Smooth(float a,float b,float t){float x=Mathf.Clamp01((t-a)/(b-a));return x*x*x*(10+x*(-15+6*x));}
        void Change(RodanState state,string clip=null)
        {
            // The same state with no clip is ignored, while passing a clip forces a restart. Age
            // and attackSent are reset on every real change.
            if(State==state&&clip==null)return;
            State=state;Age=0;attackSent=false;
            // Both attack states play Glide and a few ground states map to fixed clip names. Any
            // other state plays the clip named after its enum value.
            string name=clip??(state==RodanState.FlybyAttack||state==RodanState.WingAttack?"Glide":state==RodanState.Landing?"Land":state==RodanState.GroundTurn?"GroundTurn":state==RodanState.GroundWalk?"Walk":state==RodanState.GroundIdle?"GroundIdle":state.ToString());
            // A Dead flag must not pose Rodan.
            if(state!=RodanState.Dead)Player.Play(name,.75f);
            StateChanged?.Invoke(state);
        }
        /// <summary>
        /// Re-centres Home on the lift-off point, so the later orbit circles around it.
        /// </summary>
        public void RequestTakeoff(){if(State!=RodanState.Dead&&!Airborne){Paused=false;Home=Body.position;glidePreferred=false;Change(RodanState.TakeOff);}}
        /// <summary>
        /// Stores the height at request time, at least 1, as the denominator for the landing blend
        /// and attitude.
        /// </summary>
        public void RequestLanding(){if(Airborne){landHeight=Mathf.Max(1,Body.position.y-GroundHeight);landContact=-1f;Change(RodanState.Landing);}}
        public void RequestGlide(){if(Airborne&&State!=RodanState.Landing){glidePreferred=true;Change(RodanState.Glide);}}
        public void RequestAcceleration(){if(Airborne&&State!=RodanState.Landing){glidePreferred=false;Change(RodanState.Accelerate);}}
        public void RequestDive(Vector3 aim){if(!Settings.BasicFlightOnly&&Airborne&&State!=RodanState.Landing){divePoint=aim;Change(RodanState.Dive);}}
        public void RequestPullUp(){if(!Settings.BasicFlightOnly&&Airborne&&State!=RodanState.Landing)Change(RodanState.PullUp);}
        public bool RequestAttack(bool claws)=>RequestAttack(claws?RodanAttackKind.Claw:RodanAttackKind.Flyby);
        public bool RequestAttack(RodanAttackKind kind)
        {
            // Refuses the attack, with no side effects, unless Rodan is in cruise flight with no
            // attack running and the kind is Claw or Flyby.
            if(Settings.BasicFlightOnly||!Airborne||State==RodanState.Landing||State==RodanState.TakeOff||AttackKind!=RodanAttackKind.None||(kind!=RodanAttackKind.Claw&&kind!=RodanAttackKind.Flyby))return false;
            AttackSequence++;
            AttackKind=kind;
            Change(kind==RodanAttackKind.Claw?RodanState.ClawAttack:RodanState.FlybyAttack);
            return true;
        }
        public void CancelAttack()
        {
            AttackKind=RodanAttackKind.None;
            // During takeoff or landing, only the kind is cleared and the current state is kept.
            if(Airborne&&State!=RodanState.TakeOff&&State!=RodanState.Landing)Change(RodanState.Glide);
        }
        public void RequestGroundMove(Vector3 direction)
        {
            if(Airborne||State==RodanState.Dead)return;
            // Only the flattened direction is kept. Its length matters only against the 0.1
            // threshold, because walking speed comes from Settings.
            groundDirection=Vector3.ProjectOnPlane(direction,Vector3.up);
            Change(groundDirection.sqrMagnitude>0.01f?RodanState.GroundWalk:RodanState.GroundIdle);
        }
        public bool PlayGroundAction(string name)
        {
            if(Airborne||State==RodanState.Dead||name!="Roar"&&name!="WingSpread"&&name!="WingFold")return false;
            // Passing the clip name makes Change restart the action even if a ground action is
            // already playing.
            groundAction=name;Change(RodanState.GroundAction,name);return true;
        }
        public void Die()
        {
            if(State==RodanState.Dead)return;
            // Sets State directly instead of calling Change, so no clip plays and StateChanged is
            // not raised.
            State=RodanState.Dead;AttackKind=RodanAttackKind.None;Order.Clear();Paused=false;
            // Frees all rotation so the body can topple. FixedUpdate returns early for Dead, so
            // the constraints are not reapplied.
            Body.isKinematic=false;Body.useGravity=true;Body.constraints=RigidbodyConstraints.None;Body.angularDrag=.2f;
        }
        /// <summary>
        /// Skips triggers, this object's own hierarchy and layers 23 and 24. It then defers to
        /// TerrainFilter, or, with no filter, accepts only colliders without an attached rigidbody.
        /// </summary>
        bool IsTerrain(Collider c)=>c!=null&&!c.isTrigger&&!c.transform.IsChildOf(transform)&&c.transform!=transform&&c.gameObject.layer!=23&&c.gameObject.layer!=24&&(TerrainFilter?.Invoke(c)??c.attachedRigidbody==null);
        bool TerrainAt(Vector3 p,out float height)
        {
            height=float.MinValue;
            // The ray starts 700 above the point and runs 2200 down, so it covers 1500 below the
            // point.
            int n=Physics.RaycastNonAlloc(p+Vector3.up*700,Vector3.down,hits,2200,~0,QueryTriggerInteraction.Ignore);
            // Keeps the highest surface whose normal is less than about 57° from vertical, so a
            // roof above the point wins over the ground under it.
            for(int i=0;i<n;i++)if(IsTerrain(hits[i].collider)&&hits[i].normal.y>.55f)height=Mathf.Max(height,hits[i].point.y);
            return height>float.MinValue;
        }
        public bool TryGroundHeight(Vector3 point,out float height)=>TerrainAt(point,out height);
        internal bool TerrainBetween(Vector3 from,Vector3 to)
        {
            // Points closer than 0.5 never count as blocked.
            var delta=to-from;float distance=delta.magnitude;if(distance<.5f)return false;
            // The ray stops 0.35 short of the end point, so a surface right at that point does not
            // count.
            int n=Physics.RaycastNonAlloc(from,delta/distance,hits,distance-.35f,~0,QueryTriggerInteraction.Ignore);
            for(int i=0;i<n;i++)if(IsTerrain(hits[i].collider))return true;
            return false;
        }
        void Probe()
        {
            // On a miss, GroundHeight keeps its last value.
            GroundAvailable=TerrainAt(Body.position,out float h);if(GroundAvailable)GroundHeight=h;
            Vector3 ahead=Body.position+Vector3.ProjectOnPlane(Body.velocity,Vector3.up)*Settings.LookAhead;
            // Higher terrain ahead raises GroundHeight so the climb starts early. Lower terrain
            // ahead never lowers it.
            if(TerrainAt(ahead,out float a)&&a>GroundHeight)GroundHeight=a;
            // Cleared on every probe, so the flag holds between probes and lasts until the next
            // one.
            obstructed=false;
            if(Airborne&&State!=RodanState.Landing)
            {
                float braking=UsesSpeedEnvelope?Order.Braking:Settings.Braking;
                // Braking distance plus 40. For example, a speed of 30 with braking 15 gives 900 /
                // 30 + 40 = 70.
                float preview=Speed*Speed/(2*braking)+40;
                if(UsesSpeedEnvelope)preview+=Speed*Settings.Response;
                int n=Physics.SphereCastNonAlloc(Body.worldCenterOfMass,10,transform.forward,hits,preview,~0,QueryTriggerInteraction.Ignore);
                float best=float.MaxValue;
                // Keeps the nearest steep face, with a normal under 0.6 upward, as the obstruction
                // to steer away from.
                for(int i=0;i<n;i++)if(IsTerrain(hits[i].collider)&&hits[i].normal.y<0.6f&&hits[i].distance<best){best=hits[i].distance;obstruction=hits[i];obstructed=true;}
            }
        }
        void FixedUpdate()
        {
            if(!ready||State==RodanState.Dead)return;
            // While paused the body is kinematic, and Age, the clocks and probing all stop.
            if(Paused){Body.isKinematic=true;return;}
            Body.isKinematic=false;Body.constraints=RigidbodyConstraints.FreezeRotationX|RigidbodyConstraints.FreezeRotationZ;
            float dt=Time.fixedDeltaTime;if(dt<=0)return;
            // During an attack, Age runs at the playback multiplier so contact and duration follow
            // the clip speed. The orbit clock always runs in real time.
            Age+=dt*(AttackKind==RodanAttackKind.None?1:AttackPlaybackMultiplier);clock+=dt;groundClock-=dt;
            // groundClock starts at zero, so the first step probes immediately.
            if(groundClock<=0){groundClock=Settings.ProbeInterval;Probe();}
            float preSpeed=Speed;
            Vector3 preVelocity=Body.velocity;
            // The first sample compares against a zero lastVelocity, so it includes any starting
            // velocity.
            MaximumObservedAcceleration=Mathf.Max(MaximumObservedAcceleration,(preVelocity-lastVelocity).magnitude/dt);
            lastVelocity=preVelocity;

            Vector3 forward=Vector3.ProjectOnPlane(Body.rotation*Vector3.forward,Vector3.up);
            // Removes any pitch or roll, for example after Die or a collision, by turning towards
            // a level heading at up to 120°/s.
            if(forward.sqrMagnitude>.01f){var target=Quaternion.LookRotation(forward,Vector3.up);if(Quaternion.Angle(Body.rotation,target)>.01f)Body.rotation=Quaternion.RotateTowards(Body.rotation,target,120*dt);}
            Body.angularVelocity=Vector3.up*Body.angularVelocity.y;

            bool air=Airborne;
            // Without a target or order, the glide circles home on the orbit radius.
            bool landingOrbit=air&&!HasTarget&&!Order.Active&&(State==RodanState.Glide||State==RodanState.WingFlap||State==RodanState.AirTurn);
            float desiredSpeed=0;
            // Ground default: hold just above the ground, at zero speed, facing the current
            // heading.
            float desiredAltitude=GroundHeight+0.04f;
            Vector3 desiredAim=transform.forward;
            float landing=-1f;
            if(air)
            {
                desiredSpeed=glidePreferred?Settings.CruiseSpeed*1.1f:Settings.CruiseSpeed;
                desiredAltitude=GroundHeight+Settings.CruiseAltitude;
                // Uses centripetal a = v²/r with a 0.83 margin. For example, a = 8 and r = 200
                // give 40 × 0.83 = 33.2 before the clamp.
                if(landingOrbit)desiredSpeed=Mathf.Clamp(Mathf.Sqrt(Settings.LateralAcceleration*Settings.OrbitRadius)*0.83f,Settings.MinimumAirSpeed,Settings.CruiseSpeed);
                // The angle travelled around the circle at that speed, so the orbit point moves
                // continuously with the clock.
                float phase=clock*(landingOrbit?desiredSpeed:Settings.CruiseSpeed)/Settings.OrbitRadius;
                var orbit=HasTarget?TargetPoint:Home+new Vector3(Mathf.Cos(phase),0,Mathf.Sin(phase))*Settings.OrbitRadius;
                if(HasTarget)
                {
                    // Hold 30 units below the target, kept inside the
                    // cruise-to-maximum altitude band.
                    desiredAltitude=Mathf.Clamp(TargetPoint.y-30,GroundHeight+Settings.CruiseAltitude,GroundHeight+Settings.MaximumAltitude);
                }
                // Without a ground hit, head back towards home.
                if(!GroundAvailable)orbit=Home;
                // Measured horizontally from the centre of mass. A zero vector normalizes to zero,
                // and the later aim check then treats it as no turn.
                var toOrbit=Vector3.ProjectOnPlane(orbit-Body.worldCenterOfMass,Vector3.up);
                desiredAim=toOrbit.normalized;

                if(State==RodanState.TakeOff)
                {
                    // A takeoff order replaces the speed and altitude, with the altitude clamped
                    // into the allowed band.
                    if(Order.TakeoffSpeed>0){desiredSpeed=Order.TakeoffSpeed;desiredAltitude=Mathf.Clamp(Order.TakeoffAltitude,GroundHeight+Settings.MinimumRootAltitude,GroundHeight+Settings.MaximumAltitude);}
                    // Speed ramps from 0 at Age 2.4 to full at 9, and altitude from the ground at
                    // 1.6 to the target at 9. At Age 5.7 the speed is half.
                    desiredSpeed*=Smooth(2.4f,9,Age);desiredAltitude=Mathf.Lerp(GroundHeight+0.04f,desiredAltitude,Smooth(1.6f,9,Age));
                    // Takeoff lasts at least 9 s and ends only once the root is above the minimum
                    // altitude.
                    if(Age>=9&&Body.position.y>=GroundHeight+Settings.MinimumRootAltitude)Change(RodanState.WingFlap);
                }
                else if(State==RodanState.Accelerate)
                {
                    desiredSpeed=Settings.FastSpeed;
                    // Accelerate runs for up to 6 s, or stops at once if an envelope order asks
                    // for a glide.
                    if(Age>=6||(UsesSpeedEnvelope&&Order.Glide))Change(RodanState.Glide);
                }
                else if(State==RodanState.Dive)
                {
                    desiredSpeed=Settings.DiveSpeed;
                    var toPoint=Vector3.ProjectOnPlane(divePoint-Body.worldCenterOfMass,Vector3.up);desiredAim=toPoint.normalized;
                    desiredAltitude=Mathf.Clamp(divePoint.y-20,GroundHeight+Settings.MinimumRootAltitude,GroundHeight+Settings.MaximumAltitude);
                    // Without a dive envelope, the dive pulls up after 5 s or within 6 units of
                    // the minimum altitude.
                    if(!Order.DiveEnvelope&&(Age>=5||Body.position.y<GroundHeight+Settings.MinimumRootAltitude+6))Change(RodanState.PullUp);
                }
                else if(State==RodanState.PullUp)
                {
                    // The target is re-based on the current height every step, so the body keeps
                    // climbing until PullUp times out.
                    desiredAltitude=Mathf.Max(GroundHeight+Settings.CruiseAltitude,Body.position.y+15);
                    if(Age>=5.5f)Change(RodanState.Glide);
                }
                else if(State==RodanState.Landing)
                {
                    desiredSpeed=0;desiredAltitude=GroundHeight+0.04f;desiredAim=transform.forward;
                    // Uses the capsule bottom, which sits at the root position.
                    float distanceToGround=Mathf.Max(0,shell.bounds.min.y-GroundHeight);
                    // A quarter of the capsule half-width, clamped to 0.25–1.5. The 6-unit capsule
                    // gives 1.5.
                    float radius=Mathf.Clamp(shell.bounds.extents.x*0.25f,0.25f,1.5f);

                    // The blend rises from 0 at the request height to 6.9 at the ground.
                    landing=6.9f*Mathf.Clamp01(1-distanceToGround/landHeight);
                    // Touchdown needs the body within that radius, with vertical speed under 4.5
                    // and horizontal speed under 1. It must hold for 2.1 s before going idle, and
                    // any lapse resets the timer.
                    if(distanceToGround<radius&&Mathf.Abs(preVelocity.y)<4.5f&&preSpeed<1)
                    {
                        if(landContact<0)landContact=0;
                        landContact+=dt;
                        landing=6.9f+landContact;
                        if(landContact>=2.1f)Change(RodanState.GroundIdle);
                    }
                    else landContact=-1;
                }
                else if(AttackKind!=RodanAttackKind.None)
                {
                    // attackSent makes the window fire once per attack, and Change resets it.
                    if(!attackSent&&RodanAttackPose.Contact(AttackKind,Age))
                    {
                        attackSent=true;
                        AttackWindow?.Invoke(new RodanAttackWindow{Kind=AttackKind.ToString(),Sequence=AttackSequence,Head=Player.Rig.Bone("Head").position,LeftFoot=Player.Rig.Bone("Foot.L").position,RightFoot=Player.Rig.Bone("Foot.R").position});
                    }
                    float attackDuration=AttackDurationLimit>0?AttackDurationLimit:RodanAttackPose.Duration(AttackKind);
                    // A positive AttackDurationLimit replaces the per-kind duration.
                    if(Age>=attackDuration){AttackKind=RodanAttackKind.None;Change(RodanState.Glide);}
                }
            }
            else if(State==RodanState.GroundWalk||State==RodanState.GroundTurn)
            {desiredSpeed=groundDirection.sqrMagnitude>.01f?Settings.GroundSpeed:0;desiredAim=groundDirection.normalized;}
            else if(State==RodanState.GroundAction&&Age>=Player.Bank.Clips[groundAction].Duration)
            {
                // Spread and fold toggle a lasting wings-open flag, which picks the idle clip and
                // the landing value below.
                if(groundAction=="WingSpread")wingsOpen=true;if(groundAction=="WingFold")wingsOpen=false;
                Change(RodanState.GroundIdle,wingsOpen?"WingSpread":"GroundIdle");
            }
            if(State==RodanState.GroundIdle&&wingsOpen)landing=4.5f;
            bool groundAim=!air&&Order.Active&&Order.GroundAim;
            // An active ground-aim order makes the body turn in place towards the waypoint with
            // zero speed.
            if(groundAim)
            {
                var toWaypoint=Vector3.ProjectOnPlane(Order.Waypoint-Body.position,Vector3.up);
                desiredAim=toWaypoint.normalized;
                desiredSpeed=0f;
            }
            bool orderSpeed=UsesSpeedEnvelope;
            float acceleration=orderSpeed?Order.Acceleration:Settings.Acceleration;
            float braking=orderSpeed?Order.Braking:Settings.Braking;
            // An order can lower the minimum air speed but never raise it.
            float minimumAirSpeed=Order.PoweredAirMinimum>0
                ?Mathf.Min(Settings.MinimumAirSpeed,Order.PoweredAirMinimum)
                :Settings.MinimumAirSpeed;
            // Applies only to the default air speeds. The order branch rebuilds the speed from
            // Order.Speed and applies the multiplier itself.
            if(air)desiredSpeed*=FlightSpeedMultiplier;
            float desiredMargin=Settings.MinimumRootAltitude,maximumBank=Settings.MaximumBank;
            if(Order.Active)
            {
                if(air&&State!=RodanState.TakeOff&&State!=RodanState.Landing)
                {
                    // An order can lower the ground margin, down to 25 below ground height, but
                    // never raise it above the settings value.
                    desiredMargin=Mathf.Clamp(Order.MinimumRootAltitude,-25,Settings.MinimumRootAltitude);
                    desiredAltitude=Mathf.Clamp(Order.Altitude,GroundHeight+desiredMargin,GroundHeight+Settings.MaximumAltitude);
                    float speedCeiling=orderSpeed?Order.SpeedCeiling:Settings.FastSpeed*FlightSpeedMultiplier;
                    // For example, Order.Speed 10 with a minimum of 15 and a multiplier of 1.2
                    // gives 18, capped by the ceiling.
                    desiredSpeed=Mathf.Min(Mathf.Max(Order.Speed,minimumAirSpeed)*FlightSpeedMultiplier,speedCeiling);
                    var waypoint=Vector3.ProjectOnPlane(Order.Waypoint-Body.worldCenterOfMass,Vector3.up);
                    desiredAim=waypoint.normalized;
                    maximumBank=Mathf.Clamp(Order.MaximumBank,0,Settings.MaximumBank);
                }
            }
            // Terrain avoidance comes after ordinary steering: climb over the
            // obstacle, slow down and turn away from its face.
            if(Airborne&&State!=RodanState.Landing&&obstructed)
            {
                // Climbs to the obstacle's top plus the margin, but no higher than the ceiling.
                desiredAltitude=Mathf.Min(GroundHeight+Settings.MaximumAltitude,Mathf.Max(desiredAltitude,obstruction.collider.bounds.max.y+Settings.MinimumRootAltitude));
                desiredSpeed=Mathf.Min(desiredSpeed,Settings.MinimumAirSpeed);
                float side=Vector3.Dot(transform.right,obstruction.normal)>=0?1:-1;
                // 0.45 forward and 0.75 sideways aims about 59° off the nose, on the side the
                // obstacle's normal faces.
                var avoid=transform.forward*0.45f+transform.right*side*0.75f;desiredAim=avoid.normalized;
                if(State==RodanState.Dive)Change(RodanState.PullUp);
            }
            // With an order, the yaw cap is bounded by the settings cap and 28°/s. A landing orbit
            // gets at least 28°/s.
            float cap=Order.Active?Mathf.Clamp(Order.MaximumYawRate,Settings.MaximumYawRate,28):
                landingOrbit?Mathf.Max(Settings.MaximumYawRate,28):Settings.MaximumYawRate;
            float error=desiredAim.sqrMagnitude>.01f?Vector3.SignedAngle(transform.forward,desiredAim,Vector3.up):0;
            // Lateral acceleration over speed, in degrees. For example, a = 8 at speed 40 gives
            // 0.2 rad/s, about 11.5°/s. On the ground the limit is 18°/s.
            float permittedYaw=air?Mathf.Min(cap,Settings.LateralAcceleration/Mathf.Max(Settings.MinimumAirSpeed,preSpeed)*Mathf.Rad2Deg):18;
            // A waypoint more than 120° off the nose turns towards the
            // ordered side; a zero TurnDirection keeps shortest-path yaw.
            if(air&&Order.Active&&Mathf.Abs(error)>120&&Order.TurnDirection!=0)
                error=Mathf.Abs(error)*Mathf.Sign(Order.TurnDirection);
            if(groundAim)
            {
                // The gap between 13° and 8° keeps idle and turn from flickering. The walk
                // thresholds of 55° and 18° work the same way.
                if(Mathf.Abs(error)>13&&State==RodanState.GroundIdle)Change(RodanState.GroundTurn);
                else if(Mathf.Abs(error)<8&&State==RodanState.GroundTurn)Change(RodanState.GroundIdle);
            }
            else if(!air)
            {
                if(State==RodanState.GroundWalk&&Mathf.Abs(error)>55)Change(RodanState.GroundTurn);
                else if(State==RodanState.GroundTurn&&Mathf.Abs(error)<18)Change(RodanState.GroundWalk);
                if(State==RodanState.GroundTurn)desiredSpeed=0f;
            }
            // A 30° heading error requests 18°/s before the clamp.
            float requestedYaw=Mathf.Clamp(error*0.6f,-permittedYaw,permittedYaw);
            if(State==RodanState.TakeOff&&Age<3)requestedYaw=0;
            // No yaw while landing.
            if(State==RodanState.Landing)requestedYaw=0;
            // Closes the yaw-rate gap over 0.7 s, clamped by YawAcceleration. Acceleration mode
            // makes the result independent of mass.
            float desiredTurn=Mathf.Clamp((requestedYaw*Mathf.Deg2Rad-Body.angularVelocity.y)/0.7f,-Settings.YawAcceleration*Mathf.Deg2Rad,Settings.YawAcceleration*Mathf.Deg2Rad);
            // AddTorque is integrated only in the physics step, so YawRate reflects the rate
            // before this torque.
            Body.AddTorque(Vector3.up*desiredTurn,ForceMode.Acceleration);YawRate=Body.angularVelocity.y*Mathf.Rad2Deg;

            // Walking slows as the heading error grows, reaching half at 55° and zero at 110°.
            if(!air&&State==RodanState.GroundWalk)desiredSpeed*=Mathf.Clamp01(1-Mathf.Abs(error)/110);
            // commandSpeed ramps towards the target at the braking rate when slowing and the
            // acceleration rate otherwise.
            commandSpeed=Mathf.MoveTowards(commandSpeed,desiredSpeed,(commandSpeed>desiredSpeed?braking:acceleration)*dt);
            var fx=Vector3.ProjectOnPlane(transform.forward,Vector3.up).normalized*commandSpeed;
            // Drives the horizontal velocity onto the nose over Response seconds, which also
            // removes sideways slip. The magnitude is capped at acceleration plus braking.
            var vel=Vector3.ClampMagnitude((fx-Vector3.ProjectOnPlane(preVelocity,Vector3.up))/Settings.Response,acceleration+braking);

            // An ordered dive envelope may raise the vertical acceleration and
            // descent limits above the settings.
            bool dive=Order.Active&&Order.DiveEnvelope&&air&&State!=RodanState.TakeOff&&State!=RodanState.Landing;
            // A dive envelope can only raise the vertical acceleration and descent limits.
            float verticalAcceleration=dive?Mathf.Max(Settings.VerticalAcceleration,Order.DiveAcceleration):Settings.VerticalAcceleration;
            float maximumDescent=dive?Mathf.Max(Settings.MaxDescent,Order.DiveDescent):Settings.MaxDescent;
            float altitudeError=desiredAltitude-Body.position.y;
            float speedLimit=altitudeError>=0?Settings.MaxClimb:maximumDescent;
            // The speed from which the body can still stop in time: sqrt(2·a·|error|). For
            // example, a = 4 and an error of 50 give 20, capped by the climb or descent limit.
            float targetVertical=Mathf.Sign(altitudeError)*Mathf.Min(speedLimit,Mathf.Sqrt(2*verticalAcceleration*Mathf.Abs(altitudeError)));
            float vy=Mathf.Clamp((targetVertical-preVelocity.y)/Settings.Response,-verticalAcceleration,verticalAcceleration);

            // Brake vertically before hitting the ground margin or the ceiling.
            if(air&&State!=RodanState.TakeOff&&State!=RodanState.Landing)
            {
                // The stopping distance adds two steps of travel. Within 3 units of the floor or
                // ceiling, full opposite acceleration overrides vy.
                float stoppingDistance=preVelocity.y<0?preVelocity.y*preVelocity.y/(2*verticalAcceleration)+Mathf.Abs(preVelocity.y)*dt*2:0;
                if(preVelocity.y<0&&Body.position.y-GroundHeight-desiredMargin<stoppingDistance+3)vy=verticalAcceleration;
                if(preVelocity.y>0&&GroundHeight+Settings.MaximumAltitude-Body.position.y<preVelocity.y*preVelocity.y/(2*verticalAcceleration)+3)vy=-verticalAcceleration;
            }
            // Subtracting gravity cancels the built-in gravity, so height follows vy alone. On the
            // ground this holds the body 0.04 above GroundHeight.
            Body.AddForce(vel+Vector3.up*vy-Physics.gravity,ForceMode.Acceleration);

            // Ground walking sets the horizontal velocity directly.
            if(!air&&State==RodanState.GroundWalk)
            {
                Vector3 planted=Vector3.ProjectOnPlane(transform.forward,Vector3.up).normalized*commandSpeed;
                // The horizontal velocity is overwritten with the commanded speed and the vertical
                // velocity is kept.
                Body.velocity=planted+Vector3.up*Body.velocity.y;
            }

            // Bank from the measured turn rate, capped at the allowed bank.
            float targetBank=air&&State!=RodanState.TakeOff&&State!=RodanState.Landing?Mathf.Clamp(Mathf.Atan2(preSpeed*Body.angularVelocity.y,Physics.gravity.magnitude*3)*Mathf.Rad2Deg,-maximumBank,maximumBank):0;
            // Bank moves towards the target at 22°/s.
            Bank=Mathf.MoveTowards(Bank,targetBank,22*dt);

            bool aerial=State==RodanState.Glide||State==RodanState.WingFlap||State==RodanState.AirTurn;
            // Power is 0.25 plus the speed deficit over 35, so a deficit of 10.5 gives 0.55.
            // Gliding forces it to 0.
            float desiredPower=glidePreferred||(Order.Active&&Order.Glide)?0:Mathf.Clamp01(.25f+Mathf.Max(0,desiredSpeed-preSpeed)/35);
            power=Mathf.MoveTowards(power,desiredPower,dt*.65f);
            // Yaw above 3°/s picks AirTurn, otherwise power above 0.55 picks WingFlap. Change
            // ignores a repeat of the current state.
            if(aerial)Change(Mathf.Abs(YawRate)>3?RodanState.AirTurn:power>.55f?RodanState.WingFlap:RodanState.Glide);

            float rate=State==RodanState.GroundWalk?Mathf.Max(.05f,preSpeed/Settings.GroundSpeed):State==RodanState.GroundTurn?Mathf.Max(.2f,Mathf.Abs(YawRate)/15):AttackKind!=RodanAttackKind.None?AttackPlaybackMultiplier:1;
            float attitude=air?1:0;
            if(State==RodanState.TakeOff)attitude=Smooth(2.2f,9,Age);
            if(State==RodanState.Landing)attitude=Mathf.SmoothStep(0,1,Mathf.Clamp01((Body.position.y-GroundHeight)/Mathf.Max(1,landHeight)));
            // The horizontal term is at least 1, so hovering at 5 down gives about -79° instead of
            // straight down.
            float flightPathPitch=Mathf.Atan2(preVelocity.y,Mathf.Max(1,preSpeed))*Mathf.Rad2Deg;
            // The posture and attack fields must be set before Tick, which reads them. AfterPose
            // runs after the pose is applied.
            Player.Posture.SetDivePose(dive?Order.DivePose:0);
            Player.Posture.SetTarget(attitude,flightPathPitch);
            // Hand the live attack state to the posture.
            Player.Posture.Attack.Kind=AttackKind;
            Player.Posture.Attack.Age=Age;
            Player.Posture.Attack.Ground=AttackGround;
            Player.Posture.Attack.AimPitch=AttackAimPitch;
            Player.Tick(dt,rate,preSpeed,YawRate,Bank,power,landing,aerial);AfterPose?.Invoke();
            MaximumObservedBank=Mathf.Max(MaximumObservedBank,Mathf.Abs(Bank));
            MaximumObservedYaw=Mathf.Max(MaximumObservedYaw,Mathf.Abs(YawRate));
            // Clearance is sampled only in cruise flight, so takeoff and landing do not pull the
            // minimum down.
            if(Airborne&&State!=RodanState.TakeOff&&State!=RodanState.Landing)
                MinimumObservedClearance=Mathf.Min(MinimumObservedClearance,Body.position.y-GroundHeight);
        }
        /// <summary>
        /// Restores gravity and frees all rotation. If the motor is enabled again, the next
        /// FixedUpdate reapplies the rotation constraints.
        /// </summary>
        void OnDisable(){if(ready&&Body!=null){Body.useGravity=true;Body.isKinematic=false;Body.constraints=RigidbodyConstraints.None;}}
    }
}
