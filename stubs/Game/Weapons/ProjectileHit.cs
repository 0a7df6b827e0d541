// Stands in for the game's code: ProjectileHit, what a projectile does to what it hits (damage and knockback).
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// Damage and push of a projectile (it flies along its transform's forward). The damage goes to the Damagable on
/// the hit collider or above it, else to the hit unit's HealthHandler.
/// </summary>
public class ProjectileHit : MonoBehaviour
{
    public float damage = 40f;
    public DamageType damageType = DamageType.Normal;
    /// <summary>Impulse given to a body of at least <see cref="lowMassCap"/> kg (lighter bodies get a share).</summary>
    public float force = 60f;
    public float lowMassCap = 20f;
    public Unit shooter;

    public void Hit(Collider collider, Vector3 point, Rigidbody rigidbody)
    {
        if (collider == null) return;
        Vector3 direction = transform.forward;
        Damagable damagable = collider.GetComponentInParent<Damagable>();
        if (damagable != null) damagable.TakeDamage(damage, direction, shooter, damageType);
        else
        {
            Unit struck = collider.GetComponentInParent<Unit>();
            if (struck != null && struck.data != null && struck.data.healthHandler != null)
                struck.data.healthHandler.TakeDamage(damage, direction, shooter, damageType);
        }
        TeamHolder holder = collider.GetComponentInParent<TeamHolder>();
        AddForceToTarget(point, holder != null && holder.target != null ? holder.target : rigidbody, 1f);
    }

    /// <summary>
    /// Pushes <paramref name="rig"/> at <paramref name="point"/> along the flight: <see cref="force"/> times
    /// <paramref name="multiplier"/>, times mass/2 (0.2..1) and mass/<see cref="lowMassCap"/> (at most 1).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddForceToTarget(Vector3 point, Rigidbody rig, float multiplier)
    {
        if (rig == null || rig.isKinematic) return;
        float mass = Mathf.Max(0.01f, rig.mass);
        float size = Mathf.Clamp(mass / 2f, 0.2f, 1f);
        float low = Mathf.Clamp01(mass / Mathf.Max(1f, lowMassCap));
        rig.AddForceAtPosition(transform.forward * (force * multiplier * size * low), point, ForceMode.Impulse);
    }
}
