/*
 * Runs a cone-shaped wind special that Rodan casts either standing or in flight. TryStart checks
 * state, range, angle and terrain, then enters Face. Tick steers the flight order and walks Face,
 * Spread, Wind and Recover back to Ready. AfterPose, during Wind, deals twelve damage ticks and
 * two knockback beats against contacts rebuilt from a physics overlap, keeping the nearest
 * accepted point per enemy. The cooldown starts only if the wind was released, and every finish
 * blocks a new cast for 5 seconds.
 */
namespace ShowaRodan1956.Mvp {
using System;using System.Collections.Generic;using Landfall.TABS;using UnityEngine;
using Motion;

public sealed class RodanGale {
	const int ContactMask=~(1<<23|1<<24);
	const float SpreadSeconds=.82f,RecoverSeconds=.68f;const int BeatCount=2;
	readonly RodanCombat combat;readonly RodanGaleSettings settings;readonly RodanSpecialCooldowns cooldowns;readonly RodanFlybyEffects effects;readonly Transform chest;readonly float cosine;
	Unit target;Vector3 aim,facing;float phaseSince,retryAfter,nextAim,nextGroundProbe,guideFloor,height,windSlope,recoveryWeight,motionAge;
	int nextTick,nextBeat;bool delivered,groundAhead;
	RodanFlightMotor Motor=>combat.Motor;RodanAttackPose Pose=>Motor.Player.Posture.Attack;
	public RodanGalePhase Phase{get;private set;}public bool Active=>Phase!=RodanGalePhase.Ready;
	internal bool Enabled=>settings.Enabled;
	public bool Grounded{get;private set;}
	public Vector3 WindOrigin=>chest.position;public Vector3 WindHeading=>Flat(Motor.Body.rotation*Vector3.forward).normalized;
	public float WindSlope=>windSlope;public float HalfAngle=>settings.ConeAngle*.5f;
	public float CooldownRemaining=>cooldowns.Remaining(RodanSpecialKind.Gale,Time.time);
	public int Ticks{get;private set;}public int Beats{get;private set;}public int Knockbacks{get;private set;}public int Casts{get;private set;}
	public bool LastCastReleased{get;private set;}
	public event Action<RodanGalePhase>PhaseChanged;public event Action<Unit,float,float,int>DamageTick;
	readonly Dictionary<Unit,Contact>contacts=new Dictionary<Unit,Contact>(64);Collider[]nearby=new Collider[512];
	internal RodanGale(RodanCombat combat,RodanGaleSettings settings,RodanSpecialCooldowns cooldowns,RodanFlybyEffects effects){
		this.combat=combat;this.settings=settings;this.cooldowns=cooldowns;this.effects=effects;chest=Motor.Player.Rig.Bone("Chest");
		// A flat direction counts as inside the cone when its cosine to the heading is at least
		// cos(ConeAngle/2).
		cosine=Mathf.Cos(settings.ConeAngle*.5f*Mathf.Deg2Rad);cooldowns.Register(RodanSpecialKind.Gale,settings.Cooldown);
	}
	/// <summary>
	/// Falloff is linear and reaches zero at 500 units. At 125 units it is 0.75, so a tick there
	/// requests 0.24*0.75=0.18.
	/// </summary>
	public static float DamageFactor(float distance)=>Mathf.Clamp01(1-distance/500);
	static Vector3 Flat(Vector3 v)=>Vector3.ProjectOnPlane(v,Vector3.up);
	/// <summary>
	/// The slope is rise per unit of horizontal distance, limited to -0.67..0.42 when standing and
	/// -1.05..0.42 in flight.
	/// </summary>
	static float AimSlope(float slope,bool grounded){return Mathf.Clamp(slope,grounded?-.67f:-1.05f,.42f);}
	bool Enemy(Unit unit)=>RodanTabsBridge.Alive(unit)&&unit!=combat.Bridge.Owner&&unit.Team!=combat.Bridge.Owner.Team;
	bool CanFlyCast(){var s=Motor.State;
		return s==RodanState.WingFlap||s==RodanState.Glide||s==RodanState.AirTurn||s==RodanState.Accelerate||s==RodanState.PullUp;
	}
	bool CanStandCast(){var s=Motor.State;return s==RodanState.GroundIdle||s==RodanState.GroundTurn||s==RodanState.GroundWalk;}
	internal bool TryStart(Unit candidate,float now){
		if(!Enabled||Active||now<retryAfter||CooldownRemaining>0||Motor.AttackKind!=RodanAttackKind.None||!Enemy(candidate)||RodanReferences.Silenced(combat.Bridge.Owner))return false;
		bool grounded=!Motor.Airborne;
		if(grounded?!CanStandCast():(!CanFlyCast()||!Motor.GroundAvailable||Motor.AvoidingObstruction))return false;
		RodanTargetInfo info=RodanTargets.Info(candidate);
		// The target's attack point, seen from the chest, must be under 500 away in 3D and at
		// least 2 away horizontally. Standing also needs at most 215 horizontally, 70 vertically
		// and 88 degrees off heading. Flying needs at least 145, at most 66 degrees, and a speed
		// no higher than 1.23 times the effective cruise speed.
		Vector3 destination=info.AttackPoint(WindOrigin),delta=destination-WindOrigin,horizontal=Flat(delta);float distance=horizontal.magnitude;
		if(delta.sqrMagnitude>=500*500||distance<2)return false;
		if(grounded&&(distance>215||Mathf.Abs(delta.y)>70||Vector3.Angle(WindHeading,horizontal)>88))return false;
		if(!grounded&&(distance<145||Vector3.Angle(WindHeading,horizontal)>66||Motor.Speed>Motor.Settings.CruiseSpeed*Motor.FlightSpeedMultiplier*1.23f))return false;
		float slope=AimSlope(delta.y/distance,grounded);
		// Example: flying at horizontal 200 with a rise of -250, the slope -1.25 clamps to -1.05,
		// so -210 is expected, and the 40 unit miss fits within 29+60=89.
		if(Mathf.Abs(delta.y-distance*slope)>29+.3f*distance||Motor.TerrainBetween(WindOrigin,destination))return false;
		Grounded=grounded;target=candidate;aim=destination;facing=horizontal.normalized;
		height=Motor.Body.position.y;windSlope=slope;
		delivered=LastCastReleased=false;nextAim=nextGroundProbe=now;
		// The order is cleared first so that no earlier envelope or ground aim carries into the
		// one Guide writes.
		Motor.Order.Clear();SetPhase(RodanGalePhase.Face,now);Guide(now);return true;
	}
	/// <summary>
	/// Every phase change restarts the phase clock and motionAge, which Spread and Recover use as
	/// playback time.
	/// </summary>
	void SetPhase(RodanGalePhase phase,float now){Phase=phase;phaseSince=now;motionAge=0;var e=PhaseChanged;if(e!=null)e(phase);}
	void UpdateAim(float now,float step){
		// Aim refreshes at most every 0.18 s. A lost target is replaced by the nearest enemy
		// within 500 units and 67 degrees of the heading.
		if(now>=nextAim){nextAim=now+.18f;
			if(!Enemy(target)){RodanTargets.Refresh(.25f);float best=500*500;
				foreach(Unit unit in RodanTargets.Units)if(Enemy(unit)){Vector3 offset=RodanTabsBridge.Position(unit)-Motor.Body.position;if(offset.sqrMagnitude<best&&Vector3.Angle(WindHeading,Flat(offset))<=67){best=offset.sqrMagnitude;target=unit;}}
			}
			if(Enemy(target)){RodanTargetInfo known=RodanTargets.Info(target);
				// Lead a moving target by a short, bounded amount.
				aim=known.AttackPoint(WindOrigin);
				// Lead is 0.28 s of velocity, capped at 13 units.
				if(target.data.mainRig!=null)aim+=Vector3.ClampMagnitude(target.data.mainRig.velocity*.28f,13);
			}
		}
		// Facing is held when the aim is within 2 units horizontally, and, when flying during
		// Wind, whenever the aim is more than 75 degrees off heading.
		if(!Enemy(target))return;Vector3 d=aim-WindOrigin,horizontal=Flat(d);if(horizontal.sqrMagnitude<4||(!Grounded&&Phase==RodanGalePhase.Wind&&Vector3.Angle(WindHeading,horizontal)>75))return;
		facing=horizontal.normalized;
		// The slope eases toward the new aim at 0.72 per second.
		windSlope=Mathf.MoveTowards(windSlope,AimSlope(d.y/horizontal.magnitude,Grounded),step*.72f);
	}
	void Guide(float now){
		var order=Motor.Order;
		if(Grounded){order.FaceOnGround(Motor.Body.position+facing*100);return;}
		Vector3 ahead=Motor.Body.position+facing*Mathf.Max(85,Motor.Speed*1.15f);
		// Ground is probed every 0.16 s at least 85 units ahead. If ground is found the glide aims
		// there, 48 above it; otherwise it heads Home, 55 above the current ground. It never goes
		// below the height at which the cast started.
		if(now>=nextGroundProbe){nextGroundProbe=now+.16f;groundAhead=Motor.TryGroundHeight(ahead,out guideFloor);}
		order.Active=true;order.Glide=true;order.Waypoint=groundAhead?ahead:Motor.Home;
		order.Altitude=groundAhead?Mathf.Max(height,guideFloor+48):Mathf.Max(height,Motor.GroundHeight+55);
		order.MinimumRootAltitude=Mathf.Min(46,Motor.Settings.MinimumRootAltitude);order.MaximumBank=9;order.MaximumYawRate=26;
		// Speed drops to two thirds of the minimum air speed, floored at 21, and the same value is
		// allowed as the powered minimum.
		order.Speed=Mathf.Max(21,Motor.Settings.MinimumAirSpeed*.67f);order.AllowPoweredAirSpeed(order.Speed);
	}
	internal bool Tick(float now,float step){
		// If the motor leaves a castable state, the cast ends at once and cancels its effects
		// instead of fading.
		if((Grounded?!CanStandCast():!CanFlyCast())){Finish(now,true);return false;}
		if(Phase!=RodanGalePhase.Recover&&RodanReferences.Silenced(combat.Bridge.Owner))Recover(now);else if(Phase!=RodanGalePhase.Recover)UpdateAim(now,step);
		Guide(now);float time=now-phaseSince;
		switch(Phase){
		case RodanGalePhase.Face:
			// Face gives up after 6 s standing or 3.2 s flying. Spread starts once the heading is
			// within 19 degrees of facing.
			if(!Enemy(target)||time>(Grounded?6:3.2f)){Finish(now,false);return false;}
			if(Vector3.Angle(WindHeading,facing)<=19)SetPhase(RodanGalePhase.Spread,now);break;
		case RodanGalePhase.Spread:
			// Spread plays for 0.82 s of attack playback time, and the small epsilon lets float
			// sums that fall just short still complete.
			motionAge+=step*Motor.AttackPlaybackMultiplier;Pose.GaleOnGround=Grounded;
			Pose.GaleWeight=Mathf.SmoothStep(0,1,motionAge/SpreadSeconds);Pose.GaleTime=0;
			// The cast counts as delivered only when Spread completes with a live target, and the
			// tick and beat counters restart there.
			if(!Enemy(target))Recover(now);
			else if(motionAge>=SpreadSeconds-2.5e-4f){nextTick=1;nextBeat=0;delivered=true;Casts++;combat.Awakening.CountSpecialRelease();SetPhase(RodanGalePhase.Wind,now);}
			break;
		case RodanGalePhase.Wind:
			Pose.GaleWeight=1;Pose.GaleTime=Mathf.Min(3,time);
			// Wind lasts at least 3 s and until AfterPose has dealt tick 12.
			if(time>=3&&nextTick>12)Recover(now);break;
		case RodanGalePhase.Recover:
			motionAge+=step*Motor.AttackPlaybackMultiplier;
			// Recover fades from whatever weight was reached, so an interrupted Spread fades too,
			// over 0.68 s.
			Pose.GaleWeight=Mathf.SmoothStep(recoveryWeight,0,motionAge/RecoverSeconds);
			if(motionAge>=RecoverSeconds-2.5e-4f){Finish(now,false);return false;}break;
		}return true;
	}
	void Recover(float now){recoveryWeight=Pose.GaleWeight;effects.EndGale();SetPhase(RodanGalePhase.Recover,now);}
	internal void AfterPose(float now){
		if(Phase!=RodanGalePhase.Wind||!RodanTabsBridge.Alive(combat.Bridge.Owner)||RodanReferences.Silenced(combat.Bridge.Owner))return;
		// Ticks fall every 0.25 s from 0.25 to 3.0 s, and beats at 0.69 and 2.19 s. The loops
		// below catch up on every boundary crossed since the last call, sharing one contact set.
		float time=now-phaseSince+2.5e-4f;
		bool tick=nextTick<=12&&time>=nextTick*.25f;
		bool beat=nextBeat<BeatCount&&time>=.69f+nextBeat*1.5f;
		if(!tick&&!beat)return;
		Vector3 origin=WindOrigin,heading=WindHeading;
		FillContacts(origin,heading);
		// DamageTick receives the amount ApplySpecial returns, not the requested one.
		while(nextTick<=12&&time>=nextTick*.25f){foreach(var pair in contacts)if(Enemy(pair.Key)){var c=pair.Value;float damage=.24f*DamageFactor(c.Distance);float reported=RodanDamage.ApplySpecial(combat.Settings,combat.Bridge.Owner,pair.Key,heading,damage);var e=DamageTick;if(e!=null)e(pair.Key,c.Distance,reported,nextTick);}nextTick++;Ticks++;}
		while(nextBeat<BeatCount&&time>=.69f+nextBeat*1.5f){foreach(var pair in contacts)if(Enemy(pair.Key))Push(pair.Key,pair.Value,origin,heading);effects.GaleDownstroke(origin,heading,HalfAngle,windSlope,chest,settings.WingSound);nextBeat++;Beats++;}
	}
	void FillContacts(Vector3 origin,Vector3 forward){
		contacts.Clear();int n=Physics.OverlapSphereNonAlloc(origin,500,nearby,ContactMask,QueryTriggerInteraction.Ignore);
		// A full buffer may have dropped hits, so the query repeats with an allocating overlap.
		// The buffer then grows to the next power of two above the count, at most 4096; for
		// example, 600 colliders give 1024.
		if(n<nearby.Length){for(int i=0;i<n;i++)Admit(nearby[i],origin,forward);}
		else{var all=Physics.OverlapSphere(origin,500,ContactMask,QueryTriggerInteraction.Ignore);foreach(Collider collider in all)Admit(collider,origin,forward);
			int size=Mathf.Min(4096,Mathf.NextPowerOfTwo(all.Length+1));if(size>nearby.Length)nearby=new Collider[size];}
	}
	void Admit(Collider collider,Vector3 origin,Vector3 forward){
		if(!RodanTargets.DamageShape(collider))return;
		var b=collider.bounds;Vector3 delta=b.center-origin;float along=Vector3.Dot(delta,forward);
		// This rejects a box whose extent along the flat forward axis cannot reach past the
		// origin.
		if(along+Vector3.Dot(b.extents,new Vector3(Mathf.Abs(forward.x),0,Mathf.Abs(forward.z)))<=0)return;
		Unit unit=RodanTargets.Owner(collider);if(!Enemy(unit))return;
		// Three points are tried in turn, stopping at the first accepted: the surface nearest the
		// origin, then the surface near the slope-line point at the box's forward distance, then
		// the surface near the box centre.
		Vector3 surface=RodanTargets.Surface(collider,origin);if(ConsiderPoint(unit,origin,forward,surface))return;
		Vector3 alongPoint=origin+forward*Mathf.Max(1,along)+Vector3.up*(Mathf.Max(1,along)*windSlope);
		Vector3 surfaceAlong=RodanTargets.Surface(collider,alongPoint);if(!ConsiderPoint(unit,origin,forward,surfaceAlong))ConsiderPoint(unit,origin,forward,RodanTargets.Surface(collider,b.center));
	}
	bool ConsiderPoint(Unit unit,Vector3 origin,Vector3 forward,Vector3 point){
		Vector3 delta=point-origin;float distance=delta.magnitude;Vector3 horizontal=Flat(delta);float along=horizontal.magnitude;
		// A point must be within 500, at least 0.1 away horizontally, inside the cone, and within
		// the vertical band around the slope line.
		if(distance>=500||along<.1f||Vector3.Dot(horizontal,forward)<along*cosine)return false;
		if(Mathf.Abs(delta.y-windSlope*along)>29+.3f*along)return false;
		// A unit already holding an equal or nearer point counts as hit without a terrain check,
		// and only a nearer point replaces it.
		Contact retained;if(contacts.TryGetValue(unit,out retained)&&retained.Distance<=distance)return true;
		if(Motor.TerrainBetween(origin,point))return false;
		contacts[unit]=new Contact{Distance=distance,Point=point};return true;
	}
	void Push(Unit unit,Contact contact,Vector3 origin,Vector3 forward){
		// Lighter units are pushed harder. With a mass ratio of 0.01, the ratio to the power 0.28
		// is about 0.28, giving weight 0.72, about 17.9 horizontal impulse and 6.2 lift, all then
		// scaled by the falloff to the power 0.8.
		RodanTargetInfo info=RodanTargets.Info(unit);float weight=Mathf.Clamp01(1-Mathf.Pow(info.Mass/Mathf.Max(1,RodanReferences.RodanMass),.28f));
		float falloff=Mathf.Pow(DamageFactor(contact.Distance),.8f);
		Vector3 radial=Flat(contact.Point-origin).normalized;
		Vector3 impulse=(forward*.72f+radial*.28f).normalized*Mathf.Lerp(2.3f,24,weight);
		RodanDamage.ApplyImpulse(info,(impulse+Vector3.up*Mathf.Lerp(.45f,8.4f,weight))*falloff,30);
		Knockbacks++;
	}
	void Clear(bool cancelEffects){Pose.GaleWeight=Pose.GaleTime=0;Motor.Order.Clear();
		if(Grounded&&CanStandCast())Motor.RequestGroundMove(Vector3.zero);
		contacts.Clear();target=null;Array.Clear(nearby,0,nearby.Length);if(cancelEffects)effects.ClearGaleEffects();else effects.EndGale();}
	/// <summary>
	/// Every finish sets a 5 s retry delay, but the cooldown starts only for a released wind.
	/// </summary>
	void Finish(float now,bool cancelEffects){LastCastReleased=delivered;if(delivered)cooldowns.Start(RodanSpecialKind.Gale,now);
		retryAfter=now+5;Clear(cancelEffects);SetPhase(RodanGalePhase.Ready,now);}
	/// <summary>
	/// Drops any cast without starting the cooldown and lifts the retry delay.
	/// </summary>
	internal void ResetBattle(){if(Active){Clear(true);SetPhase(RodanGalePhase.Ready,Time.time);}retryAfter=0;}
	struct Contact{public float Distance;public Vector3 Point;}
}
}
