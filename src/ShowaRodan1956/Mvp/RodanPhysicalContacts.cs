/*
 * Sends Rodan's collision contacts to combat and fits the game's unit placement to Rodan's
 * footprint. Harmony postfixes installed by Install resize the placed unit's placement boxes,
 * refuse spots whose footprint overlaps another unit, and stretch and shift the placement cursor.
 */
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
namespace ShowaRodan1956.Mvp
{
 public sealed class RodanPhysicalContacts : MonoBehaviour
 {
  RodanCombat combat;
  public void Initialize(RodanCombat value){combat=value;}
  void OnCollisionEnter(Collision collision){Report(collision);}
  /// <summary>
  /// Stay also reports, so a sustained touch reaches combat on each physics step, not only the
  /// first.
  /// </summary>
  void OnCollisionStay(Collision collision){Report(collision);}
  void Report(Collision collision)
  {
   if(combat==null)return;
   for(int i=0;i<collision.contactCount;++i)
   {
    var point=collision.GetContact(i);
    // Combat gets Rodan's own collider first; if neither collider lies under this transform, the
    // contact is ignored.
    if(point.thisCollider!=null&&point.thisCollider.transform.IsChildOf(transform))combat.PhysicalContact(point.thisCollider,point.otherCollider);
    else if(point.otherCollider!=null&&point.otherCollider.transform.IsChildOf(transform))combat.PhysicalContact(point.otherCollider,point.thisCollider);
   }
  }
 }
 public static class RodanPlacement
 {
  static readonly FieldInfo cursorObject=AccessTools.Field(typeof(PlacementCursor),"m_cursorObject");
  /// <summary>
  /// Footprint checks share this buffer, so one query sees at most 256 overlaps.
  /// </summary>
  static readonly Collider[] occupied=new Collider[256];
  public static void Install(Harmony hooks)
  {
   hooks.Patch(AccessTools.Method(typeof(BrushBehaviourBase),"PlaceUnitBox"),null,new HarmonyMethod(typeof(RodanPlacement),"Placed"));
   hooks.Patch(AccessTools.Method(typeof(BrushBehaviourBase),"CanPlace"),null,new HarmonyMethod(typeof(RodanPlacement),"CheckFootprint"));
   hooks.Patch(AccessTools.Method(typeof(PlacementCursor),"ChangedUnitBrush"),null,new HarmonyMethod(typeof(RodanPlacement),"CursorChanged"));
   hooks.Patch(AccessTools.Method(typeof(PlacementCursor),"Update"),null,new HarmonyMethod(typeof(RodanPlacement),"CursorUpdated"));
  }
  /// <summary>
  /// Both a layer/name pair and a DestroyOnBattle component must match.
  /// </summary>
  public static bool IsPlacementObject(Component c){return c!=null&&((c.gameObject.layer==23&&c.name=="UnitBox")||(c.gameObject.layer==24&&c.name=="RaycastCube"))&&c.GetComponent<DestroyOnBattle>()!=null;}
  static void Placed(Unit __0){if(__0!=null&&__0.unitBlueprint==RodanPlugin.Blueprint)Refresh(__0);}
  public static void Refresh(Unit unit)
  {
   var scale=unit.transform.lossyScale;
   foreach(var box in unit.GetComponentsInChildren<BoxCollider>(true))if(IsPlacementObject(box))
   {
    box.transform.localPosition=Vector3.zero;box.transform.localRotation=Quaternion.identity;box.transform.localScale=Vector3.one;
    // Dividing by lossy scale keeps the world size equal to the footprint: at scale 2 a size of 10
    // becomes local 5.
    var f=RodanAssets.Footprint;box.center=new Vector3(f.center.x/scale.x,f.center.y/scale.y,f.center.z/scale.z);
    box.size=new Vector3(f.size.x/scale.x,f.size.y/scale.y,f.size.z/scale.z);box.enabled=true;
   }
   // Later physics queries see the resized boxes without waiting for the next step.
   Physics.SyncTransforms();
  }
  public static Vector3 RootFromCursor(Vector3 position,Quaternion rotation)
  {
   var offset=RodanPlugin.Blueprint.UnitBase.GetComponent<Unit>().PlacementSquare.Offset;offset.y=0;
   // With offset (0,0,5), identity rotation and cursor (0,0,10), the root is (0,0,5).
   return position-rotation*offset;
  }
  static void CheckFootprint(UnitBlueprint __0,ref Vector3 __2,Quaternion __3,ref bool __result)
  {
   // Only turns an earlier yes into no, and only for Rodan.
   if(!__result || RodanPlugin.Blueprint==null || __0!=RodanPlugin.Blueprint)return;
   var root=RootFromCursor(__2,__3);
   var center=root+__3*RodanAssets.Footprint.center;
   Physics.SyncTransforms();
   // Triggers are ignored; any hit with a Unit parent refuses the spot.
   int n=Physics.OverlapBoxNonAlloc(center,RodanAssets.Footprint.extents,occupied,__3,1<<23,QueryTriggerInteraction.Ignore);
   // A full buffer may hide further overlaps, so the spot is refused.
   if(n==occupied.Length){__result=false;return;}
   for(int i=0;i<n;++i)if(occupied[i].GetComponentInParent<Unit>()!=null){__result=false;return;}
  }
  static void CursorChanged(PlacementCursor __instance,UnitBlueprint __0)
  {if(__0!=null&&__0==RodanPlugin.Blueprint)ApplyCursor(__instance);}
  static void CursorUpdated(PlacementCursor __instance)
  {
   if(!RodanPlugin.Ready)return;
   var service=ServiceLocator.GetService<GameModeService>();
   // Runs after every cursor Update, so the cursor is refit each frame while the active brush
   // spawns Rodan.
   if(service!=null&&service.CurrentGameMode!=null&&service.CurrentGameMode.Brush!=null&&service.CurrentGameMode.Brush.UnitToSpawn==RodanPlugin.Blueprint)ApplyCursor(__instance);
  }
  static void ApplyCursor(PlacementCursor cursor)
  {
   var obj=cursorObject.GetValue(cursor) as Transform;if(obj==null)return;
   // Width and depth take the footprint size; height keeps its current value.
   var scale=obj.localScale;var f=RodanAssets.Footprint;scale.x=f.size.x;scale.z=RodanAssets.Footprint.size.z;obj.localScale=scale;
   var center=RodanAssets.Footprint.center;center.y=0;
   var rodanOffset=RodanPlugin.Blueprint.UnitBase.GetComponent<Unit>().PlacementSquare.Offset;rodanOffset.y=0;
   // The horizontal gap between footprint center and placement offset, turned by the cursor's
   // rotation, moves the cursor object off the cursor at its own height.
   var delta=obj.rotation*(center-rodanOffset);
   var position=cursor.transform.position+delta;position.y=obj.position.y;obj.position=position;
  }
 }
}
