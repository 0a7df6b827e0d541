// Stands in for the game's code: the content database (every unit blueprint and faction by ID).
using System.Collections.Generic;
using Landfall.TABS;

namespace DM
{
    /// <summary>The game's content; made, with the stock content loaded, on first use.</summary>
    public class ContentDatabase
    {
        static ContentDatabase s_instance;

        // A reset of the engine's world destroys the stock templates: the content is loaded again on next use.
        static ContentDatabase() { UnityEngine.EngineLoop.Resetting += () => s_instance = null; }

        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();

        public static ContentDatabase Instance()
        {
            if (s_instance == null)
            {
                s_instance = new ContentDatabase();
                StockContent.Load(s_instance.LandfallContentDatabase, LandfallUnitDatabase.GetDatabase());
            }
            return s_instance;
        }
    }

    /// <summary>Blueprints and factions by <see cref="DatabaseID"/>.</summary>
    public class LandfallContentDatabase
    {
        Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();

        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => m_unitBlueprints.TryGetValue(id, out UnitBlueprint blueprint) ? blueprint : null;

        public Faction GetFaction(DatabaseID id) => m_factions.TryGetValue(id, out Faction faction) ? faction : null;

        public IEnumerable<UnitBlueprint> GetUnitBlueprints() => m_unitBlueprints.Values;

        public IEnumerable<Faction> GetFactions() => m_factions.Values;

        public void AddUnitBlueprint(UnitBlueprint blueprint) { m_unitBlueprints[blueprint.Entity.GUID] = blueprint; }

        public void AddFaction(Faction faction) { m_factions[faction.Entity.GUID] = faction; }
    }
}
