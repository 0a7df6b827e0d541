// Stands in for the game's code: the two sides of a battle.
namespace Landfall.TABS
{
    public enum Team
    {
        Red,
        Blue
    }
}
