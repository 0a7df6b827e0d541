// Stands in for the game's code: the placement brush (which unit is placed, for which side).
namespace Landfall.TABS.UnitPlacement
{
    public class UnitPlacementBrush
    {
        public UnitBlueprint UnitToSpawn;
    }
}
