// Stands in for the game's code: the unit database, the list of every unit blueprint in the game.
using System.Collections.Generic;

namespace Landfall.TABS
{
    public class LandfallUnitDatabase
    {
        static LandfallUnitDatabase s_database;

        static LandfallUnitDatabase() { UnityEngine.EngineLoop.Resetting += () => s_database = null; }

        List<UnitBlueprint> Units = new List<UnitBlueprint>();

        /// <summary>The unit database, with the game's content loaded into it.</summary>
        public static LandfallUnitDatabase GetDatabase()
        {
            if (s_database == null) s_database = new LandfallUnitDatabase();
            DM.ContentDatabase.Instance();
            return s_database;
        }

        /// <summary>The live list (not a copy).</summary>
        public List<UnitBlueprint> GetUnitList() => Units;

        public void AddUnit(UnitBlueprint blueprint)
        {
            if (blueprint != null && !Units.Contains(blueprint)) Units.Add(blueprint);
        }
    }
}
