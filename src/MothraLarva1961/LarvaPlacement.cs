/*
 * Fits the larva's placement box, placement check and placement cursor to a larger footprint than
 * the stock unit has, by adding Harmony postfixes to the brush and cursor methods. Install must
 * run once before any of the hooks take effect. Footprint is the shared shape: Refresh sizes the
 * placed unit's own placement colliders to it, CanPlace tests the same box against colliders of
 * other units, and ApplyCursor stretches the cursor to its width and length. Every hook returns at
 * once unless the blueprint involved is LarvaPlugin.Blueprint.
 */
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace MothraLarva1961
{
    public static class LarvaPlacement
    {
        /// <summary>
        /// Private cursor transform read by reflection in ApplyCursor; a null result there makes
        /// ApplyCursor return without changes.
        /// </summary>
        private static readonly FieldInfo cursorObject = AccessTools.Field(typeof(PlacementCursor), "m_cursorObject");

        public static void Install()
        {
            var harmony = new Harmony("cynovo.kaiju.mothralarva1961.placement");
            harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase), "PlaceUnitBox"),
                postfix: new HarmonyMethod(typeof(LarvaPlacement), nameof(Placed)));
            harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase), "CanPlace"),
                postfix: new HarmonyMethod(typeof(LarvaPlacement), nameof(CanPlace)));
            harmony.Patch(AccessTools.Method(typeof(PlacementCursor), "ChangedUnitBrush"),
                postfix: new HarmonyMethod(typeof(LarvaPlacement), nameof(CursorChanged)));
            harmony.Patch(AccessTools.Method(typeof(PlacementCursor), "Update"),
                postfix: new HarmonyMethod(typeof(LarvaPlacement), nameof(CursorUpdated)));
        }

        /// <summary>
        /// Box in the unit's local space, standing on the ground at its origin, with one metre of
        /// margin on each axis; e.g. a width of 10 gives a box 11 wide.
        /// </summary>
        public static Bounds Footprint
        {
            get
            {
                return new Bounds(new Vector3(0, LarvaAssets.Height * 0.5f, 0),
                    new Vector3(LarvaAssets.Width + 1f, LarvaAssets.Height + 1f, LarvaAssets.Length + 1f));
            }
        }

        /// <summary>
        /// Only colliders that match both a layer and name pair and also carry DestroyOnBattle
        /// count; a null component gives false.
        /// </summary>
        public static bool IsNativePlacementObject(Component c)
        {
            if (c == null) return false;
            var go = c.gameObject;
            return ((go.layer == 23 && go.name == "UnitBox") ||
                    (go.layer == 24 && go.name == "RaycastCube")) &&
                   go.GetComponent<DestroyOnBattle>() != null;
        }

        /// <summary>
        /// __0 is the first argument of the patched PlaceUnitBox, the unit just placed.
        /// </summary>
        private static void Placed(Unit __0)
        {
            if (__0 != null && __0.unitBlueprint == LarvaPlugin.Blueprint) Refresh(__0);
        }

        /// <summary>
        /// Every matching collider is reset to an identity local transform, so the unit's scale can
        /// be divided out; e.g. with a lossy scale of 2, an 11 m footprint becomes a local size of
        /// 5.5.
        /// </summary>
        public static void Refresh(Unit unit)
        {
            Vector3 scale = unit.transform.lossyScale;
            foreach (var c in unit.GetComponentsInChildren<BoxCollider>(true))
                if (IsNativePlacementObject(c))
                {
                    c.transform.localPosition = Vector3.zero;
                    c.transform.localRotation = Quaternion.identity;
                    c.transform.localScale = Vector3.one;
                    var b = Footprint;
                    c.center = new Vector3(b.center.x / scale.x, b.center.y / scale.y, b.center.z / scale.z);
                    c.size = new Vector3(b.size.x / scale.x, b.size.y / scale.y, b.size.z / scale.z);
                    c.enabled = true;
                }
            // Pushes the moved colliders to the physics scene, so overlap queries in the same
            // frame already see the new boxes.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// The postfix can only turn an allowed placement into a refusal; a false result, or any
        /// other blueprint, is left untouched.
        /// </summary>
        private static void CanPlace(UnitBlueprint __0, ref Vector3 __2, Quaternion __3, ref bool __result)
        {
            if (!__result || LarvaPlugin.Blueprint == null || __0 != LarvaPlugin.Blueprint) return;
            Vector3 offset = __0.UnitBase.GetComponent<Unit>().PlacementSquare.Offset;
            offset.y = 0;
            // The placement-square offset (horizontal part only) is taken off the requested
            // position, then the rotated footprint centre is added, giving the world centre of the
            // box.
            var pos = __2 - (__3 * offset) + (__3 * Footprint.center);
            Physics.SyncTransforms();
            // Triggers are ignored, and only layer 23 is tested; any hit whose parents include a
            // Unit blocks placement.
            foreach (var c in Physics.OverlapBox(pos, Footprint.extents, __3,
                1 << 23, QueryTriggerInteraction.Ignore))
            {
                if (c.GetComponentInParent<Unit>() != null)
                {
                    __result = false;
                    break;
                }
            }
        }

        private static void CursorChanged(PlacementCursor __instance, UnitBlueprint __0)
        {
            if (__0 != null && __0 == LarvaPlugin.Blueprint) ApplyCursor(__instance);
        }

        /// <summary>
        /// Runs after the cursor's own Update, so the sizes set here are the ones kept for the
        /// frame while the active brush spawns the larva.
        /// </summary>
        private static void CursorUpdated(PlacementCursor __instance)
        {
            if (LarvaPlugin.Blueprint == null) return;
            var service = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
            if (service != null && service.CurrentGameMode != null && service.CurrentGameMode.Brush != null &&
                service.CurrentGameMode.Brush.UnitToSpawn == LarvaPlugin.Blueprint)
                ApplyCursor(__instance);
        }

        /// <summary>
        /// Only x and z are scaled to the footprint, and height is kept. The cursor is moved back
        /// horizontally by the rotated offset, so it lines up with the box that CanPlace tests.
        /// </summary>
        private static void ApplyCursor(PlacementCursor cursor)
        {
            var target = cursorObject.GetValue(cursor) as Transform;
            if (target == null) return;
            var scale = target.localScale;
            scale.x = Footprint.size.x;
            scale.z = Footprint.size.z;
            target.localScale = scale;
            var offset = LarvaPlugin.Blueprint.UnitBase.GetComponent<Unit>().PlacementSquare.Offset;
            offset.y = 0;
            var position = cursor.transform.position - (target.rotation * offset);
            position.y = target.position.y;
            target.position = position;
        }
    }
}
