// Stands in for the game's code: the placement brush behaviour, which checks a spot and gives a placed unit
// its placement boxes.
using System.Runtime.CompilerServices;
using Landfall.TABS.GameState;
using Pathfinding;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>
    /// Places units at a placement point (the centre of the unit's placement square on the ground). A placed unit
    /// gets a "UnitBox" (layer 23) and a "RaycastCube" (layer 24), both removed when the battle starts.
    /// </summary>
    public class BrushBehaviourBase : MonoBehaviour
    {
        public const int UnitBoxLayer = 23;
        public const int RaycastCubeLayer = 24;
        /// <summary>How far above and below the point the ground is looked for.</summary>
        public float groundSearch = 50f;

        static readonly Collider[] s_overlaps = new Collider[64];

        /// <summary>
        /// True when the point has ground under it, units are being placed, and the blueprint's placement square there
        /// overlaps no placed unit's UnitBox.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanPlace(UnitBlueprint blueprint, Team team, Vector3 position, Quaternion rotation)
        {
            if (blueprint == null || blueprint.UnitBase == null) return false;
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            if (state != null && state.GameState != GameState.GameState.PlacementState) return false;
            if (!GroundProbe.Find(position + Vector3.up * groundSearch, groundSearch * 2f, out _)) return false;

            Vector3 size = SquareOf(blueprint) * blueprint.sizeMultiplier;
            Vector3 center = position + Vector3.up * (size.y * 0.5f);
            Physics.SyncTransforms();
            int count = Physics.OverlapBoxNonAlloc(center, size * 0.5f, s_overlaps, rotation, 1 << UnitBoxLayer, QueryTriggerInteraction.Ignore);
            bool free = count < s_overlaps.Length;
            for (int i = 0; i < count && free; i++)
                if (s_overlaps[i] != null && s_overlaps[i].GetComponentInParent<Unit>() != null) free = false;
            System.Array.Clear(s_overlaps, 0, count);
            return free;
        }

        /// <summary>Gives a placed unit its UnitBox and RaycastCube, sized to its placement square.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaceUnitBox(Unit unit)
        {
            if (unit == null) return;
            IgnorePlacementLayers();
            Vector3 size = unit.PlacementSquare.Size;
            Vector3 center = new Vector3(unit.PlacementSquare.Offset.x, size.y * 0.5f, unit.PlacementSquare.Offset.z);
            MakeBox(unit, "UnitBox", UnitBoxLayer, center, size);
            MakeBox(unit, "RaycastCube", RaycastCubeLayer, center, size);
            Physics.SyncTransforms();
        }

        /// <summary>Root position of a unit whose placement square is centred on <paramref name="position"/>.</summary>
        public static Vector3 RootFromPoint(UnitBlueprint blueprint, Vector3 position, Quaternion rotation)
        {
            Unit template = blueprint.UnitBase != null ? blueprint.UnitBase.GetComponent<Unit>() : null;
            Vector3 offset = template != null ? template.PlacementSquare.Offset : Vector3.zero;
            offset.y = 0f;
            return position - rotation * offset;
        }

        static Vector3 SquareOf(UnitBlueprint blueprint)
        {
            Unit template = blueprint.UnitBase.GetComponent<Unit>();
            return template != null ? template.PlacementSquare.Size : Vector3.one;
        }

        static void MakeBox(Unit unit, string name, int layer, Vector3 center, Vector3 size)
        {
            var box = new GameObject(name);
            box.layer = layer;
            box.transform.SetParent(unit.transform, false);
            var collider = box.AddComponent<BoxCollider>();
            collider.center = center;
            collider.size = size;
            box.AddComponent<DestroyOnBattle>();
        }

        /// <summary>Placement boxes are found by queries only; they never push bodies.</summary>
        static void IgnorePlacementLayers()
        {
            for (int layer = 0; layer < 32; layer++)
            {
                Physics.IgnoreLayerCollision(UnitBoxLayer, layer, true);
                Physics.IgnoreLayerCollision(RaycastCubeLayer, layer, true);
            }
        }
    }
}
