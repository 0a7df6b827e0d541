/*
 * Drives a TABS unit's basic air attacks and its battle specials, one physics step at a time.
 * FixedUpdate runs a state machine: it ticks any active special exclusively, retargets on a timer,
 * reacts to sharp health loss, and otherwise calls CompactApproach, which picks an attack, sets up
 * the ingress and lets ForecastStrike start it through BeginStrike. While the motor plays the
 * attack, AfterPose sweeps sampled limb points as capsules, and PhysicalContact handles collider
 * hits; both go through ApplyContact, which damages each unit once per attack. Leave ends an
 * attack, sets cooldowns and an exit point for Disengage, and Stop unhooks everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;
using ShowaRodan1956.Motion;

namespace ShowaRodan1956.Mvp
{
    /// <summary>
    /// Runs before default-order scripts, and only one instance may sit on an object.
    /// </summary>
    [DefaultExecutionOrder(-20),DisallowMultipleComponent]
    public sealed class RodanCombat:MonoBehaviour
    {
        /// <summary>
        /// Raised by BeginStrike with the planned kind and the motor's attack sequence number.
        /// </summary>
        public event Action<RodanAttackKind,int> AttackStarted;
        /// <summary>
        /// Raised by ApplyContact with the victim, the rolled damage amount, the attack kind and
        /// the sequence of the attack that hit.
        /// </summary>
        public event Action<Unit,float,RodanAttackKind,int> DamageApplied;
        /// <summary>
        /// Lower bound in seconds between two hit recoveries; the actual spacing is the larger of
        /// this and twice Settings.Recovery.
        /// </summary>
        const float RecoverySpacing=4.5f;
        bool wasInBattle,returningFromSpecial,previousValid,ground,hadHit,committedLow,lockedTargetPositionValid,brakingAfterPass;
        int pointCount,lastSequence;
        Vector3 exit,targetPoint,lockedTargetPosition;
        float recoverAgainAt,altitude,minimum,scan,chosenAt,stateAge,lastHealth,exitSince,committedSpeed,lockedTargetSampleTime,checkExitAt,returnTurn,contactScanAt,tacticsAt;
        RodanAttackKind lastKind,requestedKind;
        Unit requestedTarget,lockedVictim,tacticsTarget;
        /// <summary>
        /// Earliest time each attack kind may start again, indexed by (int)RodanAttackKind; set in
        /// Leave and cleared when the battle ends.
        /// </summary>
        readonly float[] readyAt=new float[5];
        /// <summary>
        /// Units already damaged by the current attack; cleared in BeginStrike so each unit takes
        /// at most one hit per attack.
        /// </summary>
        readonly HashSet<Unit> struck=new HashSet<Unit>();
        public RodanTabsBridge Bridge{get;private set;}
        public RodanFlightMotor Motor{get{return Bridge.Motor;}}
        public Unit Target{get{return Bridge.Target;}}
        public RodanCombatState State{get;private set;}
        public RodanAttackKind PlannedAttack{get;private set;}
        /// <summary>
        /// When false, FixedUpdate idles unless an attack was requested or one is already executing
        /// or disengaging.
        /// </summary>
        public bool Automatic=true;
        public RodanCombatSettings Settings{get;private set;}
        public int AttacksStarted{get;private set;}
        public int Hits{get;private set;}
        public int PassesCompleted{get;private set;}
        public int MissedPasses{get;private set;}
        public RodanTargetClass TargetClass{get;private set;}
        public RodanAttackKind PreferredBasicAttack{get;private set;}
        public float LastContactForecast{get;private set;}
        readonly RodanSpecialCooldowns specialCooldowns=new RodanSpecialCooldowns();
        public RodanContactGeometry Geometry{get;private set;}
        public RodanSupersonic Supersonic{get;private set;}
        public RodanGale Gale{get;private set;}
        public RodanAwakening Awakening{get;private set;}
        public RodanLavaDive LavaDive{get;private set;}
        public RodanHeatwave Heatwave{get;private set;}
        public RodanAttackAudio AttackAudio{get;private set;}
        bool SpecialActive
        {
            // Awakening is not counted here, so it does not block basic attacks or physical
            // contact.
            get{return LavaDive!=null&&LavaDive.Active|| Supersonic!=null&&Supersonic.Active || Gale!=null&&Gale.Active || Heatwave!=null&&Heatwave.Active;}
        }
        bool AutonomousApproach
        {
            // True when attacks are picked automatically rather than by RequestAttack.
            get{return Automatic&&requestedKind==RodanAttackKind.None;}
        }
        public RodanDamageRoll LastDamage{get;private set;}
        /// <summary>
        /// approachSince is -1 until the unit first comes within ingress range of its target; the
        /// time spent since then widens target switching and the forecast threshold.
        /// </summary>
        public float LastCompletedAt{get;private set;}float approachSince=-1f;
        public float MaximumObservedGap{get;private set;}
        public int PhysicalHits{get;private set;}
        /// <summary>
        /// Must run before anything else, because FixedUpdate returns while Bridge is null. Stop
        /// undoes the AfterPose hook and the ground opening set here.
        /// </summary>
        public void Initialize(RodanTabsBridge bridge,RodanCombatSettings settings)
        {
            Bridge=bridge;Settings=settings;Geometry=new RodanContactGeometry(bridge.Motor.Player.Rig,transform);bridge.ExternalTargeting=true;
            bridge.Motor.AfterPose+=AfterPose;lastHealth=bridge.Owner.data.health;State=RodanCombatState.Search;
        }

        // Battle-only specials enter before basic attacks.  The helper decides whether the
        // target is within its own charge window and cooldowns handle longer encounters.
        internal void InitializeSpecials(RodanSpecialSettings settings,RodanFlybyEffects effects)
        {
            Supersonic=new RodanSupersonic(this,settings,specialCooldowns,effects);
            Gale=new RodanGale(this,settings.Gale,specialCooldowns,effects);
            Awakening=new RodanAwakening(this,settings,effects);
            LavaDive=new RodanLavaDive(this,settings.Lava,specialCooldowns,effects);
            Heatwave=new RodanHeatwave(this,settings.Heatwave,specialCooldowns,effects);
            AttackAudio=new RodanAttackAudio(this);
            // Lets the bridge ask whether the battle should open with a grounded special; Stop
            // sets this back to null.
            Bridge.GroundBattleOpening=OpenOnGround;
        }

        /// <summary>
        /// Only runs during a battle, in automatic mode, with no pending request and outside
        /// Execute, Disengage and HitRecovery. The specials are tried in a fixed order (lava dive,
        /// supersonic, gale, heatwave), and the first that starts wins.
        /// </summary>
        bool TrySpecial(Unit candidate)
        {
            if(!wasInBattle||stopping||SpecialActive||!Automatic||requestedKind!=RodanAttackKind.None||State==RodanCombatState.Execute||State==RodanCombatState.Disengage||State==RodanCombatState.HitRecovery)return false;
            var started=LavaDive!=null&&LavaDive.TryStart(candidate,Time.time)||Supersonic!=null&&Supersonic.TryStart(candidate,Time.time)||Gale!=null&&Gale.TryStart(candidate,Time.time)||Heatwave.TryStart(candidate,Time.time);
            if(!started)return false;
            EnterSpecial(candidate);
            return true;
        }

        /// <summary>
        /// Returns true while a grounded gale or heatwave is already running. Otherwise it only
        /// tries before the battle flag is set, in automatic mode, while on the ground, and not
        /// when an enabled lava dive may follow an awakening.
        /// </summary>
        bool OpenOnGround()
        {
            if(stopping||Gale==null)return false;
            if((Gale.Active&&Gale.Grounded)||(Heatwave.Active&&Heatwave.Grounded))return true;
            if(wasInBattle||!Automatic||requestedKind!=RodanAttackKind.None||Motor.Airborne)return false;
            if(LavaDive!=null&&LavaDive.Enabled&&Awakening!=null&&(Awakening.Active||Awakening.WillOpenFromLowHealth))return false;
            SelectTarget();
            if(!Gale.TryStart(Target,Time.time)&&!Heatwave.TryStart(Target,Time.time))return false;
            EnterSpecial(Target);
            return true;
        }
        void EnterSpecial(Unit candidate)
        {
            // Clearing previousValid makes AfterPose take a fresh sample before it sweeps contacts
            // again.
            Bridge.SetTarget(candidate);previousValid=false;PlannedAttack=RodanAttackKind.None;Change(RodanCombatState.Special);
        }
        /// <summary>
        /// Called when the battle ends and from Stop; it resets every special, stops attack audio
        /// and clears the shared cooldowns.
        /// </summary>
        void ResetSpecials()
        {
            if(LavaDive!=null)LavaDive.ResetBattle();
            if(Supersonic!=null)Supersonic.ResetBattle();
            if(Gale!=null)Gale.ResetBattle();
            if(Heatwave!=null)Heatwave.ResetBattle();
            if(AttackAudio!=null)AttackAudio.Stop();
            if(Awakening!=null)Awakening.ResetBattle();
            specialCooldowns.Reset();
        }
        /// <summary>
        /// A valid enemy is alive, is not the owner and is on another team.
        /// </summary>
        bool Enemy(Unit u){return RodanTabsBridge.Alive(u)&&u!=Bridge.Owner&&u.Team!=Bridge.Owner.Team;}
        public bool RequestAttack(RodanAttackKind kind,Unit enemy)
        {
            // Only Claw and Flyby can be requested. The request stays until BeginStrike consumes
            // it, or until the timed scan finds that the target is no longer an enemy.
            if((kind!=RodanAttackKind.Claw&&kind!=RodanAttackKind.Flyby)||!Enemy(enemy))return false;
            requestedKind=kind;requestedTarget=enemy;Bridge.SetTarget(enemy);return true;
        }
        /// <summary>
        /// stateAge restarts only on a real transition, so repeated calls with the same state do
        /// not extend timers.
        /// </summary>
        void Change(RodanCombatState state){if(State==state)return;State=state;stateAge=0;}
        /// <summary>
        /// Maps a unit to the time until which it is skipped as a target; TargetScore removes
        /// entries once they expire.
        /// </summary>
        readonly Dictionary<Unit,float> unreachable=new Dictionary<Unit,float>();
        /// <summary>
        /// Limb points sampled by Geometry in the previous and current pose; the 64 slots cap how
        /// many points one sample may hold.
        /// </summary>
        readonly Vector3[] previous=new Vector3[64],current=new Vector3[64];
        /// <summary>
        /// +1 or -1, the side of the target the lateral contact offset is flipped to; chosen when
        /// the target changes.
        /// </summary>
        float laneSide=1;
        /// <summary>
        /// Per-kind time until which CandidatePriority lowers that kind after a completed pass
        /// missed the focused target.
        /// </summary>
        readonly float[] rejectedUntil=new float[5];
        /// <summary>
        /// Up to six nearby enemies around the focused target, kept with their scores (lower is
        /// better), for the collective forecast.
        /// </summary>
        readonly RodanTargetInfo[] nearbyContacts=new RodanTargetInfo[6];
        readonly float[] nearbyScores=new float[6];
        /// <summary>
        /// Rejects non-enemies, units still marked unreachable, units without shapes, units beyond
        /// SearchRadius and units whose bottom is more than 40 above the altitude ceiling.
        /// </summary>
        bool TargetScore(Unit unit,Vector3 origin,out float score,out bool air)
        { score=float.PositiveInfinity;air=false;if(!Enemy(unit))return false;float blocked;if(unreachable.TryGetValue(unit,out blocked)){if(Time.time<blocked)return false;unreachable.Remove(unit);}RodanTargetInfo info=RodanTargets.Info(unit);if(info.Shapes.Length==0||info.Bounds.SqrDistance(origin)>Settings.SearchRadius*Settings.SearchRadius||info.Bounds.min.y>Motor.GroundHeight+Motor.Settings.MaximumAltitude+40)return false;
            // Lower scores are better. For example, a closest point 100 away horizontally and 10
            // above, seen 30 degrees off the nose, scores 100 + 5.8 + 18.6 = 124.4; air reports
            // the AirTargets flying check.
            Vector3 offset=info.Bounds.ClosestPoint(origin)-origin;Vector3 toward=RodanBasicAttackTactics.Level(info.Bounds.center-origin);air=ShodaiGoji1954.ValdaLor.AirTargets.IsFlying(unit);score=RodanBasicAttackTactics.Level(offset).magnitude+Mathf.Abs(offset.y)*.58f+Vector3.Angle(transform.forward,toward)*.62f;return true; }
        /// <summary>
        /// Zeroing tacticsAt and contactScanAt makes the next observation and forecast run at once.
        /// Focus(null) drops the target, which the unreachable path relies on.
        /// </summary>
        void Focus(Unit candidate)
        { if(candidate==Target)return;Bridge.SetTarget(candidate);chosenAt=Time.time;approachSince=-1;tacticsAt=contactScanAt=0;PlannedAttack=RodanAttackKind.None;if(State!=RodanCombatState.Disengage&&State!=RodanCombatState.HitRecovery)Change(RodanCombatState.Search); }
        /// <summary>
        /// A valid current target is held while it is younger than 70 percent of TargetHold, and
        /// always while a manual attack is being prepared.
        /// </summary>
        void SelectTarget()
        {
            RodanTargets.Refresh(Settings.TargetRefresh);Vector3 origin=Motor.Body.worldCenterOfMass;float currentScore;bool currentAir,currentOk=TargetScore(Target,origin,out currentScore,out currentAir);
            bool current=currentOk&&Time.time-chosenAt<Settings.TargetHold*.7f;
            // A held flying target is never swapped during its hold time.
            if(currentOk&&((State==RodanCombatState.Prepare&&!AutonomousApproach)||(current&&currentAir)))return;
            Unit best=null;bool bestAir=false;float bestScore=float.PositiveInfinity;
            foreach(Unit u in RodanTargets.Units)
            {
                if(u==Target)continue;float score;bool air;if(!TargetScore(u,origin,out score,out air))continue;
                // Flying candidates always outrank ground ones; within the same class, the lower
                // score wins.
                if(!bestAir||air){if(bestAir==air&&score>=bestScore)continue;best=u;bestScore=score;bestAir=air;}
            }
            // With no valid current target, the best candidate is taken, even if it is null.
            if(!currentOk){Focus(best);return;}
            if(best==null)return;
            // A change of class is only accepted toward a flying candidate; a ground candidate
            // never replaces a flying current target.
            if(bestAir!=currentAir){if(bestAir)Focus(best);return;}if(current)return;
            bool expanding=AutonomousApproach&&approachSince>=0&&Time.time-approachSince>=Settings.MaximumAttackGap*.76f;
            // The margin is the larger of 9 and 18 percent of the current score. For example, a
            // current score of 200 needs a rival below 164. An approach that has dragged past 76
            // percent of MaximumAttackGap instead accepts rivals up to 70 worse.
            if(best!=null&&((bestScore+Mathf.Max(9,currentScore*.18f)<currentScore)||(expanding&&bestScore<currentScore+70)))Focus(best);
        }
        Vector3 Aim(Unit u)
        {
            RodanTargetInfo info=RodanTargets.Info(u);Vector3 point=info.AttackPoint(Motor.Body.worldCenterOfMass);Vector3 velocity=info.Velocity;
            // Lead time is the horizontal distance divided by the larger of 45 and the current
            // speed, capped at 1.6 s. For example, 90 away at speed 60 gives 1.5 s.
            float lead=Mathf.Clamp(RodanBasicAttackTactics.Level(point-Motor.Body.worldCenterOfMass).magnitude/Mathf.Max(45,Motor.Speed),0,1.6f);
            // Horizontal velocity is led in full, but the vertical lead is clamped to between -6
            // and 12, so a falling or leaping target does not throw the aim far off.
            return point+RodanBasicAttackTactics.Level(velocity)*lead+Vector3.up*Mathf.Clamp(velocity.y*lead,-6,12);
        }
        float PassSpeed(RodanAttackKind kind){return kind==RodanAttackKind.Flyby?Motor.Settings.FastSpeed:44f;}
        RodanPrey prey;int nearbyCount;
        /// <summary>
        /// The low style needs a target near the ground (ground is set by CompactApproach) that the
        /// tactics observation judged compact and not airborne.
        /// </summary>
        bool LowPrey{get{return ground&&prey.IsCompact&&TargetClass!=RodanTargetClass.Airborne;}}
        bool AdaptiveLow{get{return Automatic&&requestedKind==RodanAttackKind.None&&LowPrey;}}
        float StrikeSpeed(RodanAttackKind kind)
        { return AdaptiveLow&&kind!=RodanAttackKind.Flyby?32:PassSpeed(kind); }
        bool ClawReaches(RodanTargetInfo info,float floor,RodanAttackProfile profile,Vector3 contact)
        { if(!ground)return true;float clearance=Mathf.Max(.9f,ClearanceFor(profile)+3);return info.Bounds.max.y>=floor+clearance+contact.y-Settings.Radius(RodanAttackKind.Claw)-.5f; }
        void ObserveTarget(RodanTargetInfo info,Vector3 aim,float terrain)
        {
            // A new target clears the kind rejections and picks laneSide from which side of the
            // body the aim point lies on.
            if(tacticsTarget!=Target){System.Array.Clear(rejectedUntil,0,rejectedUntil.Length);tacticsTarget=Target;tacticsAt=0;laneSide=Vector3.Dot(aim-Motor.Body.position,transform.right)>=0?1:-1;}
            // Throttled to once every 0.23 s; CompactApproach also uses this deadline to decide
            // when to re-choose the planned attack.
            if(Time.time<tacticsAt)return;tacticsAt=Time.time+.23f;int count=ObserveNeighbors(info);
            prey=RodanBasicAttackTactics.Observe(info,terrain,count,Motor.Body.position,transform.forward,aim);TargetClass=prey.Class;
        }
        int ObserveNeighbors(RodanTargetInfo focus)
        {
            // count starts at 1 for the focused target itself and counts every enemy within 20
            // vertically and 62 horizontally of its center, including units later skipped for
            // having no shapes.
            nearbyCount=0;int count=1;Vector3 self=Motor.Body.worldCenterOfMass;foreach(Unit u in RodanTargets.Units)
            {
                if(u==Target||!Enemy(u))continue;Vector3 world=RodanTabsBridge.Position(u);Vector3 relative=world-focus.Bounds.center;
                if(Mathf.Abs(relative.y)>=20||RodanBasicAttackTactics.Level(relative).sqrMagnitude>=62f*62f)continue;count++;
                // The score favors units close to the flight line (small sideways component), plus
                // 0.15 per unit of distance.
                Vector3 toward=RodanBasicAttackTactics.Level(world-self);float score=Mathf.Abs(Vector3.Dot(transform.right,toward))+toward.magnitude*.15f;
                // When all six slots are full, the worst-scored slot is replaced only by a
                // strictly better newcomer.
                int slot=nearbyCount;if(slot==nearbyContacts.Length){int weak=0;for(int i=1;i<nearbyCount;i++)if(nearbyScores[i]>nearbyScores[weak])weak=i;if(score>=nearbyScores[weak])continue;slot=weak;}
                RodanTargetInfo info=RodanTargets.Info(u);if(info.Shapes.Length==0)continue;nearbyContacts[slot]=info;nearbyScores[slot]=score;if(slot==nearbyCount)nearbyCount++;
            }
            return count;
        }
        float CandidatePriority(RodanAttackKind kind)
        { float score=RodanBasicAttackTactics.Preference(kind,prey);if(kind==lastKind)score-=.32f;if(Time.time<rejectedUntil[(int)kind])score-=1.6f;return score; }
        RodanAttackKind Choose(RodanTargetInfo info,Vector3 aim,float terrain)
        {
            // A requested kind skips scoring and is returned only once its cooldown has expired.
            if(requestedKind!=RodanAttackKind.None)return Time.time>=readyAt[(int)requestedKind]?requestedKind:RodanAttackKind.None;
            ObserveTarget(info,aim,terrain);
            RodanAttackKind best=RodanAttackKind.None;float bestScore=float.MinValue;
            foreach(var kind in RodanBasicAttackTactics.Kinds)
            {
                if(Time.time<readyAt[(int)kind])continue;var profile=RodanAttackProfiles.Get(kind,ground);var contact=ApproachContact(kind,profile);if(kind==RodanAttackKind.Claw&&!ClawReaches(info,terrain,profile,contact))continue;
                // gap is how far the attack's flight height sits above the target's top beyond the
                // attack radius. Its penalty is 0.3 per unit, capped at 4, so a gap of 10 costs 3.
                float altitude=terrain+ClearanceFor(profile)+contact.y,gap=Mathf.Max(0,altitude-info.Bounds.max.y-Settings.Radius(kind));
                float score=CandidatePriority(kind)-Mathf.Min(4,gap*.3f);
                if(score>bestScore){bestScore=score;best=kind;}
            }
            PreferredBasicAttack=best;return best;
        }
        float ClearanceFor(RodanAttackProfile profile)
        { return Mathf.Clamp(Settings.SurfaceClearance-profile.MinimumY,-25,Motor.Settings.MinimumRootAltitude); }
        Vector3 ApproachContact(RodanAttackKind kind,RodanAttackProfile profile)
        { Vector3 contact=profile.Contact;if(kind==RodanAttackKind.Claw ||ground)contact.x=Mathf.Abs(contact.x)*laneSide;return contact; }
        bool ForecastStrike(RodanTargetInfo info,float floor,Vector3 course)
        { if(Time.time<contactScanAt||Motor.AvoidingObstruction||RodanReferences.Silenced(Bridge.Owner))return false;contactScanAt=Time.time+.085f;
          ObserveTarget(info,targetPoint,floor);
          bool expanding=AutonomousApproach&&approachSince>=0&&Time.time-approachSince>=Settings.MaximumAttackGap*.4f;
          float bestScore=float.MinValue,bestForecast=-1,bestAltitude=altitude,bestMinimum=minimum;RodanAttackKind replacement=RodanAttackKind.None;
          // The accepted forecast drops from 0.2 to 0.07 once an autonomous approach has lasted 40
          // percent of MaximumAttackGap, the target is within 165 and it is not a fast ground
          // target.
          float minForecast=expanding&&prey.Distance<165&&TargetClass!=RodanTargetClass.FastGround?.07f:.2f;
          // Neighbors only feed the forecast for autonomous attacks on a formation.
          int collective=AutonomousApproach&&TargetClass==RodanTargetClass.Formation?nearbyCount:0;
          foreach(var kind in RodanBasicAttackTactics.Kinds)
          { if(Time.time<readyAt[(int)kind])continue;if(requestedKind!=RodanAttackKind.None&&kind!=requestedKind)continue;var profile=RodanAttackProfiles.Get(kind,ground);var contact=ApproachContact(kind,profile);float clearance=ClearanceFor(profile);float desired=Mathf.Max(floor+clearance,targetPoint.y-contact.y);if(kind==RodanAttackKind.Flyby&&Motor.Body.position.y<desired+10)continue;if(kind==RodanAttackKind.Claw&&!ClawReaches(info,floor,profile,contact))continue;if(kind==RodanAttackKind.Claw&&!ground&&(Mathf.Abs(Motor.Body.position.y-desired)>14||Mathf.Abs(Motor.Body.velocity.y)>13))continue;
            float forecast=RodanBasicAttackTactics.Forecast(Motor,kind,profile,info,targetPoint,info.Velocity,course,desired,floor,clearance,StrikeSpeed(kind),Settings.Radius(kind),nearbyContacts,collective);if(forecast<minForecast)continue;float score=CandidatePriority(kind)+forecast*2.35f+(kind==PlannedAttack?.2f:0);
                // Replacement is forecast-gated: it needs strictly better current
                // suitability, and also a practical contact seed for continuity.
                if(score<=bestScore)continue;bestScore=score;bestForecast=forecast;replacement=kind;bestAltitude=desired;bestMinimum=clearance;
          }
          // The winner fixes the attack height, clearance and exit course before BeginStrike; the
          // result is true only if the motor accepted the attack.
          if(replacement==RodanAttackKind.None)return false;PlannedAttack=replacement;altitude=bestAltitude;minimum=bestMinimum;LastContactForecast=bestForecast;exit=course;exit.y=altitude;
          BeginStrike();return State==RodanCombatState.Execute;
        }
        void Guide(Vector3 waypoint,float height,float speed,bool low)
        {
            // Power is first limited to zero here; callers that want thrust call
            // AllowPoweredAirSpeed again after Guide.
            RodanFlightOrder order=Motor.Order;order.Active=true;order.Waypoint=waypoint;order.Altitude=height;order.Speed=speed;order.AllowPoweredAirSpeed(0);
            // Low orders use the clearance of the current attack profile as their floor, with
            // shallow banks and gliding.
            order.MinimumRootAltitude=low?minimum:Motor.Settings.MinimumRootAltitude;
            order.MaximumBank=low?6:Motor.Settings.MaximumBank;order.Glide=low;order.MaximumYawRate=28;
            // Autonomous approaches leave the turn direction free; other cases reuse the turn sign
            // stored by Leave once an attack has completed.
            order.TurnDirection=AutonomousApproach&&State!=RodanCombatState.Disengage?0:LastCompletedAt>0?returnTurn:0;
        }
        void BeginStrike()
        {
            if(RodanReferences.Silenced(Bridge.Owner))return;
            // Pitch is the angle from the mouth down to the target. For example, a mouth 20 above
            // a target 40 away horizontally gives about 26.6 degrees; the 1-unit floor avoids a
            // zero divisor.
            Motor.AttackGround=ground;Motor.AttackAimPitch=Mathf.Atan2(Geometry.Mouth.y-targetPoint.y,Mathf.Max(1,Vector3.ProjectOnPlane(targetPoint-Geometry.Mouth,Vector3.up).magnitude))*Mathf.Rad2Deg;
            // Only repeat flybys get a 3.5 s limit; 0 leaves the motor's own length.
            Motor.AttackDurationLimit=PlannedAttack==RodanAttackKind.Flyby&&LastCompletedAt>0?3.5f:0;
            // If the motor refuses the attack, nothing is committed and the state stays as it was.
            if(!Motor.RequestAttack(PlannedAttack))return;
            committedSpeed=StrikeSpeed(PlannedAttack);committedLow=AdaptiveLow;brakingAfterPass=false;checkExitAt=0;returningFromSpecial=false;
            approachSince=-1;
            if(LastCompletedAt>0)MaximumObservedGap=Mathf.Max(MaximumObservedGap,Time.time-LastCompletedAt);
            Change(RodanCombatState.Execute);
            // The victim is locked here so later retargeting cannot change which unit counts as
            // missed.
            AttacksStarted++;lastSequence=Motor.AttackSequence;lockedVictim=Target;struck.Clear();previousValid=false;hadHit=false;
            lockedTargetPositionValid=Enemy(lockedVictim);
            // The victim's position is sampled so FixedUpdate can shift the exit and aim with the
            // victim's movement until the first hit.
            if(lockedTargetPositionValid){lockedTargetPosition=RodanTargets.Info(lockedVictim).Bounds.center;lockedTargetSampleTime=Time.time;}
            requestedKind=RodanAttackKind.None;requestedTarget=null;
            var started=AttackStarted;if(started!=null)started(PlannedAttack,lastSequence);
        }
        void Leave(bool completed)
        {
            if(completed)
            { readyAt[(int)PlannedAttack]=Time.time+Mathf.Min(Settings.MaximumAttackGap,Settings.Cooldown(PlannedAttack));lastKind=PlannedAttack;PassesCompleted++;LastCompletedAt=Time.time;if(!hadHit)MissedPasses++;if(lockedVictim==tacticsTarget&&Enemy(lockedVictim)&&!struck.Contains(lockedVictim))rejectedUntil[(int)PlannedAttack]=Time.time+8; }
            // Exit distance is 80 percent of speed but at least 45 and no more than ExitDistance.
            float distance=Mathf.Min(Settings.ExitDistance,Mathf.Max(45,Motor.Speed*.8f));
            // The return turn follows the current yaw if it exceeds 1 degree per second, and
            // otherwise turns toward the target.
            if(Enemy(Target)){float signed=Vector3.SignedAngle(transform.forward,Vector3.ProjectOnPlane(RodanTargets.Info(Target).AttackPoint(Motor.Body.worldCenterOfMass)-Motor.Body.position,Vector3.up),Vector3.up);returnTurn=Mathf.Abs(Motor.YawRate)>1?Mathf.Sign(Motor.YawRate):Mathf.Sign(signed);}
            Motor.CancelAttack();Motor.Order.Clear();
            // The exit lies straight ahead on the level, never below the clearance floor or the
            // current height.
            exit=Motor.Body.position+Vector3.ProjectOnPlane(transform.forward,Vector3.up).normalized*distance;exit.y=Mathf.Max(Motor.GroundHeight+minimum,Motor.Body.position.y);exitSince=Time.time;Change(RodanCombatState.Disengage);previousValid=false;
        }
        bool ClearFlybyLane()
        {
            // Only a committed low flyby that has already hit, and is at least 2.5 s old, may
            // brake early. Once braking starts, the result latches until the next strike.
            if(!committedLow||!hadHit||PlannedAttack!=RodanAttackKind.Flyby||Motor.Age<2.5f)return false;
            if(brakingAfterPass||Time.time<checkExitAt)return brakingAfterPass;checkExitAt=Time.time+.18f;
            Vector3 origin=Motor.Body.position;Vector3 forward=transform.forward;Vector3 lateral=transform.right;
            // Remaining lane length is 24 plus the distance still to fly before 4.35 s. For
            // example, speed 60, age 3 and multiplier 1 give 24 + 81 = 105.
            float remaining=24+Motor.Speed*Mathf.Max(0,4.35f-Motor.Age)/Motor.AttackPlaybackMultiplier;
            float width=Settings.Radius(RodanAttackKind.Flyby)+13;
            foreach(Unit unit in RodanTargets.Units)
            {
                if(!Enemy(unit)||struck.Contains(unit))continue;Vector3 world=RodanTabsBridge.Position(unit)-origin;
                if(RodanBasicAttackTactics.Level(world).sqrMagnitude>(remaining+105)*(remaining+105))continue;
                RodanTargetInfo info=RodanTargets.Info(unit);if(info.Shapes.Length==0)continue;world=info.Bounds.center-origin;Vector3 extent=info.Bounds.extents;float radius=RodanBasicAttackTactics.Level(extent).magnitude;
                // Any unstruck enemy inside the box ahead keeps the pass going; only an empty lane
                // lets it brake.
                float front=Vector3.Dot(world,forward);if(front<-radius-9||front>remaining+radius||Mathf.Abs(Vector3.Dot(world,lateral))>width+radius||Mathf.Abs(world.y)>18+extent.y)continue;return false;
            }
            brakingAfterPass=true;return true;
        }
        void GuideTakeoff()
        {
            // The guide is cleared first, so any early return leaves takeoff unguided.
            Motor.Order.SetTakeoffGuide(0,0);if(!Enemy(Target))return;RodanTargetInfo info=RodanTargets.Info(Target);Bounds bounds=info.Bounds;float floor=Motor.GroundHeight;Vector3 toward=RodanBasicAttackTactics.Level(bounds.ClosestPoint(Motor.Home)-Motor.Home);float distance=toward.magnitude;
            // Guidance is skipped for targets beyond 485 from home, raised more than 24 above the
            // ground, or moving away along the line from home faster than 12.
            if(distance>485||bounds.min.y>floor+24)return;if(Vector3.Dot(info.Velocity,toward.normalized)>12)return;
            // Takeoff speed rises from the smaller of 20 and the minimum air speed up to cruise
            // speed as the distance goes from 70 to 495.
            RodanFlightSettings settings=Motor.Settings;float takeoffSpeed=Mathf.Lerp(Mathf.Min(20,settings.MinimumAirSpeed),settings.CruiseSpeed,Mathf.InverseLerp(70,495,distance));
            // The climb height is the target's height plus 46, kept between 8 above the minimum
            // root altitude and the cruise altitude.
            float altitude=Mathf.Clamp(bounds.size.y+46,settings.MinimumRootAltitude+8,Mathf.Max(settings.MinimumRootAltitude+8,settings.CruiseAltitude));
            Motor.Order.SetTakeoffGuide(takeoffSpeed,floor+altitude);
        }
        void FixedUpdate()
        {
            // Death stops the component and sets Dead directly, without going through Change.
            if(Bridge==null||stopping)return;if(!RodanTabsBridge.Alive(Bridge.Owner)){Stop();State=RodanCombatState.Dead;return;}
            // Outside a battle, the order is cleared on every step. State is reset only on the
            // first step after a battle, so the next battle starts with no cooldowns, unreachable
            // marks or tactics history.
            var game=ServiceLocator.GetService<GameStateManager>();if(game==null||game.GameState!=GameState.BattleState){if(wasInBattle){ResetSpecials();Motor.CancelAttack();Change(RodanCombatState.Search);returningFromSpecial=false;approachSince=-1;recoverAgainAt=scan=0;brakingAfterPass=false;LastCompletedAt=0;System.Array.Clear(readyAt,0,readyAt.Length);unreachable.Clear();tacticsTarget=null;tacticsAt=contactScanAt=0;}wasInBattle=false;Motor.Order.Clear();return;}wasInBattle=true;
            if(Awakening!=null)Awakening.Tick(Time.time,game);
            stateAge+=Time.fixedDeltaTime;
            // Only one special is ticked per step, in the order heatwave, lava dive, gale,
            // supersonic. Health is re-read so that damage taken during the special does not
            // trigger hit recovery afterward.
            if(Heatwave!=null&&Heatwave.Active)
            { lastHealth=Bridge.Owner.data.health;if(!Heatwave.Tick(Time.time)){if(Heatwave.LastCastReleased)LastCompletedAt=Time.time;returningFromSpecial=false;approachSince=-1;scan=0;Change(Motor.Airborne?RodanCombatState.Reposition:RodanCombatState.Search);} return; }
            if(LavaDive!=null&&LavaDive.Active)
            { lastHealth=Bridge.Owner.data.health;if(!LavaDive.Tick(Time.time,Time.fixedDeltaTime)){returningFromSpecial=LavaDive.LastExitWasCommitted;approachSince=-1;if(LavaDive.LastExitWasCommitted){LastCompletedAt=Time.time;returnTurn=Mathf.Abs(Motor.YawRate)>1?Mathf.Sign(Motor.YawRate):0;}scan=0;Change(Motor.Airborne?RodanCombatState.Reposition:RodanCombatState.Search);} return; }
            if(Gale!=null&&Gale.Active)
            { lastHealth=Bridge.Owner.data.health;
              if(!Gale.Tick(Time.time,Time.fixedDeltaTime)){ if(Gale.LastCastReleased)LastCompletedAt=Time.time;returningFromSpecial=false;approachSince=-1;scan=0;Change(Motor.Airborne?RodanCombatState.Reposition:RodanCombatState.Search);}
              return; }
            if(Supersonic!=null&&Supersonic.Active)
            { lastHealth=Bridge.Owner.data.health;if(!Supersonic.Tick(Time.time,Time.fixedDeltaTime)){approachSince=-1;if(Supersonic.LastExitWasCommitted){LastCompletedAt=Time.time;returnTurn=Mathf.Abs(Motor.YawRate)>1?Mathf.Sign(Motor.YawRate):0;returningFromSpecial=true;}scan=0;Change(RodanCombatState.Reposition);}return; }
            if(!Automatic&&requestedKind==RodanAttackKind.None&&State!=RodanCombatState.Execute&&State!=RodanCombatState.Disengage)return;
            // Retargeting runs every TargetRefresh seconds but never during Execute. A requested
            // target is kept while it stays an enemy; otherwise the request is dropped.
            scan-=Time.fixedDeltaTime;if(scan<=0){scan=Settings.TargetRefresh;if(State!=RodanCombatState.Execute){if(Enemy(requestedTarget))Bridge.SetTarget(requestedTarget);else{requestedKind=RodanAttackKind.None;requestedTarget=null;SelectTarget();}}}
            // While taking off or grounded, the unit only searches, guides the climb and may open
            // with a special.
            if(Motor.State==RodanState.TakeOff || !Motor.Airborne)
            {
                lastHealth=Bridge.Owner.data.health;
                Change(RodanCombatState.Search);
                if(Motor.State==RodanState.TakeOff)GuideTakeoff();
                if(!Motor.Airborne)TrySpecial(Target);
                return;
            }
            float damage=lastHealth-Bridge.Owner.data.health;lastHealth=Bridge.Owner.data.health;
            // A drop of more than 1.5 percent of max health in one step triggers recovery. With
            // max health 10000, that means more than 150. Recovery is not triggered while
            // attacking, recovering or disengaging, and not before recoverAgainAt.
            if(damage>Bridge.Owner.data.maxHealth*.015f&&Time.time>=recoverAgainAt&&State!=RodanCombatState.Execute&&State!=RodanCombatState.HitRecovery&&State!=RodanCombatState.Disengage)
            { recoverAgainAt=Time.time+Mathf.Max(RecoverySpacing,Settings.Recovery*2);Motor.CancelAttack();Change(RodanCombatState.HitRecovery); }
            if(State==RodanCombatState.HitRecovery)
            {
                // Recovery flies straight ahead, never lower than the larger of 12 and the
                // clearance above the ground, at a speed between 20 and the minimum air speed plus
                // 8.
                float height=Mathf.Max(Motor.Body.position.y,Motor.GroundHeight+Mathf.Max(12,minimum));
                float speed=Mathf.Clamp(Motor.Speed,20,Motor.Settings.MinimumAirSpeed+8);
                Guide(Motor.Body.position+transform.forward*100,height,speed,true);Motor.Order.AllowPoweredAirSpeed(speed);
                if(stateAge>=Settings.Recovery){contactScanAt=0;Change(RodanCombatState.Reposition);}
                return;
            }
            // Execute and Disengage finish on their own even if the target dies.
            if(!Enemy(Target)&&State!=RodanCombatState.Execute&&State!=RodanCombatState.Disengage){Change(RodanCombatState.TargetLost);Motor.Order.Clear();}
            if(State==RodanCombatState.Disengage)
            {
                // A pass that braked keeps the slower speed through the disengage.
                float speed=brakingAfterPass?Mathf.Min(23,Motor.Settings.MinimumAirSpeed):Motor.Settings.MinimumAirSpeed;Guide(exit,exit.y,speed,true);
                if(brakingAfterPass)Motor.Order.AllowPoweredAirSpeed(speed);
                if(Time.time-exitSince>=Settings.DisengageSeconds){brakingAfterPass=false;Change(RodanCombatState.Reposition);}
                return;
            }
            // Specials get the first chance each step before a basic approach.
            if(TrySpecial(Target))return;
            if(State!=RodanCombatState.Execute){if(Enemy(Target))CompactApproach();return;}
            if(!hadHit&&lockedTargetPositionValid&&Enemy(lockedVictim))
            {
                // Until the first hit, exit, aim and locked position follow the victim. Each
                // step's shift is capped at 1 + 85 × elapsed time, for example 2.7 units at 0.02
                // s, so a teleport or a large jump cannot drag the pass.
                Vector3 moved=(RodanTargets.Info(lockedVictim).Bounds.center-lockedTargetPosition);float sampleDelta=Mathf.Max(Time.fixedDeltaTime,Time.time-lockedTargetSampleTime),limit=1f+85*sampleDelta;moved=Vector3.ClampMagnitude(moved,limit);
                exit+=moved;targetPoint+=moved;lockedTargetPosition+=moved;lockedTargetSampleTime=Time.time;
            }
            else lockedTargetPositionValid=false;
            bool flyby=PlannedAttack==RodanAttackKind.Flyby;
            // A flyby that has to avoid an obstruction is ended at once and counted as completed.
            if(flyby&&Motor.AvoidingObstruction){ Leave(true); return; }
            // Without a duration limit, a flyby times out after 4.35 s and other attacks after
            // 2.72 s; with a limit, timeout comes 0.5 s before it.
            bool timeExpired=Motor.AttackDurationLimit>0?Motor.Age>Motor.AttackDurationLimit-.5f:Motor.Age>(flyby?4.35f:2.72f);bool cleared=ClearFlybyLane();
            float travelSpeed=cleared?Mathf.Min(23,Motor.Settings.MinimumAirSpeed):timeExpired?Motor.Settings.MinimumAirSpeed:committedSpeed;
            bool sweep=timeExpired||(cleared&&Motor.Age>=3.3f);
            // A timed-out attack turns toward the target's nearest point, unless it is a flyby
            // still at 48 or faster.
            bool sweeping=sweep&&Enemy(Target)&&(!flyby||Motor.Speed<48);
            // A sweeping flyby climbs to at least 17 above its attack height and above the ground.
            float travelHeight=flyby&&sweep?Mathf.Max(altitude+17,Motor.GroundHeight+17):altitude;
            Guide(sweeping?RodanTargets.Info(Target).Closest(Motor.Body.worldCenterOfMass):exit,travelHeight,travelSpeed,true);
            // While sweeping, the dive factor drops from 1 to 0.1.
            if(flyby){Motor.Order.SetSpeedEnvelope(Motor.Settings.FastSpeed*Motor.FlightSpeedMultiplier,34,38);Motor.Order.SetDiveEnvelope(46,66,sweep?.1f:1f);}
            if(cleared||(!timeExpired&&committedLow))Motor.Order.AllowPoweredAirSpeed(travelSpeed);
            // The motor ending its attack is what completes the pass; the timers above only
            // reshape its tail.
            if(Motor.AttackKind==RodanAttackKind.None)Leave(true);
        }
        void CompactApproach()
        {
            if(LastCompletedAt>0)MaximumObservedGap=Mathf.Max(MaximumObservedGap,Time.time-LastCompletedAt);
            // The led aim point is tried first; if no ground is found under it, the unled attack
            // point is tried instead.
            if(!Enemy(Target))return;RodanTargetInfo info=RodanTargets.Info(Target);targetPoint=Aim(Target);float floor;bool groundFound=Motor.TryGroundHeight(targetPoint,out floor);
            if(!groundFound){targetPoint=info.AttackPoint(Motor.Body.worldCenterOfMass);groundFound=Motor.TryGroundHeight(targetPoint,out floor);}
            // With no ground under the target, a manual attack is abandoned. An automatic one
            // marks the target unreachable for 2.5 s, drops it and forces a rescan on the next
            // step.
            if(!groundFound){if(!AutonomousApproach){Leave(false);return;}unreachable[Target]=Time.time+2.5f;Focus(null);Motor.Order.Clear();scan=0;return;}
            // A target less than 25 above its floor is treated as a ground target, which changes
            // profiles, lanes and the claw reach test.
            ground=targetPoint.y-floor<25f;
            Vector3 toward=RodanBasicAttackTactics.Level(targetPoint-Motor.Body.position);float distance=toward.magnitude,angle=Vector3.Angle(transform.forward,toward);
            // The unit holds back at 235, or at 215 right after a committed special exit.
            const float ingressFront=235;float ingressStop=returningFromSpecial?215:ingressFront;
            if(distance>ingressStop)
            {
                float speed=Motor.Settings.MinimumAirSpeed;
                // Facing within 40 degrees, speed is set so that braking over the remaining
                // distance reaches the minimum air speed: sqrt(v² + 2·brake·d). For example, v 30,
                // brake 10, d 100 gives about 53.9, capped at FastSpeed. Beyond 60 degrees, speed
                // is capped at 24.
                if(angle<40){float brake=Motor.Settings.Braking;float multiplier=Motor.FlightSpeedMultiplier;if(multiplier>1){float v=speed*multiplier;speed=Mathf.Clamp(RodanLavaFlight.SpeedAtDistance(v,distance-ingressStop,brake,Motor.Settings.Response)/multiplier,speed,Motor.Settings.FastSpeed);}else speed=Mathf.Min(Motor.Settings.FastSpeed,Mathf.Sqrt(speed*speed+2*brake*(distance-ingressStop)));}if(angle>60)speed=Mathf.Min(speed,24);
                Change(RodanCombatState.Approach);
                // A repeat ground attack on level ground comes in low, 9 above the target and at
                // least 12 above the ground; otherwise the approach stays at least 24 above the
                // target.
                bool close=AutonomousApproach&&LastCompletedAt>0&&!returningFromSpecial&&ground&&Motor.GroundAvailable&&!Motor.AvoidingObstruction&&Mathf.Abs(floor-Motor.GroundHeight)<12;float approachHeight=close?Mathf.Max(targetPoint.y+9,Motor.GroundHeight+12):Mathf.Max(targetPoint.y+24,Motor.GroundHeight+Motor.Settings.MinimumRootAltitude);Guide(targetPoint,approachHeight,speed,false);if(close)Motor.Order.MinimumRootAltitude=12;Motor.Order.AllowPoweredAirSpeed(speed);return;
            }returningFromSpecial=false;
            if(approachSince<0)approachSince=Time.time;
            // Choose once shortly before release, not continuously, so selection
            // cannot oscillate while approaching a shared departure corridor.
            if(PlannedAttack==RodanAttackKind.None||Time.time<readyAt[(int)PlannedAttack]||Time.time>=tacticsAt)PlannedAttack=Choose(info,targetPoint,floor);
            // With no attack ready, the unit drifts toward the target at least 17 above its floor.
            if(PlannedAttack==RodanAttackKind.None){Guide(targetPoint,Mathf.Max(Motor.Body.position.y,floor+17),Motor.Settings.MinimumAirSpeed,true);return;}
            RodanAttackProfile profile=RodanAttackProfiles.Get(PlannedAttack,ground);Vector3 contact=ApproachContact(PlannedAttack,profile);
            minimum=ClearanceFor(profile);
            // Attack height puts the profile's contact point level with the target, never under
            // the clearance floor.
            altitude=Mathf.Max(floor+minimum,targetPoint.y-contact.y);
            float lane=Motor.Settings.MinimumAirSpeed;
            if(AdaptiveLow){float closing=Vector3.Dot(RodanBasicAttackTactics.Level(info.Velocity),toward.normalized);lane=RodanBasicAttackTactics.LowIngressSpeed(toward.magnitude,Motor.Body.position.y-altitude,Motor.Settings.MaxDescent,closing,lane,TargetClass==RodanTargetClass.FastGround,angle);}
            else if(AutonomousApproach&&LastCompletedAt==0&&Motor.Body.position.y>altitude+18){float excess=(Motor.Body.position.y-altitude)/Motor.Settings.MaxDescent;lane=Mathf.Clamp((toward.magnitude-32)/(excess+.9f),22,lane);}
            if(ground&&angle>65)lane=Mathf.Min(lane,26);
            Vector3 guide=targetPoint;
            bool clawLane=PlannedAttack==RodanAttackKind.Claw||ground;
            // Beyond 9 units and within 65 degrees, the guide is offset sideways by the contact's
            // lateral offset, so the claw rather than the body center meets the target.
            if(clawLane&&angle<65&&toward.sqrMagnitude>81)guide-=Vector3.Cross(Vector3.up,toward.normalized)*contact.x;
            // Ground flybys aim straight at the guide; other attacks blend the current heading
            // toward it, claws more strongly than others.
            Vector3 to=RodanBasicAttackTactics.Level(guide-Motor.Body.position);Vector3 direction=to.normalized;Vector3 guideDirection=PlannedAttack==RodanAttackKind.Flyby&&ground?direction:Vector3.Lerp(transform.forward,direction,clawLane?.76f:.42f).normalized;if(guideDirection.sqrMagnitude<.01f)guideDirection=transform.forward;
            float height=altitude;
            // A flyby flies 18 above its attack height on a low pass against a flat fast target;
            // otherwise the extra height rises from 25 to 47 as the distance grows from 75 to 235.
            // When facing within 32 degrees, its lane speed rises toward 38 + 0.12 per unit of
            // distance.
            if(PlannedAttack==RodanAttackKind.Flyby){bool lowPass=AdaptiveLow&&TargetClass==RodanTargetClass.FastGround&&info.Bounds.max.y<floor+7&&LastCompletedAt>0;height+=lowPass?18:Mathf.Lerp(25,47,Mathf.InverseLerp(75,235,distance));if(angle<32)lane=Mathf.Max(lane,Mathf.Min(Motor.Settings.CruiseSpeed,38+distance*.12f));}
            else if(!ground&&Mathf.Abs(Motor.Body.position.y-altitude)>16)lane=Mathf.Min(lane,29);
            Guide(guide,height,lane,true);Motor.Order.AllowPoweredAirSpeed(lane);Change(RodanCombatState.Prepare);
            // The forecast course runs ExitDistance along the guide direction, from the guide
            // itself on a ground flyby.
            Vector3 origin=ground&&PlannedAttack==RodanAttackKind.Flyby?guide:Motor.Body.position;ForecastStrike(info,floor,origin+guideDirection*Settings.ExitDistance);
        }
        void AfterPose()
        {
            // An active heatwave or gale takes over the pose callback entirely.
            if(!stopping&&Heatwave!=null&&Heatwave.Active){Heatwave.AfterPose(Time.time);return;}
            if(!stopping&&Gale!=null&&Gale.Active){Gale.AfterPose(Time.time);return;}
            if(stopping||Bridge==null||!Enemy(Target)&&State!=RodanCombatState.Execute)return;
            if(State!=RodanCombatState.Execute){previousValid=false;return;}
            // The first sample after a reset is copied into previous, so the first sweep has zero
            // length instead of using stale points.
            pointCount=Geometry.Sample(PlannedAttack,ground,current);if(!previousValid){Array.Copy(current,previous,pointCount);previousValid=true;}
            bool active=AttackContactActive()&&!RodanReferences.Silenced(Bridge.Owner);
            // Segments that moved more than 250 in one pose are skipped. A claw also sweeps from
            // its first six points to point 6 (points 0–2) or point 7 (points 3–5).
            if(active)for(int i=0;i<pointCount;i++){if((current[i]-previous[i]).sqrMagnitude>250*250)continue;ContactSegment(previous[i],current[i]);if(PlannedAttack==RodanAttackKind.Claw&&i<6)ContactSegment(current[6+i/3],current[i]);}
            Array.Copy(current,previous,pointCount);
        }
        readonly Collider[] overlaps=new Collider[256];
        void ContactSegment(Vector3 from,Vector3 to)
        {
            // Layers 23 and 24 are excluded and triggers ignored; at most 256 colliders are read
            // per segment.
            int n=Physics.OverlapCapsuleNonAlloc(from,to,Settings.Radius(PlannedAttack),overlaps,~((1<<23)|(1<<24)),QueryTriggerInteraction.Ignore);
            for(int i=0;i<n;i++){Unit u=RodanTargets.Owner(overlaps[i]);ApplyContact(u,false);}
        }
        void ApplyContact(Unit unit,bool physical)
        {
            // The struck set limits damage to once per unit per attack, even when a sweep and
            // physical contact both report the same unit.
            if(!Enemy(unit)||struck.Contains(unit))return;struck.Add(unit);LastDamage=RodanDamage.Apply(Settings,PlannedAttack,Bridge.Owner,unit,transform.forward,UnityEngine.Random.value);Push(unit);
            // Each basic hit shortens the shared special cooldowns.
            specialCooldowns.ReduceAfterBasicHit(Time.time);
            if(PlannedAttack==RodanAttackKind.Flyby){var effects=GetComponent<RodanFlybyEffects>();if(effects!=null)effects.Impact(RodanTargets.Info(unit).Closest(Motor.Body.worldCenterOfMass));}
            Hits++;if(physical)PhysicalHits++;hadHit=true;var h=DamageApplied;if(h!=null)h(unit,LastDamage.Amount,PlannedAttack,lastSequence);
        }
        public void PhysicalContact(Collider own,Collider other)
        {
            if(stopping||Bridge==null||SpecialActive||RodanReferences.Silenced(Bridge.Owner))return;Unit u=RodanTargets.Owner(other);if(!Enemy(u))return;
            // A flyby accepts a hit from any own collider; other attacks accept only colliders
            // whose names contain Foot or Toe.
            if(State!=RodanCombatState.Execute||!AttackContactActive())return;bool foot=PlannedAttack==RodanAttackKind.Flyby||(own!=null&&(own.name.Contains("Foot")||own.name.Contains("Toe")));
            if(foot)ApplyContact(u,true);
        }
        bool AttackContactActive()
        {
            // Contact counts only while the motor plays the planned kind inside its pose contact
            // window, and for a flyby only at speed 64 or more.
            return Motor.AttackKind==PlannedAttack&&RodanAttackPose.Contact(PlannedAttack,Motor.Age)&&(PlannedAttack!=RodanAttackKind.Flyby||Motor.Speed>=64);
        }
        void Push(Unit victim)
        { if(PlannedAttack==RodanAttackKind.Beak)return;var info=RodanTargets.Info(victim);var delta=RodanDamage.Impulse(Settings,PlannedAttack,info.Mass,transform.forward);RodanDamage.ApplyImpulse(info,delta,35); }
        bool stopping;
        void Stop()
        {
            // Once set, stopping is never cleared, so every update path returns early for the rest
            // of this component's life.
            if(stopping)return;stopping=true;
            if(Bridge==null||Motor==null)
            {
                if(Awakening!=null)Awakening.ResetBattle();
                return;
            }
            // Unhooks the pose callback and the ground opening, and clears any order and attack
            // the motor still holds.
            ResetSpecials();Bridge.GroundBattleOpening=null;Motor.AfterPose-=AfterPose;Motor.Order.Clear();Motor.CancelAttack();
        }
        /// <summary>
        /// Disabling or destroying the component both run Stop; a second call does nothing.
        /// </summary>
        void OnDisable(){Stop();}void OnDestroy(){Stop();}
    }
}
