using System; using System.Linq; using System.Collections.Generic; using UnityEngine; using Landfall.TABS; using ShowaRodan1956.Motion;
namespace ShowaRodan1956.Mvp {
 [UnityEngine.DisallowMultipleComponent]
 public sealed class RodanClawExposure:UnityEngine.MonoBehaviour{
  Unit victim;bool applied;float nextCheck;
  /// <summary>
  /// Exposure counts only while the marker is set and the unit is still alive.
  /// </summary>
  public static bool Has(Unit unit){
   var e=unit==null?null:unit.GetComponent<RodanClawExposure>();
   return e!=null&&e.applied&&RodanTabsBridge.Alive(unit);
  }
  public static void Mark(Unit unit){
   if(!RodanTabsBridge.Alive(unit))return;
   var e=unit.GetComponent<RodanClawExposure>();if(e==null)e=unit.gameObject.AddComponent<RodanClawExposure>();
   e.victim=unit;e.applied=true;
  }
  /// <summary>
  /// The check runs at most every 0.25 s of unscaled time. The component removes itself once the
  /// victim is dead, the game state service is missing or the game leaves the battle state.
  /// </summary>
  void Update(){
   if(Time.unscaledTime<nextCheck)return;
   nextCheck=Time.unscaledTime+.25f;
   Landfall.TABS.GameState.GameStateManager game;try{game=ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();}catch(KeyNotFoundException){game=null;}
   if(!RodanTabsBridge.Alive(victim)||game==null||game.GameState!=Landfall.TABS.GameState.GameState.BattleState){applied=false;UnityEngine.Object.Destroy(this);}
  }
 }
 public static class RodanDamage {
  public static RodanDamageRoll Resolve(RodanCombatSettings settings,RodanAttackKind kind,Unit victim,float sample){
   // With a maximum health of zero, HealthFraction is 0 and no healthy Flyby bonus applies.
   float maximum=victim.data.maxHealth,health=victim.data.health;
   // The sample is clamped to 0..1 and interpolated between the kind's minimum and maximum
   // multipliers, so the same sample gives the same roll. With the defaults, Flyby at .5 gives 4.3
   // × 9000 = 38700, and 50310 against an enemy above half health.
   var roll=new RodanDamageRoll{Multiplier=Mathf.Lerp(settings.Minimum(kind),settings.Maximum(kind),Mathf.Clamp01(sample)),
    HealthBefore=health,HealthFraction=maximum>0f?health/maximum:0f,Exposed=RodanClawExposure.Has(victim)};
   roll.HealthyFlyby=kind==RodanAttackKind.Flyby&&maximum>0f&&health>maximum*.5f;
   // Claw exposure is +10%; Flyby against a healthy enemy is +30%.
   roll.Amount=settings.BaseAttack*roll.Multiplier*(roll.Exposed?1f+settings.ClawExposureBonus:1f)*(roll.HealthyFlyby?1f+settings.FlybyHealthyBonus:1f);
   return roll;
  }
  public static RodanDamageRoll Apply(RodanCombatSettings settings,RodanAttackKind kind,Unit attacker,Unit victim,Vector3 direction,float sample) {
   // The ×1.2 awakening factor applies after Resolve, so only Amount changes. Exposure is marked
   // after the claw hit, so that hit's own bonus applies only to later hits.
   var roll=Resolve(settings,kind,victim,sample);if(RodanAwakening.IsEnhanced(attacker))roll.Amount*=1.2f;
   victim.data.healthHandler.TakeDamage(roll.Amount,direction,attacker,DamageType.Flesh);
   if(kind==RodanAttackKind.Claw)RodanClawExposure.Mark(victim);return roll;}
  public static Vector3 Impulse(RodanCombatSettings settings,RodanAttackKind kind,float mass,Vector3 heading) {
   // Beak never knocks back. scale = 1 − (mass / (0.8 × RodanMass))^0.35, clamped to 0..1. A mass
   // of zero gives 1, and a mass of 0.8 × RodanMass or more gives 0, which leaves only the minimum
   // push.
   if(kind==RodanAttackKind.Beak)return Vector3.zero;float scale=Mathf.Clamp01(1f-Mathf.Pow(mass/Mathf.Max(1f,RodanReferences.RodanMass*.8f),.35f));
   float horizontal=kind==RodanAttackKind.Wing?Mathf.Lerp(2f,settings.WingHorizontalKick,scale):Mathf.Lerp(1f,kind==RodanAttackKind.Flyby?14:7,scale);
   float vertical=kind==RodanAttackKind.Wing?Mathf.Lerp(1.5f,settings.WingVerticalKick,scale):scale*(kind==RodanAttackKind.Flyby?4:2);
   // The heading is flattened onto the ground plane. A purely vertical heading normalizes to zero
   // and leaves only the upward part.
   var forward=Vector3.ProjectOnPlane(heading,Vector3.up).normalized;return forward*horizontal+Vector3.up*vertical;
  }
  /// <summary>
  /// No roll happens here. The damage is a fixed multiplier of BaseAttack, with ×1.74 when awakened
  /// and the claw exposure bonus, but no healthy Flyby bonus.
  /// </summary>
  internal static float ApplySpecial(RodanCombatSettings settings,Unit attacker,Unit victim,Vector3 direction,float multiplier){
   float amount=settings.BaseAttack*multiplier;
   if(RodanAwakening.IsEnhanced(attacker))amount*=1.74f;
   if(RodanClawExposure.Has(victim))amount*=1f+settings.ClawExposureBonus;
   victim.data.healthHandler.TakeDamage(amount,direction,attacker,DamageType.Flesh);return amount;
  }
  internal static float LavaScale(float flybyAmount,bool awakened)
      =>flybyAmount*RodanLavaSettings.HitMultiplier*(awakened?1.74f:1f);
  /// <summary>
  /// The lava hit reuses a full Flyby roll, bonuses included, before LavaScale is applied.
  /// </summary>
  internal static float ApplyLava(RodanCombatSettings settings,Unit attacker,Unit victim,Vector3 direction,float sample){
   var roll=Resolve(settings,RodanAttackKind.Flyby,victim,sample);
   float amount=LavaScale(roll.Amount,RodanAwakening.IsEnhanced(attacker));
   victim.data.healthHandler.TakeDamage(amount,direction,attacker,DamageType.Flesh);
   return amount;
  }
  // Cap only the speed this hit adds. Native overlaps may already have exceeded
  // ordinary clamps; clamping the final velocity would then silently erase force.
  internal static void ApplyImpulse(RodanTargetInfo target,Vector3 delta,float cap){
   foreach(var body in target.Bodies){
    if(body==null||body.isKinematic)continue;
    var before=body.velocity;
    // The limit is the larger of the body's current speed and cap. At speed 10, cap 6 and a
    // same-direction delta of 5, nothing is added. At speed 2 with a delta of 10, the result is
    // clamped to 6, so 4 is added. Null and kinematic bodies are skipped.
    var inline=Vector3.ClampMagnitude(before+delta,Mathf.Max(before.magnitude,cap))-before;
    body.AddForce(inline,ForceMode.VelocityChange);
   }
  }
 }
}
