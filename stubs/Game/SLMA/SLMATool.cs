// Stand-in for the SLMA library's SLMATool (reached from the global namespace): makes a new unit blueprint from a
// template, registers it in the content database under a fresh ID and adds it to a faction.
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using UnityEngine;

public static class SLMATool
{
    /// <summary>
    /// A copy of <paramref name="template"/> named <paramref name="name"/>, with its own entity and a DatabaseID no
    /// blueprint or faction uses yet; stored in the content database (m_unitBlueprints) under that ID and appended to
    /// <paramref name="faction"/>.Units.
    /// </summary>
    public static UnitBlueprint CreateUnit(string name, UnitBlueprint template, Faction faction, Sprite icon)
    {
        LandfallContentDatabase content = ContentDatabase.Instance().LandfallContentDatabase;
        UnitBlueprint unit = Object.Instantiate(template);
        unit.name = name;
        unit.Name = name;
        unit.Entity = new DatabaseEntity(template.Entity) { Name = name, GUID = NewId(name, content), SpriteIcon = icon };
        content.AddUnitBlueprint(unit);
        if (faction != null)
            faction.Units = (faction.Units ?? new UnitBlueprint[0]).Concat(new[] { unit }).ToArray();
        return unit;
    }

    // Derived from the name, so a run gives the same ID each time; stepped on while it is taken.
    private static DatabaseID NewId(string name, LandfallContentDatabase content)
    {
        var taken = new HashSet<int>();
        foreach (UnitBlueprint blueprint in content.GetUnitBlueprints())
            if (blueprint != null && blueprint.Entity != null) taken.Add(blueprint.Entity.GUID.Value);
        foreach (Faction faction in content.GetFactions())
            if (faction != null && faction.Entity != null) taken.Add(faction.Entity.GUID.Value);
        int value = 5381;
        foreach (char c in name) value = unchecked(value * 33 + c);
        value = (value & 0x3fffffff) | 0x40000000;
        while (taken.Contains(value) || content.GetUnitBlueprint(new DatabaseID(value)) != null)
            value = value == int.MaxValue ? 0x40000000 : value + 1;
        return new DatabaseID(value);
    }
}
