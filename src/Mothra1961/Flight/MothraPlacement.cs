/*
 * Makes the game's placement system treat a Mothra unit as one large rectangular footprint.
 * Install sets the shared static Footprint, so it must run before any patched callback reads it.
 * After a unit is placed, its native placement boxes are resized to the footprint. CanPlace is
 * vetoed when that footprint overlaps another unit's box. The brush cursor is stretched and
 * shifted to match.
 */
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace Mothra1961.Flight
{
    internal static class MothraPlacement
    {
        static readonly FieldInfo cursorObject = AccessTools.Field(typeof(PlacementCursor), "m_cursorObject");
        public static Bounds Footprint { get; private set; }

        public static void Install()
        {
            // The raw values are scaled by 0.55, giving centre (0, 7.15, -2.75), size (129.8,
            // 16.5, 49.5) and extents (64.9, 8.25, 24.75).
            Footprint = new Bounds(
                new Vector3(0f, 13f, -5f) * 0.55f,
                new Vector3(236f, 30f, 90f) * 0.55f);
            var harmony = new Harmony("cynovo.kaiju.mothra1961.placement");
            harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase), "PlaceUnitBox"),
                postfix: new HarmonyMethod(typeof(MothraPlacement), "Placed"));
            harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase), "CanPlace"),
                postfix: new HarmonyMethod(typeof(MothraPlacement), "CheckFootprint"));
            harmony.Patch(AccessTools.Method(typeof(PlacementCursor), "ChangedUnitBrush"),
                postfix: new HarmonyMethod(typeof(MothraPlacement), "CursorChanged"));
            harmony.Patch(AccessTools.Method(typeof(PlacementCursor), "Update"),
                postfix: new HarmonyMethod(typeof(MothraPlacement), "CursorUpdated"));
        }

        public static bool IsNativePlacementObject(Component c)
        {
            if (c == null)
            {
                return false;
            }

            var go = c.gameObject;
            // Both the layer-and-name pair and a DestroyOnBattle component must match, so other
            // box colliders on the unit are left alone.
            return ((go.layer == 23 && go.name == "UnitBox") || (go.layer == 24 && go.name == "RaycastCube")) &&
                   go.GetComponent<DestroyOnBattle>() != null;
        }

        static void Placed(Unit __0)
        {
            if (MothraPlugin.Blueprint != null && __0 != null && __0.unitBlueprint == MothraPlugin.Blueprint)
            {
                Refresh(__0);
            }
        }

        public static void Refresh(Unit unit)
        {
            var rootScale = unit.transform.lossyScale;
            foreach (var collider in unit.GetComponentsInChildren<BoxCollider>(true))
            {
                if (!IsNativePlacementObject(collider))
                {
                    continue;
                }

                var t = collider.transform;
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
                var center = Footprint.center;
                var controller = unit.GetComponent<MothraFlightController>();
                if (controller != null)
                {
                    // Moves the box down relative to the unit's height. With the unit at y 20 and
                    // GroundHeight 0, centre y becomes 7.15 - 20 = -12.85.
                    center.y += controller.GroundHeight - unit.transform.position.y;
                }

                // Dividing by the root's lossy scale undoes that scaling. With a root scale of 2,
                // size.x is stored as 64.9.
                collider.center = new Vector3(
                    center.x / rootScale.x,
                    center.y / rootScale.y,
                    center.z / rootScale.z);
                collider.size = new Vector3(
                    Footprint.size.x / rootScale.x,
                    Footprint.size.y / rootScale.y,
                    Footprint.size.z / rootScale.z);
                collider.enabled = true;
            }
            // Pushes the moved colliders into physics now, so overlap queries in the same frame
            // see them.
            Physics.SyncTransforms();
        }

        public static Vector3 RootFromCursor(UnitBlueprint blueprint, Vector3 position, Quaternion rotation)
        {
            // Only the horizontal part of the placement offset is removed. An offset of (0, 1, 3)
            // with no rotation turns a cursor at (10, 0, 10) into a root at (10, 0, 7).
            var offset = blueprint.UnitBase.GetComponent<Unit>().PlacementSquare.Offset;
            offset.y = 0f;
            return position - rotation * offset;
        }

        static void CheckFootprint(UnitBlueprint __0, ref Vector3 __2, Quaternion __3, ref bool __result)
        {
            // This can only turn an allowed placement into a refused one. Refused placements and
            // other blueprints pass through unchanged.
            if (!__result || MothraPlugin.Blueprint == null || __0 != MothraPlugin.Blueprint)
            {
                return;
            }

            var root = RootFromCursor(__0, __2, __3);
            var center = root + __3 * Footprint.center;
            Physics.SyncTransforms();
            // Only layer 23, where UnitBox objects sit, is tested, and triggers are ignored. A hit
            // counts only if it belongs to a unit.
            foreach (var c in Physics.OverlapBox(center, Footprint.extents, __3, 1 << 23, QueryTriggerInteraction.Ignore))
            {
                if (c.GetComponentInParent<Unit>() != null)
                {
                    __result = false;
                    break;
                }
            }
        }

        static void CursorChanged(PlacementCursor __instance, UnitBlueprint __0)
        {
            // Selection audio hears every brush change, including null and other units. Only
            // Mothra gets the cursor resize.
            MothraSelectionAudio.Changed(__0);
            if (__0 != null && __0 == MothraPlugin.Blueprint)
            {
                ApplyCursor(__instance);
            }
        }

        static void CursorUpdated(PlacementCursor __instance)
        {
            if (MothraPlugin.Blueprint == null)
            {
                return;
            }
            var game = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            // Reapplied on every cursor update while the active brush spawns Mothra, not only when
            // the brush changes.
            if (game != null && game.CurrentGameMode != null && game.CurrentGameMode.Brush != null &&
                game.CurrentGameMode.Brush.UnitToSpawn == MothraPlugin.Blueprint)
            {
                ApplyCursor(__instance);
            }
        }

        static void ApplyCursor(PlacementCursor cursor)
        {
            var box = cursorObject.GetValue(cursor) as Transform;
            if (box == null)
            {
                return;
            }
            var scale = box.localScale;
            // Only x and z take the footprint size; the box keeps its own height.
            scale.x = Footprint.size.x;
            scale.z = Footprint.size.z;
            box.localScale = scale;

            var center = Footprint.center;
            center.y = 0f;
            var offset = MothraPlugin.Blueprint.UnitBase.GetComponent<Unit>().PlacementSquare.Offset;
            offset.y = 0f;
            // Shifts the box by the horizontal footprint centre minus the placement offset. With
            // no offset and no rotation, it moves 2.75 back along z and keeps its own y.
            var root = cursor.transform.position + box.rotation * (center - offset);
            root.y = box.position.y;
            box.position = root;
        }
    }
}
