using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor;

/// <summary>
/// A roaring Godzilla silences the enemies around it for the whole roar: while IsSilenced is true,
/// Mothra, the larva and Rodan skip their skills and attacks (they bind IsSilenced by reflection),
/// and a Godzilla of the other team holds its attacks and breath. Begin takes in the enemies in
/// range, Pulse (once per roar second) adds those that came into range since, and End releases
/// everyone that roar caught.
/// </summary>
public static class RoarSilence
{
    /// <summary>
    /// The reach of the roar itself: its sound fades out linearly to nothing at 180 units.
    /// </summary>
    public const float Radius = 180f;

    private static readonly Dictionary<ShodaiCreature, HashSet<Unit>> roars = new();

    public static void Begin(ShodaiCreature roarer)
    {
        if (roarer == null) return;
        if (roars.TryGetValue(roarer, out var caught)) caught.Clear();
        else roars.Add(roarer, new HashSet<Unit>());
        Pulse(roarer);
    }

    /// <summary>
    /// Distance runs from the head (the roarer's standing height above its body) to each unit's
    /// main rig: a flyer 150 across and 50 above the head is 158 away, still within reach.
    /// </summary>
    public static void Pulse(ShodaiCreature roarer)
    {
        if (roarer == null || roarer.Unit == null || roarer.Body == null || !roars.TryGetValue(roarer, out var caught)) return;
        var mouth = roarer.Body.position + Vector3.up * ShodaiPlugin.TargetHeight;
        foreach (var unit in ShodaiCombatTargets.Roster())
            if (unit != null && unit.data != null && !unit.dead && !unit.data.Dead && unit.Team != roarer.Unit.Team &&
                (AirTargets.Position(unit) - mouth).sqrMagnitude <= Radius * Radius)
                caught.Add(unit);
    }

    public static void End(ShodaiCreature roarer)
    {
        if (roarer != null) roars.Remove(roarer);
    }

    /// <summary>
    /// True while a live roarer of another team holds the unit. Roarers that were destroyed
    /// without ending their roar no longer count.
    /// </summary>
    public static bool IsSilenced(Unit unit)
    {
        if (unit == null || roars.Count == 0) return false;
        foreach (var entry in roars)
        {
            var roarer = entry.Key;
            if (roarer != null && roarer.Roaring && roarer.Unit != null && roarer.Unit.Team != unit.Team && entry.Value.Contains(unit))
                return true;
        }
        return false;
    }
}
