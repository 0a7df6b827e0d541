// Stands in for the game's code: who controls a unit (its own AI, a remote player, or a possessing player).
namespace Landfall.TABS.Multiplayer
{
    public enum UnitControl
    {
        Local,
        Remote,
        Possessed
    }
}
