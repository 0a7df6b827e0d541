/*
 * Holds Rodan's flight tuning, read from JSON and checked by Validate before LoadJson returns it,
 * plus a record of head and foot positions for an attack window. Validate first rejects any bad
 * float field, then checks that related fields are in order.
 */
using System; using System.Collections; using System.Collections.Generic; using UnityEngine;
namespace ShowaRodan1956.Motion {
 [Serializable] public sealed class RodanFlightSettings{
  public float GroundSpeed=2.284946f;public float MinimumAirSpeed=35f;public float CruiseSpeed=75f;public float FastSpeed=125f;
  public float DiveSpeed=160f;public float Acceleration=12f;public float Braking=14f;public float VerticalAcceleration=18f;
  public float MaxClimb=32f;public float MaxDescent=25f;public float Response=.65f;public float CruiseAltitude=120f;
  public float MinimumRootAltitude=55f;public float MaximumAltitude=450f;public float MaximumYawRate=20f;public float YawAcceleration=30f;
  public float LateralAcceleration=26f;public float MaximumBank=35f;public float ProbeInterval=.16f;public float LookAhead=1.5f;
  public float OrbitRadius=220f;public float TargetRefresh=.4f;public float TargetHold=1.8f;public bool AutoTargeting;
  public bool AutoTakeoffOnBattle=true;public bool BasicFlightOnly=true;
  /// <summary>
  /// The reflection pass covers only public float fields, so the bool flags are never checked. Any
  /// NaN, infinite or negative value throws, and so does zero, except for MaximumBank, which may be
  /// zero.
  /// </summary>
  public void Validate(){foreach(var f in typeof(RodanFlightSettings).GetFields(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public))if(f.FieldType==typeof(float)){float v=(float)f.GetValue(this);if(Single.IsNaN(v)||Single.IsInfinity(v)||v<0f||(v==0f&&f.Name!="MaximumBank"))throw new ArgumentOutOfRangeException(f.Name);}
   // Required ordering: MinimumAirSpeed ≤ CruiseSpeed ≤ FastSpeed ≤ DiveSpeed, and 40 ≤
   // MinimumRootAltitude ≤ CruiseAltitude ≤ MaximumAltitude. ProbeInterval must be at least .08
   // and MaximumBank at most 40. For example, CruiseSpeed 30 with MinimumAirSpeed 35 throws.
   if(GroundSpeed<=0f||MinimumAirSpeed<=0f||CruiseSpeed<MinimumAirSpeed||FastSpeed<CruiseSpeed||DiveSpeed<FastSpeed||Acceleration<=0f||Braking<=0f||Response<=0f||ProbeInterval<.08f||MinimumRootAltitude<40f||CruiseAltitude<MinimumRootAltitude||MaximumAltitude<CruiseAltitude||MaximumBank>40f||MaximumBank<0f)throw new ArgumentOutOfRangeException("Rodan flight settings");}
  /// <summary>
  /// A null result from JsonUtility throws before validation. Otherwise the object is returned only
  /// after Validate passes.
  /// </summary>
  public static RodanFlightSettings LoadJson(string file){var s=JsonUtility.FromJson<RodanFlightSettings>(System.IO.File.ReadAllText(file));if(s==null)throw new ArgumentException("Rodan flight settings JSON");s.Validate();return s;}
 }
 public sealed class RodanAttackWindow{public string Kind;public int Sequence;public Vector3 Head,LeftFoot,RightFoot;}
}
