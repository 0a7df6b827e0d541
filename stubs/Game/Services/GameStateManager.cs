// Stands in for the game's code: the game state (placing units or fighting) and its manager service.
using System;
using UnityEngine;

namespace Landfall.TABS.GameState
{
    public enum GameState
    {
        PlacementState,
        BattleState
    }

    /// <summary>Holds the current state. Entering battle removes every placement-only object (<see cref="DestroyOnBattle"/>).</summary>
    public class GameStateManager : MonoBehaviour
    {
        GameState m_state = GameState.PlacementState;

        public GameState GameState => m_state;

        public event Action<GameState> StateChanged;

        public void EnterPlacementState() { SetState(GameState.PlacementState); }

        public void EnterBattleState()
        {
            foreach (DestroyOnBattle marker in FindObjectsOfType<DestroyOnBattle>())
                Destroy(marker.gameObject);
            SetState(GameState.BattleState);
        }

        void SetState(GameState state)
        {
            if (m_state == state) return;
            m_state = state;
            StateChanged?.Invoke(state);
        }
    }
}
