// Stands in for the game's code: the placement cursor, a box showing where and how large the brush's unit will be.
using System.Runtime.CompilerServices;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>
    /// Sits at the placement point (move its transform to aim). Its child box (<c>m_cursorObject</c>) takes the size
    /// of the brush unit's placement square when the brush changes, and follows the point each frame.
    /// </summary>
    public class PlacementCursor : MonoBehaviour
    {
        Transform m_cursorObject;
        UnitBlueprint m_unit;

        void Awake()
        {
            m_cursorObject = new GameObject("CursorBox").transform;
            m_cursorObject.SetParent(transform, false);
        }

        /// <summary>The brush now places <paramref name="blueprint"/>: the box takes its placement square size.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangedUnitBrush(UnitBlueprint blueprint)
        {
            m_unit = blueprint;
            if (blueprint == null || blueprint.UnitBase == null) return;
            Unit unit = blueprint.UnitBase.GetComponent<Unit>();
            Vector3 size = unit != null ? unit.PlacementSquare.Size : Vector3.one;
            m_cursorObject.localScale = size * blueprint.sizeMultiplier;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            GameModeService modes = ServiceLocator.GetService<GameModeService>();
            UnitBlueprint brushUnit = modes != null && modes.CurrentGameMode != null && modes.CurrentGameMode.Brush != null
                ? modes.CurrentGameMode.Brush.UnitToSpawn : m_unit;
            if (brushUnit != m_unit) ChangedUnitBrush(brushUnit);
            m_cursorObject.rotation = transform.rotation;
            m_cursorObject.position = transform.position + Vector3.up * (m_cursorObject.localScale.y * 0.5f);
        }
    }
}
