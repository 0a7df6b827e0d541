// Stands in for the game's code: the game mode service and the current mode's placement brush.
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace Landfall.TABS.GameMode
{
    /// <summary>The mode being played; it owns the brush units are placed with.</summary>
    public class TABSGameMode
    {
        public UnitPlacementBrush Brush = new UnitPlacementBrush();
    }

    public class GameModeService : MonoBehaviour
    {
        public TABSGameMode CurrentGameMode = new TABSGameMode();
    }
}
