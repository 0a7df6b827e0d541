// Stands in for the game's code: damage types, the Damagable base of hit relays, and HealthHandler, which takes
// damage off a unit's health and marks its death.
using System;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

/// <summary>Kind of damage dealt. The first four keep their numbers (0..3): callers cast integers to them.</summary>
public enum DamageType
{
    Normal = 0,
    Impact = 1,
    Crush = 2,
    Energy = 3,
    Melee = 4,
    Flesh = 5,
    Direct = 6,
    Kill = 7
}

/// <summary>Something hits can land on; weapons look for it on the collider they hit (or its parents).</summary>
public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType);
}

/// <summary>Lowers the unit's health by each hit at once and marks the unit dead when it runs out.</summary>
public class HealthHandler : MonoBehaviour
{
    public DataHandler data;

    /// <summary>The last unit that dealt damage (null for the environment) and the direction of the last hit.</summary>
    public Unit lastDamager;
    public Vector3 lastDirection;

    /// <summary>Raised once, when the unit dies.</summary>
    public event Action<Unit> UnitDied;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
    {
        if (data == null || data.Dead) return;
        this.data.health -= damage;
        if (damager != null) lastDamager = damager;
        lastDirection = direction;
        if (data.health <= 0f) Die();
    }

    /// <summary>Marks the unit dead (its balance lets the body fall) and raises <see cref="UnitDied"/>.</summary>
    public void Die()
    {
        if (data == null || data.Dead) return;
        data.Dead = true;
        Unit unit = data.unit;
        if (unit != null) unit.dead = true;
        UnitDied?.Invoke(unit);
    }
}
