/*
 * Runs a flying unit's automatic combat: every physics step it chooses a skill, steers the flight
 * controller through its shared order object, and applies damage for wind, dive and basic attacks.
 * FixedUpdate ticks cooldowns, then either plans (SelectPlan and PlanMovement, which calls Begin)
 * or advances the active skill's phase. Skills end through Finish, which starts cooldowns, or
 * through Recover, a climb-out phase that Finish later ends. Initialize must run first: it wires
 * the effect components and registers Pose as the flight order's after-pose callback. Pose repeats
 * the contact checks once bones are posed, and the struck set keeps a unit from being hit twice in
 * one skill use.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace Mothra1961.Flight
{
    /// <summary>
    /// The negative order runs this component's FixedUpdate ahead of default-order scripts, so its
    /// order is written before they run in the same step.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class MothraCombat : MonoBehaviour
    {
        /// <summary>
        /// Damage scale and timings in seconds. Worked values: wind deals 3300 × 0.15 = 495 per
        /// tick at zero distance, a dive's primary hit 3300 × 13 = 42900, and a collateral hit 3300
        /// × 5 = 16500.
        /// </summary>
        public const float BaseDamage = 3300f, WindDuration = 25f, WindCooldown = 40f, DiveCooldown = 15f;
        public const float WindRange = 2000f, WindDamageRatio = 0.15f, WindLargeMultiplier = 1.2f;
        public const float DivePrimaryMultiplier = 13f, DiveCollateralMultiplier = 5f;
        private const float Size = 0.55f;
        /// <summary>
        /// Raised at the end of every Deal that gets past its checks, with the unit, the amount and
        /// a tag: "Wind", "DivePrimary", "DiveCollateral" or "Basic".
        /// </summary>
        public event Action<Unit, float, string> DamageApplied;
        private MothraEffects fx;
        private MothraWindMotion windMotion;
        private MothraDiveMotion diveMotion;
        private MothraDiveEffects diveFx;
        private float diveSpeed, divePitch;
        private Vector3 lastDiveVelocity;
        private bool initialized;
        /// <summary>
        /// tick accumulates time toward 0.2 s wind ticks, chooseAt is the next replan time, focusAt
        /// is when Focus last changed, windScan is the next wind re-aim scan, and noProgress counts
        /// how long a dive strike has stalled.
        /// </summary>
        private float tick, basicDelay, chooseAt, focusAt, windScan, recoveryAltitude, noProgress;
        private int castTicks;
        private MothraSkill planned;
        private Vector3 previousHead, diveDirection, windForward, windAim, plannedWindAim;
        /// <summary>
        /// Units already damaged by the current skill use. Begin clears it, and every hit path
        /// checks it first.
        /// </summary>
        private readonly HashSet<Unit> struck = new HashSet<Unit>();
        /// <summary>
        /// Reused overlap buffer. OverlapCapsuleNonAlloc stores at most 256 colliders, so any
        /// further colliders in one sweep are not seen.
        /// </summary>
        private readonly Collider[] diveContacts = new Collider[256];
        private readonly HashSet<Unit> diveUnits = new HashSet<Unit>();
        public MothraFlightController Flight { get; private set; }
        public MothraSkill Skill { get; private set; }
        public bool Automatic = true;
        public Unit Locked { get; private set; }
        public Unit Focus { get; private set; }
        public float WindRemaining { get; private set; }
        public float DiveRemaining { get; private set; }
        public float Age { get; private set; }
        public int WindTicks { get; private set; }
        public int DiveHits { get; private set; }
        public int BasicHits { get; private set; }
        public int TargetSwitches { get; private set; }
        public int WindReaims { get; private set; }
        public int DiveAttempts { get; private set; }
        public int BasicAttempts { get; private set; }
        public bool IsApproaching { get; private set; }
        public bool IsRepositioning { get; private set; }
        public Vector3 WindDirection => this.windForward;
        public Vector3 WindAimDirection => this.windAim;
        /// <summary>
        /// Repeated calls with the same unit do nothing; a real change (including to null) stamps
        /// the time, counts a switch and retargets the flight controller.
        /// </summary>
        private void SetFocus(Unit u)
        {
            if (this.Focus == u) return;
            this.Focus = u;
            this.focusAt = Time.time;
            ++this.TargetSwitches;
            this.Flight.SetTarget(u);
        }
        /// <summary>
        /// Tests whether a point lies in the wind volume: a horizontal cone that widens with
        /// forward distance, plus a vertical band. The unit radius pads every bound.
        /// </summary>
        public static bool InWind(Vector3 origin, Vector3 forward, Vector3 point, float radius)
        {
            Vector3 value = point - origin;
            float distance = Vector3.Dot(value, forward);
            // Points more than radius behind the origin, or beyond 2000 + radius ahead, are
            // outside.
            if (distance < -radius || distance > MothraCombat.WindRange + radius) return false;
            float lateral = Mathf.Abs(Vector3.Dot(value, Vector3.Cross(Vector3.up, forward)));
            // Behind the origin the allowance is the base only. At 1000 ahead, the sideways limit
            // is 66 + 350 + r and the vertical limit is 120 + 150 + r.
            return lateral <= 66f + Mathf.Max(0f, distance) * 0.35f + radius
                && Mathf.Abs(value.y) <= 120f + Mathf.Max(0f, distance) * 0.15f + radius;
        }
        /// <summary>
        /// Linear falloff of 0.0005 per unit: full strength at 0 or behind, 0.5 at 1000 and 0 at
        /// 2000 or beyond. NaN or infinite input gives 0.
        /// </summary>
        public static float WindFalloff(float distance)
        {
            return float.IsNaN(distance) || float.IsInfinity(distance) ? 0f : Mathf.Clamp01(1f - Mathf.Max(0f, distance) * 0.05f / 100f);
        }
        /// <summary>
        /// Example: 1000 ahead on a large unit gives 495 × 0.5 × 1.2 = 297.
        /// </summary>
        public static float WindDamage(float distance, bool large)
        {
            return MothraCombat.BaseDamage * WindDamageRatio * WindFalloff(distance) * (large ? WindLargeMultiplier : 1f);
        }
        /// <summary>
        /// Distance from p to segment ab. p's projection is clamped to the segment's ends, and a
        /// near-zero segment is treated as the point a.
        /// </summary>
        public static float SweepDistance(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab=b-a; float t=ab.sqrMagnitude>0.001f?Mathf.Clamp01(Vector3.Dot(p-a,ab)/ab.sqrMagnitude):0f; return Vector3.Distance(a+ab*t,p);
        }
        /// <summary>
        /// Eases the stored pitch toward the desired angle by at most 110 degrees per second. At a
        /// 0.02 s step that is 2.2 degrees per step, so dive pose changes never snap.
        /// </summary>
        private float DivePosePitch(float desired)
        {
            this.divePitch = Mathf.MoveTowardsAngle(this.divePitch, desired, Time.fixedDeltaTime * 110f);
            return this.divePitch;
        }
        public float DiveSpeed => this.diveSpeed;
        public void Initialize(MothraFlightController flight)
        {
            // Turns off the flight controller's own auto attack so only this class attacks. It
            // adds the effect components and hooks Pose after bone posing; initialized gates
            // FixedUpdate and Begin.
            this.Flight = flight; flight.Settings.AutoAttack=false; this.fx=this.gameObject.AddComponent<MothraEffects>(); this.fx.Initialize(flight); this.windMotion=new MothraWindMotion(flight); this.diveMotion=new MothraDiveMotion(flight); this.diveFx=this.gameObject.AddComponent<MothraDiveEffects>(); flight.Order.AfterPose=Pose; this.initialized=true;
        }
        /// <summary>
        /// A valid enemy is alive, not the owner, on another team, and at a position with no NaN or
        /// infinite parts. Every target check goes through this.
        /// </summary>
        private bool Enemy(Unit u)=>MothraFlightController.Alive(u)&&u!=this.Flight.Owner&&u.Team!=this.Flight.Owner.Team&&MothraCombat.Finite(MothraFlightController.Position(u));
        private static bool Finite(Vector3 p)=>!float.IsNaN(p.x)&&!float.IsNaN(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.sqrMagnitude);
        private Vector3 HeadPoint()=>this.Flight.MouthPosition;
        /// <summary>
        /// Same choice SelectPlan makes, but without changing focus or state.
        /// </summary>
        public MothraSkill Preferred()
        {
            MothraRoster.Choose(this.Flight.Owner,this.Flight.Body.position,out Unit high,out Unit near,out int low); return Decide(high,near,low);
        }
        /// <summary>
        /// Priority order: a High unit with the dive ready, then wind if the crowd count reaches
        /// the threshold, then wind or dive against the nearest unit. Basic is chosen only when
        /// both cooldowns are running. Example: high and near both found, dive cooling, wind ready:
        /// Wind.
        /// </summary>
        private MothraSkill Decide(Unit high,Unit near,int low)
        {
            if(high!=null&&this.DiveRemaining<=0f)return MothraSkill.DiveAlign;
            if(low>=MothraPlugin.CrowdThreshold&&this.WindRemaining<=0f)return MothraSkill.Wind;
            if(this.WindRemaining<=0f&&near!=null)return MothraSkill.Wind;
            if(this.DiveRemaining<=0f&&near!=null)return MothraSkill.DiveAlign;
            if(near!=null&&this.WindRemaining>0f&&this.DiveRemaining>0f)return MothraSkill.Basic;
            return MothraSkill.None;
        }
        private void SelectPlan()
        {
            MothraRoster.Choose(this.Flight.Owner,this.Flight.Body.position,out Unit high,out Unit near,out int low);
            this.planned=Decide(high,near,low);
            // A dive plan aims at the High unit; every other plan aims at the nearest.
            Unit target=this.planned==MothraSkill.DiveAlign&&high!=null?high:near;
            if(target==null){this.SetFocus(null);return;}
            bool diving=this.planned==MothraSkill.DiveAlign&&high!=null;
            // The current focus is only a candidate to keep if it is still an enemy, and for a
            // dive only if it is itself High.
            if(this.Enemy(this.Focus)&&(!diving||MothraRoster.Info(this.Focus).High))
            {
                float currentSqr=(MothraFlightController.Position(this.Focus)-this.Flight.Body.position).sqrMagnitude;
                float targetSqr=(MothraFlightController.Position(target)-this.Flight.Body.position).sqrMagnitude;
                // Keeps the focus for at least 2 s after a switch, and otherwise only hands over
                // to a target closer than 65% of the current distance (squared 0.4225). Example:
                // focus at 100 means the new one must be under 65.
                if(Time.time-this.focusAt<2f||targetSqr>currentSqr*0.65f*0.65f)target=this.Focus;
            }
            this.SetFocus(target);
            // The wind heading is precomputed so PlanMovement can turn toward it before starting.
            if(this.planned==MothraSkill.Wind)this.plannedWindAim=this.BestWindHeading(out Unit ignored);
        }
        public bool Begin(MothraSkill skill,Unit target)
        {
            // Rejects the call before initialization, for a non-enemy, while another skill runs,
            // or while the owner is silenced.
            if(!this.initialized||!this.Enemy(target)||this.Skill!=MothraSkill.None||MothraReferences.Silenced(this.Flight.Owner))return false;
            if(skill!=MothraSkill.Wind&&skill!=MothraSkill.DiveAlign&&skill!=MothraSkill.Basic)return false;
            // Each skill needs its own cooldown at zero. Basic, as in Decide, is allowed only
            // while both wind and dive are cooling.
            if(skill==MothraSkill.Wind&&this.WindRemaining>0f||skill==MothraSkill.DiveAlign&&this.DiveRemaining>0f||skill==MothraSkill.Basic&&(this.WindRemaining<=0f||this.DiveRemaining<=0f))return false;
            // Resets per-use state. The first wind re-aim scan comes 0.7 s after the start.
            this.Locked=target;this.SetFocus(target);this.Flight.SetTarget(target);this.Skill=skill;this.Age=this.tick=0f;this.castTicks=0;this.windScan=Time.time+.7f;this.struck.Clear();
            this.previousHead=this.HeadPoint();this.windAim=Vector3.ProjectOnPlane(MothraFlightController.Position(target)-this.Flight.Body.position,Vector3.up).normalized;
            // If the target is straight above or below, the horizontal aim has no length, so the
            // current forward is used instead.
            if(this.windAim.sqrMagnitude<.1f)this.windAim=this.transform.forward;this.windForward=this.transform.forward;this.diveDirection=this.windAim;this.noProgress=0f;this.IsApproaching=this.IsRepositioning=false;
            // The dive strike later accelerates from this 16 starting speed, and the pitch starts
            // level.
            if(skill==MothraSkill.DiveAlign){++this.DiveAttempts;this.diveSpeed=16f; this.divePitch=0f; this.lastDiveVelocity=this.Flight.Body.velocity;}
            if(skill==MothraSkill.Basic)++this.BasicAttempts;
            return true;
        }
        /// <summary>
        /// Cooldowns start when a skill ends, not when it starts. Every dive phase sets the dive
        /// cooldown, and Basic sets a 2.8 s delay before the next one.
        /// </summary>
        private void Finish()
        {
            if(this.Skill==MothraSkill.Wind)this.WindRemaining=MothraCombat.WindCooldown;
            if(this.Skill==MothraSkill.DiveRecover||this.Skill==MothraSkill.DiveAlign||this.Skill==MothraSkill.DiveStrike)this.DiveRemaining=MothraCombat.DiveCooldown;
            if(this.Skill==MothraSkill.Basic)this.basicDelay=2.8f;
            // Setting chooseAt to 0 forces a fresh plan on the next step, and releasing the order
            // hands movement back to the flight controller.
            this.Skill=MothraSkill.None;this.Age=0f;this.chooseAt=0f;this.Flight.Order.Active=false;this.IsApproaching=this.IsRepositioning=false;this.fx.Wind(false,Vector3.zero,Vector3.forward);
        }
        /// <summary>
        /// Enters the climb-out phase once; repeated calls while recovering are ignored.
        /// </summary>
        private void Recover()
        {
            if(this.Skill==MothraSkill.DiveRecover)return;
            // Keeps heading along the last dive's horizontal velocity, or along forward when that
            // velocity is under 1 in magnitude.
            this.diveDirection=Vector3.ProjectOnPlane(this.lastDiveVelocity.sqrMagnitude>1f?this.lastDiveVelocity:this.transform.forward,Vector3.up).normalized;
            // Climbs 19.25 above the current height, but at least 52.25 above ground and never
            // past the maximum altitude. Example: ground 0 and y 10 gives 52.25.
            this.Skill=MothraSkill.DiveRecover;this.Age=0f;this.recoveryAltitude=Mathf.Min(this.Flight.GroundHeight+this.Flight.Settings.MaximumAltitude,Mathf.Max(this.Flight.GroundHeight+35.75f+16.5f,this.Flight.Body.position.y+19.25f));
        }
        private void Defaults()
        {
            // Baseline order that every step rebuilds before the skill branches adjust it, so
            // values from one phase never leak into the next.
            MothraFlightOrder order=this.Flight.Order;order.Active=true;order.DirectVelocity=false;order.AnimationRate=1f;order.Pitch=0f;order.Acceleration=14f;order.ClimbSpeed=20f;order.TurnSpeed=48f;order.FloorMargin=this.Flight.Settings.MinimumAltitude;order.Altitude=this.Flight.GroundHeight+35.75f;order.Velocity=Vector3.zero;
            this.IsApproaching=this.IsRepositioning=false;
        }
        private void FixedUpdate()
        {
            if(!this.initialized)return;
            // On death the component stops every effect and disables itself, and OnDisable then
            // releases the order.
            if(!MothraFlightController.Alive(this.Flight.Owner)||this.Flight.State==FlightState.Dead){this.Skill=MothraSkill.None;this.Flight.Order.Active=false;this.fx.StopAll();this.enabled=false;return;}
            // Outside battle nothing runs, including the cooldown countdowns.
            GameStateManager state=ServiceLocator.GetService<GameStateManager>();if(state==null||state.GameState!=GameState.BattleState)return;
            float dt=Time.fixedDeltaTime;this.WindRemaining=Mathf.Max(0f,this.WindRemaining-dt);this.DiveRemaining=Mathf.Max(0f,this.DiveRemaining-dt);this.basicDelay=Mathf.Max(0f,this.basicDelay-dt);
            MothraRoster.Refresh();
            // Cooldowns keep counting on the ground or during takeoff, but no skill logic runs.
            if(this.Flight.State==FlightState.Grounded||this.Flight.State==FlightState.Takeoff)return;
            bool silenced=MothraReferences.Silenced(this.Flight.Owner);
            // Silence ends wind and basic through Finish, so their cooldowns still start, and
            // sends dives that are in progress into recovery.
            if(silenced){if(this.Skill==MothraSkill.Wind||this.Skill==MothraSkill.Basic)this.Finish();else if(this.Skill==MothraSkill.DiveAlign||this.Skill==MothraSkill.DiveStrike)this.Recover();}
            if(this.Skill==MothraSkill.None)
            {
                // With no skill running, the plan is refreshed every 0.25 s or when the focus
                // stops being valid. PlanMovement may start a skill through Begin; if none starts,
                // the step ends with only the approach movement.
                if(!this.Automatic||silenced){this.Flight.Order.Active=false;return;} if(!this.Enemy(this.Focus)||Time.time>=this.chooseAt){this.chooseAt=Time.time+.25f;this.SelectPlan();} if(!this.Enemy(this.Focus)){this.Flight.Order.Active=false;return;} this.Defaults(); this.PlanMovement(); if(this.Skill==MothraSkill.None)return;
            }
            this.Age+=dt;this.Defaults();
            MothraFlightOrder order=this.Flight.Order;bool locked=this.Enemy(this.Locked);
            // Without a valid locked target, the facing goal is a point 80 ahead.
            Vector3 targetPosition=locked?MothraFlightController.Position(this.Locked):this.Flight.Body.position+this.transform.forward*80f;
            Vector3 toTarget=Vector3.ProjectOnPlane(targetPosition-this.Flight.Body.position,Vector3.up);order.Facing=toTarget;
            if(this.Skill==MothraSkill.Wind)
            {
                // Every 0.7 s a new heading is scored. A candidate replaces the current aim only
                // if no target is locked, the current score is under 0.1, or it wins by max(0.5,
                // 15%). Example: current 4 needs over 4.6.
                if(Time.time>=this.windScan)
                {
                    this.windScan=Time.time+.7f;
                    Vector3 candidate=this.BestWindHeading(out Unit unit);
                    float lockedScore=this.WindScore(this.windAim);
                    float candidateScore=this.WindScore(candidate);
                    if(candidate.sqrMagnitude>.1f&&(!locked||lockedScore<.1f||candidateScore>lockedScore+Mathf.Max(.5f,lockedScore*.15f)))
                    {
                        this.windAim=candidate;
                        ++this.WindReaims;
                        // When the re-aim finds a valid unit, that unit becomes the new lock and
                        // focus.
                        if(this.Enemy(unit)){this.Locked=unit;this.SetFocus(unit);} 
                    }
                }
                if(this.Enemy(this.Locked))
                {
                    Vector3 exact=Vector3.ProjectOnPlane(MothraFlightController.Position(this.Locked)-this.Flight.Body.position,Vector3.up);
                    // While the lock is valid, the aim snaps straight at it every step; each
                    // change of more than 1 degree counts as a re-aim.
                    if(exact.sqrMagnitude>.01f){Vector3 direct=exact.normalized;if(Vector3.Angle(this.windAim,direct)>1f)++this.WindReaims;this.windAim=direct;}
                }
                order.Facing=this.windAim;
                order.TurnSpeed=35f;
                // Matches the locked unit's height less BodyCenter, but never below 35.75 above
                // ground. The pitch dips with the wind beat's envelope.
                this.windForward=this.transform.forward;order.Altitude=Mathf.Max(this.Flight.GroundHeight+35.75f,this.Enemy(this.Locked)?MothraFlightController.Position(this.Locked).y-this.Flight.Settings.BodyCenter:this.Flight.Body.position.y);order.AnimationRate=1f;order.Pitch=-1.5f*MothraWindBeat.Sample(this.Age).Envelope;
                this.fx.Wind(true,this.Flight.Body.position+Vector3.up*this.Flight.Settings.BodyCenter,this.windForward,this.Age);this.tick+=dt;
                // Catches up on 0.2 s ticks; the 0.19999 threshold absorbs float drift. 125 ticks
                // × 0.2 equals the 25 s duration, so the cap bounds the ticks per cast.
                while(this.tick>=.19999f&&this.castTicks<125){this.tick-=.2f;this.WindTick();}
                if(this.Age>=MothraCombat.WindDuration-.001f){this.Finish();return;}
            }
            else if(this.Skill==MothraSkill.DiveAlign)
            {
                if(!locked){this.Recover();return;}
                // Holds 38.5 above the target, kept between 52.25 above ground and the maximum
                // altitude.
                float diveAltitude=Mathf.Min(this.Flight.GroundHeight+this.Flight.Settings.MaximumAltitude,Mathf.Max(this.Flight.GroundHeight+35.75f+16.5f,targetPosition.y+38.5f));
                order.Altitude=diveAltitude;this.lastDiveVelocity=this.Flight.Body.velocity;
                float distance=toTarget.magnitude;
                // Backs off at 12 inside 41.25, closes at 24 (scaled by facing) beyond 93.5, and
                // holds still in between.
                order.Velocity=distance<41.25f?-toTarget.normalized*12f:distance>93.5f?this.HeadingVelocity(toTarget,24f):Vector3.zero;
                order.Pitch=this.DivePosePitch(8f*Mathf.SmoothStep(0f,1f,this.Age/2f));
                // The strike starts only after 2.4 s, within 12 of the dive altitude, within 18
                // degrees of facing and within 300. After 12 s without that, the dive gives up and
                // recovers.
                if(this.Age>=2.4f&&Mathf.Abs(this.Flight.Body.position.y-diveAltitude)<12f&&Vector3.Angle(this.transform.forward,toTarget)<18f&&distance<300f)
                {
                    this.Skill=MothraSkill.DiveStrike;this.Age=0f;this.diveDirection=this.transform.forward;this.previousHead=this.HeadPoint();this.noProgress=0f;
                }
                else if(this.Age>12f){this.Recover();return;}
            }
            else if(this.Skill==MothraSkill.DiveStrike)
            {
                // Losing the target, or having already hit it, ends the strike.
                if(!locked||this.struck.Contains(this.Locked)){this.Recover();return;}
                targetPosition=this.ContactPoint(this.Locked,this.HeadPoint());Rigidbody rb=this.Locked.data.mainRig;
                // Leads the target by its velocity, capped at 100, over a time of distance / 180
                // clamped to 0.05–0.3 s.
                Vector3 targetVelocity=rb!=null?Vector3.ClampMagnitude(rb.velocity,100f):Vector3.zero;targetPosition+=targetVelocity*Mathf.Clamp(Vector3.Distance(this.HeadPoint(),targetPosition)/180f,.05f,.3f);
                Vector3 vector=targetPosition-this.HeadPoint(); toTarget=Vector3.ProjectOnPlane(vector,Vector3.up);order.Facing=toTarget;order.FloorMargin=2.2f;order.Acceleration=200f*.95f;order.ClimbSpeed=110f;order.TurnSpeed=120f;order.DirectVelocity=true;
                // Speed grows by 32 per second up to 120, reached about 3.25 s after a 16 start.
                // Pitch follows the descent angle plus up to 6 degrees as speed rises, clamped to
                // -15..50.
                this.diveSpeed=Mathf.Min(120f,this.diveSpeed+32f*dt);order.Velocity=vector.normalized*this.diveSpeed;order.Altitude=Mathf.Max(this.Flight.GroundHeight+order.FloorMargin,this.Flight.Body.position.y+vector.y);order.Pitch=this.DivePosePitch(Mathf.Clamp(Mathf.Atan2(-order.Velocity.y,Mathf.Max(1f,toTarget.magnitude))*Mathf.Rad2Deg+6f*Mathf.InverseLerp(16f,110f,this.diveSpeed),-15f,50f));
                order.AnimationRate=1f;this.lastDiveVelocity=this.Flight.Body.velocity;
                // Sweeps the head's path since the last step; a primary hit inside calls Recover,
                // so the check below tests the skill again.
                this.SweepDive(this.previousHead,this.HeadPoint());this.previousHead=this.HeadPoint();
                if(this.Skill==MothraSkill.DiveStrike)
                {
                    // After the first second, any time spent below speed 1 adds up; 0.85 s of
                    // continuous stall aborts into recovery.
                    if(this.Age>1f&&this.Flight.Body.velocity.magnitude<1f)this.noProgress+=dt;else this.noProgress=0f;
                    if(this.noProgress>.85f)this.Recover();
                }
            }
            else if(this.Skill==MothraSkill.DiveRecover)
            {
                // Climbs to the saved altitude, at least 10 over the minimum, along the saved dive
                // heading.
                order.Altitude=Mathf.Max(this.recoveryAltitude,this.Flight.GroundHeight+this.Flight.Settings.MinimumAltitude+10f);order.Acceleration=85f;order.ClimbSpeed=65f;order.Facing=this.diveDirection;
                // Speed eases over 3 s from max(24, 0.55 × dive speed) to 18. Example: a 120 dive
                // starts recovery at 66.
                order.Velocity=this.diveDirection*Mathf.Lerp(Mathf.Max(24f,this.diveSpeed*.55f),18f,Mathf.Clamp01(this.Age/3f));
                order.Pitch=this.DivePosePitch(-14f*(1f-Mathf.Clamp01(this.Age/4f))+8f*Mathf.Sin(Mathf.Clamp01(this.Age/.45f)*Mathf.PI));order.FloorMargin=2.2f;
                // Ends once 4 s have passed with height at least 8 over the minimum, or
                // unconditionally at 7 s.
                if(this.Age>=4f&&this.Flight.Body.position.y>=this.Flight.GroundHeight+this.Flight.Settings.MinimumAltitude+8f||this.Age>=7f)this.Finish();
            }
            else if(this.Skill==MothraSkill.Basic)
            {
                if(!locked){this.Finish();return;}
                this.FollowContact(this.Locked);
                // Adds a single nose-up bob that peaks at 1 s of the 2 s bite.
                order.Pitch+=4f*Mathf.Sin(Mathf.Clamp01(this.Age/2f)*Mathf.PI);
                this.BasicContact();this.previousHead=this.HeadPoint();
                if(this.Age>=2f)this.Finish();
            }
        }
        /// <summary>
        /// Moves toward the planned skill and starts it once its range and facing conditions hold.
        /// </summary>
        private void PlanMovement()
        {
            MothraFlightOrder order=this.Flight.Order;Vector3 targetPosition=MothraFlightController.Position(this.Focus);
            Vector3 direction=Vector3.ProjectOnPlane(targetPosition-this.Flight.Body.position,Vector3.up);float distance=direction.magnitude;order.Facing=direction;
            if(this.planned==MothraSkill.Basic)
            {
                // During the post-bite delay the unit circles instead of closing in.
                if(this.basicDelay>0f){this.Reposition(this.Focus);return;}
                this.FollowContact(this.Focus);
                // The bite starts only within 35 degrees of facing and with the head within 4.7025
                // of the target's colliders.
                if(Vector3.Angle(this.transform.forward,direction)<35f&&this.Contact(HeadPoint(),HeadPoint(),this.Focus,4.7025f))
                {
                    this.Begin(MothraSkill.Basic,this.Focus);
                }
                else this.IsApproaching=true;
                return;
            }
            if(this.planned==MothraSkill.Wind)
            {
                Vector3 aim=this.plannedWindAim;
                if(aim.sqrMagnitude>.1f)order.Facing=aim;
                // Wind has a 2000 reach; beyond 1850 the unit first flies closer.
                if(distance>1850f){this.Approach(this.Focus);return;}
                // It must face within 18 degrees of the aim before the wind can begin.
                if(Vector3.Angle(this.transform.forward,order.Facing)>18f){this.IsApproaching=true;return;}
                if(this.Begin(MothraSkill.Wind,this.Focus))this.windAim=order.Facing.normalized;
                return;
            }
            if(this.planned==MothraSkill.DiveAlign)
            {
                // Dives are only set up within 230; farther away the unit approaches first.
                if(distance>230f){this.Approach(this.Focus);return;}
                this.Begin(MothraSkill.DiveAlign,this.Focus);return;
            }
            order.Active=false;
        }
        /// <summary>
        /// Scales speed by how well forward matches the goal direction: 0 at or below a dot of 0.1,
        /// full at 1, half at 0.55. This keeps the unit from flying sideways or backwards.
        /// </summary>
        private Vector3 HeadingVelocity(Vector3 toward,float speed)
        {
            float alignment=Mathf.Clamp01((Vector3.Dot(this.transform.forward,toward.normalized)-.1f)/.9f);
            return toward.normalized*speed*alignment;
        }
        /// <summary>
        /// Flies at maximum speed toward the unit, holding the target's height less BodyCenter but
        /// not below minimum altitude.
        /// </summary>
        private void Approach(Unit u)
        {
            this.IsApproaching=true;MothraFlightOrder order=this.Flight.Order;Vector3 targetPosition=MothraFlightController.Position(u);Vector3 toward=Vector3.ProjectOnPlane(targetPosition-this.Flight.Body.position,Vector3.up);order.Facing=toward;order.Velocity=this.HeadingVelocity(toward,this.Flight.Settings.MaximumSpeed);order.Altitude=Mathf.Max(this.Flight.GroundHeight+this.Flight.Settings.MinimumAltitude,targetPosition.y-this.Flight.Settings.BodyCenter);
        }
        /// <summary>
        /// Steers the head to the nearest collider point, faces the body at the unit and flies 5.5
        /// below that point.
        /// </summary>
        private void FollowContact(Unit u)
        {
            MothraFlightOrder order=this.Flight.Order;Vector3 point=this.ContactPoint(u,this.HeadPoint());Vector3 toward=Vector3.ProjectOnPlane(point-this.HeadPoint(),Vector3.up);
            order.Facing=Vector3.ProjectOnPlane(MothraFlightController.Position(u)-this.Flight.Body.position,Vector3.up);order.FloorMargin=2.2f;order.ClimbSpeed=26f;order.Altitude=Mathf.Max(this.Flight.GroundHeight+order.FloorMargin,point.y-5.5f);
            // Slows as the head nears: speed is sqrt(28 × (d − 2.2)) capped at 24. For example d =
            // 12.2 gives about 16.7, the cap is reached from about 22.77, and speed is 0 within
            // 2.2.
            order.Velocity=this.HeadingVelocity(toward,Mathf.Min(24f,Mathf.Sqrt(28f*Mathf.Max(0f,toward.magnitude-2.2f))));
            // Pitches down toward a lower contact point at 40% of the angle, clamped to 0–18
            // degrees.
            order.Pitch=Mathf.Clamp(Mathf.Atan2(this.HeadPoint().y-point.y,Mathf.Max(6f,toward.magnitude))*Mathf.Rad2Deg*.4f,0f,18f);
        }
        private void Reposition(Unit target)
        {
            this.IsRepositioning=true;MothraFlightOrder order=this.Flight.Order;Vector3 targetPosition=MothraFlightController.Position(target);Vector3 toward=Vector3.ProjectOnPlane(targetPosition-this.Flight.Body.position,Vector3.up);float distance=toward.magnitude;
            // Hold distance is 0.55 × 42 = 23.1 plus the target radius capped at 15.
            float hold=MothraCombat.Size*42f+Mathf.Min(MothraCombat.DiveCooldown,MothraRoster.Info(target).Radius);order.Facing=toward;
            // Beyond twice the hold it heads in at 18. Closer, it drifts sideways at 8 with a
            // radial correction of 0.7 × (distance − hold) clamped to -8..10, and the total is
            // capped at 15.
            order.Velocity=distance>hold*2f?this.HeadingVelocity(toward,18f):Vector3.ClampMagnitude(Vector3.Cross(Vector3.up,toward.normalized)*8f+toward.normalized*Mathf.Clamp((distance-hold)*.7f,-8f,10f),MothraCombat.DiveCooldown);
            order.Altitude=Mathf.Max(this.Flight.GroundHeight+22f,targetPosition.y+11f);order.FloorMargin=this.Flight.Settings.MinimumAltitude;order.Acceleration=10f;order.ClimbSpeed=16f;
        }
        private Vector3 PredictedContact(Unit u)
        {
            Vector3 point=this.ContactPoint(u,this.HeadPoint());Rigidbody rb=u.data.mainRig;Vector3 velocity=rb!=null?Vector3.ClampMagnitude(rb.velocity,60f):Vector3.zero;float time=Mathf.Clamp(Vector3.Distance(this.HeadPoint(),point)/65f,.1f,1.1f);return point+velocity*time;
        }
        /// <summary>
        /// Returns the nearest point over the unit's enabled, non-trigger shapes, falling back to
        /// the unit position when none qualify.
        /// </summary>
        private Vector3 ContactPoint(Unit u,Vector3 from)
        {
            Vector3 result=MothraFlightController.Position(u);float best=float.MaxValue;
            foreach(Collider c in MothraRoster.Info(u).Shapes)if(c!=null&&c.enabled&&!c.isTrigger){Vector3 point=ShowaAnguirus1955.AnguirusCombat.ClosestPoint(c,from);float sqr=(point-from).sqrMagnitude;if(sqr<best){best=sqr;result=point;}}
            return result;
        }
        /// <summary>
        /// With no shapes, this measures the segment against the unit position. Otherwise each
        /// valid shape's point nearest the segment midpoint is tested against the segment.
        /// </summary>
        private bool Contact(Vector3 a,Vector3 b,Unit u,float radius)
        {
            MothraUnitInfo info=MothraRoster.Info(u);if(info.Shapes.Length==0)return MothraCombat.SweepDistance(a,b,MothraFlightController.Position(u))<=radius;
            foreach(Collider c in info.Shapes)if(c!=null&&c.enabled&&!c.isTrigger)
            {
                Vector3 point=ShowaAnguirus1955.AnguirusCombat.ClosestPoint(c,(a+b)*.5f);
                if(MothraCombat.SweepDistance(a,b,point)<=radius)return true;
            }
            return false;
        }
        /// <summary>
        /// Sums the falloff-weighted count of enemies inside the wind volume along a direction.
        /// High units weigh 1.25, and directions with almost no length score 0.
        /// </summary>
        private float WindScore(Vector3 direction)
        {
            if(direction.sqrMagnitude<.1f)return 0f;float score=0f;Vector3 origin=this.Flight.Body.position+Vector3.up*this.Flight.Settings.BodyCenter;
            foreach(Unit u in MothraRoster.Units)if(this.Enemy(u)){MothraUnitInfo info=MothraRoster.Info(u);Vector3 p=MothraFlightController.Position(u);if(MothraCombat.InWind(origin,direction,p,info.Radius))score+=(info.High?1.25f:1f)*MothraCombat.WindFalloff(Vector3.Dot(p-origin,direction));}
            return score;
        }
        /// <summary>
        /// Starts from the current forward, tries the direct line to the focus, and then samples up
        /// to 12 enemies spread evenly through the roster. A sampled heading must win by more than
        /// 0.05.
        /// </summary>
        private Vector3 BestWindHeading(out Unit selected)
        {
            selected=this.Enemy(this.Focus)?this.Focus:null;Vector3 best=this.transform.forward;float bestScore=this.WindScore(best);
            if(selected!=null){Vector3 direct=Vector3.ProjectOnPlane(MothraFlightController.Position(selected)-this.Flight.Body.position,Vector3.up).normalized;float directScore=this.WindScore(direct);if(directScore>bestScore){best=direct;bestScore=directScore;}}
            // The step spreads the samples: 30 units gives a step of 2, so indices 0, 2, 4 and so
            // on are tried until 12 enemies are sampled.
            int step=Mathf.Max(1,MothraRoster.Units.Length/12),sampled=0;
            for(int i=0;i<MothraRoster.Units.Length&&sampled<12;i+=step)
            {
                Unit u=MothraRoster.Units[i];if(!this.Enemy(u))continue;++sampled;
                Vector3 heading=Vector3.ProjectOnPlane(MothraFlightController.Position(u)-this.Flight.Body.position,Vector3.up).normalized;
                float score=this.WindScore(heading);if(score>bestScore+.05f){best=heading;bestScore=score;selected=u;}
            }
            // If the best heading came from no particular unit, the nearest enemy inside that
            // heading's wind volume is reported.
            if(selected==null&&bestScore>0f)
            {
                float distance=float.MaxValue;Vector3 origin=this.Flight.Body.position+Vector3.up*this.Flight.Settings.BodyCenter;
                foreach(Unit u in MothraRoster.Units)if(this.Enemy(u)&&MothraCombat.InWind(origin,best,MothraFlightController.Position(u),MothraRoster.Info(u).Radius)){float d=(MothraFlightController.Position(u)-origin).sqrMagnitude;if(d<distance){distance=d;selected=u;}}
            }
            // A zero vector means no heading reaches any enemy; callers check its length before
            // using it.
            return bestScore>0f?best:Vector3.zero;
        }
        /// <summary>
        /// Deals one tick to every enemy in the volume along the current forward, with falloff by
        /// forward distance.
        /// </summary>
        public void WindTick()
        {
            ++this.castTicks;++this.WindTicks;Vector3 origin=this.Flight.Body.position+Vector3.up*this.Flight.Settings.BodyCenter;this.windForward=this.transform.forward;
            foreach(Unit u in MothraRoster.Units)if(this.Enemy(u))
            {
                MothraUnitInfo info=MothraRoster.Info(u);Vector3 point=MothraFlightController.Position(u);if(!MothraCombat.InWind(origin,this.windForward,point,info.Radius))continue;
                // Large means at least SamuraiHeight tall or at least MammothMass heavy; large
                // units take the 1.2 multiplier.
                bool large=info.Height>=MothraReferences.SamuraiHeight||info.Mass>=MothraReferences.MammothMass;
                float distance=Vector3.Dot(point-origin,this.windForward);
                this.Deal(u,MothraCombat.WindDamage(distance,large),"Wind",point,info.Mass<MothraReferences.MammothMass&&!large?2f*1.6f:.35f);
            }
        }
        /// <summary>
        /// Only runs during a strike. It collects enemies whose colliders overlap a 3.3-radius
        /// capsule along the head's path.
        /// </summary>
        public void SweepDive(Vector3 a,Vector3 b)
        {
            if(this.Skill!=MothraSkill.DiveStrike)return; this.diveUnits.Clear();
            // Layer mask -1 checks every layer, and trigger colliders are ignored.
            int count=Physics.OverlapCapsuleNonAlloc(a,b,MothraCombat.Size*6f,this.diveContacts,-1,QueryTriggerInteraction.Ignore);
            for(int i=0;i<count;++i){Collider c=this.diveContacts[i];if(c==null)continue;Unit u=c.GetComponentInParent<Unit>();if(this.Enemy(u))this.diveUnits.Add(u);}
            // Collateral excludes the locked unit, units already struck and High units.
            foreach(Unit u in this.diveUnits)if(u!=this.Locked&&!this.struck.Contains(u)&&!MothraRoster.Info(u).High)this.DiveContact(u,this.ContactPoint(u,b));
            // The lock is handled last and can also be hit through its shape test, not only
            // through the overlap.
            if(this.Enemy(this.Locked)&&(this.diveUnits.Contains(this.Locked)||this.Contact(a,b,this.Locked,MothraCombat.Size*6f)))this.DiveContact(this.Locked,this.ContactPoint(this.Locked,b));
        }
        public void DiveContact(Unit u,Vector3 point)
        {
            // Only during align or strike. Each unit is hit once per use, and High units can be
            // hit only as the lock.
            if((this.Skill!=MothraSkill.DiveStrike&&this.Skill!=MothraSkill.DiveAlign)||!this.Enemy(u)||this.struck.Contains(u)||(u!=this.Locked&&MothraRoster.Info(u).High))return;
            // The primary hit switches to recovery before damage is dealt; Deal does not check the
            // skill, so the damage still lands, and later sweeps stop.
            this.struck.Add(u);bool primary=u==this.Locked;float impactSpeed=Mathf.Max(this.Flight.Body.velocity.magnitude,this.lastDiveVelocity.magnitude);if(primary)this.Recover();
            this.Deal(u,MothraCombat.BaseDamage*(primary?MothraCombat.DivePrimaryMultiplier:MothraCombat.DiveCollateralMultiplier),primary?"DivePrimary":"DiveCollateral",point,0f);++this.DiveHits;if(primary)this.diveFx.Impact(point,this.lastDiveVelocity,this.Flight.GroundHeight,impactSpeed);
        }
        /// <summary>
        /// Hits the lock once, between 0.55 s and 1.6 s into the bite, if the head's path passes
        /// within 4.95 of its colliders.
        /// </summary>
        private void BasicContact()
        {
            if(this.Age>MothraCombat.Size&&this.Age<1.6f&&this.Enemy(this.Locked)&&!this.struck.Contains(this.Locked)&&this.Contact(this.previousHead,this.HeadPoint(),this.Locked,MothraCombat.Size*9f))
            {
                // Damage rolls between 3465 and 5775.
                this.struck.Add(this.Locked);Vector3 point=this.ContactPoint(this.Locked,this.HeadPoint());this.Deal(this.Locked,MothraCombat.BaseDamage*UnityEngine.Random.Range(1.05f,1.75f),"Basic",point,3f);++this.BasicHits;
            }
        }
        /// <summary>
        /// Applies damage and push for every attack. Nothing is applied to non-enemies, units
        /// without a health handler, or while the owner is silenced.
        /// </summary>
        private void Deal(Unit u,float amount,string kind,Vector3 point,float kick)
        {
            if(!this.Enemy(u)||u.data.healthHandler==null||MothraReferences.Silenced(this.Flight.Owner))return;
            // Wind pushes along the wind forward; other kinds push horizontally away from the
            // body.
            Vector3 direction=kind=="Wind"?this.windForward:Vector3.ProjectOnPlane(MothraFlightController.Position(u)-this.Flight.Body.position,Vector3.up).normalized;
            if(amount>0f)
            {
                if(kind=="Wind")MothraWindFeedback.Damage(u,amount,direction,this.Flight.Owner);else u.data.healthHandler.TakeDamage(amount,direction,this.Flight.Owner,DamageType.Impact);
            }
            // The wind push strength comes from the beat's down power at the current age.
            if(kind=="Wind")MothraRoster.PushWind(u,direction,MothraWindBeat.Sample(this.Age).DownPower);
            else if(kind=="DivePrimary"||kind=="DiveCollateral")this.diveFx.Push(u,this.lastDiveVelocity,Mathf.Max(this.Flight.Body.velocity.magnitude,this.lastDiveVelocity.magnitude));
            else MothraRoster.Push(u,direction,kick,35f);
            if(kind=="Basic")this.fx.Impact(point,kind=="Basic"?12:36);this.DamageApplied?.Invoke(u,amount,kind);
        }
        /// <summary>
        /// Runs after bones are posed, so head-based contact uses the posed head rather than the
        /// physics-step head.
        /// </summary>
        private void Pose()
        {
            if(this.Skill==MothraSkill.Basic)
            {
                // Bite strength rises and falls over age 0.2 to 1.7 s.
                float strength=Mathf.Sin(Mathf.Clamp01((this.Age-.2f)/1.5f)*Mathf.PI);
                Transform head=this.Flight.Bone("Head");Quaternion rest=head.localRotation;
                head.localRotation=rest*Quaternion.Euler(6f*strength,Mathf.Sin(this.Age*5f)*18f*strength,-8f*strength);
                // If the turned head would dip to within 0.25 of the ground, the rest rotation is
                // restored.
                if(this.HeadPoint().y<this.Flight.GroundHeight+.25f)head.localRotation=rest;
                this.BasicContact();this.previousHead=this.HeadPoint();
            }
            if(this.Skill==MothraSkill.DiveStrike){this.SweepDive(this.previousHead,this.HeadPoint());this.previousHead=this.HeadPoint();}
            this.windMotion.Apply(this.Skill==MothraSkill.Wind,this.Age,Time.fixedDeltaTime);
            this.diveMotion.Apply(this.Skill,this.Age,this.Flight.Body.velocity.magnitude);
        }
        /// <summary>
        /// Frees the order and unhooks Pose so the flight controller stops calling into a disabled
        /// component.
        /// </summary>
        private void OnDisable(){if(this.Flight!=null){this.Flight.Order.Active=false;this.Flight.Order.AfterPose=null;}if(this.fx!=null)this.fx.StopAll();}
    }
}
