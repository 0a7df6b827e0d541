// Stands in for the game's code: the marker of placement-only objects, removed when the battle starts.
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Its GameObject exists only while units are placed; <see cref="GameState.GameStateManager.EnterBattleState"/> destroys it.</summary>
    public class DestroyOnBattle : MonoBehaviour { }
}
