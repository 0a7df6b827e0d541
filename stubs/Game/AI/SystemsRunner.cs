// Stands in for the game's code: the world that runs the AI systems each physics step.
using Landfall.TABS.GameState;
using UnityEngine;

namespace Landfall.TABS.AI.Systems
{
    /// <summary>
    /// Holds the battle's <see cref="TeamSystem"/> and <see cref="UnitECSToMonoSyncSystem"/> and updates the latter
    /// each physics step while the battle runs. Made on first use (the first spawned unit).
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class SystemsRunner : MonoBehaviour
    {
        static SystemsRunner s_instance;

        public TeamSystem Teams { get; private set; }
        public UnitECSToMonoSyncSystem Sync { get; private set; }

        public static SystemsRunner Get()
        {
            if (s_instance == null) s_instance = new GameObject("AI Systems").AddComponent<SystemsRunner>();
            return s_instance;
        }

        void Awake()
        {
            Teams = new TeamSystem();
            Sync = new UnitECSToMonoSyncSystem(Teams);
        }

        void FixedUpdate()
        {
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            if (state != null && state.GameState == GameState.GameState.BattleState) Sync.OnUpdate();
        }
    }
}
