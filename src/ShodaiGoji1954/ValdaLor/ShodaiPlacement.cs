using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor;

/// <summary>
/// Harmony postfixes that size Godzilla's placement box, overlap check and cursor to its body.
/// </summary>
public static class ShodaiPlacement
{
    private static readonly FieldInfo cursorObject = AccessTools.Field(typeof(PlacementCursor), "m_cursorObject");

    /// <summary>
    /// In world units around the unit root: the fitted collision boxes in the rest pose, scaled by
    /// VisualScale, standing on y 0 (the ground under the root).
    /// </summary>
    public static Bounds Footprint { get; private set; }

    /// <summary>
    /// Needs CollisionBounds and VisualScale, so it runs after the boxes are fitted.
    /// </summary>
    public static void Install()
    {
        Footprint = MeasureFootprint();
        var harmony = new Harmony("codex.shodaigoji1954.valdalor.placement");
        harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase), "PlaceUnitBox"),
            postfix: new HarmonyMethod(typeof(ShodaiPlacement), nameof(Placed)));
        harmony.Patch(AccessTools.Method(typeof(BrushBehaviourBase), "CanPlace"),
            postfix: new HarmonyMethod(typeof(ShodaiPlacement), nameof(CheckFootprint)));
        harmony.Patch(AccessTools.Method(typeof(PlacementCursor), "ChangedUnitBrush"),
            postfix: new HarmonyMethod(typeof(ShodaiPlacement), nameof(CursorChanged)));
        harmony.Patch(AccessTools.Method(typeof(PlacementCursor), "Update"),
            postfix: new HarmonyMethod(typeof(ShodaiPlacement), nameof(CursorUpdated)));
    }

    /// <summary>
    /// Each box is in its bone's space; the rest bones are unrotated, so a box's rest place is the
    /// bone's rest position plus the box. The height runs from 0 to the top of the highest box.
    /// </summary>
    private static Bounds MeasureFootprint()
    {
        var bounds = new Bounds();
        bool first = true;
        foreach (var entry in ShodaiPlugin.CollisionBounds)
        {
            var box = new Bounds(ShodaiModel.RestPosition(entry.Key) + entry.Value.center, entry.Value.size);
            if (first) bounds = box; else bounds.Encapsulate(box);
            first = false;
        }
        var min = bounds.min * ShodaiPlugin.VisualScale;
        var max = bounds.max * ShodaiPlugin.VisualScale;
        min.y = 0f;
        var footprint = new Bounds();
        footprint.SetMinMax(min, max);
        return footprint;
    }

    /// <summary>
    /// Matches only the game's own unit box and raycast cube, identified by layer, name and the
    /// DestroyOnBattle marker.
    /// </summary>
    public static bool IsNativePlacementObject(Component c)
    {
        if (c == null) return false;
        var go = c.gameObject;
        return ((go.layer == 23 && go.name == "UnitBox") || (go.layer == 24 && go.name == "RaycastCube")) &&
               go.GetComponent<DestroyOnBattle>() != null;
    }

    private static void Placed(Unit __0)
    {
        if (ShodaiPlugin.Blueprint != null && __0 != null && __0.unitBlueprint == ShodaiPlugin.Blueprint) Refresh(__0);
    }

    /// <summary>
    /// Resets the unit's placement boxes and gives them the footprint. Once ShodaiCreature holds
    /// the unit, the box stands on the ground it found rather than at the root's height. Dividing
    /// by the root's world scale keeps the box at footprint size.
    /// </summary>
    public static void Refresh(Unit unit)
    {
        var rootScale = unit.transform.lossyScale;
        var center = Footprint.center;
        var creature = unit.GetComponent<ShodaiCreature>();
        if (creature != null && creature.Body != null) center.y += creature.GroundLevel - unit.transform.position.y;
        foreach (var collider in unit.GetComponentsInChildren<BoxCollider>(true))
        {
            if (!IsNativePlacementObject(collider)) continue;
            var t = collider.transform;
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
            collider.center = new Vector3(center.x / rootScale.x, center.y / rootScale.y, center.z / rootScale.z);
            collider.size = new Vector3(Footprint.size.x / rootScale.x, Footprint.size.y / rootScale.y, Footprint.size.z / rootScale.z);
            collider.enabled = true;
        }
        // Moved colliders must be visible to physics queries in the same frame.
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Postfix on CanPlace. It can only turn an allowed placement into a refusal, and only for
    /// Godzilla: any unit box (layer 23) inside the footprint blocks it.
    /// </summary>
    private static void CheckFootprint(UnitBlueprint __0, ref Vector3 __2, Quaternion __3, ref bool __result)
    {
        if (!__result || ShodaiPlugin.Blueprint == null || __0 != ShodaiPlugin.Blueprint) return;
        var center = Mothra1961.Flight.MothraPlacement.RootFromCursor(__0, __2, __3) + __3 * Footprint.center;
        Physics.SyncTransforms();
        foreach (var c in Physics.OverlapBox(center, Footprint.extents, __3, 1 << 23, QueryTriggerInteraction.Ignore))
            if (c.GetComponentInParent<Unit>() != null)
            {
                __result = false;
                break;
            }
    }

    private static void CursorChanged(PlacementCursor __instance, UnitBlueprint __0)
    {
        if (ShodaiPlugin.Blueprint != null && __0 == ShodaiPlugin.Blueprint) ApplyCursor(__instance);
    }

    /// <summary>
    /// Runs after every cursor update while the active brush spawns Godzilla, so the resized box
    /// keeps tracking the cursor.
    /// </summary>
    private static void CursorUpdated(PlacementCursor __instance)
    {
        if (ShodaiPlugin.Blueprint == null) return;
        var game = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>();
        if (game != null && game.CurrentGameMode != null && game.CurrentGameMode.Brush != null &&
            game.CurrentGameMode.Brush.UnitToSpawn == ShodaiPlugin.Blueprint)
            ApplyCursor(__instance);
    }

    /// <summary>
    /// Only x and z are scaled; the cursor box keeps its height. It moves by the flattened
    /// footprint centre minus the flattened placement offset, turned by the box rotation.
    /// </summary>
    private static void ApplyCursor(PlacementCursor cursor)
    {
        var box = cursorObject.GetValue(cursor) as Transform;
        if (box == null) return;
        var scale = box.localScale;
        scale.x = Footprint.size.x;
        scale.z = Footprint.size.z;
        box.localScale = scale;
        var center = Footprint.center;
        center.y = 0f;
        var offset = ShodaiPlugin.Blueprint.UnitBase.GetComponent<Unit>().PlacementSquare.Offset;
        offset.y = 0f;
        var root = cursor.transform.position + box.rotation * (center - offset);
        root.y = box.position.y;
        box.position = root;
    }
}
