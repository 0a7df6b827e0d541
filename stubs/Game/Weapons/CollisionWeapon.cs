// Stands in for the game's code: melee weapons, which deal damage when they strike an enemy collider.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// A melee weapon on its own rig. When it strikes a collider of another side, the hit power is the relative speed
    /// over <see cref="impactForFullPower"/>, clamped to 0..2; the damage (scaled by power unless
    /// <see cref="staticDamageValue"/>) goes to the Damagable on the collider or above it, else to the struck unit's
    /// HealthHandler, and the struck body is pushed.
    /// </summary>
    public class CollisionWeapon : MonoBehaviour
    {
        public float damage = 40f;
        public bool staticDamageValue;
        public DamageType damageType = DamageType.Melee;
        /// <summary>Relative speed (m/s) that gives power 1.</summary>
        public float impactForFullPower = 4f;
        /// <summary>Impulse per unit of power given to the struck body.</summary>
        public float knockback = 20f;
        /// <summary>Hits softer than this power do nothing.</summary>
        public float minimumPower = 0.2f;
        public float cooldown = 0.35f;

        Unit m_owner;
        float m_nextHit;

        public int Hits { get; private set; }

        void Awake() { m_owner = GetComponentInParent<Unit>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            if (!isActiveAndEnabled || m_owner == null || m_owner.dead || Time.time < m_nextHit) return;
            Collider other = collision.collider;
            if (other == null || other.transform.IsChildOf(m_owner.transform)) return;
            if (!TeamHolder.TryGetTeam(other, out Team side) || side == m_owner.Team) return;

            float power = Mathf.Clamp(collision.relativeVelocity.magnitude / impactForFullPower, 0f, 2f);
            if (power < minimumPower) return;
            m_nextHit = Time.time + cooldown;
            Hits++;

            float dealt = staticDamageValue ? damage : damage * power;
            Vector3 direction = other.bounds.center - transform.position;
            direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : transform.forward;
            Damagable damagable = other.GetComponentInParent<Damagable>();
            if (damagable != null) damagable.TakeDamage(dealt, direction, m_owner, damageType);
            else
            {
                Unit struck = other.GetComponentInParent<Unit>();
                if (struck != null && struck.data != null && struck.data.healthHandler != null)
                    struck.data.healthHandler.TakeDamage(dealt, direction, m_owner, damageType);
            }

            TeamHolder holder = other.GetComponentInParent<TeamHolder>();
            Rigidbody pushed = holder != null && holder.target != null ? holder.target : collision.rigidbody;
            if (pushed != null && !pushed.isKinematic) pushed.AddForce(direction * knockback * power, ForceMode.Impulse);
        }
    }
}
