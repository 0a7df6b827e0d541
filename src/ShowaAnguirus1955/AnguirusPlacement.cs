/*
 * Fits the Anguirus boss into TABS unit placement using the plugin's Footprint box. Install adds
 * three Harmony postfixes: after a unit box is placed, the boss's native marker colliders are
 * resized to the footprint; when placement is checked, a box overlap on layer 23 rejects spots
 * where the footprint touches another unit; and each cursor update stretches and shifts the cursor
 * object to show the footprint. Each path acts only when the plugin is ready and the blueprint in
 * play is the boss blueprint.
 */
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace ShowaAnguirus1955 {
static class AnguirusPlacement {
  static readonly FieldInfo CursorObject = AccessTools.Field(typeof(PlacementCursor), "m_cursorObject");
  /// <summary>
  /// Shared buffer for CheckFootprint; a query that fills all 128 slots is treated as unverifiable.
  /// </summary>
  static readonly Collider[] Overlaps = new Collider[128];

  internal static void Install(Harmony hooks) {
    hooks.Patch(AccessTools.Method(typeof(BrushBehaviourBase), nameof(BrushBehaviourBase.PlaceUnitBox)),
      postfix: new HarmonyMethod(typeof(AnguirusPlacement), nameof(Placed)));
    hooks.Patch(AccessTools.Method(typeof(BrushBehaviourBase), nameof(BrushBehaviourBase.CanPlace)),
      postfix: new HarmonyMethod(typeof(AnguirusPlacement), nameof(CheckFootprint)));
    hooks.Patch(AccessTools.Method(typeof(PlacementCursor), "Update"),
      postfix: new HarmonyMethod(typeof(AnguirusPlacement), nameof(ShowFootprint)));
  }

  // Identify Landfall's placement helper volumes by layer, name and component,
  // not by this custom blueprint.
  internal static bool NativeMarker(Collider collider) {
    // && binds tighter than ||, so the two layer and name pairs are alternatives, and
    // DestroyOnBattle is required for either.
    return (collider.gameObject.layer == 23 && collider.name == "UnitBox" || collider.gameObject.layer == 24 && collider.name == "RaycastCube")
      && collider.GetComponent<DestroyOnBattle>() != null;
  }

  // Landfall's cursor collision helper, or anything parented below a placement cursor.
  internal static bool CursorHelper(Collider collider) {
    return collider.name == "CursorCollisionCheck" || collider.GetComponentInParent<PlacementCursor>() != null;
  }

  internal static void Refresh(Unit unit) {
    var footprint = AnguirusPlugin.Footprint;
    var scale = unit.transform.lossyScale;
    foreach(var marker in unit.GetComponentsInChildren<BoxCollider>(true)) {
      if(!NativeMarker(marker)) continue;
      marker.transform.localPosition = Vector3.zero;
      marker.transform.localRotation = Quaternion.identity;
      marker.transform.localScale = Vector3.one;
      // The marker transform is reset first, then footprint values are divided by the unit's world
      // scale so the box ends at the footprint's world size: footprint size 6 on a unit scaled 2
      // gives a local size of 3. Inactive children are included.
      marker.center = new Vector3(footprint.center.x / scale.x,
        footprint.center.y / scale.y, footprint.center.z / scale.z);
      marker.size = new Vector3(footprint.size.x / scale.x,
        footprint.size.y / scale.y, footprint.size.z / scale.z);
      marker.enabled = true;
    }
  }

  static void Placed(Unit __0) {
    if(__0 != null && AnguirusPlugin.Ready && __0.unitBlueprint == AnguirusPlugin.Blueprint) Refresh(__0);
  }

  static Vector3 CursorOffset() {
    // Only the horizontal part of the unit's placement offset is kept, since both the footprint
    // check and the cursor measure from the cursor point.
    var offset = AnguirusPlugin.Blueprint.UnitBase.GetComponent<Unit>().PlacementSquare.Offset;
    offset.y = 0f;
    return offset;
  }

  static void CheckFootprint(UnitBlueprint __0, ref Vector3 __2, Quaternion __3, ref bool __result) {
    // Runs after the native check and can only turn a true result into false.
    if(!__result || !AnguirusPlugin.Ready || __0 != AnguirusPlugin.Blueprint) return;
    // Reject the placement when the boss footprint overlaps any unit.
    var resolved = AnguirusPlugin.Footprint;
    var position = __2 + __3 * (resolved.center - CursorOffset());
    // Pushes pending transform changes into physics so the overlap sees current positions of
    // recently moved units.
    Physics.SyncTransforms();
    int found = Physics.OverlapBoxNonAlloc(position, resolved.extents, Overlaps, __3, 1 << 23, QueryTriggerInteraction.Ignore);
    if(found == Overlaps.Length) {
      __result = false;
      AnguirusPlugin.Log?.LogWarning("Rejected Anguirus placement: collider query capacity is too small to verify its footprint.");
    }
    for(var i = 0; i < found && __result; ++i) {
      if(Overlaps[i].GetComponentInParent<Unit>() != null) __result = false;
    }
  }

  static void ShowFootprint(PlacementCursor __instance) {
    if(!AnguirusPlugin.Ready) return;
    var service = ServiceLocator.GetService<GameModeService>();
    if(service == null || service.CurrentGameMode == null || service.CurrentGameMode.Brush == null ||
      service.CurrentGameMode.Brush.UnitToSpawn != AnguirusPlugin.Blueprint) return;
    var cursor = CursorObject.GetValue(__instance) as Transform;
    if(cursor == null) return;
    var footprint = AnguirusPlugin.Footprint;
    // The footprint's X/Z size is applied to the cursor while its Y scale is kept.
    cursor.localScale = new Vector3(footprint.size.x, cursor.localScale.y, footprint.size.z);
    var local = footprint.center - CursorOffset();
    local.y = 0f;
    var position = __instance.transform.position + cursor.rotation * local;
    // Keep the cursor's own height; only X/Z follow the footprint.
    position.y = cursor.position.y;
    cursor.position = position;
  }
}
}
