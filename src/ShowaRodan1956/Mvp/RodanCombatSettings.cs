/*
 * Builds the combat tuning from a BepInEx config. Each float field is bound under "BasicCombat"
 * with its field initializer as the default, then checked and clamped. The per-kind lookups choose
 * Wing, Claw or Beak values and fall through to the Flyby values for any other kind.
 */
using System; using System.Reflection; using BepInEx.Configuration; using UnityEngine; using ShowaRodan1956.Motion;
namespace ShowaRodan1956.Mvp {
 /// <summary>Rodan combat tuning. Damage ranges roll independently per struck enemy.</summary>
 public sealed class RodanCombatSettings {
  public float BaseAttack=9000f;public float SearchRadius=4000f;public float TargetRefresh=0.25f;public float TargetHold=2.5f;
  public float RunUp=165f;public float ExitDistance=150f;public float MaximumAttackGap=11.5f;public float DisengageSeconds=0.65f;
  public float BeakCooldown=3f,ClawCooldown=4.5f,WingCooldown=6f,FlybyCooldown=7.5f;
  public float BeakMinMultiplier=1.5f,BeakMaxMultiplier=1.9f,ClawMinMultiplier=0.9f,ClawMaxMultiplier=1.35f;
  public float WingMinMultiplier=0.3f,WingMaxMultiplier=0.65f,FlybyMinMultiplier=3.6f,FlybyMaxMultiplier=5f;
  public float ClawExposureBonus=.10f,FlybyHealthyBonus=.30f;public float WingHorizontalKick=18f,WingVerticalKick=18f;
  public float BeakRadius=2.8f,ClawRadius=4.2f,WingRadius=7f,FlybyRadius=4.2f;public float SurfaceClearance=1.2f,Recovery=.55f,RouteTimeout=14f;

  /// <summary>
  /// Load walks the public float fields with reflection. Adding a float field therefore adds a
  /// config entry with no other change.
  /// </summary>
  public static RodanCombatSettings Load(ConfigFile c){
   var s=new RodanCombatSettings();
   foreach(FieldInfo f in typeof(RodanCombatSettings).GetFields()) if(f.FieldType==typeof(float)){
    float v=c.Bind("BasicCombat",f.Name,(float)f.GetValue(s),"Rodan combat tuning. Damage ranges roll independently per struck enemy.").Value;
    // Zero counts as invalid here as well as negatives, so no cooldown, radius or multiplier can
    // be disabled by setting it to 0.
    if(float.IsNaN(v)||float.IsInfinity(v)||v<=0f) throw new System.ArgumentException("Invalid Rodan combat setting "+f.Name);
    f.SetValue(s,v);
   }
   // Only the min/max pairing is checked across fields. A min above its max throws rather than
   // being swapped.
   if(s.BeakMaxMultiplier<s.BeakMinMultiplier||s.ClawMaxMultiplier<s.ClawMinMultiplier||s.WingMaxMultiplier<s.WingMinMultiplier||s.FlybyMaxMultiplier<s.FlybyMinMultiplier)throw new System.ArgumentException("Rodan maximum damage multiplier must be at least its minimum");
   // These two clamps run after binding and override the config value silently. A configured gap
   // of 20 becomes 15, and a refresh of .1 becomes .2.
   s.MaximumAttackGap=Mathf.Min(15f,s.MaximumAttackGap);s.TargetRefresh=Mathf.Max(.2f,s.TargetRefresh);return s;
  }
  /// <summary>
  /// The configured cooldowns are scaled by 0.7. With the defaults, Beak 3 gives 2.1 s and Flyby
  /// 7.5 gives 5.25 s. None also falls through to the Flyby value.
  /// </summary>
  public float Cooldown(RodanAttackKind k)=>0.7f*(k==RodanAttackKind.Wing?WingCooldown:k==RodanAttackKind.Claw?ClawCooldown:k==RodanAttackKind.Beak?BeakCooldown:FlybyCooldown);
  public float Minimum(RodanAttackKind k)=>k==RodanAttackKind.Wing?WingMinMultiplier:k==RodanAttackKind.Claw?ClawMinMultiplier:k==RodanAttackKind.Beak?BeakMinMultiplier:FlybyMinMultiplier;
  public float Maximum(RodanAttackKind k)=>k==RodanAttackKind.Wing?WingMaxMultiplier:k==RodanAttackKind.Claw?ClawMaxMultiplier:k==RodanAttackKind.Beak?BeakMaxMultiplier:FlybyMaxMultiplier;
  /// <summary>
  /// Damage draws a fresh multiplier on each call. With the defaults, Beak gives 9000 × 1.5..1.9,
  /// that is 13500 to 17100.
  /// </summary>
  public float Damage(RodanAttackKind k)=>BaseAttack*UnityEngine.Random.Range(Minimum(k),Maximum(k));
  public float Radius(RodanAttackKind k)=>k==RodanAttackKind.Wing?WingRadius:k==RodanAttackKind.Claw?ClawRadius:k==RodanAttackKind.Beak?BeakRadius:FlybyRadius;
 }
}
